// Stand-in for the Unity engine's image conversion module (ImageConversion), written from the plugin's callers,
// which find it by name. Nothing is drawn, so no pixels are decoded: a PNG gives the texture its size.
using System.Buffers.Binary;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// Reads the PNG signature and the header chunk that follows it (IHDR: width and height, big-endian);
        /// the texture takes that size. Anything else is no image: false, and the texture is left as it was.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < Signature.Length; i++)
            {
                if (data[i] != Signature[i]) return false;
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = BinaryPrimitives.ReadInt32BigEndian(new System.ReadOnlySpan<byte>(data, 16, 4));
            int height = BinaryPrimitives.ReadInt32BigEndian(new System.ReadOnlySpan<byte>(data, 20, 4));
            if (width <= 0 || height <= 0) return false;
            tex.width = width;
            tex.height = height;
            return true;
        }
    }
}
