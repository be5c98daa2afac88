// Stand-in for the Unity engine: GeometryUtility, view frustum planes and box tests.
namespace UnityEngine
{
    public static partial class GeometryUtility
    {
        // Planes (normals pointing inside) of the clip matrix: left, right, bottom, top, near, far.
        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            Vector4 r0 = worldToProjectionMatrix.GetRow(0), r1 = worldToProjectionMatrix.GetRow(1);
            Vector4 r2 = worldToProjectionMatrix.GetRow(2), r3 = worldToProjectionMatrix.GetRow(3);
            planes[0] = FromRow(r3 + r0);
            planes[1] = FromRow(r3 - r0);
            planes[2] = FromRow(r3 + r1);
            planes[3] = FromRow(r3 - r1);
            planes[4] = FromRow(r3 + r2);
            planes[5] = FromRow(r3 - r2);
        }

        private static Plane FromRow(Vector4 row)
        {
            var normal = new Vector3(row.x, row.y, row.z);
            float length = normal.magnitude;
            if (length < 1e-12f) return new Plane(Vector3.up, 0f);
            return new Plane(normal, row.w / length);
        }

        // False only when the box lies wholly behind one of the planes.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 center = bounds.center, extents = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float reach = extents.x * System.Math.Abs(n.x) + extents.y * System.Math.Abs(n.y) + extents.z * System.Math.Abs(n.z);
                if (plane.GetDistanceToPoint(center) + reach < 0f) return false;
            }
            return true;
        }
    }
}
