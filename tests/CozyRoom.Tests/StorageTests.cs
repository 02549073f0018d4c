/*
 * Tests doors, a light switch, kitchen compartments and drawers, the fridge, shop shelves and a
 * storage chest inside the apartment, plus a save and reload across two example processes. Most
 * tests run inside InRoom, which teleports in and runs the test. Its finally block drops any held
 * item, levels the view and returns to the ship, so even a failed test leaves the shared game
 * usable. Goto, Hold and Press wrap host commands, and OpenCompartment stands the player at a
 * kitchen compartment and opens its door only when it is shut. Spawned pieces are destroyed in
 * finally blocks because every delivery lands on the same spot.
 */
using System;
using System.IO;
using System.Linq;
using CozyRoom.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CozyRoom.Tests
{
    // Storage places, doors, light switches and drawers in the apartment.
    [Collection(GameCollection.Name)]
    public class StorageTests
    {
        /// <summary>
        /// The host comes from the game fixture that the collection shares, so state left by one
        /// test is seen by the next.
        /// </summary>
        private readonly GameHost host;

        public StorageTests(GameFixture game) { host = game.Host; }

        // In through the room's own teleport, the job, then back to the ship.
        private void InRoom(Action job)
        {
            TeleportPatches.TeleportPlayerToHideout(host.Player);
            // Facing 0 0 levels the view before the job; it is set again on the way out so the
            // next test also starts level.
            host.Run("face 0 0");
            try { job(); }
            finally
            {
                // Any flashlight still in hand is dropped here so it does not travel back to the
                // ship.
                if (host.Player.currentlyHeldObjectServer != null) host.Player.DiscardHeldObject();
                host.Run("face 0 0");
                TeleportPatches.TeleportPlayerBackToShip(host.Player);
                host.Frames(3);
            }
        }

        /// <summary>
        /// Invariant formatting keeps "." as the decimal separator, so the command reads "goto
        /// 2004.68 …" in any culture.
        /// </summary>
        private void Goto(Vector3 p) => host.Run(FormattableString.Invariant($"goto {p.x} {p.y} {p.z}"));

        private GrabbableObject Hold()
        {
            // The ten frames cover the grab; the result is null if nothing ended up in hand.
            host.Run("hold Flashlight");
            host.Frames(10);
            return host.Player.currentlyHeldObjectServer;
        }

        private void Press(Component thing, int frames = 30)
        {
            // GetComponentInChildren checks the component's own object first, so a trigger on the
            // piece itself is found before any child's.
            thing.GetComponentInChildren<InteractTrigger>().Interact(host.Player.transform);
            host.Frames(frames);
        }

        private static Transform Kitchen => GameObject.Find("CozyKitchenCornerCabinet").transform;

        /// <summary>
        /// First throws if the kitchen has no part with this name.
        /// </summary>
        private static CozyInteractiveDrawer KitchenPart(string name) =>
            Kitchen.GetComponentsInChildren<CozyInteractiveDrawer>().First(d => d.drawerName == name);

        // Stands 1.3 m before a compartment of the kitchen's long leg, facing it, with its door open.
        private CozyCabinetStorageSide OpenCompartment(string door, string side)
        {
            // First throws if no compartment has this side; the player stands 1.3 m toward -z at
            // the kitchen's height.
            CozyCabinetStorageSide store = Kitchen.GetComponentsInChildren<CozyCabinetStorageSide>().First(s => s.side == side);
            Goto(new Vector3(store.transform.position.x, Kitchen.position.y, store.transform.position.z - 1.3f));
            // Pressing toggles a door, so it is pressed only when shut, with 70 frames for the
            // swing; a null door leaves the compartment closed.
            if (door != null && !KitchenPart(door).isOpen) Press(KitchenPart(door), 70);
            return store;
        }

        /// <summary>
        /// Joining with " | " lets one Contains span labels, such as the full message and the
        /// compartment count that follows it.
        /// </summary>
        private static string Screen => string.Join(" | ", StubInput.LastLabels);

        [Fact]
        public void RoomDoorSwingsOpenAndShutWithTipColliderAndSound() => InRoom(() =>
        {
            CozyDoor door = Object.FindObjectsOfType<CozyDoor>().First(d => d.doorName == "StudyDoor");
            Collider leaf = door.doorLeaf.GetComponent<Collider>();
            // This spot is 8 m from the door.
            Goto(door.transform.position + new Vector3(0f, 0f, -8f));
            host.Run("interact StudyDoor_Trigger");
            host.Frames(70);
            Assert.False(door.isOpen);                       // out of reach (4.5 m): nothing happens

            Goto(door.transform.position + new Vector3(0f, 0f, -1.5f));
            host.Run("interact StudyDoor_Trigger");
            Assert.False(leaf.enabled);                      // the leaf lets the player through as it starts to swing
            host.Frames(70);
            // Fully open, the hinge sits at 88° to one decimal.
            Assert.Equal(88f, door.hinge.localRotation.eulerAngles.y, 1);
            Assert.Equal("door_open", door.GetComponent<AudioSource>().clip.name);
            // look reports the hover tip, which now offers to close the door.
            Assert.Contains("tip: [E] 문 닫기", host.Run("look StudyDoor_Trigger"));

            host.Run("interact StudyDoor_Trigger");
            host.Frames(70);
            // Closing makes the leaf solid again and plays the close clip.
            Assert.True(!door.isOpen && leaf.enabled);
            Assert.Equal("door_close", door.GetComponent<AudioSource>().clip.name);
        });

        [Fact]
        public void KitchenFrenchDoorSwingsBothLeaves() => InRoom(() =>
        {
            CozyFrenchDoor door = Object.FindObjectOfType<CozyFrenchDoor>();
            Goto(door.transform.position + new Vector3(0f, 0f, -1.5f));
            host.Run("interact KitchenFrenchDoor_Trigger");
            host.Frames(70);
            // Both leaves lose their colliders while open, and the right hinge ends at swingAngle.
            Assert.True(door.isOpen && door.doorColliders.All(c => !c.enabled));
            Assert.Equal(door.swingAngle, door.hingeRight.localRotation.eulerAngles.y, 1);
            Assert.Equal("door_open", door.GetComponent<AudioSource>().clip.name);

            host.Run("interact KitchenFrenchDoor_Trigger");
            host.Frames(70);
            Assert.True(!door.isOpen && door.doorColliders.All(c => c.enabled));
        });

        [Fact]
        public void LightSwitchTogglesLightsLampsRockerLedAndClick() => InRoom(() =>
        {
            // The first switch that drives at least one light is used.
            CozyLightSwitch sw = Object.FindObjectsOfType<CozyLightSwitch>().First(s => s.targetLights.Count > 0);
            Goto(sw.transform.position + Vector3.down);
            Transform rocker = sw.transform.Find("Rocker");
            Material led = sw.transform.Find("StatusPip").GetComponent<Renderer>().material;
            // The starting state is recorded because an earlier test may have left the lights in
            // either state, so checks are relative to it.
            bool wasOn = sw.isOn;
            Quaternion before = rocker.localRotation;

            Press(sw, 70);
            Assert.NotEqual(wasOn, sw.isOn);
            Assert.All(sw.targetLights, l => Assert.Equal(sw.isOn, l.enabled));
            Assert.NotEqual(before, rocker.localRotation);
            // The click plays on the player's movementAudio, not on the switch.
            Assert.Equal("switch_click", host.Player.movementAudio.StubLastOneShot?.name);
            Assert.EndsWith(sw.isOn ? "조명 끄기" : "조명 켜기", sw.GetComponentInChildren<InteractTrigger>().hoverTip);
            // The LED glows green above 0.1 only while the lights are on.
            Assert.Equal(sw.isOn, led.GetColor("_EmissiveColor").g > 0.1f);

            Press(sw, 70);
            Assert.Equal(wasOn, sw.isOn);
            // A second press restores the state and the rocker's rotation, and each diffuser's
            // emissive red is above 1 only when lit.
            Assert.Equal(before, rocker.localRotation);
            Assert.All(sw.targetDiffusers, d => Assert.Equal(wasOn, d.sharedMaterial.GetColor("_EmissiveColor").r > 1f));
        });

        [Fact]
        public void KitchenCompartmentTakesHeldItemOnlyBehindAnOpenDoorAndKeepsItInside() => InRoom(() =>
        {
            // With a null door the corner compartment stays shut for the refusal check.
            CozyCabinetStorageSide store = OpenCompartment(null, "kc_sink_left");
            InteractTrigger slot = store.GetComponent<InteractTrigger>();
            GrabbableObject item = Hold();
            Assert.False(slot.interactable);                 // closed door: the compartment refuses
            // Pressing the shut compartment leaves the same item in the player's hand.
            Press(store, 10);
            Assert.Same(item, host.Player.currentlyHeldObjectServer);

            CozyInteractiveDrawer door = KitchenPart("코너 수납장 문");
            Press(door);
            Assert.Equal("[E] 문 닫기", door.GetComponentInChildren<InteractTrigger>().hoverTip);
            Assert.Equal(88f, door.transform.localRotation.eulerAngles.y, 1);
            // n counts items left by earlier tests plus this one; 6 is the capacity shown in the
            // tip and the message.
            int n = store.GetTrackedItems().Count + 1;
            Press(store, 10);
            Assert.Contains(item, store.GetTrackedItems());
            Assert.Contains("(" + n + "/6)", slot.hoverTip);
            Assert.Contains("Flashlight → 코너 수납장 아래칸 (" + n + "/6)", Screen);
            // The item rests inside the furniture and moves with it.
            Assert.True(Vector3.Distance(item.transform.position, store.transform.position) < 1f);
            // Moving the kitchen 0.5 m along x must carry the item along to within 1 cm; it is
            // moved back so other tests find it where they expect.
            Vector3 offset = item.transform.position - Kitchen.position;
            Kitchen.position += new Vector3(0.5f, 0f, 0f);
            host.Frames(2);
            Assert.True(Vector3.Distance(Kitchen.position + offset, item.transform.position) < 0.01f);
            Kitchen.position -= new Vector3(0.5f, 0f, 0f);
            host.Frames(2);
        });

        [Fact]
        public void PressDuringTheGrabAnimationIsReplayedAndAFullCompartmentRefuses() => InRoom(() =>
        {
            CozyCabinetStorageSide store = OpenCompartment("끝 수납장 문", "kc_mid_right");
            // With the cooldown off, quick repeated presses are not blocked while the compartment
            // is filled.
            store.GetComponent<InteractTrigger>().interactCooldown = false;
            GrabbableObject item = Hold();
            // A press while the grab animation is flagged stores nothing at first; once the flag
            // clears, the press is replayed within ten frames.
            host.Player.isGrabbingObjectAnimation = true;
            Press(store, 10);
            Assert.Same(item, host.Player.currentlyHeldObjectServer);
            host.Player.isGrabbingObjectAnimation = false;
            host.Frames(10);
            Assert.Contains(item, store.GetTrackedItems());

            // Each Hold gives a new flashlight, which is pressed in until the count reaches
            // capacity.
            while (store.GetTrackedItems().Count < store.capacity) { Hold(); Press(store, 10); }
            GrabbableObject extra = Hold();
            // The extra item stays in hand, and the screen shows the full message with 6/6.
            Press(store, 10);
            Assert.Same(extra, host.Player.currentlyHeldObjectServer);
            Assert.Contains("수납장 가득 참 | 끝 수납장 아래칸 (6/6)", Screen);

            CozyInteractiveDrawer neighbour = KitchenPart("오븐 옆 수납장 왼쪽 문");   // same hinge line: opens only as far as room is left
            Press(neighbour, 70);
            // The neighbouring door opens only 95 − 87 = 8°; the second press shuts it again.
            Assert.Equal(95f - 87f, neighbour.transform.localRotation.eulerAngles.y, 1);
            Press(neighbour, 70);
        });

        [Fact]
        public void KitchenDrawerSlidesOpenAndStoresOnlyWhileOpen() => InRoom(() =>
        {
            CozyInteractiveDrawer drawer = KitchenPart("오븐 오른쪽 서랍 (위)");
            CozyCabinetStorageSide store = drawer.GetComponentInChildren<CozyCabinetStorageSide>();
            InteractTrigger handle = drawer.transform.Find("Drawer_Interact_E").GetComponent<InteractTrigger>();
            // The player stands 1.2 m toward -z of the drawer at the kitchen's height.
            Goto(new Vector3(drawer.transform.position.x, Kitchen.position.y, drawer.transform.position.z - 1.2f));
            Vector3 closed = drawer.transform.localPosition;
            Press(drawer, 70);
            // Opening slides the drawer 0.4 along local z, checked to three decimals.
            Assert.Equal(closed.z + 0.4f, drawer.transform.localPosition.z, 3);
            Assert.Equal("drawer_open", drawer.GetComponent<AudioSource>().StubLastOneShot?.name);
            Assert.Equal("[E] 오른쪽 윗칸 닫기", handle.hoverTip);

            // Aiming at the shelf centre in world space lets E reach the drawer's storage instead
            // of its handle.
            host.Aim(drawer.transform.TransformPoint(store.localShelfCenter));
            Hold();
            Assert.False(handle.interactable);               // open and holding: E stores instead of closing
            Press(store, 10);
            // Exactly one item is stored.
            Assert.Single(store.GetTrackedItems());

            Press(drawer, 70);
            // Closing returns the drawer to its exact starting position, and the storage then
            // refuses a held item.
            Assert.Equal(closed, drawer.transform.localPosition);
            Hold();
            Assert.False(store.GetComponent<InteractTrigger>().interactable);
        });

        [Fact]
        public void FridgeLowerDoorSwingsOpenAndOnlyThenUnlocksTheCrisperAndItsShelves() => InRoom(() =>
        {
            // No longer sold (the mall hides it): a fridge of an older save comes back through this spawn.
            GameObject fridge = CozyRoomManager.SpawnFurnitureObject(CozyCatalog.AllItems.Find(i => i.id == "cozy_retro_fridge"), false);
            // The item is declared outside try so that finally can remove it; ?. covers the case
            // where Hold never ran.
            GrabbableObject item = null;
            try
            {
                host.Frames(2);
                CozyInteractiveDrawer[] parts = fridge.GetComponentsInChildren<CozyInteractiveDrawer>();
                CozyInteractiveDrawer door = parts.First(d => d.drawerName == "냉장고 아랫문"), crisper = parts.First(d => d.drawerName == "냉장고 왼쪽 서랍");
                CozyCabinetStorageSide shelf = fridge.GetComponentsInChildren<CozyCabinetStorageSide>().First(s => s.side == "fridge_lower_1");
                InteractTrigger crisperE = crisper.GetComponentInChildren<InteractTrigger>();
                // The player stands 1.6 m along the fridge's local x while aiming at the first
                // lower shelf.
                Goto(fridge.transform.TransformPoint(new Vector3(1.6f, 0f, 0f)));
                host.Aim(fridge.transform.TransformPoint(shelf.localShelfCenter));
                item = Hold();
                Press(shelf, 10);
                Assert.Same(item, host.Player.currentlyHeldObjectServer);    // closed door: the compartment refuses
                Assert.False(crisperE.interactable);                          // and the crisper is locked

                // Ninety frames let the lower door swing to 108°.
                Press(door, 90);
                Assert.Equal(108f, door.transform.localRotation.eulerAngles.y, 1);
                Assert.Equal("[E] 아랫문 닫기", door.GetComponentInChildren<InteractTrigger>().hoverTip);
                Assert.Equal("drawer_open", door.GetComponent<AudioSource>().StubLastOneShot?.name);
                Press(shelf, 10);
                Assert.Contains(item, shelf.GetTrackedItems());
                // The crisper unlocks only now that the lower door is open, and it slides to local
                // x 0.43.
                Assert.True(crisperE.interactable);
                Press(crisper, 40);
                Assert.Equal(0.43f, crisper.transform.localPosition.x, 3);
            }
            finally { Object.Destroy(item?.gameObject); Object.Destroy(fridge); host.Frames(1); }   // clear the delivery spot
        });

        [Theory]
        [InlineData("cozy_wall_shelf", "[E] Wall Shelf 1단에 아이템 놓기 (0/3)")]
        [InlineData("cozy_shop_kitchen_table", "[E] 놓기 (0/12)")]
        public void ShelfAndTableTopOfBoughtFurnitureTakeTheHeldItem(string id, string tip) => InRoom(() =>
        {
            ShopItem product = CozyCatalog.AllItems.Find(i => i.id == id);
            // Credits are set to 1000 so the charge succeeds whatever earlier tests spent.
            host.Terminal.groupCredits = 1000;
            Assert.True(CozyComputerManager.TryCharge(product.priceCredits));     // paid as the shop's buy button does
            GameObject piece = CozyRoomManager.SpawnFurnitureObject(product, true);
            GrabbableObject item = null;
            try
            {
                host.Frames(2);
                CozyCabinetStorageSide side = piece.GetComponentsInChildren<CozyCabinetStorageSide>().First();
                // The shelf centre is taken through visualRoot; the player stands 1.2 m in front
                // of it and 1.4 m lower and aims at it.
                Vector3 spot = side.visualRoot.TransformPoint(side.localShelfCenter);
                Goto(spot + side.visualRoot.forward * 1.2f + Vector3.down * 1.4f);
                host.Aim(spot);
                item = Hold();
                // The expected tips show zero items stored out of a capacity of 3 for the shelf
                // and 12 for the table.
                Assert.Equal(tip, side.GetComponent<InteractTrigger>().hoverTip);
                Press(side, 10);
                // The item must be tracked and rest within 0.5 m of the shelf centre.
                Assert.True(side.GetTrackedItems().Contains(item) && Vector3.Distance(item.transform.position, spot) < 0.5f);
            }
            finally { Object.Destroy(item?.gameObject); Object.Destroy(piece); host.Frames(1); }   // clear the delivery spot
        });

        [Fact]
        public void StorageFurnitureStoresTheHeldItemAndGivesBackTheLastOne() => InRoom(() =>
        {
            // No longer sold: a piece of an older save comes back through this spawn.
            ShopItem chest = CozyCatalog.AllItems.Find(i => i.id == "store_treasure_chest");
            GameObject piece = CozyRoomManager.SpawnFurnitureObject(chest, false);
            try
            {
                host.Frames(2);
                StorageFurniture storage = piece.GetComponent<StorageFurniture>();
                InteractTrigger trigger = piece.GetComponent<InteractTrigger>();
                // The hover tip is built from the catalog name of the chest.
                Assert.Equal("[E] " + chest.name + "에 아이템 보관/꺼내기", trigger.hoverTip);
                Goto(piece.transform.position + new Vector3(0f, 0f, -1.2f));
                // Pressing with empty hands and nothing stored shows the empty message.
                Press(storage, 70);
                Assert.Contains("보관된 아이템이 없습니다", Screen);

                GrabbableObject first = Hold();
                Press(storage, 70);
                GrabbableObject second = Hold();
                Press(storage, 70);
                Assert.Null(host.Player.currentlyHeldObjectServer);
                // Stored objects keep insertion order, and each stored item is parented to the
                // piece.
                Assert.Equal(new[] { first, second }, storage.storedObjects);
                Assert.Same(piece.transform, second.transform.parent);

                // With empty hands the press gives back the last stored item (second), leaves
                // first and unparents the returned one.
                Press(storage, 2);
                Assert.Equal(new[] { first }, storage.storedObjects);
                Assert.Null(second.transform.parent);
                Assert.Contains("꺼냈습니다", Screen);
            }
            finally { Object.Destroy(piece); host.Frames(1); }
        });

        [Fact]
        public void KitchenContentsAreSavedWithTheGameAndPutBackOnTheNextStart()
        {
            // Both runs share this fresh data directory; each ExampleProcess.Run is a separate
            // process working on it.
            string data = ExampleProcess.NewDataDir();
            // Both runs use these steps: open the front door, walk to the corner cabinet, open its
            // door and take a flashlight.
            string[] enter = { "interact CozyDoorE_CozyHingedDoor_현관문", "frames 5", "goto 2004.68 120.03 2023.48",
                "interact CozyDoorE_CozyHingedDoor_코너 수납장 문", "frames 40", "hold Flashlight", "frames 10" };
            string look = "look CozyCabinetStorage_kc_sink_left";
            try
            {
                // The first run buys the house, stores the flashlight in the corner compartment,
                // then saves and quits.
                string first = ExampleProcess.Run(data, new[] { "terminal house", "terminal confirm", "frames 30" }.Concat(enter)
                    .Concat(new[] { "interact CozyCabinetStorage_kc_sink_left", "frames 10", look, "save", "quit" }).ToArray());
                Assert.Contains("Flashlight → 코너 수납장 아래칸 (1/6)", first);
                // The kitchen save file records the compartment side and item index.
                Assert.Contains("\"side\":\"kc_sink_left\",\"itemIndex\":1",
                    File.ReadAllText(Path.Combine(data, "CozyRoom_KitchenCabinet_LCSaveFile1.json")));

                // The second run buys nothing and waits 180 frames for loading; the tip then still
                // counts 1/6, so the stored item came back.
                string second = ExampleProcess.Run(data, new[] { "frames 180" }.Concat(enter).Concat(new[] { look, "quit" }).ToArray());
                Assert.Contains("tip: [E] 코너 수납장 아래칸에 아이템 놓기 (1/6)", second);
            }
            finally { try { Directory.Delete(data, true); } catch (IOException) { } }
        }
    }
}
