// Stand-in for the Unity engine: meshes that keep their vertex arrays and sub-meshes and derive bounds, normals and buffers from them.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        private struct SubMesh
        {
            public int[] indices;
            public MeshTopology topology;
        }

        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Color[] m_Colors = Array.Empty<Color>();
        private Vector2[] m_UV = Array.Empty<Vector2>();
        private List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh { indices = Array.Empty<int>() } };
        private Bounds m_Bounds;

        /// <summary>
        /// Always true in this stub, while Unity gives false for a mesh imported or uploaded with
        /// its CPU-side data discarded.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
        }

        public Color[] colors
        {
            get => (Color[])m_Colors.Clone();
            set => m_Colors = value != null ? (Color[])value.Clone() : Array.Empty<Color>();
        }

        public Color32[] colors32
        {
            get => Array.ConvertAll(m_Colors, c => (Color32)c);
            set => m_Colors = value != null ? Array.ConvertAll(value, c => (Color)c) : Array.Empty<Color>();
        }

        // Every sub-mesh's indices in order; setting makes a single triangle sub-mesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (SubMesh sub in m_SubMeshes) all.AddRange(sub.indices);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices(value ?? Array.Empty<int>(), 0);
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new SubMesh { indices = Array.Empty<int>() });
            }
        }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(m_Vertices);
        }

        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetColors(List<Color32> inColors) => m_Colors = inColors.ConvertAll(c => (Color)c).ToArray();

        // Only the first UV channel is kept.
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) m_UV = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
                throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            SetIndices(triangles.ToArray(), submesh);
        }

        private void SetIndices(int[] indices, int submesh)
        {
            // Only the range of each index is checked. A count that is not a multiple of three is
            // stored as given, whereas Unity rejects such triangle arrays with an error.
            foreach (int index in indices)
                if (index < 0 || index >= m_Vertices.Length)
                    throw new ArgumentException("Mesh.SetTriangles: some indices are referencing out of bounds vertices.");
            m_SubMeshes[submesh] = new SubMesh { indices = indices, topology = MeshTopology.Triangles };
            RecalculateBounds();
        }

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            SubMesh sub = m_SubMeshes[submesh];
            if (sub.topology == MeshTopology.Triangles) triangles.AddRange(sub.indices);
        }

        public MeshTopology GetTopology(int submesh) => m_SubMeshes[submesh].topology;

        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int i = 0; i < index; i++) start += m_SubMeshes[i].indices.Length;
            // Only the start, count and topology are filled, because the stub descriptor has no
            // other fields, while Unity's GetSubMesh also reports the sub-mesh's bounds, first
            // vertex and vertex count.
            return new SubMeshDescriptor(start, m_SubMeshes[index].indices.Length, m_SubMeshes[index].topology);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the normalised sum of its triangles' area-weighted face normals.
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            foreach (SubMesh sub in m_SubMeshes)
            {
                if (sub.topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < sub.indices.Length; i += 3)
                {
                    int a = sub.indices[i], b = sub.indices[i + 1], c = sub.indices[i + 2];
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            m_Normals = sums;
        }

        // Tangents follow the direction in which the first UV's u grows across each triangle.
        public void RecalculateTangents()
        {
            var sums = new Vector3[m_Vertices.Length];
            if (m_UV.Length == m_Vertices.Length)
            {
                foreach (SubMesh sub in m_SubMeshes)
                {
                    if (sub.topology != MeshTopology.Triangles) continue;
                    for (int i = 0; i + 2 < sub.indices.Length; i += 3)
                    {
                        int a = sub.indices[i], b = sub.indices[i + 1], c = sub.indices[i + 2];
                        Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                        Vector2 d1 = m_UV[b] - m_UV[a], d2 = m_UV[c] - m_UV[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Mathf.Abs(det) < 1e-12f) continue;
                        Vector3 tangent = (e1 * d2.y - e2 * d1.y) / det;
                        sums[a] += tangent;
                        sums[b] += tangent;
                        sums[c] += tangent;
                    }
                }
            }
            m_Tangents = new Vector4[m_Vertices.Length];
            for (int i = 0; i < sums.Length; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 t = Vector3.ProjectOnPlane(sums[i], n);
                if (t.sqrMagnitude < 1e-12f) t = Vector3.ProjectOnPlane(Vector3.right, n);
                t = t.normalized;
                // The w component is always 1 here, while Unity sets it to -1 where the UV mapping
                // is mirrored, so bitangents computed from these tangents can point the wrong way
                // on mirrored faces.
                m_Tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        }

        public void MarkDynamic() { }

        internal void CopyFrom(Mesh source)
        {
            m_Vertices = source.m_Vertices;
            m_Normals = source.m_Normals;
            m_Tangents = source.m_Tangents;
            m_Colors = source.m_Colors;
            m_UV = source.m_UV;
            m_SubMeshes = new List<SubMesh>(source.m_SubMeshes);
            m_Bounds = source.m_Bounds;
            indexFormat = source.indexFormat;
        }

        // Vertex layout: one interleaved stream 0 of float32 position, then normal, tangent, colour and uv0 when present.
        private (VertexAttribute attribute, int dimension)[] Layout()
        {
            var layout = new List<(VertexAttribute, int)>();
            if (m_Vertices.Length > 0) layout.Add((VertexAttribute.Position, 3));
            if (m_Normals.Length > 0 && m_Normals.Length == m_Vertices.Length) layout.Add((VertexAttribute.Normal, 3));
            if (m_Tangents.Length > 0 && m_Tangents.Length == m_Vertices.Length) layout.Add((VertexAttribute.Tangent, 4));
            if (m_Colors.Length > 0 && m_Colors.Length == m_Vertices.Length) layout.Add((VertexAttribute.Color, 4));
            if (m_UV.Length > 0 && m_UV.Length == m_Vertices.Length) layout.Add((VertexAttribute.TexCoord0, 2));
            return layout.ToArray();
        }

        public bool HasVertexAttribute(VertexAttribute attr) => GetVertexAttributeDimension(attr) > 0;

        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            foreach (var (attribute, dimension) in Layout())
                if (attribute == attr) return dimension;
            return 0;
        }

        /// <summary>
        /// Every attribute is reported as Float32, matching the interleaved buffer built below,
        /// whereas Unity keeps colours set through colors32 or SetColors with Color32 as UNorm8 and
        /// reports that format.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;

        public int GetVertexAttributeStream(VertexAttribute attr) => HasVertexAttribute(attr) ? 0 : -1;

        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int offset = 0;
            foreach (var (attribute, dimension) in Layout())
            {
                if (attribute == attr) return offset;
                offset += dimension * 4;
            }
            return -1;
        }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            var layout = Layout();
            var floats = new List<float>();
            for (int i = 0; i < m_Vertices.Length; i++)
            {
                foreach (var (attribute, _) in layout)
                {
                    switch (attribute)
                    {
                        case VertexAttribute.Position: floats.AddRange(new[] { m_Vertices[i].x, m_Vertices[i].y, m_Vertices[i].z }); break;
                        case VertexAttribute.Normal: floats.AddRange(new[] { m_Normals[i].x, m_Normals[i].y, m_Normals[i].z }); break;
                        case VertexAttribute.Tangent: floats.AddRange(new[] { m_Tangents[i].x, m_Tangents[i].y, m_Tangents[i].z, m_Tangents[i].w }); break;
                        case VertexAttribute.Color: floats.AddRange(new[] { m_Colors[i].r, m_Colors[i].g, m_Colors[i].b, m_Colors[i].a }); break;
                        case VertexAttribute.TexCoord0: floats.AddRange(new[] { m_UV[i].x, m_UV[i].y }); break;
                    }
                }
            }
            int stride = 0;
            foreach (var (_, dimension) in layout) stride += dimension * 4;
            var data = new byte[floats.Count * 4];
            Buffer.BlockCopy(floats.ToArray(), 0, data, 0, data.Length);
            return new GraphicsBuffer(data, m_Vertices.Length, stride);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int[] all = triangles;
            bool wide = indexFormat == IndexFormat.UInt32;
            var data = new byte[all.Length * (wide ? 4 : 2)];
            for (int i = 0; i < all.Length; i++)
            {
                if (wide) BitConverter.GetBytes(all[i]).CopyTo(data, i * 4);
                else BitConverter.GetBytes((ushort)all[i]).CopyTo(data, i * 2);
            }
            return new GraphicsBuffer(data, all.Length, wide ? 4 : 2);
        }
    }

    public sealed partial class GraphicsBuffer
    {
        private readonly byte[] m_Data;

        internal GraphicsBuffer(byte[] data, int count, int stride)
        {
            m_Data = data;
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }

        public void GetData(Array data) => Buffer.BlockCopy(m_Data, 0, data, 0, Math.Min(m_Data.Length, Buffer.ByteLength(data)));
    }
}

namespace UnityEngine.Rendering
{
    public partial struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
    }
}
