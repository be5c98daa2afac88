// Stand-in for the Unity engine: shaders, materials and property blocks that keep their values and draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader
    {
        // The built-in shaders the plug-in looks up, with the properties each declares and its render queue.
        private static readonly Dictionary<string, (int queue, string[] properties)> builtIn =
            new Dictionary<string, (int, string[])>
            {
                ["Standard"] = (2000, new[]
                {
                    "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel",
                    "_Metallic", "_MetallicGlossMap", "_SpecularHighlights", "_GlossyReflections", "_BumpScale",
                    "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor",
                    "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap",
                    "_UVSec", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite"
                }),
                ["Hidden/Internal-Colored"] = (3000, new[] { "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest", "_ZBias" }),
                ["Sprites/Default"] = (3000, new[] { "_MainTex", "_Color", "PixelSnap", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha" }),
                ["Unlit/Color"] = (2000, new[] { "_Color" }),
                // Used by fonts and text meshes.
                ["GUI/Text Shader"] = (3000, new[] { "_MainTex", "_Color" }),
                ["TextMeshPro/Distance Field"] = (3000, new[] { "_FaceColor", "_FaceDilate", "_OutlineColor", "_OutlineWidth", "_MainTex", "_Color" }),
            };

        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();

        internal int m_RenderQueue;
        internal string[] m_Properties;

        private Shader() { }

        public static Shader Find(string name)
        {
            // Only names in the table above are found, and any other name gives null, while Unity
            // finds any shader included in the project or build, custom ones too.
            if (name == null || !builtIn.TryGetValue(name, out var entry)) return null;
            if (!found.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name, m_RenderQueue = entry.queue, m_Properties = entry.properties };
                found[name] = shader;
            }
            return shader;
        }

        /// <summary>
        /// Always true here, while Unity gives false when the shader cannot run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = idNames.Count;
                idNames.Add(name);
                ids[name] = id;
            }
            return id;
        }

        internal static string NameOf(int id) => id >= 0 && id < idNames.Count ? idNames[id] : "";

        internal bool Declares(string property) => System.Array.IndexOf(m_Properties, property) >= 0;
    }

    public partial class Material
    {
        private Shader m_Shader;
        private int m_RenderQueue = -1;
        private Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> m_Offsets = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>();
        private HashSet<string> m_Keywords = new HashSet<string>();
        private Dictionary<string, string> m_Tags = new Dictionary<string, string>();

        public Material(Shader shader)
        {
            m_Shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));
            name = source.name;
            m_Shader = source.m_Shader;
            m_RenderQueue = source.m_RenderQueue;
            m_Colors = new Dictionary<string, Color>(source.m_Colors);
            m_Floats = new Dictionary<string, float>(source.m_Floats);
            m_Textures = new Dictionary<string, Texture>(source.m_Textures);
            m_Offsets = new Dictionary<string, Vector2>(source.m_Offsets);
            m_Scales = new Dictionary<string, Vector2>(source.m_Scales);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_Tags = new Dictionary<string, string>(source.m_Tags);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        // -1 (the default) means the queue of the shader.
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.m_RenderQueue : 2000;
            set => m_RenderQueue = value;
        }

        /// <summary>
        /// A name only set on the material, such as a float or colour the shader never declares,
        /// also counts here, whereas Unity checks the material's shader alone.
        /// </summary>
        public bool HasProperty(string name) =>
            m_Colors.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Textures.ContainsKey(name)
            || (m_Shader != null && m_Shader.Declares(name));

        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color value) ? value : default;

        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float value) ? value : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));

        // Integers are kept as floats, as the engine does.
        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture value) ? value : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTextureOffset(string name, Vector2 value) => m_Offsets[name] = value;
        public void SetTextureScale(string name, Vector2 value) => m_Scales[name] = value;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);

        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => m_Colors[name] = value;
    }
}
