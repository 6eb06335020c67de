// Stand-in for the Unity engine's Screen, written from the plugin's callers.
namespace UnityEngine
{
    /// <summary>The game window: a fixed 1600 x 900 pixels.</summary>
    public static class Screen
    {
        public static int width
        {
            get { return 1600; }
        }

        public static int height
        {
            get { return 900; }
        }
    }
}
