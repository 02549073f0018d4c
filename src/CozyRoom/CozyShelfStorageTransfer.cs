/*
 * Adds invisible trigger zones to furniture so items can be placed on its shelves, and after a
 * load it reattaches saved shelf items to those zones on the server. CozyShelfStorageSetup.Attach
 * builds one CozyCabinetStorageSide per shelf or cubby, each with a shelf_N id, a local surface
 * rectangle and a capacity. CozyShelfStorageRestore.Restore takes saved records holding a side id,
 * an item index and a local pose. A coroutine then waits for the server and the item list, finds
 * an already spawned matching item near each saved spot and registers it with that side. It spawns
 * nothing, and any record whose item is not found leaves completed false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Unity.Netcode;

namespace CozyRoom
{
    public sealed class CozyShelfStorageRestore : MonoBehaviour
    {
        /// <summary>
        /// True after every record has been matched, or when Restore had nothing to do; stays false
        /// after a server-wait timeout or any unmatched record.
        /// </summary>
        public bool completed { get; private set; } = false;
        /// <summary>
        /// Copy of the records being restored; it is cleared only after a fully successful pass, so
        /// a failed pass leaves it populated.
        /// </summary>
        private List<CozyStoredItemRecord> pending;

        /// <summary>
        /// Null or empty input finishes at once without starting the coroutine. The list is copied
        /// so later changes to the caller's list do not affect the pass in progress.
        /// </summary>
        public void Restore(List<CozyStoredItemRecord> records)
        {
            if (records == null || records.Count == 0) { completed = true; return; }
            pending = new List<CozyStoredItemRecord>(records);
            completed = false;
            StartCoroutine(RestoreWhenReady());
        }

        IEnumerator RestoreWhenReady()
        {
            // Waits 2.5 s, then polls up to 35 times at 0.3 s intervals (about 10.5 s more) for a
            // running server and a loaded item list. If they never appear, the coroutine exits
            // with completed still false.
            yield return new WaitForSeconds(2.5f);
            for (int attempt = 0; attempt < 35; attempt++)
            {
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer
                    && StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null) break;
                yield return new WaitForSeconds(0.3f);
            }
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer
                || StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null) yield break;

            bool missingVanilla = false;
            // Items already given to a record, so two records for the same item type never bind
            // the same object.
            HashSet<GrabbableObject> claimed = new HashSet<GrabbableObject>();
            foreach (CozyStoredItemRecord r in pending)
            {
                if (r == null) continue;
                CozyCabinetStorageSide slotSide = null;
                // For shelf_ ids on furniture whose sides carry the cubby title prefix, the slot
                // is recomputed from the saved position instead of taken from the stored id.
                if (r.side != null && r.side.StartsWith("shelf_", StringComparison.Ordinal))
                {
                    bool newShelfGeometry = false;
                    CozyCabinetStorageSide[] allSides0 = GetComponentsInChildren<CozyCabinetStorageSide>(true);
                    for (int si = 0; si < allSides0.Length; si++)
                    {
                        CozyCabinetStorageSide side = allSides0[si];
                        if (side != null && side.title != null && side.title.StartsWith("진열장 ", StringComparison.Ordinal))
                        {
                            newShelfGeometry = true;
                            break;
                        }
                    }
                    if (newShelfGeometry)
                    {
                        // Row and column come from the local position on the 3x3 cubby grid. A y
                        // below 0.6 is row 0, below 0.98 is row 1, and anything higher is row 2;
                        // an x below -0.175 is column 0, up to 0.175 is column 1, and anything
                        // higher is column 2. For example, (0.3, 0.8) gives row 1, column 2, so
                        // shelf_5.
                        int row = r.localPosition.y < 0.6000f ? 0 : (r.localPosition.y < 0.9800f ? 1 : 2);
                        int column = r.localPosition.x < -0.1750f ? 0 : (r.localPosition.x <= 0.1750f ? 1 : 2);
                        string derivedSide = "shelf_" + (row * 3 + column).ToString();
                        CozyCabinetStorageSide[] allSides1 = GetComponentsInChildren<CozyCabinetStorageSide>(true);
                        for (int si = 0; si < allSides1.Length; si++)
                        {
                            CozyCabinetStorageSide side = allSides1[si];
                            if (side != null && side.side == derivedSide) { slotSide = side; break; }
                        }
                    }
                }
                // Fallback for other furniture, or when no derived cubby exists: an exact match on
                // the stored side id.
                if (slotSide == null)
                {
                    CozyCabinetStorageSide[] allSides = GetComponentsInChildren<CozyCabinetStorageSide>(true);
                    for (int ai = 0; ai < allSides.Length; ai++) { CozyCabinetStorageSide side = allSides[ai]; if (side.side == r.side) { slotSide = side; break; } }
                }
                // Records with no matching side, a side without a visual root, an out-of-range
                // item index or an item with no prefab are skipped without marking the pass
                // incomplete.
                if (slotSide == null || slotSide.visualRoot == null) continue;
                System.Collections.Generic.List<Item> allItems = StartOfRound.Instance.allItemsList.itemsList;
                if (r.itemIndex < 0 || r.itemIndex >= allItems.Count) continue;
                Item plan = allItems[r.itemIndex];
                if (plan == null || plan.spawnPrefab == null) continue;

                // World position the item should sit at, using the saved local point clamped to
                // the side's surface.
                Vector3 expected = slotSide.visualRoot.TransformPoint(slotSide.ClampLocalPoint(r.localPosition));
                GrabbableObject matched = null;
                // Squared-distance limit, so only items within 1.2 units of the expected spot can
                // match. The nearest unclaimed, spawned item of the same type that is not held or
                // pocketed wins.
                float best = 1.44f;
                GrabbableObject[] existing = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
                for (int i = 0; i < existing.Length; i++)
                {
                    GrabbableObject candidate = existing[i];
                    if (candidate == null || candidate.isHeld || candidate.isPocketed
                        || candidate.itemProperties != plan || claimed.Contains(candidate)) continue;
                    NetworkObject no = candidate.GetComponent<NetworkObject>();
                    if (no == null || !no.IsSpawned) continue;
                    Vector3 delta = candidate.transform.position - expected;
                    float d = delta.sqrMagnitude;
                    if (d < best) { best = d; matched = candidate; }
                }
                if (matched == null)
                {
                    // Spawning from spawnPrefab is not a real vanilla save item.
                    // Missing vanilla -> preserving the record is more correct than a placeholder.
                    missingVanilla = true;
                    ManualLogSource rs = CozyRoomPlugin.Log;
                    if (rs != null) rs.LogWarning("[ShelfRestore137] Missing vanilla item " + plan.itemName + " at " + expected + "; preserving shelf record without spawning duplicate.");
                    continue;
                }
                claimed.Add(matched);
                // Claims the item before registering it, so later records in this pass skip it
                // even while the coroutine yields.
                slotSide.RegisterRestoredItem(matched, r.localPosition, r.localRotation);

                // After one frame, the pose is registered again if the item still exists and is
                // not held, reapplying the saved position after that frame's updates have run.
                yield return new WaitForEndOfFrame();
                if (matched != null && !matched.isHeld) slotSide.RegisterRestoredItem(matched, r.localPosition, r.localRotation);
                slotSide = null;
                matched = null;
            }
            // Any unmatched record leaves completed false and keeps pending holding all the
            // records.
            completed = !missingVanilla;
            if (completed) pending = null;
        }
    }

    internal static class CozyShelfStorageSetup
    {
        /// <summary>
        /// Builds a 3x3 grid of cubby triggers with index = row*3 + column, so row 1, column 2 is
        /// shelf_5, the same numbering the restore path derives from positions.
        /// </summary>
        private static void AttachWoodenDisplayCubbies(GameObject root)
        {
            float[] shelfHeights = { 0.4126f, 0.7889f, 1.1638f };
            float[] columnOffsets = { -0.3505f, 0f, 0.3505f };
            // Falls back to layer 0 when the named layer does not exist.
            int layer = LayerMask.NameToLayer("InteractableObject");
            if (layer < 0) layer = 0;
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    int index = row * 3 + column;
                    float x = columnOffsets[column];
                    float y = shelfHeights[row];
                    GameObject cubby = new GameObject("CozyCabinetStorage_display_cubby_" + index.ToString());
                    cubby.transform.SetParent(root.transform, false);
                    // The trigger sits 0.15 above the shelf surface so its box covers the space
                    // where items rest.
                    cubby.transform.localPosition = new Vector3(x, y + 0.15f, -0.0075f);
                    cubby.layer = layer;
                    cubby.tag = "InteractTrigger";
                    BoxCollider box = cubby.AddComponent<BoxCollider>();
                    box.isTrigger = true;
                    // Width 0.3 is twice localShelfHalfWidth, and depth 0.285 equals frontZ 0.135
                    // minus backZ -0.15, so the trigger matches the shelf rectangle.
                    box.size = new Vector3(0.3f, 0.26f, 0.28500003f);
                    InteractTrigger trigger = cubby.AddComponent<InteractTrigger>();
                    trigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
                    trigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
                    trigger.oneHandedItemAllowed = true;
                    trigger.twoHandedItemAllowed = true;
                    trigger.holdInteraction = false;
                    CozyCabinetStorageSide side = cubby.AddComponent<CozyCabinetStorageSide>();
                    side.side = "shelf_" + index.ToString();
                    // The title prefix set here is what CozyShelfStorageRestore checks to tell
                    // cubby furniture from row shelves.
                    side.title = "진열장 " + (row + 1).ToString() + "단 " + (column + 1).ToString() + "칸";
                    side.visualRoot = root.transform;
                    side.hingedDoor = null;
                    side.useItemRestingPose = true;
                    side.useMainBodyShelfContact = true;
                    side.capacity = 3;
                    side.localShelfCenter = new Vector3(x, y, -0.0075f);
                    side.localShelfHalfWidth = 0.15f;
                    side.localShelfBackZ = -0.15f;
                    side.localShelfFrontZ = 0.135f;
                }
            }
        }

        /// <summary>
        /// Chooses shelf geometry by furniture id. A null root or an unknown id attaches nothing,
        /// and the display shelves use the cubby grid instead.
        /// </summary>
        public static void Attach(GameObject root, string id)
        {
            if (root == null) return;
            float[] shelfHeights;
            float halfWidth;
            float backZ;
            float frontZ;
            int capacity;
            switch (id)
            {
                case "cozy_wooden_display_shelves":
                    AttachWoodenDisplayCubbies(root);
                    return;
                case "cozy_book_shelf_b":
                    shelfHeights = new float[] { 0.3152f, 0.519f, 0.9461f, 1.3732f };
                    halfWidth = 0.245f;
                    backZ = -0.28f;
                    frontZ = 0.15f;
                    capacity = 3;
                    break;
                case "cozy_room_shelves":
                    shelfHeights = new float[] { 0.4657f, 0.8777f, 1.2852f, 1.6989f, 2.1097f };
                    halfWidth = 1.075f;
                    backZ = -0.13f;
                    frontZ = 0.045f;
                    capacity = 8;
                    break;
                case "cozy_wall_shelf":
                    shelfHeights = new float[] { 0.1925f, 0.7239f };
                    halfWidth = 0.335f;
                    backZ = -0.11f;
                    frontZ = 0.045f;
                    capacity = 3;
                    break;
                case "cozy_white_shelf":
                    shelfHeights = new float[] { 0.5168f, 0.9804f, 1.4464f, 1.9453f };
                    halfWidth = 0.445f;
                    backZ = -0.245f;
                    frontZ = 0.12f;
                    capacity = 5;
                    break;
                default:
                    return;
            }

            for (int shelf = 0; shelf < shelfHeights.Length; shelf++)
            {
                // The zone is centered between the back and front edges; for example,
                // cozy_wall_shelf gives centerZ (0.045 + -0.11) / 2 = -0.0325.
                float centerZ = (frontZ + backZ) * 0.5f;
                GameObject zone = new GameObject("CozyCabinetStorage_shelf_" + shelf.ToString());
                zone.transform.SetParent(root.transform, false);
                zone.transform.localPosition = new Vector3(0f, shelfHeights[shelf], centerZ);
                int layer = LayerMask.NameToLayer("InteractableObject");
                zone.layer = layer < 0 ? 0 : layer;
                zone.tag = "InteractTrigger";
                BoxCollider box = zone.AddComponent<BoxCollider>();
                box.isTrigger = true;
                // The box spans the full width and the shelf depth, with a depth of at least 0.11;
                // for cozy_wall_shelf the depth is 0.155.
                box.size = new Vector3(halfWidth * 2f, 0.15f, Mathf.Max(0.11f, frontZ - backZ));
                InteractTrigger trigger = zone.AddComponent<InteractTrigger>();
                trigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
                trigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
                trigger.oneHandedItemAllowed = true;
                trigger.twoHandedItemAllowed = true;
                trigger.holdInteraction = false;
                CozyCabinetStorageSide side = zone.AddComponent<CozyCabinetStorageSide>();
                // Shelves are numbered shelf_0 upward in height order, and restore matches saved
                // records to them by this exact id.
                side.side = "shelf_" + shelf.ToString();
                side.title = root.name + " " + (shelf + 1).ToString() + "단";
                side.visualRoot = root.transform;
                side.hingedDoor = null;
                side.useItemRestingPose = true;
                // Uses straight-row placement, where the cubbies instead use main-body shelf
                // contact.
                side.useStraightShelfPlacement = true;
                side.capacity = capacity;
                side.localShelfCenter = new Vector3(0f, shelfHeights[shelf], centerZ);
                side.localShelfHalfWidth = halfWidth;
                side.localShelfBackZ = backZ;
                side.localShelfFrontZ = frontZ;
            }
        }
    }
}
