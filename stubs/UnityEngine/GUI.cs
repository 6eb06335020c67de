// Stand-in for the Unity engine's GUI (immediate-mode GUI) and ScaleMode, written from the plugin's callers.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleToFit = 2,
    }

    /// <summary>
    /// Immediate-mode controls. OnGUI runs once per event; controls react to the event in code order
    /// and draw only on Repaint. Groups move the origin (for drawing and for Event.mousePosition) and
    /// clip. What a Repaint draws is recorded, with its on-screen rectangle, in EngineHost.Screen.
    /// </summary>
    public static class GUI
    {
        // Origin and clip rectangle of the innermost group, in screen coordinates.
        private struct Clip
        {
            public Vector2 Origin;
            public Rect Area;
        }

        private static readonly List<Clip> s_clips = new List<Clip>();
        private static Clip s_clip = FullScreen();

        // Control ids count up from s_idBase in code order during one OnGUI call, so a control keeps
        // its id from one event to the next as long as the same controls are made.
        private static int s_idBase;
        private static int s_controlCount;
        private static string s_nextName;
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        // Where Repaint records its drawing; null on other events.
        internal static List<Drawn> s_drawing;

        public static Color color { get; set; } = Color.white;

        /// <summary>When false, controls still draw but ignore input.</summary>
        public static bool enabled { get; set; } = true;

        /// <summary>Draw order between scripts: lower depth is in front (drawn last, gets input first).</summary>
        public static int depth { get; set; }

        private static Clip FullScreen()
        {
            return new Clip { Origin = new Vector2(0f, 0f), Area = new Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height) };
        }

        // ------------------------------------------------------------ engine side ----

        /// <summary>Fresh GUI state for one script's OnGUI call, as Unity resets it for each call.</summary>
        internal static void BeginOnGUI(int idBase)
        {
            s_clips.Clear();
            s_clip = FullScreen();
            color = Color.white;
            enabled = true;
            depth = 0;
            s_idBase = idBase;
            s_controlCount = 0;
            s_nextName = null;
        }

        /// <summary>Control names belong to one event pass.</summary>
        internal static void BeginEvent()
        {
            s_names.Clear();
        }

        internal static Vector2 ScreenToGroup(Vector2 screen)
        {
            return screen - s_clip.Origin;
        }

        private static int NextControlID()
        {
            int id = s_idBase + ++s_controlCount;
            // A name set by SetNextControlName belongs to the very next control.
            if (s_nextName != null)
            {
                s_names[id] = s_nextName;
                s_nextName = null;
            }
            return id;
        }

        private static Rect ToScreen(Rect r)
        {
            return new Rect(r.x + s_clip.Origin.x, r.y + s_clip.Origin.y, r.width, r.height);
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = System.Math.Max(a.x, b.x), y = System.Math.Max(a.y, b.y);
            float xMax = System.Math.Min(a.xMax, b.xMax), yMax = System.Math.Min(a.yMax, b.yMax);
            return new Rect(x, y, System.Math.Max(0f, xMax - x), System.Math.Max(0f, yMax - y));
        }

        /// <summary>The mouse is over the control: inside its rectangle and inside the visible clip area.</summary>
        private static bool MouseOver(Rect position, Event e)
        {
            return position.Contains(e.mousePosition) && s_clip.Area.Contains(e.m_screenMouse);
        }

        private static void Record(string what, Rect position, string text)
        {
            if (s_drawing == null) return;
            // Fully transparent drawing is not on the screen.
            if (color.a <= 0f) return;
            Rect onScreen = Intersect(ToScreen(position), s_clip.Area);
            if (onScreen.width <= 0f || onScreen.height <= 0f) return;
            s_drawing.Add(new Drawn { What = what, Rect = onScreen, Text = text });
        }

        private static bool IsRepaint
        {
            get { return Event.current != null && Event.current.type == EventType.Repaint; }
        }

        // ------------------------------------------------------------- groups ----

        /// <summary>Starts a group: inside it coordinates and the mouse position are relative to position, and drawing is clipped to it.</summary>
        public static void BeginGroup(Rect position)
        {
            s_clips.Add(s_clip);
            Rect screen = ToScreen(position);
            s_clip = new Clip { Origin = new Vector2(screen.x, screen.y), Area = Intersect(s_clip.Area, screen) };
        }

        public static void EndGroup()
        {
            if (s_clips.Count == 0)
            {
                Debug.LogError("GUI.EndGroup without a matching BeginGroup");
                return;
            }
            s_clip = s_clips[s_clips.Count - 1];
            s_clips.RemoveAt(s_clips.Count - 1);
        }

        // ------------------------------------------------------------ controls ----

        /// <summary>
        /// A button: a MouseDown over it makes it the hot control (the event is used, so the first
        /// button in code order wins); it returns true on the MouseUp over it that follows.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = NextControlID();
            Event e = Event.current;
            if (e == null) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && MouseOver(position, e))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return MouseOver(position, e);
                    }
                    break;
                case EventType.Repaint:
                    Record("button", position, content == null ? "" : (style == null ? content.text ?? "" : style.Visible(content.text)));
                    break;
            }
            return false;
        }

        /// <summary>Draws text (and the style's normal background, if any) on Repaint.</summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            // A label takes no control id: callers draw labels on Repaint only, and ids must match
            // between Repaint and the input events.
            if (!IsRepaint) return;
            string visible = style == null ? text ?? "" : style.Visible(text);
            Texture2D background = style?.normal.background;
            // An empty label without a background leaves nothing on the screen.
            if (visible.Length == 0 && (object)background == null) return;
            Record("label", position, visible);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            DrawTexture(position, image, ScaleMode.StretchToFill, true);
        }

        /// <summary>Draws the texture on Repaint; ScaleToFit keeps its aspect, centred in position.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (!IsRepaint || (object)image == null) return;
            Rect r = position;
            if (scaleMode == ScaleMode.ScaleToFit && image.width > 0 && image.height > 0 && position.height != 0f)
            {
                float texAspect = (float)image.width / image.height;
                float rectAspect = position.width / position.height;
                if (texAspect > rectAspect)
                {
                    float h = position.width / texAspect;
                    r = new Rect(position.x, position.y + (position.height - h) * 0.5f, position.width, h);
                }
                else
                {
                    float w = position.height * texAspect;
                    r = new Rect(position.x + (position.width - w) * 0.5f, position.y, w, position.height);
                }
            }
            Record("texture", r, null);
        }

        /// <summary>Draws the texCoords part (0..1) of the texture over position on Repaint.</summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (!IsRepaint || (object)image == null) return;
            Record("texture", position, null);
        }

        /// <summary>
        /// A one-line text field. A click inside focuses it (GUIUtility.keyboardControl); while
        /// focused, typed characters are appended and Backspace removes the last one. Returns the
        /// text, never longer than maxLength (when maxLength > 0).
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = NextControlID();
            text = text ?? "";
            Event e = Event.current;
            if (e == null) return text;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && MouseOver(position, e))
                    {
                        GUIUtility.keyboardControl = id;
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    else if (GUIUtility.keyboardControl == id)
                    {
                        // A click elsewhere takes the focus away; the click itself goes on to
                        // whatever is under it.
                        GUIUtility.keyboardControl = 0;
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id || !enabled) break;
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    {
                        if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    Record("field", position, text);
                    break;
            }
            if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            return text;
        }

        // ---------------------------------------------------------- focus names ----

        public static void SetNextControlName(string name)
        {
            s_nextName = name;
        }

        /// <summary>Name of the control holding keyboard focus, or "" when it has none.</summary>
        public static string GetNameOfFocusedControl()
        {
            string name;
            int focused = GUIUtility.keyboardControl;
            return focused != 0 && s_names.TryGetValue(focused, out name) ? name : "";
        }
    }
}
