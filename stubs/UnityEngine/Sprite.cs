// Stand-in for the Unity engine's Sprite, written from the plugin's callers.
namespace UnityEngine
{
    /// <summary>A rectangle of a texture; the plugin draws that part through its texture coordinates.</summary>
    public sealed class Sprite : Object
    {
        private readonly Texture2D m_texture;
        private readonly Rect m_rect;
        private readonly Vector2 m_pivot;

        private Sprite(Texture2D texture, Rect rect, Vector2 pivot)
        {
            m_texture = texture;
            m_rect = rect;
            m_pivot = pivot;
        }

        /// <summary>A sprite over rect (in texture pixels) of texture; pivot is relative (0..1).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if ((object)texture == null) throw new System.ArgumentNullException(nameof(texture));
            return new Sprite(texture, rect, pivot);
        }

        public Texture2D texture
        {
            get { return m_texture; }
        }

        public Rect rect
        {
            get { return m_rect; }
        }

        /// <summary>Where the sprite lies in its texture; not packed, so the same as rect.</summary>
        public Rect textureRect
        {
            get { return m_rect; }
        }

        public Vector2 pivot
        {
            get { return new Vector2(m_pivot.x * m_rect.width, m_pivot.y * m_rect.height); }
        }
    }
}
