/*
 * Splits the apartment's wall, ceiling and floor meshes into per-room submeshes and gives each
 * room its own material, so wallpaper and flooring can be chosen room by room.
 * InitializeRoomSurfaces must run first: it stores the root, collects ceilings, and rebuilds each
 * wall and ceiling mesh by clipping its triangles against fixed x, z and height cuts and sorting
 * each piece by the room its centre falls in. It then does the same for the named floor meshes.
 * ApplyWallpaper and ApplyFloor save a choice through CozyComputerManager and rebuild only the
 * material palettes, leaving the geometry alone. The static lists and dictionaries keep the
 * surfaces and their first materials between calls, so palettes can be rebuilt later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Events;

namespace CozyRoom
{
    public static class CozyRoomThemes
    {
        /// <summary>
        /// Room keys in palette order: room index i maps to submesh i + 1 on both walls and floors,
        /// and the keys are also used to read and save choices.
        /// </summary>
        public static readonly string[] RoomIds = { "living", "bathroom", "study", "master1", "small1", "dressing", "living2", "kitchen", "foyer" };
        /// <summary>
        /// Display names, index-aligned with RoomIds.
        /// </summary>
        public static readonly string[] RoomNames = { "거실", "화장실", "서재", "안방 1", "작은방 1", "작은방 드레스룸", "2층거실", "주방", "현관" };
        /// <summary>
        /// Floor objects whose meshes were re-split by SplitFloorTopIntoRoomMaterials, walked again
        /// on every floor refresh.
        /// </summary>
        private static readonly List<GameObject> floorSurfaces = new List<GameObject>();
        /// <summary>
        /// The first material each floor renderer had before splitting, reused as submesh 0 and as
        /// the fallback for rooms with no choice.
        /// </summary>
        private static readonly Dictionary<MeshRenderer, Material> floorBaseMaterials = new Dictionary<MeshRenderer, Material>();
        /// <summary>
        /// Stair tread materials keyed by object name, so treads with the same name share one entry
        /// and the last one registered wins.
        /// </summary>
        private static readonly Dictionary<string, Material> stairBaseMaterials = new Dictionary<string, Material>();

        /// <summary>
        /// Axis-aligned room rectangle from x0 to x1 and z0 to z1, with a floor height that
        /// defaults to 0.04.
        /// </summary>
        private struct RoomArea { public float x0,x1,z0,z1,y; public RoomArea(float a,float b,float c,float d,float height=0.04f){x0=a;x1=b;z0=c;z1=d;y=height;} }
        /// <summary>
        /// A clipping vertex. meshLocal is written into the rebuilt mesh, apartmentLocal (root
        /// space) decides cuts and rooms, and uv is carried through.
        /// </summary>
        private struct Vertex
        {
            public Vector3 meshLocal, apartmentLocal; public Vector2 uv;
            public Vertex(Vector3 l, Vector3 r, Vector2 t) { meshLocal=l; apartmentLocal=r; uv=t; }
            /// <summary>
            /// Unclamped interpolation of all three parts, so new intersection points keep mesh
            /// position, room position and UV in step.
            /// </summary>
            public static Vertex Lerp(Vertex a, Vertex b, float t) { return new Vertex(Vector3.LerpUnclamped(a.meshLocal,b.meshLocal,t), Vector3.LerpUnclamped(a.apartmentLocal,b.apartmentLocal,t), Vector2.LerpUnclamped(a.uv,b.uv,t)); }
        }
        /// <summary>
        /// Wall objects passed in by the caller, re-segmented and re-themed as one set with
        /// ceilings.
        /// </summary>
        private static readonly List<GameObject> walls = new List<GameObject>();
        private static readonly List<GameObject> ceilings = new List<GameObject>();
        /// <summary>
        /// Split planes in root space. They match the x and z edges tested in GetRoom, so each
        /// clipped piece lies inside a single room band.
        /// </summary>
        private static readonly float[] xCuts = { -10f, -2.5f, 2.5f, 6.5f, 10f, 12.7f, 14f };
        private static readonly float[] zCuts = { -6f, -2f, -1f, 0f, 1f, 7.4f, 10f, 21f, 26f };
        /// <summary>
        /// Height below which bathroom walls get the tiled lower material (bin 10) and above which
        /// they get the plain upper material.
        /// </summary>
        private const float BathroomTileHeight = 2.15f;
        private const float LoftFloorHeight = 4.5f;
        /// <summary>
        /// Extra submesh index past the nine room bins (0 is the original material, 1 to 9 are the
        /// rooms). Walls therefore have RoomIds.Length + 2 = 11 submeshes.
        /// </summary>
        private const int BathroomLowerBin = 10;
        /// <summary>
        /// Root transform that every point is measured against. Null means nothing is initialized,
        /// and the refresh paths then return early.
        /// </summary>
        private static GameObject activeRoot;
        private static Texture2D bathroomTilePattern;
        private static Material bathroomUpperMaterial;
        private static Texture2D wood, tile;
        /// <summary>
        /// Returns the rectangle for a room index. Any index without its own case, 7 included,
        /// falls to the default rectangle.
        /// </summary>
        private static RoomArea GetArea(int id)
        {
            switch (id)
            {
                case 0: return new RoomArea(-2.5f,14,-2,10,.04f);
                case 1: return new RoomArea(2.5f,10,-6,-1,.04f);
                case 2: return new RoomArea(-10,-2.5f,-6,-1,.04f);
                case 3: return new RoomArea(-10,-2.5f,-1,10,.04f);
                case 4: return new RoomArea(6.5f,14,10,21,.04f);
                case 5: return new RoomArea(6.5f,14,21,26,.04f);
                case 6: return new RoomArea(-2.5f,12.7f,-1,10,4.515f);
                case 8: return new RoomArea(-2.5f,2.5f,-6,-1,.04f);
                default: return new RoomArea(-2.5f,6.5f,10,26,.04f);
            }
        }
        /// <summary>
        /// Maps a root-space point to a room index, or -1 outside every room. The checks run in
        /// order, so earlier rules win where ranges overlap.
        /// </summary>
        private static int GetRoom(Vector3 localPoint)
        {
            // The loft is tested first because its footprint lies over the living room. Any point
            // above 4.5 m within these bounds is room 6.
            if (localPoint.y > LoftFloorHeight && localPoint.x > -2.55f && localPoint.x < 14.10f && localPoint.z > -1.10f && localPoint.z < 10.10f) return 6;
            if (localPoint.x > -10.2f && localPoint.x < -2.3f && localPoint.z >= -6.2f && localPoint.z < -1f) return 2;
            if (localPoint.x > -10.2f && localPoint.x < -2.3f && localPoint.z >= -1f && localPoint.z <= 10.2f) return 3;
            if (localPoint.x >= 2.5f && localPoint.x < 10.2f && localPoint.z > -6.2f && localPoint.z < -1f) return 1;
            // The strip x -2.5 to 2.5 is split at z = -2: the part below is room 8, and the band
            // from -2 to -1 belongs to room 0. For example (0, 1, -3) gives 8 and (0, 1, -1.5)
            // gives 0.
            if (localPoint.x >= -2.5f && localPoint.x < 2.5f && localPoint.z >= -6.2f && localPoint.z < -2f) return 8;
            if (localPoint.x >= -2.5f && localPoint.x < 2.5f && localPoint.z >= -2f && localPoint.z < -1f) return 0;
            if (localPoint.x > -2.6f && localPoint.x < 14.2f && localPoint.z >= -1f && localPoint.z < 10f) return 0;
            // The kitchen range reaches x 6.55 and is checked before rooms 4 and 5, so the overlap
            // from 6.3 to 6.55 goes to room 7.
            if (localPoint.x > -2.7f && localPoint.x < 6.55f && localPoint.z >= 10f && localPoint.z < 26.2f) return 7;
            if (localPoint.x > 6.3f && localPoint.x < 14.2f && localPoint.z >= 10f && localPoint.z < 21f) return 4;
            if (localPoint.x > 6.3f && localPoint.x < 14.2f && localPoint.z >= 21f && localPoint.z <= 26.2f) return 5;
            return -1;
        }

        /// <summary>
        /// Rebuilds wall and floor palettes from the saved choices. It does nothing before
        /// InitializeRoomSurfaces has set activeRoot.
        /// </summary>
        public static void ReapplyCurrentSelections()
        {
            if (activeRoot == null) return;
            RefreshWallMaterialsForSelection();
            RefreshFloorMaterialsForSelection();
        }

        /// <summary>
        /// The order matters. Ceilings must be collected before RefreshWallMaterials, which checks
        /// membership in the list. The tile pattern must exist before any palette uses it. Floors
        /// must be registered before the floor refresh can find their base materials.
        /// </summary>
        public static void InitializeRoomSurfaces(GameObject root, List<GameObject> originalWalls, Texture2D woodTexture, Texture2D tileTexture)
        {
            activeRoot = root;
            walls.Clear(); walls.AddRange(originalWalls);
            ceilings.Clear();
            // Includes inactive children. Only objects with both a MeshRenderer and a MeshFilter
            // count as ceilings.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                string name = t.name;
                if ((name.StartsWith("Ceiling_", StringComparison.Ordinal) || name.StartsWith("CeilLiving_Underside", StringComparison.Ordinal) || name == "LoftCeiling") && t.GetComponent<MeshRenderer>() != null && t.GetComponent<MeshFilter>() != null) ceilings.Add(t.gameObject);
            }
            // Earlier floor and stair records are dropped, so a second call registers floors again
            // from scratch.
            floorSurfaces.Clear(); floorBaseMaterials.Clear(); stairBaseMaterials.Clear();
            wood = woodTexture; tile = tileTexture; if (bathroomTilePattern == null) bathroomTilePattern = MakeBathroomTileTexture();
            RefreshWallMaterials();
            RegisterActualFloorSurfaces();
            RefreshFloorMaterialsForSelection();
        }

        /// <summary>
        /// Linear scan of the catalog for an item with this id in the matching category. If none
        /// matches, a fixed default floor or wall colour is returned.
        /// </summary>
        private static Color GetProductColor(string id, bool floor)
        {
            foreach (var item in CozyCatalog.AllItems) if (item.id == id && (floor ? item.category == ItemCategory.Flooring : item.category == ItemCategory.Wallpaper)) return item.themeColor;
            return floor ? new Color(.8f, .66f, .5f) : new Color(.94f, .9f, .83f);
        }

        /// <summary>
        /// Builds a 128×128 greyscale tile image made of 4×4 cells of 32 pixels, set to repeat so
        /// materials can tile it.
        /// </summary>
        private static Texture2D MakeBathroomTileTexture()
        {
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat; tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                // The first two rows and columns of each 32-pixel cell are grout, drawn at 0.98.
                int tx = x % 32, ty = y % 32;
                bool grout = tx < 2 || ty < 2;
                // Brightness rises toward the cell point (8, 23). That pixel gets +0.13, and the
                // boost fades linearly to zero 33 pixels away. The noise term adds at most
                // 18/2100, about 0.009.
                float sizeVariation = Mathf.Clamp01(1 - Mathf.Sqrt((tx - 8f) * (tx - 8f) + (ty - 23f) * (ty - 23f)) / 33f);
                float graniteNoise = ((x * 17 + y * 13) % 19) / 2100f;
                float value = grout ? .98f : .86f + sizeVariation * .13f + graniteNoise;
                tex.SetPixel(x, y, new Color(value, value, value, 1));
            }
            tex.Apply(); return tex;
        }

        /// <summary>
        /// Builds the 11-slot wall or ceiling palette: slot 0 is the original material, slots 1 to
        /// 9 are the rooms, and slot 10 is the lower bathroom tile.
        /// </summary>
        private static Material[] MakePalette(Material original, bool isCeiling)
        {
            var mats = new Material[RoomIds.Length + 2];
            mats[0] = original;
            for (int i = 0; i < RoomIds.Length; i++)
            {
                string id = CozyComputerManager.GetRoomChoice(RoomIds[i], "wall");
                // The bathroom slot always gets one shared plain material, created once and
                // cached, whatever wallpaper is chosen.
                if (i == 1)
                {
                    if (bathroomUpperMaterial == null) bathroomUpperMaterial = CozyRoomManager.CreateHDRPMaterial(new Color(.91f,.91f,.88f),null,null,.025f);
                    mats[i + 1] = bathroomUpperMaterial;
                }
                else
                {
                    // Rooms with no choice reuse the original. A chosen product gets a fresh
                    // material in its catalog colour, with a last argument of 0.18 on ceilings and
                    // 0 on walls.
                    mats[i + 1] = string.IsNullOrEmpty(id) ? original : CozyRoomManager.CreateHDRPMaterial(GetProductColor(id, false), null, null, isCeiling ? .18f : 0f);
                }
            }
            string bathWall = CozyComputerManager.GetRoomChoice("bathroom", "wall");
            // Only bathroom choices with the bath_wall_ prefix tint the tiles. Anything else falls
            // back to the default light blue tile colour.
            if (string.IsNullOrEmpty(bathWall) || !bathWall.StartsWith("bath_wall_", StringComparison.Ordinal)) bathWall = "";
            Color tileColor = string.IsNullOrEmpty(bathWall) ? new Color(.70f, .85f, .97f) : GetProductColor(bathWall, false);
            // The tile pattern is tiled 8 by 4 across the lower bathroom walls.
            mats[BathroomLowerBin] = CozyRoomManager.CreateHDRPMaterial(tileColor, bathroomTilePattern, new Vector2(8f,4f), .025f);
            CozyRoomRuntime.CzState.CzTexturePalette(mats,false,isCeiling);
            return mats;
        }

        private static float Component(Vector3 value, int axis) { return axis == 0 ? value.x : (axis == 1 ? value.y : value.z); }
        /// <summary>
        /// Clips a polygon against the plane axis = cut, walking each edge from the previous
        /// vertex. Points within 1e-5 of the plane go into both halves.
        /// </summary>
        private static void DividePolygon(List<Vertex> polygon, int axis, float cut, out List<Vertex> lower, out List<Vertex> upper)
        {
            lower = new List<Vertex>(); upper = new List<Vertex>();
            if (polygon.Count < 3) return;
            Vertex previous = polygon[polygon.Count - 1];
            float previousSide = Component(previous.apartmentLocal, axis) - cut;
            foreach (Vertex current in polygon)
            {
                float currentSide = Component(current.apartmentLocal, axis) - cut;
                // An edge is cut only when its ends lie strictly on opposite sides beyond the
                // tolerance, which avoids near-duplicate points at the plane.
                if ((previousSide < -1e-5f && currentSide > 1e-5f) || (previousSide > 1e-5f && currentSide < -1e-5f))
                {
                    // The t value locates the crossing. For sides -1 and 3, t = -1 / (-1 - 3) =
                    // 0.25, a quarter of the way from previous to current.
                    Vertex intersection = Vertex.Lerp(previous, current, previousSide / (previousSide - currentSide));
                    lower.Add(intersection); upper.Add(intersection);
                }
                if (currentSide <= 1e-5f) lower.Add(current);
                if (currentSide >= -1e-5f) upper.Add(current);
                previous = current; previousSide = currentSide;
            }
        }
        /// <summary>
        /// Replaces the list with its pieces after cutting at one plane. Halves with fewer than
        /// three points are dropped.
        /// </summary>
        private static void SplitAt(ref List<List<Vertex>> polygons, int axis, float cut)
        {
            var output = new List<List<Vertex>>();
            foreach (var polygon in polygons)
            {
                float min = float.MaxValue, max = float.MinValue;
                foreach (var vertex in polygon) { float value = Component(vertex.apartmentLocal, axis); min = Mathf.Min(min,value); max = Mathf.Max(max,value); }
                // Polygons that touch the plane at most, within tolerance, are kept whole, so
                // repeated cuts leave aligned edges alone.
                if (min >= cut - 1e-5f || max <= cut + 1e-5f) { output.Add(polygon); continue; }
                List<Vertex> lower, upper; DividePolygon(polygon,axis,cut,out lower,out upper);
                if (lower.Count >= 3) output.Add(lower); if (upper.Count >= 3) output.Add(upper);
            }
            polygons = output;
        }
        /// <summary>
        /// Rebuilds each wall and ceiling mesh with one submesh per palette slot and assigns a new
        /// palette. Objects with no mesh, no renderer, or normals that don't match the vertex count
        /// are skipped.
        /// </summary>
        private static void RefreshWallMaterials()
        {
            if (activeRoot == null) return;
            var surfaceList = new List<GameObject>(walls); surfaceList.AddRange(ceilings);
            foreach (var wall in surfaceList)
            {
                if (wall == null) continue;
                bool isCeiling = ceilings.Contains(wall);
                var filter = wall.GetComponent<MeshFilter>(); var rend = wall.GetComponent<MeshRenderer>();
                if (filter == null || rend == null || filter.sharedMesh == null) continue;
                Mesh source = filter.sharedMesh;
                // Normals must line up with vertices because they decide which triangles get split
                // and sorted.
                int[] src = source.triangles; Vector3[] srcVerts = source.vertices; Vector3[] srcNormals = source.normals; Vector2[] srcUV = source.uv; if (srcNormals == null || srcNormals.Length != srcVerts.Length) continue;
                var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>[RoomIds.Length + 2];
                for (int i = 0; i < tris.Length; i++) tris[i] = new List<int>();
                for (int i = 0; i + 2 < src.Length; i += 3)
                {
                    int i0 = src[i], i1 = src[i + 1], i2 = src[i + 2];
                    // The face normal is the world-space average of the three vertex normals.
                    Vector3 normal = wall.transform.TransformDirection((srcNormals[i0]+srcNormals[i1]+srcNormals[i2]).normalized).normalized;
                    // Only near-vertical wall faces (|y| < 0.6) and downward ceiling faces (y <
                    // -0.65) are split and sorted. Every other triangle stays whole in slot 0.
                    bool wallSurface = !isCeiling && Mathf.Abs(normal.y) < .6f;
                    bool ceilingSurface = isCeiling && normal.y < -.65f;
                    bool needsMapper = wallSurface || ceilingSurface;
                    var source3 = new List<Vertex>(3);
                    foreach (int index in new[] { i0, i1, i2 })
                    {
                        // The point is moved from the wall's space, through world space, into root
                        // space, so the cut values and room rules apply whatever the wall's own
                        // transform is.
                        Vector3 meshPoint = srcVerts[index]; Vector3 local = activeRoot.transform.InverseTransformPoint(wall.transform.TransformPoint(meshPoint));
                        source3.Add(new Vertex(meshPoint, local, srcUV != null && index < srcUV.Length ? srcUV[index] : Vector2.zero));
                    }
                    var polygons = new List<List<Vertex>> { source3 };
                    if (needsMapper)
                    {
                        // Splitting runs along x first, then z. Walls are also cut at the loft
                        // height and the tile height, so no piece crosses those heights.
                        foreach (float cut in xCuts) SplitAt(ref polygons,0,cut);
                        foreach (float cut in zCuts) SplitAt(ref polygons,2,cut);
                        if (wallSurface) { SplitAt(ref polygons,1,LoftFloorHeight); SplitAt(ref polygons,1,BathroomTileHeight); }
                    }
                    foreach (var polygon in polygons)
                    {
                        if (polygon.Count < 3) continue;
                        Vector3 center = Vector3.zero; foreach (var vertex in polygon) center += vertex.apartmentLocal; center /= polygon.Count;
                        // The sample point is pushed 0.26 along the face normal into the space the
                        // wall faces, so a shared wall takes the room on its visible side.
                        if (wallSurface) center += activeRoot.transform.InverseTransformDirection(normal) * 0.26f;
                        // Moving the point 0.10 down keeps ceiling samples below the loft floor
                        // height, so lower ceilings don't read as the loft.
                        if (ceilingSurface) center.y -= 0.10f;
                        int room = needsMapper ? GetRoom(center) : -1;
                        // Example: a bathroom wall piece centred at y 1.0 gives room 1, which is
                        // below 2.15, so bin 10. The same piece at y 2.5 goes to bin 2. An
                        // unmatched point gives -1, which maps to bin 0.
                        int bin = wallSurface && room == 1 && center.y < BathroomTileHeight - 0.001f ? BathroomLowerBin : Mathf.Clamp(room + 1, 0, RoomIds.Length);
                        // Fan triangulation of the convex piece. Each triangle gets its own three
                        // vertices, so no vertex is shared between triangles.
                        for (int j = 1; j < polygon.Count - 1; j++)
                        {
                            Vertex[] fan = { polygon[0], polygon[j], polygon[j + 1] };
                            foreach (var vertex in fan) { tris[bin].Add(verts.Count); verts.Add(vertex.meshLocal); uvs.Add(vertex.uv); }
                        }
                    }
                }
                var mesh = new Mesh(); mesh.name = "CozyRoom_SegmentedSurface_" + wall.GetInstanceID();
                // 16-bit indices can address 65,535 vertices at most, so larger meshes switch to
                // 32-bit indices.
                if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(verts);
                mesh.SetUVs(0,uvs);
                mesh.subMeshCount = tris.Length;
                for (int i = 0; i < tris.Length; i++) mesh.SetTriangles(tris[i],i);
                mesh.RecalculateNormals(); mesh.RecalculateBounds(); CozyRoomRuntime.CzState.CzPlanarUV1(mesh, filter.transform, activeRoot.transform, false);
                // The current first material becomes slot 0. A plain white material is made if the
                // renderer has none.
                var original = rend.sharedMaterials.Length > 0 ? rend.sharedMaterials[0] : CozyRoomManager.CreateHDRPMaterial(Color.white);
                filter.sharedMesh = mesh; CozyRoomRuntime.CzState.CzSetThemedMats(rend, MakePalette(original, isCeiling));
            }
        }
        /// <summary>
        /// Unknown room keys are ignored. Otherwise the choice is saved and every wall and ceiling
        /// palette is rebuilt.
        /// </summary>
        public static void ApplyWallpaper(string roomId, string productId)
        {
            if (Array.IndexOf(RoomIds, roomId) < 0) return;
            CozyComputerManager.SetRoomChoice(roomId, "wall", productId);
            RefreshWallMaterialsForSelection();
        }

        /// <summary>
        /// Rebuilds palettes without touching geometry, using each renderer's current slot 0 as the
        /// original.
        /// </summary>
        private static void RefreshWallMaterialsForSelection()
        {
            var surfaceList = new List<GameObject>(walls); surfaceList.AddRange(ceilings);
            foreach (var wall in surfaceList)
            {
                if (wall == null) continue;
                var renderer = wall.GetComponent<MeshRenderer>();
                if (renderer == null) continue;
                var current = renderer.sharedMaterials;
                // Only renderers that already have the 11-slot layout, that is ones segmented by
                // RefreshWallMaterials, are re-themed.
                if (current.Length != RoomIds.Length + 2) continue;
                CozyRoomRuntime.CzState.CzSetThemedMats(renderer,MakePalette(current[0],ceilings.Contains(wall)));
            }
        }

        /// <summary>
        /// Saves the floor choice for a known room and refreshes the floors. Unknown keys are
        /// ignored.
        /// </summary>
        public static void ApplyFloor(string roomId, string productId)
        {
            int index = Array.IndexOf(RoomIds, roomId);
            if (index < 0) return;
            CozyComputerManager.SetRoomChoice(roomId, "floor", productId);
            RefreshFloor(index);
        }

        /// <summary>
        /// Finds floor objects by exact name or the LoftFloor_ prefix, records their first material
        /// and re-splits their meshes. Stair treads only have their material recorded.
        /// </summary>
        private static void RegisterActualFloorSurfaces()
        {
            if (activeRoot == null) return;
            foreach (Transform t in activeRoot.GetComponentsInChildren<Transform>(true))
            {
                string name = t.gameObject.name;
                if (name != "ApartmentFloor" && name != "FoyerTileFloor" && name != "BathTileFloor" && name != "KitchenTileFloor" && !name.StartsWith("LoftFloor_", StringComparison.Ordinal)) continue;
                var mf = t.GetComponent<MeshFilter>(); var mr = t.GetComponent<MeshRenderer>();
                if (mf == null || mr == null || mf.sharedMesh == null) continue;
                floorSurfaces.Add(t.gameObject);
                var original = mr.sharedMaterials.Length > 0 ? mr.sharedMaterials[0] : null;
                if (original == null) original = CozyRoomManager.CreateHDRPMaterial(Color.white);
                // The material is recorded before the mesh is split, so later palettes rebuild
                // from it rather than from a themed slot.
                floorBaseMaterials[mr] = original;
                SplitFloorTopIntoRoomMaterials(t.gameObject, mf, mr);
            }
            foreach (Transform t in activeRoot.GetComponentsInChildren<Transform>(true))
            {
                if (!t.name.StartsWith("StairTread_", StringComparison.Ordinal)) continue;
                var rend = t.GetComponent<Renderer>(); if (rend != null) stairBaseMaterials[t.name] = rend.sharedMaterial;
            }
        }

        /// <summary>
        /// True for main-floor spots that a separate tile floor covers, in the regions from which
        /// floor tops later take rooms 8, 1 and 7.
        /// </summary>
        private static bool MainFloorCoveredByUpperTiles(Vector3 center)
        {
            if (center.x >= -2.5f && center.x <= 2.5f && center.z >= -6f && center.z <= -2f) return true;
            if (center.x >= 2.5f && center.x <= 10f && center.z >= -6f && center.z <= -1f) return true;
            if (center.x >= -2.5f && center.x <= 6.5f && center.z >= 10f && center.z <= 26f) return true;
            return false;
        }

        /// <summary>
        /// Floor version of the wall split: top faces are cut by x and z and sorted by room into
        /// RoomIds.Length + 1 = 10 submeshes. Side and bottom faces stay in slot 0.
        /// </summary>
        private static void SplitFloorTopIntoRoomMaterials(GameObject surface, MeshFilter mf, MeshRenderer mr)
        {
            Mesh source = mf.sharedMesh;
            Vector3[] verts = source.vertices, normals = source.normals; Vector2[] uvs = source.uv; int[] src = source.triangles;
            if (normals == null || normals.Length != verts.Length) return;
            var newVerts = new List<Vector3>(); var newUVs = new List<Vector2>(); var tris = new List<int>[RoomIds.Length + 1];
            for (int i = 0; i < tris.Length; i++) tris[i] = new List<int>();
            bool mainFloor = surface.name == "ApartmentFloor";
            for (int i = 0; i + 2 < src.Length; i += 3)
            {
                int i0=src[i],i1=src[i+1],i2=src[i+2];
                // A face counts as a top face when its world normal has y > 0.65.
                bool isTop = surface.transform.TransformDirection((normals[i0]+normals[i1]+normals[i2]).normalized).y > .65f;
                var source3 = new List<Vertex>(3);
                foreach (int index in new[] { i0,i1,i2 })
                {
                    Vector3 meshPoint = verts[index]; Vector3 local = activeRoot.transform.InverseTransformPoint(surface.transform.TransformPoint(meshPoint));
                    source3.Add(new Vertex(meshPoint, local, uvs != null && index < uvs.Length ? uvs[index] : Vector2.zero));
                }
                var polygons = new List<List<Vertex>> { source3 };
                if (isTop) { foreach (float cut in xCuts) SplitAt(ref polygons,0,cut); foreach (float cut in zCuts) SplitAt(ref polygons,2,cut); }
                foreach (var polygon in polygons)
                {
                    if (polygon.Count < 3) continue;
                    Vector3 centroid = Vector3.zero;
                    foreach (var vertex in polygon) centroid += vertex.apartmentLocal;
                    centroid /= polygon.Count;
                    // Main-floor top pieces under a tile floor are dropped completely rather than
                    // re-coloured.
                    if (mainFloor && isTop && MainFloorCoveredByUpperTiles(centroid)) continue;
                    // Lifting the centroid by 0.07 places loft floor samples (near 4.5 m) above
                    // LoftFloorHeight, so they read as room 6.
                    if (isTop) centroid.y += 0.07f;
                    // The foyer tile floor is forced to room 8 whatever its position.
                    int label = isTop ? (surface.name == "FoyerTileFloor" ? 8 : GetRoom(centroid)) : -1;
                    int bin = Mathf.Clamp(label + 1, 0, RoomIds.Length);
                    for (int j = 1; j < polygon.Count - 1; j++) foreach (var vertex in new[] { polygon[0], polygon[j], polygon[j + 1] }) { tris[bin].Add(newVerts.Count); newVerts.Add(vertex.meshLocal); newUVs.Add(vertex.uv); }
                }
            }
            var mesh = new Mesh(); mesh.name = "Cozy_FloorRegions_" + surface.name;
            if (newVerts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(newVerts);
            mesh.SetUVs(0,newUVs); mesh.subMeshCount = tris.Length;
            for (int i = 0; i < tris.Length; i++) mesh.SetTriangles(tris[i],i);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); CozyRoomRuntime.CzState.CzPlanarUV1(mesh, mf.transform, activeRoot.transform, true);
            mf.sharedMesh = mesh;
        }

        /// <summary>
        /// Builds the 10-slot floor palette from the saved floor choices, with slot 0 kept as the
        /// original material.
        /// </summary>
        private static Material[] MakeFloorPalette(Material original)
        {
            var mats = new Material[RoomIds.Length + 1];
            mats[0] = original;
            for (int i = 0; i < RoomIds.Length; i++)
            {
                string id = CozyComputerManager.GetRoomChoice(RoomIds[i], "floor");
                // The bathroom accepts only bath_floor_ products. Any other choice leaves it on
                // the original material.
                if (i == 1 && !id.StartsWith("bath_floor_", StringComparison.Ordinal)) id = "";
                // The loft uses its own loft floor material, the bathroom a tile texture tiled 6
                // by 5, and every other room a plain colour material.
                mats[i + 1] = string.IsNullOrEmpty(id) ? original : (i == 6 ? CozyRoomManager.CreateLoftFloorMaterial(GetProductColor(id, true)) : (i == 1 ? CozyRoomManager.CreateHDRPMaterial(GetProductColor(id, true),tile,new Vector2(6f,5f),.02f) : CozyRoomManager.CreateHDRPMaterial(GetProductColor(id, true))));
            }
            CozyRoomRuntime.CzState.CzTexturePalette(mats,true,false);
            return mats;
        }

        /// <summary>
        /// Re-themes each registered floor, then sets each stair tread whose name was recorded back
        /// to the material captured at registration.
        /// </summary>
        private static void RefreshFloorMaterialsForSelection()
        {
            foreach (var surface in floorSurfaces)
            {
                if (surface == null) continue;
                var rend = surface.GetComponent<MeshRenderer>(); Material original;
                if (rend != null && floorBaseMaterials.TryGetValue(rend,out original)) CozyRoomRuntime.CzState.CzSetThemedMats(rend,MakeFloorPalette(original));
            }
            if (activeRoot == null) return;
            foreach (Transform t in activeRoot.GetComponentsInChildren<Transform>(true))
            {
                if (!t.name.StartsWith("StairTread_", StringComparison.Ordinal)) continue;
                var rend = t.GetComponent<Renderer>(); Material original;
                if (rend != null && stairBaseMaterials.TryGetValue(t.name,out original)) rend.sharedMaterial = original;
            }
        }

        /// <summary>
        /// The index is not used. Every floor and stair is refreshed.
        /// </summary>
        private static void RefreshFloor(int index)
        {
            RefreshFloorMaterialsForSelection();
        }
    }
}
