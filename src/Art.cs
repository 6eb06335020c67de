using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SteamAD
{
    /// <summary>
    /// The pictures the tracker does not get from a card's own object: the slots and emblems
    /// behind icons, drawn here from code so the plugin ships no image files, and icons borrowed
    /// from the game (items, pieces, minimap pins) for cards and pages that have none.
    /// </summary>
    internal static class Art
    {
        // ------------------------------------------------------------ biome icons ----

        /// <summary>
        /// Biome (Heightmap.Biome name) to an item prefab whose icon stands for it on the biome
        /// card. A biome left out, or an item the world does not have, keeps the emblem with its
        /// glyph.
        /// </summary>
        internal static readonly Dictionary<string, string> BiomeItem = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Meadows", "Raspberry" },
            { "BlackForest", "Blueberries" },
            { "Swamp", "Guck" },
            { "Mountain", "SilverOre" },
            { "Plains", "Barley" },
            { "Mistlands", "MushroomJotunPuffs" },
            { "AshLands", "Grausten" },
            { "Ocean", "SerpentScale" },
        };

        // ------------------------------------------------------------------ slots ----

        // Textures are square and drawn stretched into each rect, so 64 px keeps the rim
        // smooth at the sizes the panel uses without costing much memory.
        private const int Size = 64;

        private static Texture2D _slot, _slotDim, _slotGold;

        // Each getter rebuilds its texture when it is missing or was destroyed (a destroyed Unity
        // object compares equal to null): callers hand it straight to GUI.DrawTexture every
        // repaint, which does not accept null.

        /// <summary>Slot behind a discovered card, a locked achievement, an overview medal or a mod card.</summary>
        internal static Texture2D Slot
        {
            get
            {
                if (_slot == null) _slot = MakeSlot(new Color(0.13f, 0.105f, 0.075f, 0.96f), new Color(0.55f, 0.43f, 0.22f, 1f));
                return _slot;
            }
        }

        /// <summary>Slot behind a card not yet discovered.</summary>
        internal static Texture2D SlotDim
        {
            get
            {
                if (_slotDim == null) _slotDim = MakeSlot(new Color(0.075f, 0.065f, 0.055f, 0.92f), new Color(0.27f, 0.24f, 0.2f, 1f));
                return _slotDim;
            }
        }

        /// <summary>Slot behind a complete card or an unlocked achievement.</summary>
        internal static Texture2D SlotGold
        {
            get
            {
                if (_slotGold == null) _slotGold = MakeSlot(new Color(0.2f, 0.15f, 0.06f, 0.96f), Ui.ColGold);
                return _slotGold;
            }
        }

        // ---------------------------------------------------------------- emblems ----

        /// <summary>
        /// Keyed by the colour at 8 bits a channel: every emblem card asks each repaint, and the
        /// tints come from a small fixed set (biomes, traders, traits, the default).
        /// </summary>
        private static readonly Dictionary<int, Texture2D> Emblems = new Dictionary<int, Texture2D>();

        /// <summary>A round medallion in <paramref name="bg"/>; the caller fades it through GUI.color.</summary>
        internal static Texture2D Emblem(Color bg)
        {
            int key = (ToByte(bg.r) << 24) | (ToByte(bg.g) << 16) | (ToByte(bg.b) << 8) | ToByte(bg.a);
            Texture2D t;
            if (Emblems.TryGetValue(key, out t) && t != null) return t;
            t = MakeEmblem(bg);
            Emblems[key] = t;
            return t;
        }

        // ------------------------------------------------------------ icon specs ----

        /// <summary>
        /// Results per spec, misses included, so the pages that ask every frame look each name up
        /// once. A new ObjectDB or ZNetScene (another world, or back to the menu) empties it.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Specs = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static object _specDb, _specScene;

        /// <summary>
        /// An icon named by a spec: an item prefab ("Coins"), or "p:" and a piece prefab
        /// ("p:piece_workbench"). Null or empty specs, and names the game does not know, give null.
        /// </summary>
        internal static Sprite Spec(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return null;
            ObjectDB db = ObjectDB.instance;
            // Without an ObjectDB nothing can be found yet. Not caching this keeps a later call
            // from being stuck with the miss.
            if (db == null) return null;
            ZNetScene scene = ZNetScene.instance;
            // Compared by reference: the cache belongs to these exact instances.
            if (!ReferenceEquals(db, _specDb) || !ReferenceEquals(scene, _specScene))
            {
                Specs.Clear();
                _specDb = db;
                _specScene = scene;
            }
            Sprite s;
            if (Specs.TryGetValue(spec, out s)) return s;
            s = spec.StartsWith("p:", StringComparison.Ordinal) ? PieceIcon(spec.Substring(2)) : GameAccess.ItemIcon(spec);
            Specs[spec] = s;
            return s;
        }

        private static Sprite PieceIcon(string prefab)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                GameObject go = scene != null && prefab.Length > 0 ? scene.GetPrefab(prefab) : null;
                Piece p = go != null ? go.GetComponent<Piece>() : null;
                return p != null ? p.m_icon : null;
            }
            catch { return null; }
        }

        // ------------------------------------------------------- traders, places ----

        /// <summary>
        /// A trader's camp location: the minimap marks the camp with the trader's own icon, which
        /// is the best picture of the trader the game has.
        /// </summary>
        private static readonly Dictionary<string, string> TraderCamps = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Haldor", "Vendor_BlackForest" },
            { "Hildir", "Hildir_camp" },
            { "BogWitch", "BogWitch_Camp" },
        };

        /// <summary>
        /// The icon for a trader card: the minimap icon of its camp, else coins, since every trader
        /// deals in them. Null when neither exists; the card then shows its emblem.
        /// </summary>
        internal static Sprite TraderIcon(string traderPrefab)
        {
            string camp;
            Sprite s = TraderCamps.TryGetValue(traderPrefab, out camp) ? LocationIcon(camp) : null;
            return s != null ? s : Spec("Coins");
        }

        /// <summary>
        /// The minimap's own icon for a location (boss altars, trader camps, the start temple), or
        /// null for a location the map draws no icon for.
        /// </summary>
        internal static Sprite LocationIcon(string locationPrefab)
        {
            // The minimap's icon tables are read by name (m_locationIcons: m_name, m_icon), so a game
            // version that moves them costs the icon, not the card.
            IList icons = MapList("m_locationIcons");
            if (icons == null) return null;
            for (int i = 0; i < icons.Count; i++)
            {
                object d = icons[i];
                if (string.Equals(RF.Obj(d, "m_name") as string, locationPrefab, StringComparison.Ordinal))
                    return RF.Obj(d, "m_icon") as Sprite;
            }
            return null;
        }

        /// <summary>The minimap's sprite for a pin type (m_icons: m_name, m_icon), or null.</summary>
        internal static Sprite PinIcon(Minimap.PinType type)
        {
            IList icons = MapList("m_icons");
            if (icons == null) return null;
            for (int i = 0; i < icons.Count; i++)
            {
                object d = icons[i];
                object name = RF.Obj(d, "m_name");
                if (name is Minimap.PinType && (Minimap.PinType)name == type) return RF.Obj(d, "m_icon") as Sprite;
            }
            return null;
        }

        private static IList MapList(string field)
        {
            Minimap map = Minimap.instance;
            return map != null ? RF.Obj(map, field) as IList : null;
        }

        // ------------------------------------------------------------- painting ----

        private static Texture2D NewTexture()
        {
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            // Clamp keeps the edge pixels from bleeding into the opposite edge when stretched.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // As in Ui.Solid: out of the hierarchy and safe from Resources.UnloadUnusedAssets.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>A rounded square: a rim, a thin inner light under it, and a fill shaded top to bottom.</summary>
        private static Texture2D MakeSlot(Color fill, Color rim)
        {
            Texture2D t = NewTexture();
            const float half = Size * 0.5f, radius = 9f, rimW = 3f;
            Color light = Scale(rim, 0.55f);
            for (int y = 0; y < Size; y++)
            {
                // Row 0 is the bottom, so the fill is brighter towards the top.
                Color row = Scale(fill, 0.85f + 0.3f * y / (Size - 1));
                for (int x = 0; x < Size; x++)
                {
                    // Signed distance to the rounded square's edge: negative inside.
                    float qx = Math.Abs(x + 0.5f - half) - (half - radius);
                    float qy = Math.Abs(y + 0.5f - half) - (half - radius);
                    float ox = Math.Max(qx, 0f), oy = Math.Max(qy, 0f);
                    float d = (float)Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0f) - radius;
                    float cover = Mathf.Clamp01(0.5f - d);
                    // Blends rim to inner light to fill across half-pixel bands so the edges stay soft.
                    Color c = Mix(row, light, Mathf.Clamp01(d + rimW + 1.5f));
                    c = Mix(c, rim, Mathf.Clamp01(d + rimW + 0.5f));
                    t.SetPixel(x, y, new Color(c.r, c.g, c.b, c.a * cover));
                }
            }
            t.Apply();
            return t;
        }

        /// <summary>A disc in <paramref name="bg"/>: a darker rim, a lighter ring inside it, and a fill lit from the top left.</summary>
        private static Texture2D MakeEmblem(Color bg)
        {
            Texture2D t = NewTexture();
            const float half = Size * 0.5f, radius = Size * 0.5f - 1f, rimW = 3.5f;
            Color rim = Scale(bg, 0.5f), ring = Scale(bg, 1.35f);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float px = x + 0.5f - half, py = y + 0.5f - half;
                    float dist = (float)Math.Sqrt(px * px + py * py);
                    float d = dist - radius;
                    float cover = Mathf.Clamp01(0.5f - d);
                    // Light falls from the top left (row 0 is the bottom): the shade runs from
                    // about 1.05 at that edge through 0.93 in the centre to 0.6 opposite.
                    float lit = 0.925f + 0.225f * (py - px) / (radius * 1.4142f) - 0.1f * dist / radius;
                    Color c = Scale(bg, lit);
                    c = Mix(c, ring, Mathf.Clamp01(d + rimW + 1.5f) * 0.6f);
                    c = Mix(c, rim, Mathf.Clamp01(d + rimW + 0.5f));
                    t.SetPixel(x, y, new Color(c.r, c.g, c.b, bg.a * cover));
                }
            }
            t.Apply();
            return t;
        }

        private static Color Scale(Color c, float k)
        {
            return new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), c.a);
        }

        private static Color Mix(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        private static int ToByte(float v)
        {
            return Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
        }
    }
}
