// Stand-in for the Unity engine's Time, written from the plugin's callers.
namespace UnityEngine
{
    /// <summary>Frame clock, advanced by EngineHost.Frame (1/60 s a frame). Game time and unscaled time run together: nothing scales time here.</summary>
    public static class Time
    {
        // Summed in double so that long runs do not drift from frames / 60.
        private static double s_time;

        public static float time
        {
            get { return (float)s_time; }
        }

        public static float unscaledTime
        {
            get { return (float)s_time; }
        }

        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            s_time += dt;
        }
    }
}
