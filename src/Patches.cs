using HarmonyLib;

namespace SteamAD
{
    // The game events the discoveries rest on, handed over by Harmony. Each hook is a class of its
    // own, so one the game no longer matches is skipped alone (Plugin.PatchAllSafely).

    [HarmonyPatch(typeof(Tameable), "Tame")]
    internal static class TamePatch
    {
        private static void Postfix(Tameable __instance) { Discovery.OnTamed(Utils.GetPrefabName(__instance.gameObject)); }
    }

    // Procreate is the moment the offspring is born.
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class ProcreatePatch
    {
        private static void Postfix(Procreation __instance) { Discovery.OnBred(Utils.GetPrefabName(__instance.gameObject)); }
    }

    // True when the player got into the saddle.
    [HarmonyPatch(typeof(Sadle), "Interact")]
    internal static class SadlePatch
    {
        private static void Postfix(Sadle __instance, bool __result)
        {
            if (__result && __instance.m_character != null) Discovery.OnRidden(Utils.GetPrefabName(__instance.m_character.gameObject));
        }
    }

    [HarmonyPatch(typeof(Trader), "Interact")]
    internal static class TraderInteractPatch
    {
        private static void Postfix(Trader __instance) { Discovery.OnTrader(__instance.m_name); }
    }

    // Live traders, so Observe can tell when the player stands near one.
    [HarmonyPatch(typeof(Trader), "Start")]
    internal static class TraderStartPatch
    {
        private static void Postfix(Trader __instance) { Discovery.Traders.Add(__instance); }
    }

    [HarmonyPatch(typeof(Vegvisir), "Interact")]
    internal static class VegvisirPatch
    {
        private static void Postfix(Vegvisir __instance) { Discovery.OnVegvisir(RF.Obj(__instance, "m_locations")); }
    }

    [HarmonyPatch(typeof(OfferingBowl), "SpawnBoss")]
    internal static class SummonPatch
    {
        private static void Postfix(OfferingBowl __instance, bool __result) { if (__result) Discovery.OnSummoned(__instance.m_bossPrefab); }
    }

    // Before the damage lands, so the hit is read as it was dealt.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class DamagePatch
    {
        private static void Prefix(Character __instance, HitData hit) { Reactions.OnHit(__instance, hit); }
    }

    // Before the creature is gone, while its world data can still be read.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class DeathPatch
    {
        private static void Prefix(Character __instance) { if (UqolData.Killed(__instance)) Discovery.MarkChanged(); }
    }

    // The game is about to write the character: what was recorded since the last flush goes with it.
    [HarmonyPatch(typeof(Player), "Save")]
    internal static class SavePatch
    {
        private static void Prefix(Player __instance) { Store.BeforeSave(__instance); }
    }

    [HarmonyPatch(typeof(RuneStone), "Interact")]
    internal static class RuneStonePatch
    {
        private static void Postfix(RuneStone __instance)
        {
            // The Library reads these as "place|text".
            Store.ReadTexts.Add(__instance.m_label + "|" + __instance.m_text);
            Store.RecordText(__instance.m_text, __instance.transform.position, true);
        }
    }

    // The databases hold the game's own content when they wake; mods add theirs after, so
    // whatever the captures miss is a mod's.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBPatch
    {
        private static void Prefix(ObjectDB __instance) { Baseline.CaptureItems(__instance); }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScenePatch
    {
        private static void Prefix(ZNetScene __instance) { Baseline.CapturePrefabs(__instance); }
    }

    [HarmonyPatch(typeof(ZoneSystem), "Awake")]
    internal static class ZoneSystemPatch
    {
        private static void Prefix(ZoneSystem __instance) { Baseline.CaptureLocations(__instance); }
    }

    [HarmonyPatch(typeof(RandEventSystem), "Awake")]
    internal static class RandEventSystemPatch
    {
        private static void Prefix(RandEventSystem __instance) { Baseline.CaptureEvents(__instance); }
    }

    // The console command that opens the panel; outside a world it answers why it cannot.
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class TerminalPatch
    {
        private static void Postfix()
        {
            new Terminal.ConsoleCommand(Plugin.PanelCommand, "Opens the " + Plugin.Name + " panel", args =>
            {
                string message = Panel.RequestOpen();
                if (message != null) args.Context.AddString(message);
            });
        }
    }
}
