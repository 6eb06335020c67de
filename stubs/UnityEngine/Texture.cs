// Stand-in for the Unity engine's Texture, Texture2D, FilterMode, TextureWrapMode and TextureFormat, written from the plugin's callers.
namespace UnityEngine
{
    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Clamp = 1,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    /// <summary>Base of textures; sampling settings are stored only, since nothing is rendered.</summary>
    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
        public float mipMapBias { get; set; }
    }

    /// <summary>A texture of a fixed size. Nothing is rendered and nothing reads a pixel back, so pixels are not kept.</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        /// <summary>Unity uploads the pixels to the GPU here; there is nothing to upload to.</summary>
        public void Apply()
        {
        }
    }
}
