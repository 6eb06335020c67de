// Stand-in for the Unity engine's Camera, written from the plugin's callers.
namespace UnityEngine
{
    /// <summary>
    /// A perspective camera at its transform's position looking along +z (the stand-in Transform has
    /// no rotation). main is the first enabled camera on an active GameObject, or null when there is none.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>Vertical field of view in degrees.</summary>
        private const float FieldOfView = 60f;

        public static Camera main
        {
            get
            {
                foreach (var o in Engine.LiveObjects())
                {
                    if (o is Camera c && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        /// <summary>
        /// World point to viewport: x, y in 0..1 across the screen (0,0 bottom left), z the distance
        /// in front of the camera (negative behind it).
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            float aspect = (float)UnityEngine.Screen.width / UnityEngine.Screen.height;
            float halfH = (float)System.Math.Tan(FieldOfView * 0.5f * System.Math.PI / 180.0);
            if (d.z == 0f) return new Vector3(0.5f, 0.5f, 0f);
            float vx = 0.5f + d.x / (d.z * halfH * aspect) * 0.5f;
            float vy = 0.5f + d.y / (d.z * halfH) * 0.5f;
            return new Vector3(vx, vy, d.z);
        }
    }
}
