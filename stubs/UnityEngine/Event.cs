// Stand-in for the Unity engine's Event and EventType, written from the plugin's callers.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    /// <summary>
    /// One GUI event. Event.current is the event OnGUI is handling (null outside OnGUI). The mouse
    /// position is kept in screen coordinates and read relative to the current GUI group, as Unity does.
    /// </summary>
    public sealed class Event
    {
        internal Vector2 m_screenMouse;

        public static Event current { get; set; }

        public EventType type { get; set; }

        /// <summary>The mouse position relative to the innermost GUI group.</summary>
        public Vector2 mousePosition
        {
            get { return GUI.ScreenToGroup(m_screenMouse); }
        }

        /// <summary>Mouse button of a MouseDown/MouseUp: 0 left, 1 right, 2 middle.</summary>
        public int button { get; set; }

        public KeyCode keyCode { get; set; }

        /// <summary>The typed character of a KeyDown, or '\0'.</summary>
        public char character { get; set; }

        /// <summary>Scroll amount of a ScrollWheel event (y: lines, positive = down).</summary>
        public Vector2 delta { get; set; }

        /// <summary>Marks the event as handled: later controls and scripts see EventType.Used.</summary>
        public void Use()
        {
            // Unity refuses to use a Repaint event; it reaches every control.
            if (type == EventType.Repaint) return;
            type = EventType.Used;
        }
    }
}
