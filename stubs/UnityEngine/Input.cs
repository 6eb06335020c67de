// Stand-in for the Unity engine's Input, written from the plugin's callers.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Key state of the current frame, fed by EngineHost (PressKey, Click).</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();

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

        /// <summary>The key was released in this frame.</summary>
        public static bool GetKeyUp(KeyCode key)
        {
            return s_up.Contains(key);
        }

        public static bool anyKey
        {
            get { return s_held.Count > 0; }
        }

        public static bool anyKeyDown
        {
            get { return s_down.Count > 0; }
        }

        /// <summary>Starts a frame: the previous frame's down/up edges end.</summary>
        internal static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
        }

        internal static void Press(KeyCode key)
        {
            if (s_held.Add(key)) s_down.Add(key);
        }

        internal static void Release(KeyCode key)
        {
            if (s_held.Remove(key)) s_up.Add(key);
        }

        internal static void ResetState()
        {
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
        }
    }
}
