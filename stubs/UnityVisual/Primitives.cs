// Stand-in for the Unity engine: the mesh, filter and renderer a built-in primitive comes with.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PrimitiveVisuals
    {
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material defaultMaterial;

        // Gives a new primitive its shared mesh and a renderer with the shared default material.
        internal static void Add(GameObject go, PrimitiveType type)
        {
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
        }

        private static Mesh MeshOf(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh mesh) && mesh != null) return mesh;
            // Capsule and Cylinder get a 1×2×1 box in this stub, not Unity's rounded meshes. Plane
            // and Quad are boxes flattened to zero thickness, so they have faces on both sides,
            // where Unity's are single-sided.
            mesh = type switch
            {
                PrimitiveType.Sphere => Sphere(0.5f, 12, 24),
                PrimitiveType.Capsule or PrimitiveType.Cylinder => Box(new Vector3(1f, 2f, 1f)),
                PrimitiveType.Plane => Box(new Vector3(10f, 0f, 10f)),
                PrimitiveType.Quad => Box(new Vector3(1f, 1f, 0f)),
                _ => Box(Vector3.one),
            };
            mesh.name = type.ToString();
            meshes[type] = mesh;
            return mesh;
        }

        // Six faces of four vertices each, centred on the origin.
        private static Mesh Box(Vector3 size)
        {
            Vector3 h = size * 0.5f;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            foreach (Vector3 n in normals)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(n, u);
                Vector3 centre = Vector3.Scale(n, h);
                Vector3 du = Vector3.Scale(u, h), dv = Vector3.Scale(v, h);
                int start = vertices.Count;
                vertices.Add(centre - du - dv);
                vertices.Add(centre + du - dv);
                vertices.Add(centre + du + dv);
                vertices.Add(centre - du + dv);
                triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
            }
            return Build(vertices, triangles);
        }

        // Rings of latitude from pole to pole.
        private static Mesh Sphere(float radius, int rings, int segments)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int ring = 0; ring <= rings; ring++)
            {
                float theta = Mathf.PI * ring / rings;
                for (int segment = 0; segment <= segments; segment++)
                {
                    float phi = 2f * Mathf.PI * segment / segments;
                    vertices.Add(new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)) * radius);
                }
            }
            for (int ring = 0; ring < rings; ring++)
            {
                for (int segment = 0; segment < segments; segment++)
                {
                    int a = ring * (segments + 1) + segment, b = a + segments + 1;
                    triangles.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                }
            }
            return Build(vertices, triangles);
        }

        private static Mesh Build(List<Vector3> vertices, List<int> triangles)
        {
            var mesh = new Mesh();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
