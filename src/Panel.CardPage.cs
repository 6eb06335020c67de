using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace SteamAD
{
    // Панель: главная страница, нижняя панель, списки и фильтры страниц каталога.
    internal sealed partial class Panel : MonoBehaviour
    {
        // типы страниц
        private const int PgOverview = 0, PgAchievements = 1, PgCards = 2, PgDiary = 3, PgFavorites = 4, PgGoals = 5,
            PgInProgress = 6, PgSettings = 7, PgStats = 8, PgIntegration = 9, PgWorld = 11, PgSkills = 12,
            PgLibrary = 13, PgNotifications = 14;

        private static void DrawHome(Rect view)
        {
            float s = Ui.Scale;
            // лого - в размер панели, не больше исходного размера
            Texture2D l = Logo;
            if (l != null)
            {
                // The factor is capped at 1, so the logo shrinks to fit but never grows past its
                // own size. A 1024x512 logo in an 800x600 view gives f = 0.78125, a drawn size of
                // 800x400, and a top offset of 100.
                float f = Mathf.Min(1f, Mathf.Min(view.width / l.width, view.height / l.height));
                float w = Mathf.Floor(l.width * f), h = Mathf.Floor(l.height * f);
                Rect r = new Rect(Mathf.Round(view.x + (view.width - w) * 0.5f),
                                  Mathf.Round(view.y + (view.height - h) * 0.5f), w, h);
                // The texture is drawn only during the repaint pass. Layout and input passes skip
                // it.
                if (Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(r, l, ScaleMode.StretchToFill, true);
                // The frame sits one pixel outside the image on every side.
                Ui.Frame(new Rect(r.x - 1, r.y - 1, r.width + 2, r.height + 2), 1f, Ui.Line);
            }
            else
            {
                Ui.Centered(new Rect(view.x, view.y + view.height * 0.4f, view.width, 40f * s),
                            Translation.T("panel_title"), Ui.Title);
            }
        }

        private static void DrawContent(Rect view)
        {
            // Any index outside Pages, including a negative one, shows the home page.
            if (_pageIndex < 0 || _pageIndex >= Pages.Count) { DrawHome(view); return; }
            PageDef page = Pages[_pageIndex];
            switch (page.Type)
            {
                case PgOverview: DrawOverview(view, page); break;
                case PgAchievements: DrawAchievements(view, page); break;
                case PgDiary: DrawDiary(view, page); break;
                case PgSettings: DrawSettings(view, page); break;
                case PgStats: DrawStats(view, page); break;
                case PgIntegration: DrawIntegration(view, page); break;
                case PgWorld: DrawWorld(view, page); break;
                case PgSkills: DrawSkills(view, page); break;
                case PgLibrary: DrawLibrary(view, page); break;
                case PgNotifications: DrawNotifications(view, page); break;
                // Cards, favourites, goals, in-progress and any other unlisted type all share the
                // catalogue page.
                default: DrawCardPage(view, page); break;
            }
        }

        // ---- нижняя панель: подсказка и ссылка на сообщество ----
        private static void DrawFooter(Rect footer)
        {
            float s = Ui.Scale;
            // The separator is at least one pixel thick at any scale.
            Ui.FillRect(new Rect(footer.x + 2, footer.y, footer.width - 4, Mathf.Max(1f, s)), Ui.Line);
            float m = 20f * s, bh = 34f * s;
            float by = footer.y + (footer.height - bh) * 0.5f;
            float right = footer.xMax - m;
            string dl = Translation.T("discord_button");
            // The button is at least 150 scaled units wide, or the label width plus 30 if that is
            // larger.
            float bw = Mathf.Max(150f * s, Ui.Measure(dl, Ui.BtnText).x + 30f * s);
            // Layout runs right to left: button, then hint, and whatever is left becomes the tip
            // area.
            right -= bw;
            if (Ui.Button(new Rect(right, by, bw, bh), dl))
            {
                // A failure to open the link is swallowed, so the rest of the footer is still
                // drawn.
                try { Application.OpenURL("https://community.example/invite"); } catch { }
            }
            string fh = Translation.T("discord_hint");
            // The hint takes 35% of the space left of the button, clamped to 120..260 scaled
            // units. With 600 units left at scale 1 it is 210 wide.
            float fhw = Mathf.Min(260f * s, Mathf.Max(120f * s, (right - footer.x) * 0.35f));
            // The hint height never exceeds the footer minus an 8-unit margin.
            float fhh = Mathf.Min(footer.height - 8f * s, Ui.HeightOf(fh, Ui.Hint, fhw));
            right -= fhw + 12f * s;
            Ui.Label(new Rect(right, footer.y + (footer.height - fhh) * 0.5f, fhw, fhh), fh, Ui.Hint);
            Rect lr = new Rect(footer.x + m, footer.y + 6f * s, right - footer.x - m * 2, footer.height - 12f * s);
            string t; GUIStyle st;
            // A toast replaces the tip until _toastUntil. Level 2 uses the error style, 1 the ok
            // style, anything else the intro style.
            if (!string.IsNullOrEmpty(_toast) && Time.unscaledTime < _toastUntil)
            { t = _toast; st = _toastLevel == 2 ? Ui.ErrorText : _toastLevel == 1 ? Ui.OkText : Ui.Intro; }
            else
            { t = Translation.T("footer_tip"); st = Ui.Note; }
            float h = Mathf.Min(lr.height, Ui.HeightOf(t, st, lr.width));
            Ui.Label(new Rect(lr.x, lr.y + (lr.height - h) * 0.5f, lr.width, h), t, st);
        }
        // ---- списки/фильтры страниц каталога ----
        internal static string CountText(PageDef p)
        {
            // A null text forces the first build. After that it is rebuilt only when CountVersion
            // changes.
            if (p.CountText == null || p.CountTextVersion != p.CountVersion)
            {
                p.CountTextVersion = p.CountVersion;
                p.CountText = p.Discovered + "/" + p.Total;
            }
            return p.CountText;
        }
        private static string PageDesc(PageDef page)
        {
            // Any change in the three counts or the language changes the signature and rebuilds
            // the text. The arithmetic wraps silently on overflow.
            int sig = (((page.Discovered * 31 + page.Total) * 31 + page.Complete) * 31 + Translation.Version);
            if (page.DescText != null && page.DescVersion == sig) return page.DescText;
            page.DescVersion = sig;
            string k = page.TitleKey + "_desc";
            string d = Translation.Has(k) ? Translation.T(k) : "";
            // Card pages put the counts first. The three-space separator is added only when a
            // description exists.
            if (page.Type == PgCards) d = Translation.T("page_counts", page.Discovered, page.Total, page.Complete) + (d.Length > 0 ? "   " + d : "");
            return page.DescText = d;
        }
        // запись биома по значению Heightmap.Biome (кэш сбрасывается по Catalog.Version)
        private static Entry BiomeEntry(Heightmap.Biome b)
        {
            // The cache is emptied whenever the catalog version changes.
            if (_biomeEntriesVersion != Catalog.Version) { BiomeEntries.Clear(); _biomeEntriesVersion = Catalog.Version; }
            Entry e;
            if (BiomeEntries.TryGetValue((int)b, out e)) return e;
            // A biome with no catalog entry is cached as null, so the name lookup is not repeated
            // every frame.
            if (!Catalog.BiomeByName.TryGetValue(b.ToString(), out e)) e = null;
            BiomeEntries[(int)b] = e;
            return e;
        }
        // подписи количеств ресурсов (кэшируются в записи)
        private static string AmountText(Entry e, int i)
        {
            // Labels are built once per entry and rebuilt when the number of amounts changes.
            if (e.ResAmountTexts == null || e.ResAmountTexts.Length != e.ResAmounts.Length)
            {
                string[] a = new string[e.ResAmounts.Length];
                // Invariant culture keeps the number format independent of the player's locale,
                // e.g. an amount of 3 becomes "  x3".
                for (int k = 0; k < a.Length; k++) a[k] = "  x" + e.ResAmounts[k].ToString(CultureInfo.InvariantCulture);
                e.ResAmountTexts = a;
            }
            return e.ResAmountTexts[i];
        }
        // ---- состав таблицы/сетки ----
        private static int ExtraSig(PageState ps)
        {
            // OR-ing the mod filter hash with 1 makes any set filter contribute a non-zero value,
            // unlike a null filter.
            return (((((((ps.ModFilter != null ? ps.ModFilter.GetHashCode() | 1 : 0) * 31 +
                ps.BiomeFilter) * 31 + ps.KindFilter) * 31 + ps.StageFilter) * 31 + (ps.Recent ? 1 : 0)) * 31 + (ps.OnlyNew ? 1 : 0)));
        }
        // видна ли запись игроку (открыта, раскрыта спойлерами или вручную)
        internal static bool Shown(Entry e)
        {
            // An entry is visible once discovered, when its spoiler level is 2 or more, or when it
            // was revealed by hand.
            if (e.State != EntryState.Unknown) return true;
            if (Cfg.SpoilerOf(e) >= 2) return true;             // спойлеры: всё открыто
            return Store.Revealed.Contains(e.Key);
        }
        // название шага (у разных видов записей - свои подписи; кэш по (kind<<24|step)
        // и версии перевода)
        internal static string StepName(Entry e, St step)
        {
            if (_stepNamesVersion != Translation.Version) { StepNames.Clear(); _stepNamesVersion = Translation.Version; }
            // The kind sits above bit 24 and the step below it. Step values must stay under 2^24
            // or keys of different kinds collide.
            int key = ((int)e.Kind << 24) | (int)step;
            string s;
            if (StepNames.TryGetValue(key, out s)) return s;
            string g = "st_" + step.ToString().ToLowerInvariant();
            string gkey = "st_" + e.Kind.ToString().ToLowerInvariant() + "_" + step.ToString().ToLowerInvariant();
            // The kind-specific key "st_<kind>_<step>" wins. Otherwise the generic "st_<step>" is
            // used.
            s = Translation.Has(gkey) ? Translation.T(gkey) : Translation.T(g);
            StepNames[key] = s;
            return s;
        }
        // «не добыто: …» - непройденные шаги записи
        private static void EnsureMissing(Entry e)
        {
            // The cached text stays valid while the done mask and the language are unchanged.
            if (e.MissText != null && e.MissDone == e.Done && e.MissVersion == Translation.Version) return;
            StringBuilder sb = new StringBuilder();
            // Names follow StepOrder, not bit order. Only applicable steps that are not done are
            // listed, so a finished entry gets an empty string.
            for (int s = 0; s < StepOrder.Length; s++)
            {
                St bit = StepOrder[s];
                if ((e.Applicable & bit) == 0 || (e.Done & bit) != 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(StepName(e, bit));
            }
            e.MissText = sb.ToString();
            e.MissLine = Translation.T("missing_list", e.MissText);
            e.MissDone = e.Done;
            e.MissVersion = Translation.Version;
        }
        internal static string MissingText(Entry e) { EnsureMissing(e); return e.MissText; }
        internal static string MissingLine(Entry e) { EnsureMissing(e); return e.MissLine; }
        // сигнатура ВСЕГО, что влияет на состав/вид списков и карточек
        private static int ListVersion()
        {
            // Any change in discovery state, catalog, language, spoiler settings, mod visibility
            // or a marked set gives a new value and forces a list rebuild.
            return (((((Discovery.StateVersion * 31 + Catalog.Version) * 31 + Translation.Version) * 31
                + Cfg.Spoilers.Value + Cfg.SpoilerSum()) * 31 + (Cfg.ShowMods.Value ? 1 : 0)) * 31
                + StrSet.Changes);
        }
        // пересчёт текущего списка страницы (только при смене сигнатуры)
        private static void EnsureList(PageDef page, PageState ps)
        {
            int ver = ListVersion();
            // Every input to the list is compared. The list is rebuilt only when one of them
            // differs.
            if (_sigVersion == ver && _sigPage == page.Id && _sigState == ps.StateFilter
                && _sigOrigin == ps.Origin && _sigSort == ps.Sort && _sigSub == ps.Sub
                && _sigSearch == ps.Search && _sigExtra == ExtraSig(ps)) return;
            _sigVersion = ver; _sigPage = page.Id; _sigState = ps.StateFilter; _sigOrigin = ps.Origin; _sigSort = ps.Sort;
            _sigSub = ps.Sub; _sigSearch = ps.Search; _sigExtra = ExtraSig(ps);
            // Both lists are cleared before the Ready check, so an unbuilt catalog yields an empty
            // view rather than stale rows.
            View.Clear();
            RecentKeys.Clear();
            // At most 60 keys are taken, walking the journal from its newest end.
            if (ps.Recent)
                // недавние - ключи последних записей журнала
                for (int j = Store.Journal.Count - 1; j >= 0 && RecentKeys.Count < 60; j--)
                    RecentKeys.Add(Store.Journal[j].Key);
            if (!Catalog.Ready) return;
            // A null search counts as empty. The text is trimmed and lowercased once per rebuild.
            string search = (ps.Search ?? "").Trim().ToLowerInvariant();
            bool showMods = Cfg.ShowMods.Value;
            if (page.Type == PgFavorites || page.Type == PgGoals)
            {
                // избранное/цели - записи из отмеченного набора, которые есть в каталоге
                StrSet set = page.Type == PgFavorites ? Store.Fav : Store.Goals;
                // Set order does not matter because the view is sorted afterwards. Keys with no
                // catalog entry are dropped.
                foreach (string bk in set.Set)
                {
                    Entry be;
                    if (Catalog.ByKey.TryGetValue(bk, out be)) Consider(View, be, ps, search, showMods, page);
                }
            }
            else if (page.Type == TSearch)
            {
                // глобальный поиск: совпадения по названию/подзаголовку во всех категориях
                if (search.Length > 0)
                    for (int i = 0; i < Catalog.All.Count; i++) Consider(View, Catalog.All[i], ps, search, showMods, page);
            }
            else if (page.Type == PgInProgress)
            {
                // Every entry is considered here. Consider keeps only those in the Discovered
                // state.
                for (int i = 0; i < Catalog.All.Count; i++) Consider(View, Catalog.All[i], ps, search, showMods, page);
            }
            else if (page.CatPages != null)
            {
                for (int k = 0; k < page.CatPages.Length; k++)
                {
                    List<Entry> l;
                    // Page ids with no entries in the catalog are skipped.
                    if (!Catalog.ByPage.TryGetValue(page.CatPages[k], out l)) continue;
                    for (int i = 0; i < l.Count; i++) Consider(View, l[i], ps, search, showMods, page);
                }
            }
            // Sorting happens once per rebuild, after all filtering.
            View.Sort((Entry a, Entry b) => Compare(a, b, ps.Sort));
        }
        private static void Consider(List<Entry> into, Entry e, PageState ps, string search, bool showMods, PageDef page)
        {
            // With mods hidden in settings, mod entries are dropped whatever the origin filter
            // says.
            if (e.Mod && !showMods) return;
            if (ps.Origin == 1 && e.Mod) return;                                   // из Valheim
            if (ps.Origin == 2 && !e.Mod) return;                                  // из модов
            // Sub must be non-null. An empty Sub means no subgroup filter.
            if (ps.Sub.Length > 0 && e.Sub != ps.Sub) return;
            if (ps.ModFilter != null)
            {
                if (!e.Mod || e.ModName != ps.ModFilter) return;
            }
            // The biome filter is a bit test, so an entry spanning several biomes matches any of
            // them.
            if (ps.BiomeFilter != 0 && ((int)e.Biome & ps.BiomeFilter) == 0) return;
            // The kind filter is 1-based: 0 means any and n means kind n-1, matching the label
            // array where slot 0 is "any".
            if (ps.KindFilter != 0 && (int)e.Kind + 1 != ps.KindFilter) return;
            // The stage filter is 0 for any, otherwise a stage number from 1 to 7.
            if (ps.StageFilter != 0 && Stages.Of(e) != ps.StageFilter) return;
            if (ps.OnlyNew && !Store.NewKeys.Contains(e.Key)) return;
            if (ps.Recent && !RecentKeys.Contains(e.Key)) return;
            EntryState sx = e.State;
            if (page.Type == PgInProgress)
            {
                if (sx != EntryState.Discovered) return;
            }
            else
            {
                // The cases follow the _stateLabels order: 1 not undiscovered, 2 undiscovered, 3
                // discovered but not complete, 4 complete.
                switch (ps.StateFilter)
                {
                    case 1: if (sx == EntryState.Unknown) return; break;
                    case 2: if (sx != EntryState.Unknown) return; break;
                    case 3: if (sx != EntryState.Discovered) return; break;
                    case 4: if (sx != EntryState.Complete) return; break;
                }
            }
            if (search.Length > 0)
            {
                if (!Shown(e)) return;                                        // пока не открыто, название не ищется
                // This makes sure SortName is filled before it is searched.
                Names.Of(e);
                if ((e.SortName ?? "").IndexOf(search, StringComparison.Ordinal) < 0
                    && Names.Sub(e).ToLowerInvariant().IndexOf(search, StringComparison.Ordinal) < 0) return;
            }
            into.Add(e);
        }
        private static int Compare(Entry a, Entry b, int sort)
        {
            // Hidden entries always come after visible ones and keep catalog Index order under any
            // sort, so their order reveals no names.
            bool sa = Shown(a), sb = Shown(b);
            if (sa != sb) return sa ? -1 : 1;                                // скрытые записи — ниже
            if (!sa) return a.Index.CompareTo(b.Index);
            if (sort == 1)
            {
                // An entry with no steps counts as 0 progress. Higher progress comes first, so 3/4
                // = 0.75 sorts before 1/2.
                float fa = a.StepsTotal == 0 ? 0f : (float)a.StepsDone / a.StepsTotal;
                float fb = b.StepsTotal == 0 ? 0f : (float)b.StepsDone / b.StepsTotal;
                int c = fb.CompareTo(fa);
                if (c != 0) return c;
            }
            Names.Of(a); Names.Of(b);
            // Equal progress, or the name sort, falls back to an ordinal name comparison.
            return String.CompareOrdinal(a.SortName ?? "", b.SortName ?? "");
        }
        // подгруппы страницы (значения и переводы по Key)
        private static void EnsureSubs(PageDef page)
        {
            // Subgroups are rebuilt when the page, the catalog or the language changes.
            int sig = (Catalog.Version * 31 + Translation.Version);
            if (_subPage == page.Id && _subVersion == sig) return;
            _subPage = page.Id; _subVersion = sig; SubKeys.Clear(); SubLabels.Clear();
            if (page.Type != PgCards || page.CatPages == null) return;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<KeyValuePair<string, string>> all = new List<KeyValuePair<string, string>>();
            for (int k = 0; k < page.CatPages.Length; k++)
            {
                List<Entry> l;
                if (!Catalog.ByPage.TryGetValue(page.CatPages[k], out l)) continue;
                for (int i = 0; i < l.Count; i++)
                {
                    Entry e = l[i];
                    // Empty subgroups are skipped. The first entry of each subgroup supplies its
                    // label.
                    if (e.Sub.Length == 0 || !seen.Add(e.Sub)) continue;
                    all.Add(new KeyValuePair<string, string>(e.Sub, Names.Sub(e)));
                }
            }
            all.Sort((a, b) => String.CompareOrdinal(a.Value, b.Value));
            for (int i = 0; i < all.Count; i++) { SubKeys.Add(all[i].Key); SubLabels.Add(all[i].Value); }
            // готовые метки чипов
            _subChipLabels = new string[SubKeys.Count + 1];
            _subChipLabels[0] = Translation.T("f_all");
            for (int i = 0; i < SubKeys.Count; i++) _subChipLabels[i + 1] = SubLabels[i];
        }

        private static bool AnyMods(PageDef page)
        {
            // Pages other than card pages look at the global mod count.
            if (page.Type != PgCards) return CountMods() > 0;
            if (page.CatPages == null) return false;
            for (int k = 0; k < page.CatPages.Length; k++)
            {
                List<Entry> l;
                if (!Catalog.ByPage.TryGetValue(page.CatPages[k], out l)) continue;
                for (int i = 0; i < l.Count; i++) if (l[i].Mod) return true;
            }
            return false;
        }

        // ---- строка чипов с переносом строк (каждый чип по ширине своей подписи) ----
        private static int ChipRow(Rect area, ref float y, string[] labels, int selected)
        {
            float s = Ui.Scale;
            float x = area.x;
            const float h = FlowH;
            int clicked = -1;
            for (int i = 0; i < labels.Length; i++)
            {
                float w = Ui.ChipWidth(labels[i]);
                // Wrapping only happens when the chip is not first on its line. A chip wider than
                // the area still gets placed.
                if (x + w > area.xMax && x > area.x) { x = area.x; y += h * s + 5f * s; }
                if (Ui.ChipButton(new Rect(x, y, w, h * s), labels[i], i == selected)) clicked = i;
                x += w + 6f * s;
            }
            // y ends below the last row. The return is -1 when nothing was clicked.
            y += h * s + 6f * s;
            return clicked;
        }

        // показывать ли фильтр биомов для страницы (монстры и прочее - без него)
        private static bool PageHasBiomes(PageDef page)
        {
            if (page.Type != PgCards || page.CatPages == null) return false;
            for (int k = 0; k < page.CatPages.Length; k++)
            {
                string id = page.CatPages[k];
                if (id == "creatures" || id == "bosses" || id == "places" || id == "nature") return true;
            }
            return false;
        }

        // показывать ли фильтр стадии для страницы (материалы, еда, снаряжение и т.п.)
        private static bool PageHasStages(PageDef page)
        {
            if (page.Type != PgCards || page.CatPages == null) return false;
            for (int k = 0; k < page.CatPages.Length; k++)
            {
                string id = page.CatPages[k];
                if (id == "materials" || id == "food" || id == "equipment" || id == "trophies" || id == "recipes" || id == "pieces" || id == "fish") return true;
            }
            return false;
        }

        // фильтры страницы: мод, биом, стадия, вид
        private static void DrawExtraFilters(PageDef page, PageState ps)
        {
            float s = Ui.Scale;
            // With the origin set to base game only, a mod filter could match nothing, so it is
            // hidden.
            if (ps.Origin != 1 && Catalog.ModList.Count > 0 && AnyMods(page))
            {
                int sig = Catalog.Version * 31 + Translation.Version;
                if (sig != _modLabelsSig || _modLabels == null)
                {
                    _modLabelsSig = sig; _modLabels = new string[Catalog.ModList.Count + 1];
                    _modLabels[0] = Translation.T("mod_any");
                    for (int i = 0; i < Catalog.ModList.Count; i++) _modLabels[i + 1] = Catalog.ModList[i].Length == 0 ? Translation.T("mod_unknown") : Catalog.ModList[i];
                }
                int idx = 0;
                // A filter not found in ModList leaves the selection on "any".
                for (int i = 0; i < Catalog.ModList.Count; i++) if (ps.ModFilter != null && ps.ModFilter == Catalog.ModList[i]) idx = i + 1;
                int r = FlowDropdown(_capMod, _modLabels, idx, "mod", idx != 0);
                if (r >= 0) { ps.ModFilter = r == 0 ? null : Catalog.ModList[r - 1]; ps.Scroll = 0f; }
            }
            if (PageHasBiomes(page))
            {
                // ListVersion is part of the signature because biome visibility follows discovery
                // and spoiler state.
                int sig = (ListVersion() * 31 + Catalog.Version) * 31 + Translation.Version;
                if (sig != _biomeChipsSig || _biomeLabels == null)
                {
                    _biomeChipsSig = sig; BiomeValues.Clear(); BiomeNames.Clear();
                    foreach (KeyValuePair<string, Entry> kv in Catalog.BiomeByName)
                    {
                        // Only biomes visible to the player are offered, so none are spoiled by
                        // the list.
                        if (!Shown(kv.Value)) continue;
                        BiomeValues.Add((int)kv.Value.Biome);
                        BiomeNames.Add(Names.Of(kv.Value));
                    }
                    _biomeLabels = new string[BiomeValues.Count + 1];
                    _biomeLabels[0] = Translation.T("biome_any");
                    for (int i = 0; i < BiomeValues.Count; i++) _biomeLabels[i + 1] = BiomeNames[i];
                }
                // The dropdown is left out until at least one biome is visible.
                if (BiomeValues.Count > 0)
                {
                    int cur = 0;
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
                    // There are eight slots: "any" plus stages 1-7. A stage shows its biome name
                    // only when that biome is visible, otherwise a numbered label.
                    _stageLabels = new string[8];
                    _stageLabels[0] = Translation.T("stage_any");
                    for (int i = 1; i <= 7; i++)
                    {
                        Entry se;
                        _stageLabels[i] = Catalog.BiomeByName.TryGetValue(Stages.BiomeNames[i], out se) && Shown(se) ? Names.Of(se) : Translation.T("stage_n", i);
                    }
                    _capStage = Translation.T("flt_stage");
                }
                // StageFilter is used directly as the index and must stay in 0..7.
                int r = FlowDropdown(_capStage, _stageLabels, ps.StageFilter, "stage", ps.StageFilter != 0);
                if (r >= 0) { ps.StageFilter = r; ps.Scroll = 0f; }
            }
            // The kind filter appears only on pages that mix categories.
            if (page.Type == TSearch || page.Type == PgInProgress || page.Type == PgFavorites || page.Type == PgGoals)
            {
                int sig = Translation.Version;
                if (sig != _kindLabelsSig || _kindLabels == null)
                {
                    // This assumes Kind values run from 0 to n-1 without gaps.
                    _kindLabelsSig = sig; int n = System.Enum.GetValues(typeof(Kind)).Length;
                    _kindLabels = new string[n + 1];
                    _kindLabels[0] = Translation.T("kind_any");
                    for (int i = 0; i < n; i++) _kindLabels[i + 1] = Kinds.Label((Kind)i);
                }
                int r = FlowDropdown(_capKind, _kindLabels, ps.KindFilter, "kind", ps.KindFilter != 0);
                if (r >= 0) { ps.KindFilter = r; ps.Scroll = 0f; }
            }
        }

        // ---- страница-категория (каталог) ----
        // метки фильтров (Translation.T на каждый кадр дал бы мусор) - кэш по версии языка
        private static void EnsureChipTexts()
        {
            if (_chipTextVersion == Translation.Version && _stateLabels != null) return;
            _chipTextVersion = Translation.Version;
            // The order here must match the StateFilter cases in Consider, and the origin order
            // must match Origin values 0/1/2.
            _stateLabels = new string[] { Translation.T("f_all"), Translation.T("f_discovered"), Translation.T("f_undiscovered"), Translation.T("f_incomplete"), Translation.T("f_complete") };
            _originLabels = new string[] { Translation.T("o_all"), Translation.T("o_valheim"), Translation.T("o_mods") };
            _sortLabels = new string[] { Translation.T("sort_name"), Translation.T("sort_progress") };
            _capState = Translation.T("flt_state"); _capOrigin = Translation.T("flt_origin"); _capMod = Translation.T("flt_mod");
            _capBiome = Translation.T("flt_biome"); _capSub = Translation.T("flt_sub"); _capKind = Translation.T("flt_kind");
            _capSort = Translation.T("sort_by"); _capSecret = Translation.T("flt_secret");
        }
        private static void DrawCardPage(Rect view, PageDef page)
        {
            float s = Ui.Scale;
            PageState ps = StateOf(page.Id);
            EnsureChipTexts();
            EnsureSubs(page);
            EnsureList(page, ps);
            // The selection is dropped when its entry is no longer in the catalog.
            if (_sel != null && !Catalog.ByKey.ContainsKey(_sel.Key)) _sel = null;   // выбранная запись исчезла из каталога
            DropdownPage(page.Id);
            DropdownBegin(page.Id, view.yMax, view.xMax);
            // The detail pane is at most 350 scaled units or 42% of the view.
            float detailW = _sel != null ? Mathf.Min(350f * s, view.width * 0.42f) : 0f;
            Rect main = new Rect(view.x, view.y, view.width - (detailW > 0 ? detailW + 12f * s : 0f), view.height);
            Count(page);
            // Card pages measure against the whole category total. Other pages use the filtered
            // view count.
            int total = page.Type == PgCards ? page.Total : View.Count;
            string title = Translation.T(page.TitleKey);
            DrawPageTitle(new Rect(main.x, main.y, main.width * 0.5f, 30f * s), page, title);
            float y = main.y + 30f * s;
            string desc = PageDesc(page);
            if (desc.Length > 0)
            {
                float h = Mathf.Min(40f * s, Ui.HeightOf(desc, Ui.Sub, main.width - 250f * s));
                Ui.Label(new Rect(main.x, y, main.width - 250f * s, h), desc, Ui.Sub);
                y += h + 4f * s;
            }
            // поиск (только по открытым: пока запись не открыта, её название не гадать)
            Rect srF = new Rect(main.xMax - 230f * s, main.y + 2f * s, 230f * s, 28f * s);
            GUI.SetNextControlName(SearchControl);
            string prev = ps.Search;
            ps.Search = GUI.TextField(srF, ps.Search ?? "", 40, Ui.FieldStyle);
            // The placeholder is painted only while the field is empty and not focused.
            if (String.IsNullOrEmpty(ps.Search) && Event.current.type == EventType.Repaint
                && (GUIUtility.keyboardControl == 0 || GUI.GetNameOfFocusedControl() != SearchControl))
                Ui.Label(new Rect(srF.x + 8f * s, srF.y + 5f * s, srF.width - 16f * s, 20f * s), Translation.T("search_hint"), Ui.Key);
            // Changing the search jumps back to the top.
            if (prev != ps.Search) ps.Scroll = 0f;
            // прогресс-бар справочника
            if (page.Type == PgCards && total > 0)
            {
                Rect bar = new Rect(main.x, y, main.width, 6f * s);
                // The bar shows the discovered fraction, and a 2-unit strip shows the complete
                // fraction. With 200 total, 50 discovered and 20 complete, the bar is 25% full and
                // the strip 10% wide.
                Ui.Bar(bar, (float)page.Discovered / total, Ui.BarFill);
                if (page.Complete > 0)
                    Ui.FillRect(new Rect(bar.x, bar.y + 4f * s, bar.width * page.Complete / total, 2f * s), Ui.Green);
                y += 14f * s;
            }
            // фильтры - в строку с переносом
            DropdownPage(page.Id);
            FlowBegin(main, y);
            if (page.Type != PgInProgress)
            {
                int sf = FlowDropdown(_capState, _stateLabels, ps.StateFilter, "state", ps.StateFilter != 0);
                if (sf >= 0) { ps.StateFilter = sf; ps.Scroll = 0f; }
            }
            if (AnyMods(page))
            {
                int o = FlowDropdown(_capOrigin, _originLabels, ps.Origin, "origin", ps.Origin != 0);
                // The game's own cards hide the mod dropdown, so its filter goes too.
                if (o >= 0) { ps.Origin = o; ps.Scroll = 0f; if (o == 1) ps.ModFilter = null; }
            }
            DrawExtraFilters(page, ps);
            // подгруппа страницы
            if (SubKeys.Count > 1)
            {
                int cur = 0;
                for (int i = 0; i < SubKeys.Count; i++) if (SubKeys[i] == ps.Sub) cur = i + 1;
                int r = FlowDropdown(_capSub, _subChipLabels, cur, "sub", cur != 0);
                if (r >= 0) { ps.Sub = r == 0 ? "" : SubKeys[r - 1]; ps.Scroll = 0f; }
            }
            if (FlowChip(Translation.T("flt_recent"), ps.Recent))
            { ps.Recent = !ps.Recent; ps.Scroll = 0f; }
            if (Store.NewKeys.Count > 0 && FlowChip(_mNew.T("flt_new", Store.NewKeys.Count), ps.OnlyNew))
            { ps.OnlyNew = !ps.OnlyNew; ps.Scroll = 0f; }
            int so = FlowDropdown(_capSort, _sortLabels, ps.Sort, "sort", false);
            if (so >= 0) { ps.Sort = so; ps.Scroll = 0f; }
            if (!page.Wide && FlowChip(Translation.T(Cfg.GridView.Value ? "view_list" : "view_grid"), false))
            { Cfg.GridView.Value = !Cfg.GridView.Value; ps.Scroll = 0f; }
            string shown = _mShown.T("shown_count", View.Count);
            Rect sr = FlowNext(Ui.Measure(shown, Ui.Meta).x + 6f * s);
            Ui.Label(new Rect(sr.x, sr.y + 4f * s, sr.width, sr.height), shown, Ui.Meta);
            y = FlowEnd();
            Rect list = new Rect(main.x, y, main.width, main.yMax - y);
            if (!Catalog.Ready) Ui.Label(new Rect(list.x, list.y + 10f * s, list.width, 30f * s), Translation.T("building"), Ui.Intro);
            else if (View.Count == 0) Ui.Label(new Rect(list.x, list.y + 10f * s, list.width, 60f * s), Translation.T(page.Type == PgFavorites || page.Type == PgGoals ? "empty_marked" : page.Type == TSearch && string.IsNullOrEmpty(ps.Search) ? "search_global_hint" : "empty_list"), Ui.Note);
            else if (page.Wide || (!Cfg.GridView.Value)) DrawRows(list, ps, page);
            else DrawGrid(list, ps);
            if (_sel != null) DrawDetail(new Rect(main.xMax + 12f * s, view.y, detailW, view.height));
            DropdownEnd();
        }

        private static void DrawGrid(Rect list, PageState ps)
        {
            float s = Ui.Scale;
            float gap = 10f * s;
            float sbW = 10f * s;
            // Width is reserved on the right for the scrollbar.
            float w = list.width - sbW;
            const float base_ = 172f;
            const float minW = 148f;
            // As many minimum-width cards fit as possible, but never fewer than one column. At 800
            // wide and scale 1 that is 5 columns of 152.
            int cols = Mathf.Max(1, Mathf.FloorToInt((w + gap) / (minW * s + gap)));
            float cw = (w - gap * (cols - 1)) / cols;
            float ch = base_ * s;
            // This is ceiling division, so a partial last row still counts.
            int rows = (View.Count + cols - 1) / cols;
            // max is 0 when all rows fit.
            float total = rows * (ch + gap), max = Mathf.Max(0f, total - list.height);
            if (_scrollTo != null)
            {
                int i = View.IndexOf(_scrollTo);
                // The target row is placed about 30% down the view. The request is cleared even
                // when the entry is not in the view.
                if (i >= 0) ps.Scroll = Mathf.Clamp((i / cols) * (ch + gap) - list.height * 0.3f, 0f, max);
                _scrollTo = null;
            }
            Event e = Event.current;
            // One wheel step moves 40 scaled units. Using the event stops other controls from
            // scrolling as well.
            if (e.type == EventType.ScrollWheel && list.Contains(e.mousePosition)) { ps.Scroll += e.delta.y * 40f * s; e.Use(); }
            ps.Scroll = Mathf.Clamp(ps.Scroll, 0f, max);
            GUI.BeginGroup(list);
            float stepY = ch + gap;
            // Only rows that overlap the visible area are drawn.
            int first = Mathf.Max(0, Mathf.FloorToInt(ps.Scroll / stepY));
            int last = Mathf.Min(rows - 1, Mathf.FloorToInt((ps.Scroll + list.height) / stepY));
            for (int r = first; r <= last; r++)
                for (int c = 0; c < cols; c++)
                {
                    int i = r * cols + c;
                    if (i >= View.Count) break;
                    // Positions are relative to the group and shifted up by the scroll offset.
                    DrawCard(new Rect(c * (cw + gap), r * (ch + gap) - ps.Scroll, cw, ch), View[i]);
                }
            Ui.Scrollbar(new Rect(0, 0, list.width, list.height), ps.Scroll, max, total);
            GUI.EndGroup();
        }

    }
}
