// Stand-in for the Unity engine's Sprite, written from the plugin's callers.
namespace UnityEngine
{
    /// <summary>A rectangle of a texture; the plugin draws that part through its texture coordinates.</summary>
    public sealed class Sprite : Object
    {
        private readonly Texture2D m_texture;
        private readonly Rect m_rect;

        private Sprite(Texture2D texture, Rect rect)
        {
            m_texture = texture;
            m_rect = rect;
        }

        /// <summary>A sprite over rect (in texture pixels) of texture; the pivot plays no part here.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if ((object)texture == null) throw new System.ArgumentNullException(nameof(texture));
            return new Sprite(texture, rect);
        }

        public Texture2D texture
        {
            get { return m_texture; }
        }

        /// <summary>Where the sprite lies in its texture (not packed: the rect it was made from).</summary>
        public Rect textureRect
        {
            get { return m_rect; }
        }
    }
}
