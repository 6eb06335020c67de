/*
 * Draws the catalogue panel's entry cards, list rows and detail pane with Unity's immediate-mode
 * GUI, and keeps the favourite, goal, reveal and hint state those views change. Cards and rows
 * draw the same way: background and frame on Repaint, then the slot and icon, then text and
 * progress, and last a whole-area button that selects the entry into the shared _sel field.
 * DrawDetail reads _sel and draws a pane that scrolls with the wheel, measuring its own height as
 * it goes so the next pass can clamp the scroll. GoTo selects an entry, switches to a card page
 * that holds it and clears that page's filters; it sets _scrollTo, which DrawRows consumes on its
 * next pass. The related-entry lookups cache their results per key and drop them whenever the
 * catalogue version or the mod-visibility setting changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SteamAD
{
    internal sealed partial class Panel : MonoBehaviour
    {
        // ------------------------------------------------------------ cards and rows

        private static void DrawCard(Rect r, Entry e)
        {
            // Every size is multiplied by the UI scale z, so at z = 1.5 the 78-unit icon becomes
            // 117 units.
            float z = Ui.Scale;

            // Shown decides whether the entry may be named and pictured. Unseen entries get "???"
            // and a plain card colour, even when their state is known.
            bool seen = Shown(e);
            EntryState state = e.State;
            bool here = r.Contains(Event.current.mousePosition);
            // Selection compares references, so only the very entry object stored in _sel draws as
            // selected.
            bool selected = e == _sel;

            // Background and frame are painted only on the Repaint event, so the other events that
            // pass through this method draw nothing.
            if (Event.current.type == EventType.Repaint)
            {
                Ui.FillRect(r, seen ? (here ? Ui.CardHover : Ui.Card) : Ui.CardUnknown);

                // Complete entries get a gold frame, Discovered ones the line colour, and anything
                // else the dim colour. The gold selection frame overrides all of these.
                var frameColor = state == EntryState.Complete ? Ui.Gold
                           : state == EntryState.Discovered ? Ui.Line : Ui.Dim;
                // The selected frame is at least 2 units thick and grows with scale: at z = 1.5 it
                // is 3.
                Ui.Frame(r, selected ? Mathf.Max(2f, 2f * z) : 1f, selected ? Ui.Gold : frameColor);
            }

            // The favourite button must OWN its click, so it is handled before the
            // whole-card button.
            float star = FlowH * z;
            Rect favRect = new Rect(r.xMax - star, r.y + 4f * z, 20f * z, 20f * z);
            // A favourite keeps its star even while unseen, so the user can still remove it from a
            // hidden entry.
            if (seen || Store.Fav.Contains(e.Key))
            {
                bool fav = Store.Fav.Contains(e.Key);
                // The "+" only appears on hover, but the button below is live across the whole
                // star rect whether or not a glyph is drawn.
                if (here || fav)
                    Ui.Centered(favRect, fav ? "*" : "+", fav ? Ui.Badge : Ui.Small);
                if (GUI.Button(favRect, GUIContent.none, Ui.Hit))
                    ToggleFav(e); // star button owns favourite clicks
            }

            float icon = 78f * z;
            // The square slot is centred horizontally and sits 10 units below the card top. At z =
            // 1 on a 120-wide card, it starts at x + 21.
            var slot = new Rect(r.x + (r.width - icon) * 0.5f, r.y + 10f * z, icon, icon);
            DrawSlot(slot, e, seen);
            // The icon is inset by 12% inside the slot so that the slot's border stays visible
            // around it.
            var art = Ui.Inset(slot, 0.12f);
            // A seen entry whose state is still Unknown gets its icon at 45% opacity. An unseen
            // entry gets only a "?" mark.
            if (seen)
                DrawEntryIcon(art, e,
                              state == EntryState.Unknown
                                  ? new Color(1f, 1f, 1f, 0.45f) : Color.white);
            else Ui.Centered(art, "?", Ui.BigDim);

            // Status tags sit in the card's top-left corner, above the slot.
            float tagY = r.y + 5f * z;
            if (e.Mod && seen)
            {
                Ui.Tag(r.x + 5f * z, tagY, "MOD", Ui.ModTag);
                // When the MOD tag is drawn, the goal tag moves 18 units down so the two do not
                // overlap.
                tagY += 18f * z;
            }
            if (Store.Goals.Contains(e.Key))
                Ui.Tag(r.x + 5f * z, tagY, "G", Ui.Primary);

            string name = seen ? Names.Of(e) : "???";
            // The name is drawn dim when the entry is unseen or its state is Unknown, even though
            // a seen Unknown entry shows its real name.
            Ui.Label(new Rect(r.x + 6f * z, slot.yMax + 7f * z, r.width - 12f * z, 36f * z), name, seen && state != EntryState.Unknown ? Ui.CardName : Ui.CardNameDim);
            // Under the NameOnly spoiler level, an unseen card still hints at what it is: its
            // sub-label, or its kind label when the sub-label is empty.
            if (!seen && Cfg.SpoilerOf(e) == Spoiler.NameOnly)
            {
                string tag = Names.Sub(e);
                if (tag.Length == 0) tag = Kinds.Label(e.Kind);
                Ui.Centered(new Rect(r.x + 4f * z, r.yMax - 36f * z, r.width - 8f * z, 16f * z), tag, Ui.Key);
            }
            // Pips only appear once the entry is seen and its state is not Unknown.
            if (seen && state != EntryState.Unknown)
                DrawPips(new Rect(r.x, r.yMax - 22f * z, r.width, 12f * z), e);

            // The bar is part of the entry: a viewer reads how far along it is there.
            if (state == EntryState.Complete)
                Ui.FillRect(new Rect(r.x, r.yMax - 4f * z, r.width, 4f * z), Ui.Green);
            else if (state == EntryState.Discovered && e.StepsTotal > 0)
                Ui.FillRect(new Rect(r.x, r.yMax - 4f * z, r.width * e.StepsDone / e.StepsTotal, 4f * z), Ui.BarFill);

            // Last, so the favourite button wins, exactly like Row.
            if (GUI.Button(r, GUIContent.none, Ui.Hit))
            {
                // Selecting an entry clears _selAch and resets the detail scroll, so the pane
                // opens at its top.
                _sel = e; _selAch = null; _detailScroll = 0;
                // Card and row selection both run this same three-field reset followed by
                // ResetFocus.
                ResetFocus();
            }
        }

        // Dots, not words: one per applicable step.
        private static void DrawPips(Rect r, Entry e)
        {
            float z = Ui.Scale;
            int n = e.StepsTotal;
            // An entry with zero or one step draws no pips at all.
            if (n <= 1) return;
            float d = 8f * z, gap = 3f * z;
            // The total width is computed first so the pips can be centred. For example, 4 pips at
            // z = 1 are 4*8 + 3*3 = 41 units wide.
            float width = n * d + (n - 1) * gap;
            float x = r.x + (r.width - width) * 0.5f;
            // Walks StepOrder so the pips always appear in a fixed order. Steps whose flag is not
            // in Applicable are skipped and take no space.
            for (int i = 0; i < StepOrder.Length; i++)
            {
                St s = StepOrder[i];
                if ((e.Applicable & s) == 0) continue;
                // A step is drawn green when its flag is set in Done, and dim otherwise.
                Ui.FillRect(new Rect(x, r.y + 2f * z, d, d), (e.Done & s) != 0 ? Ui.Green : Ui.Dim);
                x += d + gap;
            }
        }

        // The emblem SLOT behind an entry's icon, painted at Repaint only.
        internal static void DrawSlot(Rect r, Entry e, bool shown)
        {
            if (Event.current.type != EventType.Repaint) return;
            var state = e.State;
            // An unseen or Unknown entry gets the dim slot, a Complete one the gold slot, and
            // everything else the plain slot.
            Texture2D slotTexture = !shown || state == EntryState.Unknown ? Art.SlotDim
                                         : state == EntryState.Complete ? Art.SlotGold : Art.Slot;
            GUI.DrawTexture(r, slotTexture);
        }

        // What is inside a slot: the entry's own icon, or an emblem with the icon inset
        // inside it, or an emblem with the kind's glyph when there is no icon at all.
        internal static void DrawEntryIcon(Rect r, Entry e, Color tint)
        {
            // Like DrawSlot, this paints only on Repaint.
            if (Event.current.type != EventType.Repaint) return;
            Sprite icon = Names.IconOf(e);
            // A non-emblem entry that has an icon is drawn as the icon alone, and the method stops
            // there.
            if (!e.Emblem && icon != null) { Ui.Icon(r, icon, tint); return; }
            // The emblem takes the entry's own Tint when that colour has any alpha, and a fixed
            // brown otherwise.
            Color emblemColor = e.Tint.a > 0 ? e.Tint : new Color(0.50f, 0.42f, 0.30f, 1f);
            // The emblem's opacity follows tint.a, so an Unknown entry's emblem fades to 45%
            // together with its icon.
            Ui.Tex(r, Art.Emblem(emblemColor), tint.a);
            // The icon inside an emblem is inset a further 18%, so the emblem's rim shows around
            // it.
            if (icon != null) { Ui.Icon(Ui.Inset(r, 0.18f), icon, tint); return; }
            Color was = GUI.color;
            // GUI.color is global state. Its alpha is scaled here so the glyph fades with the
            // tint, and it is restored afterwards so later drawing is not faded too.
            GUI.color = new Color(was.r, was.g, was.b, was.a * tint.a);
            Ui.Centered(r, Kinds.Glyph(e), Ui.PageTitle);
            GUI.color = was;
        }

        /// <summary>
        /// Draws only the rows that are visible in the list rect, at a fixed stride of row height
        /// plus gap, together with a scrollbar. Scroll position is kept per page in PageState.
        /// </summary>
        private static void DrawRows(Rect list, PageState ps, PageDef page)
        {
            float z = Ui.Scale;
            float rowH = 44f * z, gap = 4f * z;
            float strip = 10f * z;
            // The content height counts a gap after every row. Sixty rows at z = 1 make 60 * 48 =
            // 2880 units.
            float content = View.Count * (rowH + gap);
            // maxScroll is 0 when the whole list fits, and the clamp below then pins the scroll to
            // the top.
            float maxScroll = Mathf.Max(0f, content - list.height);

            if (_scrollTo != null)
            {
                // A pending _scrollTo places its row about 30% down the pane. Row 10 at z = 1 in a
                // 300-high pane gives 480 - 90 = 390, clamped into range.
                int at = View.IndexOf(_scrollTo);
                if (at >= 0) ps.Scroll = Mathf.Clamp(at * (rowH + gap) - list.height * 0.3f, 0f, maxScroll);
                // _scrollTo is cleared even when the entry is not in View, so the request is
                // consumed once and is not retried.
                _scrollTo = null;
            }

            // The wheel is read INSIDE the pane and used up there.
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && list.Contains(e.mousePosition))
            {
                ps.Scroll += e.delta.y * 40f * z;
                // Using the event stops any control drawn later in this pass from also scrolling
                // on the same wheel tick.
                e.Use();
            }
            // The clamp runs on every pass, so the scroll stays in range when the list shrinks,
            // for example after a filter change.
            ps.Scroll = Mathf.Clamp(ps.Scroll, 0f, maxScroll);

            // Inside the group, coordinates are relative to the list rect, which is why the rows
            // are placed from x = 0.
            GUI.BeginGroup(list);
            // Only rows that intersect the pane are drawn. With scroll 100, a 300-high pane and a
            // stride of 48, those are rows 2 to 8.
            int first = Mathf.Max(0, Mathf.FloorToInt(ps.Scroll / (rowH + gap)));
            // The upper bound is capped at View.Count - 1. For an empty View it becomes -1, and
            // the loop then draws nothing.
            int last = Mathf.Min(View.Count - 1, Mathf.FloorToInt((ps.Scroll + list.height) / (rowH + gap)));
            // The rows leave a 10-unit strip on the right for the scrollbar.
            float w = list.width - strip;
            for (int i = first; i <= last; i++)
            {
                // Each row's y subtracts the scroll, so partially scrolled rows are clipped by the
                // group.
                DrawRow(new Rect(0f, i * (rowH + gap) - ps.Scroll, w, rowH), View[i]);
            }

            Ui.Scrollbar(new Rect(0f, 0f, list.width, list.height), ps.Scroll, maxScroll, content);
            GUI.EndGroup();
        }

        /// <summary>
        /// A row has the same layout as a card, laid out horizontally: star on the right, icon slot
        /// on the left, name and sub-line in the centre, and a status column with text and bar.
        /// </summary>
        private static void DrawRow(Rect r, Entry e)
        {
            float z = Ui.Scale;
            bool seen = Shown(e);
            EntryState state = e.State;
            bool here = r.Contains(Event.current.mousePosition);
            bool selected = e == _sel;

            if (Event.current.type == EventType.Repaint)
            {
                Ui.FillRect(r, seen ? (here ? Ui.CardHover : Ui.Card) : Ui.CardUnknown);

                var frameColor = state == EntryState.Complete ? Ui.Gold
                           : state == EntryState.Discovered ? Ui.Line : Ui.Dim;
                // Unlike on the card, the selected row frame is a fixed 2 units and does not grow
                // with scale.
                Ui.Frame(r, selected ? 2f : 1f, selected ? Ui.Gold : frameColor);
            }

            // ---- favourite star, right edge. Claim its click before the row button so the
            // detail pane does not steal it.
            Rect favRect = new Rect(r.xMax - 28f * z, r.y + (r.height - 20f * z) * 0.5f, 20f * z, 20f * z);
            // Unlike on the card, the row draws its star glyph whenever the star is shown, and not
            // only while the row is hovered.
            bool fav = Store.Fav.Contains(e.Key);
            if (seen || fav)
            {
                Ui.Centered(favRect, fav ? "*" : "+", fav ? Ui.Badge : Ui.Small);
                if (GUI.Button(favRect, GUIContent.none, Ui.Hit))
                    ToggleFav(e); // row favourite button
            }

            // ---- icon slot
            Rect slot = new Rect(r.x + 6f * z, r.y + 4f * z, r.height - 8f * z, r.height - 8f * z);
            DrawSlot(slot, e, seen);
            var art = Ui.Inset(slot, 0.12f);
            if (seen)
                DrawEntryIcon(art, e,
                              state == EntryState.Unknown
                                  ? new Color(1f, 1f, 1f, 0.45f) : Color.white);
            else Ui.Centered(art, "?", Ui.Row);

            float nameX = slot.xMax + 12f * z;

            // ---- right column: progress
            float statusW = 250f * z;

            // ---- centre column: name, MOD tag beside it, then the sub line
            string name = seen ? Names.Of(e) : "???";
            // The name column takes whatever width is left after the icon, the 250-unit status
            // column and a 40-unit margin.
            float nameW = r.width - nameX - statusW - 40f * z;
            Ui.Label(new Rect(nameX, r.y + 4f * z, nameW, 20f * z),
                name, seen ? Ui.Row : Ui.Meta);
            if (e.Mod && seen)
            {
                // The MOD tag sits 8 units after the measured name. Its offset is capped at nameW
                // - 40 so a long name cannot push it out of the column.
                float w = Mathf.Min(nameW - 40f * z, Ui.Measure(name, Ui.Row).x);
                Ui.Tag(nameX + w + 8f * z, r.y + 6f * z, "MOD", Ui.ModTag);
            }
            // The sub-line follows the same spoiler rule as the card: it shows when the entry is
            // seen or under NameOnly, falling back to the kind label when the sub-label is empty.
            string eyebrow = seen || Cfg.SpoilerOf(e) == Spoiler.NameOnly
                ? Names.Sub(e) : "";
            if (eyebrow.Length == 0 && (seen || Cfg.SpoilerOf(e) == Spoiler.NameOnly))
                eyebrow = Kinds.Label(e.Kind);
            Ui.Label(new Rect(nameX, r.y + 23f * z, r.width - nameX - statusW - 40f * z, 18f * z), eyebrow, Ui.Key);

            // ---- progress: SHORT label + straight bar
            var statusRect = new Rect(r.xMax - statusW - 36f * z, r.y, statusW, r.height);
            // Progress text and bar appear only for a seen, non-Unknown entry. Every other entry
            // gets the translated "not_discovered" label instead.
            if (seen && state != EntryState.Unknown)
            {
                string statusText = state == EntryState.Complete
                    ? Translation.T("complete")
                    : MissingLine(e);
                Ui.Label(new Rect(statusRect.x, statusRect.y + 4f * z, statusRect.width, 20f * z),
                    statusText,
                    state == EntryState.Complete ? Ui.OkText : Ui.Small);

                Ui.Bar(new Rect(statusRect.x, statusRect.y + 28f * z, statusRect.width, 5f * z),
                    e.StepsTotal == 0 ? 0f : (float)e.StepsDone / e.StepsTotal,
                    state == EntryState.Complete ? Ui.Green : Ui.BarFill);
            }
            else
            {
                Ui.Label(new Rect(statusRect.x, statusRect.y + 12f * z, statusRect.width, 20f * z), Translation.T("not_discovered"), Ui.Key);
            }

            // The whole-row button comes after the star button, so the star keeps its own clicks.
            if (GUI.Button(r, GUIContent.none, Ui.Hit))
            {
                _sel = e; _selAch = null; _detailScroll = 0;
                ResetFocus();
            }
        }

        // Shared by the row star and the card star so the two can never disagree
        // about what a click means.
        internal static void ToggleFav(Entry e)
        {
            // Add returns false when the key is already present, so a single call either adds the
            // key or removes it. The change is then flushed through Store.
            if (!Store.Fav.Add(e.Key)) Store.Fav.Remove(e.Key);
            Store.Flush(true);
        }

        /// <summary>
        /// Toggles the entry's key in Store.Goals the same way ToggleFav toggles favourites, and
        /// flushes. The card's "G" tag and the detail pane's goal button read the same set.
        /// </summary>
        internal static void ToggleGoal(Entry e)
        {
            if (!Store.Goals.Add(e.Key)) Store.Goals.Remove(e.Key);
            Store.Flush(true);
        }

        // ------------------------------------------------------------------ navigation

        // Opens the first card page that holds the entry, with its filters
        // cleared, selects the entry and scrolls the list to it.
        internal static void GoTo(Entry e)
        {
            // A null entry does nothing.
            if (e == null) return;
            for (int i = 0; i < Pages.Count; i++)
            {
                PageDef page = Pages[i];
                // Only card pages with a category list are searched; if none holds the entry,
                // nothing changes.
                if (page.Type != TCards || page.CatPages == null
                    || Array.IndexOf(page.CatPages, e.Page) < 0) continue;

                // Filter state is reset in place on the page's PageState, so it stays cleared
                // after the user navigates away and back.
                PageState ps = StateOf(page.Id);
                ps.StateFilter = 0;
                ps.Search = "";
                ps.Sub = "";
                ps.ModFilter = null;
                ps.BiomeFilter = 0;
                ps.KindFilter = 0;
                ps.StageFilter = 0;
                ps.Recent = false;
                ps.OnlyNew = false;
                // Origin is reset to 0 only in these two combinations, value 1 for a mod entry or
                // 2 for a non-mod one. Any other origin setting is left alone.
                if ((ps.Origin == 1 && e.Mod) || (ps.Origin == 2 && !e.Mod))
                    ps.Origin = 0;

                // Switching the page index makes the chosen page the one drawn on the next pass.
                _pageIndex = i;
                // DrawRows or DrawGrid picks up _scrollTo on its next pass and clears it.
                _sel = e; _selAch = null; _scrollTo = e; _detailScroll = 0;
                ResetFocus();
                return;
            }
        }

        // ------------------------------------------------------------------ detail pane

        // Body text is measured, never clipped: the label gets the height it needs.
        private static float DText(Rect pane, ref float y, string text, GUIStyle style, float indent = 0f)
        {
            // The label width shrinks by the indent, so indented text wraps earlier and is
            // measured at that narrower width.
            float w = pane.width - indent;
            float h = Ui.HeightOf(text, style, w);
            Ui.Label(new Rect(pane.x + indent, y, w, h), text, style);
            // y is passed by ref so successive DText calls stack vertically. The height is
            // returned as well for callers that need it.
            y += h;
            return h;
        }

        // Mask -> joined biome names, cached per mask and dropped when the language changes.
        private static string BiomeList(Heightmap.Biome mask)
        {
            // The names are localised, so the whole cache is dropped when Translation.Version
            // changes and is then rebuilt lazily, one mask at a time.
            if (_biomeListsVersion != Translation.Version)
            {
                BiomeLists.Clear();
                _biomeListsVersion = Translation.Version;
            }
            string cached;
            // Lookups are keyed by the mask's integer value. Each distinct combination of biomes
            // is built once per language.
            if (BiomeLists.TryGetValue((int)mask, out cached)) return cached;
            string built = BuildBiomeList(mask);
            BiomeLists[(int)mask] = built;
            return built;
        }

        private static string BuildBiomeList(Heightmap.Biome mask)
        {
            var sb = new StringBuilder();
            // Enum.GetValues yields the values in ascending numeric order, so the list always
            // comes out in that order whatever the mask is.
            foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
            {
                switch (b)
                {
                    case Heightmap.Biome.None:
                    // None and All are skipped: they are not single biomes to list.
                    case Heightmap.Biome.All:
                        continue;
                    default:
                        // The value 639 is skipped as well.
                        if ((int)b == 639) continue;
                        // Only flags present in the mask are appended. A mask of None therefore
                        // produces an empty string.
                        if ((mask & b) == Heightmap.Biome.None) continue;
                        if (sb.Length > 0) sb.Append(", ");
                        // Each biome is named through GameAccess.Name using a "$biome_" key built
                        // from the lower-cased enum name, with a humanised form of that name
                        // passed as the second argument.
                        sb.Append(GameAccess.Name("$biome_" + b.ToString().ToLowerInvariant(),
                            GameAccess.Humanize(b.ToString())));
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Draws the selected entry's detail pane from top to bottom, advancing y. The total height
        /// it reaches is stored in _detailHeight and used to clamp the scroll.
        /// </summary>
        private static void DrawDetail(Rect r)
        {
            float z = Ui.Scale;
            Entry e = _sel;
            // With nothing selected, the pane is not drawn at all.
            if (e == null) return;
            bool seen = Shown(e);
            EntryState state = e.State;

            Ui.FillRect(r, Ui.Box);
            Ui.Frame(r, 1f, Ui.Line);
            // Closing clears the selection and returns at once, so nothing else is drawn for the
            // entry on this pass.
            if (Ui.Button(new Rect(r.xMax - 30f * z, r.y + 6f * z, FlowH * z, FlowH * z), "x", Ui.Action.Normal, true)) { _sel = null; return; }

            // The pane SCROLLS; the wheel over it is used up here so the list does not
            // scroll instead.
            Event wheel = Event.current;
            if (wheel.type == EventType.ScrollWheel && r.Contains(wheel.mousePosition))
            {
                _detailScroll += wheel.delta.y * 35f * z;
                wheel.Use();
            }
            float inner = r.height - 12f * z;
            // max uses _detailHeight from the previous pass, because this pass's height is only
            // known at the end of the method.
            float max = Mathf.Max(0f, _detailHeight - inner);
            _detailScroll = Mathf.Clamp(_detailScroll, 0f, max);
            var pane = new Rect(r.x + 12f * z, r.y + 8f * z, r.width - FlowH * z, inner);
            GUI.BeginGroup(pane);
            var body = new Rect(0f, 0f, pane.width - 6f * z, pane.height);
            // Content starts at minus the scroll, so scrolling moves everything up inside the
            // group, which clips it.
            float y = -_detailScroll;
            float startY = y;

            // Header: icon + name.
            float headSize = 72f * z;
            var icon = new Rect(body.x, y, headSize, headSize);
            DrawSlot(icon, e, seen);
            var art = Ui.Inset(icon, 0.10f);
            if (seen)
                DrawEntryIcon(art, e, Color.white);
            else Ui.Centered(art, "?", Ui.BigDim);
            float headerX = icon.xMax + 12f * z;
            // The header text stops 26 units short of the right edge of the body.
            var headRect = new Rect(headerX, y, body.width - headerX - 26f * z, headSize);
            string title = seen ? Names.Of(e) : "???";
            // The title height is measured, so a long name wraps and the eyebrow moves down
            // beneath it.
            float titleH = Ui.HeightOf(title, Ui.Name, headRect.width);
            Ui.Label(new Rect(headRect.x, headRect.y, headRect.width, titleH), title, Ui.Name);
            string kindLabel = Kinds.Label(e.Kind);
            string sub = seen || Cfg.SpoilerOf(e) == Spoiler.NameOnly ? Names.Sub(e) : "";
            // The eyebrow reads "kind - sub" when a sub-label is allowed and present, and
            // otherwise just the kind label.
            string eyebrow = sub.Length > 0 ? kindLabel + " - " + sub : kindLabel;
            if (seen || Cfg.SpoilerOf(e) == Spoiler.NameOnly)
                Ui.Label(new Rect(headRect.x, headRect.y + titleH + 2f * z, headRect.width, 18f * z),
                    eyebrow, Ui.Key);
            y += headSize + 8f * z;

            if (seen)
            {
                // A mod entry names its mod when ModName is non-empty and falls back to a generic
                // mod line otherwise. A non-mod entry gets the "origin_valheim" text.
                DText(body, ref y, e.Mod
                    ? (e.ModName.Length > 0 ? _mOrigin.T("origin_mod_named",e.ModName)
                              : Translation.T("origin_mod"))
                    : Translation.T("origin_valheim"),
                    e.Mod ? Ui.By : Ui.Meta, 0f);
            }
            if (seen && e.DescFn != null)
            {
                string blurb = Names.Desc(e);
                // An empty description adds nothing, and takes no space.
                if (blurb.Length > 0) DText(body, ref y, blurb, Ui.Desc, 0f);
            }
            y += 4f * z;

            string stateText = state == EntryState.Complete ? Translation.T("state_complete")
                        : state == EntryState.Discovered ? Translation.T("state_discovered")
                        : Translation.T("state_unknown");
            DText(body, ref y, stateText,
                  state == EntryState.Complete ? Ui.OkText
                  : state == EntryState.Discovered ? Ui.GoldText : Ui.Note, 0f);
            y += 6f * z;

            // Favourite / goal. Greyed out on an unseen entry unless already set.
            float bw = (body.width - 8f * z) * 0.5f;
            bool fav = Store.Fav.Contains(e.Key), goal = Store.Goals.Contains(e.Key);
            if (Ui.Button(new Rect(body.x, y, bw, 28f * z),
                    Translation.T(fav ? "btn_unfav" : "btn_fav"),
                          fav ? Ui.Action.Primary : Ui.Action.Normal, seen || fav))
                ToggleFav(e);
            if (Ui.Button(new Rect(body.x + bw + 8f * z, y, bw, 28f * z),
                    Translation.T(goal ? "btn_ungoal" : "btn_goal"),
                          goal ? Ui.Action.Primary : Ui.Action.Normal, seen || goal))
                ToggleGoal(e);
            y += 36f * z;

            // The reveal and hint block appears only for Unknown entries whose spoiler level is
            // below Full, as Spoiler values are compared by order.
            if (state == EntryState.Unknown && Cfg.SpoilerOf(e) < Spoiler.Full)
            {
                bool revealed = Store.Revealed.Contains(e.Key);
                if (Ui.Button(new Rect(body.x, y, body.width, 28f * z),
                        Translation.T(revealed ? "btn_hide" : "btn_reveal"), Ui.Action.Normal, true))
                {
                    // Reveal is a toggle on Store.Revealed, the same way as favourites.
                    if (!Store.Revealed.Add(e.Key)) Store.Revealed.Remove(e.Key);
                    Store.Flush(true);
                }
                y += 36f * z;

                // Up to three hints, one per click, each kept per entry.
                string key = e.HintKey;
                // The hint count is stored per entry under HintKey in Store.Nums. The button is
                // disabled once the count reaches 3.
                int used = (int)Store.Nums.Get(key);
                if (Ui.Button(new Rect(body.x, y, body.width, 28f * z),
                        _mHintBtn.T("btn_hint", used, 3), Ui.Action.Normal,
                              used < 3))
                {
                    // used was read before this click, so the newly unlocked hint first shows on
                    // the next pass.
                    Store.Nums.Set(key, used + 1);                    // consume one
                    Store.Flush(true);
                }
                y += 36f * z;

                if (used >= 1)
                {
                    // Hint 1 names the entry's biome when BiomeEntry finds one, and the entry's
                    // kind otherwise.
                    var biome = e.Biome != 0 ? BiomeEntry(e.Biome) : null;
                    if (biome != null)
                        DText(body, ref y,
                              _mHint1.T("hint_biome",Names.Of(biome)),
                            Ui.Row, 0f);
                    else DText(body, ref y,
                             _mHint1.T("hint_kind",Kinds.Label(e.Kind)),
                             Ui.Row, 0f);
                }
                if (used >= 2)
                {
                    // First letter and length of the entry's own name, when it has one.
                    string name = Names.Of(e);
                    if (!string.IsNullOrEmpty(name))
                    {
                        // The formatted text is rebuilt only when Needs reports it for this name.
                        // Text then supplies the stored string.
                        if (_mHint2.Needs("hint_name",name,0))
                            _mHint2.Remember("hint_name",name,0,
                                             Translation.T("hint_name",name.Substring(0,1),name.Length));
                        DText(body, ref y, _mHint2.Text, Ui.Row, 0f);
                    }
                }
                if (used >= 3)
                    DText(body, ref y,
                          _mHint3.T("hint_steps", e.StepsTotal),
                          Ui.Row, 0f);
                y += 6f * z;
            }

            // A 1-unit line separates the actions from the progress section.
            Ui.FillRect(new Rect(body.x, y, body.width, 1f), Ui.Line);
            y += 8f * z;
            // Progress: step checkmarks.
            if (e.StepsTotal > 0 && (seen || Cfg.SpoilerOf(e) >= Spoiler.NameOnly))
            {
                DText(body, ref y,
                      _mSteps.T("steps", e.StepsDone, e.StepsTotal),
                      Ui.GoldText, 0f);
                y += 2f * z;
                for (int i = 0; i < StepOrder.Length; i++)
                {
                    St s = StepOrder[i];
                    if ((e.Applicable & s) == 0) continue;
                    bool done = (e.Done & s) != 0;
                    Ui.FillRect(new Rect(body.x + 2f * z, y + 3f * z, 12f * z, 12f * z), done ? Ui.Green : Ui.Dim);
                    // An unseen entry names none of its steps.
                    string word = seen ? StepName(e,s) : "???";
                    DText(body, ref y, word, done ? Ui.OkText : Ui.Intro, 22f * z);
                    y += 2f * z;
                }
                y += 6f * z;
            }
            // A hidden entry without a checklist says so, so its detail does not read as a bug.
            else if (! seen)
            {
                DText(body, ref y, Translation.T("hidden_text"), Ui.Note, 0f);
                y += 6f * z;
            }

            if (seen)
                DrawDetailFacts(body, ref y, e);

            // 12 units of bottom padding are added to the measured height.
            _detailHeight = y - startY + 12f * z;
            if (max > 0f)
            {
                float tw = Mathf.Max(3f, 4f * z);
                // The thumb size is proportional to the visible share of the content, with a floor
                // of 30 units. A 400-high pane showing 800 units of content gets a 200-high thumb.
                float th = Mathf.Max(30f * z, pane.height * pane.height / _detailHeight);
                // The thumb position follows the scroll ratio. At scroll 200 of a maximum 400, it
                // sits at (400 - 200) * 0.5 = 100.
                float ty = (pane.height - th) * (_detailScroll / max);
                Ui.FillRect(new Rect(pane.width - tw, ty, tw, th), Ui.Gold);
            }
            GUI.EndGroup();
        }

        // One related-entry link: a seen one is CLICKABLE and opens, an unseen one
        // says so.
        private static void LinkRow(Rect pane, ref float y, Entry target,
                                    string suffix, bool known)
        {
            float z = Ui.Scale;
            float h = 22f * z;
            var row = new Rect(pane.x, y, pane.width, h);
            bool seen = Shown(target);
            var icon = new Rect(row.x + 2f * z, row.y + 1f * z, h - 2f * z, h - 2f * z);
            // An unseen target gets neither an icon nor its name, only "???".
            if (seen) DrawEntryIcon(icon, target, Color.white);
            string label = seen ? Names.Of(target) : "???";
            // known only picks the text style: OK text when set, small text otherwise.
            GUIStyle style = known ? Ui.OkText : Ui.Small;
            float textX = icon.xMax + 8f * z;
            float textW = row.width - icon.width - 12f * z;
            Ui.Label(new Rect(textX, row.y + 2f * z, textW, h), label, style);
            // The suffix draws right after the measured name.
            if (!string.IsNullOrEmpty(suffix))
            {
                // The suffix starts at the measured width of the name, capped at the text width.
                // It keeps at least 10 units of room.
                float w = Mathf.Min(textW, Ui.Measure(label, style).x);
                Ui.Label(new Rect(textX + w, row.y + 2f * z, Mathf.Max(10f, textW - w), h),
                         suffix, style);
            }

            // Only a seen target is clickable. A click hands it to GoTo, which switches page and
            // selects it.
            if (seen && GUI.Button(row, GUIContent.none, Ui.Hit))
                GoTo(target);

            y += h + 2f * z;
        }

        // ------------------------------------------------------------------ detail links

        // Both directions, computed from the catalogue at most once per index change.
        private static void EnsureLinkCaches()
        {
            // The cache key packs the catalogue version and the ShowMods flag into one number.
            // Version 5 with mods shown gives 11, with mods hidden 10, so a change to either one
            // invalidates it.
            int cache = Catalog.Version * 2 + (Cfg.ShowMods.Value ? 1 : 0);
            if (_linkCacheVersion == cache) return;
            _linkCacheVersion = cache;
            // Both caches are cleared together and refill lazily, one key at a time, on the next
            // lookup.
            _usedIn.Clear();
            _droppedBy.Clear();
        }

        // Which creatures drop a trophy, by the creatures' trophy tokens.
        private static List<Entry> DroppedBy(Entry trophy)
        {
            EnsureLinkCaches();
            List<Entry> cached;
            // An empty result is cached too, so a trophy that no creature drops is not rescanned
            // every frame.
            if (_droppedBy.TryGetValue(trophy.Key, out cached)) return cached;
            var list = new List<Entry>();
            for (int i = 0; i < Catalog.All.Count; i++)
            {
                var c = Catalog.All[i];
                // Lists every creature whose TrophyTokens array contains the trophy's Token.
                // Creatures with a null array are skipped.
                if (c.Kind == Kind.Creature && c.TrophyTokens != null
                    && Array.IndexOf(c.TrophyTokens, trophy.Token) >= 0)
                    list.Add(c);
            }
            _droppedBy[trophy.Key] = list;
            return list;
        }


        // Which recipes use an item as a resource. A MOD recipe only while mod entries
        // are shown.
        private static List<Entry> RecipesUsing(Entry item)
        {
            EnsureLinkCaches();
            List<Entry> cached;
            if (_usedIn.TryGetValue(item.Key, out cached)) return cached;
            var list = new List<Entry>();
            // The scan stops once the list holds 12 recipes.
            for (int i = 0; i < Catalog.All.Count && list.Count < 12; i++)
            {
                var r = Catalog.All[i];
                if (r.Kind != Kind.Recipe || r.ResTokens == null) continue;
                // Mod recipes are skipped while mods are hidden. This is why the cache key
                // includes the ShowMods flag.
                if (r.Mod && !Cfg.ShowMods.Value) continue;
                for (int j = 0; j < r.ResTokens.Length; j++)
                    if (r.ResTokens[j] == item.Token) { list.Add(r); break; }
            }
            // Lists are cached under the item's Key and shared with callers until the next
            // invalidation.
            _usedIn[item.Key] = list;
            return list;
        }
    }
}
