/*
 * Assigns each catalog entry a progression stage from 0 (unknown) to 7. Of is the entry point: it
 * checks the entry's cache, and Work then decides by kind. Items come from the fixed table, or
 * else from the recipe that makes them. Recipes and pieces go through Max over their ingredient
 * tokens, and each ingredient calls Of again. The catalog lookups must be filled before the first
 * call, because a result stays cached on the entry once computed.
 */
using System;
using System.Collections.Generic;

namespace SteamAD
{
    // Progression stages: the game's seven biomes in progression order (Meadows -> AshLands).
    // Per-prefab stage TABLE first (fast and exact for known content), then a RECURSIVE resolution: a recipe
    // or piece takes the maximum stage of its ingredients, and an item missing from the table asks its
    // recipe, MEMOIZED on the entry's own Stage cache. Index 0 = unknown, 1..7 = Meadows..AshLands.
    internal static class Stages
    {
        internal const int Count = 7;
        /// <summary>
        /// Indexed by stage, so BiomeNames[Count] is AshLands and index 0 is the empty name of the
        /// unknown stage.
        /// </summary>
        internal static readonly string[] BiomeNames = { "", "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands" };

        /// <summary>
        /// Prefab names are matched case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, int> Table = new Dictionary<string, int>(StringComparer.Ordinal);

        static Stages()
        {
            Put(1, "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide", "Feathers", "BoneFragments",
                   "Raspberry", "Mushroom", "Honey", "NeckTail", "RawMeat", "DeerMeat", "Dandelion");
            Put(2, "HardAntler", "TrophyEikthyr", "Copper", "CopperOre", "CopperScrap", "Tin", "TinOre", "Bronze", "BronzeNails",
                   "FineWood", "RoundLog", "TrollHide", "GreydwarfEye", "SurtlingCore", "AncientSeed", "Blueberries", "Thistle",
                   "Carrot", "CarrotSeeds", "Coal", "TrophyGreydwarf", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman", "TrophyTroll", "TrophySkeleton");
            Put(3, "TrophyTheElder", "CryptKey", "Iron", "IronOre", "IronScrap", "IronNails", "ElderBark", "Guck", "Chain", "Bloodbag",
                   "Entrails", "Ooze", "Root", "Turnip", "TurnipSeeds", "WitheredBone", "TrophyDraugr", "TrophyDraugrElite",
                   "TrophyDraugrFem", "TrophyLeech", "TrophyBlob", "TrophyWraith", "TrophySurtling");
            Put(4, "TrophyBonemass", "Wishbone", "Silver", "SilverOre", "WolfPelt", "WolfFang", "WolfClaw", "WolfHairBundle",
                   "WolfMeat", "Obsidian", "FreezeGland", "Crystal", "DragonEgg", "JuteRed", "Onion", "OnionSeeds", "TrophyHatchling",
                   "TrophyWolf", "TrophyFenring", "TrophySGolem");
            Put(5, "TrophyDragonQueen", "DragonTear", "BlackMetal", "BlackMetalScrap", "LoxPelt", "LoxMeat", "Needle", "Barley",
                   "BarleyFlour", "Flax", "LinenThread", "Tar", "GoblinTotem", "Cloudberry",
                   "TrophyDeathsquito", "TrophyGoblin", "TrophyGoblinBrute", "TrophyGoblinShaman", "TrophyLox");
            Put(6, "TrophyGoblinKing", "YagluthDrop", "Eitr", "BlackCore", "Carapace", "Mandible", "Softtissue",
                   "YggdrasilWood", "ScaleHide", "BlackMarble", "JuteBlue", "Sap", "Wisp", "RoyalJelly", "GiantBloodSack",
                   "MushroomJotunPuffs", "MushroomMagecap", "MushroomSmokePuff", "DvergrKey",
                   "TrophySeeker", "TrophySeekerBrute", "TrophyGjall", "TrophyTick", "TrophyDvergr");
            Put(7, "TrophySeekerQueen", "QueenDrop", "Flametal", "FlametalNew", "FlametalOre", "FlametalOreNew", "CharredBone", "AskHide",
                   "AsksvinMeat", "Blackwood", "Grausten", "CelestialFeather", "MorgenSinew", "MorgenHeart", "VoltureEgg", "ProustitePowder",
                   "SulfurStone", "TrophyCharredMelee", "TrophyCharredArcher", "TrophyCharredMage", "TrophyMorgen", "TrophyFader", "TrophyAsksvin", "TrophyVolture");
        }

        private static void Put(int stage, params string[] prefabs)
        {
            // A prefab listed twice keeps the stage from the later call.
            for (int i = 0; i < prefabs.Length; i++) Table[prefabs[i]] = stage;
        }

        // Every entry resolves at most once: the cached value lives on the entry itself (Stage<0 = not yet
        // known).
        internal static int Of(Entry e)
        {
            if (e == null) return 0;
            if (e.Stage >= 0) return e.Stage;
            e.Stage = 0;                                        // cut cycles (recipe gives the item, the item claims back)
            int stage;
            // A resolution that throws caches 0 instead of being retried.
            try { stage = Work(e); } catch { stage = 0; }
            e.Stage = stage;
            return stage;
        }

        private static int Work(Entry e)
        {
            switch (e.Kind)
            {
                // Recipes and pieces take the highest stage among their ingredients: a recipe of
                // Bronze (2) and DeerHide (1) gives 2.
                case Kind.Recipe: return Max(e.ResTokens);
                case Kind.Piece: return Max(e.PieceRes);
                case Kind.Item:
                {
                    int s;
                    // The table wins over the recipe; an item found in neither stays 0.
                    if (Table.TryGetValue(e.Prefab, out s)) return s;
                    Entry r;
                    // Asks the recipe that makes this item. If that recipe lists the item itself,
                    // the placeholder 0 set in Of ends the loop.
                    if (Catalog.RecipeByPrefab.TryGetValue(e.Prefab, out r)) return Of(r);
                    return 0;
                }
                default: return 0;
            }
        }

        private static int Max(string[] tokens)
        {
            int best = 0;
            // Null or empty ingredient lists, and tokens with no item entry, add nothing, so such
            // a recipe resolves to 0.
            if (tokens == null) return 0;
            for (int i = 0; i < tokens.Length; i++)
            {
                Entry item;
                if (!Catalog.ItemByToken.TryGetValue(tokens[i], out item)) continue;
                int s = Of(item);
                if (s > best) best = s;
            }
            return best;
        }
    }
}
