namespace SteamAD
{
    // === Who decides whether Steam achievements may unlock ================
    //
    // Ultimate QOL carries the same two options. When it is installed with them, its
    // options are the ones that count and ours are ignored, so both mods never disagree.
    //
    internal static class AchievementGate
    {
        /// <summary>
        /// True when this plugin's own options decide. The test is the companion's options and not
        /// UqolBridge.Installed: an old Ultimate QOL without them cannot take a change, so ours
        /// must stay in charge.
        /// </summary>
        internal static bool Standalone { get { return !UqolBridge.HasAchievementOptions; } }

        /// <summary>The stored "allow achievements" value of whichever side decides.</summary>
        internal static bool AllowedNow
        {
            get { return Standalone ? Cfg.AllowAchievements.Value : UqolBridge.Allowed; }
        }

        /// <summary>
        /// The stored "even with cheats" value, shown as it is. It only has an effect together with
        /// AllowedNow; the settings page greys it out while that is off.
        /// </summary>
        internal static bool AnywayNow
        {
            get { return Standalone ? Cfg.AllowWithCheats.Value : UqolBridge.Anyway; }
        }
    }
}
