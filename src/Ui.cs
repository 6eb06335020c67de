/*
 * Builds the tracker's immediate-mode GUI look and draws with it. Solid one-pixel textures are
 * stretched into backgrounds, and GUIStyles have font sizes multiplied by a shared Scale. The
 * drawing helpers paint only during Repaint, while invisible GUI.Button calls catch clicks in
 * every event pass. Ensure must run before drawing: it recomputes Scale from the screen height and
 * Cfg.Scale, builds the textures once, and rebuilds the styles whenever the scale changes.
 * TextMemo caches one translated string per instance until its key, inputs or Translation.Version
 * change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SteamAD
{
    /// <summary>
    /// Every colour, font size and background texture the tracker draws with, in
    /// one place. Keeping them there keeps the window/page code readable as a
    /// description of what the tracker does rather than a page of colour maths, and
    /// means a tweak to the look is an edit here instead of one under every label.
    /// </summary>
    internal static class Ui
    {
        /// <summary>The kinds <see cref="Button"/> documents, by name.</summary>
        internal static class Action
        {
            /// <summary>
            /// Button maps these to backgrounds: Primary is gold, Accent green, Secondary red. Only
            /// Normal gets the Line frame, and any kind of Primary or above draws its text in white
            /// BtnTextOff.
            /// </summary>
            internal const int Normal = 0, Primary = 1, Accent = 2, Secondary = 3;
        }

        internal static readonly Color ColBy = new Color(0.37f, 0.83f, 1f, 1f);
        internal static readonly Color ColGold = new Color(1f, 0.72f, 0.1f, 1f);
        internal static readonly Color ColText = new Color(0.9f, 0.87f, 0.8f, 1f);
        internal static readonly Color ColDim = new Color(0.62f, 0.58f, 0.5f, 1f);
        internal static readonly Color ColGrey = new Color(0.66f, 0.66f, 0.66f, 1f);
        internal static readonly Color ColOk = new Color(0.55f, 0.9f, 0.45f, 1f);
        internal static readonly Color ColError = new Color(1f, 0.4f, 0.34f, 1f);
        internal static readonly Color ColExample = new Color(0.62f, 0.82f, 1f, 1f);

        /// <summary>Multiplies every size below. Set by <see cref="Ensure"/>.</summary>
        internal static float Scale = 1f;
        /// <summary>
        /// Starts at -1, which Scale can never equal (its minimum is 0.72 × 0.7 = 0.504), so the
        /// first Ensure always builds.
        /// </summary>
        private static float _builtScale = -1f;

        // ---------------------------------------------------------------- backgrounds ----

        internal static Texture2D Bg, Side, SideSel, SideHover, Card, CardHover, CardUnknown;
        internal static Texture2D Box, Line, Btn, BtnHover, Primary, PrimaryHover;
        internal static Texture2D On, OnHover, Off, OffHover, Field, FieldFocus, Track, BarFill;
        internal static Texture2D Gold, Grey, Green, Red, Dim, Shade, Cyan, ModTag;

        /// <summary>
        /// A 1x1 texture that GUI.DrawTexture stretches over any rect. HideAndDontSave keeps it out
        /// of the scene and out of saving, so it persists across scene loads.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            // No mipmaps are needed for a texture that is only ever stretched.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, color);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        // ------------------------------------------------------------------ styles ----

        internal static GUIStyle Hit, Title, Sub, PageTitle, Intro, Name, Key, Desc, Row, Meta, Note;
        internal static GUIStyle BtnText, BtnTextHover, BtnTextOff, Small;
        internal static GUIStyle SideText, SideTextSel, Section, GoldText, OkText, ErrorText;
        internal static GUIStyle FieldStyle, Badge, By, Hint, OnTag, CardName, CardNameDim;
        internal static GUIStyle Big, BigDim, Counter, Chip, ChipSel, RowDim, Value, ValueDim;

        /// <summary>
        /// The font size is scaled and floored at 8: size 11 at Scale 0.504 gives 5.54, rounded to
        /// 6, then raised to 8. Rich text is on so colour and bold tags in translated strings
        /// render, and the null background means the label draws no box.
        /// </summary>
        private static GUIStyle MakeStyle(float size, Color color, bool wrap)
        {
            return new GUIStyle
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(size * Scale)),
                wordWrap = wrap,
                richText = true,
                normal = { textColor = color, background = null }
            };
        }

        /// <summary>The page's type size: the UI scale setting, adjusted for the screen's height.</summary>
        internal static void Ensure()
        {
            // Without a config entry the user factor is 1.
            float configured = Cfg.Scale == null ? 1f : Cfg.Scale.Value;
            // With a 1080-pixel screen and a setting of 1.2, Scale is 1.08 × 1.2 = 1.296. A
            // 2160-pixel screen clamps to 1.7, and a setting of 2 clamps to 1.6, giving 2.72,
            // which is the largest possible Scale.
            Scale = Mathf.Clamp(Screen.height / 1000f, 0.72f, 1.7f) * Mathf.Clamp(configured, 0.7f, 1.6f);

            // Skips the rebuild when the scale is unchanged and both styles and textures already
            // exist, so calling Ensure every frame is cheap.
            if (Mathf.Approximately(_builtScale, Scale) && Title != null && Bg != null) return;
            _builtScale = Scale;

            // Textures do not depend on the scale, so a scale change reuses them and rebuilds only
            // the styles below.
            if (Bg == null)
            {
                Bg = Solid(new Color(0.07f, 0.06f, 0.05f, 0.97f));
                Side = Solid(new Color(0.10f, 0.085f, 0.065f, 1f));
                SideSel = Solid(new Color(0.24f, 0.19f, 0.12f, 1f));
                SideHover = Solid(new Color(0.16f, 0.13f, 0.09f, 1f));
                Card = Solid(new Color(0.12f, 0.10f, 0.08f, 0.94f));
                CardHover = Solid(new Color(0.18f, 0.15f, 0.11f, 0.97f));
                CardUnknown = Solid(new Color(0.085f, 0.075f, 0.065f, 0.96f));
                Box = Solid(new Color(0.17f, 0.14f, 0.1f, 0.96f));
                Line = Solid(new Color(0.83f, 0.65f, 0.25f, 0.55f));
                Btn = Solid(new Color(0.18f, 0.15f, 0.11f, 0.97f));
                BtnHover = Solid(new Color(0.3f, 0.25f, 0.16f, 0.98f));
                Primary = Solid(new Color(0.52f, 0.36f, 0.08f, 1f));
                PrimaryHover = Solid(new Color(0.66f, 0.47f, 0.11f, 1f));
                On = Solid(new Color(0.20f, 0.44f, 0.18f, 1f));
                OnHover = Solid(new Color(0.26f, 0.55f, 0.23f, 1f));
                Off = Solid(new Color(0.40f, 0.15f, 0.12f, 1f));
                OffHover = Solid(new Color(0.52f, 0.19f, 0.15f, 1f));
                Field = Solid(new Color(0.04f, 0.035f, 0.03f, 1f));
                FieldFocus = Solid(new Color(0.10f, 0.085f, 0.06f, 1f));
                Track = Solid(new Color(0.26f, 0.22f, 0.16f, 1f));
                BarFill = Solid(new Color(0.80f, 0.58f, 0.16f, 1f));
                Gold = Solid(ColGold);
                Grey = Solid(new Color(0.45f, 0.45f, 0.45f, 1f));
                Green = Solid(ColOk);
                Red = Solid(ColError);
                Dim = Solid(new Color(0.30f, 0.27f, 0.22f, 1f));
                Shade = Solid(new Color(0f, 0f, 0f, 0.55f));
                Cyan = Solid(ColBy);
                ModTag = Solid(new Color(0.13f, 0.40f, 0.55f, 1f));
            }

            // An empty style: GUI.Button with it draws nothing and only catches clicks over rects
            // that the helpers have already painted.
            Hit = new GUIStyle();

            Title = MakeStyle(24, ColGold, false);
            Sub = MakeStyle(13, ColDim, true);
            PageTitle = MakeStyle(21, ColGold, false);
            Intro = MakeStyle(14, ColText, true);
            Name = MakeStyle(16, new Color(0.97f, 0.88f, 0.62f, 1f), true);
            // Clip cuts long text at the rect edge instead of letting it spill over neighbouring
            // columns.
            Key = MakeStyle(11.5f, ColDim, false);        Key.clipping = TextClipping.Clip;
            Desc = MakeStyle(13.5f, ColText, true);
            Row = MakeStyle(13.5f, ColText, false);       Row.clipping = TextClipping.Clip; Row.alignment = TextAnchor.MiddleLeft;
            Meta = MakeStyle(12, ColDim, true);
            RowDim = MakeStyle(13.5f, new Color(0.50f, 0.47f, 0.41f, 1f), false);   RowDim.clipping = TextClipping.Clip; RowDim.alignment = TextAnchor.MiddleLeft;
            Value = MakeStyle(15, new Color(0.97f, 0.88f, 0.62f, 1f), false);       Value.alignment = TextAnchor.MiddleRight;
            ValueDim = MakeStyle(13.5f, new Color(0.50f, 0.47f, 0.41f, 1f), false); ValueDim.alignment = TextAnchor.MiddleRight;
            Note = MakeStyle(13, ColGrey, true);

            BtnText = MakeStyle(14, ColText, false);
            BtnTextHover = MakeStyle(14, ColGold, false);
            // White text for the coloured button kinds, where gold or beige would be hard to read
            // on the fill.
            BtnTextOff = MakeStyle(14, Color.white, false);
            BtnText.clipping = TextClipping.Clip;
            BtnTextHover.clipping = TextClipping.Clip;
            BtnTextOff.clipping = TextClipping.Clip;
            Small = MakeStyle(12.5f, ColText, false);        Small.clipping = TextClipping.Clip;
            SideText = MakeStyle(15, ColText, false);
            SideTextSel = MakeStyle(15, ColGold, false);
            Section = MakeStyle(11.5f, ColDim, false);
            GoldText = MakeStyle(14, ColGold, true);
            OkText = MakeStyle(13.5f, ColOk, true);
            ErrorText = MakeStyle(13.5f, ColError, true);
            Badge = MakeStyle(12, ColGold, false);
            By = MakeStyle(13, ColBy, false);
            Hint = MakeStyle(12, ColGold, true);
            OnTag = MakeStyle(11, Color.white, false);

            CardName = MakeStyle(13, new Color(0.97f, 0.88f, 0.62f, 1f), true); CardName.alignment = TextAnchor.UpperCenter; CardName.clipping = TextClipping.Clip;
            CardNameDim = MakeStyle(13, ColDim, true); CardNameDim.alignment = TextAnchor.UpperCenter; CardNameDim.clipping = TextClipping.Clip;
            Big = MakeStyle(46, ColGold, false);
            BigDim = MakeStyle(46, new Color(0.42f, 0.38f, 0.32f, 1f), false);
            Counter = MakeStyle(11, ColText, false);
            Chip = MakeStyle(12.5f, ColText, false); Chip.clipping = TextClipping.Clip;
            ChipSel = MakeStyle(12.5f, Color.white, false); ChipSel.clipping = TextClipping.Clip;

            // Rich text is off here so tags the user types show literally instead of being
            // interpreted.
            FieldStyle = MakeStyle(14, ColText, false);
            FieldStyle.richText = false;
            FieldStyle.normal.background = Field;
            FieldStyle.hover.background = FieldFocus;
            FieldStyle.hover.textColor = ColText;
            FieldStyle.focused.background = FieldFocus;
            FieldStyle.focused.textColor = Color.white;
            FieldStyle.active.background = FieldFocus;
            FieldStyle.active.textColor = Color.white;
            // Padding follows the scale: at Scale 1.5 it is 9 px left and right and 6 px top and
            // bottom.
            int fieldPadX = Mathf.RoundToInt(6 * Scale), fieldPadY = Mathf.RoundToInt(4 * Scale);
            FieldStyle.padding = new RectOffset(fieldPadX, fieldPadX, fieldPadY, fieldPadY);
            FieldStyle.clipping = TextClipping.Clip;
        }

        // ------------------------------------------------------------ drawing helpers ----

        internal static void FillRect(Rect r, Texture2D t)
        {
            // A null texture, before Ensure has run, is a silent no-op. Layout and input events
            // skip the drawing work.
            if (t == null || Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, t);
        }

        internal static void FillColor(Rect r, Texture2D t, Color tint)
        {
            if (t == null || Event.current.type != EventType.Repaint) return;
            // GUI.color multiplies the drawn texture, and restoring it keeps the tint from leaking
            // into later drawing.
            Color before = GUI.color; GUI.color = tint;
            GUI.DrawTexture(r, t);
            GUI.color = before;
        }

        /// <summary>
        /// The four strips lie inside r and overlap at the corners; the thickness is not scaled.
        /// </summary>
        internal static void Frame(Rect r, float thickness, Texture2D t)
        {
            FillRect(new Rect(r.x, r.y, r.width, thickness), t);
            FillRect(new Rect(r.x, r.yMax - thickness, r.width, thickness), t);
            FillRect(new Rect(r.x, r.y, thickness, r.height), t);
            FillRect(new Rect(r.xMax - thickness, r.y, thickness, r.height), t);
        }

        /// <summary>Label size for <paramref name="text"/> in <paramref name="style"/>, reused rather than allocated every draw.</summary>
        internal static Vector2 Measure(string text, GUIStyle style)
        {
            // One shared GUIContent is reused for measuring; null text measures as empty.
            Content.text = text ?? "";
            return style.CalcSize(Content);
        }

        /// <summary>Height the text needs when it has to break into <paramref name="width"/>.</summary>
        internal static float HeightOf(string text, GUIStyle style, float width)
        {
            Content.text = text ?? "";
            // Widths below 10 are raised to 10 before wrapping is measured.
            return style.CalcHeight(Content, Mathf.Max(10, width));
        }

        internal static void Label(Rect r, string text, GUIStyle style)
        {
            // Null or empty text draws nothing.
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
            GUI.Label(r, text, style);
        }

        /// <summary>
        /// Draws the text centred in <paramref name="r"/>; text wider than
        /// <paramref name="r"/> is given no more than its width.
        /// </summary>
        internal static void Centered(Rect r, string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
            Vector2 size = Measure(text, style);
            // For r 100 wide and text 60 wide, x = r.x + 20. For text 140 wide, the offset is 0
            // and the width is capped at 100 below, so the style's clipping cuts the text.
            float x = r.x + Mathf.Max(0f, (r.width - size.x) * 0.5f);
            float y = r.y + Mathf.Max(0f, (r.height - size.y) * 0.5f);
            // Gives 2 px beyond the measured width, never more than r.width.
            GUI.Label(new Rect(x, y, Mathf.Min(size.x + 2, r.width), size.y), text, style);
        }

        /// <summary>
        /// <paramref name="kind"/>: 0 normal, 1 primary/gold, 2 green "on", 3 red; any
        /// other value looks like 0 without the frame. <paramref name="enabled"/> false
        /// keeps the button on screen, faded, and ignores clicks.
        /// </summary>
        internal static bool Button(Rect r, string text, int kind = Action.Normal, bool enabled = true)
        {
            // The caller's GUI.enabled is saved and restored below, so a disabled button does not
            // disable the controls drawn after it; a parent that disabled the GUI also disables
            // this button.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && enabled;
            // A disabled button never shows a hover state.
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);

            if (Event.current.type == EventType.Repaint)
            {
                Texture2D bg = kind == Action.Primary ? (hover ? PrimaryHover : Primary)
                             : kind == Action.Accent ? (hover ? OnHover : On)
                             : kind == Action.Secondary ? (hover ? OffHover : Off)
                             : (hover ? BtnHover : Btn);
                Color before = GUI.color;
                // Disabled buttons are drawn at 45% of the current alpha, which covers the fill,
                // the frame and the text together.
                if (!GUI.enabled) GUI.color = new Color(before.r, before.g, before.b, before.a * 0.45f);
                FillRect(r, bg);
                if (kind == Action.Normal) Frame(r, 1f, Line);
                Centered(r, text, kind >= Action.Primary ? BtnTextOff : (hover ? BtnTextHover : BtnText));
                GUI.color = before;
            }

            // This runs in every event, not only Repaint, so mouse-down and mouse-up are seen.
            // With GUI.enabled false it returns false.
            bool clicked = GUI.Button(r, GUIContent.none, Hit);
            GUI.enabled = wasEnabled;
            // Restores the caller's GUI.enabled before returning, so later controls are
            // unaffected.
            return clicked && enabled;
        }

        /// <summary>
        /// Like Button but without a disabled state: selected chips use the gold Primary fill with
        /// white text, unselected chips use the plain fill with a frame.
        /// </summary>
        internal static bool ChipButton(Rect r, string text, bool selected)
        {
            bool hover = r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                FillRect(r, selected ? (hover ? PrimaryHover : Primary) : (hover ? BtnHover : Btn));
                if (!selected) Frame(r, 1f, Line);
                Centered(r, text, selected ? ChipSel : Chip);
            }
            return GUI.Button(r, GUIContent.none, Hit);
        }

        /// <summary>The width a chip needs for this text.</summary>
        internal static float ChipWidth(string text)
        {
            // Adds 9 × Scale of room on each side of the text.
            return Measure(text, Chip).x + 18 * Scale;
        }

        // Draws the sprite's part of its texture into the rect; each sprite's texture coordinates are worked out once and cached.
        internal static void Icon(Rect r, Sprite sprite)
        {
            Icon(r, sprite, Color.white);
        }

        /// <summary>
        /// The sprite's pixel rect is divided by the texture size: a 32x32 sprite at (64,0) in a
        /// 256x128 texture gives UV (0.25, 0, 0.125, 0.25).
        /// </summary>
        internal static void Icon(Rect r, Sprite sprite, Color tint)
        {
            if (sprite == null || Event.current.type != EventType.Repaint) return;
            Texture2D tex = sprite.texture;
            if (tex == null) return;

            Rect uv;
            if (!UvCache.TryGetValue(sprite, out uv))
            {
                // If reading textureRect throws, the whole texture is used. That fallback is
                // cached too, so it is not retried on every draw.
                uv = new Rect(0, 0, 1, 1);
                try
                {
                    Rect rect = sprite.textureRect;
                    if (tex.width > 0 && tex.height > 0)
                        uv = new Rect(rect.x / tex.width, rect.y / tex.height, rect.width / tex.width, rect.height / tex.height);
                }
                catch { }
                // The cache is keyed by Sprite and never emptied, so it holds every sprite ever
                // drawn.
                UvCache[sprite] = uv;
            }

            Color before = GUI.color;
            // The tint multiplies the current GUI.color, so an outer fade (for example a disabled
            // state) still applies to the icon.
            GUI.color = new Color(before.r * tint.r, before.g * tint.g, before.b * tint.b, before.a * tint.a);
            GUI.DrawTextureWithTexCoords(r, tex, uv, true);
            GUI.color = before;
        }

        /// <summary>A texture over <paramref name="r"/>, fading with <paramref name="alpha"/> without touching later drawing.</summary>
        internal static void Tex(Rect r, Texture2D t, float alpha)
        {
            // The texture is drawn at the current colour with only its alpha scaled; the previous
            // colour is restored afterwards.
            if (t == null || Event.current.type != EventType.Repaint) return;
            Color before = GUI.color;
            GUI.color = new Color(before.r, before.g, before.b, before.a * alpha);
            GUI.DrawTexture(r, t);
            GUI.color = before;
        }

        // ----------------------------------------------------------------- tags ----

        /// <summary>A small badge at (x,y); returns its width.</summary>
        internal static float Tag(float x, float y, string text, Texture2D bg)
        {
            Vector2 size = Measure(text, OnTag);
            // The badge adds 5 × Scale of padding on each side and 1 × Scale above and below.
            // Callers can place the next tag at x plus the returned width.
            float w = size.x + 10 * Scale, h = size.y + 2 * Scale;
            Rect r = new Rect(x, y, w, h);
            FillRect(r, bg);
            Label(new Rect(r.x + 5 * Scale, r.y + 1 * Scale, size.x + 2, size.y), text, OnTag);
            return w;
        }

        // ------------------------------------------------------------- numbers ----

        private static string[] _percentTexts = null;

        /// <summary>A whole percentage as text; the strings for 0 to 100 are built once and reused.</summary>
        internal static string Percent(int p)
        {
            // Values outside 0 to 100 are built fresh on each call. Invariant culture keeps the
            // digits and minus sign independent of the player's locale.
            if (p < 0 || p > 100) return p.ToString(CultureInfo.InvariantCulture) + "%";
            if (_percentTexts == null) _percentTexts = new string[101];
            // Percent(42) builds "42%" the first time, and later calls return that same string
            // instance.
            return _percentTexts[p] ?? (_percentTexts[p] = p.ToString(CultureInfo.InvariantCulture) + "%");
        }

        /// <summary>The middle of <paramref name="r"/>, leaving a border <paramref name="fraction"/> of its size all round.</summary>
        internal static Rect Inset(Rect r, float fraction)
        {
            // A fraction of 0.1 on a 200x100 rect leaves borders of 20 and 10 and a 160x80 middle.
            // Fractions above 0.5 give a negative size.
            float dx = r.width * fraction, dy = r.height * fraction;
            return new Rect(r.x + dx, r.y + dy, r.width - dx * 2, r.height - dy * 2);
        }

        /// <summary>A progress bar: the track, then the filled part in <paramref name="fill"/> or the default fill.</summary>
        internal static void Bar(Rect r, float fraction, Texture2D fill)
        {
            FillRect(r, Track);
            // On a 200 px track, a fraction of 0.003 gives 0.6 px, which is raised to 1 px.
            fraction = Mathf.Clamp01(fraction);
            // The fill is at least 1 px wide so any progress above zero shows. A null fill uses
            // BarFill.
            if (fraction > 0f) FillRect(new Rect(r.x, r.y, Mathf.Max(1f, r.width * fraction), r.height), fill ?? BarFill);
        }

        /// <summary>A thin scrollbar thumb at the right of a viewport.</summary>
        internal static void Scrollbar(Rect view, float scroll, float max, float total)
        {
            // A max of zero or less means the content fits the view, so no thumb is drawn.
            if (max <= 0f) return;
            float w = Mathf.Max(3f, 4f * Scale);
            // The thumb height is the visible share of the content: a 400 px view over 1600 px of
            // content gives a 100 px thumb, never shorter than 30 × Scale.
            float thumbH = Mathf.Max(30f * Scale, view.height * view.height / total);
            // scroll / max runs from 0 at the top to 1 at the bottom, where the thumb's lower edge
            // meets the view's.
            float thumbY = (view.height - thumbH) * (scroll / max);
            FillRect(new Rect(view.xMax - w - 1f, view.y + thumbY, w, thumbH), Gold);
        }

        internal const string DiscordUrl = "https://chat.example/invite";

        private static readonly GUIContent Content = new GUIContent();
        private static readonly Dictionary<Sprite, Rect> UvCache = new Dictionary<Sprite, Rect>();
    }

    /// <summary>
    /// A label's text, remembered until its key, its inputs or the translation version change, so it is not rebuilt on every draw.
    /// </summary>
    internal sealed class TextMemo
    {
        /// <summary>
        /// These fields hold the inputs of the single remembered entry; a memo fed alternating
        /// inputs rebuilds its text each time.
        /// </summary>
        private string _key, _s1, _s2;
        private string _text;
        private int _a, _b, _c;
        /// <summary>
        /// Same fails until the first Keep regardless of _version, because _text starts null.
        /// </summary>
        private int _version = int.MinValue;

        /// <summary>
        /// string.Equals treats two nulls as equal, so the numeric overload's null strings match
        /// each other.
        /// </summary>
        private bool Same(string key, string s1, string s2, int a, int b, int c)
        {
            return _text != null && _version == Translation.Version && string.Equals(_key, key) && string.Equals(_s1, s1) && string.Equals(_s2, s2)
                && _a == a && _b == b && _c == c;
        }

        private string Keep(string key, string s1, string s2, int a, int b, int c, string text)
        {
            _key = key; _s1 = s1; _s2 = s2; _a = a; _b = b; _c = c; _version = Translation.Version;
            // Null text is stored as "", so a null result is still remembered and the next Same
            // call can match it.
            return _text = text ?? "";
        }

        /// <summary>Translation.T with numbers in it, reused while the key, the numbers and the translation version stay the same.</summary>
        internal string T(string key, int a, int b = 0, int c = 0)
        {
            // The numeric overload stores null strings and the string overload stores zero
            // numbers, so each instance holds one entry shared by both overloads.
            if (Same(key, null, null, a, b, c)) return _text;
            return Keep(key, null, null, a, b, c, Translation.T(key, a, b, c));
        }

        internal string T(string key, string s1, string s2 = null)
        {
            if (Same(key, s1, s2, 0, 0, 0)) return _text;
            // The original s1 and s2 are remembered rather than their "" replacements, so
            // switching between null and "" counts as a change and rebuilds the text.
            return Keep(key, s1, s2, 0, 0, 0, Translation.T(key, s1 ?? "", s2 ?? ""));
        }

        /// <summary>True when the remembered text was not kept for this input or the translation version has changed since.</summary>
        internal bool Needs(string key, string s, int a)
        {
            // For text the caller builds itself: check Needs, build the string only when it
            // returns true, then pass it to Remember.
            return !Same(key, s, null, a, 0, 0);
        }

        internal string Remember(string key, string s, int a, string text)
        {
            // Stores the caller's text under this key, string and number, together with the
            // current Translation.Version.
            return Keep(key, s, null, a, 0, 0, text);
        }

        /// <summary>
        /// "" before anything has been kept.
        /// </summary>
        internal string Text { get { return _text ?? ""; } }
    }
}
