// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// Rendering: meshes that hold real geometry, renderers with world bounds, materials that keep every property,
// textures that keep their pixels, PNG decoding, cameras and lights that keep their settings, frustum tests.
// Nothing is drawn. Each frame, every enabled camera raises RenderPipelineManager's begin/end camera events.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }

    public struct ScriptableRenderContext { }

    /// <summary>The begin/end events are raised for every enabled camera (lowest depth first) at the end of
    /// each frame, once something has subscribed.</summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        static RenderPipelineManager() { StubEngine.FrameEnded += RenderCameras; }

        static void RenderCameras()
        {
            var context = new ScriptableRenderContext();
            foreach (Camera cam in Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth))
            {
                beginCameraRendering?.Invoke(context, cam);
                endCameraRendering?.Invoke(context, cam);
            }
        }
    }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }
    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    // ---------------------------------------------------------------- meshes

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        // UV channels 0..7; uv, uv2 and uv3 are channels 0, 1 and 2.
        Vector2[][] m_UVs = new Vector2[8][];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        Bounds m_Bounds;

        /// <summary>
        /// Only stored: setting vertices here accepts any count, whereas Unity refuses more than
        /// 65535 vertices while the format is UInt16 and logs an error.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds => m_Bounds;

        // Setting vertices recomputes the bounds and resizes the existing normals and UVs, as in Unity.
        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                if (m_Normals.Length > 0) Array.Resize(ref m_Normals, m_Vertices.Length);
                for (int ch = 0; ch < m_UVs.Length; ch++) if (m_UVs[ch] != null) Array.Resize(ref m_UVs[ch], m_Vertices.Length);
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set { if (FitsVertices(value, "normals")) m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
        public Vector2[] uv2 { get => GetUV(1); set => SetUV(1, value); }
        public Vector2[] uv3 { get => GetUV(2); set => SetUV(2, value); }
        Vector2[] GetUV(int ch) => m_UVs[ch] != null ? (Vector2[])m_UVs[ch].Clone() : new Vector2[0];
        void SetUV(int ch, Vector2[] value) { if (FitsVertices(value, "uv")) m_UVs[ch] = value != null && value.Length > 0 ? (Vector2[])value.Clone() : null; }

        // Like Unity, a per-vertex array of the wrong length is refused (an empty one clears the channel).
        bool FitsVertices(Array value, string what)
        {
            if (value == null || value.Length == 0 || value.Length == m_Vertices.Length) return true;
            Console.Error.WriteLine($"Mesh {name}: {what} array of {value.Length} does not match the {m_Vertices.Length} vertices.");
            return false;
        }

        /// <summary>All submeshes' indices, one after another; setting it makes a single submesh.</summary>
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set { if (!ValidIndices(value)) return; m_SubMeshes = new List<int[]> { (int[])value.Clone() }; }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                int n = Math.Max(0, value);
                while (m_SubMeshes.Count > n) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < n) m_SubMeshes.Add(new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs?.ToArray());
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris?.ToArray(), submesh);
        public void SetTriangles(int[] tris, int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Console.Error.WriteLine($"Mesh {name}: failed setting triangles, submesh index {submesh} is out of bounds.");
                return;
            }
            if (!ValidIndices(tris)) return;
            m_SubMeshes[submesh] = (int[])tris.Clone();
        }
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        // Unity refuses index lists that are not whole triangles or point past the vertices.
        bool ValidIndices(int[] tris)
        {
            if (tris == null) return false;
            if (tris.Length % 3 != 0 || tris.Any(i => i < 0 || i >= m_Vertices.Length))
            {
                Console.Error.WriteLine($"Mesh {name}: failed setting triangles, an index is out of bounds or the count is not a multiple of 3.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing here. In Unity it only hints that the mesh will change often, so nothing
        /// read back from the mesh differs.
        /// </summary>
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds(); b.SetMinMax(lo, hi); m_Bounds = b;
        }

        /// <summary>Each vertex gets the area-weighted sum of the normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_Vertices[tris[i]], b = m_Vertices[tris[i + 1]], c = m_Vertices[tris[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>Appends every instance's vertices (moved by its matrix when useMatrices) and the chosen
        /// submesh's triangles, into one submesh or one submesh per instance.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var uvs = new List<Vector2>[8];
            var subs = new List<List<int>>();
            bool anyNormals = combine.Any(ci => ci.mesh != null && ci.mesh.m_Normals.Length > 0);
            for (int ch = 0; ch < 8; ch++)
                if (combine.Any(ci => ci.mesh != null && ci.mesh.m_UVs[ch] != null)) uvs[ch] = new List<Vector2>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int baseIndex = verts.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                foreach (Vector3 v in m.m_Vertices) verts.Add(mat.MultiplyPoint3x4(v));
                if (anyNormals)
                    for (int i = 0; i < m.m_Vertices.Length; i++)
                        norms.Add(i < m.m_Normals.Length ? mat.MultiplyVector(m.m_Normals[i]).normalized : Vector3.zero);
                for (int ch = 0; ch < 8; ch++)
                    if (uvs[ch] != null)
                        for (int i = 0; i < m.m_Vertices.Length; i++)
                            uvs[ch].Add(m.m_UVs[ch] != null && i < m.m_UVs[ch].Length ? m.m_UVs[ch][i] : Vector2.zero);
                if (subs.Count == 0 || !mergeSubMeshes) subs.Add(new List<int>());
                if (ci.subMeshIndex >= 0 && ci.subMeshIndex < m.m_SubMeshes.Count)
                    foreach (int i in m.m_SubMeshes[ci.subMeshIndex]) subs[subs.Count - 1].Add(baseIndex + i);
            }
            m_Vertices = verts.ToArray();
            m_Normals = norms.ToArray();
            for (int ch = 0; ch < 8; ch++) m_UVs[ch] = uvs[ch]?.ToArray();
            m_SubMeshes = subs.Count > 0 ? subs.Select(s => s.ToArray()).ToList() : new List<int[]> { new int[0] };
            RecalculateBounds();
        }

        internal override Object StubClone()
        {
            var c = (Mesh)base.StubClone();
            c.m_UVs = (Vector2[][])m_UVs.Clone();
            c.m_SubMeshes = new List<int[]>(m_SubMeshes);
            return c;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // ---------------------------------------------------------------- renderers

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }

        /// <summary>Like Unity, reading material(s) first replaces each shared material by a copy owned by this
        /// renderer, so changes do not reach other renderers. Setting it is the same as setting the shared one.</summary>
        public Material material { get { OwnMaterials(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { OwnMaterials(); return sharedMaterials; } set => sharedMaterials = value; }

        void OwnMaterials()
        {
            Material[] mats = (Material[])m_Materials.Clone();
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] != null && !ReferenceEquals(mats[i].m_Owner, this))
                {
                    Material copy = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
                    copy.m_Owner = this;
                    mats[i] = copy;
                }
            m_Materials = mats;
        }

        internal virtual Mesh RenderMesh() => null;

        /// <summary>The mesh's bounds in the renderer's local space (zero size without a mesh).</summary>
        public Bounds localBounds => RenderMesh() is Mesh m ? m.bounds : new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>World-space box around the mesh bounds carried through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = RenderMesh();
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds lb = m.bounds;
                Matrix4x4 mat = transform.localToWorldMatrix;
                Vector3 lo = Vector3.zero, hi = Vector3.zero;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 w = mat.MultiplyPoint3x4(corner);
                    if (i == 0) lo = hi = w; else { lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w); }
                }
                var b = new Bounds(); b.SetMinMax(lo, hi); return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh RenderMesh() => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        /// <summary>
        /// This stub's skinned renderer holds no mesh, so RenderMesh stays null and its bounds are
        /// a zero-size box at the transform's position. In Unity they enclose the skinned mesh.
        /// </summary>
        public bool updateWhenOffscreen { get; set; }
    }

    /// <summary>
    /// These renderers hold no geometry here either, so their bounds are a zero-size box at the
    /// transform's position. In Unity they enclose the particles, trail or line.
    /// </summary>
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    // ---------------------------------------------------------------- shaders and materials

    /// <summary>Shader.Find knows the names listed in Declared; every other name gives null. Each shader
    /// declares the material properties that its real counterpart has and that the plug-in touches.</summary>
    public sealed class Shader : Object
    {
        static readonly string[] HdrpCommon =
        {
            "_SurfaceType", "_BlendMode", "_AlphaCutoffEnable", "_AlphaCutoff", "_SrcBlend", "_DstBlend", "_ZWrite",
            "_TransparentZWrite", "_CullMode", "_CullModeForward", "_TransparentCullMode", "_DoubleSidedEnable",
            "_EmissiveColor", "_EmissiveColorMap", "_EmissiveColorLDR", "_Color", "_MainTex",
        };
        static readonly Dictionary<string, string[]> Declared = new Dictionary<string, string[]>
        {
            ["HDRP/Lit"] = HdrpCommon.Concat(new[] { "_BaseColor", "_BaseColorMap", "_Metallic", "_Smoothness", "_AlbedoAffectEmissive",
                "_EnableBlendModePreserveSpecularLighting", "_RefractionModel", "_Ior", "_Thickness" }).ToArray(),
            ["HDRP/Unlit"] = HdrpCommon.Concat(new[] { "_UnlitColor", "_UnlitColorMap" }).ToArray(),
            ["Standard"] = new[] { "_Color", "_MainTex", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Metallic", "_Glossiness",
                "_EmissionColor", "_EmissionMap", "_Cutoff" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Unlit/Transparent"] = new[] { "_MainTex" },
        };
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();

        internal HashSet<string> m_Properties;
        internal int m_Queue;

        public static Shader Find(string name)
        {
            if (name == null || !Declared.TryGetValue(name, out string[] props)) return null;
            if (s_Found.TryGetValue(name, out Shader s) && s != null) return s;
            s = new Shader { name = name, m_Properties = new HashSet<string>(props), m_Queue = name == "Unlit/Transparent" ? 3000 : 2000 };
            s_Found[name] = s;
            return s;
        }
    }

    public class Material : Object
    {
        Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>();
        Dictionary<string, Vector2> m_Offsets = new Dictionary<string, Vector2>();
        Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        HashSet<string> m_Keywords = new HashSet<string>();
        int m_Queue = -1;
        internal Renderer m_Owner;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyFrom(source);
        }

        void CopyFrom(Material s)
        {
            m_Floats = new Dictionary<string, float>(s.m_Floats);
            m_Colors = new Dictionary<string, Color>(s.m_Colors);
            m_Textures = new Dictionary<string, Texture>(s.m_Textures);
            m_Scales = new Dictionary<string, Vector2>(s.m_Scales);
            m_Offsets = new Dictionary<string, Vector2>(s.m_Offsets);
            m_Tags = new Dictionary<string, string>(s.m_Tags);
            m_Keywords = new HashSet<string>(s.m_Keywords);
            m_Queue = s.m_Queue;
            enableInstancing = s.enableInstancing;
            globalIlluminationFlags = s.globalIlluminationFlags;
        }

        internal override Object StubClone()
        {
            var c = (Material)base.StubClone();
            c.CopyFrom(this);
            c.m_Owner = null;
            return c;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        /// <summary>-1 (the default) means the shader's queue.</summary>
        public int renderQueue { get => m_Queue >= 0 ? m_Queue : shader != null ? shader.m_Queue : 2000; set => m_Queue = value; }

        /// <summary>True when the property was set on this material or the shader declares it.</summary>
        public bool HasProperty(string name)
            => m_Floats.ContainsKey(name) || m_Colors.ContainsKey(name) || m_Textures.ContainsKey(name)
               || (shader != null && shader.m_Properties.Contains(name));

        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public void SetInt(string name, int value) => m_Floats[name] = value;
        /// <summary>
        /// A float never set on this material reads 0 here, while Unity reads the shader's default
        /// value for a property the shader declares.
        /// </summary>
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        /// <summary>
        /// A colour never set reads as clear black here, while Unity gives the shader's default
        /// value for a property the shader declares.
        /// </summary>
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTextureScale(string name, Vector2 value) => m_Scales[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => m_Offsets[name] = value;

        /// <summary>
        /// Always the _Color and _MainTex properties here. Unity uses the colour and texture the
        /// shader marks as its main ones, and uses these names only when there is no such mark.
        /// </summary>
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => m_Scales.TryGetValue("_MainTex", out Vector2 v) ? v : Vector2.one; set => m_Scales["_MainTex"] = value; }
        public Vector2 mainTextureOffset { get => m_Offsets.TryGetValue("_MainTex", out Vector2 v) ? v : Vector2.zero; set => m_Offsets["_MainTex"] = value; }

        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }

    // ---------------------------------------------------------------- textures

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; set; }
    }

    /// <summary>Pixels are kept row by row from the bottom row up, as in Unity.</summary>
    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mip-chain arguments are ignored. Pixels keep full float colours, where
        /// Unity's RGBA32 would round each channel to 8 bits, and no mip levels exist.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }

        internal void Resize(int w, int h)
        {
            width = Math.Max(1, w); height = Math.Max(1, h);
            m_Pixels = new Color[width * height];
        }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Math.Clamp(x, 0, width - 1); y = Math.Clamp(y, 0, height - 1); }
            return y * width + x;
        }

        /// <summary>
        /// Coordinates outside the texture are dropped here. Unity's SetPixel clamps or repeats
        /// them by the wrap mode, as GetPixel does below.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => m_Pixels[Index(x, y)];
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture.");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        /// <summary>
        /// Does nothing, as there is no GPU copy. makeNoLongerReadable is ignored, so GetPixels
        /// still works here after Apply(true, true), where Unity would refuse to read the pixels.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        static Texture2D s_White;
        /// <summary>A shared 4x4 all-white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    s_White.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return s_White;
            }
        }

        internal override Object StubClone()
        {
            var c = (Texture2D)base.StubClone();
            c.m_Pixels = (Color[])m_Pixels.Clone();
            return c;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    /// <summary>LoadImage decodes PNG only: 8-bit grey, grey+alpha, RGB or RGBA, not interlaced. On success the
    /// texture takes the image's size and pixels; any other data returns false and leaves it unchanged.</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// Unity's LoadImage also decodes JPG, and PNG files with palettes, 16-bit channels or
        /// interlacing. All of those give false here.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null) return false;
            try
            {
                if (!DecodePng(data, out int w, out int h, out Color[] pixels)) return false;
                tex.Resize(w, h);
                tex.SetPixels(pixels);
                return true;
            }
            catch (Exception) { return false; }
        }

        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        static bool DecodePng(byte[] data, out int w, out int h, out Color[] pixels)
        {
            w = h = 0; pixels = null;
            if (data.Length < 8 || !data.Take(8).SequenceEqual(Signature)) return false;
            int pos = 8, colorType = -1, channels = 0;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (len < 0 || body + len > data.Length) return false;
                if (type == "IHDR")
                {
                    w = Int(data, body); h = Int(data, body + 4);
                    int depth = data[body + 8], interlace = data[body + 12];
                    colorType = data[body + 9];
                    channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 4 ? 2 : colorType == 6 ? 4 : 0;
                    if (depth != 8 || interlace != 0 || channels == 0 || w <= 0 || h <= 0) return false;
                }
                else if (type == "IDAT") idat.Write(data, body, len);
                else if (type == "IEND") break;
                pos = body + len + 4;
            }
            if (channels == 0 || idat.Length == 0) return false;

            int stride = w * channels;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int got = 0, n;
                while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
                if (got < raw.Length) return false;
            }

            var rows = new byte[h][];
            byte[] prev = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                var row = new byte[stride];
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? row[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int add = filter switch
                    {
                        0 => 0,
                        1 => a,
                        2 => b,
                        3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => -1,
                    };
                    if (add < 0) return false;
                    row[i] = (byte)(row[i] + add);
                }
                rows[y] = row; prev = row;
            }

            pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                byte[] row = rows[h - 1 - y]; // PNG rows run top-down, texture rows bottom-up
                for (int x = 0; x < w; x++)
                {
                    int i = x * channels;
                    byte r, g, bl, al = 255;
                    if (channels <= 2) { r = g = bl = row[i]; if (channels == 2) al = row[i + 1]; }
                    else { r = row[i]; g = row[i + 1]; bl = row[i + 2]; if (channels == 4) al = row[i + 3]; }
                    pixels[y * w + x] = new Color32(r, g, bl, al);
                }
            }
            return true;
        }

        static int Int(byte[] d, int p) => (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3];

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    // ---------------------------------------------------------------- cameras and lights

    public sealed class Camera : Behaviour
    {
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Width over height of the target texture, or of the screen.</summary>
        internal float Aspect => targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;

        /// <summary>Copies the other camera's settings, its transform's pose and its layer, as Unity does.</summary>
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            depth = other.depth; cullingMask = other.cullingMask; nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane; fieldOfView = other.fieldOfView; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }
    }

    public static class GeometryUtility
    {
        /// <summary>Fills planes with the camera frustum (left, right, bottom, top, near, far), normals inward.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            // Only a perspective frustum is built, since this stub's Camera has no orthographic
            // mode. Unity builds box-shaped planes for orthographic cameras.
            if (planes == null || planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.");
            Transform t = camera.transform;
            Vector3 p = t.position, f = t.forward, u = t.up, r = t.right;
            float tanV = MathF.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad), tanH = tanV * camera.Aspect;
            planes[0] = new Plane(Vector3.Cross(u, f - r * tanH), p);
            planes[1] = new Plane(Vector3.Cross(f + r * tanH, u), p);
            planes[2] = new Plane(Vector3.Cross(f - u * tanV, r), p);
            planes[3] = new Plane(Vector3.Cross(r, f + u * tanV), p);
            planes[4] = new Plane(f, p + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, p + f * camera.farClipPlane);
        }

        /// <summary>False when the box lies wholly behind any one plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane pl in planes)
            {
                Vector3 n = pl.normal;
                float reach = MathF.Abs(n.x) * e.x + MathF.Abs(n.y) * e.y + MathF.Abs(n.z) * e.z;
                if (pl.GetDistanceToPoint(c) + reach < 0f) return false;
            }
            return true;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public Texture cookie { get; set; }
    }
}
