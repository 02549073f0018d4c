/*
 * Plays a host and a guest as two example processes over loopback, each driven by its own script
 * of action strings. Assertions mostly find one side's actions in the other side's log. Play picks
 * a free port, can write a host config first, starts both processes at once and waits for both
 * logs. Many checks depend on order: they find the index of a first state in a log, then require a
 * later state after that index.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace CozyRoom.Tests
{
    /// <summary>A host and a guest, two example processes on 127.0.0.1, each reading the other's effects in its log.</summary>
    public class NetworkTests
    {
        // Both sides play at once; the guest joins the host's port (its start retries until the host listens).
        private static (string host, string guest) Play(string[] hostActions, string[] guestActions, string hostSettings = null)
        {
            // Each side gets its own fresh data folder; only the host's can be given a config.
            string hostData = ExampleProcess.NewDataDir();
            if (hostSettings != null)
            {
                // The config is written before the host starts, so it is in place at launch.
                Directory.CreateDirectory(Path.Combine(hostData, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(hostData, "BepInEx", "config", "com.velnetro.cozyroom.cfg"), hostSettings);
            }
            // Binding port 0 makes the OS choose a free port. The number is read and the listener
            // stopped, so the host process can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            Task<string> host = Task.Run(() => ExampleProcess.Run(hostData, hostActions, "--host", port));
            Task<string> guest = Task.Run(() => ExampleProcess.Run(ExampleProcess.NewDataDir(), guestActions, "--join", port));
            // Result blocks until both processes exit. Stripping \r lets expected text that
            // contains \n, and Split('\n'), match on either line-ending style.
            return (host.Result.Replace("\r", ""), guest.Result.Replace("\r", ""));
        }

        [Fact]
        public void GuestPressesAndShopPurchaseAreAppliedByTheHostAndSeenByBoth()
        {
            // The same four looks run at the end on both sides, so each log records the door,
            // switch, French door and drawer state after the guest's presses.
            string[] looks = { "look StudyDoor_Trigger", "look SwitchTrigger", "look KitchenFrenchDoor_Trigger", "look Drawer_Interact_E" };
            var (host, guest) = Play(new[]
            {
                "frames 5", "terminal house", "terminal confirm", "terminal computer", "terminal confirm",
                "wait 90 Guest E applied kind=11", "wait 2", looks[0], looks[1], looks[2], looks[3], "quit",
            }, new[]
            {
                // At the host's shopping computer: buy the turntable in the shop window.
                "wait 60 Computer_E_Interact", "interact Computer_E_Interact", "click 음악", "click 턴테이블", "frames 1",
                "click 80 C 구매", "wait 30 spawn pose corrected", "frames 2", "look Computer_E_Interact", "key escape",
                // Through the entrance door into the room, then door, switch, French door and drawer.
                "interact CozyDoorE_CozyHingedDoor_현관문", "frames 30", "goto 0.05 0.30 -7.67", "wait 20 Portal ACK",
                "goto 1997.5 120.15 1999", "interact StudyDoor_Trigger", "goto 1998.75 120.15 1997", "interact SwitchTrigger",
                "goto 2002 120.15 2008.5", "interact KitchenFrenchDoor_Trigger", "goto 2003.63 120.15 2023", "interact Drawer_Interact_E",
                "wait 5", looks[0], looks[1], looks[2], looks[3], "quit",
            });
            Assert.Contains("Guest purchase accepted", host);
            // The host's balance is 120 after the guest's 80 C turntable.
            Assert.Contains("credits=120", host); // 200 left after the door and the computer, minus the turntable's 80
            Assert.Contains("Native furniture spawn pose corrected id=", guest);
            Assert.Contains("방장이 구매·적용을 완료했습니다.", guest);
            Assert.Contains("| 120 C | COZY |", guest); // the guest's shop shows the host's balance
            // The guest's walk through the portal is seen on the host as kind 3; the guest logs
            // the host's ACK for it.
            Assert.Contains("Portal snapped client=1 kind=3", host);
            Assert.Contains("Portal ACK received kind=3", guest);
            // Kinds 1, 2, 9 and 11 are the host's records of the guest's four E presses, all from
            // client 1.
            foreach (string kind in new[] { "1", "2", "9", "11" }) Assert.Contains("Guest E applied kind=" + kind + " sender=1", host);
            foreach (string side in new[] { host, guest })
            {
                // Both sides must report the exact same door pose and prompts, showing the host's
                // state reached the guest.
                Assert.Contains("StudyDoor_Trigger at (1995.46, 121.76, 1998.14) rotation (-0.00, 88.00, 0.00), solid; tip: [E] 문 닫기", side);
                Assert.Contains("tip: [E] 현관 조명 켜기", side);
                Assert.Contains("tip: [E] 주방 문 닫기", side);
                Assert.Contains("tip: [E] 오른쪽 윗칸 닫기", side);
            }
        }

        [Fact]
        public void AWallpaperTheGuestBuysIsChargedAndAppliedByTheHostAndShownAppliedOnBoth()
        {
            // The guest opens the same wallpaper page before and after buying, and the host opens
            // it once at the end, so each log records the page state.
            string[] page = { "interact Computer_E_Interact", "click 벽지", "click 서재", "click 파스텔 핑크 린넨", "frames 1", "look Computer_E_Interact" };
            var (host, guest) = Play(
                new[] { "frames 5", "terminal computer", "terminal confirm", "wait 60 Guest purchase accepted", "wait 2" }.Concat(page).Append("quit").ToArray(),
                new[] { "wait 60 Computer_E_Interact" }.Concat(page).Concat(new[] { "click 35 C 구매하고 서재에 적용", "wait 10", "key escape" }).Concat(page).Append("quit").ToArray());
            // 1000 - 300 for the computer - 35 = 665.
            Assert.Contains("credits=665", host); // 1000 - 300 for the computer - 35
            const string applied = "벽지: 파스텔 핑크 린넨 | 적용 중";
            Assert.Contains(applied, host);
            // The guest's first view shows the price line; the applied line must come later in its
            // log.
            int before = guest.IndexOf("벽지: 파스텔 핑크 린넨 | 35 C");
            Assert.True(before >= 0, guest);
            Assert.True(guest.IndexOf(applied, before) > before, guest);
            // The host's new balance appears on the guest's page only after that first view.
            Assert.Contains("| 665 C |", guest.Substring(before));
        }

        [Fact]
        public void APieceTheHostStoresIsListedToTheGuestAndBroughtBackAtTheGuestsRequest()
        {
            // The guest looks up the spawned clone by name at several points; each result is
            // searched for in order.
            const string turntable = "look CozyNativeTest_v1_cozy_turntable(Clone)";
            var (host, guest) = Play(new[]
            {
                "frames 5", "terminal house", "terminal confirm", "terminal computer", "terminal confirm", "wait 60 Guest purchase accepted",
                // Into the room, then B on the delivered turntable and X to store it.
                "wait 2", "interact CozyDoorE_CozyHingedDoor_현관문", "frames 5", "goto 2005 120.15 2002.5",
                "key b", "frames 2", "key x", "frames 3", "wait 90 Guest N retrieval", "wait 3", "quit",
            }, new[]
            {
                "wait 60 Computer_E_Interact", "interact Computer_E_Interact", "click 음악", "click 턴테이블", "frames 1",
                "click 80 C 구매", "wait 30 spawn pose corrected", "key escape", turntable,
                "wait 60 Skipped UNREADY prefab/anchor: CozyNativeTest_v1_cozy_turntable", turntable,
                "terminal storage", "wait 20 Guest STORAGE received", "terminal storage", "terminal n1", "wait 8", turntable, "quit",
            });
            Assert.Contains("Guest STORAGE sent sender=1 count=1", host);
            // After the host stores the turntable, the guest's look finds nothing with that name;
            // this index marks the stored point.
            int stored = guest.IndexOf("[host] nothing named CozyNativeTest_v1_cozy_turntable(Clone)");
            Assert.True(stored > 0, guest);
            Assert.Contains("Guest STORAGE received count=1", guest);
            // The \n in the expected text only matches because Play removed carriage returns.
            Assert.Contains("--- 코지룸 가구 보관함 (방장 동기화) ---\nN1  Turntable", guest);
            Assert.Contains("방장에게 코지룸 가구 N1 꺼내기를 요청했습니다.", guest);
            Assert.Contains("Guest N retrieval sender=1 n=1 success=True", host);
            // After retrieval the turntable is found on the guest again, after the stored point.
            Assert.Contains("CozyNativeTest_v1_cozy_turntable(Clone) at", guest.Substring(stored));
        }

        [Fact]
        public void APieceTheHostMovesWithBStandsAtTheHostsPoseOnTheGuest()
        {
            const string turntable = "look CozyNativeTest_v1_cozy_turntable(Clone)";
            var (host, guest) = Play(new[]
            {
                // Build volumes on (the master setting), buy a turntable at the computer, give the guest time to see it.
                "frames 5", "terminal house", "terminal confirm", "terminal computer", "terminal confirm", "wait 90 Guest message handshake",
                "interact Computer_E_Interact", "click 음악", "click 턴테이블", "frames 1", "click 80 C 구매", "frames 5", "key escape", "wait 5",
                // Into the room, B on the turntable, B again on the floor to its front left.
                "interact CozyDoorE_CozyHingedDoor_현관문", "frames 5", "goto 2005 120.15 2002.5", "face 33 0", "key b", "frames 2",
                "face 45 -30", "frames 2", "key b", "frames 3", "look CozyNative_cozy_turntable", "wait 20", "quit",
            }, new[] { "wait 90 CozyNativeTest_v1_cozy_turntable(Clone)", turntable, "wait 25", turntable, "quit" }, "[Cozy Apartment]\nCozyMasterSetting = true\n");
            // Single fails unless the host made exactly one look at the moved turntable.
            string moved = host.Split('\n').Single(l => l.StartsWith("[host] CozyNative_cozy_turntable at "));
            // Takes the text from " at " up to the first ';', which is the position and rotation,
            // for example " at (x, y, z) rotation (...)".
            string pose = moved.Substring(moved.IndexOf(" at "), moved.IndexOf(';') - moved.IndexOf(" at ")); // position and rotation
            // (2005.00, 120.10, 2004.25) is the delivery spot: room (2000, 120, 2000) plus local
            // (5, 0.1, 4.25).
            Assert.DoesNotContain("(2005.00, 120.10, 2004.25)", pose); // moved off its delivery spot
            int spawned = guest.IndexOf("CozyNativeTest_v1_cozy_turntable(Clone) at (2005.00, 120.10, 2004.25)");
            Assert.True(spawned >= 0, guest);
            // Later in the guest's log the same object must show exactly the host's pose.
            Assert.True(guest.IndexOf("CozyNativeTest_v1_cozy_turntable(Clone)" + pose, spawned) > spawned, pose + "\n" + guest);
        }

        [Fact]
        public void AnItemTheHostDropsInTheRoomTakesTheHostsPoseOnTheGuestWhenTheRoomStops()
        {
            const string axle = "look Large axle(Clone)";
            var (host, guest) = Play(new[]
            {
                "frames 5", "terminal house", "terminal confirm", "wait 90 Guest message handshake",
                "interact CozyDoorE_CozyHingedDoor_현관문", "frames 5", "hold Large axle", "hold Flashlight", "frames 3", axle,
                "leave", "wait 15", "quit",
            }, new[] { "wait 90 Large axle(Clone)", axle, "wait 25", axle, "quit" });
            // Dropped half a metre in front of the host in the foyer; the guest first has it where it was spawned.
            Assert.Contains("Large axle(Clone) at (2000.00, 120.15, 1996.70)", host);
            // The guest first sees the axle at z = 1996.20, 0.5 m short of where the host drops
            // it.
            int spawned = guest.IndexOf("Large axle(Clone) at (2000.00, 120.15, 1996.20)");
            Assert.True(spawned >= 0, guest);
            // Later the guest's log shows the host's pose at z = 1996.70.
            Assert.True(guest.IndexOf("Large axle(Clone) at (2000.00, 120.15, 1996.70)") > spawned, guest);
        }

        [Fact]
        public void MusicBoughtByTheGuestPlaysOnBothAndTheGuestsTurntablePressStopsItOnBoth()
        {
            // The music page is read on both sides at two points; the guest's last visit leaves
            // out the escape key.
            string[] shop = { "interact Computer_E_Interact", "click 음악", "frames 1", "look Computer_E_Interact", "key escape" };
            var (host, guest) = Play(new[]
            {
                "frames 5", "terminal house", "terminal confirm", "terminal computer", "terminal confirm",
                "wait 90 credits=95", "wait 3", shop[0], shop[1], shop[2], shop[3], shop[4],
                "wait 60 Portal snapped", "wait 12", shop[0], shop[1], shop[2], shop[3], shop[4], "quit",
            }, new[]
            {
                "wait 60 Computer_E_Interact", "interact Computer_E_Interact", "click 음악", "click 턴테이블", "frames 1",
                "click 80 C 구매", "wait 30 spawn pose corrected", "frames 2", "click Music 1", "frames 1", "click 25 C 구매",
                "wait 8", shop[1], shop[2], shop[3], shop[4],
                "interact CozyDoorE_CozyHingedDoor_현관문", "frames 30", "goto 0.05 0.30 -7.67", "wait 20 Portal ACK",
                "goto 2004 120.15 2003", "interact Turntable_E_PlayStop", "wait 6", shop[0], shop[1], shop[2], shop[3], "quit",
            });
            foreach (string side in new[] { host, guest })
            {
                // The music page line while playing; the stopped line must appear after it on both
                // host and guest.
                int playing = side.IndexOf("COZY | Music 1 | 재생 중 | N O W   P L A Y I N G | Music 1");
                Assert.True(playing >= 0, side);
                Assert.True(side.IndexOf("COZY | Music 1 | 멈춤 | N O W   P L A Y I N G | Music 1", playing) > playing, side);
            }
        }
    }
}
