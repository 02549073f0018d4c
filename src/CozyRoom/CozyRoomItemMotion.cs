/*
 * Keeps loose items inside the active apartment room attached to it on the host, so they move with
 * the room and are put back if they leave its bounds. A prefix on the player's discard call
 * records, in room-local space, where a dropped item should land. The postfix on
 * StartOfRound.LateUpdate then grounds that item on a room surface and turns it into an anchor.
 * Anchors hold each item's pose relative to the room: they are refreshed while the room is still
 * and replayed while it moves. A periodic scan anchors other items already resting inside. All
 * state is static and is cleared when hosting stops, the round is gone or the slot name changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace CozyRoom
{
    [HarmonyPatch(typeof(StartOfRound), "LateUpdate")]
    internal static class CozyRoomItemMotion
    {
        /// <summary>
        /// Room-local pose of an anchored item, plus the earliest unscaled time at which the host
        /// may next pull it back into the room.
        /// </summary>
        sealed class RoomAnchor { internal Vector3 lastRoomLocal; internal Quaternion lastRotation; internal float nextRecoveryTime; }
        /// <summary>
        /// A drop seen before the vanilla discard ran: the room it happened in, the intended pose
        /// in that room's local space, and the unscaled time after which the entry is discarded.
        /// </summary>
        sealed class PendingVanillaDrop
        {
            internal Transform room;
            internal Vector3 localPosition;
            internal Quaternion localRotation;
            internal float expires;
        }
        /// <summary>
        /// Items currently anchored; an entry leaves when its item is destroyed, deactivated, held
        /// or pocketed.
        /// </summary>
        static readonly Dictionary<GrabbableObject, RoomAnchor> tracked =
            new Dictionary<GrabbableObject, RoomAnchor>();
        /// <summary>
        /// Drops awaiting grounding; an entry stays while its item is still held or pocketed, and
        /// is removed once it expires or has been processed.
        /// </summary>
        static readonly Dictionary<GrabbableObject, PendingVanillaDrop> pendingDrops =
            new Dictionary<GrabbableObject, PendingVanillaDrop>();
        /// <summary>
        /// Unscaled times that gate the discovery scan (1 s, or 0.05 s with a drop pending) and the
        /// 0.1 s anchor pass.
        /// </summary>
        static float nextScan, nextAnchorTick;
        /// <summary>
        /// Frame of the last full tick, so the body runs at most once per rendered frame.
        /// </summary>
        static int lastFrame = -1;
        /// <summary>
        /// Slot the current anchors belong to; a different slot name wipes both dictionaries.
        /// </summary>
        static string currentSlot;
        static bool reported;
        /// <summary>
        /// Counts recovery warnings so only the first 20 are logged.
        /// </summary>
        static int recoveryLogs;

        /// <summary>
        /// Runs before the discard, so currentlyHeldObjectServer still names the item. Only the
        /// host records, and only when both the player and the release point are inside the room.
        /// The release point is 0.42 ahead of and 0.12 above the player's origin: a player at (0,
        /// 0, 0) facing +z gives (0, 0.12, 0.42). The pose is kept in room-local space so it stays
        /// valid if the room moves before the tick handles it. A repeated drop of the same item
        /// replaces the earlier entry.
        /// </summary>
        internal static void ObserveHostDrop(PlayerControllerB player)
        {
            GameObject room = CozyRoomPlugin.ActiveRoomInstance;
            if (!Host || player == null || room == null ||
                !Inside(room, player.transform.position)) return;
            GrabbableObject item = player.currentlyHeldObjectServer;
            if (item == null || item.itemProperties == null) return;
            Transform t = room.transform;
            Vector3 release = player.transform.position + player.transform.forward *
                              0.42f + Vector3.up * 0.12f;
            if (!Inside(room, release)) return;
            pendingDrops[item] = new PendingVanillaDrop
            {
                room = t,
                localPosition = t.InverseTransformPoint(release),
                localRotation = Quaternion.Inverse(t.rotation) *
                                item.transform.rotation,
                expires = Time.unscaledTime + 2f
            };
        }

        /// <summary>
        /// True only on a listening server, which includes the host; the drop recorder and the tick
        /// both require it before touching item poses.
        /// </summary>
        static bool Host
        {
            get
            {
                return NetworkManager.Singleton != null &&
                       NetworkManager.Singleton.IsListening &&
                       NetworkManager.Singleton.IsServer;
            }
        }
        /// <summary>
        /// Tests the point in the room's local space against a box centred on the room origin, 76
        /// wide in x and z, spanning y from -4 to 13. Local (30, 2, -37) is inside and (39, 0, 0)
        /// is not. InverseTransformPoint undoes the room's scale, so the limits are in unscaled
        /// room units.
        /// </summary>
        static bool Inside(GameObject room, Vector3 point)
        {
            const float rawHalf = 38f, rawMinY = -4f, rawMaxY = 13f;
            Vector3 local = room.transform.InverseTransformPoint(point);
            return Mathf.Abs(local.x) <= rawHalf && Mathf.Abs(local.z) <= rawHalf &&
                   local.y >= rawMinY && local.y <= rawMaxY;
        }
        /// <summary>
        /// Marks the item as outside the ship and elevator and sets both its fall start and fall
        /// target to the given point. That point is expressed in the parent's space when the item
        /// has a parent, and in world space otherwise. Any Rigidbody velocity is zeroed so physics
        /// does not carry the item away from the new pose.
        /// </summary>
        static void Normalize(GrabbableObject item, Transform room, Vector3 worldPosition)
        {
            item.isInElevator = false;
            item.isInShipRoom = false;
            item.startFallingPosition = item.transform.parent != null
                ? item.transform.parent.InverseTransformPoint(worldPosition)
                : worldPosition;
            item.targetFloorPosition = item.startFallingPosition;
            item.fallTime = 1.1f;
            Rigidbody rb = item.GetComponent<Rigidbody>();
            if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }

        /// <summary>
        /// Finds the highest acceptable surface below a release point. The ray starts 0.45 above
        /// the point, runs 12 down through every layer and ignores triggers. A hit counts only if
        /// it faces mostly upward (normal y at least 0.65) and lies inside the room. It must not be
        /// on layer 26, be named PlacementCollider, or belong to the item, a player or another
        /// grabbable. Returns false, with grounded left at the release point, when no hit
        /// qualifies.
        /// </summary>
        static bool TryResolveDropSupport(GrabbableObject item, GameObject room,
            Vector3 release, out Vector3 grounded, out string support)
        {
            grounded = release; support = null;
            if (item == null || room == null || !Inside(room, release)) return false;
            // Always measure the support below the release point; never take a
            // ceiling, item, or player hit as the floor.
            RaycastHit[] hits = Physics.RaycastAll(release + Vector3.up * 0.45f,
                Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore);
            float floorY = float.NegativeInfinity;
            foreach (RaycastHit h in hits)
            {
                Collider c = h.collider;
                if (c == null || h.normal.y < 0.65f || c.gameObject.layer == 26 ||
                    c.name.IndexOf("PlacementCollider", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    !Inside(room, h.point) ||
                    h.point.y > release.y + 0.45f || c.transform.IsChildOf(item.transform) ||
                    c.GetComponentInParent<PlayerControllerB>() != null ||
                    c.GetComponentInParent<GrabbableObject>() != null)
                    continue;
                // Only colliders in the room hierarchy or on placed ship furniture can support the
                // item; any other collider in the scene is skipped.
                if (!c.transform.IsChildOf(room.transform) &&
                    c.GetComponentInParent<PlaceableShipObject>() == null)
                    continue;
                // The highest qualifying hit wins, so a surface above the floor, such as
                // furniture, is chosen over the floor beneath it.
                if (h.point.y > floorY) { floorY = h.point.y; support = c.name; }
            }
            if (float.IsNegativeInfinity(floorY)) return false;
            float bottom = float.PositiveInfinity;
            Collider[] colliders = item.GetComponentsInChildren<Collider>();
            foreach (Collider c in colliders)
                if (c != null && c.enabled && !c.isTrigger)
                    bottom = Mathf.Min(bottom, c.bounds.min.y);
            float halfLift = float.IsPositiveInfinity(bottom)
                ? 0.025f
                : Mathf.Clamp(release.y - bottom, 0.008f, 1.25f);
            // The item rests at the floor height plus its item-defined vertical offset plus 0.04,
            // keeping the release x and z. A floor at y 1.0 with an offset of 0.1 gives y 1.14.
            grounded = new Vector3(release.x, floorY + item.itemProperties.verticalOffset + 0.04f, release.z);
            return true;
        }

        /// <summary>
        /// Runs after every StartOfRound.LateUpdate. The two CzState calls run on every invocation;
        /// everything after them runs at most once per frame and only on the host.
        /// </summary>
        [HarmonyPostfix]
        static void GameTick()
        {
            CozyRoomRuntime.CzState.CzGrabWaitTick();
            CozyRoomRuntime.CzState.CzFallCheck();
            if (lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount;
            // Clients keep no anchors, so any state left from hosting is dropped as soon as this
            // peer stops being the server.
            if (!Host) { if (tracked.Count > 0) tracked.Clear(); if (pendingDrops.Count > 0) pendingDrops.Clear(); return; }
            if (!reported) { reported = true; CozyRoomPlugin.Log?.LogInfo("[RoomItems139] Loaded native gameplay lifecycle and vanilla money/weather session consumer owned by Harmony native factories."); }
            CozyVanillaItemBridge.Tick();
            PlayerControllerB local = GameNetworkManager.Instance != null ?
                GameNetworkManager.Instance.localPlayerController : null;
            // While the local player climbs a ladder the pass is skipped, unless a drop is
            // waiting.
            if (local != null && local.isClimbingLadder && pendingDrops.Count == 0)
                return;
            // While the apartment moves, skip the throttle so anchored items
            // follow it every frame.
            if (!CozyRoomRuntime.CzState.CzRoomMoving() && Time.unscaledTime < nextAnchorTick && pendingDrops.Count == 0) return;
            // A pending drop also bypasses the 0.1 s wait, so a drop is grounded on the first
            // frame the item has left the hand.
            nextAnchorTick = Time.unscaledTime + .1f;
            StartOfRound round = StartOfRound.Instance;
            GameObject room = CozyRoomPlugin.ActiveRoomInstance;
            Transform elevator = round != null ? round.elevatorTransform : null;
            // A missing round clears everything; a missing room or elevator only pauses the pass
            // and keeps the anchors.
            if (round == null || room == null || elevator == null) { if (round == null) { tracked.Clear(); pendingDrops.Clear(); currentSlot = null; } return; }
            string slot = CozyComputerManager.VanillaSlotName;
            // Without a slot name there is no apartment to attribute anchors to, so nothing runs.
            if (string.IsNullOrEmpty(slot)) return;
            if (slot != currentSlot)
            {
                // A changed slot is another apartment.  Never restore its anchors.
                tracked.Clear(); pendingDrops.Clear();
                currentSlot = slot;
            }

            // Iterates over a copy so entries can be removed inside the loop. Drops are handled
            // before the anchor pass, and the anchors they create make the later scan skip these
            // items.
            foreach (KeyValuePair<GrabbableObject, PendingVanillaDrop> pending in pendingDrops.ToArray())
            {
                GrabbableObject dropped = pending.Key;
                PendingVanillaDrop target = pending.Value;
                if (dropped == null || target == null || target.room != room.transform ||
                    Time.unscaledTime > target.expires) { pendingDrops.Remove(dropped); continue; }
                // Still in hand: keep waiting until the 2 s expiry.
                if (dropped.isHeld || dropped.isPocketed) continue;
                try
                {
                    Vector3 releasePosition = dropped.transform.position;
                    Quaternion releaseRotation = dropped.transform.rotation;
                    // If the vanilla drop left the item outside the room, it is moved to the pose
                    // recorded before the discard, rebuilt from the room's current transform.
                    if (!Inside(room, releasePosition))
                    {
                        releasePosition = room.transform.TransformPoint(target.localPosition);
                        releaseRotation = room.transform.rotation * target.localRotation;
                        dropped.transform.SetPositionAndRotation(releasePosition, releaseRotation);
                    }
                    Vector3 grounded; string support;
                    if (TryResolveDropSupport(dropped, room, releasePosition, out grounded, out support))
                    {
                        dropped.transform.position = grounded;
                        CozyRoomPlugin.Log?.LogInfo("[RoomDrop120] " + dropped.name +
                            " releaseY=" + releasePosition.y.ToString("F3") +
                            " support=" + support + " finalY=" + grounded.y.ToString("F3"));
                        releasePosition = grounded;
                    }
                    else
                        CozyRoomPlugin.Log?.LogWarning("[RoomDrop120] No physical support under " +
                            dropped.name + " at " + releasePosition + "; preserving vanilla drop position.");
                    Normalize(dropped, room.transform, releasePosition);
                    // The anchor uses the grounded position but keeps the rotation the item had at
                    // release.
                    tracked[dropped] = new RoomAnchor
                    {
                        lastRoomLocal = room.transform.InverseTransformPoint(releasePosition),
                        lastRotation = Quaternion.Inverse(room.transform.rotation) * releaseRotation
                    };
                }
                catch (Exception e) { CozyRoomPlugin.Log?.LogWarning("[RoomItems117] Drop stabilization: " + e.Message); }
                // Removed even when stabilization threw, so a failing drop is attempted only once.
                pendingDrops.Remove(dropped);
            }

            foreach (KeyValuePair<GrabbableObject, RoomAnchor> item in tracked.ToArray())
            {
                GrabbableObject grabbable = item.Key;
                // Items that were picked up, pocketed, disabled or destroyed stop being anchored.
                // The scan may anchor them again once they rest inside the room.
                if (grabbable == null || !grabbable.gameObject.activeInHierarchy ||
                    grabbable.isHeld || grabbable.isPocketed) { tracked.Remove(grabbable); continue; }
                RoomAnchor anchor = item.Value;
                Vector3 expected = room.transform.TransformPoint(anchor.lastRoomLocal);
                Vector3 actual = grabbable.transform.position;
                float drift = Vector3.Distance(actual, expected);
                if (CozyRoomRuntime.CzState.CzRoomMoving())
                {
                    // The cabin itself travels.  Carry the item along and never
                    // treat locomotion as item recovery or physics drift.
                    grabbable.transform.SetPositionAndRotation(expected, room.transform.rotation * anchor.lastRotation);
                    Normalize(grabbable, room.transform, expected);
                    continue;
                }
                // An item outside the room bounds is pulled back to its last room-local pose.
                if (!Inside(room, actual) || drift > 1000000000f)
                {
                    // Do not turn drift into repeated network rewrites.  Other
                    // peers may change an item again before their snapshots
                    // arrive, so the host considers recovery once per second.
                    if (Time.unscaledTime < anchor.nextRecoveryTime) continue;
                    anchor.nextRecoveryTime = Time.unscaledTime + 1f;
                    try
                    { grabbable.transform.SetPositionAndRotation(expected, room.transform.rotation * anchor.lastRotation);
                      Normalize(grabbable, room.transform, expected);
                      if (recoveryLogs++ < 20) CozyRoomPlugin.Log?
                          .LogWarning("[RoomItems108] Recovered moved item: " + grabbable.name);
                    }
                    catch (Exception e) { CozyRoomPlugin.Log?.LogWarning("[RoomItems108] Reposition: " + e.Message); }
                }
                else
                {
                    // Inside and at rest, the current pose becomes the new anchor. Items nudged or
                    // rearranged within the room keep their new place, and only the last in-room
                    // pose is ever restored.
                    anchor.lastRoomLocal = room.transform.InverseTransformPoint(grabbable.transform.position);
                    anchor.lastRotation = Quaternion.Inverse(room.transform.rotation) * grabbable.transform.rotation;
                }
            }
            if (Time.unscaledTime < nextScan) return;
            // While a drop is still waiting for its item to leave the hand, the scan repeats every
            // 0.05 s instead of every second.
            nextScan = Time.unscaledTime + (pendingDrops.Count > 0 ? .05f : 1f);
            int added = 0;
            // FindObjectsOfType returns only active objects. Each resting, unanchored item inside
            // the room is normalized where it is and anchored at its current pose.
            foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (item == null || item.itemProperties == null ||
                    !item.gameObject.activeInHierarchy || item.isHeld || item.isPocketed ||
                    tracked.ContainsKey(item) || !Inside(room, item.transform.position)) continue;
                try
                {
                    Vector3 p = item.transform.position;
                    Normalize(item, room.transform, p);
                    tracked.Add(item, new RoomAnchor
                    {
                        lastRoomLocal = room.transform.InverseTransformPoint(p),
                        lastRotation = Quaternion.Inverse(room.transform.rotation) * item.transform.rotation
                    });
                    added++;
                }
                catch (Exception e) { CozyRoomPlugin.Log?.LogWarning("[RoomItems108] Track: " + e.Message); }
            }
            if (added > 0) CozyRoomPlugin.Log?.LogInfo("[RoomItems108] Anchored " + added +
                " pocket item(s) under moving apartment root.");
        }
    }

    [HarmonyPatch]
    internal static class CozyRoomVanillaDrop
    {
        /// <summary>
        /// Resolves the four-parameter DiscardHeldObject overload by its exact signature.
        /// </summary>
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.DiscardHeldObject),
                new[] { typeof(bool), typeof(Unity.Netcode.NetworkObject), typeof(Vector3), typeof(bool) });
        }
        /// <summary>
        /// A false result makes Harmony skip this patch when that overload cannot be found.
        /// </summary>
        [HarmonyPrepare] static bool Prepare() => TargetMethod() != null;
        /// <summary>
        /// A prefix, so the player still holds the item when the drop is observed.
        /// </summary>
        [HarmonyPrefix]
        static void BeforeVanillaDrop(PlayerControllerB __instance)
        {
            CozyRoomItemMotion.ObserveHostDrop(__instance);
        }
    }
}
