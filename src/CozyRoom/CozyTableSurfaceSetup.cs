/*
 * Turns supported table models into surfaces that hold items. For an id in the fixed set, after
 * canonicalisation, Attach derives a tabletop rectangle from the original mesh bounds. It turns
 * the body collider into a trigger and moves the model root to layer 2. It then adds three
 * children over the same rectangle: a thin solid catcher just under the top, a thin trigger plane
 * for aiming, and an interact trigger. The interact trigger carries a CozyCabinetStorageSide set
 * up as a single 12-item shelf.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;

namespace CozyRoom
{
    internal static class CozyTableSurfaceSetup
    {
        // The original model's mesh bounds define the table surface.
        private static readonly HashSet<string> Ids = new HashSet<string>(StringComparer.Ordinal)
        {
            "cozy_coffee_table_marina","cozy_kitchen_table","cozy_kumo_white_coffee_table",
            "cozy_round_table","cozy_table_simple","cozy_table_tablecloth","cozy_table_canteen_chair","cozy_white_coffee_table"
        };

        public static bool IsTable(string id)
        {
            id = CozyRoomRuntime.CzState.CzExtraCanonicalId(id);
            // A null or empty id after canonicalisation is never a table.
            return !string.IsNullOrEmpty(id) && Ids.Contains(id);
        }

        public static void Attach(GameObject modelRoot, string id, Bounds originalMeshBounds,
            BoxCollider originalBodyCollider)
        {
            id = CozyRoomRuntime.CzState.CzExtraCanonicalId(id);
            if (modelRoot == null || !IsTable(id)) return;
            float cx = originalMeshBounds.center.x;
            float cz = originalMeshBounds.center.z;
            float topY = originalMeshBounds.max.y;
            // Each half-extent is inset by 0.022 with a floor of 0.12. For example, an extent of
            // 0.5 gives 0.478, and an extent of 0.1 is raised to 0.12.
            float halfX = Mathf.Max(0.12f, originalMeshBounds.extents.x - 0.022f);
            float halfZ = Mathf.Max(0.12f, originalMeshBounds.extents.z - 0.022f);
            if (id == "cozy_table_canteen_chair")
            {
                // Keep the resting surface over the seat rather than the whole chair footprint.
                halfX *= 0.88f;
                // For example, halfX 0.4 becomes 0.352 and halfZ 0.4 becomes 0.312.
                halfZ *= 0.78f;
            }
            // The original body collider becomes a trigger on the Ignore Raycast layer.
            if (originalBodyCollider != null)
            {
                originalBodyCollider.isTrigger = true;
                // Only the root's own layer changes, and only when a body collider was given.
                modelRoot.layer = 2;
            }

            // Single physical catcher inside the tabletop.
            GameObject surface = new GameObject("CozyTableTop_PhysicalSurface");
            surface.transform.SetParent(modelRoot.transform, false);
            // With a height of 0.032 centred 0.017 below the top, the catcher spans from
            // topY-0.033 to topY-0.001, just beneath the visible surface.
            surface.transform.localPosition = new Vector3(cx, topY - 0.017f, cz);
             surface.layer = 2;
            var c = surface.AddComponent<BoxCollider>();
            // Thin catcher just below the top of the original slab.
            c.size = new Vector3(halfX * 2f, 0.032f, halfZ * 2f);
            c.isTrigger = false;

            // Very thin trigger plate used as the aiming surface for item placement.
            GameObject aim = new GameObject("CozyTableTop_ExactAimPlane");
            aim.transform.SetParent(modelRoot.transform, false);
            // The aim plane spans from topY+0.0025 to topY+0.0075, just above the real top.
            aim.transform.localPosition = new Vector3(cx, topY + 0.005f, cz);
            aim.layer = 2;
            BoxCollider aimBox = aim.AddComponent<BoxCollider>();
            aimBox.isTrigger = true;
            aimBox.size = new Vector3(halfX * 2f, 0.005f, halfZ * 2f);

            GameObject interact = new GameObject("CozyTableTop_E_Interact");
            interact.transform.SetParent(modelRoot.transform, false);
            // The interact box is 0.19 tall and centred 0.055 above the top, so it spans from
            // topY-0.04 to topY+0.15.
            interact.transform.localPosition = new Vector3(cx, topY + 0.055f, cz);
            int interactLayer = LayerMask.NameToLayer("InteractableObject");
            // A missing InteractableObject layer makes NameToLayer return -1, and the code then
            // uses layer 0.
            interact.layer = interactLayer >= 0 ? interactLayer : 0;
            interact.tag = "InteractTrigger";
            BoxCollider trigger = interact.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(halfX * 2f, 0.19f, halfZ * 2f);

            InteractTrigger interactive = interact.AddComponent<InteractTrigger>();
            interactive.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactive.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interactive.interactable = true;
            interactive.holdInteraction = false;
            interactive.oneHandedItemAllowed = true;
            interactive.twoHandedItemAllowed = true;
            // Reuse the cabinet storage component as a single flat table-top shelf.
            CozyCabinetStorageSide storage = interact.AddComponent<CozyCabinetStorageSide>();
            storage.side = "shelf_0";
            storage.title = "테이블 상판";
            storage.visualRoot = modelRoot.transform;
            storage.capacity = 12;
            storage.hingedDoor = null;
            storage.useDrawerSurfaceAiming = true;
            // Only the round table uses a circular footprint; every other id keeps a rectangle.
            storage.useCircularTableFootprint = id == "cozy_round_table";
            storage.useItemRestingPose = true;
            storage.useStraightShelfPlacement = true;
            // Placement aims against the thin trigger plane rather than the solid catcher.
            storage.drawerFloorCollider = aimBox;
            storage.localShelfCenter = new Vector3(cx, topY + 0.006f, cz);
            storage.localShelfHalfWidth = halfX;
            // Back and front edges are the centre minus and plus halfZ, so the shelf covers the
            // same rectangle as the colliders.
            storage.localShelfBackZ = cz - halfZ;
            storage.localShelfFrontZ = cz + halfZ;
        }
    }
}
