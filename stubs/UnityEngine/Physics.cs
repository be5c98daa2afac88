// Stand-in for the Unity engine: Physics queries answered from the live colliders' world bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                if (body != null) return body.transform;
                return m_Collider != null ? m_Collider.transform : null;
            }
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        private static readonly bool[,] ignoredLayers = new bool[32, 32];

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static void Reset()
        {
            ignoredPairs.Clear();
            Array.Clear(ignoredLayers, 0, ignoredLayers.Length);
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        // ---- collision tables ----

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) ignoredPairs.Add(Pair(collider1, collider2));
            else ignoredPairs.Remove(Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && ignoredPairs.Contains(Pair(collider1, collider2));

        public static void IgnoreLayerCollision(int layer1, int layer2) => IgnoreLayerCollision(layer1, layer2, true);

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            ignoredLayers[layer1, layer2] = ignore;
            ignoredLayers[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1, layer2];

        // ---- geometry helpers ----

        // World axis-aligned box of a local box (center, half size) under a transform.
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 half)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint3x4(center);
            var e = new Vector3(
                Math.Abs(m.m00) * half.x + Math.Abs(m.m01) * half.y + Math.Abs(m.m02) * half.z,
                Math.Abs(m.m10) * half.x + Math.Abs(m.m11) * half.y + Math.Abs(m.m12) * half.z,
                Math.Abs(m.m20) * half.x + Math.Abs(m.m21) * half.y + Math.Abs(m.m22) * half.z);
            return new Bounds(c, e * 2f);
        }

        private static Vector3 RotatedExtents(Vector3 half, Quaternion orientation)
        {
            Vector3 r = orientation * new Vector3(half.x, 0f, 0f);
            Vector3 u = orientation * new Vector3(0f, half.y, 0f);
            Vector3 f = orientation * new Vector3(0f, 0f, half.z);
            return new Vector3(
                Math.Abs(r.x) + Math.Abs(u.x) + Math.Abs(f.x),
                Math.Abs(r.y) + Math.Abs(u.y) + Math.Abs(f.y),
                Math.Abs(r.z) + Math.Abs(u.z) + Math.Abs(f.z));
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            foreach (Object o in World.Snapshot())
            {
                if (!(o is Collider c) || !c.IsLive) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // UseGlobal acts as Collide in this stub, so triggers are hit unless Ignore is
                // passed; Unity resolves UseGlobal through Physics.queriesHitTriggers, which is
                // true by default.
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        // Casts a box of half size `half` (zero for a ray) from origin along direction against one collider's bounds.
        // A ray starting inside a collider does not hit it; a shape starting inside hits at distance 0.
        internal static bool Cast(Collider collider, Vector3 origin, Vector3 direction, Vector3 half, float maxDistance, bool shape, ref RaycastHit hit)
        {
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            // Every collider is tested by its world axis-aligned bounds, not its real shape, so a
            // hit lands on a box face with an axis-aligned normal and can occur near the corners
            // of a sphere or capsule, where Unity would miss it.
            Bounds b = collider.bounds;
            b.extents += half;
            if (b.Contains(origin))
            {
                if (!shape) return false;
                // A start-overlap hit takes the origin as its point here; Unity's sweep queries
                // also give distance 0 and a normal opposite the sweep, but return the zero vector
                // as the point.
                hit = new RaycastHit { m_Point = origin, m_Normal = -dir, m_Distance = 0f, m_Collider = collider };
                return true;
            }
            float tMin = 0f, tMax = float.PositiveInfinity;
            int axis = -1;
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 3; i++)
            {
                float o = origin[i], d = dir[i];
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < lo[i] || o > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o) / d, t2 = (hi[i] - o) / d;
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    axis = i;
                }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin > maxDistance) return false;
            Vector3 normal = Vector3.zero;
            normal[axis] = dir[axis] > 0f ? -1f : 1f;
            Vector3 point = origin + dir * tMin;
            point[axis] -= normal[axis] * half[axis];
            hit = new RaycastHit { m_Point = point, m_Normal = normal, m_Distance = tMin, m_Collider = collider };
            return true;
        }

        internal static List<RaycastHit> CastAll(Vector3 origin, Vector3 half, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction query, bool shape = true)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, query))
            {
                RaycastHit hit = default;
                if (Cast(c, origin, direction, half, maxDistance, shape, ref hit)) hits.Add(hit);
            }
            // Hits come back sorted nearest first, so a NonAlloc buffer keeps the closest ones;
            // Unity returns the hits of RaycastAll and the NonAlloc casts in no guaranteed order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            First(CastAll(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) =>
            Raycast(origin, direction, out hitInfo, Mathf.Infinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(origin, Vector3.zero, direction, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 delta = end - start;
            return First(CastAll(start, Vector3.zero, delta, delta.magnitude, layerMask, queryTriggerInteraction, false), out hitInfo);
        }

        // ---- shape casts (the shape is swept as its axis-aligned box) ----

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, new Vector3(radius, radius, radius), direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>
        /// The rotated box is swept as the axis-aligned box that encloses it, so for most rotations
        /// it reaches farther than Unity's oriented box.
        /// </summary>
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results,
            Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(center, RotatedExtents(halfExtents, orientation), direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results) =>
            BoxCastNonAlloc(center, halfExtents, direction, results, Quaternion.identity);

        /// <summary>
        /// The capsule is swept as the box around both end spheres, which covers corners that
        /// Unity's capsule does not reach.
        /// </summary>
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 center = (point1 + point2) * 0.5f;
            Vector3 half = new Vector3(Math.Abs(point1.x - point2.x), Math.Abs(point1.y - point2.y), Math.Abs(point1.z - point2.z)) * 0.5f
                + new Vector3(radius, radius, radius);
            return Fill(CastAll(center, half, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        // ---- overlaps ----

        private static List<Collider> OverlapWhere(int layerMask, QueryTriggerInteraction query, Func<Bounds, bool> touches)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, query))
                if (touches(c.bounds)) found.Add(c);
            return found;
        }

        /// <summary>
        /// A collider counts when the sphere reaches its world bounds, so the box corners around a
        /// sphere or capsule collider report overlaps that Unity would not.
        /// </summary>
        private static List<Collider> Sphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            OverlapWhere(layerMask, query, b => b.SqrDistance(position) <= radius * radius);

        private static List<Collider> Box(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            // A rotated query box becomes the axis-aligned box around it, so it overlaps more than
            // Unity's oriented box test.
            var box = new Bounds(center, RotatedExtents(halfExtents, orientation) * 2f);
            return OverlapWhere(layerMask, query, b => b.Intersects(box));
        }

        // Distance from a segment to a box is convex along the segment, so a ternary search finds its minimum.
        private static List<Collider> Capsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction query) =>
            OverlapWhere(layerMask, query, b =>
            {
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (b.SqrDistance(Vector3.Lerp(point0, point1, m1)) <= b.SqrDistance(Vector3.Lerp(point0, point1, m2))) hi = m2;
                    else lo = m1;
                }
                return b.SqrDistance(Vector3.Lerp(point0, point1, (lo + hi) * 0.5f)) <= radius * radius;
            });

        // What touches a collider: a capsule along its axis, any other shape by its bounds.
        internal static Collider[] Overlap(Collider shape, int layerMask, QueryTriggerInteraction query)
        {
            if (shape is CapsuleCollider capsule)
            {
                capsule.WorldSegment(out Vector3 point0, out Vector3 point1, out float radius);
                return Capsule(point0, point1, radius, layerMask, query).ToArray();
            }
            Bounds bounds = shape.bounds;
            return Box(bounds.center, bounds.extents, Quaternion.identity, layerMask, query).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sphere(position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sphere(position, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Box(center, halfExtents, orientation, layerMask, queryTriggerInteraction).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Box(center, halfExtents, orientation, mask, queryTriggerInteraction), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) =>
            OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Capsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);
    }
}
