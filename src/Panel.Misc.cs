/*
 * Draws three pages of an in-game panel with Unity's immediate-mode GUI: Steam achievements as a
 * filtered, scrolling card list with an optional detail pane, player statistics as two-column rows
 * with top kill and craft lists, and a page of detected companion mods with a credits card.
 * Drawing runs on every GUI event, so the costly work is cached in static fields and rebuilt only
 * when a combined version signature changes. That work covers filtering and sorting achievements,
 * building stat lines and ranking top items. Scroll offsets are also static, clamped on each pass
 * against the content height, and only rows inside the visible area are drawn. Clicking an
 * achievement card stores it in _selAch, which makes the same method lay out and draw the detail
 * pane beside the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace SteamAD
{
    /// <summary>The achievements, statistics and integration pages of the panel.</summary>
    internal sealed partial class Panel : MonoBehaviour
    {
        /// <summary>
        /// Lays out the title, the unlock summary, the cheat note, two filter dropdowns and the
        /// virtualised card list. The detail pane is added when an achievement is selected.
        /// </summary>
        private static void DrawAchievements(Rect view, PageDef page)
        {
            float S = Ui.Scale;
            PageState state = StateOf(page.Id);
            // Refresh is only tried when data is missing, and it may still leave the data not
            // ready, so readiness is tested again below.
            if (!AchData.Ready) AchData.Refresh();
            DrawPageTitle(new Rect(view.x, view.y, view.width * 0.5f, 30 * S), page, Translation.T("pg_steam"));

            float y0 = view.y + 32 * S;
            if (!AchData.Ready)
            {
                // With no achievement data the page shows a note and returns before any dropdown
                // bracket is opened, so DropdownEnd is not needed on this path.
                Ui.Label(new Rect(view.x, y0, view.width, 40 * S), Translation.T("ach_none"), Ui.Note);
                return;
            }

            // The detail pane exists only while an achievement is selected and takes the smaller
            // of 360*S and 44% of the view. Example: S=1 and width 1000 give min(360, 440) = 360,
            // so the list column gets 1000 - 372 = 628.
            float detailW = _selAch != null ? Mathf.Min(360f * S, view.width * 0.44f) : 0f;
            Rect col = new Rect(view.x, y0, view.width - (detailW > 0 ? detailW + 12 * S : 0f), view.yMax - y0);

            // counter summary + progress bar
            Ui.Label(new Rect(col.x, col.y, col.width, 20 * S), _mAchCounts.T("ach_counts", AchData.UnlockedCount, AchData.All.Count, 0), Ui.Sub);
            float y = col.y + FlowH * S;
            // An empty achievement list would divide by zero, so it shows an empty bar instead.
            Ui.Bar(new Rect(col.x, y, col.width, 6 * S), AchData.All.Count == 0 ? 0f : (float)AchData.UnlockedCount / AchData.All.Count, Ui.Green);
            y += 16 * S;

            // a flag says this world can no longer count for Steam achievements - say why (checked about once a second)
            if (Time.unscaledTime >= _achCheckAt)
            {
                // Unscaled time keeps the throttle running while the game is paused. A throwing
                // check counts as not cheated, so the page still draws.
                _achCheckAt = Time.unscaledTime + 1f;
                try { _achCheated = Achievements.IsCheatedAtAll(); } catch { _achCheated = false; }
                try { _achWorld = Achievements.IsWorldCheated(); } catch { _achWorld = false; }
            }
            bool blocked = _achCheated || _achWorld;
            // When both flags are set, the cheats reason is the one shown.
            string note = blocked ? _mAchStatus.T("ach_blocked", Translation.T(_achCheated ? "ach_why_cheats" : "ach_why_world")) : Translation.T("ach_open");
            float noteH = Ui.HeightOf(note, Ui.Meta, col.width);
            Ui.Label(new Rect(col.x, y, col.width, noteH), note, blocked ? Ui.ErrorText : Ui.OkText);
            y += noteH + 6 * S;

            // The label and chip caches must exist before FlowDropdown reads _achLabels and
            // _achSecretLabels. DropdownBegin opens a bracket that DropdownEnd closes at the very
            // end of the method.
            EnsurePageLabels();
            EnsureChipTexts();
            DropdownPage(page.Id);
            DropdownBegin(page.Id, view.yMax, view.xMax);
            FlowBegin(col, y);                                           // the dropdowns share one row below the progress line
            // FlowDropdown returns a negative value when nothing was picked. The last argument is
            // true only when the filter differs from its default of 0.
            int pick = FlowDropdown(_capState, _achLabels, state.AchFilter, "achstate", state.AchFilter != 0);
            // A new filter resets the scroll to the top, because the old offset may exceed the
            // shorter list.
            if (pick >= 0) { state.AchFilter = pick; _achScroll = 0f; }
            pick = FlowDropdown(_capSecret, _achSecretLabels, state.AchSecret, "achsecret", state.AchSecret != 0);
            if (pick >= 0) { state.AchSecret = pick; _achScroll = 0f; }
            y = FlowEnd();

            // the list: one card per achievement, in a scrolling area clipped to the panel
            int ver = AchData.Version * 31 + Translation.Version + Cfg.Spoilers.Value;
            // Packs both filters into one number, e.g. filter 3 and secret 2 give 26. The values
            // stay distinct while AchSecret is below 8.
            int fsig = state.AchFilter * 8 + state.AchSecret;
            if (ver != _achSig || fsig != _achSigFilter)
            {
                _achSig = ver; _achSigFilter = fsig;
                AchView.Clear();
                for (int i = 0; i < AchData.All.Count; i++)
                {
                    AchInfo a = AchData.All[i];
                    // Secret mode 1 keeps only secret achievements and mode 2 only non-secret
                    // ones. Any other value keeps both.
                    if (state.AchSecret == 1 && !a.Secret) continue;
                    if (state.AchSecret == 2 && a.Secret) continue;
                    // Filter 1 keeps unlocked, 2 keeps locked, and 3 keeps locked ones with some
                    // progress. Filter 0 and any other value keep everything.
                    switch (state.AchFilter)
                    {
                        case 1: if (!a.Unlocked) continue; break;
                        case 2: if (a.Unlocked) continue; break;
                        case 3: if (a.Unlocked || a.Fraction <= 0f) continue; break;
                    }
                    AchView.Add(a);
                }
                // Locked achievements come before unlocked ones, then higher Fraction first, then
                // ordinal SortName. Example: locked ones at 0.5 and 0.2 list the 0.5 one first,
                // and all unlocked ones follow.
                AchView.Sort((a, b) =>
                {
                    if (a.Unlocked != b.Unlocked) return a.Unlocked ? 1 : -1;
                    int c = b.Fraction.CompareTo(a.Fraction);
                    return c != 0 ? c : string.CompareOrdinal(a.SortName, b.SortName);
                });
            }
            float rowH = 62 * S, gapRow = 5 * S;
            Rect rows = new Rect(col.x, y, col.width, col.yMax - y);
            float barW = 10 * S;
            // Each card takes rowH plus gap. Example: S=1 and 20 cards give 20*67 = 1340 px. With
            // a 600 px area, maxScroll is 740.
            float contentH = AchView.Count * (rowH + gapRow);
            float maxScroll = Mathf.Max(0f, contentH - rows.height);
            Event ev = Event.current;
            // One wheel notch moves 40*S px per delta unit. The event is consumed so no other
            // control scrolls as well.
            if (ev.type == EventType.ScrollWheel && rows.Contains(ev.mousePosition)) { _achScroll += ev.delta.y * 40f * S; ev.Use(); }
            // Clamped every pass, so a list that shrank after filtering or a data change never
            // leaves the offset past the end.
            _achScroll = Mathf.Clamp(_achScroll, 0f, maxScroll);

            GUI.BeginGroup(rows);
            // Picks only the rows that intersect the area. Example: scroll 140 and height 600 with
            // a 67 px stride give first 2 and last floor(740/67) = 10. An empty list gives last =
            // -1, so nothing is drawn.
            int first = Mathf.Max(0, Mathf.FloorToInt(_achScroll / (rowH + gapRow)));
            int last = Mathf.Min(AchView.Count - 1, Mathf.FloorToInt((_achScroll + rows.height) / (rowH + gapRow)));
            for (int i = first; i <= last; i++)
                DrawAchRow(new Rect(0, i * (rowH + gapRow) - _achScroll, rows.width - barW, rowH), AchView[i]);
            Ui.Scrollbar(new Rect(0, 0, rows.width, rows.height), _achScroll, maxScroll, contentH);
            GUI.EndGroup();

            // The detail pane spans the full view height, including the title band, to the right
            // of the list column.
            if (_selAch != null) DrawAchDetail(new Rect(col.xMax + 12 * S, view.y, detailW, view.height), _selAch);
            // Runs after both the list and the detail pane, closing the bracket opened by
            // DropdownBegin.
            DropdownEnd();
        }

        /// <summary>
        /// Shared by the card and the detail pane so both hide the same achievements. Example: a
        /// locked secret at any spoiler level below Full is hidden.
        /// </summary>
        internal static bool AchHidden(AchInfo a)
        {
            // a secret stays hidden until unlocked, unless the spoiler level shows everything
            return a.Secret && !a.Unlocked && Cfg.Spoilers.Value < Spoiler.Full;
        }

        private static void DrawAchRow(Rect r, AchInfo a)
        {
            float S = Ui.Scale;
            // Selection is tested by reference against _selAch, so only the very object that was
            // clicked is marked.
            bool hover = r.Contains(Event.current.mousePosition), sel = ReferenceEquals(a, _selAch);
            Ui.FillRect(r, hover ? Ui.CardHover : Ui.Card);
            // Selected cards get a 2 px gold frame. Otherwise the frame is gold for unlocked
            // achievements and dim for locked ones.
            Ui.Frame(r, sel ? 2f : 1f, sel ? Ui.Gold : (a.Unlocked ? Ui.Gold : Ui.Dim));

            // A square slot inset 5*S from the top and bottom, e.g. 52 px for a 62 px row at S=1.
            Rect box = new Rect(r.x + 6 * S, r.y + 5 * S, r.height - 10 * S, r.height - 10 * S);
            // Raw textures are only painted during Repaint. Other events only need layout and
            // input.
            if (Event.current.type == EventType.Repaint) GUI.DrawTexture(box, a.Unlocked ? Art.SlotGold : Art.Slot);
            Rect iconR = Ui.Inset(box, 0.08f);
            bool hidden = AchHidden(a);
            // A hidden secret shows "?" in place of its icon. A visible locked icon is drawn at
            // 75% alpha.
            if (hidden) Ui.Centered(iconR, "?", Ui.PageTitle);
            else Ui.Icon(iconR, a.Unlocked ? a.Icon : a.IconLocked, a.Unlocked ? Color.white : new Color(1, 1, 1, 0.75f));

            // A fixed 150*S strip on the right holds the progress, so name and description widths
            // subtract it.
            float tx = box.xMax + 12 * S, narrow = 150 * S;
            Ui.Label(new Rect(tx, r.y + 6 * S, r.width - tx - narrow - 10 * S, 22 * S), hidden ? Translation.T("ach_secret") : a.Name, a.Unlocked ? Ui.Name : Ui.Row);
            string desc = hidden ? Translation.T("ach_secret_desc") : a.Desc;
            Ui.Label(new Rect(tx, r.y + 26 * S, r.width - tx - narrow - 10 * S, 32 * S), desc, Ui.Key);

            Rect ps = new Rect(r.xMax - narrow - 8 * S, r.y, narrow, r.height);
            if (a.Unlocked)
            {
                Ui.Label(new Rect(ps.x, ps.y + 10 * S, ps.width, 22 * S), Translation.T("ach_unlocked"), Ui.OkText);
            }
            else if (!hidden)
            {
                // Multi-step achievements list their steps; single ones show a rounded percent,
                // e.g. 0.456 becomes 46. Hidden locked cards skip this block and show no progress.
                string progress = a.Steps.Count > 1 ? AchData.StepsText(a) : Ui.Percent(Mathf.RoundToInt(a.Fraction * 100));
                Ui.Label(new Rect(ps.x, ps.y + 10 * S, ps.width, 22 * S), progress, Ui.Small);
                Ui.Bar(new Rect(ps.x, ps.y + 36 * S, ps.width, 6 * S), a.Fraction, Ui.BarFill);
            }

            // the whole card is the button
            if (GUI.Button(r, GUIContent.none, Ui.Hit))
            {
                // Selecting an achievement clears _sel, so only one kind of selection is open. It
                // also restarts the step list at its top.
                _selAch = a; _sel = null; _achDetailScroll = 0f; ResetFocus();
            }
        }

        /// <summary>
        /// Shows the selected achievement's icon, name, state and description in a fixed header,
        /// with a scrolling step list below it.
        /// </summary>
        private static void DrawAchDetail(Rect r, AchInfo a)
        {
            float S = Ui.Scale;
            Ui.FillRect(r, Ui.Box);
            Ui.Frame(r, 1f, Ui.Line);
            // Closing clears the selection and returns at once, so the pane is gone from the next
            // pass on.
            if (Ui.Button(new Rect(r.xMax - 30 * S, r.y + 6 * S, FlowH * S, FlowH * S), "x")) { _selAch = null; return; }

            bool hidden = AchHidden(a);
            Rect c = new Rect(r.x + 12 * S, r.y + 8 * S, r.width - FlowH * S, r.height - 16 * S);
            // The header has a fixed height. The description is capped at headH - 60*S (58 px at
            // S=1) so it never runs into the step list.
            float headH = 118 * S;

            Rect box = new Rect(c.x, c.y, 56 * S, 56 * S);
            if (Event.current.type == EventType.Repaint) GUI.DrawTexture(box, a.Unlocked ? Art.SlotGold : Art.Slot);
            if (hidden) Ui.Centered(box, "?", Ui.PageTitle);
            else Ui.Icon(Ui.Inset(box, 0.08f), a.Unlocked ? a.Icon : a.IconLocked);
            float tx = box.xMax + 12 * S;
            string name = hidden ? Translation.T("ach_secret") : a.Name;
            float nameH = Ui.HeightOf(name, Ui.Name, c.width - (tx - c.x) - 26 * S);
            Ui.Label(new Rect(tx, c.y, c.width - (tx - c.x) - 26 * S, nameH), name, Ui.Name);
            Ui.Label(new Rect(tx, c.y + nameH + 2 * S, c.width - (tx - c.x), 20 * S),
                a.Unlocked ? Translation.T("ach_unlocked") : _mAchPct.T("ach_pct", Mathf.RoundToInt(a.Fraction * 100)), a.Unlocked ? Ui.OkText : Ui.Small);
            string desc = hidden ? Translation.T("ach_secret_desc") : a.Desc;
            float descH = Mathf.Min(headH - 60 * S, Ui.HeightOf(desc, Ui.Desc, c.width));
            Ui.Label(new Rect(c.x, c.y + 62 * S, c.width, descH + 4), desc, Ui.Desc);

            float rowsTop = c.y + headH;
            Ui.FillRect(new Rect(c.x, rowsTop - 6 * S, c.width, 1), Ui.Line);
            if (hidden) return;                                          // the step list is the spoiler: a secret keeps it until unlocked
            Rect rows = new Rect(c.x, rowsTop, c.width, c.yMax - rowsTop);
            float rowH = FlowH * S;
            float contentH = a.Steps.Count * rowH;
            float maxScroll = Mathf.Max(0f, contentH - rows.height);
            Event ev = Event.current;
            // The wheel scrolls the steps from anywhere over the pane, not only over the list.
            if (ev.type == EventType.ScrollWheel && r.Contains(ev.mousePosition)) { _achDetailScroll += ev.delta.y * 35f * S; ev.Use(); }
            _achDetailScroll = Mathf.Clamp(_achDetailScroll, 0f, maxScroll);

            GUI.BeginGroup(rows);
            // Same visible-row culling as the card list, with a stride of FlowH*S and no gap.
            int first = Mathf.Max(0, Mathf.FloorToInt(_achDetailScroll / rowH));
            int last = Mathf.Min(a.Steps.Count - 1, Mathf.FloorToInt((_achDetailScroll + rows.height) / rowH));
            for (int i = first; i <= last; i++)
            {
                AchStep s = a.Steps[i];
                Rect row = new Rect(0, i * rowH - _achDetailScroll, rows.width - 8 * S, rowH - 2 * S);
                Ui.FillRect(new Rect(row.x + 2 * S, row.y + 5 * S, 11 * S, 11 * S), s.Done ? Ui.Green : Ui.Dim);
                // A step without a label falls back to its stat name.
                string step = s.Label ?? s.Stat;
                Entry se = null;
                // A step can point at a catalog entry. The row becomes a button that navigates
                // there only when the entry exists and Shown allows it.
                if (s.EntryKey != null) Catalog.ByKey.TryGetValue(s.EntryKey, out se);
                string prog = s.ProgressText ?? "";
                // The progress text is measured first so the step label gets exactly the remaining
                // width.
                float progW = Ui.Measure(prog, Ui.Small).x + 6 * S;
                Ui.Label(new Rect(row.x + 20 * S, row.y + 1 * S, row.width - 20 * S - progW, rowH), step, s.Done ? Ui.OkText : Ui.Small);
                Ui.Label(new Rect(row.xMax - progW, row.y + 1 * S, progW, rowH), prog, Ui.Small);
                if (se != null && Shown(se) && GUI.Button(row, GUIContent.none, Ui.Hit)) GoTo(se);
            }
            Ui.Scrollbar(new Rect(0, 0, rows.width, rows.height), _achDetailScroll, maxScroll, contentH);
            GUI.EndGroup();
        }

        // ------------------------------------------------------------------
        // Statistics
        // ------------------------------------------------------------------
        private static StatGroup NewStatGroup(string titleKey, params string[] stats)
        {
            // A "#d" suffix marks a distance (unit 1) and "#t" a time span (unit 2). The suffix is
            // stripped, so "TimeInBase#t" becomes name TimeInBase with unit 2. Every other name
            // gets unit 0.
            StatGroup g = new StatGroup();
            g.TitleKey = titleKey;
            g.Names = new string[stats.Length];
            g.Units = new int[stats.Length];
            for (int i = 0; i < stats.Length; i++)
            {
                string p = stats[i]; int u = 0;
                if (p.EndsWith("#d")) { u = 1; p = p.Substring(0, p.Length - 2); }
                else if (p.EndsWith("#t")) { u = 2; p = p.Substring(0, p.Length - 2); }
                g.Names[i] = p; g.Units[i] = u;
            }
            return g;
        }
        private static StatGroup[] StatGroups()
        {
            // Built once on first use and then served from the static cache.
            if (_statGroups != null) return _statGroups;
            _statGroups = new[]
            {
                NewStatGroup("sg_general", "Deaths", "WorldLoads", "Sleep", "Jumps", "PortalsUsed", "PortalDungeonIn", "TimeInBase#t", "TimeOutOfBase#t", "Cheats"),
                NewStatGroup("sg_distance", "DistanceTraveled#d", "DistanceWalk#d", "DistanceRun#d", "DistanceSail#d", "DistanceAir#d", "@sail.helm#t", "@sail.crew#t", "@sail.total#t"),
                NewStatGroup("sg_combat", "EnemyKills", "EnemyKillsLastHits", "EnemyHits", "HitsTakenEnemies", "BossKills", "BossLastHits", "PlayerKills", "PlayerHits", "HitsTakenPlayers", "ArrowsShot", "SkeletonSummons"),
                NewStatGroup("sg_work", "ItemsPickedUp", "Crafts", "Upgrades", "Builds", "TreeChops", "Tree", "LogChops", "Logs", "MineHits", "Mines",
                    "FoodEaten", "BeesHarvested", "SapHarvested", "CraftFood", "CraftGrill", "CraftWeapon", "CraftArmor", "CraftTrinket", "CraftAmmo", "TrapTriggered"),
                NewStatGroup("sg_powers", "UseGuardianPower", "UsePowerEikthyr", "UsePowerElder", "UsePowerBonemass", "UsePowerModer", "UsePowerYagluth", "UsePowerQueen", "UsePowerAshlands", "UsePowerDeepNorth"),
                NewStatGroup("sg_world", "CreatureTamed", "DoorsOpened", "DoorsClosed", "RavenTalk", "RavenAppear", "RavenHits", "ItemStandUses", "ArmorStandUses", "TurretAmmoAdded"),
                NewStatGroup("sg_deaths", "DeathByEnemyHit", "DeathByPlayerHit", "DeathByFall", "DeathByDrowning", "DeathByBurning", "DeathByFreezing", "DeathByPoisoned", "DeathBySmoke", "DeathByWater", "DeathByEdgeOfWorld",
                    "DeathByImpact", "DeathByCart", "DeathByTree", "DeathBySelf", "DeathByStructural", "DeathByTurret", "DeathByBoat", "DeathByStalagtite", "DeathByCatapult", "DeathByCinderFire", "DeathByAshlandsOcean",
                    "DeathByIncinerator", "DeathByUndefined", "TombstonesOpenedOwn", "TombstonesOpenedOther", "TombstonesFit"),
            };
            return _statGroups;
        }

        // the value the player has for one statistic key: a personal one, or (for @-names) a local tally
        private static float StatValueOf(string name)
        {
            // A leading '@' reads a tally from the local store without the '@'. The one synthetic
            // name "@sail.total" is the sum of sail.helm and sail.crew.
            if (name.Length > 0 && name[0] == '@')
            {
                if (name == "@sail.total") return (float)(Store.Nums.Get("sail.helm") + Store.Nums.Get("sail.crew"));
                return (float)Store.Nums.Get(name.Substring(1));
            }
            float vv;
            // A statistic the player has no value for reads as 0.
            return PlayerView.General.TryGetValue(name, out vv) ? vv : 0f;
        }

        internal static string StatLabel(string stat)
        {
            // Example: "@sail.helm" looks up "stat_xsail_helm". Without a translation the raw name
            // is humanized.
            string k = "stat_" + stat.ToLowerInvariant().Replace('@', 'x').Replace('.', '_');
            return Translation.Has(k) ? Translation.T(k) : GameAccess.Humanize(stat);
        }

        // a number, or a distance, or a span of time
        private static string StatValue(float v, int unit)
        {
            if (unit == 1)
            {
                // Distances from 1000 on show in km with one decimal, e.g. 2345 gives "2.3 km".
                // Below that the value is truncated, so 999.7 gives "999 m".
                if (v >= 1000f) return (v / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
                return ((long)v).ToString(CultureInfo.InvariantCulture) + " m";
            }
            if (unit == 2)
            {
                // Example: 3725 s gives h 1 and m 2, so "1 h 2 min". Under an hour the seconds
                // show instead, so 125 s gives "2 min 5 s".
                long s = (long)v, h = s / 3600, m = (s % 3600) / 60;
                if (h <= 0) return m.ToString() + " min " + (s % 60).ToString() + " s";
                return h.ToString() + " h " + m.ToString() + " min";
            }
            // Plain counts are rounded and grouped with the invariant separator, e.g. 12345.6
            // gives "12,346".
            return ((long)Mathf.Round(v)).ToString("N0", CultureInfo.InvariantCulture);
        }

        // one row: a label and the number next to it
        private static void StatRow(Rect r, string label, string value, bool dim)
        {
            float S = Ui.Scale;
            Ui.FillRect(r, Ui.Card);
            Ui.Frame(r, 1f, Ui.Dim);
            GUIStyle vs = dim ? Ui.ValueDim : Ui.Value;
            // The value is measured and right-aligned, and the label gets what is left, at least
            // 10 px.
            float vw = Ui.Measure(value, vs).x + 4f;
            Ui.Label(new Rect(r.xMax - vw - 10 * S, r.y, vw, r.height), value, vs);
            Ui.Label(new Rect(r.x + 10 * S, r.y, Mathf.Max(10, r.width - vw - 26 * S), r.height), label, dim ? Ui.RowDim : Ui.Row);
        }

        private static void AddStat(ref StatLine open, string label, string value, bool dim)
        {
            // Pairs stats into two-column lines. The first call appends a new line and keeps it
            // open, and the second fills its right half and closes it. An odd count leaves the
            // last line with L2 null, which DrawStats checks.
            if (open == null) { open = new StatLine { L1 = label, V1 = value, D1 = dim }; _statLines.Add(open); return; }
            open.L2 = label; open.V2 = value; open.D2 = dim; open = null;
        }

        /// <summary>Builds the lines the statistics page draws, again only when the data behind them changed.</summary>
        private static void EnsureStatLines()
        {
            // Runs on every call, before the signature test, even when the lines are unchanged.
            EnsureOverview();
            double sail = Store.Nums.Get("sail.helm") + Store.Nums.Get("sail.crew");
            int ver = PlayerView.Version;
            ver = ver * 31 + Translation.Version;
            ver = ver * 31 + Discovery.StateVersion;
            ver = ver * 31 + Catalog.Version;
            // The sailing total is folded in as a whole number, so the lines rebuild as sailing
            // time grows. ShowMods becomes the lowest bit.
            ver = ver * 31 + (int)sail;
            ver = ver * 2 + (Cfg.ShowMods.Value ? 1 : 0);
            if (ver == _statSig) return;
            _statSig = ver;
            _statLines.Clear();
            // Records whether there is any data at all; DrawStats shows the empty note from this.
            _statAny = PlayerView.General.Count > 0 || sail > 0;

            foreach (StatGroup g in StatGroups())
            {
                // Only the deaths group drops zero values. Other groups keep zeros and draw them
                // dimmed.
                bool deaths = g.TitleKey == "sg_deaths";
                bool titled = false;
                StatLine open = null;
                for (int i = 0; i < g.Names.Length; i++)
                {
                    float v = StatValueOf(g.Names[i]);
                    if (deaths && v <= 0f) continue;                    // only the manners the character met
                    // The heading is added only once the first stat passes, so a deaths group with
                    // nothing to show gets no heading.
                    if (!titled)
                    {
                        titled = true;
                        StatLine title = new StatLine();
                        title.Title = Translation.T(g.TitleKey);
                        _statLines.Add(title);
                    }
                    AddStat(ref open, StatLabel(g.Names[i]), StatValue(v, g.Units[i]), v <= 0f);
                }
                // Marks the group's last line so DrawStats adds a gap after it.
                if (titled) _statLines[_statLines.Count - 1].Gap = true;
            }

            // Total kills are summed over every key in the kill tally, whether or not the catalog
            // knows it.
            float kills = 0; foreach (var kv in PlayerView.Kills) kills += kv.Value;
            int kindsDefeated = 0, kindsTamed = 0;
            // Counts creature kinds with the defeated or tamed flag. Entries from mods are skipped
            // while ShowMods is off.
            for (int i = 0; i < Catalog.All.Count; i++)
            {
                Entry e = Catalog.All[i];
                if (e.Kind != Kind.Creature) continue;
                if (e.Mod && !Cfg.ShowMods.Value) continue;
                if ((e.Done & St.Defeated) != 0) kindsDefeated++;
                if ((e.Done & St.Tamed) != 0) kindsTamed++;
            }
            StatLine compTitle = new StatLine();
            compTitle.Title = Translation.T("sg_compendium");
            _statLines.Add(compTitle);
            StatLine openC = null;
            AddStat(ref openC, Translation.T("stat_kinds_defeated"), kindsDefeated.ToString(CultureInfo.InvariantCulture), false);
            AddStat(ref openC, Translation.T("stat_kinds_tamed"), kindsTamed.ToString(CultureInfo.InvariantCulture), false);
            AddStat(ref openC, Translation.T("stat_kills_recorded"), StatValue(kills, 0), false);
            // Shows 0 discovered while the catalog is empty.
            AddStat(ref openC, Translation.T("stat_cards"), Translation.T("stat_cards_value",
                Catalog.All.Count > 0 ? _ovDisc : 0, _ovTotal), false);
            _statLines[_statLines.Count - 1].Gap = true;
        }

        /// <summary>The names at the top of a tally, each counted once.</summary>
        private static List<TopItem> Top(Dictionary<string, float> source, bool creatures, int max)
        {
            // Keys that resolve to the same catalog entry, by prefab or by token, are merged. The
            // highest value is kept, not the sum. Example: keys worth 5 and 8 for one entry give
            // 8.
            List<TopItem> all = new List<TopItem>();
            Dictionary<Entry, TopItem> seen = new Dictionary<Entry, TopItem>();
            foreach (KeyValuePair<string, float> kv in source)
            {
                // Empty counts, unknown keys and hidden mod entries are left out.
                if (kv.Value <= 0f) continue;
                Entry e;
                bool known = creatures
                    ? (Catalog.CreatureByPrefab.TryGetValue(kv.Key, out e) || Catalog.CreatureByToken.TryGetValue(kv.Key, out e))
                    : (Catalog.ItemByPrefab.TryGetValue(kv.Key, out e) || Catalog.ItemByToken.TryGetValue(kv.Key, out e));
                if (!known) continue;
                if (e.Mod && !Cfg.ShowMods.Value) continue;
                TopItem t;
                if (seen.TryGetValue(e, out t)) { if (kv.Value > t.Value) t.Value = kv.Value; continue; }
                t = new TopItem();
                t.Label = Names.Of(e);
                t.Value = kv.Value;
                seen[e] = t;
                all.Add(t);
            }
            // Sorted highest first, cut to max, and formatted once here so drawing does no string
            // work.
            all.Sort((a, b) => b.Value.CompareTo(a.Value));
            if (all.Count > max) all.RemoveRange(max, all.Count - max);
            for (int i = 0; i < all.Count; i++) all[i].ValueText = StatValue(all[i].Value, 0);
            return all;
        }

        private static void DrawStats(Rect view, PageDef page)
        {
            float S = Ui.Scale;
            DrawPageTitle(new Rect(view.x, view.y, view.width, 30 * S), page, Translation.T("pg_stats"));

            Player me = Player.m_localPlayer;
            // With no local player the intro gets an empty name.
            string who = me == null ? "" : me.GetPlayerName();
            Ui.Label(new Rect(view.x, view.y + 32 * S, view.width, 20 * S), _mStatsIntro.T("stats_intro", who), Ui.Sub);

            Rect list = new Rect(view.x, view.y + 60 * S, view.width, view.height - 60 * S);
            Event ev = Event.current;
            if (ev.type == EventType.ScrollWheel && list.Contains(ev.mousePosition)) { _statScroll += ev.delta.y * 35f * S; ev.Use(); }
            // The content height is only known after drawing, so this clamp uses _statHeight from
            // the previous pass.
            float maxScroll = Mathf.Max(0f, _statHeight - list.height);
            _statScroll = Mathf.Clamp(_statScroll, 0f, maxScroll);

            GUI.BeginGroup(list);
            float bw = list.width - 14 * S;                              // the rows, and the two groups beneath them, each span this
            float half = (bw - 10 * S) * 0.5f;                           // and leave a lane for the scrollbar at the right
            float rowH = 26 * S;
            // Content starts at minus the scroll offset inside the group, so y is already in
            // screen space for the culling test.
            float start = -_statScroll, y = start;

            // Rebuilds the lines only when their signature changed; otherwise this returns the
            // cached list.
            EnsureStatLines();
            // the personal records
            for (int i = 0; i < _statLines.Count; i++)
            {
                StatLine line = _statLines[i];
                // Titles advance y by 26*S and draw even off screen, where the group clips them.
                if (line.Title != null)
                {
                    Ui.Label(new Rect(0, y, bw, 22 * S), line.Title, Ui.GoldText);
                    y += 26 * S;
                    continue;
                }
                // Rows outside the area are skipped but still advance y, so the total height stays
                // right.
                if (y + rowH >= 0f && y <= list.height)                  // draws only the rows on screen
                {
                    StatRow(new Rect(0, y, half, rowH), line.L1, line.V1, line.D1);
                    if (line.L2 != null) StatRow(new Rect(half + 10 * S, y, half, rowH), line.L2, line.V2, line.D2);
                }
                y += rowH + 3 * S;
                if (line.Gap) y += 12 * S;
            }

            // the names at the top of each list, each counted once
            int sig = (PlayerView.Version * 31 + Translation.Version * 7 + (Cfg.ShowMods.Value ? 1 : 0)) * 31 + Catalog.Version;
            // Both top-10 lists are rebuilt together when player data, language, mod visibility or
            // catalog change.
            if (sig != _topSig || _topKills == null) { _topSig = sig; _topKills = Top(PlayerView.Kills, true, 10); _topCrafts = Top(PlayerView.Crafted, false, 10); }
            List<TopItem> tk = _topKills, tc = _topCrafts;
            if (tk.Count > 0 || tc.Count > 0)
            {
                Ui.Label(new Rect(0, y, half, 22 * S), Translation.T("top_kills"), Ui.GoldText);
                Ui.Label(new Rect(half + 10 * S, y, half, 22 * S), Translation.T("top_crafts"), Ui.GoldText);
                y += 26 * S;
                // The columns run side by side for the longer list. Example: 10 kills and 4 crafts
                // give 10 rows, with the right column empty after the fourth.
                int rows = Mathf.Max(tk.Count, tc.Count);
                for (int i = 0; i < rows; i++)                          // the two columns run side by side
                {
                    if (i < tk.Count) StatRow(new Rect(0, y + i * (rowH + 3 * S), half, rowH), tk[i].Label, tk[i].ValueText, false);
                    if (i < tc.Count) StatRow(new Rect(half + 10 * S, y + i * (rowH + 3 * S), half, rowH), tc[i].Label, tc[i].ValueText, false);
                }
                y += rows * (rowH + 3 * S) + 12 * S;
            }

            if (!_statAny) { Ui.Label(new Rect(0, y, bw, 40 * S), Translation.T("stats_none"), Ui.Note); y += 44 * S; }

            // Stored for the next pass's clamp, with 16*S padding at the end.
            _statHeight = (y - start) + 16 * S;
            Ui.Scrollbar(new Rect(0, 0, list.width, list.height), _statScroll, maxScroll, _statHeight);
            GUI.EndGroup();
        }

        // ------------------------------------------------------------------
        // Integration
        // ------------------------------------------------------------------
        private static void DrawIntegration(Rect view, PageDef page)
        {
            float S = Ui.Scale;
            // Called on every pass, before anything reads Integration.Mods.
            Integration.Refresh();
            DrawPageTitle(new Rect(view.x, view.y, view.width, 30 * S), page, Translation.T("pg_integration"));
            string note = Translation.T("int_intro");
            float noteH = Ui.HeightOf(note, Ui.Intro, view.width);
            Ui.Label(new Rect(view.x, view.y + 38 * S, view.width, noteH), note, Ui.Intro);
            // An offset from view.y that depends on the wrapped intro height.
            float y0 = 38 * S + noteH + 12 * S;

            Rect list = new Rect(view.x, view.y + y0, view.width, view.height - y0);
            Event ev = Event.current;
            if (ev.type == EventType.ScrollWheel && list.Contains(ev.mousePosition)) { _intScroll += ev.delta.y * 35f * S; ev.Use(); }
            // Uses the height measured on the previous pass, as the statistics page does.
            float maxScroll = Mathf.Max(0f, _intHeight - list.height);
            _intScroll = Mathf.Clamp(_intScroll, 0f, maxScroll);

            GUI.BeginGroup(list);
            float bw = Mathf.Min(list.width - 14 * S, 1100f * S);          // never wider than a comfortable reading width
            float start = -_intScroll, y = start;
            float logoW = 96f * S, pad = 14f * S, gap = 10f * S;

            // one card per supported mod found, or a note that there is none
            if (Integration.Mods.Count == 0)
            {
                Ui.Label(new Rect(0, y + 6 * S, bw, 40 * S), Translation.T("int_none"), Ui.Intro);
                y += 50 * S;
            }
            for (int i = 0; i < Integration.Mods.Count; i++)
            {
                // Each card is logoW + 2*pad tall, 124 px at S=1, whatever its text.
                float h = logoW + pad * 2;                               // every card the same height, so logos line up
                Rect card = new Rect(0, y, bw, h);
                // Off-screen cards are skipped but still take up their height.
                if (card.yMax >= 0 && card.y <= list.height) DrawModCard(Integration.Mods[i], card, logoW, pad);
                y += h + gap;
            }
            string footer = Translation.T("int_footer");
            float footerH = Ui.HeightOf(footer, Ui.Meta, bw);
            Ui.Label(new Rect(0, y + 2 * S, bw, footerH), footer, Ui.Meta);
            y += footerH + 14 * S;

            // the shared achievement bridge
            if (Integration.UqolInstalled)
            {
                Ui.Label(new Rect(0, y, bw, 22 * S), Translation.T("int_shared"), Ui.GoldText);
                y += 26 * S;
                string bridge = Translation.T(UqolBridge.HasAchievementOptions ? "int_shared_ok" : "int_shared_old");
                float bridgeH = Ui.HeightOf(bridge, Ui.Desc, bw);
                Ui.Label(new Rect(0, y, bw, bridgeH), bridge, Ui.Desc);
                y += bridgeH + 14 * S;
            }

            // the credits: who made it and the version
            Rect about = new Rect(0, y, bw, 74 * S);
            Ui.FillRect(about, Ui.Card);
            Ui.Frame(about, 1f, Ui.Line);
            // The title and author are passed as format arguments to the translated template.
            Ui.Label(new Rect(14 * S, y + 10 * S, bw - 200 * S, 22 * S), _mAboutTitle.T("about_title", "Steam Achievements & Discoveries", "1.0.7"), Ui.Name);
            Ui.Label(new Rect(14 * S, y + 36 * S, bw - 200 * S, 30 * S), _mAboutBy.T("about_by", "Cynotix"), Ui.By);
            // The button opens a web page in the system browser through Application.OpenURL.
            if (Ui.Button(new Rect(about.xMax - 180 * S, y + 22 * S, 168 * S, 30 * S), Translation.T("about_bug")))
                Application.OpenURL("https://community.example/invite");
            y += about.height;

            // Total height for the next pass's clamp and for the scrollbar.
            _intHeight = (y - start) + 16 * S;
            Ui.Scrollbar(new Rect(0, 0, list.width, list.height), _intScroll, maxScroll, _intHeight);
            GUI.EndGroup();
        }
    }
}
