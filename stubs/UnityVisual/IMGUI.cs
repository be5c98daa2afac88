// Stand-in for the Unity engine: immediate-mode GUI that draws nothing but records what each frame's OnGUI drew.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GUI
    {
        // Stand-in-only: one label or texture drawn by OnGUI, with the colour in effect.
        public struct Drawing
        {
            public Rect position;
            public string text;
            public Texture image;
            public Color color;
        }

        private static readonly List<Drawing> drawn = new List<Drawing>();
        private static int drawnFrame = -1;
        private static int drawnSession;
        private static GUISkin m_Skin;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get
            {
                if (m_Skin == null) m_Skin = ScriptableObject.CreateInstance<GUISkin>();
                return m_Skin;
            }
        }

        // Stand-in-only: what OnGUI drew in the current frame (Time.frameCount); a new frame or a reset starts an empty list.
        public static IReadOnlyList<Drawing> Drawn
        {
            get
            {
                StartFrame();
                return drawn;
            }
        }

        private static void StartFrame()
        {
            int session = HostSession.Id;
            if (drawnFrame == Time.frameCount && drawnSession == session) return;
            drawn.Clear();
            drawnFrame = Time.frameCount;
            drawnSession = session;
        }

        private static void Record(Rect position, string text, Texture image)
        {
            StartFrame();
            drawn.Add(new Drawing { position = position, text = text, image = image, color = color });
        }

        /// <summary>
        /// Records the call instead of drawing it, and ignores the style argument, unlike Unity,
        /// which lays out and colours the text with that style. The position is stored as given,
        /// without GUI.matrix applied.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text, null);

        public static void DrawTexture(Rect position, Texture image) => Record(position, null, image);
    }

    public partial class GUIUtility
    {
        // Turns later GUI drawing by angle degrees about the screen point, on top of the current matrix.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            Matrix4x4 rotation = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
            GUI.matrix = rotation * GUI.matrix;
        }
    }

    public sealed partial class GUIStyle
    {
        public GUIStyle() { }

        /// <summary>
        /// Copies only font, size, font style, alignment, clipping, word wrap, rich text and the
        /// normal text colour. Unity's copy constructor copies every setting of the other style,
        /// including the other states, margins and padding.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed partial class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
    }

    public sealed partial class Event
    {
        // Repaint unless the host sets another event.
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        public EventType type { get; set; }
    }
}
