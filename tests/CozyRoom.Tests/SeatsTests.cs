/*
 * Exercises seats, the toilet, baths, the laptop lid and the mirror through the game host that the
 * collection shares. Most tests deliver a catalog item into the hideout and act on it, either
 * through its InteractTrigger or through host key commands. They then run frames and check player
 * flags, cameras, audio one-shots and HUD labels. Done must close each test so that the spawned
 * piece goes away and the player is back on the ship before the next test. Seconds swaps in a
 * longer StubEngine.FrameStep and restores the old step in a finally block, even if a test fails.
 */
using System.Linq;
using CozyNativeFurnitureBridge;
using CozyRoom;
using UnityEngine;
using Xunit;

namespace CozyRoom.Tests
{
    /// <summary>Legacy and native seats, the toilet, the bath, the special furniture behaviours.</summary>
    [Collection(GameCollection.Name)]
    public class SeatsTests
    {
        /// <summary>
        /// The collection fixture is one game for every class in the collection, so player
        /// position, spawned furniture and camera rotation carry over from test to test.
        /// </summary>
        private readonly GameFixture game;

        public SeatsTests(GameFixture game) { this.game = game; }

        private Example.GameHost Host => game.Host;

        // The shop's delivery call: a purchase (the native bridge takes it over) or a legacy replay (registerPurchase false).
        private GameObject Deliver(string id, bool purchase)
        {
            // The player goes to the hideout first so the piece spawns while the room is active;
            // the two frames let the teleport settle.
            TeleportPatches.TeleportPlayerToHideout(Host.Player);
            Host.Frames(2);
            // First throws if the id is not in the catalog, so a missing item fails here rather
            // than at NotNull; false takes the legacy path and true the purchase path.
            GameObject go = CozyRoomManager.SpawnFurnitureObject(CozyCatalog.AllItems.First(i => i.id == id), purchase);
            Assert.NotNull(go);
            Host.Frames(2);
            return go;
        }

        // Puts the player at a spot without cancelling a seat (the game's sit animation carries him there).
        private void Place(Vector3 position) => Host.Player.transform.position = position;

        // E on the chair's first prompt, as the host's "interact" does.
        private void Sit(GameObject chair)
        {
            // If the prompt child is missing, Find returns null and GetComponent throws; the
            // single frame lets the seat react to E.
            chair.transform.Find("CozySit_E_1").GetComponent<InteractTrigger>().Interact(Host.Player.transform);
            Host.Frames(1);
        }

        private void Done(GameObject furniture)
        {
            // Frames run between the destroy and the teleport so the piece is gone before the
            // player leaves the room.
            Object.Destroy(furniture);
            Host.Frames(2);
            TeleportPatches.TeleportPlayerBackToShip(Host.Player);
            Host.Frames(2);
        }

        [Fact]
        public void LegacyChairSeatsWithE_CTogglesOrbit_EStandsUp()
        {
            // The legacy replay gives the chair CozySofaSeats rather than the native exit-on-W
            // component checked in the sofa test.
            GameObject chair = Deliver("lc_chair_lilac", false);
            Assert.NotNull(chair.GetComponent<CozySofaSeats>());
            var p = Host.Player;
            Transform sit = chair.transform.Find("PlayerSitPointA"), exit = chair.transform.Find("CozyStand_1");
            // Starting at the stand-up point keeps the player in reach, and the final check
            // expects him back on this spot.
            Place(exit.position);
            Sit(chair);
            Assert.True(p.disableMoveInput);
            // Sitting snaps the player to within 1 cm of the sit point.
            Assert.True(Vector3.Distance(sit.position, p.transform.position) < 0.01f);

            Host.Frames(30);
            // The first C creates the third-person orbit camera and turns off the gameplay camera;
            // the second C turns the gameplay camera back on.
            Host.Run("key c");
            Assert.NotNull(GameObject.Find("CozySeat_ThirdPersonOrbitCamera"));
            Assert.False(p.gameplayCamera.enabled);
            Host.Frames(20);
            Host.Run("key c");
            Assert.True(p.gameplayCamera.enabled);

            // Space stands the player up, gives movement back and returns him to within 1 cm of
            // the stand-up point.
            Host.Run("key space");
            Assert.False(p.disableMoveInput);
            Assert.True(Vector3.Distance(exit.position, p.transform.position) < 0.01f);
            Done(chair);
        }

        [Fact]
        public void NativeSofaSeatsWithE_VShowsFullBody_WStandsUp()
        {
            // A purchase lets the native bridge take over, which adds NativeMiSideSeatExitOnW.
            GameObject sofa = Deliver("lc_sofa2_powderblue", true);
            Assert.NotNull(sofa.GetComponent<NativeMiSideSeatExitOnW>());
            var p = Host.Player;
            // The first interactable trigger is taken as the seat; First throws if the sofa has
            // none.
            InteractTrigger seat = sofa.GetComponentsInChildren<InteractTrigger>().First(t => t.interactable);
            // The player starts one metre behind the seat along the sofa's forward axis.
            Place(seat.transform.position + sofa.transform.forward * -1f);
            seat.Interact(p.transform);
            Host.Frames(25);
            Assert.True(p.inSpecialInteractAnimation);

            // V builds the full-body orbit camera and hides both the gameplay camera and the
            // first-person arms.
            Host.Run("key v");
            Assert.NotNull(GameObject.Find("CozyRoom_MiSide_V_FullBody_OrbitCamera_Local"));
            Assert.False(p.gameplayCamera.enabled);
            Assert.False(p.thisPlayerModelArms.enabled);

            // W ends the sit; three frames later the normal camera is back and the orbit camera
            // object is gone.
            Host.Run("key w");
            Host.Frames(3);
            Assert.False(p.inSpecialInteractAnimation);
            Assert.True(p.gameplayCamera.enabled);
            Assert.Null(GameObject.Find("CozyRoom_MiSide_V_FullBody_OrbitCamera_Local"));
            Done(sofa);
        }

        [Fact]
        public void SeatsRefuseAFarPlayerAndIgnoreWRightAfterSitting()
        {
            GameObject chair = Deliver("lc_chair_lilac", false);
            var p = Host.Player;
            // At 4.5 m to the side the chair refuses the seat, so movement input stays enabled.
            Place(chair.transform.Find("PlayerSitPointA").position + Vector3.right * 4.5f);
            Sit(chair);
            Assert.False(p.disableMoveInput);
            Done(chair);

            GameObject sofa = Deliver("lc_sofa2_powderblue", true);
            InteractTrigger seat = sofa.GetComponentsInChildren<InteractTrigger>().First(t => t.interactable);
            seat.Interact(p.transform);
            Host.Frames(5);
            // W five frames after sitting is ignored, while W twenty frames later stands the
            // player up.
            Host.Run("key w");
            Assert.True(p.inSpecialInteractAnimation);
            Host.Frames(20);
            Host.Run("key w");
            Host.Frames(3);
            Assert.False(p.inSpecialInteractAnimation);
            Done(sofa);
        }

        [Fact]
        public void ToiletPlaysSitAndFlushAndSetsThePlayerDownInFront()
        {
            GameObject toilet = Deliver("lc_bath_toilet_sage", true);
            var sfx = toilet.GetComponent<NativeToiletSeatSfx>();
            Assert.NotNull(sfx);
            var p = Host.Player;
            // The spot 1.5 m in front of the toilet in its local space is where the player should
            // land after flushing.
            Vector3 front = toilet.transform.TransformPoint(new Vector3(0f, 0.1f, 1.5f));
            Place(front);
            Host.Frames(3);
            InteractTrigger seat = toilet.GetComponentsInChildren<InteractTrigger>().First(t => t.interactable);
            seat.Interact(p.transform);
            // The player is moved onto the seat by hand, the way the sit animation would carry
            // him.
            Place(seat.transform.position);
            Host.Frames(25);
            // The last AudioSource on the toilet is the one that plays the sit and flush clips.
            AudioSource source = toilet.GetComponents<AudioSource>().Last();
            Assert.Equal("toilet_sit", source.StubLastOneShot.name);

            Host.Run("key w");
            Host.Frames(10);
            Assert.False(p.inSpecialInteractAnimation);
            Assert.Equal("toilet_flush", source.StubLastOneShot.name);
            // After W the player stands within 0.2 m of the front spot horizontally, at the room
            // floor plus 0.08 to two decimals.
            Assert.True(new Vector2(front.x - p.transform.position.x, front.z - p.transform.position.z).magnitude < 0.2f);
            Assert.Equal(CozyRoomPlugin.ActiveRoomInstance.transform.position.y + 0.08f, p.transform.position.y, 2);
            Done(toilet);
        }

        // Runs frames with a longer step so seconds pass quickly.
        private void Seconds(float seconds)
        {
            float step = StubEngine.FrameStep;
            // Example: Seconds(14) runs ceil(14 / 0.25) = 56 frames, and Seconds(6.5) runs 26.
            StubEngine.FrameStep = 0.25f;
            try { Host.Frames((int)System.Math.Ceiling(seconds / 0.25f)); }
            finally { StubEngine.FrameStep = step; }
        }

        /// <summary>
        /// The match is by prefix on the last frame's labels, so "Bath | Empty" also matches "Bath
        /// | Empty  [E: Fill]".
        /// </summary>
        private static bool Shows(string text) => StubInput.LastLabels.Any(l => l.StartsWith(text));

        [Fact]
        public void BathFillsIn15sDrainsIn9sAndPausesWithE()
        {
            GameObject bath = Deliver("cozy_bath", true);
            Assert.NotNull(bath.GetComponent("NativeBathWater"));
            // Placed (as build mode's B does) clear of the other pieces delivered to the same spot, past the room's -z end.
            PlaceableShipObject placeable = bath.GetComponentInChildren<PlaceableShipObject>();
            ShipBuildModeManager.Instance.PlaceShipObject(placeable.transform.position - CozyRoomPlugin.ActiveRoomInstance.transform.forward * 14f,
                placeable.transform.eulerAngles, placeable, false);
            Host.Frames(1);
            Bounds box = bath.GetComponentsInChildren<BoxCollider>().First(c => c.name.Contains("PlacementCollider")).bounds;
            // The player stands 1.4 m behind the placement box along the bath's forward axis, on
            // the bath's floor height.
            Vector3 stand = box.center - bath.transform.forward * 1.4f;
            stand.y = bath.transform.position.y;
            Place(stand);
            // Yaw comes from Atan2(x, z), where 0 faces +z; pitch is positive when the centre is
            // below eye height (1.6 m). Example: 1.4 m ahead and 1 m down gives a pitch of about
            // 35.5°.
            Vector3 toBath = box.center - (stand + Vector3.up * 1.6f);
            float yaw = System.MathF.Atan2(toBath.x, toBath.z) * 180f / System.MathF.PI;
            float pitch = System.MathF.Atan2(-toBath.y, new Vector2(toBath.x, toBath.z).magnitude) * 180f / System.MathF.PI;
            // The invariant culture keeps the decimal point as "." in the command string.
            Host.Run(string.Format(System.Globalization.CultureInfo.InvariantCulture, "face {0} {1}", pitch, yaw));
            Assert.True(Shows("Bath | Empty  [E: Fill]"));
            Seconds(0.5f);

            Host.Run("key e");
            Host.Frames(1);
            Assert.True(Shows("Bath | Filling water..."));
            AudioSource sound = bath.GetComponent<AudioSource>();
            Assert.True(sound.isPlaying && sound.loop && sound.clip.name == "bath_fill");
            // The fill lasts 15 s: after 14 s the tub is not full yet, and by 15.5 s it shows full
            // with E to drain.
            Seconds(14f);
            Assert.False(Shows("Bath | Water full"));
            Seconds(1.5f);
            Assert.True(Shows("Bath | Water full  [E: Drain]"));
            // The water-top mesh is resized for the full tub; its extents and centre are checked
            // to two decimals.
            Bounds water = bath.transform.Find("CozyBath_WaterTop_Transparent_WithRipples").GetComponent<MeshFilter>().sharedMesh.bounds;
            Assert.Equal(0.56f, water.extents.x, 2);
            Assert.Equal(1.58f, water.extents.z, 2);
            Assert.Equal(0.92f, water.center.y, 2);

            // Draining starts, then after 3 s the second E pauses it and stops the sound.
            Host.Run("key e");
            Seconds(3f);
            Host.Run("key e");
            Assert.True(Shows("Bath | Draining paused at"));
            Assert.False(sound.isPlaying);
            Host.Frames(30);
            // E resumes with the drain clip; 3 s plus 6.5 s covers the 9 s drain, after which the
            // water top is hidden.
            Host.Run("key e");
            Assert.True(sound.isPlaying && sound.clip.name == "bath_drain");
            Seconds(6.5f);
            Assert.True(Shows("Bath | Empty"));
            Assert.False(bath.transform.Find("CozyBath_WaterTop_Transparent_WithRipples").gameObject.activeSelf);
            // The camera pitch set by face is cleared so later tests start level.
            Host.Player.gameplayCamera.transform.localRotation = Quaternion.identity;
            Done(bath);
        }

        [Fact]
        public void LaptopLidOpensWithTheMallAndClosesAfterIt()
        {
            // The computer is bought through the terminal only when it is not in the room yet,
            // with 300 credits added to pay for it.
            if (GameObject.Find("Computer_E_Interact") == null)
            {
                Host.Terminal.groupCredits += 300;
                Host.Run("terminal computer");
                Host.Run("terminal confirm");
                Host.Frames(30);
            }
            // The mall is closed first in case an earlier test left it open, and 1.5 s lets the
            // lid settle closed.
            if (CozyComputerUI.IsShopOpen) Host.Run("key escape");
            Seconds(1.5f);
            // The lid is the drawer with this name among the computer's parts under the interact
            // point's parent.
            var lid = GameObject.Find("Computer_E_Interact").transform.parent.GetComponentsInChildren<CozyInteractiveDrawer>().First(d => d.drawerName == "노트북 화면");
            Assert.False(lid.isOpen);
            Host.Run("interact Computer_E_Interact");
            Assert.True(CozyComputerUI.IsShopOpen);
            Seconds(1f);
            // Within 1 s of the mall opening, the lid is marked open and is within 1° of its open
            // rotation.
            Assert.True(lid.isOpen);
            Assert.True(Quaternion.Angle(lid.transform.localRotation, lid.openLocalRotation) < 1f);
            // Escape closes the mall, and within 1 s the lid closes after it.
            Host.Run("key escape");
            Seconds(1f);
            Assert.False(CozyComputerUI.IsShopOpen);
            Assert.False(lid.isOpen);
        }

        [Fact]
        public void MirrorCameraShowsTheBodyWhenNearAndSeenAndSwitchesOffFar()
        {
            GameObject mirror = Deliver("lc_floormirror_pink", true);
            Host.Frames(2);
            // Inactive children are searched too, since the mirror camera's object may be switched
            // off.
            Transform cam = mirror.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "LCMirrorCam");
            Assert.NotNull(cam);
            Camera mirrorCamera = cam.GetComponent<Camera>();
            Transform glass = cam.parent.Find("Mirror_Mirror_0");
            // The camera renders into the very texture that the glass material shows as its base
            // colour.
            Assert.Same(mirrorCamera.targetTexture, glass.GetComponent<Renderer>().material.GetTexture("_BaseColorMap"));

            var p = Host.Player;
            Vector3 front = cam.position + cam.forward * 1.5f;
            // The player's feet go 1.6 m below a point 1.5 m in front of the mirror, and he turns
            // to face the glass horizontally.
            Place(new Vector3(front.x, front.y - 1.6f, front.z));
            p.transform.rotation = Quaternion.LookRotation(new Vector3(-cam.forward.x, 0f, -cam.forward.z));
            p.gameplayCamera.transform.localRotation = Quaternion.identity;
            Host.Frames(2);
            Assert.True(mirrorCamera.enabled);
            // The mirror camera's culling mask includes the bit for the player model's layer, so
            // the body shows in the reflection.
            Assert.NotEqual(0, mirrorCamera.cullingMask & (1 << p.thisPlayerModel.gameObject.layer));

            // At 6 m the mirror camera turns itself off.
            Place(cam.position + cam.forward * 6f);
            Host.Frames(2);
            Assert.False(mirrorCamera.enabled);
            Done(mirror);
        }

        [Fact]
        public void EFillsABoughtTubAndEAgainDrainsIt()
        {
            GameObject tub = Deliver("lc_bath_tub_sage", true);
            // Single throws if the tub has no water part with this name or has more than one.
            var water = tub.GetComponentsInChildren<CozyInteractiveDrawer>().Single(d => d.drawerName == "욕조 물");
            Renderer surface = water.transform.Find("Water_Water_0").GetComponent<Renderer>();
            InteractTrigger e = tub.GetComponentsInChildren<InteractTrigger>().Single(t => t.name == "CozyDoorE_CozyHingedDoor_욕조 물");
            Place(tub.transform.position + tub.transform.forward * 1.5f);
            Assert.False(surface.enabled);
            Assert.Equal("[E] 물 받기", e.hoverTip);

            e.Interact(Host.Player.transform);
            // After 7 s the surface is visible but still more than 1 mm below the open height; one
            // more second brings it to that height. So the fill ends between 7 and 8 s.
            Seconds(7f);
            Assert.True(surface.enabled);
            Assert.True(water.transform.localPosition.y < water.openLocalPos.y - 0.001f);
            Seconds(1f);
            Assert.Equal(water.openLocalPos.y, water.transform.localPosition.y, 3);
            Assert.Equal("[E] 물 빼기", e.hoverTip);

            e.Interact(Host.Player.transform);
            // Draining finishes within 6.5 s, hides the surface and sets the tip back to the fill
            // text.
            Seconds(6.5f);
            Assert.False(surface.enabled);
            Assert.Equal("[E] 물 받기", e.hoverTip);
            Done(tub);
        }
    }
}
