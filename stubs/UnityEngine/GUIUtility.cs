// Stand-in for the Unity engine's GUIUtility, written from the plugin's callers.
namespace UnityEngine
{
    /// <summary>Which control holds the mouse (hotControl) and the keyboard (keyboardControl), and the clipboard.</summary>
    public static class GUIUtility
    {
        private static string s_copyBuffer = "";

        /// <summary>Id of the control that took the last MouseDown, 0 for none.</summary>
        public static int hotControl { get; set; }

        /// <summary>Id of the control with keyboard focus (a text field), 0 for none.</summary>
        public static int keyboardControl { get; set; }

        /// <summary>The clipboard; a new value is shown to the host as "clipboard &lt;first line&gt;".</summary>
        public static string systemCopyBuffer
        {
            get { return s_copyBuffer; }
            set
            {
                value = value ?? "";
                if (value == s_copyBuffer) return;
                s_copyBuffer = value;
                int nl = value.IndexOf('\n');
                EngineHost.Print("clipboard " + (nl >= 0 ? value.Substring(0, nl).TrimEnd('\r') : value));
            }
        }

        internal static void ResetState()
        {
            hotControl = 0;
            keyboardControl = 0;
            s_copyBuffer = "";
        }
    }
}
