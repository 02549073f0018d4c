/*
 * Builds the Loft's panorama window at runtime from a binary mesh file stored beside the plugin,
 * under a given Loft transform. Install skips any second install by checking for a named child. It
 * reads each mesh part with ReadConvertedGLB, scales the parts into a 9.10 × 3.50 m opening on the
 * X=-2.5 wall, and gets each part's material from GetMaterial, which keeps one material per name
 * in a static cache. It then adds an unlit outdoor backdrop behind the wall, four white trim bars,
 * an invisible box collider for the glass, and a child carrying CozyLoftPanoramaSunlight. Any
 * exception during installation is logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace CozyRoom
{
    // Runtime assembly of the Loft panorama window from converted GLB mesh data.
    public static class CozyLoftPanoramaWindow
    {
        /// <summary>
        /// One mesh read from the file, with the material key that GetMaterial turns into a shared
        /// material.
        /// </summary>
        private sealed class Part
        {
            public string Name;
            public string Material;
            public Mesh Mesh;
        }
        /// <summary>
        /// Static and shared by every install; keyed by the exact material name from the file.
        /// </summary>
        private static readonly Dictionary<string, Material> materialCache = new Dictionary<string, Material>();
        /// <summary>
        /// Opening size in metres; width runs along Loft Z and height along Y, as used by the root
        /// scale, the collider and the trim.
        /// </summary>
        internal const float WindowWidth = 9.10f;
        internal const float WindowHeight = 3.50f;

        // The GLB's glass sheet is 5.7975 x 1.9103565 m; it is scaled up to fill the opening.
        private const float GlassSourceWidth = 5.7975054f;
        private const float GlassSourceHeight = 1.9103565f;
        /// <summary>
        /// Window centre in Loft-local space: Y is height, Z is position along the wall.
        /// </summary>
        internal const float CenterY = 6.78f;
        internal const float CenterZ = 4.5f;
        // Loft's room-local X=-2.5 wall plane.
        internal const float WallX = -2.5f;
        private static string AssetDirectory
        {
            get
            {
                // An Assets/Windows folder beside the plugin's DLL.
                return Path.Combine(Path.GetDirectoryName(typeof(CozyRoomPlugin).Assembly.Location), "Assets", "Windows");
            }
        }

        public static void Install(Transform loft)
        {
            // The root created below carries this name, so its presence marks a finished install
            // and a repeat call does nothing.
            if (loft == null || loft.Find("CozyLoftPanorama_ActualGLB") != null)
            {
                return;
            }
            try
            {
                List<Part> parts = ReadConvertedGLB();
                if (parts == null || parts.Count == 0)
                {
                    // No root exists yet at this point, so a later call can try again.
                    CozyRoomPlugin.Log?.LogError("[LoftPanorama] Missing CozyLoftPanorama.cwm1. Real wall opening exists but window could not be installed.");
                    return;
                }
                GameObject root = new GameObject("CozyLoftPanorama_ActualGLB");
                root.transform.SetParent(loft, false);
                // 0.05 m in from the wall plane, toward the room.
                root.transform.localPosition = new Vector3(WallX + 0.05f, CenterY, CenterZ);
                // Forward faces Loft +X, so the mesh's local X runs along Loft -Z and the width
                // scale spans the wall.
                root.transform.localRotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
                // Scale the GLB glass sheet so it spans the full wall opening.
                root.transform.localScale = new Vector3(WindowWidth / GlassSourceWidth, WindowHeight / GlassSourceHeight, 1.9f);
                foreach (Part p in parts)
                {
                    GameObject m = new GameObject("GLB_" + p.Name);
                    m.transform.SetParent(root.transform, false);
                    // Each part is a child of the root, so it inherits the root's position,
                    // rotation and scale.
                    m.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                    MeshRenderer renderer = m.AddComponent<MeshRenderer>();
                    // Parts with the same material name share one cached Material instance.
                    renderer.sharedMaterial = GetMaterial(p.Material);
                    renderer.receiveShadows = false;
                    // The glass casts no shadow; the frame parts do.
                    renderer.shadowCastingMode = string.Equals(p.Material, "glass", StringComparison.OrdinalIgnoreCase) ? ShadowCastingMode.Off : ShadowCastingMode.On;
                    renderer.lightProbeUsage = LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                }

                // Each helper parents its objects directly to the Loft, not to the scaled window
                // root, so none inherits that scale.
                AddOutdoorBackdrop(loft);
                // Thin Loft-style white plaster trim closes the rectangular hole.
                AddPerimeterTrim(loft);
                AddGlassBarrier(loft);
                // The exact GLB mesh has no useful collider, so one transparent
                // barrier represents the glass while allowing the
                // outside and sun to remain visible.
                // Rectangular world-sunlight enters through the window.
                GameObject lightRoot = new GameObject("LoftPanorama_HDRP_RectangularRealSunlight");
                lightRoot.transform.SetParent(loft, false);
                // The component builds the light in its Start, parenting it to this object's
                // parent, the Loft.
                lightRoot.AddComponent<CozyLoftPanoramaSunlight>();
            }
            catch (Exception exception)
            {
                CozyRoomPlugin.Log?.LogError("[LoftPanorama] Installation failed: " + exception);
            }
        }

        /// <summary>
        /// Format: 4-byte signature, int32 version (must be 1), int32 part count (1 to 32). Each
        /// part has a name, a material name, an int32 vertex count (3 to 100000) with five floats
        /// per vertex (x, y, z, u, v), and an int32 index count (3 to 600000, a multiple of 3)
        /// followed by the indices. A missing file returns null. Bad values throw
        /// InvalidDataException and a short file throws from BinaryReader; both reach Install's
        /// catch.
        /// </summary>
        private static List<Part> ReadConvertedGLB()
        {
            string path = Path.Combine(AssetDirectory, "CozyLoftPanorama.cwm1");
            if (!File.Exists(path))
            {
                return null;
            }
            List<Part> outputs = new List<Part>();
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // A file shorter than 4 bytes yields a shorter array, which the Length test
                // rejects.
                byte[] signature = reader.ReadBytes(4);
                if (signature.Length != 4 || signature[0] != 'C' || signature[1] != 'W' || signature[2] != 'N' || signature[3] != '1')
                {
                    throw new InvalidDataException("Invalid loft panorama mesh signature");
                }
                int version = reader.ReadInt32();
                int count = reader.ReadInt32();
                if (version != 1 || count < 1 || count > 32)
                {
                    throw new InvalidDataException("Invalid loft panorama mesh count");
                }
                for (int m = 0; m < count; m++)
                {
                    string name = ReadString(reader);
                    string material = ReadString(reader);
                    int vertexCount = reader.ReadInt32();
                    if (vertexCount < 3 || vertexCount > 100000)
                    {
                        throw new InvalidDataException("Invalid loft mesh vertex count");
                    }
                    Vector3[] vertices = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                    {
                        vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    }
                    int indexCount = reader.ReadInt32();
                    if (indexCount < 3 || indexCount > 600000 || indexCount % 3 != 0)
                    {
                        throw new InvalidDataException("Invalid loft mesh triangle count");
                    }
                    int[] triangles = new int[indexCount];
                    for (int i = 0; i < indexCount; i++)
                    {
                        triangles[i] = reader.ReadInt32();
                        // Every index must point inside this part's own vertex array.
                        if (triangles[i] < 0 || triangles[i] >= vertexCount)
                        {
                            throw new InvalidDataException("Invalid loft mesh triangle index");
                        }
                    }
                    Mesh mesh = new Mesh();
                    mesh.name = "OriginalGlassWindow_" + name;
                    // Set before triangles are assigned: up to 100000 vertices exceed the 65535
                    // that 16-bit indices can address.
                    mesh.indexFormat = IndexFormat.UInt32;
                    mesh.vertices = vertices;
                    mesh.uv = uvs;
                    mesh.triangles = triangles;
                    // The file carries no normals, so they are rebuilt from the triangles.
                    mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    outputs.Add(new Part { Name = name, Material = material, Mesh = mesh });
                }
            }
            return outputs;
        }

        private static string ReadString(BinaryReader reader)
        {
            // The prefix counts UTF-8 bytes, not characters.
            int length = reader.ReadInt32();
            if (length < 1 || length > 255)
            {
                throw new InvalidDataException("Invalid loft mesh name");
            }
            byte[] data = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at end of stream rather than throwing, so the short
            // read is raised here.
            if (data.Length != length)
            {
                throw new EndOfStreamException();
            }
            return System.Text.Encoding.UTF8.GetString(data);
        }

        private static Material GetMaterial(string name)
        {
            Material cached;
            // Unity's null test means a cached material that was destroyed is rebuilt, not
            // returned.
            if (materialCache.TryGetValue(name, out cached) && cached != null)
            {
                return cached;
            }
            Material material;
            // Only glass, in any letter case, gets the see-through material; every other name gets
            // a textured material.
            if (string.Equals(name, "glass", StringComparison.OrdinalIgnoreCase))
            {
                // Shaders are tried in order; each property below is set only if the chosen shader
                // has it, so one block serves whichever shader was found.
                material = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Standard"));
                material.name = "LoftPanorama_ClearBlueGlass";
                // With the SrcAlpha / OneMinusSrcAlpha blend below, alpha 0.15 keeps 85% of what
                // lies behind.
                Color glass = new Color(0.86f, 0.95f, 1f, 0.15f);
                material.color = glass;
                if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", glass);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", glass);
                if (material.HasProperty("_Color")) material.SetColor("_Color", glass);
                material.SetOverrideTag("RenderType", "Transparent");
                // Render after opaque walls so the recessed frame behind is visible.
                if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", 1f);
                if (material.HasProperty("_BlendMode")) material.SetFloat("_BlendMode", 0f);
                if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 3f);
                material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                // No depth write, so transparent surfaces drawn after the glass are not hidden by
                // it.
                material.SetInt("_ZWrite", 0);
                if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
                if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", (float)CullMode.Off);
                if (material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable", 1f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.EnableKeyword("_BLENDMODE_ALPHA");
                material.renderQueue = (int)RenderQueue.Transparent;
            }
            else
            {
                // Looks for Loft_<name>.png; a missing or undecodable file gives null, which is
                // passed on as is.
                Texture2D texture = LoadTexture("Loft_" + name + ".png");
                // Any name containing Gold, in any case, gets a warm tint; others stay white.
                Color tint = name.IndexOf("Gold", StringComparison.OrdinalIgnoreCase) >= 0 ? new Color(0.98f, 0.92f, 0.77f) : Color.white;
                material = CozyRoomManager.CreateHDRPMaterial(tint, texture, null, 0.15f);
                material.name = "LoftPanorama_OriginalGLB_" + name;
                // GLB winding is not reliable across every exporter, so render both sides.
                if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", (float)CullMode.Off);
            }
            // Later parts with the same name reuse this instance.
            materialCache[name] = material;
            return material;
        }

        private static Texture2D LoadTexture(string file)
        {
            string path = Path.Combine(AssetDirectory, file);
            if (!File.Exists(path))
            {
                return null;
            }
            // 2×2 is a placeholder; LoadImage replaces its size and pixels with the decoded image.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(File.ReadAllBytes(path)))
            {
                // A failed decode frees the placeholder and returns null, the same as a missing
                // file.
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            texture.name = "CozyLoft_" + file;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            return texture;
        }

        private static void AddOutdoorBackdrop(Transform loft)
        {
            GameObject root = new GameObject("LoftPanorama_SoftBlueSkyGreenTrees_Backdrop");
            root.transform.SetParent(loft, false);
            // 0.27 m outside the wall plane, behind the window root at WallX+0.05, so it is seen
            // through the glass.
            root.transform.localPosition = new Vector3(WallX - 0.27f, CenterY, CenterZ);
            root.transform.localRotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
            Mesh planeMesh = new Mesh();
            planeMesh.name = "LoftPanorama_OutsideDaylightPlane";
            // Use a slightly larger backdrop than the window so the outside
            // image fills the whole rectangular hole.
            float halfWidth = 4.59f;
            float halfHeight = 1.79f;
            // 4.59 × 2 = 9.18 m by 1.79 × 2 = 3.58 m: 0.04 m beyond the 9.10 × 3.50 opening on
            // every side.
            planeMesh.vertices = new Vector3[]
            {
                new Vector3(-halfWidth, -halfHeight, 0), new Vector3(halfWidth, -halfHeight, 0),
                new Vector3(-halfWidth, halfHeight, 0), new Vector3(halfWidth, halfHeight, 0)
            };
            planeMesh.uv = new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            // Two triangles, corners 0,1,2 and 1,3,2, with UV (0,0) bottom-left and (1,1)
            // top-right.
            planeMesh.triangles = new int[] { 0, 1, 2, 1, 3, 2 };
            planeMesh.RecalculateNormals();
            root.AddComponent<MeshFilter>().sharedMesh = planeMesh;
            // HDRP Unlit needs no sunlight and remains readable inside the dim Loft.
            Material growth = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Texture") ?? Shader.Find("Standard"));
            growth.name = "LoftPanorama_DistantSkyFoliage";
            Texture2D outside = LoadTexture("loft_outside_daylight.png");
            // Without the image the plane stays plain white.
            if (outside != null)
            {
                growth.mainTexture = outside;
                if (growth.HasProperty("_UnlitColorMap")) growth.SetTexture("_UnlitColorMap", outside);
                if (growth.HasProperty("_BaseColorMap")) growth.SetTexture("_BaseColorMap", outside);
                if (growth.HasProperty("_MainTex")) growth.SetTexture("_MainTex", outside);
                growth.EnableKeyword("_UNLIT_COLOR_MAP");
            }
            growth.color = Color.white;
            if (growth.HasProperty("_UnlitColor")) growth.SetColor("_UnlitColor", Color.white);
            if (growth.HasProperty("_BaseColor")) growth.SetColor("_BaseColor", Color.white);
            // Culling off, so the plane shows whichever way its normal faces.
            if (growth.HasProperty("_CullMode")) growth.SetFloat("_CullMode", (float)CullMode.Off);
            MeshRenderer renderer = root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = growth;
            renderer.receiveShadows = false;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        private static void AddGlassBarrier(Transform loft)
        {
            GameObject barrier = new GameObject("LoftPanorama_TransparentSolidGlassCollider");
            barrier.transform.SetParent(loft, false);
            // Centred on the wall plane and given no renderer, so nothing is drawn.
            barrier.transform.localPosition = new Vector3(WallX, CenterY, CenterZ);
            BoxCollider collider = barrier.AddComponent<BoxCollider>();
            // 0.18 m thick along X, with height on Y and width on Z matching the opening; not a
            // trigger, so it blocks movement through the window.
            collider.size = new Vector3(0.18f, WindowHeight, WindowWidth);
            collider.isTrigger = false;
        }

        private static void AddPerimeterTrim(Transform loft)
        {
            // One material is shared by all four bars.
            Material white = CozyRoomManager.CreateHDRPMaterial(new Color(0.97f, 0.95f, 0.91f), null, null, 0f);
            // Left and right bars sit at Z = 4.5 ∓ 4.55 (-0.05 and 9.05), 0.23 m into the room.
            // They are 0.12 m taller than the opening so they overlap the top and bottom bars.
            AddTrim(loft, "Left", new Vector3(WallX + 0.23f, CenterY, CenterZ - WindowWidth * 0.5f), new Vector3(0.1f, WindowHeight + 0.12f, 0.075f), white);
            AddTrim(loft, "Right", new Vector3(WallX + 0.23f, CenterY, CenterZ + WindowWidth * 0.5f), new Vector3(0.1f, WindowHeight + 0.12f, 0.075f), white);
            // Top and bottom bars sit at Y = 6.78 ± 1.75, that is 8.53 and 5.03.
            AddTrim(loft, "Top", new Vector3(WallX + 0.23f, CenterY + WindowHeight * 0.5f, CenterZ), new Vector3(0.1f, 0.075f, WindowWidth), white);
            AddTrim(loft, "Bottom", new Vector3(WallX + 0.23f, CenterY - WindowHeight * 0.5f, CenterZ), new Vector3(0.1f, 0.075f, WindowWidth), white);
        }

        private static void AddTrim(Transform loft, string name, Vector3 pos, Vector3 size, Material mat)
        {
            // The primitive cube is 1 m per side, so the scale below equals the bar size in
            // metres.
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = "LoftPanorama_ThinTrim_" + name;
            box.transform.SetParent(loft, false);
            box.transform.localPosition = pos;
            box.transform.localScale = size;
            box.GetComponent<MeshRenderer>().sharedMaterial = mat;
            Collider collider = box.GetComponent<Collider>();
            if (collider != null)
            {
                // Removes the cube's default collider so the trim does not block movement; Destroy
                // takes effect at the end of the frame.
                UnityEngine.Object.Destroy(collider);
            }
        }
    }

    /// <summary>
    /// A component that holds only a string id.
    /// </summary>
    internal sealed class CozyLooseItemMarker : MonoBehaviour
    {
        internal string id;
    }
}
