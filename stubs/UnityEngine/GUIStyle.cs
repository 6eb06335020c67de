// Stand-in for the Unity engine's GUIStyle, GUIStyleState, GUIContent, TextAnchor and TextClipping, written from the plugin's callers.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperCenter = 1,
        MiddleLeft = 3,
        MiddleRight = 5,
    }

    public enum TextClipping
    {
        Clip = 1,
    }

    /// <summary>Text (and nothing else) handed to a control or to a style's measuring.</summary>
    public class GUIContent
    {
        /// <summary>The empty content the plugin passes to its invisible hit buttons.</summary>
        public static GUIContent none = new GUIContent("");

        public GUIContent()
        {
            text = "";
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    /// <summary>Look of a style in one state (normal, hover, focused, active).</summary>
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    /// <summary>
    /// Font size, wrapping and state looks of a control. Text is measured with a plain fixed metric:
    /// each character 0.55 x fontSize wide, each line 1.3 x fontSize high (fontSize 0 means 13).
    /// </summary>
    public class GUIStyle
    {
        internal const float CharWidth = 0.55f;
        internal const float LineHeight = 1.3f;
        internal const int DefaultFontSize = 13;

        public GUIStyle()
        {
            // The states exist from the start: the plugin fills normal through a nested object
            // initializer, which reads the property instead of assigning it.
            normal = new GUIStyleState();
            hover = new GUIStyleState();
            focused = new GUIStyleState();
            active = new GUIStyleState();
            padding = new RectOffset();
        }

        public GUIStyleState normal { get; set; }
        public GUIStyleState hover { get; set; }
        public GUIStyleState focused { get; set; }
        public GUIStyleState active { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; }

        private float EffectiveFontSize
        {
            get { return fontSize > 0 ? fontSize : DefaultFontSize; }
        }

        /// <summary>Size of the text on one line per '\n' (no wrapping), plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(content);
            int longest = 0;
            foreach (var line in lines) longest = System.Math.Max(longest, line.Length);
            float fs = EffectiveFontSize;
            return new Vector2(longest * CharWidth * fs + padding.horizontal, lines.Length * LineHeight * fs + padding.vertical);
        }

        /// <summary>Height of the text in the given width: wrapped at word boundaries when wordWrap is on.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float fs = EffectiveFontSize;
            int count = WrappedLines(content, width).Count;
            return count * LineHeight * fs + padding.vertical;
        }

        private string[] Lines(GUIContent content)
        {
            return Visible(content == null ? "" : content.text).Split('\n');
        }

        /// <summary>The text as it appears: rich-text tags removed when richText is on.</summary>
        internal string Visible(string text)
        {
            text = (text ?? "").Replace("\r", "");
            return richText ? StripTags(text) : text;
        }

        /// <summary>The lines the text occupies in width (content width = width minus padding).</summary>
        internal List<string> WrappedLines(GUIContent content, float width)
        {
            var result = new List<string>();
            float fs = EffectiveFontSize;
            float inner = width - padding.horizontal;
            int perLine = System.Math.Max(1, (int)System.Math.Floor(inner / (CharWidth * fs) + 1e-4));
            foreach (var paragraph in Lines(content))
            {
                if (!wordWrap || paragraph.Length <= perLine)
                {
                    result.Add(paragraph);
                    continue;
                }
                WrapParagraph(paragraph, perLine, result);
            }
            return result;
        }

        // Greedy wrapping at spaces; a word longer than a line is broken by characters.
        private static void WrapParagraph(string paragraph, int perLine, List<string> into)
        {
            var line = new StringBuilder();
            foreach (var word in paragraph.Split(' '))
            {
                string w = word;
                if (line.Length > 0 && line.Length + 1 + w.Length <= perLine)
                {
                    line.Append(' ').Append(w);
                    continue;
                }
                if (line.Length > 0)
                {
                    into.Add(line.ToString());
                    line.Clear();
                }
                while (w.Length > perLine)
                {
                    into.Add(w.Substring(0, perLine));
                    w = w.Substring(perLine);
                }
                line.Append(w);
            }
            into.Add(line.ToString());
        }

        // The tags Unity's rich text understands: b, i, size=, color=, material=, quad.
        private static readonly string[] TagNames = { "b", "i", "size", "color", "material", "quad" };

        internal static string StripTags(string text)
        {
            if (text.IndexOf('<') < 0) return text;
            var sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i && IsTag(text.Substring(i + 1, end - i - 1)))
                    {
                        i = end + 1;
                        continue;
                    }
                }
                sb.Append(text[i]);
                i++;
            }
            return sb.ToString();
        }

        private static bool IsTag(string inner)
        {
            if (inner.StartsWith("/")) inner = inner.Substring(1);
            int eq = inner.IndexOfAny(new[] { '=', ' ' });
            string tagName = eq >= 0 ? inner.Substring(0, eq) : inner;
            foreach (var t in TagNames)
            {
                if (string.Equals(t, tagName, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
