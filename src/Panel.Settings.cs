/*
 * Draws several tabs of the tracker panel with Unity IMGUI: linked mod cards, the notification
 * choices, the diary and the settings page, plus row helpers for the info pages. Every IMGUI event
 * redraws the whole tab and recomputes its layout. Each scrollable tab keeps a scroll offset and a
 * content height in static fields. It clamps the offset against the height measured on the
 * previous pass, draws inside a GUI group shifted by that offset, and stores the new height at the
 * end. The row bricks move a shared y cursor by ref and return where their control goes, and a
 * control's click writes straight into its Cfg entry.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace SteamAD
{
    // ---------------------------------------------------------------------------
    //  Tracker panel drawn with Unity's IMGUI
    // ---------------------------------------------------------------------------
    internal sealed partial class Panel : MonoBehaviour
    {
        // ----- linked mod cards
        private static void DrawModCard(LinkedMod m, Rect card, float icon, float pad)
        {
            // Lays out one card: the icon in the top-left corner inset by pad, the name and the
            // fitted description to its right, a tag or version at the bottom-left and the action
            // button at the bottom-right. A non-null m.Url marks a mod that is not installed.
            float sc = Ui.Scale;
            Ui.FillRect(card, Ui.Card);
            Ui.Frame(card, 1f, Ui.Line);

            Rect iconRect = new Rect(card.x + pad, card.y + pad, icon, icon);
            // a mod that can be added carries its own art over the shared slot; everything
            // else shows its own plugin icon when it has one and its initial in a plate otherwise
            Texture2D tex = m.Url == null ? m.Icon : null;
            // Art.Spec is only consulted for mods with a Url, so an installed mod never takes the
            // shared art path.
            Sprite art = m.Url != null ? Art.Spec(m.IconSpec) : null;
            if (art != null)
            {
                // GUI.DrawTexture only paints during Repaint, so the slot and the fallbacks are
                // skipped for other events, while Ui.Icon is called on every event.
                if (Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(iconRect, Art.Slot);
                Ui.Icon(Ui.Inset(iconRect, 0.14f), art);
            }
            else if (Event.current.type == EventType.Repaint)
            {
                if (tex != null) GUI.DrawTexture(iconRect, tex, ScaleMode.ScaleToFit, true);
                else
                {
                    Ui.FillRect(iconRect, Ui.Box);
                    // An empty name shows "?" instead of a first letter, since Substring(0, 1)
                    // needs at least one character.
                    Ui.Centered(iconRect, m.Name.Length > 0 ? m.Name.Substring(0, 1).ToUpperInvariant() : "?",
                                Ui.PageTitle);
                }
            }

            // Text starts 14 scaled units right of the icon, and its width is floored at 60 scaled
            // units however narrow the card is.
            float left = iconRect.xMax + 14f * sc;
            float tw = Mathf.Max(60f * sc, card.xMax - pad - left);
            // Must run before the two labels, because it fills FitName, FitDesc and FitDescH,
            // which they read.
            FitModText(m, tw);
            float line = FlowH * sc;
            Ui.Label(new Rect(left, card.y + pad - 2f * sc, tw, line), m.FitName, Ui.Name);
            Ui.Label(new Rect(left, card.y + pad + line, tw, m.FitDescH), m.FitDesc, Ui.Desc);

            bool notInstalled = m.Url != null;
            string label = Translation.T(notInstalled ? "int_get" : "int_open");
            // the button is never narrower than its label
            float bw = Mathf.Max(96f * sc, Ui.Measure(label, Ui.BtnText).x + 34f * sc);
            float bh = 30f * sc;
            Rect button = new Rect(card.xMax - pad - bw, card.yMax - pad - bh, bw, bh);

            // The bottom-left slot shows a not-installed tag for mods that can be fetched, the
            // v-prefixed version for installed ones, or nothing when no version is known. It sits
            // 6 scaled units below the button top so it lines up with the button text.
            if (notInstalled)
                Ui.Tag(left, button.y + 6f * sc, Translation.T("int_not_installed"), Ui.ModTag);
            else if (!string.IsNullOrEmpty(m.FitVersionText))
                Ui.Label(new Rect(left, button.y + 6f * sc, Mathf.Max(10f, button.x - left - 8f * sc), 20f * sc), m.FitVersionText, Ui.Meta);
            // An installed mod's button is enabled only when m.ScmSelf is set or it has a Command.
            // Clicking it does not act during the draw; it stores the mod in OpenAfterClose
            // instead. For a mod that is not installed, any exception from Application.OpenURL is
            // swallowed so the draw call carries on.
            if (notInstalled)
            {
                if (Ui.Button(button, label, Ui.Action.Accent))
                    try { Application.OpenURL(m.Url); }
                    catch { }
            }
            else if (Ui.Button(button, label, Ui.Action.Accent, m.ScmSelf || !string.IsNullOrEmpty(m.Command)))
                OpenAfterClose = m;
        }

        /// <summary>
        /// Caches the fitted strings on the LinkedMod so text is measured again only when width,
        /// language or scale change.
        /// </summary>
        private static void FitModText(LinkedMod m, float width)
        {
            // The cache key packs the translation version and the scale in hundredths, so version
            // 3 at scale 1.25 gives 3000 + 125 = 3125.
            int version = Translation.Version * 1000 + Mathf.RoundToInt(Ui.Scale * 100f);
            // FitName stays null until the first fit, which forces that first pass. After that, a
            // width change under half a unit with the same key reuses the cache.
            if (Mathf.Abs(m.FitWidth - width) < 0.5f && m.FitVersion == version && m.FitName != null) return;
            m.FitWidth = width;
            m.FitVersion = version;
            m.FitName = FitLine(m.Name ?? "", Ui.Name, width);
            string d = m.Description;
            if (string.IsNullOrEmpty(d))
                d = Translation.T(m.IsUqol ? "int_uqol_short" : "int_known_short");
            // Three lines of "Ag" give the height of three wrapped description lines at this
            // width, and that height caps the description.
            float descH = Ui.HeightOf("Ag\nAg\nAg", Ui.Desc, width);
            m.FitDesc = FitLines(d, Ui.Desc, width, descH);
            // The stored height is the smaller of that cap and the fitted text's own height, plus
            // 2 scaled units. An empty description takes no height.
            m.FitDescH = string.IsNullOrEmpty(m.FitDesc) ? 0f : Mathf.Min(descH, Ui.HeightOf(m.FitDesc, Ui.Desc, width)) + 2f * Ui.Scale;
            string v = (m.Version ?? "").Trim();
            // Versions get exactly one leading v: "1.2" becomes "v1.2", while "V1.2" is kept as it
            // is.
            m.FitVersionText = v.Length == 0 ? "" :
                (v.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? v : "v" + v);
        }

        /// <summary>
        /// Returns the trimmed text if it fits on one line. Otherwise it returns the longest prefix
        /// that still fits with "..." appended, found by binary search over the prefix length.
        /// </summary>
        private static string FitLine(string text, GUIStyle style, float width)
        {
            text = text.Trim();
            if (text.Length == 0 || Ui.Measure(text, style).x <= width) return text;
            // lo holds a length known to fit (or the floor of 1) and hi the largest length still
            // possible. mid rounds up, so lo = mid always moves and the loop ends. For "Valheim"
            // where 4 characters plus "..." fit but 5 do not: mid 4 fits (lo 4), mid 6 fails (hi
            // 5), mid 5 fails (hi 4), giving "Valh...".
            int lo = 1, hi = text.Length;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (Ui.Measure(text.Substring(0, mid).TrimEnd() + "...", style).x <= width) lo = mid;
                else hi = mid - 1;
            }
            // If even one character plus the ellipsis is too wide, the result is still the first
            // character and "...". TrimEnd keeps the ellipsis from following a space.
            return text.Substring(0, lo).TrimEnd() + "...";
        }

        // Fits the text into the given height, ending in "..." when it has to be cut.
        private static string FitLines(string text, GUIStyle style, float width, float maxH)
        {
            text = text.Trim();
            // Same search as FitLine, but against the wrapped height at this width. The half-unit
            // slack absorbs float rounding, so text that fits exactly is not cut.
            if (text.Length == 0 || Ui.HeightOf(text, style, width) <= maxH + 0.5f) return text;
            int lo = 1, hi = text.Length;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (Ui.HeightOf(text.Substring(0, mid).TrimEnd() + "...", style, width) <= maxH + 0.5f) lo = mid;
                else hi = mid - 1;
            }
            return text.Substring(0, lo).TrimEnd() + "...";
        }

        // ----- notifications and diary tabs -----------------------------------------------------
        // For every category, whether its banner speaks of what is found and of what is done.

        private static void DrawNotifications(Rect view, PageDef page)
        {
            // Draws the title and a wrapped intro, then a scrollable pane with the general
            // switches, the banner position choices, the per-category found/done chips and a
            // closing note.
            float sc = Ui.Scale;
            DrawPageTitle(new Rect(view.x, view.y, view.width, 30f * sc), page, Translation.T("pg_notifications"));
            string intro = Translation.T("nt_intro");
            float introH = Ui.HeightOf(intro, Ui.Sub, view.width);
            Ui.Label(new Rect(view.x, view.y + 36f * sc, view.width, introH), intro, Ui.Sub);
            float topY = 36f * sc + introH + 10f * sc;
            Rect pane = new Rect(view.x, view.y + topY, view.width, view.height - topY);
            Event e = Event.current;
            // The wheel is taken only while the pointer is over the pane, at 35 scaled units per
            // wheel delta. e.Use keeps other controls from handling the same scroll.
            if (e.type == EventType.ScrollWheel && pane.Contains(e.mousePosition))
            { _ntScroll += e.delta.y * 35f * sc; e.Use(); }
            // The limit uses _ntHeight from the previous pass, because this pass's content height
            // is only known once everything is drawn.
            float ntMax = Mathf.Max(0f, _ntHeight - pane.height);
            _ntScroll = Mathf.Clamp(_ntScroll, 0f, ntMax);

            // Inside the group, coordinates are relative to the pane and drawing is clipped to it.
            // Twelve scaled units on the right are left free for the scrollbar.
            GUI.BeginGroup(pane);
            Rect inner = new Rect(0, 0, pane.width - 12f * sc, pane.height);
            // y starts at minus the scroll offset, so rows move up as the pane scrolls. topAbs
            // keeps that start so the content height can be measured at the end.
            float y = -_ntScroll;
            float topAbs = y;

            // Notifications is an int setting: any positive value counts as on, and the master
            // toggle writes 1 or 0.
            bool master = Cfg.Notifications.Value > 0;

            // the master switch, then the choices that are not per-category
            Section(inner, ref y, Translation.T("nt_general"));
            float rowY = SettingRow(inner, ref y, Translation.T("nt_master"), Translation.T("nt_master_desc"));
            // Toggle returns true on a click, so each line flips its setting. The master switch is
            // always enabled, while sound and goal banners are greyed out whenever the master is
            // off.
            if (Toggle(inner, rowY, master, true)) Cfg.Notifications.Value = master ? 0 : 1;
            rowY = SettingRow(inner, ref y, Translation.T("set_sound"), Translation.T("set_sound_desc"));
            if (Toggle(inner, rowY, Cfg.Sound.Value, master)) Cfg.Sound.Value = !Cfg.Sound.Value;
            rowY = SettingRow(inner, ref y, Translation.T("nt_goals"), Translation.T("nt_goals_desc"));
            if (Toggle(inner, rowY, Cfg.NotifyGoals.Value, master)) Cfg.NotifyGoals.Value = !Cfg.NotifyGoals.Value;
            rowY = SettingRow(inner, ref y, Translation.T("nt_ready"), Translation.T("nt_ready_desc"));
            // NotifyReady stays editable even with the master off.
            if (Toggle(inner, rowY, Cfg.NotifyReady.Value, true)) Cfg.NotifyReady.Value = !Cfg.NotifyReady.Value;

            // where the banners sit: automatic, right or left, and how high
            if (_ntSides == null || _ntVersion != Translation.Version)
            {
                _ntSides = new[] { Translation.T("nt_pos_auto"), Translation.T("nt_pos_right"), Translation.T("nt_pos_left") };
                _ntHeights = new[] { Translation.T("nt_pos_high"), Translation.T("nt_pos_mid"), Translation.T("nt_pos_low") };
                _ntVersion = Translation.Version;
            }
            string[] sides = _ntSides, heights = _ntHeights;
            rowY = SettingRow(inner, ref y, Translation.T("nt_pos"),
                Translation.T(Integration.UqolInstalled ? "nt_pos_desc_uq" : "nt_pos_desc"), ChoiceWidth(sides));
            // NotifySide is stored as -1, 0 or 1 for auto, right and left, so it is shifted by one
            // to index the chips. Choice returns -1 when nothing was clicked.
            int picked = Choice(inner, rowY, sides, Cfg.NotifySide.Value + 1);
            if (picked >= 0) Cfg.NotifySide.Value = picked - 1;
            rowY = SettingRow(inner, ref y, Translation.T("nt_height"), null, ChoiceWidth(heights));
            // NotifyHeight indexes the high, middle and low chips directly.
            picked = Choice(inner, rowY, heights, Cfg.NotifyHeight.Value);
            if (picked >= 0) Cfg.NotifyHeight.Value = picked;
            string reset = Translation.T("nt_pos_reset");
            rowY = SettingRow(inner, ref y, reset, null, 0f);
            // The default is the automatic side at middle height, the same values the reset
            // writes. The reset button is greyed out while they are already set.
            bool atDefault = Cfg.NotifySide.Value < 0 && Cfg.NotifyHeight.Value == 1;
            if (Ui.Button(new Rect(inner.xMax - 120f * sc - 12f * sc, rowY,
                120f * sc, 28f * sc), reset, enabled: !atDefault))
            {
                Cfg.NotifySide.Value = -1;
                Cfg.NotifyHeight.Value = 1;
            }
            y += 6f * sc;
            Ui.Label(new Rect(inner.x + 4f * sc, y, inner.width * 0.5f, 22f * sc),
                Translation.T("nt_categories"), Ui.GoldText);
            string allOff = Translation.T("nt_all_off"), allOn = Translation.T("nt_all_on");
            float wOff = Ui.ChipWidth(allOff), wOn = Ui.ChipWidth(allOn);
            // The all-off chip hugs the right edge and all-on sits one 6-unit gap to its left.
            // Both are disabled while the master is off.
            float aRight = inner.xMax - 12f * sc - wOff;
            if (Ui.Button(new Rect(aRight, y - 2f * sc, wOff, 26f * sc), allOff,
                          enabled: master)) Cfg.SetAllNotify(false);
            if (Ui.Button(new Rect(aRight - (wOn + 6f * sc), y - 2f * sc, wOn, 26f * sc), allOn,
                          enabled: master)) Cfg.SetAllNotify(true);
            y += 30f * sc;
            string foundL = Translation.T("nt_found"), doneL = Translation.T("nt_done");
            float wF = Ui.ChipWidth(foundL), wD = Ui.ChipWidth(doneL);
            float rowH = 44f * sc;
            // One row per id in Cfg.NotifyPages, matched to a page definition by a linear search
            // on Id. A "traits" id with no matching page is skipped entirely. Any other unmatched
            // id still gets a row titled by the key "pg_" + id.
            for (int i = 0; i < Cfg.NotifyPages.Length; i++)
            {
                string id = Cfg.NotifyPages[i];
                PageDef pg = null;
                for (int k = 0; k < Pages.Count; k++)
                    if (Pages[k].Id == id) { pg = Pages[k]; break; }
                if (pg == null && id == "traits") continue;

                Rect row = new Rect(inner.x, y, inner.width, rowH);
                // Only rows overlapping the visible pane are drawn, but y still advances for every
                // row so the total height stays correct.
                if (row.yMax >= 0 && row.y <= pane.height)
                {
                    Ui.FillRect(row, Ui.Card);
                    Ui.Frame(row, 1f, Ui.Dim);
                    float nameX = row.x + 12f * sc;
                    Sprite pic = pg != null ? PageSprite(pg) : null;
                    if (pic != null) { Ui.Icon(new Rect(row.x + 8f * sc, row.y + 7f * sc, 30f * sc, 30f * sc), pic); nameX = row.x + 48f * sc; }
                    string name = Translation.T(pg != null ? pg.TitleKey : "pg_" + id);
                    Ui.Label(new Rect(nameX, row.y, row.width * 0.5f, rowH), name,
                             master ? Ui.Row : Ui.RowDim);
                    float right = row.xMax - 12f * sc - wD;
                    // While the master is off, the stored page lists are consulted too, so the
                    // chips still show each category's saved choice. ChipButton still draws, but
                    // the && master after it drops the click.
                    bool doneOn = Cfg.PageNotify(id, true) || (!master && Cfg.NotifyDonePages.Value.Contains(id));
                    bool foundOn = Cfg.PageNotify(id, false) || (!master && Cfg.NotifyFoundPages.Value.Contains(id));
                    if (Ui.ChipButton(new Rect(right, row.y + (rowH - FlowH * sc) * 0.5f, wD, FlowH * sc),
                                      doneL, doneOn) && master)
                        Cfg.SetPageNotify(id, true, !doneOn);
                    if (Ui.ChipButton(new Rect(right - (wF + 6f * sc), row.y + (rowH - FlowH * sc) * 0.5f, wF, FlowH * sc),
                                      foundL, foundOn) && master)
                        Cfg.SetPageNotify(id, false, !foundOn);
                }
                y += rowH + 4f * sc;
            }
            string note = Translation.T("nt_note");
            float noteH = Ui.HeightOf(note, Ui.Note, inner.width - 8f * sc);
            Ui.Label(new Rect(inner.x + 4f * sc, y + 4f * sc, inner.width - 8f * sc, noteH), note, Ui.Note);
            y += noteH + 12f * sc;
            // The content height is the cursor's travel from its start plus a 16-unit bottom
            // margin. The next pass uses it to clamp the scroll, and the scrollbar uses it now.
            _ntHeight = y - topAbs + 16f * sc;
            Ui.Scrollbar(new Rect(0, 0, pane.width, pane.height), _ntScroll, ntMax, _ntHeight);
            GUI.EndGroup();
        }

        private static void DrawDiary(Rect view, PageDef page)
        {
            // Lists the journal newest first in fixed-height rows, drawing only the rows that fall
            // in view.
            float sc = Ui.Scale;
            DrawPageTitle(new Rect(view.x, view.y, view.width, 30f * sc), page, Translation.T("pg_diary"));
            Ui.Label(new Rect(view.x, view.y + 32f * sc, view.width, 20f * sc), Translation.T("diary_intro"), Ui.Sub);
            Rect pane = new Rect(view.x, view.y + 60f * sc, view.width, view.height - 60f * sc);
            // An empty journal returns before EnsureDiary runs and before any scroll state is
            // touched.
            int rows = Store.Journal.Count;
            if (rows == 0)
            {
                Ui.Label(new Rect(pane.x, pane.y + 6f * sc, pane.width, 40f * sc),
                         Translation.T("diary_empty"), Ui.Note);
                return;
            }
            EnsureDiary(); // rows formatted once per journal change
            // The count comes from DiaryRows rather than the journal, because DiaryRows is the
            // list indexed below.
            rows = DiaryRows.Count;
            float rowH = 32f * sc;
            float gap = 3f * sc;
            float wRight = 10f * sc;
            // Rows have a fixed stride of rowH + gap, so the content height is simple arithmetic:
            // at scale 1 the stride is 35, so 20 rows are 700 tall.
            float contentH = rows * (rowH + gap);
            float maxS = Mathf.Max(0f, contentH - pane.height);
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && pane.Contains(e.mousePosition))
            { _diaryScroll += e.delta.y * 40f * sc; e.Use(); }
            _diaryScroll = Mathf.Clamp(_diaryScroll, 0f, maxS);

            GUI.BeginGroup(pane);
            // At scale 1, with scroll 100 and a pane 300 tall, first = floor(100/35) = 2 and last
            // = floor(400/35) = 11, with last clamped to the final row.
            int first = Mathf.Max(0, Mathf.FloorToInt(_diaryScroll / (rowH + gap)));
            int last = Mathf.Min(rows - 1, Mathf.FloorToInt((_diaryScroll + pane.height) / (rowH + gap)));
            for (int i = first; i <= last; i++)
            {
                DiaryRow dr = DiaryRows[rows - 1 - i]; // the journal is stored oldest-first, the diary newest-first
                Entry entry = dr.E;
                // Row i sits at i strides minus the scroll, and the group clips the parts of edge
                // rows that fall outside.
                Rect r = new Rect(0, i * (rowH + gap) - _diaryScroll, pane.width - wRight, rowH);
                bool over = r.Contains(Event.current.mousePosition);
                // The hover colour is used only for rows that lead to an entry.
                Ui.FillRect(r, over && entry != null ? Ui.CardHover : Ui.Card);
                Ui.Frame(r, 1f, Ui.Dim);
                string date = dr.Date;
                Ui.Label(new Rect(r.x + 10f * sc, r.y + 6f * sc, 130f * sc, 20f * sc), date, Ui.Key);
                bool done = dr.Done;
                string text = dr.Text;
                float textX = r.x + 146f * sc;
                if (entry != null)
                {
                    // the entry's own miniature in its slot
                    Rect slot = new Rect(textX, r.y + 2f * sc, rowH - 4f * sc, rowH - 4f * sc);
                    DrawSlot(slot, entry, true);
                    DrawEntryIcon(Ui.Inset(slot, 0.1f), entry, Color.white);
                    textX = slot.xMax + 10f * sc;
                }
                Ui.Label(new Rect(textX, r.y + 6f * sc, r.xMax - textX - 10f * sc, 20f * sc),
                         text, done ? Ui.OkText : Ui.Row);
                // a row with an entry leads to it
                if (entry != null && GUI.Button(r, GUIContent.none, Ui.Hit)) GoTo(entry);
            }
            Ui.Scrollbar(new Rect(0, 0, pane.width, pane.height), _diaryScroll, maxS, contentH);
            GUI.EndGroup();
        }

        // ----- generic row bricks: a label on the left, one control per row on the right
        private static float SettingRow(Rect pane, ref float y, string title, string desc, float rightW = 0f)
        {
            // Draws a card with a title and an optional description on the left and moves y past
            // it plus a 6-unit gap. It returns the top y for a 28-unit control centred on the row.
            float sc = Ui.Scale;
            // Given a control width, the text takes what remains after that width and 40 units,
            // but never less than 30% of the pane. Without one, the text takes 52%. At scale 1,
            // pane 600 and rightW 250: max(180, 310) = 310.
            float textW = rightW > 0f ? Mathf.Max(pane.width * 0.3f, pane.width - rightW - 40f * sc) : pane.width * 0.52f;
            float th = Ui.HeightOf(title, Ui.Name, textW);
            float dh = string.IsNullOrEmpty(desc) ? 0f : Ui.HeightOf(desc, Ui.Meta, textW);
            // The row height grows with the wrapped text but is at least 44 scaled units.
            float h = Mathf.Max(44f * sc, th + dh + 14f * sc);
            Rect r = new Rect(pane.x, y, pane.width, h);
            Ui.FillRect(r, Ui.Card);
            Ui.Frame(r, 1f, Ui.Dim);
            Ui.Label(new Rect(r.x + 12f * sc, r.y + 6f * sc, textW, th), title, Ui.Name);
            if (dh > 0f) Ui.Label(new Rect(r.x + 12f * sc, r.y + 8f * sc + th, textW, dh), desc, Ui.Meta);
            y += h + 6f * sc;
            // the control centres itself on the whole row
            return r.y + (h - 28f * sc) * 0.5f;
        }

        private static bool Toggle(Rect pane, float cy, bool value, bool enabled)
        {
            // A fixed 120 by 28 button at the row's right edge that shows on or off. It returns
            // true on a click and leaves flipping the value to the caller.
            float sc = Ui.Scale, w = 120f * sc, h = 28f * sc;
            return Ui.Button(new Rect(pane.xMax - w - 12f * sc, cy, w, h),
                             Translation.T(value ? "on" : "off"), value ? Ui.Action.Primary : Ui.Action.Secondary, enabled);
        }

        /// <summary>The width a set of chip-choices needs, chip and gap alike.</summary>
        private static float ChoiceWidth(string[] labels)
        {
            // Each chip counts its trailing gap, so three chips 50 wide at scale 1 need 168.
            float w = 0f;
            for (int i = 0; i < labels.Length; i++) w += Ui.ChipWidth(labels[i]) + 6f * Ui.Scale;
            return w;
        }

        /// <summary>
        /// Draws the chips right-aligned with the selected index highlighted. It returns the index
        /// clicked in this event, or -1. An out-of-range selected value highlights nothing.
        /// </summary>
        private static int Choice(Rect pane, float cy, string[] labels, int selected)
        {
            float sc = Ui.Scale, w = 0f;
            for (int i = 0; i < labels.Length; i++) w += Ui.ChipWidth(labels[i]) + 6f * sc;
            // The summed width includes a trailing gap, so adding 6 back makes the last chip end
            // exactly 12 scaled units from the right edge.
            float x = pane.xMax - 12f * sc - w + 6f * sc;
            int picked = -1;
            for (int i = 0; i < labels.Length; i++)
            {
                float cw = Ui.ChipWidth(labels[i]);
                if (Ui.ChipButton(new Rect(x, cy + 2f * sc, cw, FlowH * sc), labels[i], i == selected)) picked = i;
                x += cw + 6f * sc;
            }
            return picked;
        }

        private static void Section(Rect pane, ref float y, string text)
        {
            float sc = Ui.Scale;
            // A gold heading that adds 6 units above the label and then 28 units from the label's
            // top.
            y += 6f * sc;
            Ui.Label(new Rect(pane.x + 4f * sc, y, pane.width, 22f * sc), text, Ui.GoldText);
            y += 28f * sc;
        }

        // ----- settings tab ---------------------------------------------------------------------

        private static void DrawSettings(Rect view, PageDef page)
        {
            // Uses the same scroll scheme as the notifications tab, with _setScroll and
            // _setHeight.
            float sc = Ui.Scale;
            DrawPageTitle(new Rect(view.x, view.y, view.width, 30f * sc), page, Translation.T("pg_settings"));

            Rect pane = new Rect(view.x, view.y + 36f * sc, view.width, view.height - 36f * sc);
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && pane.Contains(e.mousePosition))
            { _setScroll += e.delta.y * 35f * sc; e.Use(); }
            float setMax = Mathf.Max(0f, _setHeight - pane.height);
            _setScroll = Mathf.Clamp(_setScroll, 0f, setMax);

            GUI.BeginGroup(pane);
            Rect inner = new Rect(0, 0, pane.width - 12f * sc, pane.height);
            float y = -_setScroll;
            float topAbs = y;

            Section(inner, ref y, Translation.T("set_discoveries"));
            // Fills _spoilerLabels and _kindSpoilerLabels, so it must run before they are read.
            EnsurePageLabels();
            string[] spoilerLabels = _spoilerLabels;
            float rowY = SettingRow(inner, ref y, Translation.T("set_spoilers"), Translation.T("set_spoilers_desc"), ChoiceWidth(spoilerLabels));
            int picked = Choice(inner, rowY, spoilerLabels, Cfg.Spoilers.Value);
            if (picked >= 0) Cfg.Spoilers.Value = picked;
            // how much each kind of thing spoils, one level per category
            string[] kindSpoilerLabels = _kindSpoilerLabels;
            float spW = ChoiceWidth(kindSpoilerLabels);
            rowY = SettingRow(inner, ref y, Translation.T("set_spoil_bosses"), Translation.T("set_spoil_cat_desc"), spW);
            // Per-category spoil levels are stored one below the chip index, so the first chip
            // writes -1.
            picked = Choice(inner, rowY, kindSpoilerLabels, Cfg.SpoilBosses.Value + 1);
            if (picked >= 0) Cfg.SpoilBosses.Value = picked - 1;
            rowY = SettingRow(inner, ref y, Translation.T("set_spoil_creatures"), Translation.T("set_spoil_cat_desc"), spW);
            picked = Choice(inner, rowY, kindSpoilerLabels, Cfg.SpoilCreatures.Value + 1);
            if (picked >= 0) Cfg.SpoilCreatures.Value = picked - 1;
            rowY = SettingRow(inner, ref y, Translation.T("set_spoil_world"), Translation.T("set_spoil_cat_desc"), spW);
            picked = Choice(inner, rowY, kindSpoilerLabels, Cfg.SpoilWorld.Value + 1);
            if (picked >= 0) Cfg.SpoilWorld.Value = picked - 1;
            rowY = SettingRow(inner, ref y, Translation.T("set_spoil_items"), Translation.T("set_spoil_cat_desc"), spW);
            picked = Choice(inner, rowY, kindSpoilerLabels, Cfg.SpoilItems.Value + 1);
            if (picked >= 0) Cfg.SpoilItems.Value = picked - 1;
            rowY = SettingRow(inner, ref y, Translation.T("set_trackworld"), Translation.T("set_trackworld_desc"));
            if (Toggle(inner, rowY, Cfg.TrackWorld.Value, true)) Cfg.TrackWorld.Value = !Cfg.TrackWorld.Value;
            rowY = SettingRow(inner, ref y, Translation.T("set_scanmods"), Translation.T("set_scanmods_desc"));
            if (Toggle(inner, rowY, Cfg.ScanModNames.Value, true)) Cfg.ScanModNames.Value = !Cfg.ScanModNames.Value;
            rowY = SettingRow(inner, ref y, Translation.T("set_mods"), Translation.T("set_mods_desc"));
            if (Toggle(inner, rowY, Cfg.ShowMods.Value, true)) Cfg.ShowMods.Value = !Cfg.ShowMods.Value;
            rowY = SettingRow(inner, ref y, Translation.T("set_revealed"), _mRevealed.T("set_revealed_desc", Store.Revealed.Count, 0, 0));
            // The button is enabled only while Store.Revealed holds at least one key.
            if (Ui.Button(new Rect(inner.xMax - 220f * sc - 12f * sc, rowY, 220f * sc, 28f * sc),
                          Translation.T("set_revealed_btn"), enabled: Store.Revealed.Count > 0))
            {
                // The keys are copied into a new list first, so the removals do not change the
                // collection being enumerated. Flush(true) then writes the change before the
                // toast.
                foreach (string key in new List<string>(Store.Revealed.Set)) Store.Revealed.Remove(key);
                Store.Flush(true);
                Toast(Translation.T("set_revealed_done"), 1);
            }

            Section(inner, ref y, Translation.T("set_panel"));
            rowY = SettingRow(inner, ref y, Translation.T("set_grid"), Translation.T("set_grid_desc"));
            if (Toggle(inner, rowY, Cfg.GridView.Value, true)) Cfg.GridView.Value = !Cfg.GridView.Value;
            rowY = SettingRow(inner, ref y, Translation.T("set_scale"), Translation.T("set_scale_desc"));
            {
                // Highlights the last ScaleSteps entry within 0.04 of the stored scale. A scale
                // that matches none highlights chip 1.
                int at = 1;
                for (int i = 0; i < ScaleSteps.Length; i++)
                    if (Mathf.Abs(Cfg.Scale.Value - ScaleSteps[i]) < 0.04f) at = i;
                int next = Choice(inner, rowY, ScaleLabels, at);
                if (next >= 0) Cfg.Scale.Value = ScaleSteps[next];
            }
            rowY = SettingRow(inner, ref y, Translation.T("set_key"), _mKeyDesc.T("set_key_desc", GameAccess.KeyName(Cfg.PanelKey.Value), "discoveries_config"));
            Rect keyRect = new Rect(inner.xMax - 220f * sc - 12f * sc, rowY, 220f * sc, 28f * sc);
            string label = _captureKey ? Translation.T("set_key_press") : _mKeyBtn.T("set_key_btn", GameAccess.KeyName(Cfg.PanelKey.Value), null);
            // Each click flips key capture on or off and calls ResetFocus. While capturing, the
            // button is accented and its label asks for a key.
            if (Ui.Button(keyRect, label, _captureKey ? Ui.Action.Accent : Ui.Action.Normal))
            {
                _captureKey = !_captureKey;
                ResetFocus();
            }

            // Steam — whether achievements may unlock; away from a standalone game the switches go
            // through the bridge and are only editable where it allows
            Section(inner, ref y, Translation.T("set_steam"));
            {
                bool alone = AchievementGate.Standalone;
                string steam = alone ? Translation.T("set_steam_standalone") : Translation.T("set_steam_shared");
                float sh = Ui.HeightOf(steam, Ui.Note, inner.width - 8f * sc);
                Ui.Label(new Rect(inner.x + 4f * sc, y, inner.width - 8f * sc, sh), steam, Ui.Note);
                y += sh + 8f * sc;

                // The switches are editable in a standalone game or when UqolBridge.CanEdit allows
                // it. Their shown states come from AchievementGate, not from Cfg.
                bool enabled = alone || UqolBridge.CanEdit;
                bool showAllowed = AchievementGate.AllowedNow;
                bool anyway = AchievementGate.AnywayNow;
                rowY = SettingRow(inner, ref y, Translation.T("ac_allow"), Translation.T("ac_allow_desc"));
                // SetAchievement(false, ...) sets the allow option and SetAchievement(true, ...)
                // sets the anyway option.
                if (Toggle(inner, rowY, showAllowed, enabled)) SetAchievement(false, !showAllowed);
                rowY = SettingRow(inner, ref y, Translation.T("ac_anyway"), Translation.T("ac_anyway_desc"));
                // the second switch is only meaningful while the first one permits anything at all
                if (Toggle(inner, rowY, anyway, enabled && showAllowed)) SetAchievement(true, !anyway);

                // The locked hint and the UqolBridge note each add their height to y, so the
                // content height and scrollbar include them.
                if (!enabled)
                {
                    string hint = Translation.T("set_steam_locked_uq");
                    float hh = Ui.HeightOf(hint, Ui.Note, inner.width - 8f * sc);
                    Ui.Label(new Rect(inner.x + 4f * sc, y, inner.width - 8f * sc, hh), hint, Ui.Note);
                    y += hh + 6f * sc;
                }
                if (UqolBridge.Installed)
                {
                    string hint = Translation.T("set_uqol");
                    float hh = Ui.HeightOf(hint, Ui.Meta, inner.width - 8f * sc);
                    Ui.Label(new Rect(inner.x + 4f * sc, y, inner.width - 8f * sc, hh), hint, Ui.Meta);
                    y += hh + 6f * sc;
                }
            }

            _setHeight = y - topAbs + 16f * sc;
            Ui.Scrollbar(new Rect(0, 0, pane.width, pane.height), _setScroll, setMax, _setHeight);
            GUI.EndGroup();
        }

        private static void SetAchievement(bool anywayOption, bool value)
        {
            // In a standalone game this writes the config directly and shows toast kind 1.
            // Otherwise UqolBridge.Set's result picks the toast: positive gives kind 0, zero kind
            // 1 and negative kind 2.
            if (AchievementGate.Standalone)
            {
                if (anywayOption) Cfg.AllowWithCheats.Value = value;
                else Cfg.AllowAchievements.Value = value;
                Toast(Translation.T("set_saved"), 1);
                return;
            }
            int sent = UqolBridge.Set(anywayOption, value);
            if (sent > 0) Toast(Translation.T("set_sent"), 0);
            else if (sent == 0) Toast(Translation.T("set_saved"), 1);
            else Toast(Translation.T("set_refused"), 2);
        }

        // ----- rows of the world, skills and library pages --------------------------------------

        private static InfoRow RSec(string a) { return new InfoRow { Kind = 0, Label = a }; }
        /// <summary>
        /// InfoRow kinds: 0 is a section heading, 1 a label and value, 2 a label and value with a
        /// fraction Frac, and 3 a note.
        /// </summary>
        private static InfoRow RVal(string a, string b, bool dim) { return new InfoRow { Kind = 1, Label = a, Value = b, Dim = dim }; }
        private static InfoRow RBar(string a, string b, float f, bool dim) { return new InfoRow { Kind = 2, Label = a, Value = b, Frac = f, Dim = dim }; }
        private static InfoRow RNote(string a) { return new InfoRow { Kind = 3, Label = a }; }
        /// <summary>
        /// Formats with at most one decimal and a dot in any culture: 0.1234 gives "12.3%" and 0.5
        /// gives "50%".
        /// </summary>
        private static string Pct(float f) { return (f * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%"; }
        // a signature of what a page's text depends on: the time slice, discovery state, language,
        // catalogue, spoiler settings and tracked sets
        private static int PageSig(int extra, float seconds)
        {
            // Each step multiplies by 31 and adds a part, so a change in any part usually changes
            // the result. The first part counts whole slices of unscaled time, so with seconds = 1
            // the signature changes every second. Spoilers.Value and SpoilerSum are added
            // together, so they count only through their sum. Overflow wraps under C#'s default
            // unchecked arithmetic.
            return (((((Mathf.FloorToInt(Time.unscaledTime / seconds) * 31 + Discovery.StateVersion) * 31
                   + Translation.Version) * 31 + Catalog.Version) * 31 + Cfg.Spoilers.Value + Cfg.SpoilerSum())
                   * 31 + StrSet.Changes) * 31 + extra;
        }

        private static void InfoLine(Rect r, InfoRow row, bool hover)
        {
            // Draws an optional icon, the value right-aligned at its measured width, and the label
            // in the space left over.
            float sc = Ui.Scale;
            Ui.FillRect(r, hover ? Ui.CardHover : Ui.Card);
            Ui.Frame(r, 1f, Ui.Dim);
            float x0 = r.x + 10f * sc;
            // an entry's own miniature where it exists, the row's own icon next, and nothing otherwise
            if (row.E != null || row.Icon != null)
            {
                Rect ir = new Rect(r.x + 4f * sc, r.y + 2f * sc, r.height - 4f * sc, r.height - 4f * sc);
                if (row.E != null)
                {
                    // A hidden entry shows "?" in its icon's place.
                    if (!row.Hidden) DrawEntryIcon(ir, row.E, Color.white);
                    else Ui.Centered(ir, "?", Ui.Key);
                }
                else Ui.Icon(ir, row.Icon, row.Dim ? new Color(1f, 1f, 1f, 0.5f) : Color.white);
                x0 = ir.xMax + 8f * sc;
            }
            GUIStyle vs = row.Dim ? Ui.ValueDim : Ui.Value;
            // The value is measured so the label gets all remaining width, at least 10 units,
            // ending 8 scaled units before the value.
            float valueW = Ui.Measure(row.Value, vs).x + 4f;
            Ui.Label(new Rect(r.xMax - valueW - 10f * sc, r.y, valueW, r.height), row.Value, vs);
            Ui.Label(new Rect(x0, r.y, Mathf.Max(10f, r.xMax - x0 - valueW - 18f * sc), r.height),
                     row.Label, row.Dim ? Ui.RowDim : Ui.Row);
        }
    }
}
