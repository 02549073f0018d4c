/*
 * Drives one shared game host frame by frame to check the apartment built under the ship, what is
 * hidden or silenced on each side of the teleport, HUD tips, light switches and the window mover.
 * Room starts the host before fetching the room. Enter, Leave and Seconds move the player or
 * advance time. Assertions read object state, the labels drawn in the last frame and the host log.
 * Tests that touch shared state undo it in finally blocks, because the fixture is shared across
 * the collection. The restart and config tests instead run a separate process twice against a
 * fresh data directory.
 */
using System.IO;
using System.Linq;
using CozyRoom;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace CozyRoom.Tests
{
    /// <summary>The apartment build, presence isolation, HUD tips, windows and lights, moving a window, config.</summary>
    [Collection(GameCollection.Name)]
    public class ApartmentTests
    {
        /// <summary>
        /// Shared with every test in the collection, so a room, player position or object left
        /// behind by one test is seen by the next.
        /// </summary>
        private readonly GameFixture game;

        public ApartmentTests(GameFixture game) { this.game = game; }

        // The shared host starts on first use, so it is touched before the room is asked for.
        private GameObject Room
        {
            get { Assert.NotNull(game.Host); CozyRoomManager.EnsureHideoutSpawned(); return CozyRoomPlugin.ActiveRoomInstance; }
        }

        private static Transform Find(GameObject root, string name) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        /// <summary>
        /// Two frames pass after the teleport so the assertions see the state after the move, not
        /// during it.
        /// </summary>
        private void Enter() { TeleportPatches.TeleportPlayerToHideout(game.Host.Player); game.Host.Frames(2); }

        private void Leave() { TeleportPatches.TeleportPlayerBackToShip(game.Host.Player); game.Host.Frames(2); }

        // Several seconds of (unscaled) time in a few long frames.
        private void Seconds(float seconds)
        {
            // FrameStep is saved and restored in finally so later tests run at the normal step
            // even if a frame throws.
            float step = StubEngine.FrameStep;
            StubEngine.FrameStep = 0.25f;
            // Rounds up so at least the requested time passes: 7 s gives 28 frames, 5.1 s gives 21
            // frames (5.25 s).
            try { game.Host.Frames((int)System.Math.Ceiling(seconds / 0.25f)); }
            finally { StubEngine.FrameStep = step; }
        }

        [Fact]
        public void RoomIsBuiltOnceUnderTheShipWithItsParts()
        {
            GameObject room = Room;
            Assert.NotNull(room);
            // The room hangs off the ship's elevator transform, but far from it, at local (2000,
            // 120, 2000).
            Assert.Same(game.Host.Round.elevatorTransform, room.transform.parent);
            Assert.Equal(new Vector3(2000f, 120f, 2000f), room.transform.localPosition);
            foreach (string part in new[] { "ApartmentFloor", "ApartmentWall", "Ceiling_KitchenSuite", "FoyerInnerDoor_Frame", "StudyDoor_Frame", "KitchenFrenchDoor_Root",
                         "MitaShipReturnDoor", "SecondFloorLoft_Root", "LivingRoomStairs", "CozyDaylightWindows" })
                Assert.True(Find(room, part) != null, "missing " + part);
            Assert.Equal(9, room.GetComponentsInChildren<CozyLightSwitch>(true).Length);
            // Wallpaper repeats once per 2 m along a wall running on Z (16.4 m) as on X (16.9 m).
            Transform[] walls = room.GetComponentsInChildren<Transform>(true).Where(t => t.name == "ApartmentWall").ToArray();
            // The last argument compares to three decimal places.
            Assert.Equal(8.2f, walls.Single(w => w.localPosition == new Vector3(14f, 2.25f, 18f)).GetComponent<Renderer>().sharedMaterial.mainTextureScale.x, 3);
            Assert.Equal(8.45f, walls.Single(w => w.localPosition == new Vector3(5.75f, 2.25f, 26f)).GetComponent<Renderer>().sharedMaterial.mainTextureScale.x, 3);

            // A second call must reuse the same room rather than build another: the instance is
            // unchanged and only one CozyRoom_Apartment transform exists.
            CozyRoomManager.EnsureHideoutSpawned();
            Assert.Same(room, CozyRoomPlugin.ActiveRoomInstance);
            Assert.Single(Object.FindObjectsOfType<Transform>(), t => t.name == "CozyRoom_Apartment");
        }

        [Fact]
        public void RoomIsHiddenOutsideAndOutdoorsIsMutedInside()
        {
            GameObject room = Room;
            // The test must start outside; an earlier test may have left the player in the
            // hideout.
            if (TeleportPatches.IsInHideout) Leave();
            Renderer floor = Find(room, "ApartmentFloor").GetComponent<Renderer>();
            Light foyerLight = Find(Find(room, "FoyerLight_Fixture").gameObject, "LightSource").GetComponent<Light>();
            // Outdoor objects made by the test itself: a fully 3D audio source, a directional
            // light and a rain particle renderer, each expected to be silenced inside and restored
            // outside.
            var ambience = new GameObject("ShipAmbience").AddComponent<AudioSource>();
            ambience.spatialBlend = 1f;
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            var rain = new GameObject("RainParticles").AddComponent<ParticleSystemRenderer>();
            Light radar = game.Host.Player.nightVisionRadar;
            radar.enabled = true;
            radar.intensity = 3f;
            bool radarOnDuringRender = true;
            // Records whether the night vision radar is on while the gameplay camera renders, so
            // the test can tell it is off during rendering even though it reads as enabled with
            // intensity 3 between frames.
            System.Action<ScriptableRenderContext, Camera> probe = (c, cam) =>
            {
                if (cam == game.Host.Player.gameplayCamera) radarOnDuringRender = radar.enabled || radar.intensity > 0f;
            };
            try
            {
                Seconds(7f);
                // Outside, the room floor and its lights are off and the ambience is not muted.
                Assert.False(floor.enabled || foyerLight.enabled || ambience.mute);

                RenderPipelineManager.beginCameraRendering += probe;
                Enter();
                game.Host.Frames(3);
                Assert.True(floor.enabled && foyerLight.enabled && ambience.mute);
                Assert.False(sun.enabled || rain.enabled || radarOnDuringRender);
                Assert.True(radar.enabled && radar.intensity == 3f);

                Leave();
                // Leaving restores the ambience, sun and rain at once, with no extra frames.
                Assert.True(!ambience.mute && sun.enabled && rain.enabled);
            }
            finally
            {
                // Unsubscribed first so the probe stops running in later tests; the final frame
                // gives the Destroy calls time to complete.
                RenderPipelineManager.beginCameraRendering -= probe;
                if (TeleportPatches.IsInHideout) Leave();
                Object.Destroy(ambience.gameObject);
                Object.Destroy(sun.gameObject);
                Object.Destroy(rain.gameObject);
                game.Host.Frames(1);
            }
        }

        [Fact]
        public void HudTipShowsForFiveAndAHalfSecondsAndHangulTextGetsAHangulFont()
        {
            CozyHudTip.Show("CozyRoom ✨", "보관함이 가득 찼습니다", true);
            game.Host.Frames(1);
            // The label is the title with the sparkle removed but its trailing space kept.
            Assert.Contains("CozyRoom ", StubInput.LastLabels);
            // After about 5 s the tip is still drawn; another second (about 6 s in all) removes
            // it, bracketing the 5.5 s in the test name.
            Seconds(5f);
            Assert.Contains("보관함이 가득 찼습니다", StubInput.LastLabels);
            Seconds(1f);
            Assert.DoesNotContain("보관함이 가득 찼습니다", StubInput.LastLabels);

            // A font that reports Hangul glyphs, unlike plain, which only has ASCII; only the
            // Korean text should be moved onto it.
            var hangul = ScriptableObject.CreateInstance<TMP_FontAsset>();
            hangul.name = "LCKRL";
            hangul.hasHangul = true;
            hangul.material = new Material(Shader.Find("HDRP/Lit"));
            var plain = ScriptableObject.CreateInstance<TMP_FontAsset>();
            TMP_Text korean = HudText("KoreanTip", "안방 조명 켜기", plain);
            TMP_Text english = HudText("EnglishTip", "Lights on", plain);
            try
            {
                // The test only checks that by 31 s the Korean label uses the Hangul font and the
                // English one keeps its font.
                Seconds(31f);
                Assert.Same(hangul, korean.font);
                Assert.Same(plain, english.font);
            }
            finally
            {
                Object.Destroy(korean.gameObject);
                Object.Destroy(english.gameObject);
                // The Hangul font is destroyed too, so later tests cannot find it.
                Object.Destroy(hangul);
                game.Host.Frames(1);
            }
        }

        [Fact]
        public void DaylightWindowsLoftWindowAndLampStatesAreBuilt()
        {
            GameObject room = Room;
            Transform windows = Find(room, "CozyDaylightWindows");
            // The master switch is off by default, so the living and study windows are movable and have no openings.
            Assert.Equal(new[] { "living", "study" }, windows.GetComponentsInChildren<CozyWallWindowMover>(true).Select(m => m.PlacementId).ToArray());
            Assert.NotNull(windows.Find("KitchenLeft_OriginalGLB_Window1"));
            // With the master switch off, the kitchen window exists but gets no half-strength sun
            // spot.
            Assert.Null(Find(room, "KitchenWindow1_HalfStrengthAngledSun_Spot"));
            Assert.NotNull(Find(room, "CozyLoftPanorama_ActualGLB").GetComponentInChildren<MeshRenderer>());
            var glass = Find(room, "LoftPanorama_TransparentSolidGlassCollider").GetComponent<BoxCollider>();
            // The loft panorama glass is a solid, non-trigger collider of the given size, so the
            // player cannot walk through it.
            Assert.True(!glass.isTrigger && glass.size == new Vector3(0.18f, 3.5f, 9.1f));
            Light sun = Find(room, "LoftPanorama_RealHDRP_RectangularWarmSun").GetComponent<Light>();
            Assert.True(sun.type == LightType.Spot && sun.cookie != null);

            CozyLightSwitch kitchen = room.GetComponentsInChildren<CozyLightSwitch>(true).Single(s => s.roomName == "주방");
            Material diffuser = kitchen.targetDiffusers[0].sharedMaterial;
            InteractTrigger trigger = kitchen.GetComponentInChildren<InteractTrigger>();
            Enter();
            try
            {
                // The player is placed at a fixed offset from the switch before the interaction.
                game.Host.Player.transform.position = kitchen.transform.position + new Vector3(0f, -1.45f, 1.2f);
                trigger.Interact(game.Host.Player.transform);
                // The first press turns the kitchen lights off, so they start on; the diffuser
                // drops to 0.08 grey and the tip then offers to switch them on.
                Assert.False(kitchen.isOn || kitchen.targetLights[0].enabled);
                Assert.Equal(new Color(0.08f, 0.08f, 0.08f, 1f), diffuser.GetColor("_EmissiveColor"));
                Assert.Equal("[E] 주방 조명 켜기", trigger.hoverTip);
                // Sixty frames pass before the second press.
                game.Host.Frames(60);
                trigger.Interact(game.Host.Player.transform);
                Assert.True(kitchen.targetLights[0].enabled);
                // On again: the emissive colour is (1, 0.98, 0.92) times 2.5, which gives (2.5,
                // 2.45, 2.3); the alpha becomes 2.5 as well.
                Assert.Equal(new Color(1f, 0.98f, 0.92f) * 2.5f, diffuser.GetColor("_EmissiveColor"));
            }
            finally { Leave(); }
        }

        [Fact]
        public void LivingWindowMovesToAnotherWallWithBAndEscCancels()
        {
            GameObject room = Room;
            Transform window = Find(room, "LivingRoom_OriginalGLB_MainWindow");
            PlayerControllerB player = game.Host.Player;
            Enter();
            try
            {
                // Takes room-local coordinates, so positions are independent of where the room
                // sits; the camera is levelled so the aim follows the yaw alone.
                void Stand(float x, float z, float yaw)
                {
                    player.transform.position = room.transform.TransformPoint(new Vector3(x, 0.15f, z));
                    player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                    player.gameplayCamera.transform.localRotation = Quaternion.identity;
                    game.Host.Frames(1);
                }
                void Press(string key) { StubInput.Press(key); game.Host.Frames(1); }

                // Face the window on the east wall, B, then aim at the living room's west wall and B again.
                Vector3 start = room.transform.InverseTransformPoint(window.position);
                // 3.7 m west of the window, facing east (yaw 90) toward it.
                Stand(start.x - 3.7f, start.z, 90f);
                Press("b");
                game.Host.Frames(1);
                Assert.Contains("WINDOW  |  B: Place on wall  |  ESC: Cancel", StubInput.LastLabels);
                game.Host.Frames(25);
                // The middle of the living room at z 6, facing the west wall (yaw 270).
                Stand(0f, 6f, 270f);
                Press("b");
                Vector3 placed = room.transform.InverseTransformPoint(window.position);
                // Placed 1.75 m up on the west wall at x -2.205, facing +X into the room.
                Assert.True(Vector3.Distance(placed, new Vector3(-2.205f, 1.75f, 6f)) < 0.01f && window.forward.x > 0.999f);
                Assert.Contains(game.Host.Log, l => l.Contains("[CozyWindow] Saved living window wall placement"));
                Assert.DoesNotContain("WINDOW  |  B: Place on wall  |  ESC: Cancel", StubInput.LastLabels);

                // Picked up again, aimed at the stair section of the east wall (refused), then Esc puts it back.
                Press("b");
                game.Host.Frames(25);
                Stand(10f, 5f, 90f);
                Press("b");
                Assert.Contains(game.Host.Log, l => l.Contains("[CozyWindow] Only a flat wall with enough room is valid."));
                Press("escape");
                // Esc returns the window to where the previous placement left it, not to its
                // starting wall.
                Assert.Equal(placed, room.transform.InverseTransformPoint(window.position));
                game.Host.Frames(1);
                Assert.DoesNotContain(StubInput.LastLabels, l => l.StartsWith("WINDOW"));
            }
            finally { Leave(); }
        }

        [Fact]
        public void MovedWindowComesBackAfterARestart()
        {
            // Each run gets a fresh data directory, deleted in finally, so saves and config from
            // other tests cannot leak in.
            string data = ExampleProcess.NewDataDir();
            try
            {
                // In through the bought entrance door, B on the living window, B on the west wall, save.
                string first = ExampleProcess.Run(data, new[] { "frames 30", "terminal house", "terminal confirm",
                    "interact CozyDoorE_CozyHingedDoor_현관문", "frames 5", "goto 2010 120.15 2008.65", "face 0 90", "key b", "frames 30",
                    "goto 2000 120.15 2006", "face 0 270", "key b", "save", "quit" });
                Assert.Contains("[CozyWindow] Saved living window wall placement in LCSaveFile1", first);
                // A second start in the same directory must load the saved placement.
                string second = ExampleProcess.Run(data, new[] { "frames 30", "look LivingRoom_OriginalGLB_MainWindow", "quit" });
                // Room origin (2000, 120, 2000) plus the local placement (-2.205, 1.75, 6) gives
                // (1997.795, 121.75, 2006), printed as 1997.79.
                Assert.Contains("LivingRoom_OriginalGLB_MainWindow at (1997.79, 121.75, 2006.00) rotation (-0.00, 90.00, 0.00)", second);
            }
            finally { Directory.Delete(data, true); }
        }

        [Fact]
        public void ConfigIsWrittenWithDefaultsAndAChangeTakesEffectAtTheNextStart()
        {
            string data = ExampleProcess.NewDataDir();
            try
            {
                // Both runs use identical actions, so any difference in the output comes from the
                // edited config.
                string[] actions = { "frames 30", "look LivingRoom_OriginalGLB_MainWindow", "quit" };
                string first = ExampleProcess.Run(data, actions);
                string cfg = Path.Combine(data, "BepInEx", "config", "com.velnetro.cozyroom.cfg");
                string text = File.ReadAllText(cfg);
                foreach (string entry in new[] { "[Music]", "TurntableVolume = 0.56", "[Kitchen Window Test]", "Enabled = true", "SunIntensity = 75",
                             "[Daylight Windows v2.4.14]", "OpenLivingAndStudyWindows = true",
                             "[Cozy Apartment]", "CozyMasterSetting = false", "[Language]", "UILanguage = Korean" })
                    Assert.Contains(entry, text);
                // Master switch off: the living window stays movable (it has its collider) and the kitchen has no sunlight.
                Assert.Contains("LivingRoom_OriginalGLB_MainWindow at (2013.71, 122.05, 2008.65) rotation (0.00, 270.00, 0.00), solid", first);
                // With the master switch off, no kitchen sun test lines are logged.
                Assert.DoesNotContain("[KitchenSunTest]", first);

                // Changes two values in the file written by the first run; the second run shows
                // they are read at the next start.
                File.WriteAllText(cfg, text.Replace("CozyMasterSetting = false", "CozyMasterSetting = true").Replace("SunIntensity = 75", "SunIntensity = 150"));
                string second = ExampleProcess.Run(data, actions);
                Assert.Contains("[KitchenDaylight] Left window HALF sun: intensity=67, range=4", second);
                Assert.Contains("[KitchenSunTest] Second window: angled sun, intensity=134, range=5", second);
                // With the master switch on, the living window sits at a different position and
                // reports a screen instead of a solid collider.
                Assert.Contains("LivingRoom_OriginalGLB_MainWindow at (2014.20, 122.05, 2008.31) rotation (0.00, 270.00, 0.00); screen", second);
            }
            finally { Directory.Delete(data, true); }
        }

        private static TMP_Text HudText(string name, string text, TMP_FontAsset font)
        {
            var go = new GameObject(name);
            // Parented under the HUD with its local pose kept, so the text is part of the HUD
            // tree.
            go.transform.SetParent(HUDManager.Instance.transform, false);
            TMP_Text t = go.AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.font = font;
            return t;
        }
    }
}
