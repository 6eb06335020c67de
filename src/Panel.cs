/*
 * Draws a Unity IMGUI panel. When it is open, OnGUI lays out a centered window with a header, a
 * scrollable page sidebar, a content area and a footer, and Update closes it once the local player
 * is gone or dead. The pages are built once by Ensure through BuildPages and chosen by list index.
 * Sidebar titles and counts are cached on each PageDef behind version stamps, so they are
 * recomputed only when discovery, catalog, translation or config state moves. One shared dropdown
 * lives in static fields: Dropdown opens it, DropdownBegin takes clicks and scrolling before the
 * page content draws, DropdownEnd paints the popup last so it sits on top, and the picked row goes
 * back to the Dropdown call whose id matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SteamAD
{
    internal sealed partial class Panel : MonoBehaviour
    {
        /// <summary>
        /// Id of the open dropdown, or null when none is open. The other _dd fields describe that
        /// single popup.
        /// </summary>
        private static string _ddId;
        /// <summary>
        /// Page id that was current when the popup opened. DropdownBegin closes the popup when a
        /// different page id starts drawing.
        /// </summary>
        private static string _ddPage;
        /// <summary>
        /// Page id most recently set by DropdownPage. It is copied into _ddPage when a dropdown
        /// opens.
        /// </summary>
        private static string _ddCurPage;
        /// <summary>
        /// Rect of the button that opened the popup. The popup is placed under it, and clicks
        /// inside it are left for the button itself to handle.
        /// </summary>
        private static Rect _ddAnchor;
        private static string[] _ddLabels;
        /// <summary>
        /// Index of the row drawn as selected in the open popup.
        /// </summary>
        private static int _ddSel;
        /// <summary>
        /// Vertical scroll of the popup in pixels, clamped in DropdownBegin so the last row can
        /// still be reached.
        /// </summary>
        private static float _ddScroll;
        private static float _ddWidth;
        /// <summary>
        /// Lower limit for the popup, given to DropdownBegin each frame. DdPopup uses it to cap the
        /// popup height.
        /// </summary>
        private static float _ddBottom;
        /// <summary>
        /// Id of the dropdown that owns the pending pick. Only the Dropdown call with this id
        /// receives the pick.
        /// </summary>
        private static string _ddPickId;
        private static Rect _flowArea;
        private static float _flowX, _flowY;
        /// <summary>
        /// Unscaled height of a flow row. The same value is reused as the popup scroll step and as
        /// the content area's right margin.
        /// </summary>
        private const float FlowH = 24f;

        /// <summary>
        /// Page type codes stored in PageDef.Type. They choose which counts and which Escape
        /// behaviour apply to a page.
        /// </summary>
        internal const int TOverview = 0, TAch = 1, TCards = 2, TDiary = 3, TFav = 4;
        internal const int TGoal = 5, TMissing = 6, TSettings = 7, TStats = 8, TIntegration = 9, TSearch = 10, TWorld = 11, TSkills = 12, TLibrary = 13, TNotify = 14;
        internal static Panel Instance;

        private static bool _open;
        /// <summary>
        /// Unscaled time of the last Open. An Escape within 0.2 s after this does not close the
        /// panel.
        /// </summary>
        private static float _openedAt;
        private static float _sideScroll;
        /// <summary>
        /// While true, the next KeyDown rebinds the panel key instead of reaching the panel.
        /// </summary>
        private static bool _captureKey;
        /// <summary>
        /// Unscaled time when the current toast expires, set 4 s ahead by Toast.
        /// </summary>
        private static float _toastUntil;
        private static int _toastLevel;
        /// <summary>
        /// Set on every OnGUI pass from GUIUtility.keyboardControl, so it is true whenever any
        /// IMGUI control has keyboard focus.
        /// </summary>
        private static bool _typing;
        private static string _headerSub;
        private static Texture2D _logo;
        /// <summary>
        /// Ensures the logo file is read at most once, even when loading it failed.
        /// </summary>
        private static bool _logoTried;

        /// <summary>
        /// Selected entry. It is cleared on a page change, on Escape and on a click outside the
        /// panel, together with _selAch.
        /// </summary>
        private static Entry _sel;
        private static AchInfo _selAch;
        private static Entry _scrollTo = null;
        private static float _detailScroll;
        private static float _detailHeight;

        private const string SearchControl = "sad_search";

        private static string[] _biomeLabels, _modLabels, _kindLabels, _stageLabels;
        private static string _capStage, _capState, _capOrigin, _capMod, _capBiome, _capSub, _capKind, _capSort, _capSecret;
        private static string[] _stateLabels, _originLabels, _sortLabels;
        private static float _setScroll, _setHeight;

        private static float _achScroll, _achDetailScroll, _diaryScroll, _ovScroll, _ovHeight;
        private static string[] _achLabels, _achSecretLabels;
        private static string[] _spoilerLabels = { "0-25", "25-50", "50-75", "75-100" };
        private static string[] _kindSpoilerLabels = { "0-20", "20-40", "40-60", "60-80", "80-100" };
        private static int _ovTotal, _ovDisc, _ovComp;
        private static bool _achCheated;
        private static bool _achWorld;
        private static float _achCheckAt;

        private static StatGroup[] _statGroups;
        private static List<TopItem> _topKills, _topCrafts;
        private static float _statScroll, _statHeight;
        private static bool _statAny;

        private static float _intScroll, _intHeight;
        /// <summary>
        /// Mod queued to open. Update closes the panel first and only then opens this mod.
        /// </summary>
        internal static LinkedMod OpenAfterClose;

        private static float _ntScroll, _ntHeight;
        private static string[] _ntSides;
        private static string[] _ntHeights;

        private static float _mapNext;
        private static int[] _mapWords;

        /// <summary>
        /// Clears the pending pick as well as the open popup, so a row picked just before closing
        /// is never delivered.
        /// </summary>
        internal static void CloseDropdown()
        {
            _ddId = null;
            _ddPick = -1;
            _ddPickId = null;
        }

        /// <summary>
        /// Builds the "caption: label" text for a dropdown button and caches it per caption and
        /// label, so the string is not rebuilt every frame. For example, caption "Sort" with label
        /// "Name" gives "Sort: Name". An empty caption returns the bare label and stores nothing.
        /// </summary>
        private static string DdText(string caption, string label)
        {
            if (string.IsNullOrEmpty(caption)) return label;
            // The whole cache is dropped when Translation.Version changes, because captions and
            // labels are translated text.
            if (_ddTextsVersion != Translation.Version)
            {
                DdTexts.Clear();
                _ddTextsVersion = Translation.Version;
            }
            Dictionary<string, string> byLabel;
            if (!DdTexts.TryGetValue(caption, out byLabel))
            {
                byLabel = new Dictionary<string, string>(StringComparer.Ordinal);
                DdTexts[caption] = byLabel;
            }
            string text;
            if (!byLabel.TryGetValue(label, out text))
            {
                text = caption + ": " + label;
                byLabel[label] = text;
            }
            return text;
        }

        /// <summary>
        /// Places the popup 2s below its anchor. Its height is the row count times 26s plus 4s,
        /// capped by the room left above _ddBottom, but that room is never taken as less than three
        /// rows. Example with s=1, 10 labels, anchor bottom 100 and _ddBottom 300: room = max(78,
        /// 300-102-4) = 194, so h = min(264, 194) = 194. X is pulled left so the popup stays inside
        /// _ddRight, and never goes below 0.
        /// </summary>
        private static Rect DdPopup()
        {
            float s = Ui.Scale;
            float rowH = 26f * s;
            int count = _ddLabels != null ? _ddLabels.Length : 0;
            float room = Mathf.Max(rowH * 3f, _ddBottom - (_ddAnchor.yMax + 2f * s) - 4f * s);
            float h = Mathf.Min(count * rowH + 4f * s, room);
            return new Rect(Mathf.Max(0f, Mathf.Min(_ddAnchor.x, _ddRight - _ddWidth)), _ddAnchor.yMax + 2f * s, _ddWidth, h);
        }

        /// <summary>
        /// Must run before the page's own widgets. The clicks it consumes with e.Use() are then
        /// hidden from the controls drawn under the popup.
        /// </summary>
        private static void DropdownBegin(string pageId, float bottom, float right)
        {
            _ddBottom = bottom;
            _ddRight = right;
            if (_ddId == null) return;
            // A popup opened on another page is closed as soon as a different page begins drawing.
            if (_ddPage != pageId)
            {
                _ddId = null;
                return;
            }
            Event e = Event.current;
            Rect popup = DdPopup();
            float s = Ui.Scale;
            float rowH = 26f * s;
            if (e.type == EventType.MouseDown)
            {
                if (popup.Contains(e.mousePosition))
                {
                    // Maps the click to a row by removing the 2s top padding and adding the
                    // scroll. Example with s=1, a click 50 px below the popup top and no scroll:
                    // (50-2)/26 = 1.85, which floors to row 1.
                    int row = Mathf.FloorToInt((e.mousePosition.y - popup.y - 2f * s + _ddScroll) / rowH);
                    if (row >= 0 && row < _ddLabels.Length)
                    {
                        _ddPickId = _ddId;
                        _ddPick = row;
                        _ddId = null;
                    }
                    // Clicks on the popup padding are consumed too, even when they pick no row.
                    e.Use();
                    return;
                }
                // A click outside both the popup and the anchor closes the popup and is consumed.
                // A click on the anchor is not consumed, so the button in Dropdown can toggle the
                // popup shut.
                if (!_ddAnchor.Contains(e.mousePosition))
                {
                    _ddId = null;
                    e.Use();
                    return;
                }
            }
            else if (e.type == EventType.ScrollWheel && popup.Contains(e.mousePosition))
            {
                // Scrolling stops where the last row's bottom meets the popup's bottom edge.
                float maxScroll = Mathf.Max(0f, _ddLabels.Length * rowH + 4f * s - popup.height);
                _ddScroll = Mathf.Clamp(_ddScroll + e.delta.y * FlowH * s, 0f, maxScroll);
                e.Use();
            }
        }

        /// <summary>
        /// Paints the popup only during Repaint, and after the page content, so it covers whatever
        /// lies below. Rows are positioned inside a GUI group, and rows entirely outside the popup
        /// are skipped.
        /// </summary>
        private static void DropdownEnd()
        {
            if (_ddId == null || Event.current.type != EventType.Repaint) return;
            float s = Ui.Scale;
            float rowH = 26f * s;
            Rect popup = DdPopup();
            Ui.FillRect(popup, Ui.Bg);
            Ui.Frame(popup, 1f, Ui.Gold);
            Vector2 mouse = Event.current.mousePosition;
            GUI.BeginGroup(popup);
            for (int i = 0; i < _ddLabels.Length; i++)
            {
                Rect row = new Rect(2f * s, 2f * s + i * rowH - _ddScroll, popup.width - 4f * s, rowH);
                if (row.yMax < 0f || row.y > popup.height) continue;
                // The mouse position is shifted into the group's local coordinates before the
                // hover test.
                bool hot = row.Contains(new Vector2(mouse.x - popup.x, mouse.y - popup.y));
                bool sel = i == _ddSel;
                Ui.FillRect(row, sel ? Ui.Primary : hot ? Ui.BtnHover : Ui.Btn);
                Ui.Label(new Rect(row.x + 10f * s, row.y + (rowH - 18f * s) * 0.5f, row.width - 16f * s, 20f * s), _ddLabels[i], sel ? Ui.ChipSel : Ui.Chip);
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// Draws one dropdown button and toggles the shared popup. It returns the picked row index
        /// once, or -1. A selected index out of range shows an empty label.
        /// </summary>
        private static int Dropdown(Rect r, string caption, string[] labels, int selected, string id, bool active)
        {
            float s = Ui.Scale;
            string label = selected >= 0 && selected < labels.Length ? labels[selected] : "";
            string text = DdText(caption, label);
            bool open = _ddId == id;
            if (Event.current.type == EventType.Repaint)
            {
                bool hot = r.Contains(Event.current.mousePosition);
                Ui.FillRect(r, active ? (hot ? Ui.PrimaryHover : Ui.Primary) : (hot || open ? Ui.BtnHover : Ui.Btn));
                if (!active) Ui.Frame(r, 1f, Ui.Line);
                Ui.Centered(new Rect(r.x, r.y, r.width - 14f * s, r.height), text, active ? Ui.ChipSel : Ui.Chip);
                float arrowX = r.xMax - 12f * s;
                float arrowY = r.y + r.height * 0.5f - 2f * s;
                // The arrow is four bars one scaled pixel tall. When open the bar widths are 2, 4,
                // 6, 8 (pointing up); when closed they are 8, 6, 4, 2 (pointing down). Each bar is
                // centered in an 8s-wide slot.
                for (int i = 0; i < 4; i++)
                {
                    float w = (open ? 2f + 2f * i : 8f - 2f * i) * s;
                    Ui.FillRect(new Rect(arrowX + (8f * s - w) * 0.5f, arrowY + i * s, w, s), Ui.Gold);
                }
            }
            if (GUI.Button(r, GUIContent.none, Ui.Hit))
            {
                if (open) _ddId = null;
                else
                {
                    _ddId = id;
                    _ddPage = _ddCurPage;
                    _ddAnchor = r;
                    _ddLabels = labels;
                    _ddSel = selected;
                    _ddScroll = 0f;
                    float width = r.width;
                    // The popup is at least as wide as the button, and grows to fit the widest
                    // label plus 28s of padding.
                    for (int i = 0; i < labels.Length; i++)
                        width = Mathf.Max(width, Ui.Measure(labels[i], Ui.Chip).x + 28f * s);
                    _ddWidth = width;
                }
            }
            // The pick is cleared as it is returned, so it is delivered only once.
            if (_ddPick >= 0 && _ddPickId == id)
            {
                int pick = _ddPick;
                _ddPick = -1;
                _ddPickId = null;
                return pick;
            }
            return -1;
        }

        internal static void DropdownPage(string pageId)
        {
            _ddCurPage = pageId;
        }

        private static void FlowBegin(Rect area, float y)
        {
            _flowArea = area;
            _flowX = area.x;
            _flowY = y;
        }

        /// <summary>
        /// Returns the next slot in a left-to-right flow and advances the cursor by the width plus
        /// a 6s gap. It wraps to a new row, 5s lower, when the item would cross the right edge. An
        /// item at the start of a row is never wrapped, so an item wider than the whole area is
        /// still placed on its own row. Example: area from 0 to 300, cursor at 250, width 80, s=1:
        /// the item wraps to x 0 and y grows by 29.
        /// </summary>
        private static Rect FlowNext(float width)
        {
            float s = Ui.Scale;
            float h = FlowH * s;
            if (_flowX + width > _flowArea.xMax && _flowX > _flowArea.x)
            {
                _flowX = _flowArea.x;
                _flowY += h + 5f * s;
            }
            Rect r = new Rect(_flowX, _flowY, width, h);
            _flowX += width + 6f * s;
            return r;
        }

        /// <summary>
        /// Returns the y just below the last flow row, with an 8s margin. The caller uses it to
        /// continue laying out after the flow.
        /// </summary>
        private static float FlowEnd()
        {
            return _flowY + FlowH * Ui.Scale + 8f * Ui.Scale;
        }

        /// <summary>
        /// The extra 14s leaves room for the arrow, which Dropdown draws at the button's right end.
        /// </summary>
        private static float DropdownWidth(string caption, string label)
        {
            return Ui.ChipWidth(DdText(caption, label)) + 14f * Ui.Scale;
        }

        private static int FlowDropdown(string caption, string[] labels, int selected, string id, bool active)
        {
            string label = selected >= 0 && selected < labels.Length ? labels[selected] : "";
            return Dropdown(FlowNext(DropdownWidth(caption, label)), caption, labels, selected, id, active);
        }

        private static bool FlowChip(string text, bool selected)
        {
            return Ui.ChipButton(FlowNext(Ui.ChipWidth(text)), text, selected);
        }

        internal static bool IsOpen { get { return _open && Instance != null; } }
        internal static bool Typing { get { return IsOpen && _typing; } }

        /// <summary>
        /// Does nothing once an instance exists. GUILayout is turned off because every control here
        /// is drawn with explicit rects.
        /// </summary>
        internal static void Ensure(GameObject host)
        {
            if (Instance != null) return;
            Instance = host.AddComponent<Panel>();
            Instance.useGUILayout = false;
            BuildPages();
        }

        /// <summary>
        /// Caches the page icon per ObjectDB instance, compared by reference. A different ObjectDB
        /// causes a fresh Art.Spec lookup. With no ObjectDB it returns null, and the sidebar then
        /// draws the glyph box instead.
        /// </summary>
        internal static Sprite PageSprite(PageDef p)
        {
            var db = ObjectDB.instance;
            if (db == null) return null;
            if ((object)p.IconDb == (object)db) return p.Icon;
            p.IconDb = db;
            p.Icon = Art.Spec(p.IconSpec);
            return p.Icon;
        }

        private static void Add(string id, string titleKey, string section, string glyph, int type, params string[] cat)
        {
            Pages.Add(NewPage(id, titleKey, section, glyph, type, cat));
        }

        /// <summary>
        /// Takes the icon spec from PageIcons by page id. An empty category array is stored as
        /// null. Favorites, goals, missing and search pages are marked Wide.
        /// </summary>
        private static PageDef NewPage(string id, string titleKey, string section, string glyph, int type, string[] cat)
        {
            string icon;
            return new PageDef
            {
                Id = id,
                IconSpec = PageIcons.TryGetValue(id, out icon) ? icon : null,
                TitleKey = titleKey,
                SectionKey = section,
                Glyph = glyph,
                Type = type,
                CatPages = cat != null && cat.Length > 0 ? cat : null,
                Wide = type == TFav || type == TGoal || type == TMissing || type == TSearch
            };
        }

        /// <summary>
        /// Keeps the "traits" page present exactly while Catalog.HasTraitCards is true, inserting
        /// it right after "creatures". If there is no creatures page, nothing is inserted.
        /// _pageIndex is shifted so it keeps pointing at the same page. Example: with creatures at
        /// index 5 and page 8 selected, traits goes in at 6 and the selection becomes 9. Removing
        /// the selected page sets the selection to -1.
        /// </summary>
        internal static void SyncUqolPage()
        {
            bool want = Catalog.HasTraitCards;
            int have = -1, anchor = -1;
            for (int i = 0; i < Pages.Count; i++)
            {
                if (Pages[i].Id == "traits") have = i; else if (Pages[i].Id == "creatures") anchor = i;
            }
            if (want && have < 0 && anchor >= 0)
            {
                int at = anchor + 1;
                Pages.Insert(at, NewPage("traits", "pg_traits", null, "U", TCards, new[] { "traits" }));
                if (_pageIndex >= at) _pageIndex++;
            }
            else if (!want && have >= 0)
            {
                Pages.RemoveAt(have);
                if (_pageIndex == have) _pageIndex = -1;
                else if (_pageIndex > have) _pageIndex--;
            }
        }

        /// <summary>
        /// The order of the calls is the sidebar order. Each page with a non-null section key
        /// starts a new heading above it.
        /// </summary>
        private static void BuildPages()
        {
            Pages.Clear();
            Add("integration", "pg_integration", "sec_cynotix", "O", TIntegration);
            Add("overview", "pg_overview", "sec_overview", "O", TOverview);
            Add("search", "pg_search", null, "/", TSearch);
            Add("steam", "pg_steam", "sec_achievements", "S", TAch);
            Add("biomes", "pg_biomes", "sec_world", "B", TCards, "biomes");
            Add("creatures", "pg_creatures", null, "C", TCards, "creatures");
            Add("bosses", "pg_bosses", null, "!", TCards, "bosses");
            Add("places", "pg_places", null, "P", TCards, "places");
            Add("events", "pg_events", null, "E", TCards, "events");
            Add("traders", "pg_traders", null, "T", TCards, "traders");
            Add("nature", "pg_nature", null, "N", TCards, "nature");
            Add("materials", "pg_materials", "sec_items", "M", TCards, "materials");
            Add("food", "pg_food", null, "F", TCards, "food");
            Add("equipment", "pg_equipment", null, "Q", TCards, "equipment");
            Add("fish", "pg_fish", null, "H", TCards, "fish");
            Add("trophies", "pg_trophies", null, "R", TCards, "trophies");
            Add("recipes", "pg_recipes", null, "W", TCards, "recipes");
            Add("pieces", "pg_pieces", null, "K", TCards, "pieces");
            Add("world", "pg_world", "sec_journey", "X", TWorld);
            Add("stats", "pg_stats", null, "I", TStats);
            Add("skills", "pg_skills", null, "L", TSkills);
            Add("library", "pg_library", null, "J", TLibrary);
            Add("diary", "pg_diary", null, "D", TDiary);
            Add("favorites", "pg_favorites", null, "*", TFav);
            Add("goals", "pg_goals", null, "G", TGoal);
            Add("missing", "pg_missing", null, "?", TMissing);
            Add("settings", "pg_settings", "sec_settings", "+", TSettings);
            Add("notifications", "pg_notifications", null, "!", TNotify);
        }

        /// <summary>
        /// Creates page state on first use, so every page id gets exactly one PageState.
        /// </summary>
        private static PageState StateOf(string id)
        {
            PageState s;
            if (!States.TryGetValue(id, out s))
            {
                s = new PageState();
                States[id] = s;
            }
            return s;
        }

        /// <summary>
        /// Returns a translated message when there is no local player. Otherwise it returns null,
        /// even if Open then declines to open.
        /// </summary>
        internal static string RequestOpen()
        {
            if (Player.m_localPlayer == null) return Translation.T("console_no_world");
            Open();
            return null;
        }

        internal static void Open()
        {
            // Opening is a no-op when there is no component, no local player, or the panel is
            // already open.
            if (Instance == null || Player.m_localPlayer == null || _open) return;
            if (!Catalog.CurrentForWorld)
            {
                // While the catalog is being built for the current world, only the progress is
                // shown. For example, Progress 0.4 shows 40.
                GameAccess.Center(Translation.T("building_wait", Mathf.RoundToInt(Catalog.Progress * 100f)));
                return;
            }
            try
            {
                // Translations, discovery and achievement data are refreshed before _open is set,
                // so the first drawn frame uses current data.
                Translation.Refresh();
                Discovery.RefreshNow();
                AchData.Refresh(true);
                _open = true;
                _openedAt = Time.unscaledTime;
                _sel = null;
                _selAch = null;
                ResetFocus();
                // The inventory and the chat window are hidden in separate try blocks, so a
                // failure in one does not stop the other or the opening.
                try
                {
                    if (InventoryGui.IsVisible() && InventoryGui.instance != null) InventoryGui.instance.Hide();
                }
                catch { }
                try
                {
                    if (global::Console.instance != null && global::Console.IsVisible())
                        global::Console.instance.m_chatWindow.gameObject.SetActive(false);
                }
                catch { }
            }
            catch (Exception e)
            {
                // Any other failure is logged and the panel is closed, which also flushes the
                // store.
                Plugin.Warn("The panel could not open: " + e); Close();
            }
        }

        internal static void Close()
        {
            _open = false;
            CloseDropdown();
            ResetFocus();
            // Writes the store out each time the panel closes.
            Store.Flush(true);
        }

        /// <summary>
        /// Clears keyboard focus and mouse capture, so a text field or button from the previous
        /// view does not keep focus.
        /// </summary>
        private static void ResetFocus()
        {
            try { GUIUtility.keyboardControl = 0; GUIUtility.hotControl = 0; } catch { }
        }

        internal static void Toast(string text, int level)
        {
            _toast = text;
            _toastLevel = level;
            _toastUntil = Time.unscaledTime + 4f;
        }

        private void Update()
        {
            // Handled before the _open check, so a queued mod still opens even if the panel was
            // already closed. Failure shows a centered message to the player.
            if (OpenAfterClose != null)
            {
                var mod = OpenAfterClose;
                OpenAfterClose = null;
                Close();
                if (!Integration.Open(mod) && Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, Translation.T("int_open_failed", mod.Name));
                return;
            }
            if (!_open) return;
            var p = Player.m_localPlayer;
            // The open panel closes once the player is gone or dead, or the network instance is
            // gone.
            if (p == null || p.IsDead() || ZNet.instance == null) Close();
        }

        private void OnGUI()
        {
            // While closed, only the notifier is drawn, at depth -1090. The open panel uses -1100;
            // a lower depth draws on top in IMGUI.
            if (!_open)
            {
                if (Notifier.Active)
                {
                    GUI.depth = -1090;
                    try { Notifier.Draw(); }
                    catch { }
                }
                return;
            }
            try
            {
                GUI.depth = -1100;
                Ui.Ensure();
                var e = Event.current;
                _typing = GUIUtility.keyboardControl != 0;
                float s = Ui.Scale;

                // Key capture: Escape cancels without saving, and the event is consumed either way
                // so it does not also close the panel.
                if (_captureKey && e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
                {
                    _captureKey = false;
                    if (e.keyCode != KeyCode.Escape)
                    {
                        Cfg.PanelKey.Value = e.keyCode;
                        Toast(Translation.T("set_key_saved", e.keyCode.ToString()), 1);
                    }
                    e.Use();
                    return;
                }

                // Escape goes one step at a time. First it clears the search on list-type pages,
                // then it clears the selection, then it closes the panel.
                if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
                {
                    PageDef page = _pageIndex >= 0 && _pageIndex < Pages.Count ? Pages[_pageIndex] : null;
                    PageState pageState = page != null ? StateOf(page.Id) : null;
                    if (page != null && !string.IsNullOrEmpty(pageState.Search))
                    {
                        // On other page types that have search text, Escape skips the search and
                        // goes on to the selection or close steps.
                        if (page.Type == TCards || page.Type == TFav || page.Type == TGoal || page.Type == TMissing || page.Type == TSearch)
                        {
                            pageState.Search = "";
                            ResetFocus();
                        }
                        else if (_sel != null || _selAch != null) { _sel = null; _selAch = null; }
                        else if (Time.unscaledTime - _openedAt > 0.2f) Close();
                    }
                    else if (_sel != null || _selAch != null) { _sel = null; _selAch = null; }
                    else if (Time.unscaledTime - _openedAt > 0.2f) Close();
                    e.Use();
                    return;
                }

                // The panel is at most 1180 by 800 scaled pixels and keeps at least a 20 px margin
                // on each side of the screen.
                float panelW = Mathf.Min(1180f * s, Screen.width - 40f);
                float panelH = Mathf.Min(800f * s, Screen.height - 40f);
                Rect panel = new Rect((Screen.width - panelW) * 0.5f, (Screen.height - panelH) * 0.5f, panelW, panelH);
                Ui.FillRect(panel, Ui.Bg);
                Ui.Frame(panel, Mathf.Max(1f, 2f * s), Ui.Line);
                DrawHeader(panel);
                float headH = 66f * s, footH = 58f * s, sideW = 250f * s;
                Rect sideRect = new Rect(panel.x + 2f, panel.y + headH, sideW, panel.height - headH - footH);
                DrawSidebar(sideRect);
                DrawContent(new Rect(sideRect.xMax + 14f * s, panel.y + headH + 8f * s, panel.xMax - sideRect.xMax - FlowH * s, panel.height - headH - footH - 12f * s));
                DrawFooter(new Rect(panel.x, panel.yMax - footH, panel.width, footH));
                // A left click outside the panel leaves the page, clears the selection and focus,
                // but keeps the panel open.
                if (e.type == EventType.MouseDown && e.button == 0 && _pageIndex >= 0 && !panel.Contains(e.mousePosition))
                {
                    _pageIndex = -1;
                    _sel = null;
                    _selAch = null;
                    ResetFocus();
                    e.Use();
                }

                Notifier.Draw();
            }
            catch (Exception ex)
            {
                Plugin.Warn("The panel hit an error and was closed: " + ex);
                Close();
            }
        }

        /// <summary>
        /// Draws the title with a byline aligned to the title's bottom, a subtitle, a close button
        /// and a divider line.
        /// </summary>
        private static void DrawHeader(Rect panel)
        {
            float s = Ui.Scale, pad = 20f * s;
            string title = Translation.T("panel_title");
            Ui.Label(new Rect(panel.x + pad, panel.y + 10f * s, panel.width * 0.7f, 32f * s), title, Ui.Title);
            Vector2 titleSize = Ui.Measure(title, Ui.Title);
            Vector2 bySize = Ui.Measure("by Cynotix", Ui.By);
            Ui.Label(new Rect(panel.x + pad + titleSize.x + 8f * s, panel.y + 10f * s + titleSize.y - bySize.y - 3f * s, bySize.x + 4f, bySize.y), "by Cynotix", Ui.By);
            string sub;
            if (!Catalog.Ready) sub = Translation.T("building");
            else
            {
                // The subtitle is rebuilt only when the catalog or translation version changes,
                // tracked through one combined key.
                int key = Catalog.Version * 31 + Translation.Version;
                if (key != _headerSubVersion || _headerSub == null)
                {
                    _headerSubVersion = key;
                    _headerSub = Translation.T("panel_sub", Catalog.All.Count, CountMods());
                }
                sub = _headerSub;
            }
            Ui.Label(new Rect(panel.x + pad, panel.y + 40f * s, panel.width - pad * 2 - 140f * s, 22f * s), sub, Ui.Sub);
            float closeW = 110f * s;
            if (Ui.Button(new Rect(panel.xMax - pad - closeW, panel.y + 14f * s, closeW, 30f * s), Translation.T("close"), Ui.Action.Secondary, true)) Close();
            Ui.FillRect(new Rect(panel.x + 2f, panel.y + 64f * s, panel.width - 4f, Mathf.Max(1f, s)), Ui.Line);
        }

        /// <summary>
        /// Counts entries flagged Mod, caching the result until Catalog.Version changes.
        /// </summary>
        private static int CountMods()
        {
            if (_modsCountVersion == Catalog.Version) return _modsCount;
            _modsCountVersion = Catalog.Version;
            int n = 0;
            for (int i = 0; i < Catalog.All.Count; i++) if (Catalog.All[i].Mod) n++;
            return _modsCount = n;
        }

        /// <summary>
        /// Mirrors DrawSidebar's layout: 16s of padding, 26s for each section heading and 42s for
        /// each row. Example with 28 pages, 7 headings and s=1: 16 + 182 + 1176 = 1374.
        /// </summary>
        private static float SidebarHeight()
        {
            float s = Ui.Scale;
            float h = 16f * s;
            for (int i = 0; i < Pages.Count; i++)
            {
                if (Pages[i].SectionKey != null) h += 26f * s;
                h += 42f * s;
            }
            return h;
        }

        private static void DrawSidebar(Rect sideAbs)
        {
            float s = Ui.Scale;
            Ui.FillRect(sideAbs, Ui.Side);

            float contentH = SidebarHeight();
            float maxScroll = Mathf.Max(0f, contentH - sideAbs.height);
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && sideAbs.Contains(e.mousePosition))
            {
                _sideScroll += e.delta.y * 30f * s;
                e.Use();
            }
            // The scroll is clamped every frame, so a shrinking list or a window resize cannot
            // leave the offset past the end.
            _sideScroll = Mathf.Clamp(_sideScroll, 0f, maxScroll);

            GUI.BeginGroup(sideAbs);
            Rect side = new Rect(0f, 0f, sideAbs.width, sideAbs.height);
            float bh = 42f * s;
            float y = side.y + 8f * s - _sideScroll;

            for (int i = 0; i < Pages.Count; i++)
            {
                PageDef p = Pages[i];
                // The title and upper-cased section text are cached per page and refreshed when
                // Translation.Version changes.
                if (p.SideVersion != Translation.Version)
                {
                    p.SideVersion = Translation.Version;
                    p.SideTitle = Translation.T(p.TitleKey);
                    p.SideSection = p.SectionKey != null ? Translation.T(p.SectionKey).ToUpperInvariant() : "";
                }

                if (p.SectionKey != null)
                {
                    y += 6f * s;
                    Ui.Label(new Rect(side.x + 14f * s, y, side.width - 20f * s, 18f * s), p.SideSection, Ui.Section);
                    y += 20f * s;
                }

                Rect row = new Rect(side.x, y, side.width, bh);
                bool sel = i == _pageIndex;
                bool hot = row.Contains(Event.current.mousePosition);
                if (sel)
                {
                    Ui.FillRect(row, Ui.SideSel);
                    Ui.FillRect(new Rect(row.x, row.y, 4f * s, row.height), Ui.Gold);
                }
                else if (hot) Ui.FillRect(row, Ui.SideHover);

                float icon = 28f * s;
                Rect ir = new Rect(row.x + 12f * s, row.y + (bh - icon) * 0.5f, icon, icon);
                Sprite ico = PageSprite(p);
                if (ico != null) Ui.Icon(ir, ico);
                else
                {
                    Ui.FillRect(ir, Ui.Box);
                    Ui.Frame(ir, 1f, Ui.Line);
                    Ui.Centered(ir, p.Glyph, sel ? Ui.SideTextSel : Ui.Small);
                }

                string count = SidebarCount(p);
                float cw = count.Length > 0 ? Ui.Measure(count, Ui.Counter).x + 8f * s : 0f;
                Ui.Label(new Rect(row.x + 48f * s, row.y + (bh - 20f * s) * 0.5f, row.width - 48f * s - cw - 8f * s, 22f * s), p.SideTitle, sel ? Ui.SideTextSel : Ui.SideText);
                if (cw > 0f) Ui.Label(new Rect(row.xMax - cw - 8f * s, row.y + (bh - 16f * s) * 0.5f, cw, 16f * s), count, Ui.Counter);
                // Clicking the page that is already selected does nothing, so its selection is
                // kept.
                if (GUI.Button(row, GUIContent.none, Ui.Hit) && i != _pageIndex) SelectPage(i);

                y += bh;
            }

            // The thumb height is the visible share of the content, never less than 30s. Example:
            // a 600 px view over 1200 px of content gives a 300 px thumb, placed at y 150 when
            // scrolled halfway.
            if (maxScroll > 0f)
            {
                float thumbW = Mathf.Max(3f, 4f * s);
                float thumbH = Mathf.Max(30f * s, side.height * side.height / contentH);
                float thumbY = (side.height - thumbH) * (_sideScroll / maxScroll);
                Ui.FillRect(new Rect(side.width - thumbW - 2f, thumbY, thumbW, thumbH), Ui.Gold);
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// Card pages show discovered/total. The achievements page shows unlocked/all once the data
        /// is ready. Favorites and goals show their size when it is not zero. Every other page
        /// shows nothing. The result is cached under a stamp built from every input it reads.
        /// </summary>
        private static string SidebarCount(PageDef page)
        {
            int stamp = ((Discovery.StateVersion * 31 + Catalog.Version) * 31 + StrSet.Changes)
                * 31 + AchData.Version + (Cfg.ShowMods.Value ? 1 : 0);
            if (page.SideCountVersion == stamp) return page.SideCount;
            page.SideCountVersion = stamp;
            string s = "";
            if (page.Type == TCards)
            {
                Count(page);
                if (page.Total > 0) s = page.Discovered + "/" + page.Total;
            }
            else if (page.Type == TAch) s = AchData.Ready ? AchData.UnlockedCount + "/" + AchData.All.Count : "";
            else if (page.Type == TFav) s = Store.Fav.Count > 0 ? Store.Fav.Count.ToString() : "";
            else if (page.Type == TGoal) s = Store.Goals.Count > 0 ? Store.Goals.Count.ToString() : "";
            return page.SideCount = s;
        }

        internal static void Count(PageDef page)
        {
            // Totals are recomputed only when discovery, catalog or the show-mods setting changes.
            int stamp = Discovery.StateVersion * 31 + Catalog.Version * 7
                + (Cfg.ShowMods.Value ? 1 : 0);
            if (page.CountVersion == stamp) return;
            page.CountVersion = stamp;
            int total = 0, disc = 0, complete = 0;
            if (page.CatPages != null)
            {
                for (int p = 0; p < page.CatPages.Length; p++)
                {
                    List<Entry> list;
                    // Category keys missing from Catalog.ByPage are skipped. Mod entries are left
                    // out entirely while ShowMods is off.
                    if (!Catalog.ByPage.TryGetValue(page.CatPages[p], out list)) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        Entry e = list[i];
                        if (e.Mod && !Cfg.ShowMods.Value) continue;
                        total++;
                        EntryState st = e.State;
                        // Any state other than Unknown counts as discovered. Complete entries are
                        // counted in both totals.
                        if (st != EntryState.Unknown) disc++;
                        if (st == EntryState.Complete) complete++;
                    }
                }
            }
            page.Total = total; page.Discovered = disc; page.Complete = complete;
        }

        private static void SelectPage(int index)
        {
            // Out-of-range indexes are ignored, leaving the current page as it is.
            if (index < 0 || index >= Pages.Count) return;
            _pageIndex = index;
            _sel = null;
            _selAch = null;
            ResetFocus();
        }

        internal static void DrawPageTitle(Rect r, PageDef page, string title)
        {
            float s = Ui.Scale;
            // A null page falls back to the current page. When an icon is found, the title moves
            // 40s to the right.
            if (page == null && _pageIndex >= 0 && _pageIndex < Pages.Count)
                page = Pages[_pageIndex];
            Sprite icon = page != null ? PageSprite(page) : null;
            float left = r.x;
            if (icon != null)
            {
                Ui.Icon(new Rect(r.x, r.y - 2f * s, 32f * s, 32f * s), icon);
                left += 40f * s;
            }
            Ui.Label(new Rect(left, r.y, Mathf.Max(10f, r.width - (left - r.x)), 30f * s), title, Ui.PageTitle);
        }

        /// <summary>
        /// Loads logo.png from the plugin's folder on first access. Any error is logged, and the
        /// null result is kept without another try.
        /// </summary>
        private static Texture2D Logo
        {
            get
            {
                if (_logoTried) return _logo;
                _logoTried = true;
                try
                {
                    string folder = Plugin.Instance != null ? Path.GetDirectoryName(Plugin.Instance.Info.Location) : null;
                    if (!string.IsNullOrEmpty(folder)) _logo = Integration.LoadImage(Path.Combine(folder, "logo.png"), true);
                }
                catch (Exception e) { Plugin.Warn("Logo: " + e.Message); }
                return _logo;
            }
        }
    }
}
