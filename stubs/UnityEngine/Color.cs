// Stand-in for the Unity engine: Color, Color32 and the HTML colour strings of ColorUtility.
using System;
using System.Globalization;

namespace UnityEngine
{
    public partial struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color grey => gray;
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator -(Color a, Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        public static Color operator *(float b, Color a) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        public static Color operator /(Color a, float b) => new Color(a.r / b, a.g / b, a.b / b, a.a / b);
        public static bool operator ==(Color lhs, Color rhs) => (Vector4)lhs == (Vector4)rhs;
        public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);

        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

        /// <summary>
        /// Channels are compared with ==, so a colour holding a NaN channel is not equal to itself
        /// in this stub, unlike Unity, whose Color.Equals compares each channel with float.Equals
        /// and so treats NaN as equal to NaN.
        /// </summary>
        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object other) => other is Color c && Equals(c);
        public override int GetHashCode() => ((Vector4)this).GetHashCode();

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public partial struct Color32 : IEquatable<Color32>
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        private static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public bool Equals(Color32 other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object other) => other is Color32 c && Equals(c);
        public override int GetHashCode() => (r << 24) | (g << 16) | (b << 8) | a;
        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }

        // Accepts #RGB, #RGBA, #RRGGBB, #RRGGBBAA and the basic colour names.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#')
            {
                switch (htmlString.ToLowerInvariant())
                {
                    case "red": color = Color.red; return true;
                    case "cyan": color = Color.cyan; return true;
                    case "blue": color = Color.blue; return true;
                    case "darkblue": color = new Color(0f, 0f, 160f / 255f, 1f); return true;
                    case "lightblue": color = new Color(173f / 255f, 216f / 255f, 230f / 255f, 1f); return true;
                    case "purple": color = new Color(128f / 255f, 0f, 128f / 255f, 1f); return true;
                    case "yellow": color = new Color(1f, 1f, 0f, 1f); return true;
                    case "lime": color = new Color(0f, 1f, 0f, 1f); return true;
                    case "fuchsia": case "magenta": color = Color.magenta; return true;
                    case "white": color = Color.white; return true;
                    case "silver": color = new Color(192f / 255f, 192f / 255f, 192f / 255f, 1f); return true;
                    case "grey": case "gray": color = new Color(128f / 255f, 128f / 255f, 128f / 255f, 1f); return true;
                    case "black": color = Color.black; return true;
                    case "orange": color = new Color(1f, 165f / 255f, 0f, 1f); return true;
                    case "brown": color = new Color(165f / 255f, 42f / 255f, 42f / 255f, 1f); return true;
                    case "maroon": color = new Color(128f / 255f, 0f, 0f, 1f); return true;
                    case "green": color = new Color(0f, 128f / 255f, 0f, 1f); return true;
                    case "olive": color = new Color(128f / 255f, 128f / 255f, 0f, 1f); return true;
                    case "navy": color = new Color(0f, 0f, 128f / 255f, 1f); return true;
                    case "teal": color = new Color(0f, 128f / 255f, 128f / 255f, 1f); return true;
                    case "aqua": color = Color.cyan; return true;
                    default: return false;
                }
            }
            string hex = htmlString.Substring(1);
            foreach (char ch in hex)
                if (!Uri.IsHexDigit(ch)) return false;
            byte Short(int i) => (byte)(Convert.ToByte(hex.Substring(i, 1), 16) * 17);
            byte Long(int i) => Convert.ToByte(hex.Substring(i, 2), 16);
            Color32 c;
            switch (hex.Length)
            {
                case 3: c = new Color32(Short(0), Short(1), Short(2), 255); break;
                case 4: c = new Color32(Short(0), Short(1), Short(2), Short(3)); break;
                case 6: c = new Color32(Long(0), Long(2), Long(4), 255); break;
                case 8: c = new Color32(Long(0), Long(2), Long(4), Long(6)); break;
                default: return false;
            }
            color = c;
            return true;
        }
    }
}
