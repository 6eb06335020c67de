// Stand-in for the Unity engine's Rect and RectOffset, written from the plugin's callers.
namespace UnityEngine
{
    /// <summary>
    /// An axis-aligned rectangle in GUI coordinates (y grows downwards). A struct: the plugin keeps
    /// static Rect fields that are read before they are ever assigned.
    /// </summary>
    public struct Rect
    {
        private float m_x;
        private float m_y;
        private float m_width;
        private float m_height;

        public Rect(float x, float y, float width, float height)
        {
            m_x = x;
            m_y = y;
            m_width = width;
            m_height = height;
        }

        public float x
        {
            get { return m_x; }
            set { m_x = value; }
        }

        public float y
        {
            get { return m_y; }
            set { m_y = value; }
        }

        public float width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public float height
        {
            get { return m_height; }
            set { m_height = value; }
        }

        public float xMax
        {
            get { return m_x + m_width; }
            set { m_width = value - m_x; }
        }

        public float yMax
        {
            get { return m_y + m_height; }
            set { m_height = value - m_y; }
        }

        /// <summary>True when the point lies inside: the left/top edges count, the right/bottom ones do not (a negative size contains nothing).</summary>
        public bool Contains(Vector2 point)
        {
            return point.x >= m_x && point.x < m_x + m_width && point.y >= m_y && point.y < m_y + m_height;
        }

        public static bool operator ==(Rect a, Rect b)
        {
            return a.m_x == b.m_x && a.m_y == b.m_y && a.m_width == b.m_width && a.m_height == b.m_height;
        }

        public static bool operator !=(Rect a, Rect b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Rect && this == (Rect)obj;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(m_x, m_y, m_width, m_height);
        }

        public override string ToString()
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            return "(x:" + m_x.ToString("F2", c) + ", y:" + m_y.ToString("F2", c) + ", width:" + m_width.ToString("F2", c) + ", height:" + m_height.ToString("F2", c) + ")";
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
