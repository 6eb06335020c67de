// Stand-in for the Unity engine's Vector2, written from the plugin's callers.
namespace UnityEngine
{
    /// <summary>A 2D point or size. A struct, because the plugin copies and edits it as a value.</summary>
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }
    }
}
