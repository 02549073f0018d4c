// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// GameObject.CreatePrimitive: a GameObject with a MeshFilter holding the primitive's real mesh, a MeshRenderer with
// the shared default material, and the matching collider, sized as Unity's built-in primitives:
// Cube 1x1x1 (BoxCollider), Sphere diameter 1 (SphereCollider), Capsule and Cylinder diameter 1 and height 2
// (CapsuleCollider), Plane 10x10 in XZ facing up and Quad 1x1 in XY facing -Z (MeshCollider).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject
    {
        // Built-in meshes and the default material are shared by every primitive, as in Unity.
        static readonly Dictionary<PrimitiveType, Mesh> s_PrimitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_DefaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        static Material DefaultMaterial()
        {
            if (s_DefaultMaterial == null)
            {
                s_DefaultMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };
                s_DefaultMaterial.SetColor("_BaseColor", Color.white);
                s_DefaultMaterial.SetColor("_Color", Color.white);
            }
            return s_DefaultMaterial;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (s_PrimitiveMeshes.TryGetValue(type, out Mesh cached) && cached != null) return cached;
            var b = new PrimitiveBuilder();
            const int Seg = 24;
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 u = n.x != 0f ? Vector3.forward : Vector3.right;
                        Vector3 v = n.y != 0f ? Vector3.forward : Vector3.up;
                        b.Grid(1, 1, (s, t) => (n * 0.5f + u * (s - 0.5f) + v * (t - 0.5f), n));
                    }
                    break;
                case PrimitiveType.Sphere:
                    b.Grid(Seg, 16, (s, t) => { Vector3 d = Dir(s, (t - 0.5f) * MathF.PI); return (d * 0.5f, d); });
                    break;
                case PrimitiveType.Capsule:
                    b.Grid(Seg, 8, (s, t) => { Vector3 d = Dir(s, (t - 1f) * MathF.PI / 2f); return (d * 0.5f + Vector3.down * 0.5f, d); });
                    b.Grid(Seg, 1, (s, t) => { Vector3 d = Dir(s, 0f); return (d * 0.5f + Vector3.up * (t - 0.5f), d); });
                    b.Grid(Seg, 8, (s, t) => { Vector3 d = Dir(s, t * MathF.PI / 2f); return (d * 0.5f + Vector3.up * 0.5f, d); });
                    break;
                case PrimitiveType.Cylinder:
                    b.Grid(Seg, 1, (s, t) => { Vector3 d = Dir(s, 0f); return (d * 0.5f + Vector3.up * (t * 2f - 1f), d); });
                    b.Grid(Seg, 1, (s, t) => (Dir(s, 0f) * 0.5f * t + Vector3.up, Vector3.up));
                    b.Grid(Seg, 1, (s, t) => (Dir(s, 0f) * 0.5f * t + Vector3.down, Vector3.down));
                    break;
                case PrimitiveType.Plane:
                    b.Grid(10, 10, (s, t) => (new Vector3((s - 0.5f) * 10f, 0f, (t - 0.5f) * 10f), Vector3.up));
                    break;
                default:
                    b.Grid(1, 1, (s, t) => (new Vector3(s - 0.5f, t - 0.5f, 0f), Vector3.back));
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.vertices = b.Vertices.ToArray();
            mesh.normals = b.Normals.ToArray();
            mesh.uv = b.UVs.ToArray();
            mesh.triangles = b.Triangles.ToArray();
            s_PrimitiveMeshes[type] = mesh;
            return mesh;
        }

        // Unit direction at longitude fraction s (0..1 around Y) and latitude lat (radians).
        static Vector3 Dir(float s, float lat)
        {
            float lon = s * 2f * MathF.PI;
            return new Vector3(MathF.Cos(lat) * MathF.Cos(lon), MathF.Sin(lat), MathF.Cos(lat) * MathF.Sin(lon));
        }

        sealed class PrimitiveBuilder
        {
            internal readonly List<Vector3> Vertices = new List<Vector3>(), Normals = new List<Vector3>();
            internal readonly List<Vector2> UVs = new List<Vector2>();
            internal readonly List<int> Triangles = new List<int>();

            /// <summary>A (cols x rows) patch of quads over f(s, t), s and t running 0..1.</summary>
            internal void Grid(int cols, int rows, Func<float, float, (Vector3 p, Vector3 n)> f)
            {
                int start = Vertices.Count;
                for (int j = 0; j <= rows; j++)
                    for (int i = 0; i <= cols; i++)
                    {
                        float s = (float)i / cols, t = (float)j / rows;
                        var (p, n) = f(s, t);
                        Vertices.Add(p); Normals.Add(n); UVs.Add(new Vector2(s, t));
                    }
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < cols; i++)
                    {
                        int a = start + j * (cols + 1) + i, c = a + cols + 1;
                        Tri(a, c, a + 1);
                        Tri(a + 1, c, c + 1);
                    }
            }

            // Unity's front faces wind so that Cross(b - a, c - a) points out along the normal.
            void Tri(int a, int b, int c)
            {
                Vector3 face = Vector3.Cross(Vertices[b] - Vertices[a], Vertices[c] - Vertices[a]);
                if (Vector3.Dot(face, Normals[a] + Normals[b] + Normals[c]) < 0f) (b, c) = (c, b);
                Triangles.Add(a); Triangles.Add(b); Triangles.Add(c);
            }
        }
    }
}
