/*
 * Makes Cozy furniture prefabs sittable by cloning a cached donor sofa that already carries
 * InteractTrigger components, hiding its visuals, and reshaping its triggers around the Cozy
 * model. PreparePrefab is the entry point: it canonicalises the id, decides whether the item is a
 * seat, gets a donor through FindCachedOriginal, and builds the rig as a child of the prefab. It
 * then adds NativeMiSideSeatExitOnW, plus NativeToiletSeatSfx for the toilet. WPressedThisFrame
 * reads the W key from the Input System by reflection and caches the looked-up properties in
 * static fields. Install only stores the logger the other methods use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace CozyNativeFurnitureBridge
{
    internal static class NativeMiSideSeats
    {
        /// <summary>
        /// Install sets this field. Every use is null-conditional, so calls made before Install run
        /// without logging.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// These reflection handles are filled on the first lookup that finds them and reused on
        /// later calls.
        /// </summary>
        private static PropertyInfo keyboardCurrent;
        private static PropertyInfo wKey;
        private static PropertyInfo wasPressed;
        /// <summary>
        /// Ensures only the first exception from the W-key lookup is logged.
        /// </summary>
        private static bool donorLookupWarned;
        /// <summary>
        /// This is the rig's starting local Z, and the ready log reports it. The toilet and
        /// multi-seat layouts later overwrite the rig position entirely.
        /// </summary>
        private const float BackrestSeatDepthOffset = 0.34f;

        internal static void Install(ManualLogSource log)
        {
            Log = log;
            Log.LogWarning("[MiSideSeats0321] Reuse original CozyRoom cached MiSide prefab BEFORE NGO registration; preserve seat InteractTrigger/NetworkBehaviour. No duplicate AssetBundle loads.");
        }

        /// <summary>
        /// Returns false when the Keyboard type, the current keyboard or its W key is unavailable,
        /// and on any exception. The assembly scan repeats on every call until a Keyboard type is
        /// found. The wasPressedThisFrame property is taken from the runtime type of the first key
        /// object seen.
        /// </summary>
        internal static bool WPressedThisFrame()
        {
            try
            {
                if (keyboardCurrent == null)
                {
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type keyboard = assembly.GetType("UnityEngine.InputSystem.Keyboard", false);
                        if (keyboard == null) continue;
                        keyboardCurrent = keyboard.GetProperty("current", BindingFlags.Static | BindingFlags.Public);
                        wKey = keyboard.GetProperty("wKey", BindingFlags.Instance | BindingFlags.Public);
                        break;
                    }
                }
                if (keyboardCurrent != null && wKey != null)
                {
                    object keyboard = keyboardCurrent.GetValue(null, null);
                    object key = keyboard == null ? null : wKey.GetValue(keyboard, null);
                    if (key != null)
                    {
                        if (wasPressed == null) wasPressed = key.GetType().GetProperty("wasPressedThisFrame");
                        if (wasPressed != null) return (bool)wasPressed.GetValue(key, null);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!donorLookupWarned)
                {
                    donorLookupWarned = true;
                    Log?.LogWarning("[MiSideSeats0321] InputSystem W key lookup: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// The loader type is searched for on every call. FindPrefab is then tried with the aliases
        /// in their fixed order, and the first prefab with at least one InteractTrigger is
        /// returned, counting inactive children. For example, if the first alias has no trigger and
        /// the second has two, the second prefab is the donor. Returns null, with a log entry, when
        /// anything is missing or throws.
        /// </summary>
        private static GameObject FindCachedOriginal()
        {
            try
            {
                Type loader = null;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    loader = assembly.GetType("CozyRoom.MisideAssetLoader", false);
                    if (loader != null) break;
                }
                if (loader == null) { Log?.LogWarning("[MiSideSeats0321] CozyRoom.MisideAssetLoader not loaded yet"); return null; }
                MethodInfo findPrefab = loader.GetMethod("FindPrefab",
                    BindingFlags.Static | BindingFlags.Public);
                if (findPrefab == null) { Log?.LogWarning("[MiSideSeats0321] Original loader FindPrefab API not found"); return null; }
                string[] aliases = { "cornersofa", "couch", "couchsingle", "sofa" };
                for (int i = 0; i < aliases.Length; i++)
                {
                    GameObject candidate = findPrefab.Invoke(null, new object[] { aliases[i] }) as GameObject;
                    if (candidate == null) continue;
                    int interacts = candidate.GetComponentsInChildren<InteractTrigger>(true).Length;
                    if (interacts > 0) return candidate;
                }
            }
            catch (Exception ex)
            {
                Log?.LogError("[MiSideSeats0321] Cached donor lookup: " + ex);
            }
            return null;
        }

        /// <summary>
        /// Returns true only when a seat rig was attached. It returns false for a null prefab, an
        /// id that is empty after canonicalising, a non-seat id, a missing donor, a clone without
        /// triggers, or an exception. The raw id is stored in czSeatId before canonicalising, and
        /// the later CzSeatDim calls pass that stored value, while every id comparison here uses
        /// the canonical id.
        /// </summary>
        internal static bool PreparePrefab(GameObject prefab, string id)
        {
            CozyRoomRuntime.CzState.czSeatId = id; id = CozyRoomRuntime.CzState.CzSeatCanon(id);
            if (prefab == null || string.IsNullOrEmpty(id)) return false;
            bool toiletSeat = id == "cozy_toilet";
            // multiSeatCount is 1 for the chair and bean bag, 2 for the three wide sofas, and 0
            // otherwise. The toilet and any id containing sofa, couch or chair (case-insensitive)
            // are still seats, but they keep the donor's own trigger layout. For example,
            // cozy_pink_sofa is a seat with count 0.
            bool multiSeat = id == "cozy_sofa_3230" || id == "cozy_sofa_couch" ||
                             id == "cozy_basic_sofa_new" || id == "cozy_sofa_chair" ||
                             id == "cozy_bean_bag";
            bool singleWideSeat = id == "cozy_sofa_chair" || id == "cozy_bean_bag";
            int multiSeatCount = singleWideSeat ? 1 : multiSeat ? 2 : 0;
            bool seatFurniture = toiletSeat || id.IndexOf("sofa", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 id.IndexOf("couch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 id.IndexOf("chair", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 multiSeat;
            if (!seatFurniture) return false;
            GameObject donor = FindCachedOriginal();
            if (donor == null)
            {
                Log?.LogWarning("[MiSideSeats0321] NO original sofa prefab with InteractTrigger in CozyRoom cache. Seat not invented; cannot show E. Please send these logs.");
                return false;
            }
            GameObject original = null;
            try
            {
                // Instantiating with worldPositionStays false parents the clone under the prefab
                // in local space. The next lines then reset its position, rotation and scale.
                original = UnityEngine.Object.Instantiate(donor, prefab.transform, false);
                original.name = "CozyMiSide_Original243_SeatRig";
                original.transform.localPosition = new Vector3(0f, 0f, BackrestSeatDepthOffset);
                original.transform.localRotation = Quaternion.identity;
                original.transform.localScale = Vector3.one;

                // Keep the original's transforms/triggers/animation bindings, but hide its
                // model so only the selected Cozy furniture is visible in rooms and the catalog.
                foreach (Renderer renderer in original.GetComponentsInChildren<Renderer>(true))
                    if (renderer != null) renderer.enabled = false;
                // Rigidbodies become kinematic and stop detecting collisions, so the hidden rig
                // neither falls nor pushes anything.
                foreach (Rigidbody body in original.GetComponentsInChildren<Rigidbody>(true))
                    if (body != null) { body.isKinematic = true; body.detectCollisions = false; }
                // Every script is removed except InteractTrigger and scripts whose type name
                // contains seat, sit or chairinteract. DestroyImmediate makes the removal take
                // effect before the trigger query below.
                foreach (MonoBehaviour behaviour in original.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null || behaviour is InteractTrigger) continue;
                    string lower = behaviour.GetType().Name.ToLowerInvariant();
                    if (!lower.Contains("seat") && !lower.Contains("sit") && !lower.Contains("chairinteract"))
                        UnityEngine.Object.DestroyImmediate(behaviour);
                }
                // NetworkObject can only exist on roots under a NetworkManager and can throw
                // "should be associated with only one NetworkManager" during RegisterAll,
                // so these per-catalog-instance components are simply removed.
                foreach (NetworkObject network in original.GetComponentsInChildren<NetworkObject>(true))
                    if (network != null) UnityEngine.Object.DestroyImmediate(network);

                // Triggers are queried again after the removals. Their returned order decides
                // which trigger is seat 0 and which is seat 1 below.
                InteractTrigger[] triggers = original.GetComponentsInChildren<InteractTrigger>(true);
                if (triggers.Length == 0)
                {
                    Log?.LogWarning("[MiSideSeats0321] Cached prefab lost its InteractTrigger during clone. Aborting original seat rig.");
                    UnityEngine.Object.DestroyImmediate(original);
                    return false;
                }
                // The rig is turned 180 degrees about Y and shifted so the first trigger lands on
                // targetSeat. Because scale is still one, the trigger's parent-space position is
                // position plus rotation times originalSeat. Setting position to targetSeat minus
                // rotation times originalSeat therefore places the trigger on targetSeat.
                if (toiletSeat)
                {
                    Vector3 originalSeat = original.transform.InverseTransformPoint(triggers[0].transform.position);
                    Vector3 targetSeat = new Vector3(0f,
                        CozyRoomRuntime.CzState.CzSeatDimR(0.88f, 11), CozyRoomRuntime.CzState.CzSeatDimR(0.27f, 12));
                    original.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    original.transform.localPosition = targetSeat - original.transform.localRotation * originalSeat;
                }
                // These are defaults for single-seat items. frontZ, backZ, seatWidth, transferZ
                // and endedZ are read only inside the multiSeatCount > 0 branches below.
                float frontZ = -0.70f, backZ = 0.70f, seatWidth = 0f;
                float transferZ = 0f, endedZ = -0.70f;
                if (multiSeatCount > 0)
                {
                    // Each chain holds per-model base values for width, depth, seat height and
                    // seat offset, and its last branch covers cozy_bean_bag. Each value is then
                    // replaced by the CzSeatDim result for indices 0 to 3.
                    float modelWidth = id == "cozy_sofa_3230" ? 3.82f :
                                       id == "cozy_sofa_couch" ? 3.85f :
                                       id == "cozy_basic_sofa_new" ? 3.78f :
                                       id == "cozy_sofa_chair" ? 1.28f : 1.73f;
                    transferZ = id == "cozy_sofa_3230" ? 1.52f :
                                id == "cozy_sofa_couch" ? 1.60f :
                                id == "cozy_basic_sofa_new" ? 1.53f :
                                id == "cozy_sofa_chair" ? 1.26f : 1.74f;
                    float seatY = id == "cozy_bean_bag" ? 0.44f :
                                  id == "cozy_sofa_chair" ? 0.52f :
                                  id == "cozy_sofa_3230" ? 0.59f :
                                  id == "cozy_sofa_couch" ? 0.62f : 0.60f;
                    float seatZ = id == "cozy_bean_bag" ? 0.15f :
                                  id == "cozy_sofa_chair" ? 0.17f : -0.15f;
                    modelWidth = CozyRoomRuntime.CzState.CzSeatDim(CozyRoomRuntime.CzState.czSeatId, 0, modelWidth);
                    transferZ = CozyRoomRuntime.CzState.CzSeatDim(CozyRoomRuntime.CzState.czSeatId, 1, transferZ);
                    seatY = CozyRoomRuntime.CzState.CzSeatDim(CozyRoomRuntime.CzState.czSeatId, 2, seatY);
                    seatZ = CozyRoomRuntime.CzState.CzSeatDim(CozyRoomRuntime.CzState.czSeatId, 3, seatZ);
                    // The ray positions are set from the depth. For example, if cozy_sofa_3230
                    // keeps transferZ at 1.52, then frontZ = -0.76 - 0.22 = -0.98, backZ = 0.76 +
                    // 0.18 = 0.94, and endedZ = -0.76 - 0.15 = -0.91.
                    frontZ = -transferZ * 0.5f - 0.22f;
                    backZ = transferZ * 0.5f + 0.18f;
                    seatWidth = modelWidth;
                    endedZ = -transferZ * .5f - .15f;
                    Vector3 anchor = original.transform.InverseTransformPoint(triggers[0].transform.position);
                    Vector3 pivot = anchor;
                    float xStretch = 1f;
                    // For two-seat sofas, the rig is stretched along X so the gap between the
                    // first two triggers moves toward modelWidth times the CzSeatDimR(0.48, 9)
                    // result. The stretch is clamped between CzSeatDimR(0.9, 10) and 2.5. For
                    // example, if that factor is 0.48 and the width is 3.82, the target gap is
                    // 1.83, and an original gap of 1.2 gives a stretch of about 1.53. A gap of 0.1
                    // or less leaves the stretch at 1. The pivot becomes the midpoint between the
                    // two seats.
                    if (multiSeatCount == 2 && triggers.Length > 1)
                    {
                        Vector3 otherSeat = original.transform.InverseTransformPoint(triggers[1].transform.position);
                        float originalSpacing = Mathf.Abs(otherSeat.x - anchor.x);
                        float targetSpacing = modelWidth * CozyRoomRuntime.CzState.CzSeatDimR(0.48f, 9);
                        if (originalSpacing > 0.1f)
                            xStretch = Mathf.Clamp(targetSpacing / originalSpacing,
                                CozyRoomRuntime.CzState.CzSeatDimR(0.9f, 10), 2.5f);
                        pivot = (anchor + otherSeat) * 0.5f;
                    }
                    Vector3 rigScale = new Vector3(xStretch, 1f, 1f);
                    original.transform.localScale = rigScale;
                    Quaternion rigRotation = id == "cozy_bean_bag" ?
                        Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
                    original.transform.localRotation = rigRotation;
                    // Puts the scaled and rotated pivot at (0, seatY, seatZ) in prefab space. This
                    // is the same placement rule as the toilet case, but it includes the X
                    // stretch. The bean bag is also turned 180 degrees.
                    original.transform.localPosition = new Vector3(0f, seatY, seatZ) -
                        rigRotation * Vector3.Scale(pivot, rigScale);
                }

                // NameToLayer returns -1 when the layer is not defined, and in that case layers
                // are left unchanged below.
                int interactLayer = LayerMask.NameToLayer("InteractableObject");
                // Disable every donor collider first, so leftover template collider frames do
                // not surround the selected item. Re-enable only intentional seat rays below.
                foreach (Collider collider in original.GetComponentsInChildren<Collider>(true))
                    if (collider != null) { collider.enabled = false; collider.isTrigger = true; }
                int activeCollider = 0;
                for (int i = 0; i < triggers.Length; i++)
                {
                    InteractTrigger trigger = triggers[i];
                    if (trigger == null) continue;
                    // Activates the trigger and each ancestor up to, but not including, the prefab
                    // root, because an inactive parent would hide the trigger. The root's own
                    // active state is left untouched.
                    for (Transform node = trigger.transform;
                         node != null && node != prefab.transform; node = node.parent)
                        node.gameObject.SetActive(true);
                    trigger.enabled = true;
                    // Chair/Bean Bag stay one-seat for NGO: only donor seat 0 owns the click.
                    if ((toiletSeat || singleWideSeat) && i > 0) { trigger.interactable = false; continue; }
                    trigger.interactable = true;
                    // The default hover tip is used only when the donor trigger has none.
                    if (string.IsNullOrEmpty(trigger.hoverTip)) trigger.hoverTip = "앉기 : [E]";
                    trigger.gameObject.tag = "InteractTrigger";
                    if (interactLayer >= 0) trigger.gameObject.layer = interactLayer;
                    List<Collider> recognizedSeatRays = new List<Collider>();
                    if (multiSeatCount > 0)
                    {
                        // Add separated front/seat rays, plus a back ray for wide seats.
                        bool doubleWide = multiSeatCount == 2;
                        // seatX is the trigger's own X in prefab space, so each trigger's boxes
                        // are centred on its own seat. Each box centre is built in prefab space
                        // and then converted into the trigger's local space, because
                        // BoxCollider.center is local to the trigger.
                        float seatX = prefab.transform.InverseTransformPoint(
                            trigger.transform.position).x;
                        // rayX becomes each box's Y (height) size, and rayWidth becomes its X
                        // size.
                        float rayX = doubleWide ? 1.60f : id == "cozy_bean_bag" ? 1.30f : 0.94f;
                        float rayWidth = doubleWide ? seatWidth * CozyRoomRuntime.CzState.CzSeatDimR(1.00f,6) :
                                         id == "cozy_bean_bag" ? 1.46f :
                                         CozyRoomRuntime.CzState.CzSeatDimR(0.68f,8);
                        // Two-seat sofas use a fixed top height of 0.93. Single seats use the
                        // trigger's own prefab-space height plus 0.16.
                        float rayTop = doubleWide ? 0.93f :
                                       prefab.transform.InverseTransformPoint(
                                       trigger.transform.position).y + 0.16f;
                        BoxCollider east = trigger.gameObject.AddComponent<BoxCollider>();
                        Vector3 frontRay = prefab.transform.TransformPoint(
                            new Vector3(seatX, rayTop, doubleWide ? frontZ : endedZ));
                        east.center = trigger.transform.InverseTransformPoint(frontRay);
                        east.size = new Vector3(rayWidth, rayX, doubleWide ? 0.55f : 0.44f);
                        east.isTrigger = true;
                        recognizedSeatRays.Add(east);
                        BoxCollider seatZone = trigger.gameObject.AddComponent<BoxCollider>();
                        Vector3 sittingZone = prefab.transform.TransformPoint(
                            new Vector3(seatX, id == "cozy_bean_bag" ? 0.78f :
                                               CozyRoomRuntime.CzState.CzSeatDimR(0.76f,4),
                                        id == "cozy_bean_bag" ? -0.04f :
                                        CozyRoomRuntime.CzState.CzSeatDimR(-0.08f,5)));
                        seatZone.center = trigger.transform.InverseTransformPoint(sittingZone);
                        seatZone.size = new Vector3(rayWidth * .95f, doubleWide ? .28f : .24f,
                            doubleWide ? transferZ * .68f :
                            id == "cozy_bean_bag" ? 1.30f :
                            CozyRoomRuntime.CzState.CzSeatDimR(0.58f,7));
                        seatZone.isTrigger = true;
                        recognizedSeatRays.Add(seatZone);
                        if (doubleWide || id == "cozy_bean_bag")
                        {
                            BoxCollider west = trigger.gameObject.AddComponent<BoxCollider>();
                            Vector3 backRay = prefab.transform.TransformPoint(new Vector3(
                                seatX, rayTop, backZ));
                            west.center = trigger.transform.InverseTransformPoint(backRay);
                            west.size = new Vector3(rayWidth, rayX, .55f);
                            west.isTrigger = true;
                            recognizedSeatRays.Add(west);
                        }
                    }
                    // Collects every collider under the trigger, including ones disabled earlier
                    // and the boxes just added. If there are none, a default 0.75x1x0.6 trigger
                    // box is added so the seat can still be clicked.
                    Collider[] colliders = trigger.GetComponentsInChildren<Collider>(true);
                    if (colliders.Length == 0)
                    {
                        BoxCollider box = trigger.gameObject.AddComponent<BoxCollider>();
                        box.size = new Vector3(0.75f, 1f, 0.6f);
                        box.isTrigger = true;
                        recognizedSeatRays.Add(box);
                        colliders = new Collider[] { box };
                    }
                    // For multi-seat items, only the boxes built above are enabled. Every other
                    // seat re-enables all colliders under the trigger as triggers. activeCollider
                    // counts the enabled ones for the ready log.
                    foreach (Collider col in colliders)
                    {
                        if (col == null) continue;
                        if (multiSeatCount > 0 && !recognizedSeatRays.Contains(col))
                        { col.enabled = false; continue; }
                        col.enabled = true; col.isTrigger = true;
                        if (interactLayer >= 0) col.gameObject.layer = interactLayer;
                        activeCollider++;
                    }
                }
                // Each component is added only when the prefab does not already have it, so
                // repeated calls do not stack them.
                if (prefab.GetComponent<NativeMiSideSeatExitOnW>() == null)
                    prefab.AddComponent<NativeMiSideSeatExitOnW>();
                if (toiletSeat && prefab.GetComponent<NativeToiletSeatSfx>() == null)
                    prefab.AddComponent<NativeToiletSeatSfx>();
                Log?.LogWarning("[MiSideSeats0321] PREFAB SEATS READY for " + id +
                                ": originalTriggers=" + triggers.Length +
                                " activeRayColliders=" + activeCollider +
                                " seatRigRecentered=" + multiSeat +
                                " seatDepthBack=" + BackrestSeatDepthOffset.ToString("F2") +
                                "m (+localZ), original E sit/W exit/V orbit preserved.");
                return true;
            }
            catch (Exception ex)
            {
                Log?.LogError("[MiSideSeats0321] Prefab seat attach failed for " + id + ": " + ex);
                // Destroying the partly built rig keeps a half-configured donor clone off the
                // prefab when setup fails.
                if (original != null) UnityEngine.Object.DestroyImmediate(original);
                return false;
            }
        }
    }
}
