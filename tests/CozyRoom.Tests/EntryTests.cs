/*
 * Checks the hideout's ways in and out, the pastel door and shopping computer unlockables, and
 * cozystorage. The two purchase tests each start a separate example process on a fresh data
 * folder, so credits and unlocks start clean, and they check only the log that process prints. The
 * other tests drive the shared GameHost directly. They must undo what they change in finally
 * blocks (ship door, held items, player position, room position), because later tests in the same
 * collection reuse that session. Step and Wait are the two ways these tests let frames run after
 * moving the player.
 */
using System;
using System.Linq;
using CozyRoom;
using CozyRoom.Example;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace CozyRoom.Tests
{
    /// <summary>The door and shop PC unlockables, entering and leaving the hideout, cozystorage, protections.</summary>
    [Collection(GameCollection.Name)]
    public class EntryTests
    {
        /// <summary>
        /// xUnit injects this through the Game collection, so every test class in that collection
        /// shares one fixture and one session.
        /// </summary>
        private readonly GameFixture game;

        public EntryTests(GameFixture game) { this.game = game; }

        private GameHost Host => game.Host;
        private PlayerControllerB Player => game.Host.Player;

        /// <summary>
        /// Counts occurrences by how much the text shrinks when all of them are removed. For "ab ab
        /// x" and "ab", 7 minus 3 gives 4, and 4 / 2 gives 2. part must not be empty, since its
        /// length is the divisor.
        /// </summary>
        private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        [Fact]
        public void PastelDoorIsBoughtOnceStoredAndBroughtBackAndTooFewCreditsBuyNothing()
        {
            // The door is ordered first and leaves $125, so the later computer order fails. The b
            // and x keys at the door's spot put it away, "terminal storage" lists it, and
            // "terminal cozy" asks for it back. The two look actions show the portal missing and
            // then standing again.
            string log = ExampleProcess.Run(ExampleProcess.NewDataDir(), new[]
            {
                "frames 30", "terminal buy teleporter", "terminal confirm",
                "terminal house", "terminal confirm", "terminal room",
                "terminal buy computer", "terminal confirm",
                "goto -0.94 0.3 -3", "face 29 180", "key b", "key x", "frames 5", "look Door_WalkThroughPortal", "terminal storage",
                "terminal cozy", "frames 5", "look Door_WalkThroughPortal", "quit",
            });
            Assert.Contains("Total cost of item: $500.", log);
            Assert.Contains("Ordered the CozyRoom Pastel Door! Your new balance is $125.", log);
            Assert.Contains("Already purchased for this company.", log);
            // Carriage returns are removed so the multi-line check holds whether the process
            // writes CRLF or LF line endings.
            Assert.Contains("You could not afford these items!\nYour balance is $125.", log.Replace("\r", ""));
            Assert.DoesNotContain("Ordered the CozyRoom Shopping Computer", log);
            // The walk-through portal is gone from the scene while the door sits in storage.
            Assert.Contains("nothing named Door_WalkThroughPortal", log);
            Assert.Contains("Objects in storage:\nCozyRoom Pastel Door", log.Replace("\r", ""));
            Assert.Contains("CozyRoom Pastel Door retrieval requested from STORAGE.", log);
            // After retrieval the door stands again, and its portal is at this position.
            Assert.Contains("Door_WalkThroughPortal at (-1.50, 1.60, -4.75)", log);
        }

        [Fact]
        public void ShoppingComputerIsBoughtWithCreditsAndItsEOpensTheShop()
        {
            // Orders the computer with "terminal computer" alone and prints the button list before
            // and after pressing E on it.
            string log = ExampleProcess.Run(ExampleProcess.NewDataDir(), new[]
            {
                "frames 30", "terminal computer", "terminal confirm", "frames 5", "buttons",
                "interact Computer_E_Interact", "buttons", "terminal buy computer", "quit",
            });
            Assert.Contains("Ordered the CozyRoom Shopping Computer! Your new balance is $700.", log);
            // Keeps only the lines printed by the buttons action. Index 0 is from before E and
            // index 1 from after it.
            string[] buttons = log.Split('\n').Where(l => l.StartsWith("[host] buttons:")).ToArray();
            // Before E no mall is open, so the line carries no buttons; TrimEnd drops a trailing
            // space or carriage return.
            Assert.Equal("[host] buttons:", buttons[0].TrimEnd());
            // After E the mall's first tabs are shown; MallTests checks the same row under the
            // English config.
            Assert.Contains("가구 | 음악 | 벽지", buttons[1]);
            Assert.Contains("Already purchased for this company.", log);
        }

        // Moves the player there and lets the trigger step run.
        private void Step(Vector3 position, int frames = 2)
        {
            Player.TeleportPlayer(position, false, 0f, false, true);
            // At least two frames, so the trigger checks run with the player at the new position.
            Host.Frames(frames);
        }

        // Lets game time pass in quarter-second frames.
        private void Wait(float seconds)
        {
            // Saves the current frame length so it can be restored even if Frames throws, and
            // other tests keep their frame timing.
            float step = StubEngine.FrameStep;
            StubEngine.FrameStep = 0.25f;
            // The frame count is rounded up: Wait(3f) runs 12 frames of 0.25 s, and Wait(2f) runs
            // 8.
            try { Host.Frames((int)Math.Ceiling(seconds / 0.25f)); }
            finally { StubEngine.FrameStep = step; }
        }

        // A pastel door built by the plug-in's own door builder, standing in the ship as the linked ship door.
        private GameObject BuildDoor()
        {
            var door = new GameObject("EntryTestDoor");
            // The door is parented to the ship, so its local position moves with the elevator
            // transform.
            door.transform.SetParent(Host.Round.elevatorTransform, false);
            door.transform.localPosition = new Vector3(4f, 0.18f, -9f);
            // The builder adds the Door_WalkThroughPortal child and the hinged door's
            // InteractTrigger, which the entrance test looks up by name.
            TeleportPatches.BuildShipCuteDoorVisual(door);
            // Setting ShipDoorInstance makes the hideout exits return the player beside this door,
            // not the ship's usual one.
            TeleportPatches.ShipDoorInstance = door;
            return door;
        }

        /// <summary>
        /// Undoes BuildDoor and the hideout trip. The player is sent back while the test door is
        /// still the linked door. Then the previous door is restored, the test door is destroyed,
        /// the player goes to the first spawn point, and 3 s pass so later tests start with the
        /// cooldowns over.
        /// </summary>
        private void BackOnShip(GameObject door, GameObject previousDoor)
        {
            if (TeleportPatches.IsInHideout) TeleportPatches.TeleportPlayerBackToShip(Player);
            TeleportPatches.ShipDoorInstance = previousDoor;
            UnityEngine.Object.Destroy(door);
            Player.TeleportPlayer(Host.Round.playerSpawnPositions[0].position, false, 0f, false, true);
            Wait(3f);
        }

        [Fact]
        public void OpenEntranceDoorLeadsIntoTheHideoutAndTheExitsLeadBackToTheShipDoor()
        {
            // Keeps the session's current ship door so BackOnShip can put it back.
            GameObject previous = TeleportPatches.ShipDoorInstance;
            // Waits 3 s first so a teleport cooldown left by an earlier test cannot block the
            // first entry.
            Wait(3f);
            GameObject door = BuildDoor();
            try
            {
                Vector3 portal = door.transform.Find("Door_WalkThroughPortal").position;
                // The portal's x and z at 0.12 above the door's base, a point on the deck inside
                // the doorway.
                Vector3 onDeck = new Vector3(portal.x, door.transform.position.y + 0.12f, portal.z);
                Step(onDeck);
                Assert.False(TeleportPatches.IsInHideout); // the leaf is closed
                // Steps off the portal, 2.5 units in front of the door, before opening it.
                Step(door.transform.position + door.transform.forward * 2.5f);

                // Single also checks that the door has exactly one trigger with this name;
                // pressing it opens the leaf.
                door.GetComponentsInChildren<InteractTrigger>().Single(t => t.name == "CozyDoorE_CozyHingedDoor_현관문").Interact(Player.transform);
                // Holds a flashlight so the test can check that a carried item goes into the
                // hideout too.
                Host.Run("hold Flashlight");
                GrabbableObject carried = Player.currentlyHeldObjectServer;
                Step(onDeck);
                Assert.True(TeleportPatches.IsInHideout);
                Vector3 foyer = CozyRoomManager.GetHideoutFoyerWorldPos();
                // The foyer is the active room's position offset by (0, 0.15, -3.8), and the
                // player lands on it.
                Assert.Equal(CozyRoomPlugin.ActiveRoomInstance.transform.position + new Vector3(0f, 0.15f, -3.8f), foyer);
                Assert.True(Vector3.Distance(foyer, Player.transform.position) < 0.01f);
                // The carried flashlight arrives within 2 units of the foyer.
                Assert.True(Vector3.Distance(foyer, carried.transform.position) < 2f);

                // Right up against the solid return door: the walk-through portal sends the player back, once the cooldown ran out.
                Vector3 leaf = GameObject.Find("MitaShipReturnDoor").transform.position;
                // A point at foyer height, 0.06 + 0.52 = 0.58 in +z from the return door's leaf.
                Vector3 atLeaf = new Vector3(leaf.x, foyer.y, leaf.z + 0.06f + 0.52f);
                // 60 frames at the normal frame length still fall inside the return cooldown, so
                // the player stays in.
                Step(atLeaf, 60);
                Assert.True(TeleportPatches.IsInHideout);
                // Two more seconds in quarter-second frames let the cooldown run out, and the
                // portal sends the player back.
                Wait(2f);
                Assert.False(TeleportPatches.IsInHideout);
                Vector3 shipSide = door.transform.position + door.transform.forward * 2.5f;
                // Only the horizontal position is compared, by copying the player's own height
                // into the expected point.
                Assert.True(Vector3.Distance(new Vector3(shipSide.x, Player.transform.position.y, shipSide.z), Player.transform.position) < 0.01f);

                // [E] on the foyer door, then the fall rescue.
                TeleportPatches.TeleportPlayerToHideout(Player);
                Assert.True(TeleportPatches.IsInHideout);
                InteractTrigger exitE = GameObject.Find("ReturnTrigger").GetComponent<InteractTrigger>();
                Assert.Equal("[E] 나가기", exitE.hoverTip);
                exitE.Interact(Player.transform);
                Assert.False(TeleportPatches.IsInHideout);
                TeleportPatches.TeleportPlayerToHideout(Player);
                // Twelve frames 20 units below the foyer set off the fall rescue, which puts the
                // player back near the test door.
                Step(foyer + Vector3.down * 20f, 12);
                Assert.False(TeleportPatches.IsInHideout);
                Assert.True(Vector3.Distance(door.transform.position, Player.transform.position) < 3f);
            }
            finally
            {
                // Destroys the flashlight if it is still held and clears the reference, so the
                // player starts the next test empty-handed.
                if (Player.currentlyHeldObjectServer != null) UnityEngine.Object.Destroy(Player.currentlyHeldObjectServer.gameObject);
                Player.currentlyHeldObjectServer = null;
                BackOnShip(door, previous);
            }
        }

        [Fact]
        public void CozyStorageListsRetrievesAndDeletesStoredLegacyFurnitureEachShownOnce()
        {
            // The table and bed are looked up by catalog id and spawned directly, as stored
            // furniture without a terminal purchase.
            ShopItem tableItem = CozyCatalog.AllItems.Find(i => i.id == "furn_living_table");
            ShopItem bedItem = CozyCatalog.AllItems.Find(i => i.id == "furn_master_bed");
            GameObject table = CozyRoomManager.SpawnFurnitureObject(tableItem);
            GameObject bed = CozyRoomManager.SpawnFurnitureObject(bedItem);
            // On failure the last 30 log lines are the assertion message, so spawn errors show up.
            Assert.True(table != null && bed != null, string.Join("\n", Host.Log.TakeLast(30)));
            try
            {
                // Storing deactivates the object and keeps it, which is why table.activeSelf turns
                // false and retrieval can bring it back.
                table.GetComponent<MovableCozyObject>().StoreInStorage();
                bed.GetComponent<MovableCozyObject>().StoreInStorage();
                Assert.False(table.activeSelf);

                string list = Host.Run("terminal cozystorage");
                // Each item must appear exactly once, with its retrieve command; a count of 2
                // would mean it was listed twice.
                Assert.Equal(1, Count(list, tableItem.name + "  (꺼내기 명령어: desk)"));
                Assert.Equal(1, Count(list, bedItem.name + "  (꺼내기 명령어: bed)"));
                string vanilla = Host.Run("terminal storage");
                // The vanilla storage command also lists the table, once.
                Assert.Equal(1, Count(vanilla, tableItem.name));

                // The "desk" command retrieves only the table; the bed stays stored and is not
                // named in the reply.
                string got = Host.Run("terminal desk");
                Assert.Contains(tableItem.name + "을(를) 보관함에서 꺼냈습니다!", got);
                Assert.Equal(1, Count(got, tableItem.name));
                Assert.DoesNotContain(bedItem.name, got);
                Assert.True(table.activeSelf);
                Transform ship = Host.Round.elevatorTransform;
                // The spot in ship-local coordinates where a retrieved table is placed.
                Vector3 rack = ship.TransformPoint(new Vector3(-1.1f, 0.25f, -8.2f));
                // Only x and z come from that spot; the height is the first spawn point's height
                // plus 0.02.
                Assert.True(Vector3.Distance(new Vector3(rack.x, Host.Round.playerSpawnPositions[0].position.y + 0.02f, rack.z), table.transform.position) < 0.001f);

                // The bed is now number 1, since the table has left storage.
                Assert.Contains("1. " + bedItem.name, Host.Run("terminal del"));
                Assert.Contains("영구 삭제할까요", Host.Run("terminal 1"));
                // Answering no cancels, and the bed stays stored.
                Assert.Contains("삭제를 취소했습니다", Host.Run("terminal no"));
                Assert.True(CozyStorageManager.HasStoredItems());
                Host.Run("terminal del");
                // Number 5 is out of range for a list with one entry and is rejected.
                Assert.Contains("없는 번호입니다", Host.Run("terminal 5"));
                Host.Run("terminal del");
                Host.Run("terminal 1");
                Assert.Contains(bedItem.name + " 영구 삭제 완료", Host.Run("terminal yes"));
                // One frame lets the deletion's Destroy take effect, so Unity's overloaded ==
                // reports bed as null.
                Host.Frames(1);
                Assert.False(CozyStorageManager.HasStoredItems());
                Assert.True(bed == null);
            }
            finally
            {
                // Unity's == is false for destroyed objects, so only what is still alive gets
                // destroyed.
                if (table != null) UnityEngine.Object.Destroy(table);
                if (bed != null) UnityEngine.Object.Destroy(bed);
                Host.Frames(1);
            }
        }

        [Fact]
        public void InTheHideoutThePlayerIsUnharmedAndRoomScrapIsKeptAndCarriedWithTheRoom()
        {
            GameObject room = CozyRoomPlugin.ActiveRoomInstance;
            TeleportPatches.TeleportPlayerToHideout(Player);
            // Read again after the teleport, so the variable holds the room instance in use once
            // the player is inside.
            room = CozyRoomPlugin.ActiveRoomInstance;
            GrabbableObject kept = null, lost = null;
            try
            {
                Host.Frames(5);
                Vector3 foyer = CozyRoomManager.GetHideoutFoyerWorldPos();
                Assert.True(Vector3.Distance(foyer, Player.transform.position) < 0.01f); // no out-of-bounds snap back
                // Neither 500 damage nor a direct kill changes health or the dead flag while in
                // the hideout.
                int health = Player.health;
                Player.DamagePlayer(500);
                Player.KillPlayer(Vector3.zero);
                Assert.Equal(health, Player.health);
                Assert.False(Player.isPlayerDead);
                // An out-of-bounds trigger entered here must leave the player on the foyer.
                new GameObject("EntryTestOutOfBounds").AddComponent<OutOfBoundsTrigger>().OnTriggerEnter(Player.thisController);
                Assert.True(Vector3.Distance(foyer, Player.transform.position) < 0.01f);

                // Dropped in the room: it settles on the floor and moves with the room.
                Host.Run("hold Large axle");
                kept = Player.currentlyHeldObjectServer;
                Player.DiscardHeldObject();
                Host.Frames(3);
                // Each drop in the room logs a line with the [RoomDrop120] tag and the item's
                // name.
                Assert.Contains(Host.Log, l => l.Contains("[RoomDrop120] " + kept.name));
                Vector3 before = kept.transform.position;
                // Moving the room 2 units in +z must move the dropped axle by the same amount
                // after two frames.
                room.transform.position += new Vector3(0f, 0f, 2f);
                Host.Frames(2);
                Assert.True(Vector3.Distance(before + new Vector3(0f, 0f, 2f), kept.transform.position) < 0.001f);
                room.transform.position -= new Vector3(0f, 0f, 2f);
                // The room is moved back, and 12 frames let the item follow before the next step.
                Host.Frames(12);

                // A piece lying far from both the room and the ship is lost when the ship leaves.
                Host.Run("hold Large axle");
                lost = Player.currentlyHeldObjectServer;
                Player.DiscardHeldObject();
                // Unparents the second axle and moves it far from both the room and the ship,
                // marked as outside the ship room.
                lost.transform.SetParent(null, true);
                lost.transform.position = new Vector3(300f, 0f, 300f);
                lost.isInShipRoom = false;
                Host.Round.ShipLeave();
                Host.Frames(3);
                // After the ship leaves, the axle dropped in the room is kept for the next round,
                // and the far one is destroyed.
                Assert.True(kept != null && kept.scrapPersistedThroughRounds);
                Assert.True(lost == null);
            }
            finally
            {
                // Removes the kept axle, leaves the hideout and returns to spawn. The 3 s wait
                // lets cooldowns end before the next test.
                if (kept != null) UnityEngine.Object.Destroy(kept.gameObject);
                TeleportPatches.TeleportPlayerBackToShip(Player);
                Player.TeleportPlayer(Host.Round.playerSpawnPositions[0].position, false, 0f, false, true);
                Wait(3f);
            }
        }
    }
}
