/*
 * Turns named mesh parts of furniture models into interactive sliding drawers or hinged cabinet
 * doors, each with item storage that moves with it. Each path first gathers child mesh transforms,
 * either found by exact name or created by splitting a combined mesh into new children, and hands
 * them to Attach. Attach wraps them under a new pivot holding a CozyInteractiveDrawer and an
 * E-interaction trigger. The storage helpers then add a second trigger with InteractTrigger and
 * CozyCabinetStorageSide, in the pivot's or cabinet root's local space. Order matters: mesh splits
 * must create their children before the matching attach call looks them up, and cabinet storage
 * needs its hinged door to exist already.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace CozyRoom
{
    internal static class CozyDrawerSetup
    {
        /// <summary>
        /// Slide distance in local units: a sliding drawer's open position is its normalized
        /// direction times this, e.g. -forward gives (0, 0, -0.34). AttachSinkWithFaucet also
        /// passes it as the storage trigger height.
        /// </summary>
        private const float Travel = 0.34f;

        /// <summary>
        /// Builds three sliding drawers that open toward -Z, each from two named meshes, with
        /// storage indices 6, 7 and 8. If a name is missing, only that drawer is skipped.
        /// </summary>
        public static void AttachWood(GameObject root)
        {
            AttachSlidingFromNames(root, "왼쪽 서랍", -Vector3.forward, 6, "Cube.004_0", "Cube.007_0");
            AttachSlidingFromNames(root, "가운데 서랍", -Vector3.forward, 7, "Cube.006_0", "Cube.008_0");
            AttachSlidingFromNames(root, "오른쪽 서랍", -Vector3.forward, 8, "Cube.005_0", "Cube.009_0");
        }

        /// <summary>
        /// These drawers open toward +Z, so Attach puts their open triggers past the mesh bounds'
        /// max Z. They use storage indices 9 and 10.
        /// </summary>
        public static void AttachWhite(GameObject root)
        {
            AttachSlidingFromNames(root, "왼쪽 서랍", Vector3.forward, 9, "CajonDcha_lambert1_0");
            AttachSlidingFromNames(root, "오른쪽 서랍", Vector3.forward, 10, "CajonIzq_lambert1_0");
        }

        /// <summary>
        /// The doors are mirrored: hinges at x = ±0.409, z = 0.246, opening to -87 and +87 degrees
        /// about Y. Storage is added after the doors because AddCabinetStorage finds its door by
        /// label. In the other order it would only log a warning.
        /// </summary>
        public static void AttachSinkWithCabinet(GameObject root)
        {
            AttachHingedFromNames(root, "왼쪽 문", -0.409f, 0.246f, -87f,
                "mio_oggetto.005_LegnoProced_0", "BezierCurve.007_disegno_man_0", "BezierCurve.007_Inox.002_0");
            AttachHingedFromNames(root, "오른쪽 문", 0.409f, 0.246f, 87f,
                "mio_oggetto.004_LegnoProced_0", "BezierCurve.006_disegno_man_0", "BezierCurve.006_Inox.002_0");

            // Storage width 0.39 gives a shelf half width of 0.39 * 0.5 - 0.015 = 0.18. The shelf
            // centre Z is 0.115 - 0.075 = 0.04.
            AddCabinetStorage(root, -0.205f, 0.37f, 0.115f, 0.39f, 0.43f, "왼쪽 문", "left", "왼쪽 수납장");
            AddCabinetStorage(root, 0.205f, 0.37f, 0.115f, 0.39f, 0.43f, "오른쪽 문", "right", "오른쪽 수납장");
        }

        public static void AttachSinkWithFaucet(GameObject root)
        {
            // The _Left and _Right names are the children made by AddSplitFaucetDoorMeshes, so
            // that split must succeed first. Otherwise FindParts logs the missing part and no door
            // is built.
            AttachHingedFromNames(root, "왼쪽 문", -0.26f, 0.06f, -87f,
                "Furniture_Door_Wood_M_White_wood_0_Left", "Furniture_Door_Hands_M_Chrome_0_Left");
            AttachHingedFromNames(root, "오른쪽 문", 0.26f, 0.06f, 87f,
                "Furniture_Door_Wood_M_White_wood_0_Right", "Furniture_Door_Hands_M_Chrome_0_Right");

            // Width 0.24 gives a shelf half width of 0.105. The trigger height is Travel, 0.34.
            AddCabinetStorage(root, -0.13f, 0.32f, -0.017f, 0.24f, Travel, "왼쪽 문", "left", "왼쪽 수납장");
            AddCabinetStorage(root, 0.13f, 0.32f, -0.017f, 0.24f, Travel, "오른쪽 문", "right", "오른쪽 수납장");
        }

        /// <summary>
        /// The shared wooden display shelf asset exposes drawers 01/02/03 from left to right.
        /// All three are bottom drawers; they retain CozyRoom's ordinary E-open physical storage.
        /// </summary>
        public static void AttachWoodenDisplayShelves(GameObject root)
        {
            // The three drawers are built independently, so a missing mesh skips only its own
            // drawer.
            if (root == null) return;
            string[] names =
            {
                "wooden_display_shelves_01_drawer_01_wooden_display_shelves_01_0_0",
                "wooden_display_shelves_01_drawer_02_wooden_display_shelves_01_0_1",
                "wooden_display_shelves_01_drawer_03_wooden_display_shelves_01_0_2"
            };
            // The labels run parallel to names by index i, from left to right.
            string[] labels = { "왼쪽 아래 서랍", "가운데 아래 서랍", "오른쪽 아래 서랍" };
            for (int i = 0; i < names.Length; i++)
            {
                List<Transform> parts = FindParts(root, names[i]);
                if (parts == null) continue;
                CozyInteractiveDrawer drawer = Attach(root, labels[i], Vector3.forward, false, Vector3.zero, 0f, parts);
                if (drawer == null) continue;
                drawer.networkedTableDrawer = true;
                // Network indices become 3, 4 and 5. AddWoodenDisplayDrawerStorage builds the same
                // numbers as "drawer_" + (3 + column), so the two offsets must stay in step.
                drawer.tableDrawerIndex = 3 + i;
                drawer.hideOpenTriggerWhileHoldingItem = true;
                AddWoodenDisplayDrawerStorage(drawer, i, labels[i]);
            }
        }

        /// <summary>
        /// Places a drawer's storage from its column alone: centerX = (column - 1) * 0.3505 gives
        /// -0.3505, 0 and 0.3505 for columns 0, 1 and 2. Both objects are parented to the drawer
        /// pivot, so they slide with it.
        /// </summary>
        private static void AddWoodenDisplayDrawerStorage(CozyInteractiveDrawer drawer, int column, string label)
        {
            const float rowBottomY = 0.06f;
            float centerX = (column - 1) * 0.3505f;
            // A missing layer name gives -1, which falls back to the default layer 0.
            int interactableLayer = LayerMask.NameToLayer("InteractableObject");
            if (interactableLayer < 0) interactableLayer = 0;

            // A thin trigger on the Ignore Raycast layer that serves as drawerFloorCollider. Its
            // 0.286 width is twice the shelf half width of 0.143.
            var floor = new GameObject("DisplayDrawerAimFloor_" + column);
            floor.transform.SetParent(drawer.transform, false);
            floor.transform.localPosition = new Vector3(centerX, rowBottomY, -0.008f);
            floor.layer = LayerMask.NameToLayer("Ignore Raycast");
            var floorCollider = floor.AddComponent<BoxCollider>();
            floorCollider.isTrigger = true;
            floorCollider.size = new Vector3(0.286f, 0.008f, 0.273f);

            var storage = new GameObject("CozyCabinetStorage_display_drawer_" + column);
            storage.transform.SetParent(drawer.transform, false);
            // Centred 0.22 up with a height of 0.26, the trigger spans y 0.09 to 0.35 above the
            // pivot, just over the floor at 0.06.
            storage.transform.localPosition = new Vector3(centerX, 0.22f, -0.008f);
            storage.layer = interactableLayer;
            storage.tag = "InteractTrigger";
            var trigger = storage.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(0.286f, 0.26f, 0.273f);
            var interact = storage.AddComponent<InteractTrigger>();
            interact.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.oneHandedItemAllowed = true;
            interact.twoHandedItemAllowed = true;
            interact.holdInteraction = false;

            var cabinet = storage.AddComponent<CozyCabinetStorageSide>();
            cabinet.side = "drawer_" + (3 + column);
            cabinet.title = label;
            cabinet.visualRoot = drawer.transform;
            cabinet.hingedDoor = drawer;
            cabinet.useDrawerSurfaceAiming = true;
            cabinet.drawerFloorCollider = floorCollider;
            cabinet.capacity = 4;
            // The shelf surface sits 0.004 above the row bottom, i.e. at 0.064.
            cabinet.localShelfCenter = new Vector3(centerX, rowBottomY + 0.004f, -0.008f);
            cabinet.localShelfHalfWidth = 0.143f;
            cabinet.localShelfBackZ = -0.138f;
            cabinet.localShelfFrontZ = 0.135f;
        }

        /// <summary>
        /// Carries position, UV and normal together so that clipping interpolates all three at the
        /// same parameter.
        /// </summary>
        private struct TableVertex
        {
            internal Vector3 position;
            internal Vector2 uv;
            internal Vector3 normal;
            internal TableVertex(Vector3 p, Vector2 u, Vector3 n) { position = p; uv = u; normal = n; }
        }

        /// <summary>
        /// Finds where edge a→b crosses x = 0. For a.x = -0.2 and b.x = 0.1, t = 0.2 / 0.3 ≈ 0.667,
        /// and the lerped x is 0. The normal is renormalized because a lerp of unit vectors is
        /// shorter than one. It is only called when the two ends lie on opposite sides, so the
        /// divisor is nonzero.
        /// </summary>
        private static TableVertex IntersectTableCenter(TableVertex a, TableVertex b)
        {
            float t = -a.position.x / (b.position.x - a.position.x);
            return new TableVertex(
                Vector3.Lerp(a.position, b.position, t),
                Vector2.Lerp(a.uv, b.uv, t),
                Vector3.Lerp(a.normal, b.normal, t).normalized);
        }

        /// <summary>
        /// Clips one polygon against the plane x = 0 in a single Sutherland–Hodgman pass. A vertex
        /// at exactly x = 0 counts as inside both halves. Example: a triangle with x values -0.2,
        /// 0.1 and 0.3 gives a 3-vertex left piece (the crossing, v0, the crossing) and a 4-vertex
        /// right piece.
        /// </summary>
        private static List<TableVertex> ClipTableHalf(List<TableVertex> polygon, bool left)
        {
            var clipped = new List<TableVertex>();
            if (polygon.Count == 0) return clipped;
            // Starting from the last vertex makes the closing edge, last→first, be tested as well.
            TableVertex previous = polygon[polygon.Count - 1];
            bool previousInside = left ? previous.position.x <= 0f : previous.position.x >= 0f;
            foreach (var vertex in polygon)
            {
                bool inside = left ? vertex.position.x <= 0f : vertex.position.x >= 0f;
                if (inside != previousInside) clipped.Add(IntersectTableCenter(previous, vertex));
                if (inside) clipped.Add(vertex);
                previous = vertex;
                previousInside = inside;
            }
            return clipped;
        }

        /// <summary>
        /// Fan-triangulates a convex clipped polygon around polygon[0]. A quad becomes triangles
        /// (0,1,2) and (0,2,3). Every corner is appended as a new vertex with no sharing. A polygon
        /// with fewer than three vertices adds nothing.
        /// </summary>
        private static void AddTablePolygon(
            List<TableVertex> polygon,
            List<Vector3> vertices,
            List<Vector2> uvs,
            List<Vector3> normals,
            List<int> indices)
        {
            for (int i = 1; i + 1 < polygon.Count; i++)
            {
                var corners = new[] { polygon[0], polygon[i], polygon[i + 1] };
                foreach (var corner in corners)
                {
                    indices.Add(vertices.Count);
                    vertices.Add(corner.position);
                    uvs.Add(corner.uv);
                    normals.Add(corner.normal);
                }
            }
        }

        /// <summary>
        /// Cuts one desk-shelf mesh into six bottom-anchored sections: three
        /// vertical storage levels x two siblings per slot.
        /// </summary>
        public static bool AddSplitTableMesh(GameObject root, string meshName, Mesh source, Material material)
        {
            // Any missing input, or a name outside the four desk meshes, returns false with
            // nothing added under root.
            if (root == null || source == null || material == null) return false;
            bool desk = meshName == "Object_1_4" || meshName == "Object_4_1"
                     || meshName == "Object_3_2" || meshName == "Object_2_3";
            if (!desk) return false;

            Vector3[] vertices = source.vertices;
            Vector2[] uvs = source.uv;
            Vector3[] normals = source.normals;
            int[] triangles = source.triangles;
            // Thresholds on the mesh-space Y of a triangle's centroid: below 0.36 is level 0,
            // below 0.60 is level 1, and anything else is level 2.
            const float middleBottomSplit = 0.36f;
            const float upperBottomSplit = 0.60f;
            var partVertices = new List<Vector3>[6];
            var partUvs = new List<Vector2>[6];
            var partNormals = new List<Vector3>[6];
            var partIndices = new List<int>[6];
            for (int p = 0; p < 6; p++)
            {
                partVertices[p] = new List<Vector3>();
                partUvs[p] = new List<Vector2>();
                partNormals[p] = new List<Vector3>();
                partIndices[p] = new List<int>();
            }
            // The t + 2 bound ignores a trailing incomplete index triple.
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int i0 = triangles[t], i1 = triangles[t + 1], i2 = triangles[t + 2];
                // The level is chosen by centroid, so a triangle crossing a split height stays
                // whole in one level. Only X is cut. A centroid y of 0.5 lands in level 1.
                float yCenter = (vertices[i0].y + vertices[i1].y + vertices[i2].y) / 3f;

                // Missing or short UV and normal arrays fall back to Vector2.zero and Vector3.up,
                // so meshes without those channels still split.
                var half = new List<TableVertex>(3)
                {
                    new TableVertex(vertices[i0], uvs != null && i0 < uvs.Length ? uvs[i0] : Vector2.zero, normals != null && i0 < normals.Length ? normals[i0] : Vector3.up),
                    new TableVertex(vertices[i1], uvs != null && i1 < uvs.Length ? uvs[i1] : Vector2.zero, normals != null && i1 < normals.Length ? normals[i1] : Vector3.up),
                    new TableVertex(vertices[i2], uvs != null && i2 < uvs.Length ? uvs[i2] : Vector2.zero, normals != null && i2 < normals.Length ? normals[i2] : Vector3.up)
                };
                int level = yCenter < middleBottomSplit ? 0
                          : (yCenter < upperBottomSplit ? 1 : 2);
                for (int side = 0; side < 2; side++)
                {
                    // Part index is level * 2 + side: level 1 on the right is part 3, and level 2
                    // on the left is part 4.
                    int part = level * 2 + side;
                    AddTablePolygon(ClipTableHalf(half, left: side == 0), partVertices[part], partUvs[part], partNormals[part], partIndices[part]);
                }
            }

            for (int level = 0; level < 3; level++)
            for (int side = 0; side < 2; side++)
            {
                int part = level * 2 + side;
                // Empty parts make no child, so AttachTableFurniture may find fewer than four
                // pieces for a slot.
                if (partIndices[part].Count == 0) continue;
                // UInt32 indices allow more than 65535 vertices, which matters because every
                // triangle emits its own three vertices.
                var mesh = new Mesh { name = meshName + "_Drawer_" + level + "_" + side, indexFormat = IndexFormat.UInt32 };
                mesh.SetVertices(partVertices[part]);
                mesh.SetUVs(0, partUvs[part]);
                mesh.SetNormals(partNormals[part]);
                mesh.SetTriangles(partIndices[part], 0);
                mesh.RecalculateBounds();
                // The child name equals the mesh name, meshName_Drawer_level_side, which is the
                // exact key AttachTableFurniture looks up.
                var child = new GameObject(mesh.name);
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                child.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            return true;
        }

        /// <summary>
        /// For each of the 3 rows and 2 sides, gathers the matching split piece of each desk mesh
        /// into one drawer. A drawer can therefore hold up to four pieces. It relies on
        /// AddSplitTableMesh having already created those children.
        /// </summary>
        public static void AttachTableFurniture(GameObject root)
        {
            if (root == null) return;
            string[] meshNames = { "Object_1_4", "Object_4_1", "Object_3_2", "Object_2_3" };
            string[] rows = { "아래", "가운데", "위" };
            for (int row = 0; row < 3; row++)
            for (int side = 0; side < 2; side++)
            {
                var parts = new List<Transform>();
                foreach (string meshName in meshNames)
                {
                    var part = root.transform.Find(meshName + "_Drawer_" + row + "_" + side);
                    if (part != null) parts.Add(part);
                }
                // A slot with no pieces logs a warning and gets no drawer.
                if (parts.Count == 0)
                {
                    CozyRoomPlugin.Log?.LogWarning("[TableDrawer028] Missing " + row + "/" + side);
                    continue;
                }
                string label = rows[row] + " " + (side == 0 ? "왼쪽" : "오른쪽") + " 서랍";
                CozyInteractiveDrawer drawer = Attach(root, label, Vector3.forward, false, Vector3.zero, 0f, parts);
                if (drawer == null) continue;
                drawer.networkedTableDrawer = true;
                // The left side uses row indices 0 to 2 and the right side uses 19 to 21.
                // AddTableDrawerStorage computes the same value for its storage name.
                drawer.tableDrawerIndex = side == 0 ? row : 19 + row;
                drawer.hideOpenTriggerWhileHoldingItem = true;
                // The tray must come first, because AddTableDrawerStorage finds the tray's
                // DrawerBottom child to use as its floor collider.
                AddTableDrawerTray(drawer.transform, row, side);
                AddTableDrawerStorage(drawer, row, side, label);
            }
        }

        /// <summary>
        /// Builds an open box inside each drawer. bottomY = 0.135 + 0.238 * row gives 0.135, 0.373
        /// and 0.611. The side walls sit at centerX ± 0.3135, half the 0.627 bottom width. The
        /// walls are 0.195 tall and centred 0.097 above the bottom.
        /// </summary>
        private static void AddTableDrawerTray(Transform pivot, int row, int side)
        {
            float bottomY = 0.135f + 0.238f * row;
            float centerX = side == 0 ? -0.3275f : 0.3275f;
            Material interiorMaterial = null;
            // The material is read from the first renderer under the pivot before any panel
            // exists, so it comes from a desk piece. If none is found, the primitives keep their
            // default material.
            var renderer = pivot.GetComponentInChildren<MeshRenderer>();
            if (renderer != null) interiorMaterial = renderer.sharedMaterial;
            AddTrayPanel(pivot, "DrawerBottom_" + row + "_" + side, new Vector3(centerX, bottomY, -0.025f), new Vector3(0.627f, 0.018f, 0.41f), interiorMaterial);
            AddTrayPanel(pivot, "DrawerBack_" + row + "_" + side, new Vector3(centerX, bottomY + 0.097f, -0.225f), new Vector3(0.627f, 0.195f, 0.014f), interiorMaterial);
            AddTrayPanel(pivot, "DrawerLeft_" + row + "_" + side, new Vector3(centerX - 0.3135f, bottomY + 0.097f, -0.025f), new Vector3(0.014f, 0.195f, 0.41f), interiorMaterial);
            AddTrayPanel(pivot, "DrawerRight_" + row + "_" + side, new Vector3(centerX + 0.3135f, bottomY + 0.097f, -0.025f), new Vector3(0.014f, 0.195f, 0.41f), interiorMaterial);
        }

        private static void AddTrayPanel(Transform parent, string name, Vector3 position, Vector3 dimensions, Material material)
        {
            var panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            panel.name = name;
            panel.transform.SetParent(parent, false);
            panel.transform.localPosition = position;
            panel.transform.localScale = dimensions;

            var modelCollider = panel.GetComponent<Collider>();
            // Only the bottom keeps its collider, turned into a trigger on layer 2, which Unity
            // reserves for Ignore Raycast. It is the floor the storage aims at.
            if (name.StartsWith("DrawerBottom_", System.StringComparison.Ordinal))
            {
                panel.layer = 2;
                if (modelCollider is BoxCollider boxCollider) boxCollider.isTrigger = true;
            }
            else if (modelCollider != null)
            {
                // The walls lose their colliders at once and stay purely visual.
                Object.DestroyImmediate(modelCollider);
            }

            var panelRenderer = panel.GetComponent<MeshRenderer>();
            if (panelRenderer != null && material != null) panelRenderer.sharedMaterial = material;
        }
        /// <summary>
        /// Recomputes the tray's bottomY and centerX, so these formulas must match
        /// AddTableDrawerTray. The shelf surface at bottomY + 0.011 sits just above the 0.018-thick
        /// bottom panel, whose top is bottomY + 0.009.
        /// </summary>
        private static void AddTableDrawerStorage(CozyInteractiveDrawer drawer, int row, int side, string label)
        {
            if (drawer == null) return;
            float bottomY = 0.135f + 0.238f * row;
            float centerX = side == 0 ? -0.3275f : 0.3275f;
            int networkIndex = side == 0 ? row : 19 + row;
            var storage = new GameObject("CozyCabinetStorage_drawer_" + networkIndex);
            storage.transform.SetParent(drawer.transform, false);
            storage.transform.localPosition = new Vector3(centerX, bottomY + 0.097f, -0.025f);
            int interactableLayer = LayerMask.NameToLayer("InteractableObject");
            storage.layer = interactableLayer < 0 ? 0 : interactableLayer;
            storage.tag = "InteractTrigger";
            var trigger = storage.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(0.55f, 0.18f, 0.38f);
            var interact = storage.AddComponent<InteractTrigger>();
            interact.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.oneHandedItemAllowed = true;
            interact.twoHandedItemAllowed = true;
            interact.holdInteraction = false;

            var cabinet = storage.AddComponent<CozyCabinetStorageSide>();
            cabinet.side = "drawer_" + networkIndex;
            cabinet.title = label;
            cabinet.visualRoot = drawer.transform;
            cabinet.hingedDoor = drawer;
            cabinet.useDrawerSurfaceAiming = true;
            var drawerBottom = drawer.transform.Find("DrawerBottom_" + row + "_" + side);
            // If the tray bottom was not created, the floor collider is left null.
            cabinet.drawerFloorCollider = drawerBottom != null ? drawerBottom.GetComponent<BoxCollider>() : null;
            cabinet.capacity = 5;
            cabinet.localShelfCenter = new Vector3(centerX, bottomY + 0.011f, -0.025f);
            cabinet.localShelfHalfWidth = 0.27f;
            cabinet.localShelfBackZ = -0.205f;
            cabinet.localShelfFrontZ = 0.155f;
        }

        /// <summary>
        /// Adds storage behind a cabinet door that was already attached. It searches inactive
        /// children too and takes the first hinged drawer whose drawerName equals doorName. A
        /// sliding drawer with the same label is ignored.
        /// </summary>
        internal static void AddCabinetStorage(
            GameObject root,
            float centerX,
            float centerY,
            float faceZ,
            float width,
            float height,
            string doorName,
            string side,
            string label)
        {
            CozyInteractiveDrawer door = null;
            foreach (var candidate in root.GetComponentsInChildren<CozyInteractiveDrawer>(true))
            {
                if (candidate.rotateOnHinge && candidate.drawerName == doorName)
                {
                    door = candidate;
                    break;
                }
            }
            if (door == null)
            {
                CozyRoomPlugin.Log?.LogWarning("[Cabinet2469] Missing hinged door: " + root.name + " " + doorName);
                return;
            }

            var storage = new GameObject("CozyCabinetStorage_" + side);
            // The storage and its visualRoot both use CzCabRoot(root), so localShelfCenter and the
            // Z limits are in that transform's space.
            storage.transform.SetParent(CozyRoomRuntime.CzState.CzCabRoot(root), false);
            storage.transform.localPosition = new Vector3(centerX, centerY, faceZ);
            int interactableLayer = LayerMask.NameToLayer("InteractableObject");
            storage.layer = interactableLayer < 0 ? 0 : interactableLayer;
            storage.tag = "InteractTrigger";
            var trigger = storage.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(width, height, 0.085f);
            var interact = storage.AddComponent<InteractTrigger>();
            interact.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.oneHandedItemAllowed = true;
            interact.twoHandedItemAllowed = true;
            interact.holdInteraction = false;

            var cabinet = storage.AddComponent<CozyCabinetStorageSide>();
            cabinet.side = side;
            cabinet.title = label;
            cabinet.visualRoot = CozyRoomRuntime.CzState.CzCabRoot(root);
            cabinet.hingedDoor = door;
            cabinet.capacity = CozyRoomRuntime.CzState.CzCabCap(8);
            // The shelf centre sits 0.075 behind the trigger face, and its height is 0.110 plus
            // the CzState offset. For faceZ = -0.017 that gives z = -0.092.
            cabinet.localShelfCenter = new Vector3(
                centerX,
                0.110f + CozyRoomRuntime.CzState.czCabYOff,
                faceZ - 0.075f
            );
            // A 0.39 width gives a half width of 0.18. The front limit is faceZ - 0.065 and the
            // back limit is faceZ - 0.265, each further shifted by its CzState offset.
            cabinet.localShelfHalfWidth = width * 0.5f - 0.015f;
            cabinet.localShelfFrontZ = faceZ - (0.065f + CozyRoomRuntime.CzState.czCabFrontOff);
            cabinet.localShelfBackZ = faceZ - (0.265f + CozyRoomRuntime.CzState.czCabBackOff);
            CozyRoomPlugin.Log?.LogInfo(
                "[Cabinet2471] Aimed placement on original cabinet " + root.name + " " + side
                + " 8 slots; open-door E storage"
            );
        }

        /// <summary>
        /// Exact name match only, so the _Left and _Right children created from these meshes are
        /// not reported as combined.
        /// </summary>
        public static bool IsCombinedFaucetDoorMesh(string name)
        {
            return name == "Furniture_Door_Wood_M_White_wood_0"
                || name == "Furniture_Door_Hands_M_Chrome_0";
        }

        /// <summary>
        /// Splits the ORIGINAL combined faucet door meshes into matching left and
        /// right doors.
        /// </summary>
        public static bool AddSplitFaucetDoorMeshes(GameObject root, string name, Mesh original, Material originalMaterial)
        {
            // Any missing input, or a name other than the two combined door meshes, returns false
            // with nothing added.
            if (root == null || original == null || originalMaterial == null || !IsCombinedFaucetDoorMesh(name))
                return false;

            Vector3[] vertices = original.vertices;
            Vector2[] uv = original.uv;
            Vector3[] normals = original.normals;
            int[] triangles = original.triangles;
            var left = new List<int>();
            var right = new List<int>();

            // Split whole triangles only; a triangle crossing X=0 aborts the split.
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                // The comparisons are strict, so a vertex at exactly x = 0 also aborts the split.
                // Since children are only created after the loop, an abort leaves root unchanged.
                bool everyLeft = vertices[a].x < 0f && vertices[b].x < 0f && vertices[c].x < 0f;
                bool everyRight = vertices[a].x > 0f && vertices[b].x > 0f && vertices[c].x > 0f;
                if (!everyLeft && !everyRight)
                {
                    CozyRoomPlugin.Log?.LogWarning("[CozyDrawers] Cannot split original faucet mesh safely: " + name);
                    return false;
                }
                var list = everyLeft ? left : right;
                list.Add(a); list.Add(b); list.Add(c);
            }
            // Both doors must receive at least one triangle, or nothing is created.
            if (left.Count == 0 || right.Count == 0) return false;

            var leftMesh = BuildFaucetSideMesh(name + "_Left", vertices, uv, normals, left);
            var rightMesh = BuildFaucetSideMesh(name + "_Right", vertices, uv, normals, right);
            AddFaucetPart(root, name + "_Left", leftMesh, originalMaterial);
            AddFaucetPart(root, name + "_Right", rightMesh, originalMaterial);
            CozyRoomPlugin.Log?.LogInfo("[CozyDrawers] Split " + name + " into independent faucet cabinet doors: " + (left.Count / 3) + " left + " + (right.Count / 3) + " right triangles");
            return true;
        }

        /// <summary>
        /// Compacts one side's triangles into a standalone mesh. The first time an old index is
        /// seen it gets the next new index, so vertices that triangles shared stay shared. Example:
        /// indices [5,7,9,7,9,11] become vertices from 5, 7, 9 and 11, with triangles
        /// [0,1,2,1,2,3].
        /// </summary>
        private static Mesh BuildFaucetSideMesh(string name, Vector3[] sourceVertices, Vector2[] sourceUv, Vector3[] sourceNormals, List<int> sourceTriangles)
        {
            var remap = new Dictionary<int, int>();
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var tris = new List<int>(sourceTriangles.Count);
            foreach (int old in sourceTriangles)
            {
                if (!remap.TryGetValue(old, out int next))
                {
                    next = verts.Count;
                    remap.Add(old, next);
                    verts.Add(sourceVertices[old]);
                    uvs.Add(sourceUv[old]);
                    normals.Add(sourceNormals[old]);
                }
                tris.Add(next);
            }
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetNormals(normals);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The part is placed at the root's local origin, so the split door keeps the position the
        /// combined mesh had in mesh space.
        /// </summary>
        private static void AddFaucetPart(GameObject root, string name, Mesh mesh, Material material)
        {
            var part = new GameObject(name);
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Storage is added only when Attach succeeds. storageIndex becomes both the storage name
        /// suffix and the drawer's network index.
        /// </summary>
        internal static void AttachSlidingFromNames(GameObject root, string label, Vector3 direction, int storageIndex, params string[] names)
        {
            var parts = FindParts(root, names);
            if (parts == null) return;
            var drawer = Attach(root, label, direction, false, Vector3.zero, 0f, parts);
            if (drawer != null)
                AttachOriginalDeskDrawerStorage(drawer, storageIndex, label, parts);
        }

        /// <summary>
        /// The hinge lies at y = 0 in root space. Hinged doors get no storage here;
        /// AddCabinetStorage adds it separately.
        /// </summary>
        internal static void AttachHingedFromNames(GameObject root, string label, float hingeX, float hingeZ, float openedYDegrees, params string[] names)
        {
            var parts = FindParts(root, names);
            if (parts == null) return;
            Attach(root, label, Vector3.forward, true, new Vector3(hingeX, 0f, hingeZ), openedYDegrees, parts);
        }

        /// <summary>
        /// All or nothing: the first missing name logs a warning and returns null, so no drawer is
        /// half built. Transform.Find with a name that has no '/' checks only direct children.
        /// </summary>
        private static List<Transform> FindParts(GameObject root, params string[] names)
        {
            if (root == null) return null;
            var parts = new List<Transform>();
            foreach (string name in names)
            {
                var found = root.transform.Find(name);
                if (found == null)
                {
                    CozyRoomPlugin.Log?.LogWarning("[CozyDrawers] Missing original part " + name + " on " + root.name);
                    return null;
                }
                parts.Add(found);
            }
            return parts;
        }

        /// <summary>
        /// Fits storage to the union of the parts' mesh-space bounds. Example: bounds x from -0.25
        /// to 0.25, z from -0.2 to 0.2 and height 0.2 give a half width of 0.205, a depth from
        /// -0.155 to 0.155, and a trigger height of 0.165.
        /// </summary>
        private static void AttachOriginalDeskDrawerStorage(CozyInteractiveDrawer drawer, int networkIndex, string label, List<Transform> originalParts)
        {
            if (drawer == null || originalParts == null || originalParts.Count == 0) return;
            bool initialized = false;
            Bounds visibleBounds = default(Bounds);
            foreach (var part in originalParts)
            {
                var filter = part != null ? part.GetComponent<MeshFilter>() : null;
                if (filter == null || filter.sharedMesh == null) continue;
                if (!initialized)
                {
                    visibleBounds = filter.sharedMesh.bounds;
                    initialized = true;
                }
                else
                {
                    visibleBounds.Encapsulate(filter.sharedMesh.bounds);
                }
            }
            // Bounds under 0.1 in X or Z produce no storage. The drawer then also keeps its
            // network flags unset, because those are assigned only at the end.
            if (!initialized || visibleBounds.size.x < 0.1f || visibleBounds.size.z < 0.1f) return;

            float floorY = visibleBounds.min.y + 0.023f;
            float centerX = visibleBounds.center.x;
            float centerZ = visibleBounds.center.z;
            // The inset is 0.045 per side, but the half width never drops below 0.04.
            float innerHalfW = Mathf.Max(0.04f, visibleBounds.extents.x - 0.045f);
            float insideZ = visibleBounds.min.z + 0.045f;
            float frontZ = visibleBounds.max.z - 0.045f;
            // A drawer too shallow for the 0.045 insets at front and back has no usable floor.
            if (frontZ <= insideZ) return;

            int interactableLayer = LayerMask.NameToLayer("InteractableObject");
            if (interactableLayer < 0) interactableLayer = 0;

            var aimFloorObject = new GameObject("DeskDrawerFloor_" + networkIndex);
            aimFloorObject.transform.SetParent(drawer.transform, false);
            aimFloorObject.transform.localPosition = new Vector3(centerX, floorY, centerZ);
            // Layer 2 is Ignore Raycast.
            aimFloorObject.layer = 2;
            var aimFloor = aimFloorObject.AddComponent<BoxCollider>();
            aimFloor.isTrigger = true;
            aimFloor.size = new Vector3(innerHalfW * 2, 0.008f, (frontZ - insideZ));

            var storageObject = new GameObject("CozyCabinetStorage_desk_drawer_" + networkIndex);
            storageObject.transform.SetParent(drawer.transform, false);
            // The trigger height is the mesh height minus 0.035, clamped to 0.11 to 0.25. It is
            // centred half that height above the floor, so its bottom rests on floorY.
            float triggerHeight = Mathf.Clamp(visibleBounds.size.y - 0.035f, 0.11f, 0.25f);
            storageObject.transform.localPosition = new Vector3(centerX, floorY + triggerHeight * 0.5f, centerZ);
            storageObject.layer = interactableLayer;
            storageObject.tag = "InteractTrigger";
            var trigger = storageObject.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(innerHalfW * 2, triggerHeight, frontZ - insideZ);

            var interact = storageObject.AddComponent<InteractTrigger>();
            interact.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.oneHandedItemAllowed = true;
            interact.twoHandedItemAllowed = true;
            interact.holdInteraction = false;

            var cabinet = storageObject.AddComponent<CozyCabinetStorageSide>();
            cabinet.side = "drawer_" + networkIndex;
            cabinet.title = label;
            cabinet.visualRoot = drawer.transform;
            cabinet.hingedDoor = drawer;
            cabinet.useDrawerSurfaceAiming = true;
            cabinet.useItemRestingPose = true;
            cabinet.drawerFloorCollider = aimFloor;
            cabinet.capacity = 5;
            cabinet.localShelfCenter = new Vector3(centerX, floorY, centerZ);
            cabinet.localShelfHalfWidth = innerHalfW;
            cabinet.localShelfBackZ = insideZ;
            cabinet.localShelfFrontZ = frontZ;
            // The network flags are set only after all storage exists, tying them to a drawer that
            // has storage.
            drawer.networkedTableDrawer = true;
            drawer.tableDrawerIndex = networkIndex;
            drawer.hideOpenTriggerWhileHoldingItem = true;
        }

        /// <summary>
        /// Makes a new child from the given mesh, so the group needs no existing transform.
        /// </summary>
        public static void AttachPinkGroup(GameObject root, string groupName, Mesh mesh, Material mat, string label)
        {
            if (root == null || mesh == null || mat == null) return;
            var part = new GameObject("Original_" + groupName);
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = mat;
            var parts = new List<Transform> { part.transform };
            var drawer = Attach(root, label, Vector3.forward, false, Vector3.zero, 0f, parts);
            if (drawer == null) return;
            // Only the groups Object_102, 104, 106 and 108 map to storage indices 11 to 14. Any
            // other group gets a drawer with no storage or network flags.
            int storageIndex = groupName == "Object_102" ? 11
                : groupName == "Object_104" ? 12
                : groupName == "Object_106" ? 13
                : groupName == "Object_108" ? 14 : -1;
            if (storageIndex >= 0)
                AttachOriginalDeskDrawerStorage(drawer, storageIndex, label, parts);
        }

        /// <summary>
        /// Shared builder for every drawer and door. It unions the parts' mesh bounds, reparents
        /// the parts under a new pivot, sets up the closed and open poses, and adds the E trigger
        /// just outside the front face. Sliding drawers use hinge = zero, so the pivot sits at the
        /// root origin.
        /// </summary>
        private static CozyInteractiveDrawer Attach(GameObject root, string label, Vector3 direction, bool hinged, Vector3 hinge, float openDegrees, List<Transform> parts)
        {
            if (parts == null || parts.Count == 0) return null;
            bool initialized = false;
            Bounds bounds = default(Bounds);
            foreach (Transform t in parts)
            {
                var filter = t.GetComponent<MeshFilter>();
                // Any part without a mesh aborts before anything is reparented, so the root stays
                // unchanged.
                if (filter == null || filter.sharedMesh == null) return null;
                var partBounds = filter.sharedMesh.bounds;
                if (!initialized)
                {
                    bounds = partBounds;
                    initialized = true;
                }
                else
                {
                    bounds.Encapsulate(partBounds);
                }
            }
            if (!initialized) return null;

            var visualPivot = new GameObject((hinged ? "CozyHingedDoor_" : "CozyDrawer_") + label);
            visualPivot.transform.SetParent(root.transform, false);
            visualPivot.transform.localPosition = hinge;
            foreach (Transform t in parts)
            {
                // With worldPositionStays false, local values carry over. Hinged parts are set to
                // -hinge, which places them at the root origin while the pivot sits on the hinge.
                t.SetParent(visualPivot.transform, false);
                if (hinged) t.localPosition = -hinge;
            }

            var drawer = visualPivot.AddComponent<CozyInteractiveDrawer>();
            drawer.drawerName = label;
            // A sliding drawer moves from zero to direction * Travel with no rotation. A hinged
            // door keeps its position and rotates from identity to openDegrees about Y.
            drawer.closedLocalPos = hinge;
            drawer.openLocalPos = hinged ? hinge : direction.normalized * Travel;
            drawer.rotateOnHinge = hinged;
            drawer.closedLocalRotation = Quaternion.identity;
            drawer.openLocalRotation = hinged ? Quaternion.Euler(0f, openDegrees, 0f) : Quaternion.identity;

            int interactableLayer = LayerMask.NameToLayer("InteractableObject");
            if (interactableLayer < 0) interactableLayer = 0;
            var triggerObject = new GameObject(hinged ? "CabinetDoor_Interact_E" : "Drawer_Interact_E");
            triggerObject.transform.SetParent(visualPivot.transform, false);
            triggerObject.layer = interactableLayer;
            triggerObject.tag = "InteractTrigger";
            Vector3 triggerCenter = bounds.center;
            // The trigger sits 0.035 beyond whichever Z face the direction points to. Hinged doors
            // always pass forward, so theirs goes past max Z.
            triggerCenter.z = direction.z > 0f ? bounds.max.z + 0.035f : bounds.min.z - 0.035f;
            // The bounds are in root space at the pivot's origin, so subtracting hinge converts
            // the centre into pivot space.
            triggerObject.transform.localPosition = triggerCenter - hinge;
            var triggerCollider = triggerObject.AddComponent<BoxCollider>();
            triggerCollider.isTrigger = true;
            // Width is 84% of the bounds and height 90%, clamped. A 0.5-wide drawer gets a
            // 0.42-wide trigger, and a 2-wide one is capped at 1.35.
            triggerCollider.size = new Vector3(
                Mathf.Clamp(bounds.size.x * 0.84f, 0.18f, 1.35f),
                Mathf.Clamp(bounds.size.y * 0.90f, 0.12f, 0.60f),
                0.12f
            );

            var interact = triggerObject.AddComponent<InteractTrigger>();
            interact.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            interact.interactable = true;
            interact.holdInteraction = false;
            interact.oneHandedItemAllowed = true;
            interact.twoHandedItemAllowed = true;
            // Receives the finished trigger before it is registered with the drawer.
            CozyRoomRuntime.CzState.CzDoorTriggerInDoorway(interact.gameObject, root, drawer, hinged);

            drawer.RegisterTrigger(interact);
            return drawer;
        }
    }
}
