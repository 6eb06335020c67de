/*
 * Draws the panel's home page, its footer and the catalogue pages that list entries as cards or
 * rows. DrawContent picks a drawer by the current page's type, and DrawCardPage handles every type
 * the switch does not list. A card page refreshes its cached labels, subgroups and entry list
 * first, then draws the title, search box, progress bar, the wrapping row of filters, and finally
 * the list or grid with an optional detail pane. EnsureList fills the shared View and RecentKeys
 * collections that Consider and the drawers read later. Most texts and lists are cached behind
 * integer signatures built from version counters, so they are rebuilt only when something they
 * depend on changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace SteamAD
{
    // Panel: the home page, the footer, and the lists and filters of the catalogue pages.
    internal sealed partial class Panel : MonoBehaviour
    {
        /// <summary>
        /// Shows the logo centred in the view, or the translated panel title when no logo texture
        /// is available.
        /// </summary>
        private static void DrawHome(Rect view)
        {
            float s = Ui.Scale;
            // the logo fits the panel, never larger than its own size
            Texture2D logo = Logo;
            if (logo != null)
            {
                // The scale is the smaller of the width and height ratios, capped at 1, so the
                // logo can only shrink: an 800x400 logo in a 600x600 view gets ratios 0.75 and
                // 1.5, so f is 0.75 and it is drawn at 600x300.
                float f = Mathf.Min(1f, Mathf.Min(view.width / logo.width, view.height / logo.height));
                float w = Mathf.Floor(logo.width * f), h = Mathf.Floor(logo.height * f);
                Rect r = new Rect(Mathf.Round(view.x + (view.width - w) * 0.5f),
                                  Mathf.Round(view.y + (view.height - h) * 0.5f), w, h);
                // The texture is drawn only during the Repaint event, because drawing in layout or
                // input passes produces nothing.
                if (Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(r, logo, ScaleMode.StretchToFill, true);
                // The frame sits one pixel outside the logo on every side.
                Ui.Frame(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), 1f, Ui.Line);
            }
            else
            {
                // The title band starts at 40% of the view height and is 40 scaled units tall.
                Ui.Centered(new Rect(view.x, view.y + view.height * 0.4f, view.width, 40f * s),
                            Translation.T("panel_title"), Ui.Title);
            }
        }

        private static void DrawContent(Rect view)
        {
            // Any index outside the page list, including a negative one, falls back to the home
            // page.
            if (_pageIndex < 0 || _pageIndex >= Pages.Count) { DrawHome(view); return; }
            PageDef page = Pages[_pageIndex];
            switch (page.Type)
            {
                case TOverview: DrawOverview(view, page); break;
                case TAch: DrawAchievements(view, page); break;
                case TDiary: DrawDiary(view, page); break;
                case TSettings: DrawSettings(view, page); break;
                case TStats: DrawStats(view, page); break;
                case TIntegration: DrawIntegration(view, page); break;
                case TWorld: DrawWorld(view, page); break;
                case TSkills: DrawSkills(view, page); break;
                case TLibrary: DrawLibrary(view, page); break;
                case TNotify: DrawNotifications(view, page); break;
                default: DrawCardPage(view, page); break;
            }
        }

        // ---- footer: the hint and the community link ----
        private static void DrawFooter(Rect footer)
        {
            // The footer is laid out from right to left: the button at the right margin, then the
            // hint, and the space that remains on the left holds the tip or toast.
            float s = Ui.Scale;
            // A separator line at least one pixel thick, inset two pixels from each side.
            Ui.FillRect(new Rect(footer.x + 2, footer.y, footer.width - 4, Mathf.Max(1f, s)), Ui.Line);
            float m = 20f * s, bh = 34f * s;
            float by = footer.y + (footer.height - bh) * 0.5f;
            float right = footer.xMax - m;
            string discordLabel = Translation.T("discord_button");
            // The button is its label's width plus 30 scaled units of padding, but never narrower
            // than 150 scaled units.
            float bw = Mathf.Max(150f * s, Ui.Measure(discordLabel, Ui.BtnText).x + 30f * s);
            // After this step right marks the button's left edge, and the hint is placed to its
            // left.
            right -= bw;
            if (Ui.Button(new Rect(right, by, bw, bh), discordLabel))
            {
                try { Application.OpenURL("https://community.example/invite"); } catch { }
            }
            string hint = Translation.T("discord_hint");
            // The hint takes 35% of the space left of the button, clamped between 120 and 260
            // scaled units; at scale 1 with 600 units left it gets 210.
            float hintW = Mathf.Min(260f * s, Mathf.Max(120f * s, (right - footer.x) * 0.35f));
            // The hint's height is capped to the footer height minus 8 scaled units so a long
            // translation cannot spill out of the footer.
            float hintH = Mathf.Min(footer.height - 8f * s, Ui.HeightOf(hint, Ui.Hint, hintW));
            right -= hintW + 12f * s;
            Ui.Label(new Rect(right, footer.y + (footer.height - hintH) * 0.5f, hintW, hintH), hint, Ui.Hint);
            // The tip area runs from the left margin to the hint's left edge minus another margin.
            Rect tipRect = new Rect(footer.x + m, footer.y + 6f * s, right - footer.x - m * 2, footer.height - 12f * s);
            string t; GUIStyle st;
            // A toast replaces the tip while its text is non-empty and unscaled time is before
            // _toastUntil, so a paused or slowed game still expires it; level 2 uses the error
            // style, level 1 the ok style, anything else the intro style.
            if (!string.IsNullOrEmpty(_toast) && Time.unscaledTime < _toastUntil)
            { t = _toast; st = _toastLevel == 2 ? Ui.ErrorText : _toastLevel == 1 ? Ui.OkText : Ui.Intro; }
            else
            { t = Translation.T("footer_tip"); st = Ui.Note; }
            // The text is centred vertically inside the tip area and never taller than it.
            float h = Mathf.Min(tipRect.height, Ui.HeightOf(t, st, tipRect.width));
            Ui.Label(new Rect(tipRect.x, tipRect.y + (tipRect.height - h) * 0.5f, tipRect.width, h), t, st);
        }
        // ---- texts of catalogue pages ----
        internal static string CountText(PageDef p)
        {
            // The "discovered/total" string, such as "12/40", is rebuilt only when CountVersion
            // moves away from the version it was built for, so no new string is made each frame.
            if (p.CountText == null || p.CountTextVersion != p.CountVersion)
            {
                p.CountTextVersion = p.CountVersion;
                p.CountText = p.Discovered + "/" + p.Total;
            }
            return p.CountText;
        }
        private static string PageDesc(PageDef page)
        {
            // The signature mixes the three counts and the language version; a change to any of
            // them rebuilds the description.
            int sig = (((page.Discovered * 31 + page.Total) * 31 + page.Complete) * 31 + Translation.Version);
            if (page.DescText != null && page.DescVersion == sig) return page.DescText;
            page.DescVersion = sig;
            string k = page.TitleKey + "_desc";
            // A page may have an optional description under its title key plus "_desc"; without
            // one the text is empty.
            string d = Translation.Has(k) ? Translation.T(k) : "";
            // Plain card pages get a counts line first, joined to any description by three spaces.
            if (page.Type == TCards) d = Translation.T("page_counts", page.Discovered, page.Total, page.Complete) + (d.Length > 0 ? "   " + d : "");
            return page.DescText = d;
        }
        // a biome's entry by its Heightmap.Biome value (the cache resets with Catalog.Version)
        private static Entry BiomeEntry(Heightmap.Biome b)
        {
            // The whole cache is dropped whenever the catalogue version changes.
            if (_biomeEntriesVersion != Catalog.Version) { BiomeEntries.Clear(); _biomeEntriesVersion = Catalog.Version; }
            Entry e;
            if (BiomeEntries.TryGetValue((int)b, out e)) return e;
            // A biome with no catalogue entry is cached as null, so its name is not looked up
            // again until the catalogue changes.
            if (!Catalog.BiomeByName.TryGetValue(b.ToString(), out e)) e = null;
            BiomeEntries[(int)b] = e;
            return e;
        }
        // labels of resource amounts (cached in the entry)
        private static string AmountText(Entry e, int i)
        {
            // The label array is rebuilt when it is missing or its length differs from ResAmounts;
            // the invariant culture keeps the number format independent of the player's locale, so
            // an amount of 3 becomes "  x3".
            if (e.ResAmountTexts == null || e.ResAmountTexts.Length != e.ResAmounts.Length)
            {
                string[] a = new string[e.ResAmounts.Length];
                for (int k = 0; k < a.Length; k++) a[k] = "  x" + e.ResAmounts[k].ToString(CultureInfo.InvariantCulture);
                e.ResAmountTexts = a;
            }
            return e.ResAmountTexts[i];
        }
        // ---- what the list or grid holds ----
        private static int ExtraSig(PageState ps)
        {
            // Folds the mod, biome, kind and stage filters and the recent and new toggles into one
            // number for EnsureList's check; a non-null mod filter's hash is forced odd, so it
            // never gives the 0 that a null filter gives.
            return (((((((ps.ModFilter != null ? ps.ModFilter.GetHashCode() | 1 : 0) * 31 +
                ps.BiomeFilter) * 31 + ps.KindFilter) * 31 + ps.StageFilter) * 31 + (ps.Recent ? 1 : 0)) * 31 + (ps.OnlyNew ? 1 : 0)));
        }
        // whether the player may see an entry (discovered, revealed by spoilers or by hand)
        internal static bool Shown(Entry e)
        {
            // Any entry whose state is not Unknown is shown, whatever the spoiler setting.
            if (e.State != EntryState.Unknown) return true;
            if (Cfg.SpoilerOf(e) >= Spoiler.Full) return true;  // spoilers: everything shown
            return Store.Revealed.Contains(e.Key);
        }
        // a step's name (each kind of entry has its own labels; cached by (kind<<24|step)
        // and the language version)
        internal static string StepName(Entry e, St step)
        {
            // Step names are cached per language, so the cache is cleared when the language
            // version changes.
            if (_stepNamesVersion != Translation.Version) { StepNames.Clear(); _stepNamesVersion = Translation.Version; }
            // The kind sits above bit 24 and the step below it, so keys stay distinct as long as
            // step values fit in 24 bits.
            int key = ((int)e.Kind << 24) | (int)step;
            string s;
            if (StepNames.TryGetValue(key, out s)) return s;
            string genericKey = "st_" + step.ToString().ToLowerInvariant();
            string kindKey = "st_" + e.Kind.ToString().ToLowerInvariant() + "_" + step.ToString().ToLowerInvariant();
            // A kind-specific key of the form "st_<kind>_<step>" wins when it exists; otherwise
            // the generic "st_<step>" text is used.
            s = Translation.Has(kindKey) ? Translation.T(kindKey) : Translation.T(genericKey);
            StepNames[key] = s;
            return s;
        }
        // "missing: …" - the entry's steps not yet done
        private static void EnsureMissing(Entry e)
        {
            // The cached texts stay valid while the entry's Done bits and the language version are
            // unchanged.
            if (e.MissText != null && e.MissDone == e.Done && e.MissVersion == Translation.Version) return;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < StepOrder.Length; i++)
            {
                St bit = StepOrder[i];
                // Only steps that apply and are not done are listed, in StepOrder's order: with
                // steps A, B and C applicable and B done, the text names A then C.
                if ((e.Applicable & bit) == 0 || (e.Done & bit) != 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(StepName(e, bit));
            }
            e.MissText = sb.ToString();
            // MissLine wraps the same list in the "missing_list" template, and both are cached
            // together.
            e.MissLine = Translation.T("missing_list", e.MissText);
            e.MissDone = e.Done;
            e.MissVersion = Translation.Version;
        }
        internal static string MissingText(Entry e) { EnsureMissing(e); return e.MissText; }
        internal static string MissingLine(Entry e) { EnsureMissing(e); return e.MissLine; }
        // signature of EVERYTHING that changes what the lists and cards hold or show
        private static int ListVersion()
        {
            // Mixes discovery state, catalogue, language, spoiler settings, the show-mods option
            // and the marked-set change counter; a change to any of them forces EnsureList to
            // rebuild.
            return (((((Discovery.StateVersion * 31 + Catalog.Version) * 31 + Translation.Version) * 31
                + Cfg.Spoilers.Value + Cfg.SpoilerSum()) * 31 + (Cfg.ShowMods.Value ? 1 : 0)) * 31
                + StrSet.Changes);
        }
        // rebuilds the page's current list (only when the signature changes)
        private static void EnsureList(PageDef page, PageState ps)
        {
            int ver = ListVersion();
            // The last built list is kept in static fields, so it is rebuilt only when the page or
            // any of its filters, sort or search differs from the previous call.
            if (_sigVersion == ver && _sigPage == page.Id && _sigState == ps.StateFilter
                && _sigOrigin == ps.Origin && _sigSort == ps.Sort && _sigSub == ps.Sub
                && _sigSearch == ps.Search && _sigExtra == ExtraSig(ps)) return;
            _sigVersion = ver; _sigPage = page.Id; _sigState = ps.StateFilter; _sigOrigin = ps.Origin; _sigSort = ps.Sort;
            _sigSub = ps.Sub; _sigSearch = ps.Search; _sigExtra = ExtraSig(ps);
            // View and RecentKeys are emptied here and refilled below; Consider reads RecentKeys
            // while the list is filled.
            View.Clear();
            RecentKeys.Clear();
            // Walks the journal from its newest record backwards and stops once 60 keys are held.
            if (ps.Recent)
                // recent: keys of the latest journal records
                for (int j = Store.Journal.Count - 1; j >= 0 && RecentKeys.Count < 60; j--)
                    RecentKeys.Add(Store.Journal[j].Key);
            // Until the catalogue is ready the view stays empty, and the page shows its "building"
            // message instead.
            if (!Catalog.Ready) return;
            // The search text is trimmed and lower-cased once here rather than for each entry.
            string search = (ps.Search ?? "").Trim().ToLowerInvariant();
            bool showMods = Cfg.ShowMods.Value;
            if (page.Type == TFav || page.Type == TGoal)
            {
                // favourites/goals: entries of the marked set that are in the catalog
                StrSet set = page.Type == TFav ? Store.Fav : Store.Goals;
                foreach (string key in set.Set)
                {
                    Entry entry;
                    if (Catalog.ByKey.TryGetValue(key, out entry)) Consider(View, entry, ps, search, showMods, page);
                }
            }
            else if (page.Type == TSearch)
            {
                // global search: matches by name or subtitle in every category
                if (search.Length > 0)
                    for (int i = 0; i < Catalog.All.Count; i++) Consider(View, Catalog.All[i], ps, search, showMods, page);
            }
            else if (page.Type == TMissing)
            {
                // Every entry is offered, and Consider keeps only those in the Discovered state.
                for (int i = 0; i < Catalog.All.Count; i++) Consider(View, Catalog.All[i], ps, search, showMods, page);
            }
            else if (page.CatPages != null)
            {
                // A category page merges the entries of each catalogue page id it names.
                for (int k = 0; k < page.CatPages.Length; k++)
                {
                    List<Entry> l;
                    if (!Catalog.ByPage.TryGetValue(page.CatPages[k], out l)) continue;
                    for (int i = 0; i < l.Count; i++) Consider(View, l[i], ps, search, showMods, page);
                }
            }
            // The list is sorted only after filtering, with the page's sort choice.
            View.Sort((Entry a, Entry b) => Compare(a, b, ps.Sort));
        }
        /// <summary>
        /// Applies the page's filters in turn; the entry is added only when none of them rejects
        /// it.
        /// </summary>
        private static void Consider(List<Entry> into, Entry e, PageState ps, string search, bool showMods, PageDef page)
        {
            if (e.Mod && !showMods) return;
            // Origin 0 keeps both sources, 1 only the game's entries and 2 only mod entries.
            if (ps.Origin == 1 && e.Mod) return;                                   // from Valheim
            if (ps.Origin == 2 && !e.Mod) return;                                  // from mods
            if (ps.Sub.Length > 0 && e.Sub != ps.Sub) return;
            if (ps.ModFilter != null)
            {
                if (!e.Mod || e.ModName != ps.ModFilter) return;
            }
            // The biome filter is a bit test, so an entry living in several biomes matches any one
            // of them.
            if (ps.BiomeFilter != 0 && ((int)e.Biome & ps.BiomeFilter) == 0) return;
            // KindFilter is the kind's value plus one, with 0 meaning any, to match the dropdown
            // where index 0 is "any": kind value 2 matches filter 3.
            if (ps.KindFilter != 0 && (int)e.Kind + 1 != ps.KindFilter) return;
            if (ps.StageFilter != 0 && Stages.Of(e) != ps.StageFilter) return;
            if (ps.OnlyNew && !Store.NewKeys.Contains(e.Key)) return;
            if (ps.Recent && !RecentKeys.Contains(e.Key)) return;
            EntryState state = e.State;
            // The missing page ignores the state filter and keeps only entries that are
            // Discovered.
            if (page.Type == TMissing)
            {
                if (state != EntryState.Discovered) return;
            }
            else
            {
                // The cases follow _stateLabels: 0 all, 1 anything not Unknown, 2 Unknown only, 3
                // Discovered only, 4 Complete only.
                switch (ps.StateFilter)
                {
                    case 1: if (state == EntryState.Unknown) return; break;
                    case 2: if (state != EntryState.Unknown) return; break;
                    case 3: if (state != EntryState.Discovered) return; break;
                    case 4: if (state != EntryState.Complete) return; break;
                }
            }
            if (search.Length > 0)
            {
                if (!Shown(e)) return;                                        // not searched by name until discovered
                // Names.Of is called before SortName is read, as Compare also does.
                Names.Of(e);
                // Either the sort name or the lower-cased subtitle containing the search text
                // keeps the entry.
                if ((e.SortName ?? "").IndexOf(search, StringComparison.Ordinal) < 0
                    && Names.Sub(e).ToLowerInvariant().IndexOf(search, StringComparison.Ordinal) < 0) return;
            }
            into.Add(e);
        }
        private static int Compare(Entry a, Entry b, int sort)
        {
            // Shown entries come first; hidden entries keep catalogue order, so their position
            // tells nothing about their names.
            bool shownA = Shown(a), shownB = Shown(b);
            if (shownA != shownB) return shownA ? -1 : 1;                    // hidden entries go below
            if (!shownA) return a.Index.CompareTo(b.Index);
            // Sort 1 orders by progress, highest first, and ties fall through to the name: 3 of 4
            // steps (0.75) comes before 1 of 2 (0.5), and an entry with no steps counts as 0.
            if (sort == 1)
            {
                float fa = a.StepsTotal == 0 ? 0f : (float)a.StepsDone / a.StepsTotal;
                float fb = b.StepsTotal == 0 ? 0f : (float)b.StepsDone / b.StepsTotal;
                int c = fb.CompareTo(fa);
                if (c != 0) return c;
            }
            Names.Of(a); Names.Of(b);
            // Names are compared ordinally.
            return String.CompareOrdinal(a.SortName ?? "", b.SortName ?? "");
        }
        // the page's subgroups (values and their labels by Key)
        private static void EnsureSubs(PageDef page)
        {
            int sig = (Catalog.Version * 31 + Translation.Version);
            // Subgroups are cached per page id and per catalogue and language version.
            if (_subPage == page.Id && _subVersion == sig) return;
            _subPage = page.Id; _subVersion = sig; SubKeys.Clear(); SubLabels.Clear();
            // Pages that are not plain card pages keep empty subgroup lists, so DrawCardPage shows
            // no subgroup dropdown for them.
            if (page.Type != TCards || page.CatPages == null) return;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<KeyValuePair<string, string>> all = new List<KeyValuePair<string, string>>();
            for (int k = 0; k < page.CatPages.Length; k++)
            {
                List<Entry> l;
                if (!Catalog.ByPage.TryGetValue(page.CatPages[k], out l)) continue;
                for (int i = 0; i < l.Count; i++)
                {
                    Entry e = l[i];
                    // Entries without a subgroup are skipped, and each subgroup key is added once,
                    // with the label of the first entry that has it.
                    if (e.Sub.Length == 0 || !seen.Add(e.Sub)) continue;
                    all.Add(new KeyValuePair<string, string>(e.Sub, Names.Sub(e)));
                }
            }
            // Subgroups are ordered by their label, not their key.
            all.Sort((a, b) => String.CompareOrdinal(a.Value, b.Value));
            for (int i = 0; i < all.Count; i++) { SubKeys.Add(all[i].Key); SubLabels.Add(all[i].Value); }
            // the chip labels, ready to draw
            _subChipLabels = new string[SubKeys.Count + 1];
            _subChipLabels[0] = Translation.T("f_all");
            for (int i = 0; i < SubKeys.Count; i++) _subChipLabels[i + 1] = SubLabels[i];
        }

        private static bool AnyMods(PageDef page)
        {
            // Pages other than plain card pages ask the global mod count; card pages look only at
            // their own entries and stop at the first mod entry.
            if (page.Type != TCards) return CountMods() > 0;
            if (page.CatPages == null) return false;
            for (int k = 0; k < page.CatPages.Length; k++)
            {
                List<Entry> l;
                if (!Catalog.ByPage.TryGetValue(page.CatPages[k], out l)) continue;
                for (int i = 0; i < l.Count; i++) if (l[i].Mod) return true;
            }
            return false;
        }

        // ---- a wrapping row of chips (each chip as wide as its label) ----
        private static int ChipRow(Rect area, ref float y, string[] labels, int selected)
        {
            float s = Ui.Scale;
            float x = area.x;
            const float h = FlowH;
            int clicked = -1;
            for (int i = 0; i < labels.Length; i++)
            {
                float w = Ui.ChipWidth(labels[i]);
                // A chip that would pass the right edge starts a new row, unless it is already
                // first in its row, so an over-wide chip is still placed.
                if (x + w > area.xMax && x > area.x) { x = area.x; y += h * s + 5f * s; }
                if (Ui.ChipButton(new Rect(x, y, w, h * s), labels[i], i == selected)) clicked = i;
                x += w + 6f * s;
            }
            // Returns the clicked index, or -1, with y moved below the last row.
            y += h * s + 6f * s;
            return clicked;
        }

        // whether the page shows the biome filter (creatures, bosses, places and nature)
        private static bool PageHasBiomes(PageDef page)
        {
            if (page.Type != TCards || page.CatPages == null) return false;
            for (int k = 0; k < page.CatPages.Length; k++)
            {
                string id = page.CatPages[k];
                // The page gets the biome filter when any one of its catalogue ids is in this set.
                if (id == "creatures" || id == "bosses" || id == "places" || id == "nature") return true;
            }
            return false;
        }

        // whether the page shows the stage filter (materials, food, equipment and the like)
        private static bool PageHasStages(PageDef page)
        {
            if (page.Type != TCards || page.CatPages == null) return false;
            for (int k = 0; k < page.CatPages.Length; k++)
            {
                string id = page.CatPages[k];
                // The page gets the stage filter when any one of its catalogue ids is in this set.
                if (id == "materials" || id == "food" || id == "equipment" || id == "trophies" || id == "recipes" || id == "pieces" || id == "fish") return true;
            }
            return false;
        }

        // the page's filters: mod, biome, stage, kind
        private static void DrawExtraFilters(PageDef page, PageState ps)
        {
            float s = Ui.Scale;
            // The mod dropdown appears only when the origin filter does not limit the page to the
            // game's entries, mods exist and this page holds mod entries.
            if (ps.Origin != 1 && Catalog.ModList.Count > 0 && AnyMods(page))
            {
                int sig = Catalog.Version * 31 + Translation.Version;
                if (sig != _modLabelsSig || _modLabels == null)
                {
                    _modLabelsSig = sig; _modLabels = new string[Catalog.ModList.Count + 1];
                    _modLabels[0] = Translation.T("mod_any");
                    // Labels are rebuilt when the catalogue or language changes; a mod with an
                    // empty name is shown under the "unknown" label.
                    for (int i = 0; i < Catalog.ModList.Count; i++) _modLabels[i + 1] = Catalog.ModList[i].Length == 0 ? Translation.T("mod_unknown") : Catalog.ModList[i];
                }
                int idx = 0;
                // Finds the dropdown index of the current mod filter, leaving 0 ("any") when it is
                // null or not in the list.
                for (int i = 0; i < Catalog.ModList.Count; i++) if (ps.ModFilter != null && ps.ModFilter == Catalog.ModList[i]) idx = i + 1;
                int r = FlowDropdown(_capMod, _modLabels, idx, "mod", idx != 0);
                // A negative result means nothing was picked; picking 0 clears the filter, and any
                // pick resets the scroll so the new list starts at the top.
                if (r >= 0) { ps.ModFilter = r == 0 ? null : Catalog.ModList[r - 1]; ps.Scroll = 0f; }
            }
            if (PageHasBiomes(page))
            {
                // The signature includes ListVersion because which biomes may be shown depends on
                // discovery and spoiler settings.
                int sig = (ListVersion() * 31 + Catalog.Version) * 31 + Translation.Version;
                if (sig != _biomeChipsSig || _biomeLabels == null)
                {
                    _biomeChipsSig = sig; BiomeValues.Clear(); BiomeNames.Clear();
                    foreach (KeyValuePair<string, Entry> kv in Catalog.BiomeByName)
                    {
                        // Only biomes the player may see are offered as choices.
                        if (!Shown(kv.Value)) continue;
                        BiomeValues.Add((int)kv.Value.Biome);
                        BiomeNames.Add(Names.Of(kv.Value));
                    }
                    _biomeLabels = new string[BiomeValues.Count + 1];
                    _biomeLabels[0] = Translation.T("biome_any");
                    for (int i = 0; i < BiomeValues.Count; i++) _biomeLabels[i + 1] = BiomeNames[i];
                }
                if (BiomeValues.Count > 0)
                {
                    int cur = 0;
                    // BiomeFilter holds the biome's value, not its position, so the dropdown index
                    // is looked up from BiomeValues.
                    for (int i = 0; i < BiomeValues.Count; i++) if (BiomeValues[i] == ps.BiomeFilter) cur = i + 1;
                    int r = FlowDropdown(_capBiome, _biomeLabels, cur, "biome", cur != 0);
                    if (r >= 0) { ps.BiomeFilter = r == 0 ? 0 : BiomeValues[r - 1]; ps.Scroll = 0f; }
                }
            }
            if (PageHasStages(page))
            {
                int sig = (ListVersion() * 31 + Catalog.Version) * 31 + Translation.Version;
                if (_stageLabelsSig != sig || _stageLabels == null)
                {
                    _stageLabelsSig = sig;
                    _stageLabels = new string[Stages.Count + 1];
                    _stageLabels[0] = Translation.T("stage_any");
                    // Stages are numbered from 1; a stage is labelled with its biome's name only
                    // when that biome may be shown, otherwise with a plain numbered label, so
                    // unseen biome names stay hidden.
                    for (int i = 1; i <= Stages.Count; i++)
                    {
                        Entry se;
                        _stageLabels[i] = Catalog.BiomeByName.TryGetValue(Stages.BiomeNames[i], out se) && Shown(se) ? Names.Of(se) : Translation.T("stage_n", i);
                    }
                    _capStage = Translation.T("flt_stage");
                }
                // StageFilter serves directly as the dropdown index, since 0 is "any" and stage
                // numbers start at 1.
                int r = FlowDropdown(_capStage, _stageLabels, ps.StageFilter, "stage", ps.StageFilter != 0);
                if (r >= 0) { ps.StageFilter = r; ps.Scroll = 0f; }
            }
            // The kind filter is offered only on pages that mix entries of every category.
            if (page.Type == TSearch || page.Type == TMissing || page.Type == TFav || page.Type == TGoal)
            {
                int sig = Translation.Version;
                if (sig != _kindLabelsSig || _kindLabels == null)
                {
                    // Labels are indexed by the enum's value plus one, which relies on Kind's
                    // values running from 0 to n - 1.
                    _kindLabelsSig = sig; int n = Enum.GetValues(typeof(Kind)).Length;
                    _kindLabels = new string[n + 1];
                    _kindLabels[0] = Translation.T("kind_any");
                    for (int i = 0; i < n; i++) _kindLabels[i + 1] = Kinds.Label((Kind)i);
                }
                int r = FlowDropdown(_capKind, _kindLabels, ps.KindFilter, "kind", ps.KindFilter != 0);
                if (r >= 0) { ps.KindFilter = r; ps.Scroll = 0f; }
            }
        }

        // ---- a category page (the catalog) ----
        // filter labels (Translation.T every frame would make garbage), cached by language version
        private static void EnsureChipTexts()
        {
            // All filter labels and captions are rebuilt together when the language version
            // changes.
            if (_chipTextVersion == Translation.Version && _stateLabels != null) return;
            _chipTextVersion = Translation.Version;
            _stateLabels = new string[] { Translation.T("f_all"), Translation.T("f_discovered"), Translation.T("f_undiscovered"), Translation.T("f_incomplete"), Translation.T("f_complete") };
            _originLabels = new string[] { Translation.T("o_all"), Translation.T("o_valheim"), Translation.T("o_mods") };
            _sortLabels = new string[] { Translation.T("sort_name"), Translation.T("sort_progress") };
            _capState = Translation.T("flt_state"); _capOrigin = Translation.T("flt_origin"); _capMod = Translation.T("flt_mod");
            _capBiome = Translation.T("flt_biome"); _capSub = Translation.T("flt_sub"); _capKind = Translation.T("flt_kind");
            _capSort = Translation.T("sort_by"); _capSecret = Translation.T("flt_secret");
        }
        /// <summary>
        /// Refreshes the cached labels, subgroups and list before drawing, because the header and
        /// filters read SubKeys, _subChipLabels and View.
        /// </summary>
        private static void DrawCardPage(Rect view, PageDef page)
        {
            float s = Ui.Scale;
            PageState ps = StateOf(page.Id);
            EnsureChipTexts();
            EnsureSubs(page);
            EnsureList(page, ps);
            // A selection whose key is no longer in the catalogue is dropped, so the detail pane
            // is not drawn for it.
            if (_sel != null && !Catalog.ByKey.ContainsKey(_sel.Key)) _sel = null;
            DropdownPage(page.Id);
            // DropdownBegin here pairs with DropdownEnd at the end of this method.
            DropdownBegin(page.Id, view.yMax, view.xMax);
            // The detail pane takes 42% of the view, capped at 350 scaled units: at scale 1 in a
            // 1000-wide view it is 350, leaving the main area 638 after the 12-unit gap.
            float detailW = _sel != null ? Mathf.Min(350f * s, view.width * 0.42f) : 0f;
            Rect main = new Rect(view.x, view.y, view.width - (detailW > 0 ? detailW + 12f * s : 0f), view.height);
            Count(page);
            // Plain card pages measure progress against the catalogue total; other pages use the
            // number of listed entries.
            int total = page.Type == TCards ? page.Total : View.Count;
            string title = Translation.T(page.TitleKey);
            DrawPageTitle(new Rect(main.x, main.y, main.width * 0.5f, 30f * s), page, title);
            float y = main.y + 30f * s;
            string desc = PageDesc(page);
            if (desc.Length > 0)
            {
                // The description is capped at 40 scaled units high, and its width leaves 250
                // units for the search box on the right.
                float h = Mathf.Min(40f * s, Ui.HeightOf(desc, Ui.Sub, main.width - 250f * s));
                Ui.Label(new Rect(main.x, y, main.width - 250f * s, h), desc, Ui.Sub);
                y += h + 4f * s;
            }
            // search (discovered entries only: an undiscovered entry's name is not to be guessed)
            Rect searchRect = new Rect(main.xMax - 230f * s, main.y + 2f * s, 230f * s, 28f * s);
            // The name lets the placeholder check below tell whether the search field has keyboard
            // focus.
            GUI.SetNextControlName(SearchControl);
            string prev = ps.Search;
            ps.Search = GUI.TextField(searchRect, ps.Search ?? "", 40, Ui.FieldStyle);
            // The placeholder hint is drawn only on repaint, while the field is empty and not
            // focused.
            if (String.IsNullOrEmpty(ps.Search) && Event.current.type == EventType.Repaint
                && (GUIUtility.keyboardControl == 0 || GUI.GetNameOfFocusedControl() != SearchControl))
                Ui.Label(new Rect(searchRect.x + 8f * s, searchRect.y + 5f * s, searchRect.width - 16f * s, 20f * s), Translation.T("search_hint"), Ui.Key);
            // Any edit of the search text sends the list back to the top.
            if (prev != ps.Search) ps.Scroll = 0f;
            // the compendium's progress bar
            if (page.Type == TCards && total > 0)
            {
                Rect bar = new Rect(main.x, y, main.width, 6f * s);
                // The bar fills by discovered over total, and a thin green strip along its lower
                // edge shows complete over total: 30 of 60 discovered fills half the bar.
                Ui.Bar(bar, (float)page.Discovered / total, Ui.BarFill);
                if (page.Complete > 0)
                    Ui.FillRect(new Rect(bar.x, bar.y + 4f * s, bar.width * page.Complete / total, 2f * s), Ui.Green);
                y += 14f * s;
            }
            // filters, in a wrapping row
            DropdownPage(page.Id);
            FlowBegin(main, y);
            // The missing page has no state dropdown because Consider ignores the state filter
            // there.
            if (page.Type != TMissing)
            {
                int statePick = FlowDropdown(_capState, _stateLabels, ps.StateFilter, "state", ps.StateFilter != 0);
                if (statePick >= 0) { ps.StateFilter = statePick; ps.Scroll = 0f; }
            }
            if (AnyMods(page))
            {
                int originPick = FlowDropdown(_capOrigin, _originLabels, ps.Origin, "origin", ps.Origin != 0);
                // The game's own cards hide the mod dropdown, so its filter goes too.
                if (originPick >= 0) { ps.Origin = originPick; ps.Scroll = 0f; if (originPick == 1) ps.ModFilter = null; }
            }
            DrawExtraFilters(page, ps);
            // the page's subgroup
            if (SubKeys.Count > 1)
            {
                int cur = 0;
                for (int i = 0; i < SubKeys.Count; i++) if (SubKeys[i] == ps.Sub) cur = i + 1;
                int r = FlowDropdown(_capSub, _subChipLabels, cur, "sub", cur != 0);
                if (r >= 0) { ps.Sub = r == 0 ? "" : SubKeys[r - 1]; ps.Scroll = 0f; }
            }
            if (FlowChip(Translation.T("flt_recent"), ps.Recent))
            { ps.Recent = !ps.Recent; ps.Scroll = 0f; }
            // The "new" chip appears only while new keys exist, and its label carries their count.
            if (Store.NewKeys.Count > 0 && FlowChip(_mNew.T("flt_new", Store.NewKeys.Count), ps.OnlyNew))
            { ps.OnlyNew = !ps.OnlyNew; ps.Scroll = 0f; }
            int sortPick = FlowDropdown(_capSort, _sortLabels, ps.Sort, "sort", false);
            if (sortPick >= 0) { ps.Sort = sortPick; ps.Scroll = 0f; }
            // Wide pages always use rows; on other pages the chip switches the global grid option
            // between grid and list.
            if (!page.Wide && FlowChip(Translation.T(Cfg.GridView.Value ? "view_list" : "view_grid"), false))
            { Cfg.GridView.Value = !Cfg.GridView.Value; ps.Scroll = 0f; }
            string shown = _mShown.T("shown_count", View.Count);
            Rect shownRect = FlowNext(Ui.Measure(shown, Ui.Meta).x + 6f * s);
            Ui.Label(new Rect(shownRect.x, shownRect.y + 4f * s, shownRect.width, shownRect.height), shown, Ui.Meta);
            // FlowEnd gives the y below the last row of filters, where the list starts.
            y = FlowEnd();
            Rect list = new Rect(main.x, y, main.width, main.yMax - y);
            // The message says the catalogue is still being built, or explains an empty list:
            // nothing marked, nothing typed yet in global search, or no matches.
            if (!Catalog.Ready) Ui.Label(new Rect(list.x, list.y + 10f * s, list.width, 30f * s), Translation.T("building"), Ui.Intro);
            else if (View.Count == 0) Ui.Label(new Rect(list.x, list.y + 10f * s, list.width, 60f * s), Translation.T(page.Type == TFav || page.Type == TGoal ? "empty_marked" : page.Type == TSearch && string.IsNullOrEmpty(ps.Search) ? "search_global_hint" : "empty_list"), Ui.Note);
            else if (page.Wide || (!Cfg.GridView.Value)) DrawRows(list, ps, page);
            else DrawGrid(list, ps);
            // The detail pane sits to the right of the main area, over the full view height.
            if (_sel != null) DrawDetail(new Rect(main.xMax + 12f * s, view.y, detailW, view.height));
            DropdownEnd();
        }

        private static void DrawGrid(Rect list, PageState ps)
        {
            float s = Ui.Scale;
            float gap = 10f * s;
            float sbW = 10f * s;
            float w = list.width - sbW;
            const float baseCardH = 172f;
            const float minW = 148f;
            // Columns are as many minimum-width cards plus gaps as fit: at scale 1 with w = 640,
            // (640 + 10) / 158 gives 4 columns, each (640 - 30) / 4 = 152.5 wide.
            int cols = Mathf.Max(1, Mathf.FloorToInt((w + gap) / (minW * s + gap)));
            float cw = (w - gap * (cols - 1)) / cols;
            float ch = baseCardH * s;
            // A ceiling division, so a partly filled last row still counts.
            int rows = (View.Count + cols - 1) / cols;
            float total = rows * (ch + gap), max = Mathf.Max(0f, total - list.height);
            // A pending scroll target puts its row about 30% down the list, and is then cleared so
            // it is applied only once.
            if (_scrollTo != null)
            {
                int i = View.IndexOf(_scrollTo);
                if (i >= 0) ps.Scroll = Mathf.Clamp((i / cols) * (ch + gap) - list.height * 0.3f, 0f, max);
                _scrollTo = null;
            }
            Event e = Event.current;
            // Each unit of wheel delta scrolls 40 scaled units, and the event is used so no other
            // control also reacts to it.
            if (e.type == EventType.ScrollWheel && list.Contains(e.mousePosition)) { ps.Scroll += e.delta.y * 40f * s; e.Use(); }
            ps.Scroll = Mathf.Clamp(ps.Scroll, 0f, max);
            // Inside the group, card positions are relative to the list's top-left corner.
            GUI.BeginGroup(list);
            float stepY = ch + gap;
            // Only rows in view are drawn: with a scroll of 400, a row step of 182 and a height of
            // 500, rows 2 to 4 are drawn.
            int first = Mathf.Max(0, Mathf.FloorToInt(ps.Scroll / stepY));
            int last = Mathf.Min(rows - 1, Mathf.FloorToInt((ps.Scroll + list.height) / stepY));
            for (int r = first; r <= last; r++)
                for (int c = 0; c < cols; c++)
                {
                    int i = r * cols + c;
                    if (i >= View.Count) break;
                    DrawCard(new Rect(c * (cw + gap), r * (ch + gap) - ps.Scroll, cw, ch), View[i]);
                }
            // The scrollbar is drawn inside the group, over the whole list area.
            Ui.Scrollbar(new Rect(0, 0, list.width, list.height), ps.Scroll, max, total);
            GUI.EndGroup();
        }

    }
}
