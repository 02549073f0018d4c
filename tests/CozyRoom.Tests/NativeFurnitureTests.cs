/*
 * Checks how shop furniture is delivered, placed, stored and brought back inside the shared
 * in-process game fixture. The helpers set up the usual sequence. Buy charges the terminal and
 * spawns the piece. PickUp goes into the room, turns on build bounds and starts placing the piece.
 * StoreWithX stores whatever is being placed, and BackToShip undoes what PickUp set up. Tests that
 * enter the room call BackToShip in a finally block, so the next test in the collection starts on
 * the ship with bounds off. The bridge plugin's private registered map is read by reflection and
 * compared with the round's unlockables list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CozyRoom;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CozyRoom.Tests
{
    /// <summary>Native furniture registration, delivery, build mode, per-piece storage, the legacy mover.</summary>
    [Collection(GameCollection.Name)]
    public class NativeFurnitureTests
    {
        /// <summary>
        /// The fixture is shared by the whole collection, so credits, player position, held object
        /// and build mode carry over from test to test unless a helper resets them.
        /// </summary>
        private readonly GameFixture game;

        public NativeFurnitureTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// First throws when the id is not in the catalog, so a wrong id fails the test at once
        /// instead of passing a null item on.
        /// </summary>
        private static ShopItem Item(string id) => CozyCatalog.AllItems.First(i => i.id == id);

        /// <summary>
        /// Reads the private instance field "registered" from the one bridge plugin. Single throws
        /// if no bridge plugin or more than one is loaded. Keys are shop ids and values are
        /// UnlockableItem objects typed as object, so callers cast them.
        /// </summary>
        private Dictionary<string, object> Registered => (Dictionary<string, object>)typeof(CozyNativeFurnitureBridge.Plugin)
            .GetField("registered", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(game.Host.Plugins.OfType<CozyNativeFurnitureBridge.Plugin>().Single());

        private static ShipBuildModeManager BuildMode => ShipBuildModeManager.Instance;

        // Pays with the terminal's credits and delivers, as the shop's buy button does.
        private GameObject Buy(ShopItem item)
        {
            // Credits are set to 1000 before every purchase, so an assertion like 1000 - price
            // holds whatever earlier tests spent.
            game.Host.Terminal.groupCredits = 1000;
            Assert.True(CozyComputerManager.TryCharge(item.priceCredits));
            // Returns the delivered object, or null when delivery is rejected;
            // FailedSeatDeliveryRefundsTheCredits relies on the null. The calls that pass false
            // instead of true get a local model without PlaceableShipObject.
            GameObject go = CozyRoomManager.SpawnFurnitureObject(item, true);
            // Two frames let the spawn and parenting finish before callers inspect the object.
            game.Host.Frames(2);
            return go;
        }

        // Walks into the room 2.5 m in front of the piece and takes it up in build mode (build bounds on, as the master
        // setting does). Deliveries share one spot, so the piece is taken directly rather than by the B ray.
        private PlaceableShipObject PickUp(GameObject piece)
        {
            TeleportPatches.TeleportPlayerToHideout(game.Host.Player);
            // Clears any held object and any placing left over from a previous test, so
            // BeginPlacing below starts from idle.
            if (game.Host.Player.currentlyHeldObjectServer != null) game.Host.Player.DiscardHeldObject();
            if (BuildMode.InBuildMode) BuildMode.CancelBuildMode();
            // Both steps must succeed before placing starts; BackToShip reverses both, removing
            // the component and turning RestoreEnabled off.
            CozyNativeBuildBounds.RestoreEnabled = true;
            Assert.True(CozyNativeBuildBounds.Register(CozyRoomPlugin.ActiveRoomInstance));
            var placeable = piece.GetComponentInChildren<PlaceableShipObject>();
            Vector3 c = placeable.transform.position;
            // Stands 0.1 m below the piece's root, on the room floor, since deliveries sit 0.1 m
            // above it. The player is 2.5 m back along z so the piece is in view when aimed at.
            game.Host.Player.TeleportPlayer(new Vector3(c.x, piece.transform.position.y - 0.1f, c.z - 2.5f));
            game.Host.Aim(c);
            Assert.True(BuildMode.BeginPlacing(placeable));
            return placeable;
        }

        private void StoreWithX(PlaceableShipObject placeable)
        {
            // Confirming with B ends build mode, so a piece that is no longer the one being placed
            // is picked up again before X is pressed.
            if (BuildMode.placingObject != placeable) { BuildMode.CancelBuildMode(); Assert.True(BuildMode.BeginPlacing(placeable)); }
            game.Host.Run("key X");
        }

        private void BackToShip()
        {
            if (BuildMode.InBuildMode) BuildMode.CancelBuildMode();
            // Removes the build-bounds component that Register added and disables restore, so the
            // next PickUp registers from scratch.
            Object.Destroy(CozyRoomPlugin.ActiveRoomInstance.GetComponent<CozyNativeBuildBounds>());
            CozyNativeBuildBounds.RestoreEnabled = false;
            TeleportPatches.TeleportPlayerBackToShip(game.Host.Player);
            game.Host.Frames(2);
        }

        [Fact]
        public void EveryShopPieceIsRegisteredAsANativeUnlockable()
        {
            // Both passes ran: the first registers the cozy_ pieces, the second the lc_ ones.
            Assert.Empty(CozyCatalog.AllItems.Where(CozyCatalog.IsFurnitureAvailableInShop).Select(i => i.id).Except(Registered.Keys));
            // An lc_ key shows the second registration pass ran; the line above covers every
            // shop-available item from either pass.
            Assert.Contains(Registered.Keys, id => id.StartsWith("lc_"));

            var desk = (UnlockableItem)Registered["cozy_white_desk"];
            // ReferenceEquals checks that the registered object itself is in the round's list, not
            // an equal copy.
            Assert.Contains(game.Host.Round.unlockablesList.unlockables, u => ReferenceEquals(u, desk));
            Assert.Equal("CozyNativeTest_v1_cozy_white_desk", desk.prefabObject.name);
            Assert.NotNull(desk.prefabObject.GetComponent<NetworkObject>());
            // The true argument also finds inactive children, because a registered prefab may be
            // inactive.
            var placeable = desk.prefabObject.GetComponentInChildren<PlaceableShipObject>(true);
            Assert.Equal(26, placeable.gameObject.layer);
            Assert.Equal("PlaceableObject", placeable.gameObject.tag);
            // The placeable's parentObject must be the AutoParentToShip on the prefab root.
            Assert.Same(desk.prefabObject.GetComponent<AutoParentToShip>(), placeable.parentObject);
            Assert.Equal("__CozyNative_CombinedGhostMesh_NoRenderer", placeable.mainMesh.name);
            Assert.True(placeable.AllowPlacementOnCounters && desk.canBeStored && desk.IsPlaceable);
            Assert.True(((UnlockableItem)Registered["cozy_wall_shelf"]).prefabObject.GetComponentInChildren<PlaceableShipObject>(true).AllowPlacementOnWalls);
            // The turntable prefab keeps its play/stop interact child, which NetworkTests presses
            // as Turntable_E_PlayStop.
            Assert.NotNull(((UnlockableItem)Registered["cozy_turntable"]).prefabObject.transform.Find("Turntable_E_PlayStop"));
        }

        [Fact]
        public void PurchaseIsDeliveredAsSpawnedNativeFurniture()
        {
            ShopItem item = Item("cozy_shop_kitchen_table");
            GameObject piece = Buy(item);
            Assert.Equal(1000 - item.priceCredits, game.Host.Terminal.groupCredits);
            Assert.Equal("CozyNative_cozy_shop_kitchen_table", piece.name);
            Assert.True(piece.GetComponent<NetworkObject>().IsSpawned);
            var placeable = piece.GetComponentInChildren<PlaceableShipObject>();
            // unlockableID indexes the round's unlockables list and must point at the very object
            // registered for this shop id. The root's AutoParentToShip must carry the same index.
            Assert.Same(Registered[item.id], game.Host.Round.unlockablesList.unlockables[placeable.unlockableID]);
            Assert.Equal(placeable.unlockableID, piece.GetComponent<AutoParentToShip>().unlockableID);
            Vector3 local = CozyRoomPlugin.ActiveRoomInstance.transform.InverseTransformPoint(piece.transform.position);
            // The delivery spot in room-local space is (5, 0.1, 4.25), within 1 cm. The room sits
            // at (2000, 120, 2000), which gives the world spot (2005, 120.1, 2004.25) that
            // NetworkTests checks.
            Assert.True((local - new Vector3(5f, 0.1f, 4.25f)).magnitude < 0.01f, local.ToString());
            StoreWithX(placeable);
            // Unity's overloaded == treats a destroyed object as null, so this shows that storing
            // destroyed the spawned piece.
            Assert.True(piece == null);
        }

        [Fact]
        public void FailedSeatDeliveryRefundsTheCredits()
        {
            // An ad-hoc furniture item whose id is neither in the catalog nor registered, priced
            // at 40.
            var sofa = new ShopItem { id = "cozy_unregistered_test_sofa", name = "Test Sofa", category = ItemCategory.Furniture, priceCredits = 40 };
            Assert.Null(Buy(sofa));
            // Buy charged 40 before spawning failed; getting back to exactly 1000 shows the
            // refund.
            Assert.Equal(1000, game.Host.Terminal.groupCredits);
            Assert.Contains(game.Host.Log, l => l.Contains("SOFA PURCHASE REJECTED cozy_unregistered_test_sofa") && l.Contains("refunded=True"));
        }

        [Fact]
        public void UnregisteredPieceAndLegacyReplayUseTheLocalModelChain()
        {
            ShopItem closet = Item("store_wardrobe_closet");
            GameObject local = Buy(closet);
            // The closet has no registration, so delivery falls back to a plain local object. It
            // sits directly under the room at the same local spot, with no NetworkObject.
            Assert.False(Registered.ContainsKey(closet.id));
            Assert.Same(CozyRoomPlugin.ActiveRoomInstance.transform, local.transform.parent);
            Assert.Equal(new Vector3(5f, 0.1f, 4.25f), local.transform.localPosition);
            Assert.Null(local.GetComponent<NetworkObject>());
            Assert.Equal(closet.name, local.GetComponent<StorageFurniture>().furnitureName);
            var mover = local.GetComponent<MovableCozyObject>();
            Assert.Equal(closet.name, mover.objectDisplayName);
            // Even the local fallback gets a non-empty purchase instance id.
            Assert.False(string.IsNullOrEmpty(mover.purchasedFurnitureInstanceId));

            // With false the pink desk is built from its local mesh, has no PlaceableShipObject,
            // and is left to the legacy mover.
            GameObject desk = CozyRoomManager.SpawnFurnitureObject(Item("cozy_pink_desk"), false);
            Assert.Equal("CuteDeskMesh", desk.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal("Pink Desk", desk.GetComponent<MovableCozyObject>().objectDisplayName);
            Assert.Null(desk.GetComponent<PlaceableShipObject>());
            Object.Destroy(local);
            Object.Destroy(desk);
            // One frame lets the Destroy calls take effect before the next test.
            game.Host.Frames(1);
        }

        [Fact]
        public void BuildModePlacesPiecesOnTheFloorAndOnFurnitureTopsWithTheShipSound()
        {
            GameObject piece = Buy(Item("cozy_shop_round_table"));
            try
            {
                PlaceableShipObject placeable = PickUp(piece);
                // 1.5 m left and 1 m back of the delivered table. The -0.1 brings y from the
                // delivery height down to the floor.
                Vector3 floorSpot = piece.transform.position + new Vector3(-1.5f, -0.1f, -1f);
                game.Host.Aim(floorSpot);
                game.Host.Frames(2);
                Assert.True(BuildMode.CanConfirmPosition);
                // The ghost's bottom, its position minus yOffset, must lie on the floor or at most
                // 5 cm above it.
                Assert.InRange(BuildMode.ghostObject.position.y - placeable.yOffset - floorSpot.y, -0.001f, 0.05f);
                // B confirms the placement, which ends build mode.
                game.Host.Run("key B");
                Assert.False(BuildMode.InBuildMode);
                // Three frames let the confirmed move reach the object; x and z are then compared
                // to 2 decimal places.
                game.Host.Frames(3);
                Assert.Equal(floorSpot.x, piece.transform.position.x, 2);
                Assert.Equal(floorSpot.z, piece.transform.position.z, 2);
                // Confirming plays the ship's placement clip on the piece's AudioSource; the stub
                // records the last one-shot clip.
                Assert.Equal("PlaceShipObject", placeable.GetComponent<AudioSource>().StubLastOneShot.name);

                // A smaller piece aimed at the table goes onto its top.
                GameObject small = Buy(Item("cozy_white_desk"));
                PlaceableShipObject smallPlaceable = PickUp(small);
                // The table's first solid collider off layer 26 is taken as its top surface.
                Collider top = piece.GetComponentsInChildren<Collider>().First(c => !c.isTrigger && c.gameObject.layer != 26);
                // Aims at the top face: the centre raised by the y extent equals bounds.max.y.
                game.Host.Aim(top.bounds.center + Vector3.up * top.bounds.extents.y);
                game.Host.Frames(2);
                Assert.True(BuildMode.CanConfirmPosition);
                Assert.InRange(BuildMode.ghostObject.position.y - smallPlaceable.yOffset - top.bounds.max.y, -0.001f, 0.05f);
                game.Host.Run("key B");
                // Only one decimal place, since the desk's centre does not have to match the top's
                // centre exactly.
                Assert.Equal(top.bounds.center.x, small.transform.position.x, 1);
                // Both pieces are stored again, so the room is empty of them for later tests.
                StoreWithX(smallPlaceable);
                StoreWithX(placeable);
            }
            finally { BackToShip(); }
        }

        [Fact]
        public void WallShelfIsTurnedFlatAgainstTheNearestApartmentWall()
        {
            GameObject shelf = Buy(Item("lc_wallshelf_floatingoak"));
            try
            {
                PlaceableShipObject placeable = PickUp(shelf);
                Vector3 c = shelf.transform.position;
                // Picks the ApartmentWall collider nearest the shelf. The shelf centre is clamped
                // into each wall's bounds, and walls are ordered by the squared distance from that
                // clamped point to the centre.
                Collider wall = CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<Collider>().Where(w => w.name == "ApartmentWall")
                    .OrderBy(w => (Vector3.Max(w.bounds.min, Vector3.Min(w.bounds.max, c)) - c).sqrMagnitude).First();
                // The clamped point is the spot on the nearest wall's bounds closest to the shelf.
                Vector3 onWall = Vector3.Max(wall.bounds.min, Vector3.Min(wall.bounds.max, c));
                // Flattened to horizontal and normalised, the direction from wall to shelf is the
                // wall's normal facing into the room.
                Vector3 normal = c - onWall;
                normal.y = 0f;
                normal.Normalize();
                // The player stands 2 m out from that wall spot, at floor height, and aims 1.5 m
                // up it.
                game.Host.Player.TeleportPlayer(new Vector3(onWall.x, c.y - 0.1f, onWall.z) + normal * 2f);
                game.Host.Aim(onWall + Vector3.up * 1.5f);
                game.Host.Frames(2);
                Assert.True(BuildMode.CanConfirmPosition);
                // The ghost must face straight out of the wall, within 1 degree of the normal.
                Assert.True(Vector3.Angle(BuildMode.ghostObject.forward, normal) < 1f, BuildMode.ghostObject.forward + " vs " + normal);
                StoreWithX(placeable);
            }
            finally { BackToShip(); }
        }

        [Fact]
        public void StoredPieceIsListedAndBroughtBackFromTheTerminal()
        {
            GameObject table = Buy(Item("cozy_shop_kitchen_table"));
            try
            {
                PlaceableShipObject placeable = PickUp(table);
                // Run returns the command's reply; the flashlight is then taken from the hand so
                // it can be placed in the cabinet.
                Assert.Equal("holding Flashlight", game.Host.Run("hold Flashlight"));
                GrabbableObject flashlight = game.Host.Player.currentlyHeldObjectServer;
                game.Host.Player.DiscardHeldObject();
                var side = table.GetComponentInChildren<CozyCabinetStorageSide>();
                // Puts the flashlight on the cabinet shelf as a restored item, so the table now
                // has contents.
                side.RegisterRestoredItem(flashlight, side.localShelfCenter, Quaternion.identity);
                // X is refused while the cabinet holds an item: the table stays spawned and its
                // unlockable is not marked in storage.
                game.Host.Run("key X");
                Assert.True(table != null && table.GetComponent<NetworkObject>().IsSpawned);
                Assert.False(game.Host.Round.unlockablesList.unlockables[placeable.unlockableID].inStorage);
                game.Host.Frames(1);
                // The refusal prompt shows on the next frame; on failure the message lists all
                // current labels.
                Assert.True(StubInput.LastLabels.Any(l => l.Contains("아이템을 먼저 꺼낸")), string.Join(" | ", StubInput.LastLabels));

                // Grabbing the flashlight empties the cabinet, so the next X succeeds; the
                // flashlight is despawned so it does not linger.
                Assert.True(game.Host.Player.GrabObject(flashlight));
                Assert.False(side.HasContents);
                game.Host.Player.DiscardHeldObject();
                flashlight.GetComponent<NetworkObject>().Despawn(true);
                StoreWithX(placeable);
                Assert.True(table == null);
                string listing = game.Host.Run("terminal storage");
                // Takes the last storage line for the Kitchen Table that starts with N. The token
                // before the first space, lowercased (for example "N1 ..." becomes "n1"), is the
                // terminal command that retrieves it.
                string line = listing.Split('\n').Last(l => l.Contains("Kitchen Table") && l.StartsWith("N"));
                string slot = line.Substring(0, line.IndexOf(' ')).ToLowerInvariant();
                // Snapshots the existing AutoParentToShip objects, so the one retrieval adds can
                // be found with Except and Single.
                var before = Object.FindObjectsOfType<AutoParentToShip>().ToList();
                Assert.Contains("꺼내기 완료", game.Host.Run("terminal " + slot));
                GameObject back = Object.FindObjectsOfType<AutoParentToShip>().Except(before).Single().gameObject;
                Assert.Equal("CozyNative_cozy_shop_kitchen_table", back.name);
                Assert.True(back.GetComponent<NetworkObject>().IsSpawned);
                StoreWithX(back.GetComponentInChildren<PlaceableShipObject>());
            }
            finally { BackToShip(); }
        }

        [Fact]
        public void LegacyMoverIsLeftInertBesideTheBridge()
        {
            GameObject desk = CozyRoomManager.SpawnFurnitureObject(Item("cozy_pink_desk"), false);
            var mover = desk.GetComponent<MovableCozyObject>();
            try
            {
                TeleportPatches.TeleportPlayerToHideout(game.Host.Player);
                game.Host.Player.TeleportPlayer(desk.transform.position + new Vector3(0f, 0f, -2f));
                game.Host.Aim(desk.transform.position + Vector3.up * 0.6f);
                // B aimed at the legacy desk must not start the legacy mover.
                game.Host.Run("key B");
                Assert.False(mover.isBeingMoved);
                Assert.Null(MovableCozyObject.CurrentlyMovingObject);
                float step = StubEngine.FrameStep;
                // Runs 20 frames at 0.5 s each, 10 s of game time, and the finally block restores
                // the frame step even if Frames throws.
                StubEngine.FrameStep = 0.5f;
                try { game.Host.Frames(20); } finally { StubEngine.FrameStep = step; }
                // The legacy mover disables itself within that time instead of running next to the
                // bridge.
                Assert.False(mover.enabled);
            }
            finally
            {
                // The desk is destroyed before BackToShip, which also removes the build-bounds
                // component and returns the player.
                Object.Destroy(desk);
                BackToShip();
            }
        }
    }
}
