/*
 * Plays the shopping computer's mall by clicking button labels on the shared host. StubInput's
 * last labels and buttons hold what the most recent frame drew, so Click runs an extra frame after
 * each click. OpenMall buys the computer when none is in the scene, then waits out E's cooldown
 * before pressing it. Purchase tests set Credits themselves so the expected balances hold, and
 * CloseMall in finally leaves the UI closed for the next test. Two tests also start a separate
 * process, one with an English config and one from a fresh save.
 */
using System;
using System.IO;
using System.Linq;
using CozyRoom;
using UnityEngine;
using Xunit;

namespace CozyRoom.Tests
{
    /// <summary>The shopping computer's mall, purchases, room styles, music and the turntable, played by label.</summary>
    [Collection(GameCollection.Name)]
    public class MallTests
    {
        private readonly GameFixture game;

        public MallTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Reads and writes the terminal's shared group credits directly, the same balance
        /// purchases draw on.
        /// </summary>
        private int Credits { get => game.Host.Terminal.groupCredits; set => game.Host.Terminal.groupCredits = value; }

        /// <summary>
        /// Labels joined with " | ", the same separator the example process uses when it prints
        /// buttons.
        /// </summary>
        private static string Screen => string.Join(" | ", StubInput.LastLabels);

        private static string Buttons => string.Join(" | ", StubInput.LastButtons);

        /// <summary>
        /// One transform with this name exists per delivered loveseat, so deliveries are counted by
        /// scene search.
        /// </summary>
        private static int Sofas => GameObject.FindObjectsOfType<Transform>().Count(t => t.name == "CozyNative_lc_sofa2_blush");

        // Lets E's one-second cooldown pass in a few long frames.
        private void WaitASecond()
        {
            float step = StubEngine.FrameStep;
            // Five frames of 0.25 s make 1.25 s, just over E's one-second cooldown.
            StubEngine.FrameStep = 0.25f;
            try { game.Host.Frames(5); }
            finally { StubEngine.FrameStep = step; }
        }

        // The computer is a ship unlockable bought at the terminal; E on it opens the mall (after E's one-second cooldown).
        private void OpenMall()
        {
            // Buys the computer only if its E trigger is not in the scene, so later tests reuse
            // the one already placed.
            if (GameObject.Find("Computer_E_Interact") == null)
            {
                // Adds 300 credits for the order, and 30 frames let the delivery appear.
                Credits += 300;
                game.Host.Run("terminal computer");
                game.Host.Run("terminal confirm");
                game.Host.Frames(30);
            }
            WaitASecond();
            // Presses E only when the mall is shut, because E on an open mall closes it.
            if (!CozyComputerUI.IsShopOpen) Assert.Equal("interacted with Computer_E_Interact", game.Host.Run("interact Computer_E_Interact"));
            Assert.True(CozyComputerUI.IsShopOpen);
        }

        private void CloseMall()
        {
            // Escape is sent only while open, and two frames let the UI finish closing.
            if (CozyComputerUI.IsShopOpen) game.Host.Run("key escape");
            game.Host.Frames(2);
        }

        // A click, then one more frame so what it changed is on screen.
        private void Click(string label)
        {
            game.Host.Run("click " + label);
            game.Host.Frames(1);
        }

        private CozyMusicPlayer EnsureTurntableAndSong()
        {
            // 1000 credits cover the 80 C turntable and the 25 C song.
            Credits = 1000;
            OpenMall();
            Click("음악");
            // Each purchase is made only if it is missing, so repeated calls across tests buy
            // nothing twice.
            if (UnityEngine.Object.FindObjectsOfType<CozyMusicPlayer>().Length == 0) { Click("턴테이블"); Click("80 C 구매"); }
            if (!CozyMusicPlayer.TrackIDs.Contains("track_a_thousand_years")) { Click("Music 1"); Click("25 C 구매"); }
            CloseMall();
            // Single fails if no turntable or more than one was placed.
            return UnityEngine.Object.FindObjectsOfType<CozyMusicPlayer>().Single();
        }

        [Fact]
        public void EOpensTheMallAndEscapeOrEClosesIt()
        {
            try
            {
                OpenMall();
                // While the mall is open, the cursor is free and visible and looking around is
                // switched off.
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                Assert.True(game.Host.Player.disableLookInput);
                // No shop_enter_33.wav line may show up in the log on opening.
                Assert.DoesNotContain(game.Host.Log, l => l.Contains("shop_enter_33.wav"));
                game.Host.Frames(1);
                // One frame later the first five buttons are the tab row.
                Assert.Equal(new[] { "가구", "음악", "벽지", "바닥재", "문" }, StubInput.LastButtons.Take(5));

                var menu = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
                game.Host.Run("key escape");
                Assert.False(CozyComputerUI.IsShopOpen);
                // Escape closes the mall without leaving the quick menu open, and gives the camera
                // back with a locked cursor.
                Assert.False(menu.isMenuOpen);
                Assert.False(game.Host.Player.disableLookInput);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                game.Host.Frames(1);
                // The frame after closing, nothing is drawn.
                Assert.Empty(StubInput.LastButtons);

                OpenMall();
                // E pressed while the mall is open closes it again.
                game.Host.Run("key e");
                Assert.False(CozyComputerUI.IsShopOpen);
            }
            finally { CloseMall(); }
        }

        [Fact]
        public void FurniturePageListsTheChosenTabInTheLanguageSet()
        {
            try
            {
                OpenMall();
                Click("가구");
                Click("침대");
                // The bed tab lists the queen bed with its description and price, and no sofa.
                Assert.Contains("Pink Queen Bed 둥근 헤드보드의 크림색 퀸 침대 + 핑크 실크 이불 160 C", Buttons);
                Assert.DoesNotContain("Loveseat", Buttons);
                Click("소파");
                Assert.Contains("Blush Loveseat 둥근 팔걸이의 블러시 핑크 2인용 소파 + 쿠션 (2명 앉기) 150 C", Buttons);
            }
            finally { CloseMall(); }

            string data = ExampleProcess.NewDataDir();
            Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config"));
            // The config is written before the process starts, so the UI comes up in English from
            // the first frame.
            File.WriteAllText(Path.Combine(data, "BepInEx", "config", "com.velnetro.cozyroom.cfg"), "[Language]\nUILanguage = English\n");
            string log = ExampleProcess.Run(data, new[] { "terminal computer", "terminal confirm", "frames 30", "interact Computer_E_Interact", "buttons", "quit" });
            // The same tabs and sub-tabs as the Korean labels, printed in English.
            Assert.Contains("buttons: Furniture | Music | Wallpaper | Flooring | Doors | Sofa | Bed |", log);
            Assert.Contains("Blush Loveseat Round-arm loveseat with cushions (seats 2) 150 C", log);
        }

        [Fact]
        public void BuyingFurnitureChargesAndDeliversOnlyWithEnoughCredits()
        {
            try
            {
                Credits = 1000;
                OpenMall();
                Click("가구");
                Click("소파");
                Click("Blush Loveseat");
                int delivered = Sofas;
                // 1000 - 150 = 850, with one more loveseat in the scene.
                Click("150 C 구매하기");
                Assert.Equal(850, Credits);
                Assert.Contains("Blush Loveseat 배송 완료", Screen);
                Assert.Equal(delivered + 1, Sofas);

                Credits = 100;
                // With 100 credits the 150 C purchase leaves both the balance and the loveseat
                // count unchanged.
                Click("150 C 구매하기");
                Assert.Equal(100, Credits);
                Assert.Equal(delivered + 1, Sofas);
                // TryCharge refuses an amount above the balance and deducts nothing.
                Assert.False(CozyComputerManager.TryCharge(150));
                Assert.Equal(100, Credits);
            }
            finally { CloseMall(); }

            EnsureTurntableAndSong();
            try
            {
                OpenMall();
                Click("음악");
                Click("턴테이블");
                // Once a turntable is owned, its 80 C buy button is no longer offered.
                Assert.DoesNotContain("80 C 구매", Buttons);
                Assert.Single(UnityEngine.Object.FindObjectsOfType<CozyMusicPlayer>());
            }
            finally { CloseMall(); }
        }

        [Fact]
        public void TheWheelScrollsTheBathListToTheToiletsWhichCanBeBought()
        {
            try
            {
                Credits = 1000;
                OpenMall();
                Click("가구");
                Click("욕실");
                Assert.DoesNotContain("변기", Buttons);
                // The bath list starts without toilets; scrolling 20 brings them into view.
                game.Host.Run("scroll 20");
                Click("세이지 변기");
                Click("60 C 구매하기");
                // 1000 - 60 = 940 for the toilet, and its model appears in the scene.
                Assert.Equal(940, Credits);
                Assert.Contains("Sage Toilet 배송 완료", Screen);
                Assert.Contains(GameObject.FindObjectsOfType<Transform>(), t => t.name == "CozyNative_lc_bath_toilet_sage");
            }
            finally { CloseMall(); }
        }

        [Fact]
        public void RestylingARoomChargesOnceAndKeepsTheChoicePerRoom()
        {
            try
            {
                Credits = 1000;
                OpenMall();
                Click("벽지");
                Click("서재");
                Click("파스텔 핑크 린넨");
                Click("35 C 구매하고 서재에 적용");
                // 1000 - 35 = 965 for the wallpaper, saved as the study's wall choice.
                Assert.Equal(965, Credits);
                Assert.Equal("wall_pastel_pink", CozyComputerManager.GetRoomChoice("study", "wall"));
                Assert.Contains("서재에 벽지: 파스텔 핑크 린넨 적용 완료.", Screen);
                // The study's part of each room wall (material slot 1 + room index 2) wears the new colour.
                MeshRenderer[] walls = CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<MeshRenderer>(true)
                    .Where(r => r.sharedMaterials.Length == CozyRoomThemes.RoomIds.Length + 2).ToArray();
                // Renderers with the room count plus 2 material slots are taken as the room walls
                // checked above.
                Assert.NotEmpty(walls);
                Assert.All(walls, r => Assert.NotSame(r.sharedMaterials[0], r.sharedMaterials[3]));

                // Switching to default and back to the bought wallpaper charges nothing, since the
                // study already owns it.
                Click("벽지: 기본");
                Click("서재에 적용");
                Click("파스텔 핑크 린넨");
                Click("서재에 적용");
                Assert.Equal(965, Credits);
                Assert.Equal("wall_pastel_pink", CozyComputerManager.GetRoomChoice("study", "wall"));
                // The living room's wall choice is untouched by the study's.
                Assert.NotEqual("wall_pastel_pink", CozyComputerManager.GetRoomChoice("living", "wall"));
                // Styles are owned per room: the same wallpaper is sold again for the living room.
                Click("거실");
                Click("파스텔 핑크 린넨");
                Assert.Contains("35 C 구매하고 거실에 적용", Buttons);

                Click("문");
                Click("화이트 셰이커");
                Click("60 C 구매하기");
                // 965 - 60 = 905 for the door style, applied to every room door at once.
                Assert.Equal(905, Credits);
                Assert.Contains("모든 방문이 바뀌었어요", Screen);
                CozyDoor[] framed = CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<CozyDoor>(true)
                    .Where(d => d.hinge != null && d.hinge.parent.name.EndsWith("_Frame")).ToArray();
                Assert.NotEmpty(framed);
                // Each door hinged inside a "_Frame" object gets a CzDoorStyleLeaf child.
                Assert.All(framed, d => Assert.NotNull(d.hinge.Find("CzDoorStyleLeaf")));
            }
            finally { CloseMall(); }
        }

        [Fact]
        public void BuyingASongPlaysItAndTheControlsDriveThePlayer()
        {
            CozyMusicPlayer player = EnsureTurntableAndSong();
            Assert.Contains("track_a_thousand_years", CozyMusicPlayer.TrackIDs);
            Assert.True(CozyComputerManager.HasUnlocked("track_a_thousand_years"));
            try
            {
                OpenMall();
                Click("음악");
                game.Host.Frames(1);
                // The last three buttons are the icon-only Stop, Play/Pause and Next under the playing panel.
                int n = StubInput.LastButtons.Count;
                // Buttons are addressed by one-based index, so #n is the last button. Stop turns
                // the power off and halts playback.
                Click("#" + (n - 2));
                Assert.False(player.isPowerOn);
                Assert.False(player.audioSource.isPlaying);
                Click("#" + (n - 1));
                Assert.True(player.audioSource.isPlaying);
                Assert.Equal("track_a_thousand_years", player.audioSource.clip.name);
                // With one song owned, Next repeats it, and the status line says so.
                Click("#" + n);
                Assert.Contains("다음 곡 (반복): Music 1", Screen);

                game.Host.Run("slide 0.3");
                // The slider sets both the shared volume and the source's, within three decimals.
                Assert.Equal(0.3f, CozyMusicPlayer.Volume, 3);
                Assert.Equal(0.3f, player.audioSource.volume, 3);
                // The volume is also written to the config file in the host's data folder.
                Assert.Contains("TurntableVolume = 0.3", File.ReadAllText(Path.Combine(game.Host.DataDir, "BepInEx", "config", "com.velnetro.cozyroom.cfg")));
            }
            finally { CloseMall(); }

            // A fresh save after buying the computer, the turntable and one song.
            string log = ExampleProcess.Run(ExampleProcess.NewDataDir(), new[] { "terminal computer", "terminal confirm", "frames 30",
                "interact Computer_E_Interact", "click 음악", "click 턴테이블", "frames 1", "click 80 C 구매", "frames 1", "click Music 1", "frames 1",
                "click 25 C 구매", "frames 1", "look Computer_E_Interact", "quit" });
            // 700 - 80 - 25 = 595 C, starting from the $700 left after the computer order in the
            // other fresh-process test.
            Assert.Contains("| 595 C |", log);
            Assert.Contains("재생 선택 (무한 반복): Music 1", log);
        }

        [Fact]
        public void ETogglesThePlacedTurntableWhichIsHeardOnlyOnItsSideOfTheWall()
        {
            CozyMusicPlayer player = EnsureTurntableAndSong();
            WaitASecond();
            // Makes sure the turntable starts switched off; the second wait lets E's cooldown pass
            // again.
            if (player.isPowerOn) { game.Host.Run("interact Turntable_E_PlayStop"); WaitASecond(); }
            Assert.False(player.isPowerOn);

            game.Host.Run("interact Turntable_E_PlayStop");
            Assert.True(player.isPowerOn);
            Assert.True(player.audioSource.isPlaying);
            Transform platter = player.GetComponentsInChildren<Transform>().First(t => t.name == "Turntable_Platter");
            Quaternion before = platter.localRotation;
            game.Host.Frames(30);
            // Thirty frames of playback turn the platter.
            Assert.NotEqual(before, platter.localRotation);
            // Heard from the ship side, the turntable is muted; in the hideout it is not.
            Assert.True(player.audioSource.mute);
            TeleportPatches.TeleportPlayerToHideout(game.Host.Player);
            game.Host.Frames(2);
            Assert.False(player.audioSource.mute);
            TeleportPatches.TeleportPlayerBackToShip(game.Host.Player);
            WaitASecond();
            game.Host.Run("interact Turntable_E_PlayStop");
            Assert.False(player.audioSource.isPlaying);

            // A bought song whose file is gone (and nothing loaded yet): E shows the missing-file tip and plays nothing.
            CozyComputerManager.MarkUnlocked("track_island_starlight_lighthouse");
            // A bought song with no file loaded; the current clip and index are saved so finally
            // can restore them.
            CozyMusicPlayer.UnlockTrack("track_island_starlight_lighthouse", "Music 3");
            AudioClip loaded = player.audioSource.clip;
            int index = player.currentTrackIndex;
            try
            {
                player.audioSource.clip = null;
                // Selects the new song with no clip assigned, so E has to load it and finds no
                // file.
                player.currentTrackIndex = CozyMusicPlayer.TrackIDs.IndexOf("track_island_starlight_lighthouse");
                WaitASecond();
                game.Host.Run("interact Turntable_E_PlayStop");
                game.Host.Frames(1);
                Assert.Contains("음악 파일을 찾을 수 없습니다: Music 3", Screen);
                Assert.False(player.isPowerOn);
                Assert.False(player.audioSource.isPlaying);
            }
            finally
            {
                // Takes the song out of the shared track list and restores the player's index and
                // clip for later tests.
                CozyMusicPlayer.TrackIDs.Remove("track_island_starlight_lighthouse");
                player.currentTrackIndex = index;
                player.audioSource.clip = loaded;
            }
        }
    }
}
