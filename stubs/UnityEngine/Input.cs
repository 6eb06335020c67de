// Stand-in for the Unity engine's Input, written from the plugin's callers.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Key state of the current frame, fed by EngineHost (PressKey, Click).</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>The key is held during this frame.</summary>
        public static bool GetKey(KeyCode key)
        {
            return s_held.Contains(key);
        }

        /// <summary>The key went down in this frame.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return s_down.Contains(key);
        }

        /// <summary>Starts a frame: the previous frame's key-down edges end.</summary>
        internal static void BeginFrame()
        {
            s_down.Clear();
        }

        internal static void Press(KeyCode key)
        {
            if (s_held.Add(key)) s_down.Add(key);
        }

        internal static void Release(KeyCode key)
        {
            s_held.Remove(key);
        }

        internal static void ResetState()
        {
            s_held.Clear();
            s_down.Clear();
        }
    }
}
