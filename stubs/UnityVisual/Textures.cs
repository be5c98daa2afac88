// Stand-in for the Unity engine: textures that keep their size and pixels, render targets, sprites, PNG headers.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Texture
    {
        internal int m_Width;
        internal int m_Height;

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed partial class Texture2D
    {
        private static Texture2D white;

        private Color32[] m_Pixels;

        /// <summary>
        /// This stub ignores textureFormat and mipChain. Unity allocates the texture in that
        /// format, with mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        internal void Resize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    System.Array.Fill(white.m_Pixels, new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && x < m_Width && y >= 0 && y < m_Height) m_Pixels[y * m_Width + x] = color;
        }

        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length)
                throw new System.ArgumentException("Array size must be at least width*height");
            System.Array.Copy(colors, m_Pixels, colors.Length);
        }

        // Reads from RenderTexture.active, whose contents are never drawn here: the region is left as it is.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }

        /// <summary>
        /// This stub does nothing here. Unity uploads the pixels to the GPU, and when
        /// makeNoLongerReadable is true it makes them unreadable from then on.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public partial class RenderTexture
    {
        private static readonly List<RenderTexture> freeTemporaries = new List<RenderTexture>();

        private bool m_Created;
        private RenderTextureFormat m_Format;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            m_Format = format;
        }

        public static RenderTexture active { get; set; }

        public int antiAliasing { get; set; } = 1;
        public bool sRGB { get; private set; }

        public bool IsCreated() => m_Created;

        // Marks the target as existing, as rendering into it does.
        internal void MarkCreated() => m_Created = true;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            bool srgb = readWrite == RenderTextureReadWrite.sRGB;
            freeTemporaries.RemoveAll(t => t == null);
            RenderTexture texture = freeTemporaries.Find(t => t.width == width && t.height == height && t.m_Format == format && t.sRGB == srgb);
            if (texture != null)
            {
                freeTemporaries.Remove(texture);
                return texture;
            }
            texture = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer", sRGB = srgb };
            texture.m_Created = true;
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !freeTemporaries.Contains(temp)) freeTemporaries.Add(temp);
        }
    }

    public sealed partial class Sprite
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        /// <summary>
        /// Only the texture is kept. The rect, pivot and pixelsPerUnit are ignored, whereas Unity's
        /// sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }

    public static partial class ImageConversion
    {
        private static readonly byte[] pngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Takes the size from the PNG header (the IHDR chunk); the pixels are not decoded and stay blank.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only PNG data loads in this stub. JPG data, which Unity also decodes, returns false
            // here.
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < pngSignature.Length; i++)
                if (data[i] != pngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = ReadBigEndian(data, 16), height = ReadBigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            tex.Resize(width, height);
            return true;
        }

        private static int ReadBigEndian(byte[] data, int offset) =>
            (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }
}
