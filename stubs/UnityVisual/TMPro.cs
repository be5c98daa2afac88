// Stand-in for TextMeshPro: text components that keep their text and settings and measure it from its length, font assets with computed glyph coverage.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public abstract partial class TMP_Text
    {
        private static readonly Regex richTextTag = new Regex("<[^<>]+>");

        private string m_Text = "";
        private TMP_FontAsset m_Font;
        private Material m_SharedMaterial;
        private readonly TMP_TextInfo m_TextInfo = new TMP_TextInfo();

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public TMP_FontAsset font
        {
            get => m_Font;
            set => m_Font = value;
        }

        // Without a material of its own, the text uses its font's material.
        public Material fontSharedMaterial
        {
            get => m_SharedMaterial != null ? m_SharedMaterial : m_Font != null ? m_Font.material : null;
            set => m_SharedMaterial = value;
        }

        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool richText { get; set; } = true;
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }

        // What the last mesh update laid out.
        public TMP_TextInfo textInfo => m_TextInfo;

        protected override void Awake()
        {
            base.Awake();
            if (m_Font == null) m_Font = TMP_Settings.defaultFontAsset;
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !isActiveAndEnabled) return;
            string shown = Displayed(m_Text);
            m_TextInfo.characterCount = shown.Replace("\n", "").Length;
            m_TextInfo.wordCount = shown.Split(new[] { ' ', '\n', '\t' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
            m_TextInfo.lineCount = Lines(shown, rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity, out _);
        }

        // The text as shown: rich-text tags are markup, not characters.
        private string Displayed(string source) => richText ? richTextTag.Replace(source, "") : source;

        // Glyphs are taken as half the font size wide and lines as 1.2 font sizes high.
        private float CharacterWidth => fontSize * 0.5f;
        private float LineHeight => fontSize * (1.2f + lineSpacing * 0.01f);

        // The number of lines after wrapping at the width, and the widest line.
        private int Lines(string shown, float width, out float widest)
        {
            widest = 0f;
            if (shown.Length == 0) return 0;
            int count = 0;
            foreach (string line in shown.Split('\n'))
            {
                float lineWidth = line.Length * CharacterWidth;
                if (enableWordWrapping && width > 0f && !float.IsInfinity(width) && lineWidth > width)
                {
                    count += Mathf.CeilToInt(lineWidth / width);
                    widest = Mathf.Max(widest, width);
                }
                else
                {
                    count++;
                    widest = Mathf.Max(widest, lineWidth);
                }
            }
            return count;
        }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            int lines = Lines(Displayed(text ?? ""), width, out float widest);
            return new Vector2(widest, lines * LineHeight);
        }

        // The box the current text takes, centred in the rectangle.
        public Bounds textBounds
        {
            get
            {
                Rect rect = rectTransform != null ? rectTransform.rect : default;
                int lines = Lines(Displayed(m_Text), rect.width > 0f ? rect.width : float.PositiveInfinity, out float widest);
                // The alignment is ignored, so the box stays centred even for top-left text.
                // TextMesh Pro instead takes its bounds from the laid-out glyphs, so they follow
                // the alignment.
                return new Bounds(rect.center, new Vector3(widest, lines * LineHeight, 0f));
            }
        }
    }

    public partial class TextMeshProUGUI { }

    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMeshPro { }

    public partial class TMP_TextInfo
    {
        public int characterCount;
        public int wordCount;
        public int lineCount;
    }

    public partial class TMP_FontAsset
    {
        // The glyphs an atlas made in advance holds: ASCII and Latin-1.
        private static readonly (int first, int last)[] staticAtlasRanges = { (0x0020, 0x007E), (0x00A0, 0x00FF) };

        private (int first, int last)[] m_Ranges = staticAtlasRanges;
        private Material m_Material;

        public List<TMP_FontAsset> fallbackFontAssetTable;

        // A dynamic asset draws any glyph its source font has.
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            var asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            asset.name = font.name + " SDF";
            asset.m_Ranges = font.m_Ranges;
            return asset;
        }

        /// <summary>
        /// tryAddCharacter changes nothing in this stub. A dynamic asset already reports every
        /// character in its source font's ranges, whereas TextMesh Pro adds a missing glyph to a
        /// dynamic atlas when asked.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (Font.Covers(m_Ranges, character)) return true;
            if (!searchFallbacks || fallbackFontAssetTable == null) return false;
            foreach (TMP_FontAsset fallback in fallbackFontAssetTable)
                if (fallback != null && fallback != this && fallback.HasCharacter(character, false, tryAddCharacter)) return true;
            return false;
        }

        internal Material material
        {
            get
            {
                if (m_Material == null) m_Material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
                return m_Material;
            }
        }
    }

    public partial class TMP_Settings
    {
        private static TMP_FontAsset defaultFont;

        // The default font is made in advance with ASCII and Latin-1 only.
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (defaultFont == null)
                {
                    defaultFont = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    defaultFont.name = "LiberationSans SDF";
                }
                return defaultFont;
            }
        }
    }
}
