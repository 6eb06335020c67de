/*
 * Builds and draws three scrollable information pages of the panel: the world, the player's skills
 * and boss powers, and the library of read texts. It also holds the static caches that the panel's
 * other pages keep between frames. Each Draw method compares a signature from PageSig with the
 * page's stored Sig, and only when they differ does it call its Build method, which refills the
 * page's row list from the catalog, Store, the live Player and game singletons. DrawInfoPage then
 * lays those rows out by their Kind, handles wheel scrolling and clicks, and measures the total
 * height that the next frame uses to clamp the scroll. Clicking a library row changes the shared
 * _libOpen id and resets the library's Sig, so the rows are rebuilt with that text expanded.
 */
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SteamAD
{
    internal sealed partial class Panel : MonoBehaviour
    {
        static float _ddRight = float.MaxValue;
        static int _ddPick = -1;

        static readonly Dictionary<string, Dictionary<string, string>> DdTexts =
               new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        static int _ddTextsVersion = -1;
        static int _pageIndex = -1;
        static string _toast = "";
        static readonly List<PageDef> Pages = new List<PageDef>();
        /// <summary>
        /// Page state is looked up by page key with ordinal comparison, so keys that differ only in
        /// case or culture rules stay separate entries.
        /// </summary>
        static readonly Dictionary<string, PageState> States = new Dictionary<string, PageState>(StringComparer.Ordinal);

        /// <summary>
        /// Maps each page key to the icon spec for its tab. A value starting with "p:" has the same
        /// form that the world rows pass to Art.Spec for the cartography table.
        /// </summary>
        static readonly Dictionary<string, string> PageIcons = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "overview", "Coins" }, { "search", "Wishbone" },
            { "steam", "TrophyDragonQueen" },
            { "biomes", "Wood" }, { "creatures", "TrophyBoar" }, { "traits", "TrophySkeleton" },
            { "bosses", "TrophyEikthyr" }, { "places", "CryptKey" },
            { "events", "Thunderstone" }, { "traders", "YmirRemains" },
            { "nature", "Raspberry" }, { "materials", "Bronze" }, { "food", "CookedMeat" }, { "equipment", "SwordIron" },
            { "fish", "Fish1" }, { "trophies", "TrophyFrostTroll" }, { "recipes", "p:piece_workbench" }, { "pieces", "Hammer" },
            { "world", "p:piece_cartographytable" },
            { "stats", "Tankard" }, { "skills", "AxeBronze" }, { "library", "Feathers" }, { "diary", "DeerHide" },
            { "favorites", "Amber" }, { "goals", "Crystal" },
            { "missing", "BoneFragments" }, { "settings", "BronzeNails" }, { "notifications", "Ruby" },
            { "integration", "SurtlingCore" },
        };

        static int _modsCount = -1;
        static int _modsCountVersion = -1;
        static int _headerSubVersion = -1;

        static readonly List<Entry> View = new List<Entry>();
        static string _sigPage = "";
        static string _sigSub = "";
        static string _sigSearch = "";
        static int _sigState = -1;
        static int _sigOrigin = -1;
        static int _sigSort = -1;
        static int _sigVersion = -1;
        static int _sigExtra = -1;
        /// <summary>
        /// RecentKeys compares ordinally, like the other string-keyed caches here, so lookups never
        /// depend on the current culture.
        /// </summary>
        static readonly HashSet<string> RecentKeys = new HashSet<string>(StringComparer.Ordinal);

        // Formatting that otherwise runs every frame for the card pages, hints and detail
        // facts, and these strings only change when their inputs do.
        static readonly TextMemo _mNew = new TextMemo();
        static readonly TextMemo _mShown = new TextMemo();
        static readonly TextMemo _mOrigin = new TextMemo();
        static readonly TextMemo _mStation = new TextMemo();
        static readonly TextMemo _mHintBtn = new TextMemo();
        static readonly TextMemo _mHint1 = new TextMemo();
        static readonly TextMemo _mHint2 = new TextMemo();
        static readonly TextMemo _mHint3 = new TextMemo();
        static readonly TextMemo _mSteps = new TextMemo();
        static readonly TextMemo _mFirst = new TextMemo();
        static readonly TextMemo _mEnd = new TextMemo();
        static readonly TextMemo _mStars = new TextMemo();
        static readonly TextMemo _mBiomes = new TextMemo();
        static readonly TextMemo _mCount = new TextMemo();

        static readonly Dictionary<int, Entry> BiomeEntries = new Dictionary<int, Entry>();
        static int _biomeEntriesVersion = -1;

        /// <summary>
        /// The St flags in a fixed sequence: sighting and combat first, then taming, item use,
        /// places and people, and finally altars, summoning and powers.
        /// </summary>
        internal static readonly St[] StepOrder =
        {
            St.Seen, St.Defeated, St.Trophy,
            St.Tamed, St.Bred, St.Ridden,
            St.Obtained, St.Crafted, St.Consumed, St.Learned, St.Ingredients, St.Built,
            St.Picked, St.Entered, St.Met, St.Unlocked,
            St.Vegvisir, St.Altar, St.Summoned,
            St.PowerUsed, St.Maxed,
        };

        static readonly Dictionary<int, string> StepNames = new Dictionary<int, string>();
        static int _stepNamesVersion = -1;

        static readonly List<string> SubKeys = new List<string>();
        static readonly List<string> SubLabels = new List<string>();
        static string _subPage = "";
        static int _subVersion = -1;
        static string[] _subChipLabels = new string[0];

        static readonly List<int> BiomeValues = new List<int>();
        static readonly List<string> BiomeNames = new List<string>();
        static int _biomeChipsSig = -1;

        static int _modLabelsSig = -1, _kindLabelsSig = -1, _stageLabelsSig = -1;
        static int _chipTextVersion = -1;

        static readonly Dictionary<int, string> BiomeLists = new Dictionary<int, string>();
        static int _biomeListsVersion = -1;

        static readonly Dictionary<string, List<Entry>> _usedIn = new Dictionary<string, List<Entry>>();
        static readonly Dictionary<string, List<Entry>> _droppedBy = new Dictionary<string, List<Entry>>();
        static int _linkCacheVersion = -1;

        static readonly TextMemo _mOvComp = new TextMemo();
        static readonly TextMemo _mOvSteam = new TextMemo();
        static readonly TextMemo _mOvNew = new TextMemo();
        static readonly TextMemo _mAchCounts = new TextMemo();
        static readonly TextMemo _mAchStatus = new TextMemo();
        static readonly TextMemo _mAchPct = new TextMemo();
        static readonly TextMemo _mStatsIntro = new TextMemo();
        static readonly TextMemo _mAboutTitle = new TextMemo();
        static readonly TextMemo _mAboutBy = new TextMemo();
        static readonly TextMemo _mRevealed = new TextMemo();
        static readonly TextMemo _mKeyDesc = new TextMemo();
        static readonly TextMemo _mKeyBtn = new TextMemo();

        /// <summary>
        /// An entry paired with how far along it is (Fraction) and a preformatted text of its
        /// steps.
        /// </summary>
        sealed class NextUp { internal Entry E; internal float Fraction; internal string Steps; }

        static readonly List<NextUp> Next = new List<NextUp>();
        static int _ovVersion = -1;

        /// <summary>
        /// One row of per-origin totals, keyed by mod; Total, Disc and Comp are counts, and Text is
        /// the finished line.
        /// </summary>
        sealed class OriginRow { internal string ModKey; internal string Label = ""; internal int Total, Disc, Comp; internal string Text; }
        static readonly List<OriginRow> OriginRows = new List<OriginRow>();

        static readonly List<AchInfo> AchView = new List<AchInfo>();
        static int _achSig = -1;
        static int _achSigFilter = -1;

        sealed class StatGroup { internal string TitleKey; internal string[] Names; internal int[] Units; }
        sealed class TopItem { internal string Label; internal float Value; internal string ValueText; }
        sealed class StatLine { internal string Title; internal string L1, V1, L2, V2; internal bool D1, D2, Gap; }

        // What the Stats and Diary pages show, rebuilt only when their inputs change.
        static readonly List<StatLine> _statLines = new List<StatLine>();
        /// <summary>
        /// Starts at int.MinValue so that it differs from the first signature it is compared
        /// against.
        /// </summary>
        static int _statSig = int.MinValue;

        // One row of the diary.
        struct DiaryRow { internal Entry E; internal bool Done; internal string Date; internal string Text; }
        static readonly List<DiaryRow> DiaryRows = new List<DiaryRow>();
        static int _diarySig = int.MinValue;

        static int _topSig = -1;

        static int _pageLabelsVersion = -1;

        /// <summary>
        /// ScaleSteps and ScaleLabels are parallel: the label at index i names the factor at index
        /// i, so both must keep the same length.
        /// </summary>
        static readonly float[] ScaleSteps = { 0.85f, 1f, 1.15f, 1.3f };
        static readonly string[] ScaleLabels = { "85%", "100%", "115%", "130%" };

        static int _ntVersion = -1;

        // What the world, skills and library pages show - the player's own world,
        // skills and powers, and the texts read.
        static readonly InfoPage WorldPage = new InfoPage();
        static readonly InfoPage SkillPage = new InfoPage();
        static readonly InfoPage LibPage = new InfoPage();
        static string _libOpen = "";
        static float _mapPct = -1f;
        /// <summary>
        /// Per-page row list plus scroll state. Height is measured while drawing and used by the
        /// next frame to clamp Scroll. Sig is the signature the rows were built from, and writing
        /// int.MinValue back into it is how the library click asks for a rebuild.
        /// </summary>
        sealed class InfoPage { internal float Scroll; internal float Height; internal readonly List<InfoRow> Rows = new List<InfoRow>(); internal int Sig = int.MinValue; }
        /// <summary>
        /// One layout row whose Kind picks the drawing in DrawInfoPage: 0 is a gold heading, 1 a
        /// plain line, 2 a line with a bar filled to Frac, 3 a wrapped note, 4 a clickable library
        /// row identified by Id, and 5 a gold line with a map button for Pos when CanMap is set.
        /// </summary>
        sealed class InfoRow { internal int Kind; internal string Label = "", Value = ""; internal string Id = ""; internal Vector3 Pos; internal bool CanMap; internal float Frac; internal bool Dim, Hidden; internal Sprite Icon; internal Entry E; }
        static readonly TextMemo _mWorldIntro = new TextMemo();
        /// <summary>
        /// WorldBosses, WorldBossKeys and BossPowerStats are parallel arrays read with the same
        /// index, so they must keep one length and one boss order.
        /// </summary>
        static readonly string[] WorldBosses =
        {
            "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader"
        };
        static readonly string[] WorldBossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };
        static readonly string[] BossPowerStats =
        {
            "UsePowerEikthyr", "UsePowerElder", "UsePowerBonemass", "UsePowerModer",
            "UsePowerYagluth", "UsePowerQueen", "UsePowerAshlands"
        };

        /// <summary>
        /// Draws the title and intro, then every row of the page inside a clipped group shifted up
        /// by the scroll offset. Row y positions are accumulated in the same pass that draws them,
        /// so each row's height is decided here rather than stored on the row.
        /// </summary>
        static void DrawInfoPage(Rect view, string titleKey, string intro, InfoPage page)
        {
            float s = Ui.Scale;
            List<InfoRow> rows = page.Rows;
            DrawPageTitle(new Rect(view.x, view.y, view.width, 30f * s), null, Translation.T(titleKey));
            Ui.Label(new Rect(view.x, view.y + 32f * s, view.width, 20f * s), intro, Ui.Sub);

            Rect area = new Rect(view.x, view.y + 60f * s, view.width, view.height - 60f * s);
            Event e = Event.current;
            // A wheel event is consumed only when the pointer is over the row area; each wheel
            // unit scrolls 35 pixels times the UI scale.
            if (e.type == EventType.ScrollWheel && area.Contains(e.mousePosition))
            {
                page.Scroll += e.delta.y * 35f * s;
                e.Use();
            }
            // Clamping uses the height measured on the previous frame. After a rebuild the first
            // frame may clamp against stale content, and the next one corrects it.
            float max = Mathf.Max(0f, page.Height - area.height);
            page.Scroll = Mathf.Clamp(page.Scroll, 0f, max);

            GUI.BeginGroup(area);
            float w = area.width - 14f * s;
            float row = 30f * s;
            // Rows are placed in group-local coordinates. Starting at minus the scroll offset puts
            // row 0 above the visible area once the page has been scrolled.
            float y = -page.Scroll;
            float top = y;
            for (int i = 0; i < rows.Count; i++)
            {
                InfoRow it = rows[i];
                switch (it.Kind)
                {
                    case 0:
                        y += 6f * s;
                        Ui.Label(new Rect(0f, y, w, 22f * s), it.Label, Ui.GoldText);
                        y += 28f * s;
                        break;
                    case 1:
                        // Plain and bar rows are drawn only when they overlap the visible band.
                        // Their height is still added, so the rows below keep their positions.
                        if (y + row >= 0f && y <= area.height) InfoLine(new Rect(0f, y, w, row), it, false);
                        y += row + 3f * s;
                        break;
                    case 2:
                        if (y + row >= 0f && y <= area.height)
                        {
                            Rect fr = new Rect(0f, y, w, row);
                            InfoLine(fr, it, false);
                            // The bar turns green once Frac reaches 1; a Frac above 1 still fills
                            // only the full width because of the clamp.
                            Ui.Bar(new Rect(fr.x + 1f, fr.yMax - 5f * s, fr.width - 2f, 4f * s), Mathf.Clamp01(it.Frac), it.Frac >= 1f ? Ui.Green : Ui.BarFill);
                        }
                        y += row + 3f * s;
                        break;
                    case 3:
                        {
                            // A note grows to fit its wrapped text, so long library texts push
                            // every later row down by their measured height.
                            float note = Ui.HeightOf(it.Label, Ui.Note, w - 8f * s);
                            Ui.Label(new Rect(4f * s, y, w - 8f * s, note), it.Label, Ui.Note);
                            y += note + 8f * s;
                            break;
                        }
                    case 5:
                        {
                            Rect tr = new Rect(0f, y, w, row);
                            string bl = Translation.T("lib_map");
                            float bw = Mathf.Max(150f * s, Ui.Measure(bl, Ui.BtnText).x + 30f * s);
                            Ui.Label(new Rect(tr.x + 4f * s, tr.y, tr.width - bw - 16f * s, tr.height), it.Label, Ui.GoldText);
                            // The map button is at least 150 pixels (scaled) wide, or wider if its
                            // label needs it; the label to its left is narrowed by the same width.
                            if (it.CanMap && Ui.Button(new Rect(tr.xMax - bw, tr.y + 1f * s, bw, tr.height - 2f * s), bl, Ui.Action.Primary, true)) ShowOnMap(it.Pos);
                            y += row + 10f * s;
                            break;
                        }
                    case 4:
                        {
                            Rect r = new Rect(0f, y, w, row);
                            // The open state is read before the click is handled, so this frame
                            // draws the gold marker as it was before the toggle.
                            bool opn = _libOpen == it.Id;
                            InfoLine(r, it, r.Contains(e.mousePosition));
                            if (opn) Ui.FillRect(new Rect(r.x, r.y, 4f * s, r.height), Ui.Gold);
                            // Clicking the open row closes it by clearing _libOpen; clicking any
                            // other row opens that one, so at most one text is expanded at a time.
                            if (GUI.Button(r, GUIContent.none, Ui.Hit))
                            {
                                _libOpen = opn ? "" : it.Id;
                                // Resetting the signature makes DrawLibrary rebuild the rows on
                                // its next call, inserting or removing the text and place rows
                                // under this entry.
                                LibPage.Sig = int.MinValue;
                            }
                            y += row + 3f * s;
                        }
                        break;
                }
            }
            // The measured height covers all rows plus a 16-pixel scaled margin, whether or not
            // they were visible.
            page.Height = y - top + 16f * s;
            // The scrollbar is drawn inside the group, so its rect starts at the group origin.
            Ui.Scrollbar(new Rect(0f, 0f, area.width, area.height), page.Scroll, max, page.Height);
            GUI.EndGroup();
        }

        // Closes the panel, shows the place on the map and pings it into chat.
        internal static void ShowOnMap(Vector3 pos)
        {
            Close();
            // Each call has its own try, so a failure in the minimap call does not stop the chat
            // ping.
            try { if (Minimap.instance != null) Minimap.instance.ShowPointOnMap(pos); } catch { }
            try { if (Chat.instance != null) Chat.instance.SendPing(pos); } catch { }
        }

        /// <summary>
        /// Builds the key form used in Store.WorldPlaces; for example, prefix "biome" and name "X"
        /// give "biome:X".
        /// </summary>
        internal static string WorldKey(string prefix, string name) { return prefix + ":" + name; }

        // Percentage of the world map already revealed by exploring.
        static float MapExplored()
        {
            // The result is cached for 10 seconds of unscaled time. Until one computation
            // succeeds, _mapPct stays below zero and every call tries again.
            if (Time.unscaledTime < _mapNext && _mapPct >= 0f) return _mapPct;
            _mapNext = Time.unscaledTime + 10f;
            try
            {
                Minimap m = Minimap.instance;
                // The explored-pixel bit array is read through RF.Obj, and any other type or a
                // missing minimap leaves the cached value unchanged.
                BitArray bits = m != null ? RF.Obj(m, "m_explored") as BitArray : null;
                if (bits == null) return _mapPct;
                // Bits are packed into 32-bit words, rounding up; for example, 100 bits need (100
                // + 31) / 32 = 4 ints. The buffer is reused while that count stays the same.
                int words = (bits.Length + 31) / 32;
                if (_mapWords == null || _mapWords.Length != words) _mapWords = new int[words];
                int[] data = _mapWords;
                bits.CopyTo(data, 0);
                long count = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    uint v = (uint)data[i];
                    if (v == 0) continue;
                    // A parallel bit count: first per 2-bit pair, then per 4-bit nibble, then per
                    // byte. Multiplying by 0x01010101 sums the four byte counts into the top byte,
                    // which the shift by 24 extracts, so a word of 0xFF adds 8.
                    v = v - ((v >> 1) & 0x55555555);
                    v = (v & 0x33333333) + ((v >> 2) & 0x33333333);
                    count += ((v + (v >> 4) & 0x0F0F0F0F) * 0x01010101) >> 24;
                }
                // A pixel size that is zero or negative falls back to 12.
                double size = m.m_pixelSize > 0f ? m.m_pixelSize : 12.0;
                // Fraction of the whole world (its area in minimap pixels), capped at 100%.
                double total = Math.PI * (10000.0 / size) * (10000.0 / size);
                // With size 12 the world disc has a radius of about 833.3 pixels and an area of
                // about 2,181,662 pixels, so 218,166 explored bits give 10%.
                _mapPct = (float)Math.Min(1.0, count / total);
            }
            catch { }
            return _mapPct;
        }

        static void BuildWorldRows()
        {
            List<InfoRow> r = WorldPage.Rows;
            r.Clear();
            // When world tracking is off, a note explaining the setting is placed first, and the
            // rows below are still built from whatever is stored.
            if (!Cfg.TrackWorld.Value) r.Add(RNote(Translation.T("set_trackworld_desc")));

            r.Add(RSec(Translation.T("wd_explore")));
            float mp = MapExplored();
            {
                // A map fraction below zero shows "-" with an empty bar; the row is dimmed while
                // nothing is explored or the value is unknown.
                InfoRow row = RBar(Translation.T("wd_map"), mp >= 0f ? Pct(mp) : "-", Mathf.Max(0f, mp), mp <= 0f);
                row.Icon = Art.Spec("p:piece_cartographytable");
                r.Add(row);
            }
            int biomesTotal = 0, biomesSeen = 0, placesFound = 0, placesTotal = 0, traders = 0;
            for (int i = 0; i < Catalog.All.Count; i++)
            {
                Entry e = Catalog.All[i];
                if (e.Kind != Kind.Biome) continue;
                biomesTotal++;
                // A biome counts as seen when its "biome:" key is in the stored world places; for
                // example, 3 of 9 gives "3 / 9" and a bar at one third.
                if (Store.WorldPlaces.Contains(WorldKey("biome", e.Prefab))) biomesSeen++;
            }
            if (biomesTotal > 0)
            {
                InfoRow row = RBar(Translation.T("wd_biomes"), biomesSeen + " / " + biomesTotal, (float)biomesSeen / biomesTotal, biomesSeen == 0);
                row.Icon = Art.Spec("Wood");
                r.Add(row);
            }
            foreach (string k in Store.WorldPlaces.Set)
            {
                // A mod's place counts only while mods are shown, as in the total below.
                if (k.StartsWith("loc:", StringComparison.Ordinal))
                {
                    // Substring(4) drops the "loc:" prefix to find the catalog place. A stored
                    // place with no catalog entry still counts as found.
                    if (Cfg.ShowMods.Value || !Catalog.PlaceByPrefab.TryGetValue(k.Substring(4), out Entry pe) || !pe.Mod) placesFound++;
                }
                else if (k.StartsWith("trader:", StringComparison.Ordinal)) traders++;
            }
            // Place entries live in the catalog; places from mods only count
            // while mods are shown.
            for (int i = 0; i < Catalog.All.Count; i++)
                if (Catalog.All[i].Kind == Kind.Place && (!Catalog.All[i].Mod || Cfg.ShowMods.Value)) placesTotal++;
            {
                // With no places in the catalog the bar stays empty instead of dividing by zero.
                InfoRow row = RBar(Translation.T("wd_places"), placesFound + " / " + placesTotal, placesTotal > 0 ? (float)placesFound / placesTotal : 0f, placesFound == 0);
                row.Icon = Art.Spec("CryptKey");
                r.Add(row);
            }
            {
                InfoRow row = RVal(Translation.T("wd_traders"), traders.ToString(CultureInfo.InvariantCulture), traders == 0);
                row.Icon = Art.Spec("Coins");
                r.Add(row);
            }
            r.Add(RNote(Translation.T("wd_map_note")));

            r.Add(RSec(Translation.T("wd_bosses")));
            // Only these five boss steps make up a boss's progress; other steps the entry has are
            // left out of the count.
            St[] steps = { St.Vegvisir, St.Altar, St.Summoned, St.Defeated, St.PowerUsed };
            for (int i = 0; i < WorldBosses.Length; i++)
            {
                Entry e;
                if (!Catalog.CreatureByPrefab.TryGetValue(WorldBosses[i], out e)) continue;
                // A boss whose global key is set counts as defeated and is
                // revealed by that too.
                bool defeated = false;
                // If reading the global key fails, the boss is treated as not defeated.
                try { defeated = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(WorldBossKeys[i]); } catch { }
                bool shown = Shown(e) || defeated;
                int need = 0, got = 0;
                for (int j = 0; j < steps.Length; j++)
                {
                    // Steps are bit flags: a step counts toward the total only if it is in
                    // Applicable, and as done only if it is also in Done. For example, five
                    // applicable steps with two done give "2 / 5" and a bar at 0.4.
                    if ((e.Applicable & steps[j]) == 0) continue;
                    need++;
                    if ((e.Done & steps[j]) != 0) got++;
                }
                // An unseen, undefeated boss shows "???" and is marked Hidden, and the row is
                // dimmed.
                string nm = shown ? Names.Of(e) : "???";
                string status = defeated ? Translation.T("wd_boss_dead") : Translation.T("wd_boss_alive");
                InfoRow row = RBar(nm + "  -  " + status, got + " / " + need, need > 0 ? (float)got / need : 0f, !shown);
                row.E = e;
                row.Hidden = !shown;
                r.Add(row);
            }
            r.Add(RNote(Translation.T("wd_boss_note")));
        }

        static void DrawWorld(Rect view, PageDef page)
        {
            // Rebuilds whenever something in it moves - exploring reveals map,
            // finding a new trader is a new key.
            int sig = PageSig(Store.WorldPlaces.Count, 2f);
            if (sig != WorldPage.Sig) { WorldPage.Sig = sig; BuildWorldRows(); }
            // Without a network instance the world name passed into the intro is empty.
            string nm = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            DrawInfoPage(view, "pg_world", _mWorldIntro.T("wd_intro", nm, null), WorldPage);
        }

        // -------- Skills and powers ------------------------------------------
        static void BuildSkillRows()
        {
            List<InfoRow> r = SkillPage.Rows;
            r.Clear();
            Player p = Player.m_localPlayer;

            r.Add(RSec(Translation.T("sk_skills")));
            try
            {
                Skills skills = p != null ? p.GetSkills() : null;
                List<Skills.Skill> l = skills != null ? skills.GetSkillList() : null;
                if (l != null)
                {
                    // The game's list is copied before sorting, so its own order is not changed;
                    // skills are shown from highest to lowest level.
                    List<Skills.Skill> sorted = new List<Skills.Skill>(l);
                    sorted.Sort(delegate (Skills.Skill a, Skills.Skill b) { return b.m_level.CompareTo(a.m_level); });
                    for (int i = 0; i < sorted.Count; i++)
                    {
                        Skills.Skill sk = sorted[i];
                        if (sk == null || sk.m_info == null) continue;
                        // The name key is "$skill_" plus the lower-case skill enum name, with the
                        // humanized enum name as the fallback text.
                        string key = "$skill_" + sk.m_info.m_skill.ToString().ToLowerInvariant();
                        // The level is shown rounded to a whole number out of 100, the bar is
                        // level / 100, and skills below level 1 are dimmed.
                        InfoRow row = RBar(GameAccess.Name(key, GameAccess.Humanize(sk.m_info.m_skill.ToString())),
                            sk.m_level.ToString("0", CultureInfo.InvariantCulture) + " / 100", sk.m_level / 100f, sk.m_level < 1f);
                        row.Icon = sk.m_info.m_icon;
                        r.Add(row);
                    }
                }
            }
            catch { }

            r.Add(RSec(Translation.T("sk_powers")));
            for (int i = 0; i < WorldBosses.Length; i++)
            {
                Entry e;
                if (!Catalog.CreatureByPrefab.TryGetValue(WorldBosses[i], out e)) continue;
                float uses;
                // A missing usage stat leaves uses at 0.
                PlayerView.General.TryGetValue(BossPowerStats[i], out uses);
                bool shown = Shown(e) || uses > 0f;
                // The use count is truncated to an int for display, and the row is dimmed until
                // the power has been used at least once.
                InfoRow row = RVal(shown ? Names.Of(e) : "???", Translation.T("sk_uses", (int)uses), !shown || uses <= 0f);
                if (shown) row.E = e;
                r.Add(row);
            }
        }

        static void DrawSkills(Rect view, PageDef page)
        {
            int sig = PageSig(PlayerView.Version, 2f);
            if (sig != SkillPage.Sig) { SkillPage.Sig = sig; BuildSkillRows(); }
            DrawInfoPage(view, "pg_skills", Translation.T("sk_intro"), SkillPage);
        }

        // -------- The library --------------------------------------------------
        // The texts the game keeps as known on the Player, together with the
        // texts remembered as read.
        static void BuildLibraryRows()
        {
            List<InfoRow> r = LibPage.Rows;
            r.Clear();
            Player p = Player.m_localPlayer;
            // all and titles are parallel lists: index i of titles is the display title of all[i],
            // and the sort below orders indexes into both.
            List<KeyValuePair<string, string>> all = new List<KeyValuePair<string, string>>();
            List<string> titles = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Known texts, deduplicated by the text itself.
            try
            {
                List<KeyValuePair<string, string>> kt = p != null ? p.GetKnownTexts() : null;
                if (kt != null) for (int i = 0; i < kt.Count; i++)
                    {
                        // Texts are deduplicated by content, and a null text counts as an empty
                        // one. Known texts are added first, so a read text with the same content
                        // is skipped later.
                        if (!seen.Add(kt[i].Value ?? "")) continue;
                        all.Add(kt[i]);
                        string t = GameAccess.Localize(kt[i].Key);
                        // When localizing the key yields nothing, the raw key is the title.
                        titles.Add(string.IsNullOrEmpty(t) ? kt[i].Key : t);
                    }
            }
            catch { }

            // Texts remembered as read, stored as "place|text" and deduplicated
            // by the text.
            foreach (string key in Store.ReadTexts.Set)
            {
                // The key is split at the first '|', so the text part may itself contain '|'. Keys
                // without a bar are ignored.
                int bar = key.IndexOf('|');
                if (bar < 0) continue;
                string place = key.Substring(0, bar), text = key.Substring(bar + 1);
                if (text.Length == 0 || !seen.Add(text)) continue;
                // Read texts get the id "rune:" plus their text, while known texts keep their game
                // key; _libOpen is compared against these ids.
                all.Add(new KeyValuePair<string, string>("rune:" + text, text));
                string title = place.Length > 0 ? GameAccess.Localize(place) : "";
                // A title counts as missing when localizing the place gives nothing or returns the
                // place unchanged.
                bool auto = string.IsNullOrEmpty(title) || title == place;
                if (auto)
                {
                    // No real title - the first line of the text stands in as one.
                    string line = GameAccess.Localize(text).Replace("\n", " ").Trim();
                    title = line.Length > 60 ? line.Substring(0, 57).TrimEnd() + "..." : line;
                }
                titles.Add(title);
            }

            // Sorted by title.
            int[] order = new int[all.Count];
            // Indexes are sorted rather than the lists, so all and titles stay aligned; titles
            // compare case-insensitively in the current culture.
            for (int i = 0; i < order.Length; i++) order[i] = i;
            Array.Sort(order, delegate (int a, int b)
            {
                return string.Compare(titles[a], titles[b], StringComparison.CurrentCultureIgnoreCase);
            });

            r.Add(RSec(Translation.T("lib_texts", all.Count)));
            // With no texts, only the heading with count 0 and a note are shown.
            if (all.Count == 0) r.Add(RNote(Translation.T("lib_none")));
            Sprite sp = Art.Spec("Feathers");
            for (int k = 0; k < order.Length; k++)
            {
                int i = order[k];
                // Only the row whose id equals _libOpen is expanded, and its value shows "-"
                // instead of "+".
                bool open = _libOpen == all[i].Key;
                InfoRow row = new InfoRow();
                row.Kind = 4; row.Label = titles[i]; row.Value = open ? "-" : "+"; row.Id = all[i].Key; row.Icon = sp;
                r.Add(row);
                if (open)
                {
                    r.Add(RNote(GameAccess.Localize(all[i].Value)));
                    // Where and when the text was read, if that is known.
                    Store.TextPlace tp = Store.TextPlaceOf(all[i].Value);
                    if (tp.Known)
                    {
                        // Stored minutes are counted from a fixed base date and shown as a local
                        // short date; zero minutes give an empty date.
                        string when = tp.Minutes > 0 ? new DateTime(2020, 1, 1).AddMinutes(tp.Minutes).ToLocalTime().ToString("d", CultureInfo.CurrentCulture) : "";
                        // The biome recorded where the text was read.
                        string bm = tp.Biome != Heightmap.Biome.None ? GameAccess.Name("$biome_" + tp.Biome.ToString().ToLowerInvariant(), GameAccess.Humanize(tp.Biome.ToString())) : "";
                        InfoRow fr = new InfoRow();
                        fr.Kind = 5;
                        // A text read in another world gets only the date. Otherwise the label
                        // names the biome when one was recorded, or just the date.
                        fr.Label = !tp.SameWorld ? Translation.T("lib_other_world", when)
                            : (bm.Length > 0 ? Translation.T("lib_found", bm, when) : Translation.T("lib_found_when", when));
                        // The map button appears only for texts from the current world that have a
                        // stored position.
                        fr.CanMap = tp.SameWorld && tp.HasPos;
                        fr.Pos = tp.Pos;
                        r.Add(fr);
                    }
                }
            }
        }

        static void DrawLibrary(Rect view, PageDef page)
        {
            // The open text's id is part of the signature, so opening or closing a text rebuilds
            // the rows even without the reset done on click.
            int sig = PageSig(_libOpen.GetHashCode(), 5f);
            if (sig != LibPage.Sig) { LibPage.Sig = sig; BuildLibraryRows(); }
            DrawInfoPage(view, "pg_library", Translation.T("lib_intro"), LibPage);
        }
    }
}
