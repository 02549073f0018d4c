/*
 * Builds a furniture piece from generated geometry: a round wooden table on four splayed legs, a
 * pink laptop, a keyboard, a glowing screen and a mouse. Create loads optional textures from the
 * plugin's Assets/Computer folder and makes HDRP materials from them. The laptop body comes from a
 * small binary mesh file when one can be read, and falls back to two cubes otherwise. All visual
 * parts have their colliders disabled, and one box collider on the parent handles collisions for
 * the whole piece.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace CozyRoom
{
    /// <summary>
    /// Round-table computer.
    ///
    /// Builds the pastel-pink laptop, green screen, keys and accessories,
    /// using the converted laptop mesh when it is present.
    /// </summary>
    public static class CozyPinkRetroComputer
    {
        /// <summary>
        /// TableTopY is the centre height of the tabletop, so its upper surface is at 1.07 + 0.0325
        /// = 1.1025.
        /// </summary>
        const float TableTopY = 1.07f; const float TableThickness = 0.065f;
        /// <summary>
        /// Applied to the laptop's container, so the mesh, keyboard and screen offsets below are
        /// all in unscaled laptop units.
        /// </summary>
        const float LaptopScale = 1.83f;
        static readonly Color Shell = new Color(.86f, .62f, .67f);
        static readonly Color Frame = new Color(.78f, .46f, .56f);
        static readonly Color Cream = new Color(.99f, .96f, .87f);

        /// <summary>
        /// Resolved next to the plugin's DLL, so the assets must sit in Assets/Computer beside it.
        /// </summary>
        static string AssetDir => Path.Combine(Path.GetDirectoryName(typeof(CozyRoomPlugin).Assembly.Location), "Assets", "Computer");

        public static GameObject Create(Transform parent)
        {
            GameObject root = new GameObject("WhiteOakRoundTable_PinkRetroLaptop");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;

            Texture2D wood = LoadPng(Path.Combine(AssetDir, "white_oak.png"));
            Texture2D crt = LoadPng(Path.Combine(AssetDir, "green_retro_crt_screen.png"));
            // A null texture from LoadPng just gives plain coloured materials.
            Material top = CozyRoomManager.CreateHDRPMaterial(new Color(.78f, .75f, .71f), wood);
            Material leg = CozyRoomManager.CreateHDRPMaterial(new Color(.72f, .69f, .65f), wood);
            Material shell = CozyRoomManager.CreateHDRPMaterial(Shell, null, null, .20f);
            Material rim = CozyRoomManager.CreateHDRPMaterial(Frame, null, null, .13f);
            Material cream = CozyRoomManager.CreateHDRPMaterial(Cream, null, null, .09f);
            Material mouse = CozyRoomManager.CreateHDRPMaterial(new Color(.68f, .45f, .53f));

            // Unity's cylinder primitive is 2 units tall with a 1-unit diameter, so a Y scale of
            // half the thickness gives a 0.065 slab, 1.35 wide.
            Primitive(root.transform, "Round_WhiteWood_Tabletop", PrimitiveType.Cylinder,
                new Vector3(0, TableTopY, 0), new Vector3(1.35f, TableThickness * .5f, 1.35f), top);
            // a and b each take -1 and 1, giving the four corner legs.
            for (int a = -1; a <= 1; a += 2)
                for (int b = -1; b <= 1; b += 2)
                {
                    Vector3 start = new Vector3(a * .39f, TableTopY - .035f, b * .39f);
                    Vector3 end = new Vector3(a * .48f, .025f, b * .48f);
                    GameObject l = Primitive(root.transform, "WhiteWood_Leg_" + a + "_" + b, PrimitiveType.Cube,
                        (end + start) * .5f, new Vector3(.085f, (start - end).magnitude, .085f), leg);
                    // Tilts the cube's up axis onto the leg direction, so the feet splay outward
                    // from 0.39 to 0.48.
                    l.transform.localRotation = Quaternion.FromToRotation(Vector3.up, start - end);
                }

            GameObject mesh = new GameObject("OriginalGLB_Laptop_PastelPink");
            mesh.transform.SetParent(root.transform, false);
            // Places the laptop's origin 0.005 above the tabletop surface, at y 1.1075.
            mesh.transform.localPosition = new Vector3(-.17f, TableTopY + TableThickness * .5f + .005f, -.04f);
            mesh.transform.localRotation = Quaternion.identity;
            mesh.transform.localScale = Vector3.one * LaptopScale;
            // The keyboard and screen below are added in both cases, so they must line up with
            // either body.
            if (!LoadUploadedMesh(mesh.transform, shell, rim)) { CozyRoomPlugin.Log?.LogWarning("[PinkPC] GLB mesh data missing; creating a compatible laptop silhouette."); BasicLaptopShape(mesh.transform, shell, rim); }
            BuildKeyboard(mesh.transform, cream, rim);
            MakeBrightScreen(mesh.transform, crt);

            Primitive(root.transform, "Pink_Matte_Mouse", PrimitiveType.Sphere,
                new Vector3(.45f, TableTopY + .0775f, .10f), new Vector3(.185f, .086f, .264f), mouse);
            // 1.1205 is the mouse's top (1.0775 + 0.043), so the wheel is centred on the shell's
            // highest point.
            Primitive(root.transform, "Mouse_Wheel", PrimitiveType.Cube, new Vector3(.45f, TableTopY + .1205f, .04f), new Vector3(.012f, .006f, .031f), rim);

            // The box is added to the parent, not to root. It spans y 0 to 1.115, from the floor
            // to just above the tabletop.
            BoxCollider col = parent.gameObject.AddComponent<BoxCollider>();
            col.center = new Vector3(0, .5575f, 0);
            col.size = new Vector3(1.30f, 1.115f, 1.30f);
            return root;
        }

        /// <summary>
        /// size is used as the local scale, so it multiplies the primitive's unit mesh rather than
        /// giving world sizes.
        /// </summary>
        static GameObject Primitive(Transform parent, string name, PrimitiveType primitive, Vector3 position, Vector3 size, Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(primitive);
            go.name = name; go.transform.SetParent(parent, false); go.transform.localPosition = position; go.transform.localScale = size;
            Renderer r = go.GetComponent<Renderer>(); if (r != null) r.sharedMaterial = mat;
            // Disabled trigger colliders leave the parent's single box as the only collision
            // shape.
            Collider c = go.GetComponent<Collider>(); if (c != null) { c.isTrigger = true; c.enabled = false; }
            return go;
        }

        static Texture2D LoadPng(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
                // dimensions.
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // A texture that fails to decode is destroyed, so a bad file does not leave an
                // unused object behind.
                if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path))) { UnityEngine.Object.Destroy(t); return null; }
                t.name = Path.GetFileNameWithoutExtension(path); t.wrapMode = TextureWrapMode.Repeat;
                return t;
            }
            catch (Exception e) { CozyRoomPlugin.Log?.LogWarning("[PinkPC] Texture: " + e.Message); return null; }
        }

        /// <summary>Reads the small, checked-in CLM1 conversion of the
        /// laptop GLB.</summary>
        static bool LoadUploadedMesh(Transform parent, Material baseMat, Material lidMat)
        {
            // Without the file the method returns false, and Create builds the cube fallback.
            string path = Path.Combine(AssetDir, "PinkLaptopMesh.cmsh");
            if (!File.Exists(path)) return false;
            try
            {
                using FileStream fs = File.OpenRead(path);
                using BinaryReader br = new BinaryReader(fs);
                // The layout is read little-endian by BinaryReader: the magic, an int32 submesh
                // count, then for each submesh a material index, a vertex count, the vertex data,
                // an index count and the indices.
                byte[] magic = br.ReadBytes(4);
                if (magic.Length != 4 || magic[0] != (byte)'C' || magic[1] != (byte)'L' || magic[2] != (byte)'M' || magic[3] != (byte)'1') return false;
                // Exactly two submeshes, base and lid, are accepted.
                int count = br.ReadInt32(); if (count != 2) return false;
                for (int m = 0; m < count; m++)
                {
                    int matIndex = br.ReadInt32();
                    int vc = br.ReadInt32();
                    // The limits reject absurd counts before arrays are allocated; 30000 vertices
                    // also stays under the 16-bit index limit.
                    if (vc < 3 || vc > 30000) return false;
                    Vector3[] pos = new Vector3[vc]; Vector3[] nor = new Vector3[vc]; Vector2[] uv = new Vector2[vc];
                    for (int i = 0; i < vc; i++)
                    {
                        // Each vertex takes 32 bytes: position, normal and UV as eight floats.
                        pos[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        nor[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                    }
                    // The index count must be positive, at most 100000 and a multiple of 3, since
                    // it is a plain triangle list.
                    int ic = br.ReadInt32(); if (ic <= 0 || ic > 100000 || ic % 3 != 0) return false;
                    int[] tri = new int[ic]; for (int i = 0; i < ic; i++) tri[i] = br.ReadInt32();
                    Mesh mesh = new Mesh { name = matIndex == 0 ? "Uploaded_LaptopBase" : "Uploaded_LaptopLid" };
                    // The normals read from the file are not assigned; normals are recalculated
                    // from the triangles instead.
                    mesh.vertices = pos; mesh.uv = uv; mesh.triangles = tri; mesh.RecalculateNormals(); mesh.RecalculateBounds();
                    GameObject go = new GameObject(mesh.name); go.transform.SetParent(parent, false);
                    // Material index 0 gets the shell material and any other value gets the rim
                    // material.
                    go.AddComponent<MeshFilter>().sharedMesh = mesh; go.AddComponent<MeshRenderer>().sharedMaterial = matIndex == 0 ? baseMat : lidMat;
                }
                CozyRoomPlugin.Log?.LogInfo("[PinkPC] Original laptop furniture mesh imported from uploaded GLB.");
                return true;
            }
            catch (Exception e) { CozyRoomPlugin.Log?.LogError("[PinkPC] GLB mesh conversion read failed: " + e.Message); return false; }
        }

        static void BasicLaptopShape(Transform parent, Material shell, Material rim)
        {
            // The base's centre is half its height up, so its bottom lies at the container's
            // origin.
            Primitive(parent, "Pink_LaptopBase", PrimitiveType.Cube, new Vector3(0,.009f,0), new Vector3(.4f,.018f,.26f), shell);
            GameObject lid = Primitive(parent, "Pink_LaptopScreenLid", PrimitiveType.Cube, new Vector3(0,.134f,-.183f), new Vector3(.4f,.23f,.015f), rim);
            // Tilts the lid 23 degrees about X so it leans back from the keyboard.
            lid.transform.localRotation = Quaternion.Euler(23,0,0);
        }

        static void BuildKeyboard(Transform parent, Material cream, Material accent)
        {
            var vs = new System.Collections.Generic.List<Vector3>();
            var ts = new System.Collections.Generic.List<int>(); var als = new System.Collections.Generic.List<int>();
            // Four rows of twelve keys make 48, with columns 0.028 apart (x from -0.156 to 0.152)
            // and rows 0.031 apart.
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 12; c++)
                {
                    Vector3 p = new Vector3(-.156f + c * .028f, .0185f, -.081f + r * .031f);
                    // Accent keys are columns 0, 4, 8 and 11 on row 0, and columns 0 and 11 on the
                    // other rows: 10 accent keys and 38 cream keys.
                    bool a = r == 0 ? (c == 0 || c == 11 || c % 4 == 0) : (c == 0 || c == 11);
                    AddKeyCube(vs, a ? als : ts, p, new Vector3(.023f, .009f, .022f));
                }
            Mesh m = new Mesh { name = "RetroKeyboard_48_IvoryPinkKeys" };
            // Submesh 0 holds the cream keys and submesh 1 the accent keys, matching the material
            // order set below.
            m.SetVertices(vs); m.subMeshCount = 2; m.SetTriangles(ts, 0); m.SetTriangles(als, 1); m.RecalculateNormals();
            var k = new GameObject("Keyboard_OriginalLaptopAccentKeys");
            k.transform.SetParent(parent,false); k.AddComponent<MeshFilter>().sharedMesh=m; k.AddComponent<MeshRenderer>().sharedMaterials=new[]{cream,accent};
        }

        static void AddKeyCube(System.Collections.Generic.List<Vector3> verts, System.Collections.Generic.List<int> tris, Vector3 center, Vector3 size)
        {
            // b is the offset of this cube's first vertex, so the shared q table can be reused for
            // every key.
            int b=verts.Count; Vector3 h=size*.5f;
            verts.Add(center+new Vector3(-h.x,-h.y,-h.z)); verts.Add(center+new Vector3(h.x,-h.y,-h.z));
            verts.Add(center+new Vector3(h.x,h.y,-h.z)); verts.Add(center+new Vector3(-h.x,h.y,-h.z));
            verts.Add(center+new Vector3(-h.x,-h.y,h.z)); verts.Add(center+new Vector3(h.x,-h.y,h.z));
            verts.Add(center+new Vector3(h.x,h.y,h.z)); verts.Add(center+new Vector3(-h.x,h.y,h.z));
            // Vertices 0 to 3 are the -z face and 4 to 7 the +z face; these 36 indices give two
            // triangles for each of the six faces. Faces share corner vertices, so
            // RecalculateNormals averages them and the keys shade softly.
            int[] q={0,2,1,0,3,2,4,5,6,4,6,7,0,1,5,0,5,4,3,7,6,3,6,2,0,4,7,0,7,3,1,2,6,1,6,5};
            for(int i=0;i<q.Length;i++) tris.Add(b+q[i]);
        }

        static void MakeBrightScreen(Transform parent, Texture2D desktop)
        {
            GameObject go = new GameObject("GreenPhosphor_CRT_LaptopScreen"); go.transform.SetParent(parent,false);
            Mesh m = new Mesh { name = "RetroLaptopScreen_VisibleDesktop" };
            // The bottom edge sits at y 0.053, z -0.134 and the top at y 0.215, z -0.201, so the
            // quad leans back like the lid.
            m.vertices = new[] {
                new Vector3(-.167f,.053f,-.134f), new Vector3(.167f,.053f,-.134f),
                new Vector3(.167f,.215f,-.201f), new Vector3(-.167f,.215f,-.201f)
            };
            // Sample the complete right-side-up desktop. Unity expects UV 0
            // along the bottom edge.
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            // Two triangles, 0-1-2 and 0-2-3, cover the quad.
            m.triangles=new[]{0,1,2,0,2,3}; m.RecalculateNormals();
            go.AddComponent<MeshFilter>().sharedMesh=m;
            // Prefer HDRP Unlit so the visible desktop is not affected by lit
            // material fallbacks. Its base/emission keys are filled together.
            var mat = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("Standard"));
            // Keep the bright texture readable for materials that sample the
            // conventional base map.
            Color brightBase = Color.white;
            mat.color = brightBase;
            // Each colour and texture slot is set only if the chosen shader has it, since the
            // fallback shaders use different property names.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", brightBase);
            if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", brightBase);
            // Without a texture the screen shows only the white base colour and the green glow.
            if (desktop != null)
            {
                mat.mainTexture = desktop;
                if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", desktop);
                if (mat.HasProperty("_UnlitColorMap")) mat.SetTexture("_UnlitColorMap", desktop);
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", desktop);
                if (mat.HasProperty("_EmissiveColorMap")) mat.SetTexture("_EmissiveColorMap", desktop);
            }
            // Example: (0.11, 0.80, 0.31) × 0.55 gives an emission of about (0.061, 0.44, 0.171).
            Color glow = new Color(.11f,.80f,.31f) * .55f;
            if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", glow);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", glow);
            // Culling is turned off so the quad shows from both sides, and queue 2000 draws it
            // with ordinary opaque geometry.
            mat.EnableKeyword("_EMISSION"); mat.SetInt("_CullMode", (int)CullMode.Off); mat.renderQueue=2000;
            go.AddComponent<MeshRenderer>().sharedMaterial=mat;
        }
    }
}
