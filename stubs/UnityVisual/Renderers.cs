// Stand-in for the Unity engine: renderers, mesh filters, text meshes, fonts, lights and animators that keep their settings and draw nothing.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer
    {
        private Material[] m_Materials = Array.Empty<Material>();
        // The material that the material getter copied for this renderer alone.
        private Material m_Instance;
        internal MaterialPropertyBlock m_PropertyBlock;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }

        // The first access gives the renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null) return null;
                if (shared != m_Instance)
                {
                    m_Instance = new Material(shared) { name = shared.name + " (Instance)" };
                    sharedMaterial = m_Instance;
                }
                return m_Instance;
            }
            set
            {
                sharedMaterial = value;
                m_Instance = value;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_PropertyBlock = null;
                return;
            }
            m_PropertyBlock = new MaterialPropertyBlock();
            foreach (var pair in properties.m_Colors) m_PropertyBlock.m_Colors[pair.Key] = pair.Value;
        }

        // The mesh the renderer draws, in its own space.
        internal virtual Mesh DrawnMesh() => null;

        public Bounds localBounds
        {
            get
            {
                Mesh mesh = DrawnMesh();
                return mesh != null ? mesh.bounds : default;
            }
        }

        // The local bounds carried into world space, as an axis-aligned box around the eight corners.
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                if (DrawnMesh() == null) return new Bounds(t.position, Vector3.zero);
                Bounds local = localBounds;
                Vector3 min = local.min, max = local.max;
                var world = new Bounds(t.TransformPoint(min), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                {
                    var point = new Vector3((corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z);
                    world.Encapsulate(t.TransformPoint(point));
                }
                return world;
            }
        }
    }

    public partial class MeshRenderer
    {
        internal override Mesh DrawnMesh() => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public sealed partial class MeshFilter
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class SkinnedMeshRenderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh DrawnMesh() => sharedMesh;

        // Nothing is animated, so the baked pose is the shared mesh itself.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
        }
    }

    public partial class TrailRenderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public bool autodestruct { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public sealed partial class ParticleSystemRenderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }
        public float minParticleSize { get; set; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed partial class TextMesh
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public Color color { get; set; } = Color.white;
    }

    public sealed partial class Font
    {
        // Unicode blocks a font made from the operating system's fonts covers: Latin, Greek, Cyrillic, punctuation.
        internal static readonly (int first, int last)[] SystemFontRanges =
        {
            (0x0020, 0x007E), (0x00A0, 0x024F), (0x0370, 0x03FF), (0x0400, 0x04FF), (0x2010, 0x206F), (0x20A0, 0x20BF),
        };

        internal (int first, int last)[] m_Ranges = SystemFontRanges;
        private Material m_Material;

        public Font() { }

        private Font(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// The size argument is ignored in this stub, unlike Unity, where it sets the font's
        /// default character size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "");

        /// <summary>
        /// Coverage comes from a fixed list of Unicode ranges, not from the font's own glyphs as in
        /// Unity. A Font made with the public constructor gets the same system ranges.
        /// </summary>
        public bool HasCharacter(char c) => Covers(m_Ranges, c);

        internal static bool Covers((int first, int last)[] ranges, int c)
        {
            foreach (var (first, last) in ranges)
                if (c >= first && c <= last) return true;
            return false;
        }

        public Material material
        {
            get
            {
                if (m_Material == null) m_Material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
                return m_Material;
            }
        }
    }

    public sealed partial class Light
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public partial class Animator
    {
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
    }

    public sealed class LightProbeProxyVolume : Behaviour { }
}
