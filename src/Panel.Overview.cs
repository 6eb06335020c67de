/*
 * Draws the compendium's overview page and the fact block under a selected entry's detail view.
 * Most text comes from cached data. EnsureOverview recounts totals, per-origin rows and a short
 * "what next" list whenever a combined version signature changes. EnsureDiary turns the journal
 * into dated rows, and DrawOverview lays out both scrollable columns from these caches.
 * ProgressText reuses the same counts to build clipboard text. DrawDetailFacts appends one
 * optional section after another, each advancing the shared y cursor by ref, so the order of
 * sections is the order on screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SteamAD
{
    internal sealed partial class Panel : MonoBehaviour
    {
        // ---- detail facts, diary and overview -------------------------------

        private static void DrawDetailFacts(Rect pane, ref float y, Entry e)
        {
            float s = Ui.Scale;
            // The first-seen line appears only for entries with at least one Done flag. A stored
            // time of zero or less falls back to the before-install note.
            if (e.Done != 0)
            {
                double t = Store.FirstOf(e.Key);
                if (t > 0)
                {
                    // The date line is formatted only when Needs reports new inputs (key, no
                    // token, the truncated time); otherwise the cached _mFirst.Text is reused each
                    // frame.
                    if (_mFirst.Needs("fact_first", null, (int)t))
                    {
                        // The stored value counts minutes from a fixed UTC base date. It is
                        // converted to local time and printed as a short date in the player's
                        // culture.
                        DateTime d = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(t).ToLocalTime();
                        _mFirst.Remember("fact_first", null, (int)t,
                            Translation.T("fact_first", d.ToString("d", CultureInfo.CurrentCulture)));
                    }
                    DText(pane, ref y, _mFirst.Text, Ui.Desc);
                }
                else DText(pane, ref y, Translation.T("fact_before_install"), Ui.Note);
            }
            // Only events with an end token get this line.
            if (e.Kind == Kind.Event && !string.IsNullOrEmpty(e.EndToken))
            {
                // If the token's name resolves to an empty string, the cached text is empty and
                // the check below draws nothing.
                if (_mEnd.Needs("fact_event_end", e.EndToken, 0))
                {
                    string n = GameAccess.Name(e.EndToken, "");
                    _mEnd.Remember("fact_event_end", e.EndToken, 0,
                        n.Length > 0 ? Translation.T("fact_event_end", n) : "");
                }
                if (_mEnd.Text.Length > 0) DText(pane, ref y, _mEnd.Text, Ui.Desc);
            }
            // Highest star level seen on this creature.
            if (e.Kind == Kind.Creature)
            {
                // The stored star value is shown minus one, so a stored 3 prints as 2 and a stored
                // 1 or less prints nothing.
                double stars = Store.Nums.Get(e.StarKey);
                if (stars > 1)
                    DText(pane, ref y, _mStars.T("fact_stars", (int)stars - 1, 0, 0), Ui.Desc);
            }
            // Which recipes call it an ingredient — answers “what is this for?” from the item page.
            if (e.Kind == Kind.Item)
            {
                // Each recipe that uses this item becomes a link row, marked when its Crafted flag
                // is set.
                List<Entry> uses = RecipesUsing(e);
                if (uses.Count > 0)
                {
                    y += 6 * s;
                    DText(pane, ref y, Translation.T("fact_used_in"), Ui.GoldText);
                    for (int k = 0; k < uses.Count; k++)
                        LinkRow(pane, ref y, uses[k], "", (uses[k].Done & St.Crafted) != 0);
                }
            }

            // Biome entries get no biome line, even when a biome is set.
            if (e.Biome != Heightmap.Biome.None && e.Kind != Kind.Biome)
            {
                // BiomeList can return an empty string; then no line is drawn.
                string b = BiomeList(e.Biome);
                if (b.Length > 0)
                    DText(pane, ref y, _mBiomes.T("fact_biomes", b, null), Ui.Desc);
            }

            if (e.Count > 0)
            {
                // The wording follows the kind: creatures and traits count defeats, pieces count
                // builds, nature counts picks, and every other kind counts crafts.
                string key = e.Kind == Kind.Creature || e.Kind == Kind.Trait ? "fact_defeated" :
                    e.Kind == Kind.Piece ? "fact_built" :
                    e.Kind == Kind.Nature ? "fact_picked" : "fact_crafted";
                // Count is truncated to int here and again serves as the cache key, so the text is
                // rebuilt only when the whole number changes.
                int count = (int)e.Count;
                if (_mCount.Needs(key, null, count))
                    _mCount.Remember(key, null, count, Translation.T(key, count.ToString(CultureInfo.InvariantCulture)));
                DText(pane, ref y, _mCount.Text, Ui.Desc);
            }

            // Recipes list what they cost.
            if (e.Kind == Kind.Recipe && e.ResTokens != null && e.ResTokens.Length != 0)
            {
                y += 6 * s;
                DText(pane, ref y, Translation.T("fact_ingredients"), Ui.GoldText);
                // With a player in the world, Stock is refreshed for this recipe and amounts are
                // shown against what the player holds; otherwise only the required amounts are
                // printed.
                bool here = Player.m_localPlayer != null;
                if (here) Stock.Refresh(e);
                for (int k = 0; k < e.ResTokens.Length; k++)
                {
                    // Ingredients the player view already lists as materials are highlighted.
                    bool mat = PlayerView.Materials.Contains(e.ResTokens[k]);
                    string need = here ? Stock.HaveText(e, k) : AmountText(e, k);
                    // A token with a catalog item becomes a link row. Any other token becomes
                    // plain indented text, using the token itself when no name resolves.
                    if (Catalog.ItemByToken.TryGetValue(e.ResTokens[k], out Entry it))
                        LinkRow(pane, ref y, it, need, mat);
                    else
                        DText(pane, ref y, GameAccess.Name(e.ResTokens[k], e.ResTokens[k]) + need, mat ? Ui.OkText : Ui.Small, 8 * s);
                }
                // The station line is drawn only in the world and only when the recipe's Sub text
                // contains '$'.
                if (here && e.Sub.IndexOf('$') >= 0)
                {
                    string key = Stock.StationNear ? "fact_station_ok" : "fact_station_no";
                    string sname = Names.Sub(e);
                    // The level is at least 1, so a StationMin of 0 prints as level 1.
                    int level = Math.Max(1, e.StationMin);
                    if (_mStation.Needs(key, sname, level))
                        _mStation.Remember(key, sname, level,
                                           Translation.T(key, sname, level.ToString(CultureInfo.InvariantCulture)));
                    DText(pane, ref y, _mStation.Text, Stock.StationNear ? Ui.OkText : Ui.Small);
                }
                // The can/cannot verdict is shown only for learned recipes. It needs enough
                // materials and a station nearby.
                if (here && (e.Done & St.Learned) != 0)
                {
                    bool can = Stock.Enough(e) && Stock.StationNear;
                    DText(pane, ref y, Translation.T(can ? "fact_can" : "fact_cannot"), can ? Ui.OkText : Ui.Small);
                }
            }

            // What a monster gives, most of all a boss.
            if (e.Kind == Kind.Creature && e.TrophyTokens != null && e.TrophyTokens.Length != 0)
            {
                y += 6 * s;
                DText(pane, ref y, Translation.T("fact_drops"), Ui.GoldText);
                // TrophyTokens and TrophyPrefabs are read at the same index. Tokens without a
                // catalog item are skipped, and the owned mark checks the prefab against the
                // player's trophies.
                for (int k = 0; k < e.TrophyTokens.Length; k++)
                    if (Catalog.ItemByToken.TryGetValue(e.TrophyTokens[k], out Entry t))
                        LinkRow(pane, ref y, t, "", PlayerView.Trophies.Contains(e.TrophyPrefabs[k]));
            }

            // What a creature does to you.
            if (e.Kind == Kind.Creature)
            {
                // Spoiler level Full or higher passes true.
                string[] rx = Reactions.Lines(e, Cfg.SpoilerOf(e) >= Spoiler.Full);
                // A null result means no reaction lines, so the heading is skipped too.
                if (rx != null)
                {
                    y += 6 * s;
                    DText(pane, ref y, Translation.T("fact_react"), Ui.GoldText);
                    for (int k = 0; k < rx.Length; k++) DText(pane, ref y, rx[k], Ui.Desc, 8 * s);
                }
            }

            // Which creatures drop this trophy.
            if (e.Kind == Kind.Item && e.Page == "trophies")
            {
                // Reverse lookup for trophy items only: the creatures whose drops include this
                // item, as plain link rows.
                List<Entry> src = DroppedBy(e);
                if (src.Count > 0)
                {
                    y += 6 * s;
                    DText(pane, ref y, Translation.T("fact_dropped_by"), Ui.GoldText);
                    for (int k = 0; k < src.Count; k++)
                        LinkRow(pane, ref y, src[k], "", false);
                }
            }

            // Steam achievements tied to this page.
            List<AchInfo> ach = AchData.For(e);
            // AchData.For may return null as well as an empty list; both skip the section.
            if (ach != null && ach.Count > 0)
            {
                y += 6 * s;
                DText(pane, ref y, Translation.T("fact_achievements"), Ui.GoldText);
                for (int k = 0; k < ach.Count; k++)
                {
                    AchInfo a = ach[k];
                    // Each achievement row is 22 units tall (scaled) with a 2-unit gap.
                    float h = 22 * s;
                    Rect r = new Rect(pane.x, y, pane.width, h);
                    Ui.Label(new Rect(r.x + 6 * s, r.y + 2 * s, r.width - 8 * s, h),
                        AchData.ShortText(a), a.Unlocked ? Ui.OkText : Ui.Small);
                    // An invisible button over the whole row, drawn after the label, makes the
                    // full row clickable.
                    if (GUI.Button(r, GUIContent.none, Ui.Hit))
                    {
                        // This jumps to the first achievements page. If none exists, the page stays
                        // the same but the selection below still changes.
                        for (int p = 0; p < Pages.Count; p++)
                            if (Pages[p].Type == TAch) { _pageIndex = p; break; }
                        // Clearing the entry selection lets the achievement selection take over
                        // the detail view.
                        _selAch = a; _sel = null;
                        ResetFocus();
                    }
                    y += h + 2 * s;
                }
            }
        }

        // Rebuild only when any of its inputs changed.
        private static void EnsureDiary()
        {
            // Four version counters are folded into one number, so a change in the journal,
            // language, catalog or discovery state normally changes sig.
            int sig = ((Store.JournalVersion * 31 + Translation.Version) * 31 + Catalog.Version) * 31
                      + Discovery.StateVersion;
            // The row count is checked as well, so a journal that grew without a version bump
            // still triggers a rebuild.
            if (sig == _diarySig && DiaryRows.Count == Store.Journal.Count) return;
            _diarySig = sig;
            DiaryRows.Clear();
            for (int k = 0; k < Store.Journal.Count; k++)
            {
                JournalItem j = Store.Journal[k];
                DiaryRow d = default;
                // An unknown key leaves d.E null; the row then shows the raw key as its text, and
                // the overview skips it.
                Catalog.ByKey.TryGetValue(j.Key, out d.E);
                // Only the Complete stage counts as done; every other stage reads as discovered.
                d.Done = j.Stage == St.Complete;
                try
                {
                    // Out-of-range ticks make the DateTime constructor throw; the catch leaves an
                    // empty date instead of failing the whole rebuild.
                    DateTime dt = new DateTime(j.Ticks, DateTimeKind.Utc).ToLocalTime();
                    d.Date = dt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                }
                catch { d.Date = ""; }
                d.Text = d.E == null ? j.Key
                    : Translation.T(d.Done ? "diary_completed" : "diary_discovered", Names.Of(d.E));
                DiaryRows.Add(d);
            }
        }

        /// <summary>
        /// Builds the filter and spoiler choice labels. They are rebuilt only on the first call or
        /// after the language version changes.
        /// </summary>
        private static void EnsurePageLabels()
        {
            if (_pageLabelsVersion == Translation.Version && _achLabels != null) return;
            _pageLabelsVersion = Translation.Version;
            _achLabels = new[] { Translation.T("f_all"), Translation.T("f_unlocked"), Translation.T("f_locked"), Translation.T("f_in_progress") };
            _achSecretLabels = new[] { Translation.T("f_all"), Translation.T("f_secret"), Translation.T("f_common") };
            _spoilerLabels = new[] { Translation.T("spoil_0"), Translation.T("spoil_1"), Translation.T("spoil_2") };
            // This list has an extra "follow" choice in front, so its indices are one higher than
            // in _spoilerLabels.
            _kindSpoilerLabels = new[] { Translation.T("spoil_follow"), Translation.T("spoil_0"), Translation.T("spoil_1"), Translation.T("spoil_2") };
        }

        /// <summary>
        /// Recounts overview totals, per-origin rows and the next-step list, but only when the
        /// discovery, catalog or language version or the mod-visibility setting has changed.
        /// </summary>
        private static void EnsureOverview()
        {
            // The ShowMods flag adds 0 or 1, so toggling it changes the signature even when no
            // version moved.
            int sig = ((Discovery.StateVersion * 31 + Catalog.Version) * 31 + Translation.Version) * 7
                      + (Cfg.ShowMods.Value ? 1 : 0);
            if (sig == _ovVersion) return;
            _ovVersion = sig;

            // All counters and lists restart from zero, because the loop below fills them from
            // scratch.
            _ovTotal = _ovDisc = _ovComp = 0;
            Next.Clear(); OriginRows.Clear();
            // The base-game row is always first. Mod rows follow in the order their first entry
            // appears in the catalog.
            OriginRow vanilla = new OriginRow();
            vanilla.Label = Translation.T("o_valheim");
            OriginRows.Add(vanilla);
            Dictionary<string, OriginRow> byOrigin = new Dictionary<string, OriginRow>(StringComparer.Ordinal);
            for (int k = 0; k < Catalog.All.Count; k++)
            {
                Entry e = Catalog.All[k];
                // Hidden mod entries are left out of every count, not just the mod rows.
                if (e.Mod && !Cfg.ShowMods.Value) continue;
                _ovTotal++;
                EntryState st = e.State;
                if (st != EntryState.Unknown) _ovDisc++;
                if (st == EntryState.Complete) _ovComp++;
                OriginRow origin = vanilla;
                // Non-mod entries keep the vanilla row. A mod name seen for the first time gets
                // its own row, reused for every later entry from that mod.
                if (e.Mod && !byOrigin.TryGetValue(e.ModName, out origin))
                {
                    origin = new OriginRow();
                    origin.ModKey = e.ModName;
                    // A mod entry with an empty mod name is still grouped, under the translated
                    // unknown-mod label.
                    origin.Label = e.ModName.Length == 0 ? Translation.T("mod_unknown") : e.ModName;
                    byOrigin[e.ModName] = origin;
                    OriginRows.Add(origin);
                }
                origin.Total++;
                if (st != EntryState.Unknown) origin.Disc++;
                if (st == EntryState.Complete) origin.Comp++;
                // "What next" holds discovered-but-unfinished entries; finished ones are not next.
                if (st == EntryState.Discovered && e.StepsTotal > 1)
                {
                    NextUp n = new NextUp();
                    n.E = e;
                    // Progress share used for sorting, e.g. 3 of 4 steps gives 0.75.
                    n.Fraction = (float)e.StepsDone / e.StepsTotal;
                    Next.Add(n);
                }
            }
            // Most advanced first; equal fractions keep catalog order by Index so the list does
            // not shuffle between rebuilds.
            Next.Sort((a, b) =>
            {
                int c = b.Fraction.CompareTo(a.Fraction);
                return c != 0 ? c : a.E.Index.CompareTo(b.E.Index);
            });
            // Only the top 8 are kept.
            if (Next.Count > 8) Next.RemoveRange(8, Next.Count - 8);
            // The step text is built once here so drawing does no string work; e.g. "3/4".
            for (int i = 0; i < Next.Count; i++) Next[i].Steps = Next[i].E.StepsDone + "/" + Next[i].E.StepsTotal;
            // Origin rows show discovered over total, e.g. "12/40".
            for (int o = 0; o < OriginRows.Count; o++)
                OriginRows[o].Text = OriginRows[o].Disc + "/" + OriginRows[o].Total;
        }

        /// <summary>
        /// Draws the whole overview page. This covers the title and export button, the two total
        /// counters, and a scrollable body: categories and origins on the left, next steps and
        /// recent diary rows on the right.
        /// </summary>
        private static void DrawOverview(Rect view, PageDef page)
        {
            float s = Ui.Scale;
            EnsureOverview();

            DrawPageTitle(new Rect(view.x, view.y, view.width, 30 * s), page, Translation.T("pg_overview"));
            // The button's width follows its (translated) label, so a long label does not spill past it.
            if (Catalog.Ready)
            {
                string exLabel = Translation.T("ov_export");
                // The button is at least 170 units wide and grows with its translated label plus
                // 30 units of padding.
                float exW = Mathf.Max(170 * s, Ui.Measure(exLabel, Ui.BtnText).x + 30 * s);
                if (Ui.Button(new Rect(view.xMax - exW - 4 * s, view.y, exW, 30 * s), exLabel, Ui.Action.Normal, true))
                {
                    try
                    {
                        // Copying can throw on some platforms; failure is only logged and no toast
                        // is shown.
                        GUIUtility.systemCopyBuffer = ProgressText();
                        Toast(Translation.T("ov_export_done"), 1);
                    }
                    catch (Exception ex) { Plugin.Warn("Copy progress: " + ex.Message); }
                }
            }
            float y = view.y + 32 * s;
            Ui.Label(new Rect(view.x, y, view.width, 20 * s), Translation.T("ov_intro"), Ui.Sub);
            y += 28 * s;

            // Until the catalog is ready, only the building notice is drawn and the method returns
            // before the totals and columns.
            if (!Catalog.Ready)
            {
                Ui.Label(new Rect(view.x, y, view.width, 30 * s), Translation.T("building"), Ui.Intro);
                return;
            }

            // Totals.
            Rect box = new Rect(view.x, y, view.width, 96 * s);
            Ui.FillRect(box, Ui.Box);
            Ui.Frame(box, 1, Ui.Line);
            // The box holds two halves with 14-unit margins: half = (width - 42) / 2 in scaled
            // units, each starting with a 64-unit icon.
            float x = box.x + 14 * s, half = (box.width - 42 * s) * 0.5f, iconS = 64 * s;
            for (int k = 0; k < 2; k++)
            {
                Rect icon = new Rect(x + k * (half + 14 * s), box.y + 16 * s, iconS, iconS);
                // The slot texture is drawn only on repaint events; the sprite may be missing, in
                // which case the empty slot remains.
                if (Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(icon, Art.Slot);
                Sprite sprite = Art.Spec(k == 0 ? "Wishbone" : "TrophyDragonQueen");
                if (sprite != null)
                    Ui.Icon(Ui.Inset(icon, 0.12f), sprite);
            }
            // The counter text sits right of the icon, using what remains of the half.
            float ax = x + iconS + 12 * s, aw = half - iconS - 12 * s;
            // A zero total gives zero fractions instead of dividing by zero.
            DrawTotal(new Rect(ax, box.y + 10 * s, aw, 76 * s), Translation.T("ov_compendium"),
                           _mOvComp.T("ov_compendium_counts", _ovDisc, _ovTotal, _ovComp),
                           _ovTotal == 0 ? 0 : (float)_ovDisc / _ovTotal, _ovTotal == 0 ? 0 : (float)_ovComp / _ovTotal);
            // The Steam counter has no completed share, so it passes 0. Before achievement data is
            // ready it shows a placeholder and an empty bar.
            DrawTotal(new Rect(ax + half + 14 * s, box.y + 10 * s, aw, 76 * s), Translation.T("ov_steam"),
                           AchData.Ready ? _mOvSteam.T("ov_steam_counts", AchData.UnlockedCount,
                                                         AchData.All.Count, 0)
                                         : Translation.T("ov_steam_none"),
                           AchData.Ready && AchData.All.Count > 0 ? (float)AchData.UnlockedCount / AchData.All.Count : 0, 0);

            // Left column for categories and origin, right column for next steps and the diary.
            y = box.yMax + 14 * s;
            Rect body = new Rect(view.x, y, view.width, view.yMax - y);
            // Two equal columns, with an 18-unit gap between them and 10 units left on the right
            // for the scrollbar.
            float colW = (body.width - 18 * s - 10 * s) * 0.5f;
            Event ev = Event.current;
            // Wheel movement over the body scrolls 35 scaled units per delta step. Use() consumes
            // the event so nothing else reacts to it.
            if (ev.type == EventType.ScrollWheel && body.Contains(ev.mousePosition)) { _ovScroll += ev.delta.y * 35 * s; ev.Use(); }
            // The limit uses _ovHeight from the previous frame, because this frame's content
            // height is known only after drawing.
            float max = Mathf.Max(0, _ovHeight - body.height);
            _ovScroll = Mathf.Clamp(_ovScroll, 0, max);

            // Inside the group, coordinates are relative to the body and drawing is clipped to it.
            // Both columns start at -_ovScroll to apply the scroll.
            GUI.BeginGroup(body);
            float ly = -_ovScroll, ry = -_ovScroll;
            float rowH = 30 * s;
            Ui.Label(new Rect(0, ly, colW, 22 * s), Translation.T("ov_by_category"), Ui.GoldText); ly += 26 * s;
            for (int k = 0; k < Pages.Count; k++)
            {
                PageDef pg = Pages[k];
                // Only card pages are listed; Count runs before this row reads the page's Total,
                // Discovered and Complete.
                if (pg.Type != TCards) continue;
                Count(pg);
                Rect row = new Rect(0, ly, colW, rowH - 4 * s);
                bool hover = row.Contains(Event.current.mousePosition);
                Ui.FillRect(row, hover ? Ui.CardHover : Ui.Card);
                Ui.Frame(row, 1, Ui.Dim);
                Sprite icon = PageSprite(pg);
                float nameX = row.x + 10 * s;
                if (icon != null)
                {
                    Ui.Icon(new Rect(row.x + 5 * s, row.y + 2 * s, row.height - 4 * s, row.height - 4 * s), icon);
                    nameX = row.x + row.height + 8 * s;
                }
                Ui.Label(new Rect(nameX, row.y + 3 * s,
                    colW * 0.42f - (nameX - row.x), 20 * s), Translation.T(pg.TitleKey), Ui.Row);
                string counts = CountText(pg);
                // Size the counts to their text and end them at the row's right edge.
                float cw = Ui.Measure(counts, Ui.Small).x;
                // The counts label is sized to its measured text plus 4 units and ends 10 units
                // before the row's right edge.
                Ui.Label(new Rect(row.xMax - cw - 10 * s, row.y + 3 * s, cw + 4, 20 * s), counts, Ui.Small);
                // The bar runs from 42% of the column up to the counts text, minus FlowH scaled
                // units.
                Rect bar = new Rect(row.x + colW * 0.42f, row.y + 9 * s,
                    row.width - colW * 0.42f - cw - FlowH * s, 6 * s);
                // Example: total 20, discovered 10, complete 5 gives a half-full bar with a green
                // strip a quarter wide beneath it.
                Ui.Bar(bar, pg.Total == 0 ? 0 : (float)pg.Discovered / pg.Total, Ui.BarFill);
                // The completed share, drawn under what is merely discovered.
                if (pg.Total > 0 && pg.Complete > 0)
                    Ui.FillRect(new Rect(bar.x, bar.y + 4 * s, bar.width * pg.Complete / pg.Total, 2 * s), Ui.Green);
                // Clicking a category row switches to that page by its index in Pages.
                if (GUI.Button(row, GUIContent.none, Ui.Hit)) SelectPage(k);
                ly += rowH;
            }

            ly += 10 * s;
            Ui.Label(new Rect(0, ly, colW, 22 * s), Translation.T("ov_by_origin"), Ui.GoldText); ly += 26 * s;
            // Origin rows use the same layout but are not clickable; base-game and mod rows differ
            // only in label style.
            for (int k = 0; k < OriginRows.Count; k++)
            {
                OriginRow origin = OriginRows[k];
                Rect row = new Rect(0, ly, colW, rowH - 4 * s);
                Ui.FillRect(row, Ui.Card);
                Ui.Frame(row, 1, Ui.Dim);
                Ui.Label(new Rect(row.x + 10 * s, row.y + 3 * s, colW * 0.4f, 20 * s), origin.Label,
                         origin.ModKey == null ? Ui.Row : Ui.By);
                string counts = origin.Text ?? "";
                float cw = Ui.Measure(counts, Ui.Small).x;
                Ui.Label(new Rect(row.xMax - cw - 10 * s, row.y + 3 * s, cw + 4, 20 * s), counts, Ui.Small);
                Rect bar = new Rect(row.x + colW * 0.42f, row.y + 9 * s,
                    row.width - colW * 0.42f - cw - FlowH * s, 6 * s);
                Ui.Bar(bar, origin.Total == 0 ? 0 : (float)origin.Disc / origin.Total, Ui.BarFill);
                if (origin.Total > 0 && origin.Comp > 0)
                    Ui.FillRect(new Rect(bar.x, bar.y + 4 * s, bar.width * origin.Comp / origin.Total, 2 * s), Ui.Green);
                ly += rowH;
            }

            if (Store.NewSinceLast > 0)
            {
                ly += 6 * s;
                string text = _mOvNew.T("ov_new_cards", Store.NewSinceLast, 0, 0);
                // The note is measured at the column width, so wrapped text pushes later rows down
                // correctly.
                float used = Ui.HeightOf(text, Ui.Note, colW);
                Ui.Label(new Rect(0, ly, colW, used), text, Ui.Note);
                ly += used + 6 * s;
            }

            // The right column starts after the left column and the 18-unit gap.
            float rx = colW + 18 * s;
            Ui.Label(new Rect(rx, ry, colW, 22 * s), Translation.T("ov_next"), Ui.GoldText); ry += 26 * s;
            if (Next.Count == 0) { Ui.Label(new Rect(rx, ry, colW, 20 * s), Translation.T("ov_next_none"), Ui.Note); ry += 26 * s; }
            for (int k = 0; k < Next.Count; k++)
            {
                Entry e = Next[k].E;
                Rect row = new Rect(rx, ry, colW, rowH - 4 * s);
                bool hover = row.Contains(Event.current.mousePosition);
                Ui.FillRect(row, hover ? Ui.CardHover : Ui.Card);
                Ui.Frame(row, 1, Ui.Dim);
                Rect iconr = new Rect(row.x + 3 * s, row.y + 1 * s, row.height - 2 * s, row.height - 2 * s);
                // Slot background first, then the entry icon inset by 10% on top.
                DrawSlot(iconr, e, true);
                DrawEntryIcon(Ui.Inset(iconr, 0.1f), e, Color.white);
                Ui.Label(new Rect(iconr.xMax + 8 * s, row.y + 3 * s, row.width * 0.5f, 20 * s), Names.Of(e), Ui.Row);
                string steps = Next[k].Steps ?? "";
                // The step count sits in a fixed 54-unit box at the right end of the row.
                Ui.Label(new Rect(row.xMax - 60 * s, row.y + 3 * s, 54 * s, 20 * s), steps, Ui.Small);
                Ui.Label(new Rect(iconr.xMax + row.width * 0.5f + 4 * s, row.y + 3 * s,
                    row.width * 0.5f - iconr.width - 70 * s, 20 * s), MissingText(e), Ui.Key);
                if (GUI.Button(row, GUIContent.none, Ui.Hit)) GoTo(e);
                ry += rowH;
            }

            ry += 10 * s;
            Ui.Label(new Rect(rx, ry, colW, 22 * s), Translation.T("ov_recent"), Ui.GoldText); ry += 26 * s;
            int shown = 0;
            EnsureDiary();
            // Walks the diary from newest to oldest and shows at most 8 rows. Rows without a
            // catalog entry, and hidden mod entries, are skipped and do not count toward the 8.
            for (int k = DiaryRows.Count - 1; k >= 0 && shown < 8; k--)
            {
                Entry e = DiaryRows[k].E;
                if (e == null) continue;
                if (e.Mod && !Cfg.ShowMods.Value) continue;
                Rect row = new Rect(rx, ry, colW, rowH - 4 * s);
                bool hover = row.Contains(Event.current.mousePosition);
                Ui.FillRect(row, hover ? Ui.CardHover : Ui.Card);
                Ui.Frame(row, 1, Ui.Dim);
                bool done = DiaryRows[k].Done;
                Rect iconr = new Rect(row.x + 3 * s, row.y + 1 * s, row.height - 2 * s, row.height - 2 * s);
                DrawSlot(iconr, e, true);
                DrawEntryIcon(Ui.Inset(iconr, 0.1f), e, Color.white);
                Ui.Label(new Rect(iconr.xMax + 8 * s, row.y + 3 * s, row.xMax - iconr.xMax - 16 * s, 20 * s),
                         DiaryRows[k].Text, done ? Ui.OkText : Ui.Row);
                if (GUI.Button(row, GUIContent.none, Ui.Hit)) GoTo(e);
                ry += rowH;
                shown++;
            }
            // The empty notice also covers a diary whose rows were all skipped.
            if (shown == 0) { Ui.Label(new Rect(rx, ry, colW, 20 * s), Translation.T("diary_empty"), Ui.Note); ry += 26 * s; }

            // ly and ry already include the -_ovScroll offset, so adding _ovScroll back gives the
            // content height. Next frame this is used to limit scrolling.
            _ovHeight = Mathf.Max(ly, ry) + _ovScroll + 10 * s;
            Ui.Scrollbar(new Rect(0, 0, body.width, body.height), _ovScroll, max, _ovHeight);
            GUI.EndGroup();
        }

        /// <summary>
        /// Whole-number percent, rounded down; a zero total gives 0.
        /// </summary>
        private static int Pct100(int part, int total)
        {
            // Example: part 2, total 3 gives floor(66.67) = 66.
            return total > 0 ? Mathf.FloorToInt(part * 100f / total) : 0;
        }

        private static string ProgressText()
        {
            // Recount first so the export is current even if the overview page has not been drawn
            // since the last change.
            EnsureOverview();
            StringBuilder sb = new StringBuilder();
            Player lp = Player.m_localPlayer;
            string who = lp != null ? lp.GetPlayerName() : "";
            // Header in bold markers, followed by the player's name when one is in the world.
            sb.Append("**").Append(Translation.T("panel_title")).Append("**");
            if (who.Length > 0) sb.Append(" - ").Append(who);
            sb.Append('\n');
            sb.Append(Translation.T("ex_compendium", _ovDisc, _ovTotal, Pct100(_ovDisc, _ovTotal), _ovComp)).Append('\n');
            if (AchData.Ready)
                sb.Append(Translation.T("ex_steam", AchData.UnlockedCount, AchData.All.Count)).Append('\n');
            // A boss line is written only when a "bosses" page with entries exists. Each boss
            // shows a check mark when its Defeated flag is set.
            if (Catalog.ByPage.TryGetValue("bosses", out List<Entry> bosses) && bosses.Count > 0)
            {
                sb.Append(Translation.T("ex_bosses")).Append(": ");
                bool first = true;
                for (int k = 0; k < bosses.Count; k++)
                {
                    Entry b = bosses[k];
                    if (b.Mod && !Cfg.ShowMods.Value) continue;
                    if (!first) sb.Append("  ");
                    first = false;
                    bool ok = (b.Done & St.Defeated) != 0;
                    // Bosses the player may not see yet are written as "???" instead of their
                    // name.
                    sb.Append(ok ? "✅ " : "⬜ ").Append(Shown(b) ? Names.Of(b) : "???");
                }
                sb.Append('\n');
            }
            for (int k = 0; k < Pages.Count; k++)
            {
                PageDef page = Pages[k];
                if (page.Type != TCards) continue;
                Count(page);
                // Card pages with no entries are left out of the export; the rest are listed as
                // discovered/total with Pct100's rounded-down percent.
                if (page.Total == 0) continue;
                sb.Append("- ").Append(Translation.T(page.TitleKey)).Append(": ").Append(page.Discovered).Append('/')
                    .Append(page.Total).Append(" (").Append(Pct100(page.Discovered, page.Total)).Append("%)\n");
            }
            // A fixed closing line, with no newline after it.
            sb.Append("https://mods.example/valheim/ModAuthor/Steam_Achievements_And_Discoveries/");
            return sb.ToString();
        }

        // One big counter: a percentage beside the bar and how much of it is fully complete.
        private static void DrawTotal(Rect r, string title, string counts, float fraction, float complete)
        {
            // Title on top, counts and percent on one line below, then the bar 52 units down.
            float s = Ui.Scale;
            Ui.Label(new Rect(r.x, r.y, r.width, 22 * s), title, Ui.GoldText);
            Ui.Label(new Rect(r.x, r.y + FlowH * s, r.width, 20 * s), counts, Ui.Small);
            Rect bar = new Rect(r.x, r.y + 52 * s, r.width, 10 * s);
            Ui.Bar(bar, fraction, Ui.BarFill);
            // The green completed strip covers the bar's lower part and is skipped when the share
            // is zero.
            if (complete > 0) Ui.FillRect(new Rect(bar.x, bar.y + 6 * s, bar.width * complete, 4 * s), Ui.Green);
            // This percent is rounded to nearest, so 2 of 3 shows 67 here while the export's
            // Pct100 shows 66.
            string p = Ui.Percent(Mathf.RoundToInt(fraction * 100));
            Vector2 w = Ui.Measure(p, Ui.Small);
            // The percent is right-aligned by its measured width, on the same line as the counts.
            Ui.Label(new Rect(r.xMax - w.x, r.y + FlowH * s, w.x + 4, w.y), p, Ui.Small);
        }
    }
}
