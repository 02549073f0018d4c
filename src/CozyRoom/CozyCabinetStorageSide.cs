/*
 * Stores held items on one side of a piece of furniture. The InteractTrigger on this object calls
 * OnInteract, which checks doors and drawers and picks a shelf point in visualRoot's local space
 * from the player's camera ray, then starts PlaceHeldItem. That coroutine lets the game's
 * DiscardHeldObject drop the item at the computed world point, waits for the drop to finish, and
 * records the item's local position, rotation and contact height. Each LateUpdate re-applies those
 * saved local poses through KeepOnShelf, so items follow the furniture when it moves.
 * ExportSavedItems and RegisterRestoredItem turn the same local poses into save records and back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using GameNetcodeStuff;
using Unity.Netcode;

namespace CozyRoom
{
    /// <summary>
    /// One storage compartment. All shelf geometry and saved item poses are expressed in
    /// visualRoot's local space, so moving, rotating or scaling visualRoot carries stored items
    /// along.
    /// </summary>
    public sealed class CozyCabinetStorageSide : MonoBehaviour
    {
        /// <summary>
        /// Copied into each exported CozyStoredItemRecord, so a restore can tell which compartment
        /// a record belongs to.
        /// </summary>
        public string side = "left";
        /// <summary>
        /// Shown in the hover tip and in the placement and capacity messages.
        /// </summary>
        public string title = "왼쪽 수납장";
        /// <summary>
        /// Reference frame for every local point and rotation here. Without it, Bind logs a warning
        /// and never marks the component initialized.
        /// </summary>
        public Transform visualRoot;
        /// <summary>
        /// Maximum tracked items. It is checked before aiming in OnInteract, checked again after
        /// the drop in PlaceHeldItem, and checked on restore.
        /// </summary>
        public int capacity = 8;
        /// <summary>
        /// Half of the shelf's local X extent around localShelfCenter.x. ClampLocalPoint keeps
        /// points 0.012 inside it. With 0.15, x stays within ±0.138 of the center.
        /// </summary>
        public float localShelfHalfWidth = 0.15f;
        /// <summary>
        /// Its y is the shelf height every stored point is snapped to. Its x and z centre the
        /// footprint checks.
        /// </summary>
        public Vector3 localShelfCenter;
        /// <summary>
        /// Front and back local Z bounds. They may be given in either order, because every use
        /// takes Min and Max of the pair.
        /// </summary>
        public float localShelfFrontZ;
        public float localShelfBackZ;
        /// <summary>
        /// When set, this door must be open before the trigger enables or OnInteract proceeds.
        /// </summary>
        public CozyInteractiveDrawer hingedDoor;
        /// <summary>
        /// When set, this drawer must also be open for the compartment to accept items.
        /// </summary>
        public CozyInteractiveDrawer requiredOpenDrawer;
        /// <summary>
        /// If either of the two drawers below is open, the compartment is treated as hidden and
        /// takes no items.
        /// </summary>
        public CozyInteractiveDrawer suppressWhileDrawerOpenLeft;
        public CozyInteractiveDrawer suppressWhileDrawerOpenRight;
        /// <summary>
        /// Selects the drawer-floor aiming branch in TryGetAimPoint. It also makes
        /// ShelfWorldPosition lift items by their measured contact height.
        /// </summary>
        public bool useDrawerSurfaceAiming;
        /// <summary>
        /// Replaces the rectangular footprint test with an ellipse inscribed in it. See
        /// IsInsideDrawerFootprint.
        /// </summary>
        public bool useCircularTableFootprint;
        /// <summary>
        /// Bind forces this to true on every call, so ShelfWorldPosition always applies
        /// contact-height lifting and placed items get RestingDrawerRotation.
        /// </summary>
        public bool useItemRestingPose;
        /// <summary>
        /// Chooses the vertex-percentile measurement over the renderer-bounds measurement for
        /// contact height.
        /// </summary>
        public bool useMainBodyShelfContact;
        /// <summary>
        /// Bind forces this to false on every call, before its initialized check.
        /// </summary>
        public bool useStraightShelfPlacement;
        /// <summary>
        /// Enables the collider raycast first step and the X-plane projection in TryGetAimPoint.
        /// </summary>
        public bool useFridgeFacingX;
        /// <summary>
        /// Raycast target for drawer and fridge aiming. Only this collider is tested, so other
        /// geometry does not block the ray.
        /// </summary>
        public Collider drawerFloorCollider;

        private InteractTrigger interaction;
        private BoxCollider interactionCollider;
        /// <summary>
        /// busy is true while PlaceHeldItem runs. It disables the trigger and makes OnInteract
        /// ignore further requests.
        /// </summary>
        private bool initialized, busy;
        /// <summary>
        /// The three dictionaries below are keyed by the items in this list. PurgePickedUpItems
        /// removes an item from all four together.
        /// </summary>
        private readonly List<GrabbableObject> shelfItems = new List<GrabbableObject>();
        private readonly Dictionary<GrabbableObject, Vector3> shelfLocalPositions
            = new Dictionary<GrabbableObject, Vector3>();

        private readonly Dictionary<GrabbableObject, Quaternion> shelfLocalRotations
            = new Dictionary<GrabbableObject, Quaternion>();

        /// <summary>
        /// Cached pivot-above-shelf offsets. They are stored only while the item is grounded, and
        /// removed whenever a new pose is assigned so the next call measures again.
        /// </summary>
        private readonly Dictionary<GrabbableObject, float> shelfContactHeights
            = new Dictionary<GrabbableObject, float>();
        /// <summary>
        /// Next unscaled time at which Update may call RefreshTrigger again.
        /// </summary>
        private float nextTip;
        /// <summary>
        /// visualRoot pose from the last LateUpdate. A difference from it forces KeepOnShelf to
        /// rewrite positions even for tiny offsets.
        /// </summary>
        private Vector3 previousCabinetPosition;
        private Quaternion previousCabinetRotation;
        private Vector3 previousCabinetScale;

        private void Start() => Bind();

        /// <summary>
        /// Wires the trigger to OnInteract and snapshots visualRoot's pose. Update retries it every
        /// frame until both the trigger and visualRoot exist. The two flag assignments run on every
        /// call, before the initialized guard.
        /// </summary>
        private void Bind()
        {
            useStraightShelfPlacement = false;
            useItemRestingPose = true;
            if (initialized) return;
            interaction = GetComponent<InteractTrigger>();
            interactionCollider = GetComponent<BoxCollider>();
            if (interaction == null || visualRoot == null)
            {
                CozyRoomPlugin.Log?.LogWarning("[Cabinet2469] Missing trigger/root: " + name); return;
            }
            if (interaction.onInteract == null) interaction.onInteract = new InteractEvent();
            // Removing existing listeners first keeps OnInteract registered exactly once, even if
            // Bind wires up an InteractEvent that already has listeners.
            interaction.onInteract.RemoveAllListeners();
            interaction.onInteract.AddListener(OnInteract);
            // Lets items of either hand type be placed. holdInteraction false makes a single press
            // fire onInteract.
            interaction.oneHandedItemAllowed = true; interaction.twoHandedItemAllowed = true;
            interaction.holdInteraction = false;
            previousCabinetPosition = visualRoot.position;
            previousCabinetRotation = visualRoot.rotation;
            previousCabinetScale = visualRoot.lossyScale;
            initialized = true; RefreshTrigger();
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the entry after a removed one. A destroyed
        /// item compares equal to null under Unity's operator, so its dictionary entries stay until
        /// those dictionaries are next assigned for that key or cleared in OnDestroy.
        /// </summary>
        private void PurgePickedUpItems()
        {
            for (int i = shelfItems.Count - 1; i >= 0; i--)
            {
                GrabbableObject item = shelfItems[i];
                if (item == null || item.isHeld || item.isPocketed)
                {
                    if (item != null)
                    {
                        shelfLocalPositions.Remove(item);
                        shelfLocalRotations.Remove(item);
                        shelfContactHeights.Remove(item);
                    }
                    shelfItems.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// True when either configured drawer is open. Null drawers count as closed.
        /// </summary>
        private bool HiddenBehindOpenCrisper()
        {
            return (suppressWhileDrawerOpenLeft != null && suppressWhileDrawerOpenLeft.isOpen) ||
                   (suppressWhileDrawerOpenRight != null && suppressWhileDrawerOpenRight.isOpen);
        }

        /// <summary>
        /// Enables the trigger only when the compartment is reachable, the local player holds
        /// something and no placement is running. The hover tip is rewritten only while the
        /// compartment is reachable, so a closed compartment keeps its previous text.
        /// </summary>
        private void RefreshTrigger()
        {
            if (!initialized) return;
            PurgePickedUpItems();
            bool open = (hingedDoor == null || hingedDoor.isOpen) &&
                        (requiredOpenDrawer == null || requiredOpenDrawer.isOpen) &&
                        !HiddenBehindOpenCrisper();
            PlayerControllerB me = GameNetworkManager.Instance != null ?
                GameNetworkManager.Instance.localPlayerController : null;
            bool holding = me != null && me.currentlyHeldObjectServer != null;
            bool enabledNow = open && holding && !busy;
            if (interactionCollider != null) interactionCollider.enabled = enabledNow;
            interaction.interactable = enabledNow;
            if (open)
                interaction.hoverTip = (("[E] " + title + "에 아이템 놓기 (" + shelfItems.Count + "/" + capacity + ")").Replace("테이블 상판에 아이템 놓기", "놓기"));
        }

        private void Update()
        {
            if (!initialized) Bind();
            if (!initialized) return;
            // Throttles refreshes to about eight per second. Using unscaled time keeps this
            // running when timeScale is zero.
            if (Time.unscaledTime > nextTip) { nextTip = Time.unscaledTime + 0.12f; RefreshTrigger(); }
        }

        /// <summary>
        /// Runs only while Netcode is listening. Outside a session, stored items are not re-posed.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized || Unity.Netcode.NetworkManager.Singleton == null ||
                !Unity.Netcode.NetworkManager.Singleton.IsListening) return;
            if (visualRoot == null) return;

            // Detects a visualRoot move. The thresholds are about 1 mm of position, 0.02 degrees
            // of rotation, and 1 mm in squared scale difference.
            bool cabinetMoved = (visualRoot.position - previousCabinetPosition).sqrMagnitude > 0.000001f ||
                                 Quaternion.Angle(visualRoot.rotation, previousCabinetRotation) > 0.02f ||
                                 (visualRoot.lossyScale - previousCabinetScale).sqrMagnitude > 0.000001f;
            if (cabinetMoved)
            {
                previousCabinetPosition = visualRoot.position;
                previousCabinetRotation = visualRoot.rotation;
                previousCabinetScale = visualRoot.lossyScale;
            }

            PurgePickedUpItems();
            // Keep every resting item on its saved local pose; a cabinet move forces
            // the position update even for tiny offsets.
            for (int i = 0; i < shelfItems.Count; i++)
            {
                GrabbableObject item = shelfItems[i];
                Vector3 localPoint;
                if (item != null && !item.isHeld && !item.isPocketed &&
                    shelfLocalPositions.TryGetValue(item, out localPoint))
                {
                    KeepOnShelf(item, localPoint, cabinetMoved);
                }
            }
        }

        /// <summary>
        /// Turns the camera ray into a clamped local shelf point. The cases are tried in order: a
        /// fridge collider hit, drawer-surface aiming, the fridge X plane, and the default shelf
        /// plane with a back-wall fallback. On failure, localPoint is left at localShelfCenter.
        /// Since direction is the local image of a unit world vector, each t is a world distance
        /// along the view.
        /// </summary>
        private bool TryGetAimPoint(PlayerControllerB player, out Vector3 localPoint)
        {
            localPoint = localShelfCenter;
            if (visualRoot == null || player == null || player.gameplayCamera == null) return false;
            Transform cam = player.gameplayCamera.transform;
            if (useFridgeFacingX && drawerFloorCollider != null)
            {
                Ray fridgeRay = new Ray(cam.position, cam.forward);
                RaycastHit fridgeHit;
                // The collider hit only counts within 0.04 of the footprint. Otherwise execution
                // falls through to the later branches.
                if (drawerFloorCollider.Raycast(fridgeRay, out fridgeHit, 5.5f))
                {
                    Vector3 fridgeLocal = visualRoot.InverseTransformPoint(fridgeHit.point);
                    if (IsInsideDrawerFootprint(fridgeLocal, 0.04f))
                    {
                        localPoint = ClampLocalPoint(fridgeLocal);
                        return true;
                    }
                }
            }
            if (useDrawerSurfaceAiming)
            {
                Ray ray = new Ray(cam.position, cam.forward);
                RaycastHit hit;
                if (drawerFloorCollider != null && drawerFloorCollider.Raycast(ray, out hit, 5.5f))
                {
                    Vector3 local = visualRoot.InverseTransformPoint(hit.point);
                    // A hit on the floor collider wins if it lies within 0.045 of the footprint.
                    // Otherwise the ray is intersected with the shelf-height plane.
                    if (IsInsideDrawerFootprint(local, 0.045f))
                    {
                        localPoint = ClampLocalPoint(local);
                        return true;
                    }
                }
                Vector3 origin = visualRoot.InverseTransformPoint(cam.position);
                Vector3 direction = visualRoot.InverseTransformPoint(cam.position + cam.forward) - origin;
                // A near-horizontal view cannot meet the shelf plane, so the method fails rather
                // than divide by almost zero.
                if (Mathf.Abs(direction.y) < 0.0001f) return false;
                float t = (localShelfCenter.y - origin.y) / direction.y;
                // Accepts intersections between 0.02 and 5.5 along the view. A value of t at or
                // below 0.02 means the plane is behind or at the camera.
                if (t <= 0.02f || t > 5.5f) return false;
                Vector3 point = origin + direction * t;
                if (!IsInsideDrawerFootprint(point, 0.025f)) return false;
                localPoint = ClampLocalPoint(point);
                return true;
            }
            // Projects the view onto the local plane x = localShelfCenter.x and accepts t from
            // 0.01 to 5. The point is clamped into the shelf rectangle without a footprint check,
            // so any hit within range succeeds.
            if (useFridgeFacingX)
            {
                Vector3 origin = visualRoot.InverseTransformPoint(cam.position);
                Vector3 direction = visualRoot.InverseTransformPoint(cam.position + cam.forward) - origin;
                float wallX = localShelfCenter.x;
                float t = Mathf.Abs(direction.x) > 0.0001f ? (wallX - origin.x) / direction.x : -1f;
                if (t < 0.01f || t > 5f) return false;
                Vector3 point = origin + direction * t;
                localPoint = new Vector3(Mathf.Clamp(point.x, localShelfCenter.x - localShelfHalfWidth + 0.012f,
                        localShelfCenter.x + localShelfHalfWidth - 0.012f),
                    localShelfCenter.y,
                    Mathf.Clamp(point.z, Mathf.Min(localShelfBackZ, localShelfFrontZ) + 0.012f,
                        Mathf.Max(localShelfBackZ, localShelfFrontZ) - 0.012f));
                return true;
            }
            Vector3 viewOrigin = visualRoot.InverseTransformPoint(cam.position);
            Vector3 viewDirection = visualRoot.InverseTransformPoint(cam.position + cam.forward) - viewOrigin;
            Vector3 target = localShelfCenter;
            bool foundShelfFace = Mathf.Abs(viewDirection.y) > 0.0001f;
            if (foundShelfFace)
            {
                // Drawer half-slices intentionally share the exact same horizontal
                // shelf height. Project the view onto that plane instead of testing
                // a Z boundary: moving the aim between both handles therefore does
                // not leave dead space, while XZ clamping prevents an invalid
                // diagonal overlap.
                float heightScale = (target.y - viewOrigin.y) / viewDirection.y;
                if (heightScale > 0.03f && heightScale < 5f)
                {
                    Vector3 heightPoint = viewOrigin + viewDirection * heightScale;
                    target.x = heightPoint.x;
                    target.z = heightPoint.z;
                }
                else foundShelfFace = false;
            }
            if (!foundShelfFace)
            {
                // Fall back to the back-wall plane if the shelf plane is not hit
                // within reach.
                if (Mathf.Abs(viewDirection.z) < 0.0001f) return false;
                // Intersects the view with the plane z = localShelfBackZ. x comes from that hit,
                // and z is then clamped just inside the back edge.
                float scale = (localShelfBackZ - viewOrigin.z) / viewDirection.z;
                if (scale <= 0.03f || scale > 5f) return false;
                target.x = (viewOrigin + viewDirection * scale).x;
                target.z = localShelfBackZ;
            }
            // Both clamps keep the point 0.012 inside each edge. For example, with center x 0 and
            // half width 0.15, an aim at x 0.4 becomes 0.138.
            float inset = 0.012f;
            target.x = Mathf.Clamp(target.x, localShelfCenter.x - localShelfHalfWidth + inset,
                localShelfCenter.x + localShelfHalfWidth - inset);
            target.y = localShelfCenter.y;
            target.z = Mathf.Clamp(target.z, Mathf.Min(localShelfBackZ, localShelfFrontZ) + inset,
                Mathf.Max(localShelfBackZ, localShelfFrontZ) - inset);
            localPoint = target;
            return true;
        }
        /// <summary>
        /// Rectangle test widened by tolerance on every side. When useCircularTableFootprint is
        /// set, a point that passes must also lie in the ellipse whose radii are the half extents
        /// plus tolerance.
        /// </summary>
        private bool IsInsideDrawerFootprint(Vector3 p, float tolerance)
        {
            bool inside = p.x >= localShelfCenter.x - localShelfHalfWidth - tolerance &&
                          p.x <= localShelfCenter.x + localShelfHalfWidth + tolerance &&
                          p.z >= Mathf.Min(localShelfFrontZ, localShelfBackZ) - tolerance &&
                          p.z <= Mathf.Max(localShelfFrontZ, localShelfBackZ) + tolerance;
            if (!inside || !useCircularTableFootprint) return inside;
            float radiusX = localShelfHalfWidth + tolerance;
            float radiusZ = (Mathf.Max(localShelfFrontZ, localShelfBackZ) -
                             Mathf.Min(localShelfFrontZ, localShelfBackZ)) * 0.5f + tolerance;
            // Example: half width 0.15, depth 0.3, tolerance 0.04. The radii are 0.19 and 0.19, so
            // a point at (0.15, 0.15) from the center gives 0.62 + 0.62 > 1 and is rejected.
            float dx = (p.x - localShelfCenter.x) / radiusX;
            float dz = (p.z - localShelfCenter.z) / radiusZ;
            return dx * dx + dz * dz <= 1f;
        }

        /// <summary>
        /// Converts a local shelf point to world space and raises it so the item's lowest visible
        /// point rests on the shelf. The offset comes from the cache, from a fresh measurement at
        /// the item's intended rotation, or from the item's verticalOffset clamped to [-0.04,
        /// 0.20].
        /// </summary>
        private Vector3 ShelfWorldPosition(Vector3 localPoint, GrabbableObject item = null)
        {
            Vector3 world = visualRoot.TransformPoint(localPoint);
            if (useDrawerSurfaceAiming || useItemRestingPose)
            {
                if (item != null)
                {
                    float pivotHeight;
                    if (!shelfContactHeights.TryGetValue(item, out pivotHeight))
                    {
                        Quaternion localRotation;
                        // When no rotation is stored yet, as during the first call in
                        // PlaceHeldItem, the height is measured at the rotation the item will be
                        // given.
                        if (!shelfLocalRotations.TryGetValue(item, out localRotation))
                            localRotation = useStraightShelfPlacement
                                ? StraightShelfRotation(item)
                                : RestingDrawerRotation(item);
                        Quaternion worldRotation = visualRoot.rotation * localRotation;
                        float heightMeasurement;
                        if (useMainBodyShelfContact
                            ? TryGetMainBodyContactHeight(item, worldRotation, out heightMeasurement)
                            : TryGetMeshContactHeight(item, worldRotation, out heightMeasurement))
                        {
                            // Add a tiny anti-clipping offset above the measured contact.
                            pivotHeight = heightMeasurement + 0.002f;
                            // Cache only grounded bounds. A held viewmodel can be
                            // momentarily zero-sized after pickup, and freezing that
                            // transient value makes the item float when released.
                            if (!item.isHeld && !item.isPocketed)
                                shelfContactHeights[item] = pivotHeight;
                        }
                        else
                        {
                            // Fallback keeps the game's collider height if a mesh
                            // is temporarily inactive/unavailable during save load.
                            pivotHeight = item.itemProperties == null ? 0f :
                                Mathf.Clamp(item.itemProperties.verticalOffset, -0.04f, 0.20f);
                        }
                    }
                    // The lift is added in world Y regardless of visualRoot's rotation, so it
                    // assumes the shelf is roughly level in world space.
                    world.y += pivotHeight;
                }
            }
            return world;
        }

        /// <summary>
        /// Returns how far the item's pivot sits above the lowest point of its renderer boxes once
        /// the item is turned to desiredWorldRotation. Each enabled, active mesh renderer's local
        /// bounds are rotated by the delta from the current rotation. The lowest bottom across them
        /// is taken and negated. Example: a lowest bottom 0.05 below the pivot gives 0.05.
        /// </summary>
        private static bool TryGetMeshContactHeight(GrabbableObject item,
            Quaternion desiredWorldRotation, out float pivotHeight)
        {
            pivotHeight = 0f;
            if (item == null) return false;
            Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true);
            Quaternion rotationDelta = desiredWorldRotation *
                Quaternion.Inverse(item.transform.rotation);
            float minimumCenterOffset = float.PositiveInfinity;
            bool found = false;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || !renderer.enabled ||
                    !renderer.gameObject.activeInHierarchy ||
                    renderer is ParticleSystemRenderer || renderer is TrailRenderer ||
                    renderer is LineRenderer) continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Bounds bounds = filter != null && filter.sharedMesh != null ?
                    filter.sharedMesh.bounds : renderer.localBounds;
                // Skips degenerate bounds. A zero-sized box would still take part in the minimum
                // at its centre.
                if (bounds.size.sqrMagnitude < 0.000000001f) continue;

                Transform t = renderer.transform;
                // Project the real mesh box at the desired rotation onto the ground
                // axis. Vanilla's verticalOffset is static, so thin items can hover.
                Vector3 center = rotationDelta *
                    (t.TransformPoint(bounds.center) - item.transform.position);
                Vector3 extentX = rotationDelta * t.TransformVector(Vector3.right * bounds.extents.x);
                Vector3 extentY = rotationDelta * t.TransformVector(Vector3.up * bounds.extents.y);
                Vector3 extentZ = rotationDelta * t.TransformVector(Vector3.forward * bounds.extents.z);
                // Half height of a rotated box along Y is the sum of the absolute Y parts of its
                // three rotated half-axes.
                float projectedHalfHeight = Mathf.Abs(extentX.y) + Mathf.Abs(extentY.y) +
                    Mathf.Abs(extentZ.y);
                float lowestCenterOffset = center.y - projectedHalfHeight;
                if (!float.IsNaN(lowestCenterOffset) && !float.IsInfinity(lowestCenterOffset))
                {
                    minimumCenterOffset = Mathf.Min(minimumCenterOffset, lowestCenterOffset);
                    found = true;
                }
            }
            if (!found) return false;
            pivotHeight = -minimumCenterOffset;
            return true;
        }

        /// <summary>
        /// Measures contact from actual vertices instead of boxes, so a few stray low parts do not
        /// lift the whole item. It falls back to the bounds method when no enabled mesh yields
        /// vertices.
        /// </summary>
        private static bool TryGetMainBodyContactHeight(
            GrabbableObject item, Quaternion desiredWorldRotation, out float pivotHeight)
        {
            pivotHeight = 0f;
            if (item == null) return false;
            List<float> contactYValues = new List<float>(512);
            Quaternion rotationDelta = desiredWorldRotation *
                Quaternion.Inverse(item.transform.rotation);
            Vector3 itemPosition = item.transform.position;
            foreach (MeshFilter filter in item.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null) continue;
                Renderer renderer = filter.GetComponent<Renderer>();
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                Vector3[] vertices = filter.sharedMesh.vertices;
                // Read the authored mesh, sub-sampled for speed on high-poly props.
                int step = Mathf.Max(1, vertices.Length / 8000);
                Transform meshTransform = filter.transform;
                for (int vertexIndex = 0; vertexIndex < vertices.Length; vertexIndex += step)
                {
                    Vector3 local = rotationDelta * (meshTransform.TransformPoint(vertices[vertexIndex]) - itemPosition);
                    if (!float.IsNaN(local.y) && !float.IsInfinity(local.y))
                        contactYValues.Add(local.y);
                }
            }
            if (contactYValues.Count == 0)
                return TryGetMeshContactHeight(item, desiredWorldRotation, out pivotHeight);
            contactYValues.Sort();
            // Uses the 8th percentile once there are at least 24 samples. With 100 samples the
            // index is floor(99 × 0.08) = 7. Smaller sets use the lowest value.
            int lowCandidateIndex = contactYValues.Count >= 24
                ? Mathf.FloorToInt((contactYValues.Count - 1) * 0.08f)
                : 0;
            float absoluteLowest = contactYValues[0];
            float mainBodyContact = contactYValues[lowCandidateIndex];

            // A few hanging strings/handles/stickers can be legitimately lower.
            // Use the 8th-percentile support surface, capped relative to the
            // absolute lowest point.
            mainBodyContact = Mathf.Min(mainBodyContact, absoluteLowest + 0.08f);
            pivotHeight = -mainBodyContact;
            return true;
        }

        /// <summary>
        /// Local rotation that gives the item its resting pitch and roll, with the yaw from
        /// CzState.CzVanillaFloorYaw, relative to visualRoot. Items without properties keep their
        /// current world rotation, expressed locally.
        /// </summary>
        private Quaternion RestingDrawerRotation(GrabbableObject item)
        {
            if (item == null || item.itemProperties == null)
                return item == null ? Quaternion.identity :
                    Quaternion.Inverse(visualRoot.rotation) * item.transform.rotation;
            Vector3 e = item.itemProperties.restingRotation;
            Quaternion world = Quaternion.Euler(e.x, global::CozyRoomRuntime.CzState.CzVanillaFloorYaw(item), e.z);
            return Quaternion.Inverse(visualRoot.rotation) * world;
        }


        /// <summary>
        /// Tries 13 local rotations, measuring each with TryMeasureShelfPose. It keeps the flattest
        /// one and breaks near-ties by overhang, falling back to the resting rotation if nothing
        /// measures.
        /// </summary>
        private Quaternion StraightShelfRotation(GrabbableObject item)
        {
            Quaternion fallback = RestingDrawerRotation(item);
            if (item == null || visualRoot == null) return fallback;
            // Try the resting pose and every 90-degree axial variant of it, plus
            // the plain axial poses.
            Quaternion[] candidates = new Quaternion[]
            {
                fallback,
                Quaternion.Euler(0f, 90f, 0f) * fallback,
                Quaternion.Euler(0f, -90f, 0f) * fallback,
                Quaternion.Euler(90f, 0f, 0f) * fallback,
                Quaternion.Euler(-90f, 0f, 0f) * fallback,
                Quaternion.Euler(0f, 0f, 90f) * fallback,
                Quaternion.Euler(0f, 0f, -90f) * fallback,
                Quaternion.identity,
                Quaternion.Euler(0f, 90f, 0f),
                Quaternion.Euler(90f, 0f, 0f),
                Quaternion.Euler(-90f, 0f, 0f),
                Quaternion.Euler(0f, 0f, 90f),
                Quaternion.Euler(0f, 0f, -90f)
            };
            float bestHeight = float.PositiveInfinity;
            float bestObliquity = float.PositiveInfinity;
            Quaternion best = fallback;
            // Shelf size in world units, used to compare against the measured pose sizes.
            float drawerDepth = Mathf.Abs(localShelfFrontZ - localShelfBackZ) *
                Mathf.Abs(visualRoot.lossyScale.z);
            float drawerWidth = localShelfHalfWidth * 2f *
                Mathf.Abs(visualRoot.lossyScale.x);
            for (int i = 0; i < candidates.Length; i++)
            {
                float height, width, depth;
                if (!TryMeasureShelfPose(item, visualRoot.rotation * candidates[i],
                        visualRoot.rotation, out height, out width, out depth)) continue;
                // Prefer the lowest pose; among poses of about the same height,
                // prefer the one that overhangs the shelf the least.
                float obliqueMargin = Mathf.Max(0f, depth - drawerDepth) +
                    Mathf.Max(0f, width - drawerWidth);
                // Example: depth 0.30 on a 0.25 shelf with no width overhang gives 0.05 × 4 + 0.30
                // × 0.025 = 0.2075.
                float obliqueness = obliqueMargin * 4f + depth * 0.025f;
                // Heights within 0.008 of each other count as equal, and then the lower
                // obliqueness wins. Otherwise a candidate must be more than 0.008 lower to replace
                // the best.
                if (height < bestHeight - 0.008f ||
                    (Mathf.Abs(height - bestHeight) <= 0.008f && obliqueness < bestObliquity - 0.0001f))
                {
                    bestHeight = height; bestObliquity = obliqueness; best = candidates[i];
                }
            }
            return best;
        }
        /// <summary>
        /// Union of rotated renderer boxes, expressed in the shelf's frame, reported as height,
        /// width and depth. The renderer filtering and bounds choice match TryGetMeshContactHeight.
        /// </summary>
        private static bool TryMeasureShelfPose(GrabbableObject item, Quaternion worldRotation,
            Quaternion shelfRotation, out float height, out float width, out float depth)
        {
            height = width = depth = 0f;
            if (item == null) return false;
            Quaternion rotationDelta = worldRotation *
                Quaternion.Inverse(item.transform.rotation);
            Quaternion inverseShelf = Quaternion.Inverse(shelfRotation);
            Vector3 itemPosition = item.transform.position;
            float minX = float.PositiveInfinity, minY = float.PositiveInfinity,
                  minZ = float.PositiveInfinity;
            float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity,
                  maxZ = float.NegativeInfinity;
            bool found = false;
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled ||
                    !renderer.gameObject.activeInHierarchy ||
                    renderer is ParticleSystemRenderer || renderer is TrailRenderer ||
                    renderer is LineRenderer) continue;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Bounds bounds = filter != null && filter.sharedMesh != null ?
                    filter.sharedMesh.bounds : renderer.localBounds;
                if (bounds.size.sqrMagnitude < 0.000000001f) continue;
                Transform t = renderer.transform;
                Vector3 center = inverseShelf * (rotationDelta *
                    (t.TransformPoint(bounds.center) - itemPosition));
                Vector3 extentX = inverseShelf * (rotationDelta * t.TransformVector(Vector3.right * bounds.extents.x));
                Vector3 extentY = inverseShelf * (rotationDelta * t.TransformVector(Vector3.up * bounds.extents.y));
                Vector3 extentZ = inverseShelf * (rotationDelta * t.TransformVector(Vector3.forward * bounds.extents.z));
                Vector3 extent = new Vector3(
                    Mathf.Abs(extentX.x) + Mathf.Abs(extentY.x) + Mathf.Abs(extentZ.x),
                    Mathf.Abs(extentX.y) + Mathf.Abs(extentY.y) + Mathf.Abs(extentZ.y),
                    Mathf.Abs(extentX.z) + Mathf.Abs(extentY.z) + Mathf.Abs(extentZ.z));
                minX = Mathf.Min(minX, center.x - extent.x); maxX = Mathf.Max(maxX, center.x + extent.x);
                minY = Mathf.Min(minY, center.y - extent.y); maxY = Mathf.Max(maxY, center.y + extent.y);
                minZ = Mathf.Min(minZ, center.z - extent.z); maxZ = Mathf.Max(maxZ, center.z + extent.z);
                found = true;
            }
            if (!found) return false;
            height = maxY - minY; width = maxX - minX; depth = maxZ - minZ;
            return !float.IsNaN(height) && !float.IsNaN(width) && !float.IsNaN(depth);
        }

        /// <summary>
        /// Display name for tips and logs, with a generic fallback when the item has no name.
        /// </summary>
        private static string NameOf(GrabbableObject item)
        {
            return item != null && item.itemProperties != null &&
                   !string.IsNullOrEmpty(item.itemProperties.itemName)
                ? item.itemProperties.itemName : "아이템";
        }

        /// <summary>
        /// Entry point for callers outside the trigger. It binds first, because the trigger may not
        /// have been wired yet.
        /// </summary>
        internal void DispatchGuestInteraction(PlayerControllerB player)
        {
            if (!initialized) Bind();
            OnInteract(player);
        }

        /// <summary>
        /// Validates the request and starts placement. Every failure either returns quietly or
        /// shows a HUD tip, and only the local player's own held item is accepted.
        /// </summary>
        internal void OnInteract(PlayerControllerB player)
        {
            // While the grab animation is still running, remember the request and
            // let it be handled once the grab completes.
            if (player && player.isGrabbingObjectAnimation)
            {
                // Stores this compartment, the player and a deadline 1.5 s ahead in CzState. No
                // placement happens in this call.
                CozyRoomRuntime.CzState.czGwStore = this;
                CozyRoomRuntime.CzState.czGwPlayer = player;
                CozyRoomRuntime.CzState.czGwUntil = Time.unscaledTime + 1.5f;
                return;
            }
            CozyMultiplayer.MarkGuestInteraction();
            if (busy || player == null ||
                (hingedDoor != null && !hingedDoor.isOpen) ||
                (requiredOpenDrawer != null && !requiredOpenDrawer.isOpen) ||
                HiddenBehindOpenCrisper()) return;

            // Placement is only driven for the local player in an active Netcode session.
            if (GameNetworkManager.Instance == null || player != GameNetworkManager.Instance.localPlayerController ||
                Unity.Netcode.NetworkManager.Singleton == null || !Unity.Netcode.NetworkManager.Singleton.IsListening)
            {
                CozyHudTip.Show("수납 안내", "멀티플레이 연결을 확인해주세요.", true, false, "LC_Tip1"); return;
            }

            GrabbableObject item = player.currentlyHeldObjectServer;
            if (item == null || !item.isHeld) return;
            PurgePickedUpItems();
            if (shelfItems.Count >= capacity)
            {
                CozyHudTip.Show("수납장 가득 참", title + " (" + capacity + "/" + capacity + ")", true, false, "LC_Tip1"); return;
            }
            Vector3 aimedLocal;
            if (!TryGetAimPoint(player, out aimedLocal))
            {
                CozyHudTip.Show("수납 불가", "수납장 안쪽 바닥을 조준한 뒤 E키를 눌러주세요.", true, false, "LC_Tip1"); return;
            }
            // Guards against starting a second placement for an item already tracked here.
            if (shelfItems.Contains(item)) return;
            StartCoroutine(PlaceHeldItem(player, item, aimedLocal));
        }

        /// <summary>
        /// Placement coroutine. busy stays true for its whole run, and each exit path clears it.
        /// </summary>
        private IEnumerator PlaceHeldItem(PlayerControllerB player, GrabbableObject item, Vector3 aimedLocal)
        {
            busy = true; RefreshTrigger();
            // Computed while the item is still held. ShelfWorldPosition measures the height but
            // does not cache it, because held items are excluded from caching.
            Vector3 world = ShelfWorldPosition(aimedLocal, item);
            // Delegate the placement itself to vanilla's discard/place sequence,
            // which handles the replicated pose and fall state.
            string itemName = NameOf(item);
            Transform placeParent = player.isInElevator
                ? player.playersManager.elevatorTransform : player.playersManager.propsContainer;
            if (placeParent == null)
            {
                busy = false;
                CozyHudTip.Show("수납 실패", "아이템 위치를 계산할 수 없습니다.", true, false, "LC_Tip1");
                yield break;
            }
            // Used only in the log line below, showing the target in the parent's space.
            Vector3 expectedLocal = placeParent.InverseTransformPoint(world);
            try
            {
                player.DiscardHeldObject(true, null, world, false);
                if (CozyRoomPlugin.Log != null)
                    CozyRoomPlugin.Log.LogInfo("[Cabinet2469] Vanilla place: " + itemName +
                        " targetWorld=" + world + " parent=" + placeParent.name +
                        " local=" + expectedLocal);
            }
            catch (Exception ex)
            {
                busy = false;
                if (CozyRoomPlugin.Log != null)
                    CozyRoomPlugin.Log.LogWarning("[Cabinet2469] Vanilla place exception: " + ex);
                CozyHudTip.Show("수납 실패", "게임 아이템 배치 처리에 실패했습니다.", true, false, "LC_Tip1");
                yield break;
            }
            // Wait until the item has left the player's hands, then one more
            // end of frame before checking the result.
            float waitUntil = Time.realtimeSinceStartup + 1.5f;
            while (Time.realtimeSinceStartup < waitUntil && item != null &&
                   (item.isHeld || item.isPocketed))
                yield return null;
            yield return new WaitForEndOfFrame();
            if (item == null || item.isHeld || item.isPocketed ||
                !item.gameObject.activeInHierarchy || visualRoot == null)
            {
                busy = false;
                CozyRoomPlugin.Log?.LogWarning("[Cabinet2469] Place not confirmed: " + itemName);
                CozyHudTip.Show("수납 실패", "아이템 배치가 완료되지 않았습니다.", true, false, "LC_Tip1");
                RefreshTrigger(); yield break;
            }
            PurgePickedUpItems();
            // Capacity is checked again, because RegisterRestoredItem can add items while this
            // coroutine is waiting.
            if (shelfItems.Count >= capacity)
            {
                busy = false;
                CozyHudTip.Show("수납 실패", "수납 공간이 부족합니다.", true, false, "LC_Tip1");
                RefreshTrigger(); yield break;
            }
            shelfItems.Add(item);
            shelfLocalPositions[item] = aimedLocal;
            // With the flags Bind sets, the resting rotation is chosen. The last option keeps
            // whatever world rotation the drop produced.
            shelfLocalRotations[item] = useStraightShelfPlacement
                ? StraightShelfRotation(item)
                : (useDrawerSurfaceAiming || useItemRestingPose)
                    ? RestingDrawerRotation(item)
                    : Quaternion.Inverse(visualRoot.rotation) * item.transform.rotation;
            // Drops any cached height so the item, now grounded, is measured again at its final
            // rotation.
            shelfContactHeights.Remove(item);
            KeepOnShelf(item, aimedLocal, true);
            CozyShelfStorageSync.NotifyPlaced(this, item, aimedLocal, shelfLocalRotations[item]);
            // Success needs the item within 0.3 of the recomputed target. On failure, tracking is
            // undone, but the sync notification above has already been sent.
            bool ok = item != null && item.gameObject.activeInHierarchy &&
                      Vector3.Distance(item.transform.position, ShelfWorldPosition(aimedLocal, item)) < 0.3f;
            if (ok)
                CozyHudTip.Show("수납 완료", itemName + " → " + title +
                    " (" + shelfItems.Count + "/" + capacity + ")", false);
            else
            {
                shelfItems.Remove(item); shelfLocalPositions.Remove(item); shelfLocalRotations.Remove(item); shelfContactHeights.Remove(item);
                CozyRoomPlugin.Log?.LogWarning("[Cabinet2469] Post-place item not at shelf: " + itemName);
                CozyHudTip.Show("수납 실패", "아이템 위치를 확인하지 못했습니다.", true, false, "LC_Tip1");
            }
            busy = false;
            RefreshTrigger();
        }

        /// <summary>
        /// Snaps an item to its shelf pose and freezes its physics. Without force, positions within
        /// 5 mm (a squared distance of 0.000025) are left alone to avoid constant rewrites.
        /// Rotation is always re-applied when one is stored.
        /// </summary>
        private void KeepOnShelf(GrabbableObject item, Vector3 aimedLocal, bool force)
        {
            if (item == null || item.isHeld || item.isPocketed || visualRoot == null) return;
            Vector3 world = ShelfWorldPosition(aimedLocal, item);
            Transform parent = item.transform.parent;
            // The position is written as a parent-local point when a parent exists. The same local
            // value is used for the fall-state fields below.
            Vector3 local = parent != null ? parent.InverseTransformPoint(world) : world;
            if (force || (item.transform.position - world).sqrMagnitude > 0.000025f)
            {
                if (parent != null) item.transform.localPosition = local;
                else item.transform.position = world;
            }
            // Preserve the captured/user placement orientation regardless of the
            // cabinet's axis-aligned yaw. This supports non-yaw-neutral standing
            // items and any composite wall-cabinet rotation.
            Quaternion orientation;
            if (shelfLocalRotations.TryGetValue(item, out orientation))
                item.transform.rotation = visualRoot.rotation * orientation;
            // Point the fall state at the shelf pose so the item stays there.
            item.startFallingPosition = local; item.targetFloorPosition = local; item.fallTime = 1.1f;
            item.grabbable = true;
            Rigidbody body = item.GetComponent<Rigidbody>();
            // Making the body kinematic with gravity off stops physics from moving the item off
            // the shelf. OnDestroy undoes this.
            if (body != null)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
                body.useGravity = false;
            }
        }

        /// <summary>
        /// Purges first, so picked-up items do not count as contents.
        /// </summary>
        public bool HasContents { get { PurgePickedUpItems(); return shelfItems.Count > 0; } }
        /// <summary>
        /// Returns a copy, so callers cannot change the tracked list.
        /// </summary>
        public List<GrabbableObject> GetTrackedItems()
        {
            PurgePickedUpItems();
            return new List<GrabbableObject>(shelfItems);
        }

        /// <summary>
        /// Returns false only when no position is stored. If a position exists but no rotation,
        /// rotation is left at default(Quaternion), whose components are all zero, not identity.
        /// </summary>
        public bool TryGetLocalPose(GrabbableObject item, out Vector3 point, out Quaternion rotation)
        {
            point = Vector3.zero; rotation = Quaternion.identity;
            if (item == null || !shelfLocalPositions.TryGetValue(item, out point)) return false;
            shelfLocalRotations.TryGetValue(item, out rotation);
            return true;
        }

        /// <summary>
        /// Builds one record per tracked item with a stored position. Items whose properties are
        /// not in StartOfRound's allItemsList are skipped, because the record stores that list's
        /// index.
        /// </summary>
        public List<CozyStoredItemRecord> ExportSavedItems()
        {
            PurgePickedUpItems();
            List<CozyStoredItemRecord> records = new List<CozyStoredItemRecord>();
            if (StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null) return records;
            List<Item> items = StartOfRound.Instance.allItemsList.itemsList;
            foreach (GrabbableObject item in shelfItems)
            {
                if (item == null || item.itemProperties == null || !shelfLocalPositions.ContainsKey(item)) continue;
                int index = items.IndexOf(item.itemProperties); if (index < 0) continue;
                // Saved pose is local to the cabinet root, so it follows the
                // cabinet or drawer when it is restored.
                Quaternion rotation;
                Quaternion orientation = shelfLocalRotations.TryGetValue(item, out rotation) ? rotation : Quaternion.identity;
                records.Add(new CozyStoredItemRecord
                {
                    side = side, itemIndex = index, scrapValue = item.scrapValue,
                    localPosition = shelfLocalPositions[item],
                    localRotation = orientation
                });
            }
            return records;
        }

        /// <summary>
        /// Re-adopts an item from a restore or sync. Existing items are accepted even at capacity,
        /// new ones only below it. The point is clamped onto the shelf, and the item is forced into
        /// place.
        /// </summary>
        public void RegisterRestoredItem(GrabbableObject item, Vector3 localPoint, Quaternion localRotation)
        {
            if (item == null || visualRoot == null) return;
            PurgePickedUpItems();
            if (!shelfItems.Contains(item) && shelfItems.Count >= capacity) return;
            if (!shelfItems.Contains(item)) shelfItems.Add(item);
            shelfLocalPositions[item] = ClampLocalPoint(localPoint);
            shelfLocalRotations[item] = useStraightShelfPlacement
                ? StraightShelfRotation(item)
                : localRotation;
            shelfContactHeights.Remove(item);
            KeepOnShelf(item, shelfLocalPositions[item], true);
        }

        /// <summary>
        /// Keeps a point 0.012 inside each edge of the shelf rectangle and sets y to the shelf
        /// height. Footprint ellipses are not applied here.
        /// </summary>
        public Vector3 ClampLocalPoint(Vector3 point)
        {
            point.x = Mathf.Clamp(point.x, localShelfCenter.x - localShelfHalfWidth + 0.012f,
                localShelfCenter.x + localShelfHalfWidth - 0.012f);
            point.y = localShelfCenter.y;
            point.z = Mathf.Clamp(point.z, Mathf.Min(localShelfBackZ, localShelfFrontZ) + 0.012f,
                Mathf.Max(localShelfBackZ, localShelfFrontZ) - 0.012f);
            return point;
        }

        /// <summary>
        /// Gives each tracked item that is not held back its gravity and non-kinematic physics,
        /// then clears all four collections.
        /// </summary>
        private void OnDestroy()
        {
            foreach (GrabbableObject item in shelfItems)
            {
                if (item == null || item.isHeld) continue;
                Rigidbody body = item.GetComponent<Rigidbody>();
                if (body != null) { body.isKinematic = false; body.useGravity = true; }
            }
            shelfItems.Clear(); shelfLocalPositions.Clear(); shelfLocalRotations.Clear(); shelfContactHeights.Clear();
        }
    }
}
