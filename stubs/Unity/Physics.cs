// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// Physics: colliders as oriented boxes or capsules, queries answered from the live colliders in the scene,
// and trigger messages sent at the end of every frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each query turns every live collider into a world-space oriented box or capsule and tests it
    /// in turn, with no spatial index. Trigger messages come from a pass that compares this frame's
    /// overlapping pairs with the previous frame's, then sends enter, stay or exit. There is no
    /// contact response and no OnCollision messages.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        // The first collider created hooks the trigger pass into the frame loop.
        static Collider() { StubEngine.FrameEnded += Physics.StepTriggers; }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World-space axis-aligned bounds of the collider's shape.</summary>
        public Bounds bounds
        {
            // Unity gives an empty box for a disabled collider or an inactive object. This stub
            // gives the shape's box whatever the enabled and active state.
            get
            {
                PhysShape s = Shape();
                return s != null ? s.Bounds() : new Bounds(transform.position, Vector3.zero);
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            PhysShape s = Physics.IsLive(this) ? Shape() : null;
            Vector3 d = ray.direction.normalized;
            if (s == null || !s.Raycast(ray.origin, d, maxDistance, out float t, out Vector3 n)) return false;
            hitInfo = new RaycastHit { point = ray.origin + d * t, normal = n, distance = t, collider = this };
            return true;
        }

        internal virtual PhysShape Shape() => null;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override PhysShape Shape() => PhysShape.Box(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override PhysShape Shape()
        {
            Vector3 c = transform.TransformPoint(center);
            Vector3 ls = transform.lossyScale;
            float s = MathF.Max(MathF.Abs(ls.x), MathF.Max(MathF.Abs(ls.y), MathF.Abs(ls.z)));
            return new PhysShape { a = c, b = c, r = MathF.Abs(radius) * s };
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        internal override PhysShape Shape() => PhysShape.Capsule(transform, center, radius, height, direction);
    }

    /// <summary>A character controller is an upright capsule.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override PhysShape Shape() => PhysShape.Capsule(transform, center, radius, height, 1);
    }

    /// <summary>A mesh collider answers as the box of its mesh's bounds, turned with its transform.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// convex is never read. A non-convex collider, which Unity tests against the mesh
        /// triangles, also answers here as the box of the mesh bounds.
        /// </summary>
        public bool convex { get; set; }

        internal override PhysShape Shape()
        {
            if (sharedMesh == null) return null;
            Bounds b = sharedMesh.bounds;
            return PhysShape.Box(transform, b.center, b.size);
        }
    }

    /// <summary>
    /// Only holds values, since no simulation runs. Unlike Unity, velocity, angularVelocity,
    /// useGravity and isKinematic never move the object; a body matters here only for trigger
    /// pairing, detectCollisions and message delivery.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool detectCollisions { get; set; } = true;
    }

    public static class Physics
    {
        const int DefaultRaycastLayers = ~(1 << 2);
        const int AllLayers = ~0;

        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit h in Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            return found;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            PhysShape box = PhysShape.Box(center, orientation, halfExtents);
            var result = new List<Collider>();
            foreach (var (c, s) in Live(layerMask, queryTriggerInteraction))
                if (PhysShape.Overlap(box, s)) result.Add(c);
            return result.ToArray();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));

        internal static bool IsLive(Collider c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

        static List<(Collider, PhysShape)> Live(int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<(Collider, PhysShape)>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!IsLive(c) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // UseGlobal is treated like Collide. There is no Physics.queriesHitTriggers
                // setting to consult, as Unity does.
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                PhysShape s = c.Shape();
                if (s != null) list.Add((c, s));
            }
            return list;
        }

        // Ray (radius 0) or sphere sweep; a sweep is a ray against each shape grown by the radius.
        // Shapes that already hold the start point are not hit. Hits come in scene order, unsorted.
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f) return hits;
            Vector3 d = direction / len;
            foreach (var (c, s) in Live(layerMask, q))
            {
                // Growing a box keeps its edges and corners square. A sweep can therefore hit near
                // a box corner where Unity's exact sphere sweep, which rounds them, would miss.
                PhysShape shape = radius > 0f ? s.Grow(radius) : s;
                if (shape.Raycast(origin, d, maxDistance, out float t, out Vector3 n))
                    hits.Add(new RaycastHit { point = origin + d * t - n * radius, normal = n, distance = t, collider = c });
            }
            return hits;
        }

        /// <summary>
        /// Runs at the end of every frame: each enabled trigger is tested against every other enabled collider,
        /// and OnTriggerEnter/Stay/Exit(Collider) go to both objects when one side has a Rigidbody or is a
        /// CharacterController (as Unity does). Ignored pairs and bodies with detectCollisions off are skipped.
        /// </summary>
        internal static void StepTriggers()
        {
            ignored.RemoveWhere(p => p.Item1 == null || p.Item2 == null);
            // Each live collider once, with its rigidbody; a pair needs a trigger and a mover (rigidbody or controller).
            var live = new List<(Collider c, PhysShape s, Bounds box, Rigidbody rb, bool mover)>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!IsLive(c)) continue;
                Rigidbody rb = c.attachedRigidbody;
                if (rb != null && !rb.detectCollisions) continue;
                PhysShape s = c.Shape();
                if (s != null) live.Add((c, s, s.Bounds(), rb, rb != null || c is CharacterController));
            }
            var now = new HashSet<(Collider, Collider)>();
            foreach (var m in live)
            {
                if (!m.mover) continue;
                foreach (var o in live)
                {
                    // Pairs where neither collider is a trigger are dropped, so the
                    // OnCollisionEnter/Stay/Exit messages Unity sends for solid contacts never
                    // arrive. The layer collision matrix is not consulted either, and the pass
                    // runs once per rendered frame rather than on each fixed physics step as in
                    // Unity.
                    if (o.c == m.c || (!m.c.isTrigger && !o.c.isTrigger)) continue;
                    if (o.mover && o.c.GetInstanceID() < m.c.GetInstanceID()) continue; // mover pairs once
                    if (m.c.gameObject == o.c.gameObject || (m.rb != null && m.rb == o.rb)) continue;
                    if (!m.box.Intersects(o.box) || ignored.Contains((m.c, o.c)) || !PhysShape.Overlap(m.s, o.s)) continue;
                    now.Add(m.c.GetInstanceID() < o.c.GetInstanceID() ? (m.c, o.c) : (o.c, m.c));
                }
            }
            HashSet<(Collider, Collider)> before = touching;
            touching = now;
            foreach (var p in now) Send(p, before.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var p in before)
                if (!now.Contains(p) && IsLive(p.Item1) && IsLive(p.Item2)) Send(p, "OnTriggerExit");
        }

        static void Send((Collider, Collider) pair, string message)
        {
            Deliver(pair.Item1, message, pair.Item2);
            Deliver(pair.Item2, message, pair.Item1);
        }

        // The message goes to the collider's object and, if another, to its Rigidbody's object;
        // disabled MonoBehaviours receive it too, as in Unity.
        static void Deliver(Collider self, string message, Collider other)
        {
            if (self == null || other == null) return;
            GameObject go = self.gameObject;
            Rigidbody rb = self.attachedRigidbody;
            Call(go, message, other);
            if (rb != null && rb.gameObject != go) Call(rb.gameObject, message, other);
        }

        static void Call(GameObject go, string message, Collider other)
        {
            if (go == null) return;
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
                if (mb != null) mb.SendStubMessage(message, other);
        }
    }

    /// <summary>
    /// World-space shape of a collider: an oriented box (center, unit axes, half sizes) or a capsule
    /// (segment a-b and radius; a sphere when a == b).
    /// </summary>
    internal sealed class PhysShape
    {
        public bool box;
        public Vector3 c;
        public Vector3[] ax = new Vector3[3];
        public float[] h = new float[3];
        public Vector3 a, b;
        public float r;

        internal static PhysShape Box(Transform t, Vector3 center, Vector3 size)
        {
            var s = new PhysShape { box = true, c = t.TransformPoint(center) };
            Vector3[] local = { Vector3.right, Vector3.up, Vector3.forward };
            float[] sz = { size.x, size.y, size.z };
            for (int i = 0; i < 3; i++)
            {
                Vector3 v = t.TransformVector(local[i]);
                float len = v.magnitude;
                s.ax[i] = len > 1e-9f ? v / len : t.rotation * local[i];
                s.h[i] = MathF.Abs(sz[i]) * len * 0.5f;
            }
            return s;
        }

        internal static PhysShape Box(Vector3 center, Quaternion rotation, Vector3 half)
        {
            var s = new PhysShape { box = true, c = center };
            s.ax[0] = rotation * Vector3.right; s.ax[1] = rotation * Vector3.up; s.ax[2] = rotation * Vector3.forward;
            s.h[0] = MathF.Abs(half.x); s.h[1] = MathF.Abs(half.y); s.h[2] = MathF.Abs(half.z);
            return s;
        }

        internal static PhysShape Capsule(Transform t, Vector3 center, float radius, float height, int direction)
        {
            Vector3 local = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 c = t.TransformPoint(center);
            Vector3 axis = t.TransformVector(local);
            float len = axis.magnitude;
            Vector3 ls = t.lossyScale;
            float sx = MathF.Abs(ls.x), sy = MathF.Abs(ls.y), sz = MathF.Abs(ls.z);
            float rs = direction == 0 ? MathF.Max(sy, sz) : direction == 2 ? MathF.Max(sx, sy) : MathF.Max(sx, sz);
            float r = MathF.Abs(radius) * rs;
            float half = MathF.Max(0f, MathF.Abs(height) * len * 0.5f - r);
            Vector3 u = len > 1e-9f ? axis / len : Vector3.zero;
            return new PhysShape { a = c - u * half, b = c + u * half, r = r };
        }

        /// <summary>The shape grown by d on every side (box corners stay square).</summary>
        internal PhysShape Grow(float d)
        {
            var s = new PhysShape { box = box, c = c, a = a, b = b, r = r + d };
            for (int i = 0; i < 3; i++) { s.ax[i] = ax[i]; s.h[i] = h[i] + d; }
            return s;
        }

        internal Bounds Bounds()
        {
            if (!box)
            {
                Vector3 min = new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z)) - Vector3.one * r;
                Vector3 max = new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z)) + Vector3.one * r;
                return new Bounds((min + max) * 0.5f, max - min);
            }
            float ex = 0f, ey = 0f, ez = 0f;
            for (int i = 0; i < 3; i++)
            {
                ex += MathF.Abs(ax[i].x) * h[i];
                ey += MathF.Abs(ax[i].y) * h[i];
                ez += MathF.Abs(ax[i].z) * h[i];
            }
            return new Bounds(c, new Vector3(ex, ey, ez) * 2f);
        }

        /// <summary>Distance from p to the shape; 0 inside.</summary>
        internal float Distance(Vector3 p)
        {
            if (!box) return MathF.Max(0f, (p - ClosestOnSegment(p, a, b)).magnitude - r);
            Vector3 q = p - c;
            float sum = 0f;
            for (int i = 0; i < 3; i++)
            {
                float d = MathF.Max(MathF.Abs(Vector3.Dot(q, ax[i])) - h[i], 0f);
                sum += d * d;
            }
            return MathF.Sqrt(sum);
        }

        /// <summary>Ray (unit direction d) entering the shape from outside within maxDistance.</summary>
        internal bool Raycast(Vector3 o, Vector3 d, float maxDistance, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if (Distance(o) <= 0f) return false;
            return box ? RayBox(o, d, maxDistance, ref t, ref normal) : RayCapsule(o, d, maxDistance, ref t, ref normal);
        }

        bool RayBox(Vector3 o, Vector3 d, float maxDistance, ref float t, ref Vector3 normal)
        {
            Vector3 p = o - c;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float e = Vector3.Dot(ax[i], p), f = Vector3.Dot(ax[i], d);
                if (MathF.Abs(f) < 1e-9f)
                {
                    if (MathF.Abs(e) > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - e) / f, t2 = (h[i] - e) / f, n = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; n = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = n; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > maxDistance) return false;
            t = tmin;
            normal = ax[axis] * sign;
            return true;
        }

        bool RayCapsule(Vector3 o, Vector3 d, float maxDistance, ref float t, ref Vector3 normal)
        {
            if (r <= 0f) return false;
            float best = float.PositiveInfinity;
            Vector3 bestN = Vector3.zero;
            foreach (Vector3 center in new[] { a, b })
            {
                Vector3 m = o - center;
                float bq = Vector3.Dot(m, d), cq = Vector3.Dot(m, m) - r * r, disc = bq * bq - cq;
                if (disc < 0f) continue;
                float ts = -bq - MathF.Sqrt(disc);
                if (ts >= 0f && ts < best) { best = ts; bestN = (o + d * ts - center) / r; }
            }
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-9f)
            {
                Vector3 u = axis / len, m = o - a;
                Vector3 mp = m - u * Vector3.Dot(m, u), dp = d - u * Vector3.Dot(d, u);
                float A = Vector3.Dot(dp, dp), B = Vector3.Dot(mp, dp), C = Vector3.Dot(mp, mp) - r * r;
                float disc = B * B - A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float tc = (-B - MathF.Sqrt(disc)) / A;
                    Vector3 hit = o + d * tc;
                    float along = Vector3.Dot(hit - a, u);
                    if (tc >= 0f && tc < best && along >= 0f && along <= len)
                    {
                        best = tc;
                        bestN = (hit - (a + u * along)).normalized;
                    }
                }
            }
            if (best > maxDistance) return false;
            t = best;
            normal = bestN;
            return true;
        }

        internal static bool Overlap(PhysShape x, PhysShape y)
        {
            if (x.box && y.box) return BoxBox(x, y);
            if (x.box) return MinAlong(y.a, y.b, p => x.Distance(p)) <= y.r;
            if (y.box) return MinAlong(x.a, x.b, p => y.Distance(p)) <= x.r;
            return MinAlong(x.a, x.b, p => (p - ClosestOnSegment(p, y.a, y.b)).magnitude) <= x.r + y.r;
        }

        // Separating-axis test of two oriented boxes (face axes and edge cross products).
        static bool BoxBox(PhysShape A, PhysShape B)
        {
            Vector3 T = B.c - A.c;
            var axes = new List<Vector3>(15);
            for (int i = 0; i < 3; i++) { axes.Add(A.ax[i]); axes.Add(B.ax[i]); }
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 cr = Vector3.Cross(A.ax[i], B.ax[j]);
                    if (cr.sqrMagnitude > 1e-10f) axes.Add(cr);
                }
            foreach (Vector3 L in axes)
            {
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += MathF.Abs(Vector3.Dot(A.ax[i], L)) * A.h[i];
                    rb += MathF.Abs(Vector3.Dot(B.ax[i], L)) * B.h[i];
                }
                if (MathF.Abs(Vector3.Dot(T, L)) > ra + rb) return false;
            }
            return true;
        }

        // Smallest value of a convex distance function along the segment a-b (ternary search).
        static float MinAlong(Vector3 a, Vector3 b, Func<Vector3, float> f)
        {
            Vector3 ab = b - a;
            if (ab.sqrMagnitude < 1e-12f) return f(a);
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (f(a + ab * m1) <= f(a + ab * m2)) hi = m2; else lo = m1;
            }
            return MathF.Min(f(a + ab * ((lo + hi) * 0.5f)), MathF.Min(f(a), f(b)));
        }

        static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = Vector3.Dot(ab, ab);
            if (l2 < 1e-12f) return a;
            float t = Math.Clamp(Vector3.Dot(p - a, ab) / l2, 0f, 1f);
            return a + ab * t;
        }
    }
}
