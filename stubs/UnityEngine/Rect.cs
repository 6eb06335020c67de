// Stand-in for the Unity engine's Rect and RectOffset, written from the plugin's callers.
namespace UnityEngine
{
    /// <summary>
    /// An axis-aligned rectangle in GUI coordinates (y grows downwards). A struct: the plugin keeps
    /// static Rect fields that are read before they are ever assigned.
    /// </summary>
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }

        public float xMax
        {
            get { return x + width; }
        }

        public float yMax
        {
            get { return y + height; }
        }

        /// <summary>True when the point lies inside: the left/top edges count, the right/bottom ones do not (a negative size contains nothing).</summary>
        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        }
    }

    /// <summary>Insets of a GUIStyle's content from its rectangle (GUIStyle.padding).</summary>
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal
        {
            get { return left + right; }
        }

        public int vertical
        {
            get { return top + bottom; }
        }
    }
}
