/*
 * Builds the pink desk GameObject at runtime from an OBJ model and its MTL materials stored under
 * Assets/cute_desk in the plugin folder. The MTL is read first into named materials; the OBJ is
 * then streamed line by line into flat vertex lists and per-material triangle lists. Faces from
 * four named groups are kept out of the main mesh and each becomes its own small mesh passed to
 * CozyDrawerSetup. The desk also gets three box colliders and a MovableCozyObject. Any exception
 * during loading is logged and the method returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using UnityEngine;
using BepInEx;

namespace CozyRoom
{
    public static class ObjLoader
    {
        /// <summary>
        /// Returns the new desk parented under parent with the given local position and Y rotation,
        /// or null when the OBJ file is missing or loading fails.
        /// </summary>
        public static GameObject LoadDeskModel(Transform parent, Vector3 localPos, float rotY)
        {
            try
            {
                // The plugin folder comes from the assembly location, then the plugin info
                // location, then PluginPath/CozyRoom as a last resort.
                string pDir = null;
                try
                {
                    string asmLoc = typeof(CozyRoomPlugin).Assembly.Location;
                    if (!string.IsNullOrEmpty(asmLoc))
                    {
                        pDir = Path.GetDirectoryName(asmLoc);
                    }
                }
                catch { }

                if (string.IsNullOrEmpty(pDir) && CozyRoomPlugin.Instance != null && CozyRoomPlugin.Instance.Info != null)
                {
                    pDir = Path.GetDirectoryName(CozyRoomPlugin.Instance.Info.Location);
                }

                if (string.IsNullOrEmpty(pDir)) pDir = Path.Combine(Paths.PluginPath, "CozyRoom");
                string astDir = Path.Combine(pDir, "Assets", "cute_desk");
                string objPath = Path.Combine(astDir, "cute_desk_setup.obj");
                string mtlPath = Path.Combine(astDir, "cute_desk_setup.mtl");

                if (!File.Exists(objPath))
                {
                    CozyRoomPlugin.Log?.LogWarning("[CozyRoom] OBJ file not found at " + objPath);
                    return null;
                }

                GameObject deskObj = new GameObject("Cute_Desk_Setup_PolyDavid");
                deskObj.transform.SetParent(parent);
                deskObj.transform.localPosition = localPos;
                deskObj.transform.localRotation = Quaternion.Euler(0, rotY, 0);
                // Layer 0 is Unity's Default layer.
                deskObj.layer = 0;

                // 1. Parse MTL
                Dictionary<string, Material> materials = LoadMtl(mtlPath, astDir);

                // 2. Parse OBJ
                List<Vector3> rawV = new List<Vector3>();
                List<Vector3> rawVN = new List<Vector3>();
                List<Vector2> rawVT = new List<Vector2>();

                // One output vertex per face corner, even when corners share an OBJ index, so
                // position, UV and normal always stay aligned by index.
                List<Vector3> finalV = new List<Vector3>();
                List<Vector3> finalVN = new List<Vector3>();
                List<Vector2> finalVT = new List<Vector2>();

                Dictionary<string, List<int>> submeshes = new Dictionary<string, List<int>>();
                // Faces that come before any usemtl line go into a submesh named default, which
                // gets the fallback pink material unless the MTL defines that name.
                string currentMat = "default";

                string currentGroup = "";
                // Faces in these four groups are collected here instead of into the material
                // submeshes, and later become the separate drawer meshes.
                Dictionary<string, List<int>> drawerGroups = new Dictionary<string, List<int>>(StringComparer.Ordinal)
                {
                    { "Object_102", new List<int>() },
                    { "Object_104", new List<int>() },
                    { "Object_106", new List<int>() },
                    { "Object_108", new List<int>() }
                };
                // Material name of each drawer group, taken from the first usemtl line seen after
                // that group's g line.
                Dictionary<string, string> drawerMats = new Dictionary<string, string>(StringComparer.Ordinal);

                using (StreamReader reader = new StreamReader(objPath))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // Skips blank, one-character and comment lines.
                        if (line.Length < 2 || line.StartsWith("#")) continue;

                        if (line.StartsWith("v "))
                        {
                            string[] parts = line.Substring(2).Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 3)
                            {
                                // Invariant culture forces a dot decimal separator whatever the
                                // system locale is; an unparsable number throws and aborts the
                                // whole load through the outer catch.
                                float x = float.Parse(parts[0], CultureInfo.InvariantCulture);
                                float y = float.Parse(parts[1], CultureInfo.InvariantCulture);
                                float z = float.Parse(parts[2], CultureInfo.InvariantCulture);
                                rawV.Add(new Vector3(x, y, z));
                            }
                        }
                        else if (line.StartsWith("vn "))
                        {
                            string[] parts = line.Substring(3).Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 3)
                            {
                                float x = float.Parse(parts[0], CultureInfo.InvariantCulture);
                                float y = float.Parse(parts[1], CultureInfo.InvariantCulture);
                                float z = float.Parse(parts[2], CultureInfo.InvariantCulture);
                                rawVN.Add(new Vector3(x, y, z));
                            }
                        }
                        else if (line.StartsWith("vt "))
                        {
                            string[] parts = line.Substring(3).Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2)
                            {
                                float u = float.Parse(parts[0], CultureInfo.InvariantCulture);
                                float v = float.Parse(parts[1], CultureInfo.InvariantCulture);
                                rawVT.Add(new Vector2(u, v));
                            }
                        }
                        else if (line.StartsWith("g "))
                        {
                            // Only g lines change the group; o lines are not checked, so they
                            // leave the current group as it was.
                            currentGroup = line.Substring(2).Trim();
                        }
                        else if (line.StartsWith("usemtl "))
                        {
                            currentMat = line.Substring(7).Trim();
                            if (drawerGroups.ContainsKey(currentGroup)) drawerMats[currentGroup] = currentMat;
                            if (!submeshes.ContainsKey(currentMat))
                            {
                                submeshes[currentMat] = new List<int>();
                            }
                        }
                        else if (line.StartsWith("f "))
                        {
                            // The material's list is created even for drawer faces, so such a
                            // material can still get an empty submesh.
                            if (!submeshes.ContainsKey(currentMat))
                            {
                                submeshes[currentMat] = new List<int>();
                            }

                            List<int> drawerTriangles;
                            List<int> triangles = drawerGroups.TryGetValue(currentGroup, out drawerTriangles) ? drawerTriangles : submeshes[currentMat];
                            string[] faceTokens = line.Substring(2).Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // Only triangles and quads are read; faces with five or more corners
                            // are skipped.
                            if (faceTokens.Length == 3)
                            {
                                int i0 = ParseFaceVertex(faceTokens[0], rawV, rawVN, rawVT, finalV, finalVN, finalVT);
                                int i1 = ParseFaceVertex(faceTokens[1], rawV, rawVN, rawVT, finalV, finalVN, finalVT);
                                int i2 = ParseFaceVertex(faceTokens[2], rawV, rawVN, rawVT, finalV, finalVN, finalVT);
                                // Corners are written in reversed order (0,2,1), flipping OBJ's
                                // counter-clockwise winding to Unity's clockwise front faces.
                                triangles.Add(i0);
                                triangles.Add(i2);
                                triangles.Add(i1);
                            }
                            else if (faceTokens.Length == 4)
                            {
                                int i0 = ParseFaceVertex(faceTokens[0], rawV, rawVN, rawVT, finalV, finalVN, finalVT);
                                int i1 = ParseFaceVertex(faceTokens[1], rawV, rawVN, rawVT, finalV, finalVN, finalVT);
                                int i2 = ParseFaceVertex(faceTokens[2], rawV, rawVN, rawVT, finalV, finalVN, finalVT);
                                int i3 = ParseFaceVertex(faceTokens[3], rawV, rawVN, rawVT, finalV, finalVN, finalVT);
                                // A quad 0-1-2-3 is split along the 0-2 diagonal into triangles
                                // (0,2,1) and (0,3,2), both flipped the same way.
                                triangles.Add(i0);
                                triangles.Add(i2);
                                triangles.Add(i1);
                                triangles.Add(i0);
                                triangles.Add(i3);
                                triangles.Add(i2);
                            }
                        }
                    }
                }

                // 3. Construct Mesh
                Mesh finalMesh = new Mesh();
                finalMesh.name = "CuteDeskMesh";
                // 32-bit indices, since one vertex per face corner can easily pass the 65,535
                // limit of 16-bit indices.
                finalMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                finalMesh.SetVertices(finalV);
                if (finalVT.Count == finalV.Count) finalMesh.SetUVs(0, finalVT);
                // Submesh order follows the dictionary's enumeration, and finalMats is built in
                // the same loop, so material i always matches submesh i.
                finalMesh.subMeshCount = submeshes.Count;

                List<Material> finalMats = new List<Material>();
                int subIdx = 0;
                foreach (var kvp in submeshes)
                {
                    finalMesh.SetTriangles(kvp.Value, subIdx);
                    
                    Material mat;
                    if (materials.TryGetValue(kvp.Key, out mat))
                    {
                        finalMats.Add(mat);
                    }
                    else
                    {
                        // Materials missing from the MTL get a plain pink HDRP material.
                        finalMats.Add(CozyRoomManager.CreateHDRPMaterial(new Color(0.98f, 0.74f, 0.82f)));
                    }
                    subIdx++;
                }

                finalMesh.RecalculateBounds();
                // Normals come from the triangles rather than the OBJ vn data; because no vertex
                // is shared between faces, each face is shaded flat.
                finalMesh.RecalculateNormals();

                MeshFilter mf = deskObj.AddComponent<MeshFilter>();
                mf.sharedMesh = finalMesh;

                MeshRenderer mr = deskObj.AddComponent<MeshRenderer>();
                mr.sharedMaterials = finalMats.ToArray();

                string[] drawerNames = new[] { "맨 위 서랍", "두 번째 서랍", "세 번째 서랍", "맨 아래 서랍" };
                for (int index = 0; index < drawerNames.Length; index++)
                {
                    // Group names step by two: index 0 gives Object_102, index 3 gives Object_108.
                    string group = "Object_" + (102 + index * 2);
                    List<int> drawerTrianglesForPart;
                    string mat;
                    Material material;
                    // A drawer is skipped if it has no faces, no recorded material, or a material
                    // the MTL lacks; its faces were kept out of the main submeshes, so it is then
                    // not drawn at all.
                    if (!drawerGroups.TryGetValue(group, out drawerTrianglesForPart) || drawerTrianglesForPart.Count == 0 ||
                        !drawerMats.TryGetValue(group, out mat) || !materials.TryGetValue(mat, out material)) continue;
                    // The drawer mesh is rebuilt from the shared vertex lists using this group's
                    // triangle indices.
                    Mesh drawerMesh = MakeSubmeshFromFaces(group, finalV, finalVT, drawerTrianglesForPart);
                    CozyDrawerSetup.AttachPinkGroup(deskObj, group, drawerMesh, material, drawerNames[index]);
                }

                // 4. Add colliders
                BoxCollider collider1 = deskObj.AddComponent<BoxCollider>();
                collider1.center = new Vector3(-0.75f, 0.65f, 0.35f);
                collider1.size = new Vector3(1.20f, 1.30f, 0.95f);

                BoxCollider collider2 = deskObj.AddComponent<BoxCollider>();
                collider2.center = new Vector3(0.35f, 0.65f, -0.75f);
                collider2.size = new Vector3(0.95f, 1.30f, 1.20f);

                BoxCollider collider3 = deskObj.AddComponent<BoxCollider>();
                collider3.center = new Vector3(-0.75f, 0.65f, -0.75f);
                collider3.size = new Vector3(0.95f, 1.30f, 0.95f);

                // 5. Add movability
                MovableCozyObject mObj = deskObj.AddComponent<MovableCozyObject>();
                mObj.objectDisplayName = "Pink Desk";

                CozyRoomPlugin.Log?.LogInfo(string.Format("🌸 [CozyRoom] Successfully loaded genuine 3D Cute Desk Setup ({0} vertices, {1} submeshes)!", finalV.Count, submeshes.Count));
                return deskObj;
            }
            catch (Exception ex)
            {
                CozyRoomPlugin.Log?.LogError(string.Format("[CozyRoom] Failed to load Cute Desk Setup: {0}", ex));
                return null;
            }
        }

        /// <summary>
        /// Copies only the vertices the triangles use and renumbers them densely, e.g. source
        /// indices [5,9,7,5,7,8] become [0,1,2,0,2,3] with four vertices; uv must be indexed like
        /// positions.
        /// </summary>
        static Mesh MakeSubmeshFromFaces(string name, List<Vector3> positions, List<Vector2> uv, List<int> triangles)
        {
            Dictionary<int, int> map = new Dictionary<int, int>();
            List<Vector3> outPositions = new List<Vector3>();
            List<Vector2> outUv = new List<Vector2>();
            List<int> outTriangles = new List<int>(triangles.Count);
            foreach (int source in triangles)
            {
                int target;
                if (!map.TryGetValue(source, out target))
                {
                    target = outPositions.Count;
                    map.Add(source, target);
                    outPositions.Add(positions[source]);
                    outUv.Add(uv[source]);
                }
                outTriangles.Add(target);
            }
            Mesh mesh = new Mesh { name = "OriginalPinkDesk_" + name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(outPositions);
            mesh.SetUVs(0, outUv);
            mesh.SetTriangles(outTriangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Accepts v, v/vt, v//vn and v/vt/vn tokens, turns the 1-based OBJ indices into 0-based
        /// ones, and appends one new vertex, returning its index.
        /// </summary>
        static int ParseFaceVertex(string token, List<Vector3> rawV, List<Vector3> rawVN, List<Vector2> rawVT, List<Vector3> finalV, List<Vector3> finalVN, List<Vector2> finalVT)
        {
            string[] parts = token.Split('/');
            int vIdx = int.Parse(parts[0]) - 1;
            // Out-of-range indices, including OBJ's negative relative ones, give a zero position
            // instead of throwing.
            Vector3 pos = (vIdx >= 0 && vIdx < rawV.Count) ? rawV[vIdx] : Vector3.zero;

            Vector2 tex = Vector2.zero;
            if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
            {
                int vtIdx = int.Parse(parts[1]) - 1;
                if (vtIdx >= 0 && vtIdx < rawVT.Count) tex = rawVT[vtIdx];
            }

            // Vector3.up is used when the token has no normal or the normal index is out of range.
            Vector3 norm = Vector3.up;
            if (parts.Length > 2 && !string.IsNullOrEmpty(parts[2]))
            {
                int vnIdx = int.Parse(parts[2]) - 1;
                if (vnIdx >= 0 && vnIdx < rawVN.Count) norm = rawVN[vnIdx];
            }

            int newIdx = finalV.Count;
            finalV.Add(pos);
            finalVT.Add(tex);
            finalVN.Add(norm);
            return newIdx;
        }

        /// <summary>
        /// Returns an empty dictionary when the MTL file is absent, so every submesh then gets the
        /// fallback material.
        /// </summary>
        static Dictionary<string, Material> LoadMtl(string mtlPath, string dir)
        {
            Dictionary<string, Material> dict = new Dictionary<string, Material>();
            if (!File.Exists(mtlPath)) return dict;

            string curMtl = null;
            Color curKd = new Color(0.8f, 0.8f, 0.8f, 1f);
            string curMapKd = null;

            // Flushes the material being read into dict; it is called at each newmtl line and once
            // after the loop, so the last material is stored too.
            Action addMat = delegate ()
            {
                if (!string.IsNullOrEmpty(curMtl))
                {
                    Texture2D tex = null;
                    if (!string.IsNullOrEmpty(curMapKd))
                    {
                        string texPath = Path.Combine(dir, curMapKd);
                        if (File.Exists(texPath))
                        {
                            // The 2x2 texture is only a placeholder; LoadImage resizes it to the
                            // image's own size if it succeeds.
                            tex = new Texture2D(2, 2);
                            SafeLoadImage(tex, File.ReadAllBytes(texPath));
                        }
                    }

                    // Assign material properties (glossy/soft)
                    float smooth = 0.18f;
                    // These four named materials get an almost matte 0.03 smoothness; all others
                    // use 0.18.
                    if (curMtl.Contains("Material.028") || curMtl.Contains("Material.003") || curMtl.Contains("Material.030") || curMtl.Contains("Material.018")) smooth = 0.03f;

                    Material mat = CozyRoomManager.CreateHDRPMaterial(curKd, tex, null, smooth);
                    dict[curMtl] = mat;
                }
            };

            using (StreamReader reader = new StreamReader(mtlPath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.StartsWith("newmtl "))
                    {
                        addMat();
                        curMtl = line.Substring(7).Trim();
                        // Each new material starts over from light grey with no texture, so values
                        // never carry over from the previous one.
                        curKd = new Color(0.8f, 0.8f, 0.8f, 1f);
                        curMapKd = null;
                    }
                    else if (line.StartsWith("Kd "))
                    {
                        string[] parts = line.Substring(3).Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 3)
                        {
                            float r = float.Parse(parts[0], CultureInfo.InvariantCulture);
                            float g = float.Parse(parts[1], CultureInfo.InvariantCulture);
                            float b = float.Parse(parts[2], CultureInfo.InvariantCulture);
                            curKd = new Color(r, g, b, 1f);
                        }
                    }
                    else if (line.StartsWith("map_Kd "))
                    {
                        // The texture path is taken relative to the MTL's own folder when the
                        // material is flushed.
                        curMapKd = line.Substring(7).Trim();
                    }
                }
                addMat();
            }
            return dict;
        }

        /// <summary>
        /// Calls ImageConversion.LoadImage(Texture2D, byte[]) through reflection, looking in the
        /// image conversion module first and then the core assembly; returns false for empty data,
        /// a missing type or method, or any exception, and the texture then keeps its placeholder
        /// contents.
        /// </summary>
        static bool SafeLoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            try
            {
                Type t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule") ?? Type.GetType("UnityEngine.ImageConversion, UnityEngine");
                if (t != null)
                {
                    System.Reflection.MethodInfo mi = t.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
                    if (mi != null) return (bool)mi.Invoke(null, new object[] { tex, data });
                }
            }
            catch { }
            return false;
        }
    }
}
