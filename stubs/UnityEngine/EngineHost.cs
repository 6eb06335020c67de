// Stand-in for the Unity engine's host side (what the real player does outside scripts: frames, input, the screen), written from the plugin's callers.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// What a host program uses to run the plugin: frames of 1/60 s, input that arrives in the next
    /// frame, the lines the engine shows (Printed) and what the last Repaint drew (Screen).
    /// </summary>
    public static class EngineHost
    {
        private const float FrameSeconds = 1f / 60f;

        private enum InputKind
        {
            KeyDown,
            KeyUp,
            MouseDown,
            MouseUp,
            Scroll,
            Character,
        }

        private struct PendingInput
        {
            public InputKind Kind;
            public KeyCode Key;
            public Vector2 Position;
            public float Lines;
            public char Character;
        }

        // Input waiting for the coming frames: index 0 is the next frame.
        private static readonly List<List<PendingInput>> s_queue = new List<List<PendingInput>>();
        private static Vector2 s_mouse;

        /// <summary>Where host-visible lines go; null means System.Console.WriteLine.</summary>
        public static System.Action<string> Output;

        /// <summary>Every line printed, in order.</summary>
        public static readonly List<string> Printed = new List<string>();

        /// <summary>What the last Repaint drew, in drawing order (later entries are on top).</summary>
        public static List<Drawn> Screen = new List<Drawn>();

        public static void Print(string line)
        {
            Printed.Add(line);
            (Output ?? System.Console.WriteLine)(line);
        }

        /// <summary>One frame of 1/60 s.</summary>
        public static void Frame()
        {
            Input.BeginFrame();
            var events = new List<Event>();
            if (s_queue.Count > 0)
            {
                foreach (var p in s_queue[0]) events.Add(Apply(p));
                s_queue.RemoveAt(0);
            }
            Engine.Frame(FrameSeconds, events, s_mouse);
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// <summary>Runs 60 frames per second of the given time (at least one frame for any positive time).</summary>
        public static void RunSeconds(float seconds)
        {
            if (seconds <= 0f) return;
            Frames(System.Math.Max(1, (int)System.Math.Round(seconds * 60.0)));
        }

        /// <summary>The key goes down in the next frame and up in the one after, with KeyDown/KeyUp GUI events.</summary>
        public static void PressKey(KeyCode key)
        {
            Queue(0, new PendingInput { Kind = InputKind.KeyDown, Key = key });
            Queue(1, new PendingInput { Kind = InputKind.KeyUp, Key = key });
        }

        /// <summary>Left button down at the screen point in the next frame, up in the one after.</summary>
        public static void Click(float x, float y)
        {
            var at = new Vector2(x, y);
            Queue(0, new PendingInput { Kind = InputKind.MouseDown, Position = at });
            Queue(1, new PendingInput { Kind = InputKind.MouseUp, Position = at });
        }

        /// <summary>A ScrollWheel event (delta.y = lines, positive scrolls down) at the mouse position, next frame.</summary>
        public static void Scroll(float lines)
        {
            Queue(0, new PendingInput { Kind = InputKind.Scroll, Lines = lines });
        }

        /// <summary>One KeyDown event carrying each character, all in the next frame.</summary>
        public static void Type(string text)
        {
            foreach (char c in text ?? "") Queue(0, new PendingInput { Kind = InputKind.Character, Character = c });
        }

        /// <summary>Destroys every object and clears input, GUI focus, the clipboard, Printed and Screen (each OnGUI call starts the rest of the GUI state afresh).</summary>
        public static void Reset()
        {
            Engine.DestroyAll();
            s_queue.Clear();
            s_mouse = new Vector2(0f, 0f);
            Input.ResetState();
            GUIUtility.ResetState();
            // Time keeps running: the plugin's timers are static and outlive a reset, as they
            // outlive a world that the player leaves and joins again.
            Printed.Clear();
            Screen = new List<Drawn>();
        }

        private static void Queue(int frame, PendingInput p)
        {
            while (s_queue.Count <= frame) s_queue.Add(new List<PendingInput>());
            s_queue[frame].Add(p);
        }

        // Updates key/mouse state for the input and makes its GUI event.
        private static Event Apply(PendingInput p)
        {
            switch (p.Kind)
            {
                case InputKind.KeyDown:
                    Input.Press(p.Key);
                    return new Event { type = EventType.KeyDown, keyCode = p.Key, m_screenMouse = s_mouse };
                case InputKind.KeyUp:
                    Input.Release(p.Key);
                    return new Event { type = EventType.KeyUp, keyCode = p.Key, m_screenMouse = s_mouse };
                case InputKind.MouseDown:
                    s_mouse = p.Position;
                    Input.Press(KeyCode.Mouse0);
                    return new Event { type = EventType.MouseDown, button = 0, m_screenMouse = s_mouse };
                case InputKind.MouseUp:
                    s_mouse = p.Position;
                    Input.Release(KeyCode.Mouse0);
                    return new Event { type = EventType.MouseUp, button = 0, m_screenMouse = s_mouse };
                case InputKind.Scroll:
                    return new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, p.Lines), m_screenMouse = s_mouse };
                default:
                    return new Event { type = EventType.KeyDown, keyCode = KeyCode.None, character = p.Character, m_screenMouse = s_mouse };
            }
        }
    }

    /// <summary>One thing drawn by a Repaint: its kind, text and rectangle on the screen (clipped).</summary>
    public sealed class Drawn
    {
        /// <summary>"label", "button", "texture" or "field".</summary>
        public string What;
        public string Text;
        public Rect Rect;

        public override string ToString()
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            string where = "(" + Rect.x.ToString("0.#", c) + "," + Rect.y.ToString("0.#", c) + " " + Rect.width.ToString("0.#", c) + "x" + Rect.height.ToString("0.#", c) + ")";
            return What + " " + where + (string.IsNullOrEmpty(Text) ? "" : " \"" + Text + "\"");
        }
    }
}
