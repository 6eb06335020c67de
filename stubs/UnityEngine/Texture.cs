// Stand-in for the Unity engine's Texture, Texture2D, FilterMode, TextureWrapMode and TextureFormat, written from the plugin's callers.
namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    /// <summary>Base of textures; sampling settings are stored only, since nothing is rendered.</summary>
    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public virtual int width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public virtual int height
        {
            get { return m_height; }
            set { m_height = value; }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
    }

    /// <summary>A texture whose pixels live in memory (row 0 at the bottom, as in Unity).</summary>
    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;
        private readonly TextureFormat m_format;
        private readonly bool m_mipChain;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new System.ArgumentException("Texture2D size must not be negative");
            m_width = width;
            m_height = height;
            m_format = textureFormat;
            m_mipChain = mipChain;
            m_pixels = new Color[width * height];
        }

        public TextureFormat format
        {
            get { return m_format; }
        }

        // The size is fixed at creation (Resize/LoadImage are not part of this stand-in).
        public override int width
        {
            get { return m_width; }
            set { throw new System.NotSupportedException("Texture2D.width is read-only"); }
        }

        public override int height
        {
            get { return m_height; }
            set { throw new System.NotSupportedException("Texture2D.height is read-only"); }
        }

        /// <summary>Sets one pixel; coordinates outside the texture wrap or clamp by wrapMode.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (m_width == 0 || m_height == 0) return;
            m_pixels[Index(x, y)] = color;
        }

        public Color GetPixel(int x, int y)
        {
            if (m_width == 0 || m_height == 0) return default(Color);
            return m_pixels[Index(x, y)];
        }

        /// <summary>All pixels, row by row from the bottom; the array must cover the whole texture.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_pixels.Length)
                throw new System.ArgumentException("SetPixels needs " + m_pixels.Length + " colours");
            System.Array.Copy(colors, m_pixels, m_pixels.Length);
        }

        public Color[] GetPixels()
        {
            return (Color[])m_pixels.Clone();
        }

        /// <summary>Unity uploads the pixels to the GPU here; with nothing to upload to it only marks them current.</summary>
        public void Apply()
        {
            Apply(true);
        }

        public void Apply(bool updateMipmaps)
        {
            if (m_destroyed) throw new System.InvalidOperationException("Apply on a destroyed texture");
        }

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = x < 0 ? 0 : (x >= m_width ? m_width - 1 : x);
                y = y < 0 ? 0 : (y >= m_height ? m_height - 1 : y);
            }
            else
            {
                x = ((x % m_width) + m_width) % m_width;
                y = ((y % m_height) + m_height) % m_height;
            }
            return y * m_width + x;
        }
    }
}
