/*
 * Adds two trigger boxes that outline the room's ground and upper floors to a static collider
 * list. That list is found by reflection in another loaded assembly, and the boxes are removed
 * again when the tracking component is destroyed. Register keeps one active tracker, and
 * TryRegister parents the room under the ship's elevator before adding the boxes. Cleanup takes
 * the entries back out after a failure or on destruction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CozyRoom
{
    /// <summary>
    /// Cozy Room's native build volume.  It borrows the runtime bounds list
    /// supplied by Pocket Room Library's MelShipBoundsCheck.  Missing Library
    /// support therefore skips registration.
    /// </summary>
    public sealed class CozyNativeBuildBounds : MonoBehaviour
    {
        static CozyNativeBuildBounds active;
        readonly List<Collider> registered = new List<Collider>();
        System.Collections.IList libraryList;

        /// <summary>
        /// A count of 2 means both AddBounds calls finished.
        /// </summary>
        public static bool IsReady => active != null && active.libraryList != null && active.registered.Count == 2;

        /// <summary>
        /// Set from the master switch at startup. While false, Register registers no build volume.
        /// </summary>
        public static bool RestoreEnabled = true;

        public static bool Register(GameObject room)
        {
            if (room == null || !RestoreEnabled) return false;
            // Registering the same room again after success does nothing and reports true.
            if (active != null && active.gameObject == room && IsReady) return true;
            // Destroying the old component runs its OnDestroy, which takes its boxes out of the
            // library list.
            if (active != null && active.gameObject != room) UnityEngine.Object.Destroy(active);
            var tracker = room.GetComponent<CozyNativeBuildBounds>();
            if (tracker == null) tracker = room.AddComponent<CozyNativeBuildBounds>();
            active = tracker;
            return tracker.TryRegister();
        }

        bool TryRegister()
        {
            Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            if (ship == null) return false;
            // worldPositionStays is true, so the room keeps its world placement while it starts to
            // move with the ship.
            if (transform.parent != ship) transform.SetParent(ship, true);

            Type checker = null;
            // The first loaded assembly that defines either type name is used.
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                checker = assembly.GetType("MelShipBoundsCheck", false)
                          ?? assembly.GetType("MelaniePocketRoom.MelShipBoundsCheck", false);
                if (checker != null) break;
            }
            if (checker == null)
            {
                CozyRoomPlugin.Log?.LogWarning("[NativeBuild] Pocket Room Library missing. Vanilla B furniture transport disabled for safety.");
                return false;
            }
            var listField = checker.GetField("roomBounds", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            libraryList = listField != null ? listField.GetValue(null) as System.Collections.IList : null;
            if (libraryList == null)
            {
                CozyRoomPlugin.Log?.LogWarning("[NativeBuild] Pocket Room Library roomBounds API unavailable.");
                return false;
            }

            try
            {
                // Sizes are full extents around the centre in the room's local space. Example: the
                // ground box spans x -10.4 to 14.4, y -0.25 to 5.25 and z -6.4 to 26.4; the upper
                // box spans y 4.45 to 7.55, so the two overlap.
                AddBounds("GroundFloor_BuildBounds", new Vector3(2.0f, 2.5f, 10.0f), new Vector3(24.8f, 5.5f, 32.8f));
                AddBounds("UpperFloor_BuildBounds", new Vector3(2.0f, 6.0f, 10.0f), new Vector3(24.8f, 3.1f, 32.8f));
                CozyRoomPlugin.Log?.LogInfo("[NativeBuild] Cozy safe build bounds registered for Pocket Room Library.");
                return true;
            }
            catch (Exception e)
            {
                // Removes whatever was added before the exception, so a half-built pair is never
                // left in the library list.
                Cleanup();
                CozyRoomPlugin.Log?.LogError("[NativeBuild] Failed to register safe room bounds: " + e);
                return false;
            }
        }

        void AddBounds(string id, Vector3 center, Vector3 size)
        {
            var go = new GameObject(id);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            var bounds = go.AddComponent<BoxCollider>();
            bounds.isTrigger = true;
            bounds.center = center;
            bounds.size = size;
            // Each box is added to both lists; registered is what Cleanup uses to remove exactly
            // these entries.
            libraryList.Add(bounds);
            registered.Add(bounds);
        }

        void Cleanup()
        {
            if (libraryList != null)
            {
                // Only this tracker's boxes are removed; the child GameObjects holding them are
                // not destroyed here.
                foreach (Collider c in registered) libraryList.Remove(c);
            }
            registered.Clear();
            libraryList = null;
        }

        void OnDestroy()
        {
            Cleanup();
            if (active == this) active = null;
        }
    }
}
