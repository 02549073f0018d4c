/*
 * Loads furniture models from a custom binary mesh file and a pipe-separated material list in an
 * Assets/Desks folder beside the assembly, caching each model by short name. Spawn maps an item
 * id, which may carry a _rug_m or _rug_l size suffix, to a short name and display name. It then
 * loads the model and creates one child per mesh, except where drawer and fridge helpers take a
 * mesh over. Next it calls the setup helpers for doors, drawers, storage and tables. Finally it
 * adds a box collider sized from the combined mesh bounds and adjusts it for shelves, seats,
 * fridges and rugs. IsSupported answers whether an id belongs to a fixed list or is known as extra
 * furniture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace CozyRoom
{
    internal static class CozyImportedFurniture
    {
        /// <summary>
        /// Result of one load. meshes, names and materials are parallel arrays sharing the same
        /// index, and bounds encloses all meshes in model space.
        /// </summary>
        internal sealed class Model
        {
            public Mesh[] meshes;
            public string[] names;
            public Material[] materials;
            public Bounds bounds;
        }

        /// <summary>
        /// Keyed by short name with case-sensitive comparison. Failed loads are not stored, so a
        /// later call reads the files again.
        /// </summary>
        private static readonly Dictionary<string, Model> loaded =
            new Dictionary<string, Model>(StringComparer.Ordinal);
        private static readonly string folder = Path.Combine(
            Path.GetDirectoryName(typeof(CozyImportedFurniture).Assembly.Location),
            "Assets", "Desks");

        /// <summary>
        /// Reads a length-prefixed UTF-8 string: a little-endian int32 followed by that many bytes.
        /// Lengths outside 1..250 are rejected, so names can never be empty.
        /// </summary>
        private static string ReadName(BinaryReader br)
        {
            int length = br.ReadInt32();
            if (length < 1 || length > 250)
                throw new InvalidDataException("Bad imported GLB string length");
            byte[] bytes = br.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream rather than throwing, so a
            // short read becomes an error here.
            if (bytes.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Returns the cached model, or builds one from "Cozy"+shortName with .cmat and .cwm1
        /// extensions. Example: "BeanBag" reads CozyBeanBag.cmat and CozyBeanBag.cwm1. Any
        /// exception is logged and null is returned.
        /// </summary>
        internal static Model LoadModel(string shortName)
        {
            Model cached;
            if (loaded.TryGetValue(shortName, out cached)) return cached;
            try
            {
                string prefix = "Cozy" + shortName;
                var materialLookup = new Dictionary<string, Material>(StringComparer.Ordinal);
                // Each non-blank line holds name|texture|r|g|b|a, and an empty texture field means
                // colour only. A later line with the same name replaces the earlier entry.
                foreach (string line in File.ReadAllLines(Path.Combine(folder, prefix + ".cmat")))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] f = line.Split('|');
                    if (f.Length != 6)
                        throw new InvalidDataException("Bad imported GLB material entry");
                    // Invariant culture keeps "0.5" parsing the same on systems that use a comma
                    // as the decimal separator.
                    var color = new Color(
                        float.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture),
                        float.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture),
                        float.Parse(f[4], System.Globalization.CultureInfo.InvariantCulture),
                        float.Parse(f[5], System.Globalization.CultureInfo.InvariantCulture));
                    Texture2D texture = null;
                    if (!string.IsNullOrEmpty(f[1]))
                    {
                        // The 2×2 size is only a starting point; LoadImage resizes the texture to
                        // the image's dimensions.
                        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!ImageConversion.LoadImage(texture,
                            File.ReadAllBytes(Path.Combine(folder, f[1]))))
                            throw new InvalidDataException(
                                "Texture could not be loaded: " + f[1]);
                        texture.name = f[1];
                    }
                    // All materials are built before any mesh is read, so mesh entries can refer
                    // to them by name.
                    materialLookup[f[0]] = CozyRoomManager.CreateHDRPMaterial(
                        color, texture, null, 0f);
                }

                string meshPath = Path.Combine(folder, prefix + ".cwm1");
                var meshes = new List<Mesh>();
                var names = new List<string>();
                var materials = new List<Material>();
                // hasBounds lets the first mesh replace this zero box, so the origin is not swept
                // into the bounds by accident.
                Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
                bool hasBounds = false;
                using (var stream = File.OpenRead(meshPath))
                using (var br = new BinaryReader(stream))
                {
                    // Header layout: a 4-byte ASCII signature, an int32 version that must be 1,
                    // and an int32 mesh count from 1 to 512.
                    if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "CWN1")
                        throw new InvalidDataException("Bad GLB mesh signature");
                    int version = br.ReadInt32();
                    int meshCount = br.ReadInt32();
                    if (version != 1 || meshCount < 1 || meshCount > 512)
                        throw new InvalidDataException("Bad GLB mesh count");
                    // Each mesh record holds a name, a material name, a vertex count, then five
                    // floats per vertex (position xyz, uv), then an index count and int32 indices.
                    for (int m = 0; m < meshCount; m++)
                    {
                        string name = ReadName(br);
                        string materialName = ReadName(br);
                        int vertexCount = br.ReadInt32();
                        // These limits cap allocations before reading. Example: 1,000 vertices use
                        // 20,000 bytes of vertex data.
                        if (vertexCount < 3 || vertexCount > 500000)
                            throw new InvalidDataException("Bad GLB vertex count");
                        Vector3[] vertices = new Vector3[vertexCount];
                        Vector2[] uv = new Vector2[vertexCount];
                        for (int v = 0; v < vertexCount; v++)
                        {
                            vertices[v] = new Vector3(
                                br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                            uv[v] = new Vector2(br.ReadSingle(), br.ReadSingle());
                        }
                        int indexCount = br.ReadInt32();
                        // The count must be a multiple of three, one triangle per three indices,
                        // and every index must fall inside the vertex range.
                        if (indexCount < 3 || indexCount > 2000000 ||
                            indexCount % 3 != 0)
                            throw new InvalidDataException("Bad GLB face count");
                        int[] triangles = new int[indexCount];
                        for (int i = 0; i < indexCount; i++)
                        {
                            triangles[i] = br.ReadInt32();
                            if (triangles[i] < 0 || triangles[i] >= vertexCount)
                                throw new InvalidDataException("Bad GLB index");
                        }

                        var mesh = new Mesh();
                        mesh.name = name;
                        // 32-bit indices are needed because the vertex limit of 500,000 goes past
                        // the 65,535 that 16-bit indices can address.
                        mesh.indexFormat = IndexFormat.UInt32;
                        mesh.vertices = vertices;
                        mesh.uv = uv;
                        mesh.triangles = triangles;
                        // Normals are computed because the format stores none.
                        mesh.RecalculateNormals();
                        mesh.RecalculateBounds();
                        meshes.Add(mesh);
                        names.Add(name);
                        Material one;
                        // A mesh naming a material that is absent from the .cmat file fails the
                        // whole model.
                        if (!materialLookup.TryGetValue(materialName, out one))
                            throw new InvalidDataException(
                                "Missing original GLB material: " + materialName);
                        materials.Add(one);
                        if (!hasBounds)
                        {
                            bounds = mesh.bounds;
                            hasBounds = true;
                        }
                        else bounds.Encapsulate(mesh.bounds);
                    }
                }

                var model = new Model {
                    meshes = meshes.ToArray(),
                    names = names.ToArray(),
                    materials = materials.ToArray(),
                    bounds = bounds
                };
                // Stored only after every mesh and material has been read.
                loaded.Add(shortName, model);
                CozyRoomPlugin.Log?.LogInfo("[CozyImportedFurniture] Loaded original GLB " +
                    shortName + ": " + meshes.Count + " meshes");
                return model;
            }
            catch (Exception ex)
            {
                CozyRoomPlugin.Log?.LogError("[CozyImportedFurniture] " + shortName +
                    " could not load: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Drops the last two characters of size-suffixed rug ids: "cozy_white_rug_m" becomes
        /// "cozy_white_rug". Null and empty ids pass through unchanged.
        /// </summary>
        private static string BaseRugId(string id)
        {
            if (string.IsNullOrEmpty(id)) return id;
            if (id.EndsWith("_rug_m", StringComparison.Ordinal) ||
                id.EndsWith("_rug_l", StringComparison.Ordinal))
                return id.Substring(0, id.Length - 2);
            return id;
        }

        /// <summary>
        /// Extra-furniture ids are accepted first; otherwise the size suffix is removed so that
        /// sized rugs match their base id.
        /// </summary>
        public static bool IsSupported(string id)
        {
            if (CozyRoomRuntime.CzState.CzExtraFurnitureStem(id) != null) return true;
            id = BaseRugId(id);
            return id == "cozy_white_desk" || id == "cozy_office_desk" ||
                id == "cozy_pink_bed" || id == "cozy_basic_bed" ||
                id == "cozy_whitewood_bed" || id == "cozy_2f_bed" ||
                id == "cozy_white_bed" ||
                id == "cozy_sofa_3230" || id == "cozy_sofa_couch" ||
                id == "cozy_basic_sofa_new" || id == "cozy_sofa_chair" ||
                id == "cozy_bean_bag" ||
                id == "cozy_retro_fridge" ||
                id == "cozy_pink_sofa" || id == "cozy_white_sofa" ||
                id == "cozy_sky_blue_sofa" ||
                id == "cozy_white_rug" || id == "cozy_blue_check_rug" ||
                id == "cozy_wrinkled_rug" ||
                id == "cozy_bath" || id == "cozy_toilet" ||
                id == "cozy_toilet_paper_holder" || id == "cozy_washing_machine" ||
                id == "cozy_sink_with_cabinet" || id == "cozy_sink_with_faucet" ||
                id == "cozy_book_shelf_b" || id == "cozy_room_shelves" ||
                id == "cozy_table_furniture" || id == "cozy_wall_shelf" ||
                id == "cozy_white_shelf" || id == "cozy_wooden_display_shelves";
        }

        /// <summary>
        /// Returns null for a null parent, an unknown id or a failed model load; otherwise the new
        /// object is parented with local coordinates kept.
        /// </summary>
        public static GameObject Spawn(string id, Transform parent)
        {
            if (parent == null) return null;
            // Size is read from the suffix before BaseRugId strips it: _m scales by 1.45, _l by 2,
            // and anything else by 1.
            float rugScale = id != null && id.EndsWith("_rug_m", StringComparison.Ordinal) ? 1.45f :
                id != null && id.EndsWith("_rug_l", StringComparison.Ordinal) ? 2f : 1f;
            // The suffix label is appended only in the three rug cases below.
            string rugSuffix = rugScale == 1.45f ? " M" : rugScale == 2f ? " L" : " S";
            id = BaseRugId(id);
            string shortName;
            string displayName;
            switch (id)
            {
                case "cozy_book_shelf_b":
                    shortName = "BookShelfB"; displayName = "Book Shelf B"; break;
                case "cozy_room_shelves":
                    shortName = "RoomShelves"; displayName = "Room Shelves"; break;
                case "cozy_table_furniture":
                    shortName = "TableFurniture"; displayName = "Table Furniture"; break;
                case "cozy_wall_shelf":
                    shortName = "WallShelf"; displayName = "Wall Shelf"; break;
                case "cozy_white_shelf":
                    shortName = "WhiteShelf"; displayName = "White Shelf"; break;
                case "cozy_wooden_display_shelves":
                    shortName = "WoodenDisplayShelves"; displayName = "Wooden Display Shelves"; break;
                case "cozy_coffee_table_marina":
                    shortName = "CoffeeTableMarina"; displayName = "Coffee Table Marina"; break;
                case "cozy_kitchen_table":
                    shortName = "KitchenTable"; displayName = "Kitchen Table"; break;
                case "cozy_kumo_white_coffee_table":
                    shortName = "KumoWhiteCoffeeTable"; displayName = "Kumo White Coffee Table"; break;
                case "cozy_round_table":
                    shortName = "RoundTable"; displayName = "Round Table"; break;
                case "cozy_table_simple":
                    shortName = "Table"; displayName = "Table"; break;
                case "cozy_table_tablecloth":
                    shortName = "TableWithTablecloth"; displayName = "Table with Tablecloth"; break;
                case "cozy_table_canteen_chair":
                    shortName = "CanteenTableWithChair"; displayName = "Canteen Table and Chair"; break;
                case "cozy_white_coffee_table":
                    shortName = "WhiteCoffeeTable"; displayName = "White Coffee Table"; break;
                case "cozy_bath":
                    shortName = "Bath"; displayName = "Bath"; break;
                case "cozy_toilet_paper_holder":
                    shortName = "ToiletPaperHolder"; displayName = "Toilet Paper Holder"; break;
                case "cozy_toilet":
                    shortName = "Toilet"; displayName = "Basic Toilet"; break;
                case "cozy_washing_machine":
                    shortName = "WashingMachine"; displayName = "Washing Machine"; break;
                case "cozy_sink_with_cabinet":
                    shortName = "SinkWithCabinet"; displayName = "Sink with Cabinet"; break;
                case "cozy_sink_with_faucet":
                    shortName = "SinkWithFaucet"; displayName = "Sink with Faucet"; break;
                case "cozy_white_desk":
                    shortName = "WhiteDesk"; displayName = "White Desk"; break;
                case "cozy_office_desk":
                    shortName = "OfficeDesk"; displayName = "Office Desk"; break;
                case "cozy_pink_bed":
                    shortName = "PinkBed"; displayName = "Pink Bed"; break;
                case "cozy_basic_bed":
                    shortName = "BasicBed"; displayName = "Basic Bed"; break;
                case "cozy_whitewood_bed":
                    shortName = "WhitewoodBed"; displayName = "Whitewood Bed"; break;
                case "cozy_2f_bed":
                    shortName = "2FBed"; displayName = "2F Bed"; break;
                case "cozy_white_bed":
                    shortName = "WhiteBed"; displayName = "White Bed"; break;
                case "cozy_retro_fridge":
                    shortName = "RetroFridge"; displayName = "Retro Fridge"; break;
                case "cozy_sofa_3230":
                    shortName = "Sofa3230"; displayName = "Sofa 3230"; break;
                case "cozy_sofa_couch":
                    shortName = "SofaCouch"; displayName = "Sofa Couch"; break;
                case "cozy_basic_sofa_new":
                    shortName = "BasicSofa"; displayName = "Basic Sofa"; break;
                case "cozy_sofa_chair":
                    shortName = "SofaChair"; displayName = "Sofa Chair"; break;
                case "cozy_bean_bag":
                    shortName = "BeanBag"; displayName = "Bean Bag"; break;
                case "cozy_pink_sofa":
                    shortName = "PinkSofa"; displayName = "Pink Sofa"; break;
                case "cozy_white_sofa":
                    shortName = "WhiteSofa"; displayName = "White Sofa"; break;
                case "cozy_sky_blue_sofa":
                    shortName = "SkyBlueSofa"; displayName = "Sky Blue Sofa"; break;
                case "cozy_white_rug":
                    shortName = "WhiteRug"; displayName = "White Rug" + rugSuffix; break;
                case "cozy_blue_check_rug":
                    shortName = "BlueCheckRug"; displayName = "Blue Check Rug" + rugSuffix; break;
                case "cozy_wrinkled_rug":
                    shortName = "WrinkledRug"; displayName = "Wrinkled Rug" + rugSuffix; break;
                // Ids outside the switch are looked up as extra furniture, which also supplies its
                // own scale in place of the rug scale.
                default:
                    shortName = CozyRoomRuntime.CzState.CzExtraFurnitureStem(id);
                    if (shortName != null)
                    {
                        displayName = CozyRoomRuntime.CzState.CzExtraFurnitureName(id);
                        rugScale = CozyRoomRuntime.CzState.CzExtraFurnitureScale(id);
                    }
                    else { return null; }
                    break;
            }

            Model model = LoadModel(shortName);
            if (model == null) return null;
            var go = new GameObject(displayName);
            go.transform.SetParent(parent, false);
            // Per-model scale correction, multiplied with the rug and shelf scales. Example:
            // "cozy_white_rug_l" gives 2×1×1 = 2. The fridge ignores all three factors and uses a
            // fixed non-uniform scale.
            float modelScale = id == "cozy_bath" ? 0.66f :
                id == "cozy_toilet" ? 1.95f :
                id == "cozy_washing_machine" ? 2.45f :
                id == "cozy_sink_with_cabinet" ? 1.9f :
                id == "cozy_sink_with_faucet" ? 2.3f :
                id == "cozy_toilet_paper_holder" ? 0.43f : 1f;
            float roomShelfScale = id == "cozy_book_shelf_b" ? 1.25f :
                id == "cozy_room_shelves" ? 1.18f :
                id == "cozy_table_furniture" ? 1.35f :
                id == "cozy_wall_shelf" ? 1.4f :
                id == "cozy_wooden_display_shelves" ? 1.69f : 1f;
            go.transform.localScale = id == "cozy_retro_fridge"
                ? new Vector3(1.03f, 1.12f, 1.03f)
                : Vector3.one * rugScale * modelScale * roomShelfScale;

            // By default each mesh becomes a child with a MeshFilter and MeshRenderer that share
            // the cached mesh and material.
            for (int i = 0; i < model.meshes.Length; i++)
            {
                // The split helper builds its own parts; if it returns false, the mesh falls
                // through and becomes a normal child.
                if (id == "cozy_sink_with_faucet" &&
                    CozyDrawerSetup.IsCombinedFaucetDoorMesh(model.names[i]) &&
                    CozyDrawerSetup.AddSplitFaucetDoorMeshes(
                        go, model.names[i], model.meshes[i], model.materials[i]))
                    continue;
                if (id == "cozy_table_furniture" &&
                    CozyDrawerSetup.AddSplitTableMesh(
                        go, model.names[i], model.meshes[i], model.materials[i]))
                    continue;
                // This fridge mesh is always passed to the crisper-drawer helper and never added
                // as a plain child.
                if (id == "cozy_retro_fridge" && model.names[i] == "RetroFridge_Interior_7")
                {
                    CozyRetroFridgeSetup.AddOriginalCrisperDrawers(go, model.meshes[i]);
                    continue;
                }
                var part = new GameObject(model.names[i]);
                part.transform.SetParent(go.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = model.meshes[i];
                var renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = model.materials[i];
            }
            // These helpers run only after every mesh child has been created.
            if (id == "cozy_retro_fridge") CozyRetroFridgeSetup.AttachDoorsAndStorage(go);
            CozyRoomRuntime.CzState.CzAttachLcDoors(id, go);
            if (id == "cozy_white_desk") CozyDrawerSetup.AttachWhite(go);
            if (id == "cozy_table_furniture") CozyDrawerSetup.AttachTableFurniture(go);
            if (id == "cozy_wooden_display_shelves") CozyDrawerSetup.AttachWoodenDisplayShelves(go);
            if (id == "cozy_sink_with_cabinet") CozyDrawerSetup.AttachSinkWithCabinet(go);
            if (id == "cozy_sink_with_faucet") CozyDrawerSetup.AttachSinkWithFaucet(go);
            CozyShelfStorageSetup.Attach(go, id);
            // One box fits the combined model-space bounds; because it sits on the scaled root, it
            // scales with the model.
            var collider = go.AddComponent<BoxCollider>();
            collider.center = model.bounds.center;
            collider.size = model.bounds.size;
            CozyRoomRuntime.CzState.CzTubHollow(id, go, collider);
            if (id == "cozy_book_shelf_b" || id == "cozy_room_shelves" ||
                id == "cozy_table_furniture" || id == "cozy_wall_shelf" ||
                id == "cozy_white_shelf" || id == "cozy_wooden_display_shelves")
            {
                // For shelf models the box becomes a trigger, and solid collision comes from a
                // non-convex MeshCollider on each mesh child, including inactive ones.
                collider.isTrigger = true;
                foreach (MeshFilter meshFilter in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (meshFilter == null || meshFilter.sharedMesh == null) continue;
                    var meshCollider = meshFilter.gameObject.AddComponent<MeshCollider>();
                    meshCollider.sharedMesh = meshFilter.sharedMesh;
                    meshCollider.convex = false;
                    meshCollider.isTrigger = false;
                }
            }
            bool baseLcSeat = id == "cozy_sofa_3230" || id == "cozy_sofa_couch" ||
                id == "cozy_basic_sofa_new" || id == "cozy_sofa_chair" ||
                id == "cozy_bean_bag";
            bool combinedLcSeat = CozyRoomRuntime.CzState.CzLcSeatId(id);
            bool legacyFridgeLike = CozyRoomRuntime.CzState.CzFridgeLikeEq(id, "cozy_retro_fridge");
            if (baseLcSeat || combinedLcSeat || legacyFridgeLike)
            {
                // Layer 2 is Unity's built-in Ignore Raycast layer; the root box is also made a
                // trigger for seats and fridge-like items.
                go.layer = 2; // Ignore Raycast
                if (baseLcSeat || combinedLcSeat || legacyFridgeLike)
                    collider.isTrigger = true;
                if (id == "cozy_retro_fridge") CozyRetroFridgeSetup.AddHollowShellColliders(go);
            }
            // After stripping, sized rug ids also end in "_rug". Thin rugs get a box at least 0.08
            // tall, centred at least 0.04 up. Example: height 0.01 at centre 0.005 becomes 0.08 at
            // 0.04, so the bottom sits at 0.
            if (id.EndsWith("_rug", StringComparison.Ordinal))
            {
                var rugSize = collider.size;
                rugSize.y = Mathf.Max(rugSize.y, 0.08f);
                collider.size = rugSize;
                var rugCenter = collider.center;
                rugCenter.y = Mathf.Max(rugCenter.y, 0.04f);
                collider.center = rugCenter;
            }
            if (CozyTableSurfaceSetup.IsTable(id))
            {
                // Receives the unscaled model bounds and the root box collider.
                CozyTableSurfaceSetup.Attach(go, id, model.bounds, collider);
            }
            return go;
        }
    }
}
