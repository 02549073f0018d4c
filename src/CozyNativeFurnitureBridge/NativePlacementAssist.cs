/*
 * While a piece whose object name starts with CozyNative_ or CozySpecial_ is being placed near the
 * active room, these Harmony hooks take over the ghost's position and the manager's
 * CanConfirmPosition flag. The hooks sit on the build-mode manager's Update, EnterBuildMode and
 * ConfirmBuildMode_performed. All three funnel into Evaluate, which reads private manager state by
 * reflection. Wall shelves are snapped onto a wall hit by a camera ray. Other pieces are checked
 * against the room's build-bound boxes, dropped onto a floor or furniture top, and tested for
 * overlapping blockers. Room colliders are cached per room object, and log output is throttled.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CozyNativeFurnitureBridge
{
    internal static class NativePlacementAssist
    {
        private static ManualLogSource log;
        /// <summary>
        /// Set only after all three patches were applied; every hook returns early while it is
        /// false.
        /// </summary>
        private static bool patched;
        /// <summary>
        /// Unscaled time before which Report stays silent.
        /// </summary>
        private static float nextLog;
        private static string lastState;
        /// <summary>
        /// Room object whose colliders fill the two cached arrays; a different room object triggers
        /// a rescan.
        /// </summary>
        private static GameObject cachedRoom;
        private static Collider[] cachedFloors;
        private static BoxCollider[] cachedBounds;
        /// <summary>
        /// Used for every reflection lookup so private, public, instance and static members are all
        /// found.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// All three target methods are looked up before a Harmony instance exists, so a missing
        /// one throws and nothing at all is patched; the catch only logs, leaving patched false.
        /// </summary>
        public static void Install(ManualLogSource logger)
        {
            log = logger;
            try
            {
                MethodInfo update = AccessTools.Method(typeof(ShipBuildModeManager), "Update");
                MethodInfo confirm = AccessTools.Method(typeof(ShipBuildModeManager), "ConfirmBuildMode_performed");
                MethodInfo enter = AccessTools.Method(typeof(ShipBuildModeManager), "EnterBuildMode");
                if (update == null || confirm == null || enter == null)
                    throw new MissingMethodException("Required vanilla Update, EnterBuildMode or ConfirmBuildMode_performed method missing. No placement patch applied.");
                var harmony = new Harmony("com.velnetro.cozyroom.nativebridge.placement.039");
                harmony.Patch(update, postfix: new HarmonyMethod(typeof(NativePlacementAssist), "AfterUpdate"));
                harmony.Patch(confirm, prefix: new HarmonyMethod(typeof(NativePlacementAssist), "BeforeConfirm"));
                harmony.Patch(enter, prefix: new HarmonyMethod(typeof(NativePlacementAssist), "BeforeEnter"));
                // If a later Patch call throws, earlier patches stay applied but do nothing,
                // because this flag is never set.
                patched = true;
                log.LogWarning("[Placement] v0.3.9 Update+EnterBuildMode+Confirm native-only pocket checks installed. Ship untouched; CozyMall spawn point unchanged.");
            }
            catch (Exception e) { if (log != null) log.LogError("[Placement] Patch failed: " + e); }
        }

        /// <summary>
        /// Runs after every vanilla Update as a non-confirming pass, which may return early without
        /// the blocker test when the game already allows confirmation and no height correction was
        /// made.
        /// </summary>
        private static void AfterUpdate(ShipBuildModeManager __instance)
        {
            if (patched) Evaluate(__instance, false);
        }

        /// <summary>
        /// Acts only when already in build mode and the first argument reports performed, then runs
        /// a full confirming evaluation and logs the outcome with the flag's current value.
        /// </summary>
        private static void BeforeEnter(ShipBuildModeManager __instance, object[] __args)
        {
            if (!patched || __instance == null || !GetBool(__instance, "InBuildMode")) return;
            if (!WasPerformed(__args)) return;
            bool? result = Evaluate(__instance, true);
            if (result.HasValue && log != null)
                log.LogWarning("[Placement] B PRESS confirmation=" + (result.Value ? "ALLOWED" : "BLOCKED") + " canConfirm=" + GetBool(__instance, "CanConfirmPosition"));
        }

        /// <summary>
        /// Reads a public instance property named performed from the first argument; a missing
        /// argument, a missing property or a non-bool value all count as not performed.
        /// </summary>
        private static bool WasPerformed(object[] args)
        {
            if (args == null || args.Length == 0 || args[0] == null) return false;
            PropertyInfo p = args[0].GetType().GetProperty("performed", BindingFlags.Instance | BindingFlags.Public);
            if (p != null)
            {
                object value = p.GetValue(args[0], null);
                if (value is bool) return (bool)value;
            }
            return false;
        }

        /// <summary>
        /// As a prefix it writes the flag and ghost position before the vanilla confirm body runs;
        /// a null result leaves both as the game set them.
        /// </summary>
        private static void BeforeConfirm(ShipBuildModeManager __instance)
        {
            if (!patched) return;
            bool? allowed = Evaluate(__instance, true);
            if (allowed.HasValue && log != null)
            {
                Transform g = Get(__instance, "ghostObject") as Transform;
                log.LogWarning("[Placement] CONFIRM " + (allowed.Value ? "allowed" : "blocked") + " ghost=" + (g == null ? "missing" : g.position.ToString()));
            }
        }

        /// <summary>
        /// Null means the game's own decision stands: not in build mode, not a Cozy piece, no room,
        /// player over 80 units from the room origin, missing ghost or collider, or a
        /// wall-placeable non-shelf piece. True or false means the flag was decided here.
        /// </summary>
        private static bool? Evaluate(ShipBuildModeManager manager, bool confirming)
        {
            if (manager == null || !GetBool(manager, "InBuildMode")) return null;
            PlaceableShipObject selected = Get(manager, "placingObject") as PlaceableShipObject;
            if (selected == null || !(selected.gameObject.name.StartsWith("CozyNative_", StringComparison.Ordinal) || selected.gameObject.name.StartsWith("CozySpecial_", StringComparison.Ordinal))) return null;
            GameObject room = FindRoom();
            GameNetworkManager network = GameNetworkManager.Instance;
            PlayerControllerB player = network != null ? network.localPlayerController : null;
            if (room == null || player == null || Vector3.Distance(player.transform.position, room.transform.position) > 80f) return null;
            Transform ghost = Get(manager, "ghostObject") as Transform;
            BoxCollider selectionBox = Get(manager, "currentCollider") as BoxCollider;
            if (ghost == null || selectionBox == null) return null;
            // Names accepted by CzWallFixture with the wall-shelf prefix take the wall-snap path,
            // and none of the floor checks below apply to them.
            if (CozyRoomRuntime.CzState.CzWallFixture(selected.gameObject.name, "CozyNative_cozy_wall_shelf_", 4))
                return EvaluateWallShelf(manager, selected, ghost, selectionBox, player, room, confirming);
            if (selected.AllowPlacementOnWalls) return null;
            CozyRoomRuntime.CzState.CzAimFurnitureTop(manager, ghost, selected, player);

            // Only the ghost's centre point is tested, so a piece may overhang a bound box as long
            // as its centre is inside.
            if (!InsideBuildBounds(room, ghost.position))
            {
                SetConfirmation(manager, false);
                Report("outside-pocket-bounds", ghost.position);
                return false;
            }

            float floorY;
            // The floor search is anchored to the player's height, so on a loft the loft floor
            // wins over the ground floor beneath it.
            if (!FindActualRoomFloor(room, ghost.position, player.transform.position.y, out floorY))
            {
                SetConfirmation(manager, false);
                Report("no-room-floor", ghost.position);
                return false;
            }

            float supportY = floorY;
            string support = "room-floor";
            // Only counter-placeable pieces may rest on furniture; when no top qualifies, support
            // stays at the floor height.
            if (selected.AllowPlacementOnCounters && !selected.AllowPlacementOnWalls)
            {
                float furnitureTop;
                string furnitureSupport;
                if (FindFurnitureTop(ghost, selectionBox, selected, player.transform.position.y, floorY, out furnitureTop, out furnitureSupport))
                {
                    supportY = furnitureTop;
                    support = furnitureSupport;
                }
            }

            float yOffset = Mathf.Max(0.05f, selected.yOffset);
            // Example: floor at 10.0 and yOffset 0.3 give 10.325. A yOffset of 0.01 is raised to
            // 0.05, giving 10.075.
            float expectedCenterY = supportY + yOffset + 0.025f;
            float before = ghost.position.y;
            bool corrected = false;
            // With an expected height of 10.325, a ghost at 10.5 is off by 0.175 and is snapped. A
            // ghost at 10.35 is within 0.045 and left alone, and one at 14.0 is 3 or more away and
            // also left alone.
            if (!selected.AllowPlacementOnWalls && Mathf.Abs(before - expectedCenterY) > 0.045f && Mathf.Abs(before - expectedCenterY) < 3f)
            {
                ghost.position = new Vector3(ghost.position.x, expectedCenterY, ghost.position.z);
                corrected = true;
                Report(support == "room-floor" ? "floor-center-snap" : "furniture-top-snap", ghost.position);
            }
            if (confirming && log != null)
                log.LogWarning("[Stack0319] support=" + support + " top=" + supportY.ToString("F3") + " yOffset=" + yOffset.ToString("F3") + " ghostBefore=" + before.ToString("F3") + " ghostAfter=" + ghost.position.y.ToString("F3") + " expectedMeshBottom=" + (ghost.position.y - yOffset).ToString("F3") + " corrected=" + corrected);

            // Update shortcut: when nothing moved and the game already allows confirmation, the
            // blocker overlap test is skipped for that frame.
            if (!corrected && GetBool(manager, "CanConfirmPosition") && !confirming) return true;

            string blocker;
            // Blockers are judged against the chosen support height, so a piece sitting on a table
            // is not blocked by that table's own top.
            if (HasOtherBlockers(manager, ghost, selectionBox, selected, supportY, out blocker))
            {
                SetConfirmation(manager, false);
                Report("blocker:" + blocker, ghost.position);
                return false;
            }

            // If the field cannot be written the result is false, even though the flag keeps
            // whatever value the game gave it.
            if (!SetConfirmation(manager, true)) { Report("missing-confirm-field", ghost.position); return false; }
            Renderer renderer = Get(manager, "ghostObjectRenderer") as Renderer;
            Material green = Get(manager, "ghostObjectGreen") as Material;
            // The ghost turns green only when both the renderer and the material were found by
            // reflection.
            if (renderer != null && green != null) renderer.sharedMaterial = green;
            Report("pocket-allowed", ghost.position);
            return true;
        }

        /// <summary>
        /// A 6-unit camera ray finds the nearest room collider named ApartmentWall whose normal is
        /// within 0.15 of horizontal. The ghost is then centred on the hit at a clamped height,
        /// pushed out by half its depth, and faced along the normal. No blocker test runs on this
        /// path.
        /// </summary>
        private static bool? EvaluateWallShelf(ShipBuildModeManager manager, PlaceableShipObject selected, Transform ghost, BoxCollider selectionBox, PlayerControllerB player, GameObject room, bool confirming)
        {
            Camera camera = player.gameplayCamera;
            if (camera == null) return null;
            Transform look = camera.transform;
            RaycastHit[] hits = Physics.RaycastAll(look.position, look.forward, 6f, ~0, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so sorting by distance makes the first
            // match the nearest wall.
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            RaycastHit wall = default(RaycastHit);
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || !c.enabled || c.transform.IsChildOf(selected.transform)) continue;
                if (selected.parentObject != null && c.transform.IsChildOf(selected.parentObject.transform)) continue;
                // Hits on other objects fall through instead of stopping the loop, so the ray can
                // pass furniture in front of a wall.
                if (c.gameObject.name == "ApartmentWall" && c.transform.IsChildOf(room.transform) && Mathf.Abs(hits[i].normal.y) < 0.15f) { wall = hits[i]; found = true; break; }
            }
            if (!found)
            {
                SetConfirmation(manager, false);
                Report("wall-shelf-needs-apartment-wall", ghost.position);
                return false;
            }
            float clearance = Mathf.Max(0.05f, selected.yOffset);
            // Example: wall bounds from 0 to 3 and yOffset 0.2 give a range of 0.23 to 2.77, so a
            // hit at 2.9 is placed at 2.77. A wall shorter than twice (clearance + 0.03) is
            // rejected.
            float minY = wall.collider.bounds.min.y + clearance + 0.03f;
            float maxY = wall.collider.bounds.max.y - clearance - 0.03f;
            if (minY > maxY) { SetConfirmation(manager, false); Report("wall-too-short", ghost.position); return false; }
            float centerY = Mathf.Clamp(wall.point.y, minY, maxY);
            // Half the selection box's scaled z size; the extra 0.015 keeps the back face just off
            // the wall.
            float depth = Mathf.Abs(selectionBox.size.z * selectionBox.transform.lossyScale.z) * 0.5f;
            Vector3 normal = wall.normal;
            Vector3 target = new Vector3(wall.point.x, centerY, wall.point.z) + normal * (depth + 0.015f);
            // The ghost's forward axis points out of the wall.
            ghost.rotation = Quaternion.LookRotation(normal, Vector3.up);
            ghost.position = target;
            if (!SetConfirmation(manager, true)) return false;
            Renderer renderer = Get(manager, "ghostObjectRenderer") as Renderer;
            Material green = Get(manager, "ghostObjectGreen") as Material;
            if (renderer != null && green != null) renderer.sharedMaterial = green;
            if (confirming && log != null) log.LogWarning("[WallShelf2474] wall=" + wall.collider.name + " hit=" + wall.point + " target=" + target + " normal=" + normal + " depth=" + (depth * 2f).ToString("F2"));
            return true;
        }

        /// <summary>
        /// Rescans only when the room object changes. It includes inactive children, which is why
        /// the users recheck each cached collider for null and enabled.
        /// </summary>
        private static void RefreshRoomGeometry(GameObject room)
        {
            if (room == cachedRoom && cachedFloors != null && cachedBounds != null) return;
            cachedRoom = room;
            Collider[] all = room.GetComponentsInChildren<Collider>(true);
            System.Collections.Generic.List<Collider> floors = new System.Collections.Generic.List<Collider>();
            System.Collections.Generic.List<BoxCollider> bounds = new System.Collections.Generic.List<BoxCollider>();
            for (int i = 0; i < all.Length; i++)
            {
                Collider c = all[i];
                if (c == null) continue;
                string n = c.gameObject.name;
                if (n == "ApartmentFloor" || n.StartsWith("LoftFloor_", StringComparison.Ordinal)) floors.Add(c);
                if (n == "GroundFloor_BuildBounds" || n == "UpperFloor_BuildBounds")
                {
                    BoxCollider box = c as BoxCollider;
                    if (box != null) bounds.Add(box);
                }
            }
            cachedFloors = floors.ToArray();
            cachedBounds = bounds.ToArray();
        }

        /// <summary>
        /// The point is moved into each box's local space, so rotated boxes work; comparing against
        /// the unscaled size matches that space. With no bound boxes, every point is outside.
        /// </summary>
        private static bool InsideBuildBounds(GameObject room, Vector3 at)
        {
            RefreshRoomGeometry(room);
            for (int i = 0; i < cachedBounds.Length; i++)
            {
                BoxCollider b = cachedBounds[i];
                if (b == null || !b.enabled) continue;
                Vector3 local = b.transform.InverseTransformPoint(at) - b.center;
                Vector3 half = b.size * 0.5f;
                if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z) return true;
            }
            return false;
        }

        /// <summary>
        /// The ray starts 2.5 above the player and reaches 5.5 down, covering player height +2.5 to
        /// -3.0. Only upward-facing hits (normal.y ≥ 0.65) within 1.35 of the player's height
        /// count, and the one closest to the player's height wins. Example: player at 5.0 with
        /// floors at 5.02 and 1.0 picks 5.02, since 1.0 is 4 away.
        /// </summary>
        private static bool FindActualRoomFloor(GameObject room, Vector3 target, float playerY, out float floorY)
        {
            floorY = 0f;
            RefreshRoomGeometry(room);
            bool found = false;
            float best = float.MaxValue;
            Ray ray = new Ray(new Vector3(target.x, playerY + 2.5f, target.z), Vector3.down);
            for (int i = 0; i < cachedFloors.Length; i++)
            {
                Collider c = cachedFloors[i];
                if (c == null || !c.enabled) continue;
                RaycastHit hit;
                if (!c.Raycast(ray, out hit, 5.5f)) continue;
                if (hit.normal.y < 0.65f) continue;
                float delta = Mathf.Abs(hit.point.y - playerY);
                if (delta > 1.35f || delta >= best) continue;
                found = true;
                best = delta;
                floorY = hit.point.y;
            }
            return found;
        }

        /// <summary>
        /// Five downward rays are cast: the centre plus four corners at 0.35 of the scaled box
        /// size, clamped to 0.12–1.60 and rotated with the ghost. The first pass keeps the highest
        /// furniture top that faces up (normal.y ≥ 0.87), sits more than 0.16 above the floor and
        /// no more than 1.75 above the player. The second pass counts how many rays hit that same
        /// piece within 0.075 of that height.
        /// </summary>
        private static bool FindFurnitureTop(Transform ghost, BoxCollider selectionBox, PlaceableShipObject selected, float playerY, float floorY, out float supportY, out string supportName)
        {
            supportY = floorY;
            supportName = null;
            Vector3 half = Vector3.Scale(selectionBox.size, selectionBox.transform.lossyScale) * 0.35f;
            // Example: a box 1.0 wide gives 0.35, while one 0.2 wide gives 0.07 and is raised to
            // 0.12.
            float wx = Mathf.Clamp(Mathf.Abs(half.x), 0.12f, 1.60f);
            float wz = Mathf.Clamp(Mathf.Abs(half.z), 0.12f, 1.60f);
            Vector3[] points = new Vector3[] {
                Vector3.zero, new Vector3(wx, 0f, wz), new Vector3(-wx, 0f, wz),
                new Vector3(wx, 0f, -wz), new Vector3(-wx, 0f, -wz)
            };
            Collider best = null;
            float bestY = float.NegativeInfinity;
            float start = playerY + 2.8f;
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 origin = ghost.position + ghost.rotation * points[i];
                RaycastHit[] hits = Physics.RaycastAll(new Vector3(origin.x, start, origin.z), Vector3.down, 5.4f, ~0, QueryTriggerInteraction.Ignore);
                for (int j = 0; j < hits.Length; j++)
                {
                    Collider c = hits[j].collider;
                    if (!IsFurnitureSupport(c, selected)) continue;
                    if (hits[j].normal.y < 0.87f) continue;
                    if (hits[j].point.y <= floorY + 0.16f || hits[j].point.y > playerY + 1.75f) continue;
                    if (hits[j].point.y <= bestY) continue;
                    bestY = hits[j].point.y;
                    best = c;
                }
            }
            if (best == null) return false;
            Transform bestRoot = GetSupportRoot(best);
            int supporting = 0;
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 origin = ghost.position + ghost.rotation * points[i];
                RaycastHit[] hits = Physics.RaycastAll(new Vector3(origin.x, start, origin.z), Vector3.down, 5.4f, ~0, QueryTriggerInteraction.Ignore);
                for (int j = 0; j < hits.Length; j++)
                {
                    if (hits[j].collider == null || hits[j].normal.y < 0.87f) continue;
                    if (Mathf.Abs(hits[j].point.y - bestY) > 0.075f) continue;
                    if (GetSupportRoot(hits[j].collider) != bestRoot || !IsFurnitureSupport(hits[j].collider, selected)) continue;
                    supporting++; break;
                }
            }
            // Fewer than three of the five points on the same top means the piece is mostly off
            // it, and placement falls back to the floor.
            if (supporting < 3) return false;
            supportY = bestY;
            supportName = bestRoot != null ? bestRoot.name : best.name;
            return true;
        }

        /// <summary>
        /// Finds the transform that stands for a whole piece, so that all its colliders count as
        /// one support. It prefers the nearest AutoParentToShip parent named CozyNative_, then the
        /// first ancestor carrying a component named MovableCozyObject, and otherwise uses the
        /// collider itself.
        /// </summary>
        private static Transform GetSupportRoot(Collider collider)
        {
            if (collider == null) return null;
            AutoParentToShip a = collider.GetComponentInParent<AutoParentToShip>();
            if (a != null && a.gameObject.name.StartsWith("CozyNative_", StringComparison.Ordinal)) return a.transform;
            Transform t = collider.transform;
            while (t != null)
            {
                if (t.GetComponent("MovableCozyObject") != null) return t;
                t = t.parent;
            }
            return collider.transform;
        }

        internal static bool IsFurnitureSupport(Collider collider, PlaceableShipObject selected)
        {
            // Triggers, disabled colliders, layer 26 and the piece being placed never count as a
            // support.
            if (collider == null || collider.isTrigger || !collider.enabled || collider.gameObject.layer == 26 || IsSelected(collider, selected)) return false;
            Transform root = GetSupportRoot(collider);
            return root != null && (root.name.StartsWith("CozyNative_", StringComparison.Ordinal) || root.name == "CozyKitchenCornerCabinet" || root.GetComponent("MovableCozyObject") != null);
        }

        /// <summary>
        /// A zero mask is treated as blocked. The box uses half extents of 0.285 times the unscaled
        /// collider size, so it covers 57% of the box on each axis. Its centre is the collider
        /// centre mapped into the piece's main (or parent) transform, lowered by yOffset and placed
        /// relative to the ghost. The floorY argument receives the support height.
        /// </summary>
        private static bool HasOtherBlockers(ShipBuildModeManager manager, Transform ghost, BoxCollider selectionBox, PlaceableShipObject selected, float floorY, out string name)
        {
            name = null;
            int mask = ReadMask(manager, "placementMaskAndBlockers");
            if (mask == 0) { name = "missing-mask"; return true; }
            Vector3 half = selectionBox.size * 0.285f;
            Vector3 localCenter = (selected.mainTransform != null ? selected.mainTransform : selected.parentObject.transform).InverseTransformPoint(selectionBox.transform.TransformPoint(selectionBox.center));
            Collider[] hits = Physics.OverlapBox(ghost.TransformPoint(localCenter - Vector3.up * selected.yOffset), half, ghost.rotation, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i];
                if (c == null || c.isTrigger || IsSelected(c, selected) || c.transform.IsChildOf(ghost)) continue;
                PlaceableShipObject other = c.GetComponentInParent<PlaceableShipObject>();
                // Other Cozy native pieces and furniture supports whose tops are at most 0.08
                // above the support are ignored, as are floors and wide flat colliders (over 1 on
                // x and z) topping out within 0.12.
                if (other != null && other != selected && other.gameObject.name.StartsWith("CozyNative_", StringComparison.Ordinal) && c.bounds.max.y <= floorY + 0.08f) continue;
                if (IsFurnitureSupport(c, selected) && c.bounds.max.y <= floorY + 0.08f) continue;
                if (c.gameObject.name == "ApartmentFloor" || c.gameObject.name.StartsWith("LoftFloor_", StringComparison.Ordinal)) continue;
                if (c.bounds.max.y <= floorY + 0.12f && c.bounds.size.x > 1f && c.bounds.size.z > 1f) continue;
                // The first collider left over blocks placement, reported by name and layer.
                name = c.name + "/layer=" + c.gameObject.layer;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false when the field is absent or not a bool; callers then treat the placement
        /// as not allowed.
        /// </summary>
        internal static bool SetConfirmation(ShipBuildModeManager manager, bool value)
        {
            FieldInfo field = AccessTools.Field(typeof(ShipBuildModeManager), "CanConfirmPosition");
            if (field == null || field.FieldType != typeof(bool)) return false;
            field.SetValue(manager, value);
            return true;
        }

        internal static bool IsSelected(Collider c, PlaceableShipObject selected)
        {
            return c.transform.IsChildOf(selected.transform) || (selected.parentObject != null && c.transform.IsChildOf(selected.parentObject.transform));
        }

        /// <summary>
        /// Accepts the value as a LayerMask or a plain int; anything else yields 0, which the
        /// blocker test treats as a missing mask.
        /// </summary>
        private static int ReadMask(object owner, string name)
        {
            object v = Get(owner, name);
            if (v is LayerMask) return ((LayerMask)v).value;
            if (v is int) return (int)v;
            return 0;
        }

        /// <summary>
        /// Searches every loaded assembly on each call for CozyRoom.CozyRoomPlugin and returns its
        /// static ActiveRoomInstance. The first assembly that has the type decides, even when the
        /// field is missing there.
        /// </summary>
        private static GameObject FindRoom()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType("CozyRoom.CozyRoomPlugin", false);
                if (t != null)
                {
                    FieldInfo f = t.GetField("ActiveRoomInstance", Any);
                    return f != null ? f.GetValue(null) as GameObject : null;
                }
            }
            return null;
        }

        /// <summary>
        /// A field wins over a property of the same name; null means the object, the member or its
        /// value is missing.
        /// </summary>
        private static object Get(object obj, string name)
        {
            if (obj == null) return null;
            Type t = obj.GetType();
            FieldInfo f = t.GetField(name, Any);
            if (f != null) return f.GetValue(obj);
            PropertyInfo p = t.GetProperty(name, Any);
            return p != null ? p.GetValue(obj, null) : null;
        }

        /// <summary>
        /// Missing or non-bool values read as false.
        /// </summary>
        private static bool GetBool(object obj, string name) { object v = Get(obj, name); return v is bool ? (bool)v : false; }

        /// <summary>
        /// Messages arriving within 2.5 unscaled seconds of the last logged one are dropped, not
        /// queued.
        /// </summary>
        private static void Report(string state, Vector3 p)
        {
            if (Time.unscaledTime < nextLog) return;
            lastState = state;
            nextLog = Time.unscaledTime + 2.5f;
            if (log != null) log.LogWarning("[Placement] " + state + " ghost=" + p);
        }
    }
}
