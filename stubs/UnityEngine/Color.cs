// Stand-in for the Unity engine's Color and Color32, written from the plugin's callers.
namespace UnityEngine
{
    /// <summary>
    /// A colour with float channels 0..1. A struct: the plugin uses default(Color), i.e. (0,0,0,0),
    /// as "no tint" and checks it through a.
    /// </summary>
    public struct Color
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

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }
    }

    /// <summary>A colour with byte channels 0..255; the plugin divides r, g, b by 255.</summary>
    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;
    }
}
