using HarmonyLib;

namespace SteamAD
{
    // The game's two achievement blocks, answered through AchievementGate (Cfg's "3 - Steam
    // achievements" options, or Ultimate QOL's). Postfixes, so the game's own answer stands while
    // the options are off.

    // The game runs modded or the world has modifiers.
    [HarmonyPatch(typeof(Achievements), "IsWorldCheated")]
    internal static class WorldCheatedPatch
    {
        private static void Postfix(ref bool __result) { if (AchievementGate.AllowedNow) __result = false; }
    }

    // Cheats were used: only AchievementsEvenWithCheats lifts it, and only together with AllowAchievements.
    [HarmonyPatch(typeof(Achievements), "IsCheatedAtAll")]
    internal static class CheatedAtAllPatch
    {
        private static void Postfix(ref bool __result) { if (AchievementGate.AllowedNow && AchievementGate.AnywayNow) __result = false; }
    }
}
