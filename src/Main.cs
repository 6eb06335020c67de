/*
 * Loads this plugin's settings and translations, applies each Harmony patch class on its own,
 * attaches the panel and registers its console command through SCMPanel. Each frame it toggles the
 * panel on the configured key and calls Discovery.Tick, with repeated errors rate-limited by
 * WarnOnce. Integration builds the list shown on the other-mods pages from three sources: the
 * BepInEx chainloader's installed plugins, the ScmGuid plugin's registry read by reflection, and
 * each package's manifest.json and icon.png. It then appends promo cards for Promos entries that
 * are not installed. Refresh runs at most once a second and rebuilds only when the plugin count or
 * registry revision changes, keeping existing LinkedMod objects so their cached icons and
 * measurements survive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SteamAD
{
    /// <summary>
    /// The soft dependency makes BepInEx load the UqolGuid plugin first when it is installed, while
    /// this plugin still loads without it.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Integration.UqolGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony instance id, and it is pre-seeded into Refresh's seen set so this
        /// plugin never lists itself.
        /// </summary>
        public const string Guid = "Cynotix.SteamAchievementsDiscoveries";
        public const string Name = "Steam Achievements & Discoveries";
        public const string Version = "1.0.7";
        /// <summary>
        /// Refresh skips any registry command starting with this text, so this plugin's own panel
        /// is not offered as another mod.
        /// </summary>
        public const string PanelCommand = "discoveries_config";
        public const string Author = "Cynotix";
        public const string DiscordUrl = "https://discord.example/invite";

        /// <summary>Ultimate QoL — the admin panel that extends with every Cynotix mod you install.</summary>
        public const string UqolUrl = "https://thunderstore.io/c/valheim/p/Cynotix/Ultimate_QOL/";
        public const string ModUrl = "https://thunderstore.io/c/valheim/p/Cynotix/Steam_Achievements_And_Discoveries/";
        public const string OdinBetUrl = "https://thunderstore.io/c/valheim/p/Cynotix/OdinBet_ForgeOfPotential/";

        /// <summary>
        /// Set first thing in Awake; the static log helpers check it for null, so calls made before
        /// Awake fall back or do nothing.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Unscaled time of the last logged warning per source key, read and written only by
        /// WarnOnce.
        /// </summary>
        private readonly Dictionary<string, float> _lastWarn = new Dictionary<string, float>();
        private Harmony _harmony;

        /// <summary>
        /// Cfg is initialized before anything else, so Cfg.PanelKey is available by the first
        /// Update. A failed SCMPanel registration only logs a warning, and the rest of loading
        /// still finishes.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Cfg.Initialize(Config);
            Translation.Initialize(Path.GetDirectoryName(Info.Location));
            _harmony = new Harmony(Guid);
            PatchAllSafely();
            Panel.Ensure(gameObject);
            try { SCMPanel.Register(PanelCommand); }
            catch (Exception exception) { Warn("Ultimate SCM registration skipped: " + exception.Message); }
            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        /// <summary>
        /// Patches each type carrying HarmonyPatch separately instead of calling PatchAll, so a
        /// class whose target cannot be patched is skipped with a warning while the others still
        /// apply. Inherited attributes are not considered.
        /// </summary>
        private void PatchAllSafely()
        {
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
                if (type.IsDefined(typeof(HarmonyPatch), false))
                    try { _harmony.CreateClassProcessor(type).Patch(); }
                    catch (Exception exception) { Warn("Skipped patch " + type.Name + ": " + exception.Message); }
        }

        /// <summary>
        /// The key handling and Discovery.Tick sit in separate try blocks, so an error in one does
        /// not stop the other. Both report through WarnOnce, because an exception thrown every
        /// frame would otherwise flood the log.
        /// </summary>
        private void Update()
        {
            try
            {
                // The panel must not close/open while text input is active.
                if (Player.m_localPlayer != null && !Panel.Typing && GameAccess.KeyDown(Cfg.PanelKey.Value)
                    && !GameAccess.KeyboardBusy())
                {
                    if (Panel.IsOpen) Panel.Close();
                    else Panel.Open();
                }
            }
            catch (Exception exception) { WarnOnce("key", exception.Message); }
            // The tick warning logs the full exception text, stack trace included; the key warning
            // logs only the message.
            try { Discovery.Tick(); }
            catch (Exception exception) { WarnOnce("tick", exception.ToString()); }
        }

        /// <summary>
        /// Both helpers swallow every exception, so logging can never throw back into the caller.
        /// </summary>
        internal static void Log(string message) { try { if (Instance != null) Instance.Logger.LogInfo(message); } catch { } }
        /// <summary>
        /// Without Instance, the warning goes to Unity's Debug log with the plugin name as a
        /// prefix.
        /// </summary>
        internal static void Warn(string message) { try { if (Instance != null) Instance.Logger.LogWarning(message); else Debug.LogWarning("[" + Name + "] " + message); } catch { } }

        /// <summary>
        /// Logs at most once per 30 seconds for each source key. Example: a warning at 10 s logs,
        /// one at 25 s is dropped, and one at 41 s logs and restarts the window. Unlike Warn, this
        /// returns silently when Instance is null.
        /// </summary>
        internal static void WarnOnce(string source, string message)
        {
            if (Instance == null) return;
            var now = Time.unscaledTime;
            if (Instance._lastWarn.TryGetValue(source, out var last) && now - last < 30f) return;
            Instance._lastWarn[source] = now;
            Warn(source + ": " + message);
        }
    }

    /// <summary>One Cynotix mod, shown on the "other mods" pages.</summary>
    internal sealed class LinkedMod
    {
        /// <summary>
        /// Serves as the key for reuse across rebuilds. For a registry entry with no owner it is
        /// "cmd:" plus the command; for a promo card it is "promo:" plus the guid.
        /// </summary>
        internal string Guid;
        internal string Command;        // opened with the game's console command system
        internal string IconPath;       // icon file on disk (loaded on demand)
        internal bool AdminOnly;
        internal bool IsUqol;           // Ultimate QoL: rounded icon + featured row
        internal string Url;            // set for promo targets (thunderstore page)
        internal string IconSpec;       // icon reference of a promo card
        internal bool ScmSelf;          // Ultimate SCM's own entry (opened through its ConfigPanel)

        /// <summary>The Ultimate SCM registration this entry came from, if any.</summary>
        internal object ScmRegistration;
        /// <summary>
        /// _iconLoaded is tracked apart from _icon, so a load that returns null is not retried on
        /// every access.
        /// </summary>
        private Texture2D _icon;
        private bool _iconLoaded;

        internal string Name = "";
        internal string Description = "";
        internal string Version = "";
        /// <summary>
        /// These fit fields live on the object and travel with it through Reuse, so measurements
        /// survive a list rebuild.
        /// </summary>
        internal float FitWidth = -1f;       // -1 = not measured
        internal int FitVersion = -1;
        internal string FitName, FitDesc, FitVersionText;
        internal float FitDescH;

        internal Texture2D Icon
        {
            get
            {
                // The icon the registration carries wins. Otherwise IconPath is loaded from disk
                // without mipmaps, and the result is cached even when it is null.
                if (_iconLoaded) return _icon;
                _iconLoaded = true;
                _icon = Integration.ScmIcon(ScmRegistration) ?? Integration.LoadImage(IconPath, false);
                return _icon;
            }
        }
    }

    /// <summary>
    /// The other Cynotix mods, read straight from BepInEx at view time: what is installed,
    /// what the command does, and what their own manifest says about themselves.
    ///
    /// Sources:
    ///  - <b>presence</b> via <see cref="Chainloader.PluginInfos"/>,
    ///  - <b>command</b> from SCM's <c>ExternalPanelRegistry.Registrations</c>, read by reflection
    ///    so the DLL still loads without SCM installed,
    ///  - <b>icon + blurb + version</b> from the mod's manifest.json / icon.png on disk.
    /// </summary>
    internal static class Integration
    {
        internal const string UqolGuid = "Cynotix.UltimateQOL";
        private const string ScmGuid = "Cynotix.UltimateSCM";
        /// <summary>
        /// Guid and console-command pairs for mods that open their own panel through a console
        /// command rather than through the registry.
        /// </summary>
        private static readonly string[,] Known =
        {
            { UqolGuid, "ultimateqol_config" },
            { "OdinBet.ForgeOfPotential", "odinbet_config" },
        };

        /// <summary>
        /// Rebuilt by Refresh in this order: the SCM entry, then the remaining installed entries
        /// sorted by name, then the promo cards.
        /// </summary>
        internal static readonly List<LinkedMod> Mods = new List<LinkedMod>();

        // ----- promoted mods: a card for every Cynotix mod that is NOT installed -----
        private static readonly string[,] Promos =
        {
            // { guid, name, blurb, url, icon }
            { UqolGuid, "Ultimate QOL",
              "All-in-one QOL: craft/build from chests, station automation, animals, farming, portals, bosses and progression, difficulty, advanced building, map sharing, smooth saves. Server-synced in-game admin panel, 15 languages.",
              Plugin.UqolUrl, "p:piece_workbench" },
            { "OdinBet.ForgeOfPotential", "OdinBet ForgeOfPotential",
              "Gamble on your gear. Or lose it. Set the odds at the Refinement Forge, choose what a failure costs, announce every win and wreck. Plus an in-game settings panel, a Hall of Fame, Elemental Infusions on Thunder Nights and Odin's visit.",
              Plugin.OdinBetUrl, "p:forge" },
        };
        /// <summary>
        /// -1 means the list has never been built. It bypasses the one-second throttle and can
        /// never equal a real plugin count, so the first Refresh always rebuilds.
        /// </summary>
        private static int _pluginCount = -1;
        private static int _scmRevision = int.MinValue;
        private static float _nextRefresh;
        /// <summary>
        /// Keyed "FullName.field". Failed lookups are stored as null, so a missing field is looked
        /// up only once.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> RegFields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);

        internal static bool UqolInstalled
        {
            // Reports false if the chainloader throws.
            get { try { return Chainloader.PluginInfos.ContainsKey(UqolGuid); } catch { return false; } }
        }

        /// <summary>
        /// Callers may invoke this every frame; the cheap checks below decide whether anything is
        /// rebuilt.
        /// </summary>
        internal static void Refresh()
        {
            var now = Time.unscaledTime;
            if (_pluginCount >= 0 && now < _nextRefresh) return;
            _nextRefresh = now + 1f;
            int count;
            // If the chainloader cannot be read, Mods keeps its previous contents, and the next
            // attempt waits for the one-second timer.
            try { count = Chainloader.PluginInfos.Count; } catch { return; }
            // ResolveScm must run first, because it caches the property that ScmRevision reads.
            ResolveScm();
            var scmRevision = ScmRevision();
            if (count == _pluginCount && scmRevision == _scmRevision) return;
            _pluginCount = count;
            _scmRevision = scmRevision;

            // Keep the loaded mods (and their icon textures) across rebuilds.
            var old = new Dictionary<string, LinkedMod>(StringComparer.OrdinalIgnoreCase);
            // Indexes the previous entries case-insensitively by Guid; the first entry for a Guid
            // wins.
            for (var i = 0; i < Mods.Count; i++)
                if (!string.IsNullOrEmpty(Mods[i].Guid) && !old.ContainsKey(Mods[i].Guid))
                    old[Mods[i].Guid] = Mods[i];
            Mods.Clear();

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Plugin.Guid };   // never list ourselves; dedupe targets
            var found = new List<LinkedMod>();
            try
            {
                // 1) Ultimate SCM — always named, whether or not it registers anything
                if (_scmPanelType != null && Chainloader.PluginInfos.TryGetValue(ScmGuid, out var scmInfo) && scmInfo != null)
                {
                    // The SCM entry is listed only when its ConfigPanel type resolved, because
                    // OpenScm needs that type to open it.
                    var scmEntry = Reuse(old, ScmGuid) ?? FromPlugin(scmInfo);
                    scmEntry.ScmSelf = true;
                    seen.Add(ScmGuid);
                    found.Add(scmEntry);
                }

                // 2) a well-known mod outside SCM's registry (its own console command)
                for (var i = 0; i < Known.GetLength(0); i++)
                {
                    var guid = Known[i, 0];
                    // Skipping guids already seen keeps the SCM entry from being listed again by
                    // this loop.
                    if (seen.Contains(guid)) continue;
                    if (Chainloader.PluginInfos.TryGetValue(guid, out var info) && info != null)
                    {
                        seen.Add(guid);
                        var it = Reuse(old, guid) ?? FromPlugin(info);
                        it.Command = Known[i, 1];
                        it.IsUqol = string.Equals(guid, UqolGuid, StringComparison.OrdinalIgnoreCase);
                        found.Add(it);
                    }
                }

                // 3) Ultimate SCM — whatever a mod registered there (a snapshot, not a live view)
                IDictionary regs = null;
                // Any reflection failure, or a value that is not an IDictionary, leaves regs null,
                // and the whole registry step is skipped.
                try { regs = _scmRegistrationsField?.GetValue(null) as IDictionary; } catch { }
                if (regs != null)
                {
                    object[] values;
                    // Copying the values out first means the loop does not enumerate the live
                    // registry. If copying fails, no registrations are listed.
                    try { values = new object[regs.Count]; regs.Values.CopyTo(values, 0); }
                    catch { values = new object[0]; }
                    for (var i = 0; i < values.Length; i++)
                    {
                        var reg = values[i];
                        if (reg == null) continue;
                        var owner = RegString(reg, "SourcePluginGuid");
                        var command = RegString(reg, "Command");
                        if (string.IsNullOrEmpty(command)) continue;
                        // StartsWith also catches this plugin's command when it is registered with
                        // arguments.
                        if (command.Trim().StartsWith(Plugin.PanelCommand, StringComparison.OrdinalIgnoreCase)) continue;
                        // Example: a registration with no SourcePluginGuid and Command
                        // "foo_config" gets the key "cmd:foo_config". A mod already added from
                        // Known shares its guid here and is skipped, so the Known command wins.
                        var key = string.IsNullOrEmpty(owner) ? "cmd:" + command : owner;
                        if (seen.Contains(key)) continue;
                        seen.Add(key);
                        var it = Reuse(old, key);
                        if (it == null)
                        {
                            // Manifest data is used when the owner is installed; otherwise the
                            // entry starts empty. Either way, Guid is set to the dedupe key.
                            it = !string.IsNullOrEmpty(owner) && Chainloader.PluginInfos.TryGetValue(owner, out var ownerInfo) && ownerInfo != null
                                    ? FromPlugin(ownerInfo) : new LinkedMod();
                            it.Guid = key;
                        }
                        it.Command = command;
                        it.ScmRegistration = reg;
                        var adminRaw = RegValue(reg, "AdminOnly");
                        // AdminOnly is true only when the field holds a boolean true; a missing or
                        // non-bool field counts as false.
                        it.AdminOnly = adminRaw is bool && (bool)adminRaw;
                        var regName = RegString(reg, "Name");
                        var regDescription = RegString(reg, "Description");
                        var regVersion = RegString(reg, "Version");
                        var regIconPath = RegString(reg, "IconPath");
                        // Non-empty registration values override the manifest values. Name falls
                        // back to the command, so no entry is left unnamed.
                        if (!string.IsNullOrEmpty(regName)) it.Name = regName.Trim();
                        if (!string.IsNullOrEmpty(regDescription)) it.Description = regDescription.Trim();
                        if (!string.IsNullOrEmpty(regVersion)) it.Version = regVersion.Trim();
                        if (!string.IsNullOrEmpty(regIconPath)) it.IconPath = regIconPath;
                        if (string.IsNullOrEmpty(it.Name)) it.Name = command;
                        found.Add(it);
                    }
                }
            }
            catch (Exception exception) { Plugin.Warn("Integration list: " + exception.Message); }

            // admin-only targets stay hidden here; Ultimate SCM's own entry comes first
            LinkedMod scmSelf = null;
            // The seen set allows at most one ScmSelf entry, so this finds that one entry.
            for (var i = 0; i < found.Count; i++) if (found[i].ScmSelf) scmSelf = found[i];
            // Removes the SCM entry, which is re-added at the top, along with admin-only entries.
            found.RemoveAll(x => x.ScmSelf || x.AdminOnly);
            // Sorts by display name, ignoring case, using the current culture.
            found.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase));
            if (scmSelf != null) Mods.Add(scmSelf);
            Mods.AddRange(found);

            // cards for installable Cynotix mods that are not installed yet
            for (var i = 0; i < Promos.GetLength(0); i++)
            {
                bool installed;
                // If the chainloader throws, the mod counts as not installed, so its card is still
                // shown.
                try { installed = Chainloader.PluginInfos.ContainsKey(Promos[i, 0]); } catch { installed = false; }
                if (installed) continue;
                var promo = new LinkedMod();
                promo.Guid = "promo:" + Promos[i, 0];
                promo.Name = Promos[i, 1];
                promo.Description = Promos[i, 2];
                promo.Url = Promos[i, 3];
                promo.IconSpec = Promos[i, 4];
                promo.IsUqol = string.Equals(Promos[i, 0], UqolGuid, StringComparison.OrdinalIgnoreCase);
                // Promo cards are created fresh on each rebuild and never reused, and only rows
                // with a URL are added.
                if (!string.IsNullOrEmpty(promo.Url)) Mods.Add(promo);
            }
        }

        // keep loaded icon textures / measures across list rebuilds (keyed by mod)
        private static LinkedMod Reuse(Dictionary<string, LinkedMod> old, string key)
        {
            // Returns null when the key was not in the previous list, so callers build a new
            // entry.
            return old.TryGetValue(key, out var m) ? m : null;
        }

        /// <summary>Opens a mod's panel: Ultimate SCM through its ConfigPanel, every other mod
        /// by running its console command.</summary>
        internal static bool Open(LinkedMod m)
        {
            // Returns true only when a command actually ran or the SCM panel opened. Every failure
            // returns false, and any exception is logged as a warning.
            try
            {
                if (m == null) return false;
                if (m.ScmSelf)
                    return OpenScm();
                if (string.IsNullOrEmpty(m.Command)) return false;
                var term = Console.instance;
                if (term == null) return false;
                // Only the first word is looked up. Example: "foo_config reset" looks up
                // "foo_config", and the full string, arguments included, is run.
                var full = m.Command.Trim();
                var space = full.IndexOf(' ');
                var name = space < 0 ? full : full.Substring(0, space);
                // The game's static command table is located by reflection once and then cached.
                if (_commandsField == null)
                    _commandsField = typeof(Terminal).GetField("commands", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                var commands = _commandsField != null ? _commandsField.GetValue(null) as IDictionary : null;
                if (commands == null) return false;
                // commands are keyed in lower case; fall back to the current culture's lowering
                var key = name.ToLowerInvariant();
                // Tries the invariant lowercasing first, then the current culture's; if neither
                // key exists, nothing runs.
                if (!commands.Contains(key)) key = name.ToLower();
                if (!commands.Contains(key)) return false;
                var command = commands[key] as Terminal.ConsoleCommand;
                // A command that reports itself not valid for this terminal is not run.
                if (command == null || !command.IsValid(term, false)) return false;
                term.TryRunCommand(full, false, false);
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Warn("Could not open the panel of " + (m != null ? m.Name : "?") + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets the static Instance, then calls its parameterless Open method, and returns false if
        /// any piece is missing. Exceptions propagate to Open's catch.
        /// </summary>
        private static bool OpenScm()
        {
            if (_scmPanelType == null) return false;
            var instanceProperty = _scmPanelType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var panel = instanceProperty != null ? instanceProperty.GetValue(null, null) : null;
            if (panel == null) return false;
            var open = _scmPanelType.GetMethod("Open", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (open == null) return false;
            open.Invoke(panel, null);
            return true;
        }

        private static FieldInfo _scmRegistrationsField;
        private static PropertyInfo _scmRevisionProp;
        private static Type _scmPanelType;
        private static bool _scmResolved;

        /// <summary>
        /// Finds the SCM assembly through the loaded plugin instance's type, then caches the
        /// registry field, the revision property and the panel type.
        /// </summary>
        private static void ResolveScm()
        {
            if (_scmResolved) return;
            Assembly asm = null;
            try
            {
                if (Chainloader.PluginInfos.TryGetValue(ScmGuid, out var info) && info != null && info.Instance != null)
                    asm = info.Instance.GetType().Assembly;
            }
            catch { }
            // Before a local player exists, a miss stays unresolved, so later Refresh calls try
            // again in case the plugin loads afterwards.
            if (asm == null)
            {
                // once we are in game a miss here is final
                if (Player.m_localPlayer != null) _scmResolved = true;
                return;
            }
            // Marked resolved before the lookups, so a failing lookup is not retried.
            _scmResolved = true;
            try
            {
                const BindingFlags lookup = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                var registryType = asm.GetType("UltimateSCM.ExternalPanelRegistry", false);
                if (registryType != null)
                {
                    _scmRegistrationsField = registryType.GetField("Registrations", lookup);
                    _scmRevisionProp = registryType.GetProperty("Revision", lookup);
                }
                _scmPanelType = asm.GetType("UltimateSCM.UI.ConfigPanel", false);
            }
            catch (Exception exception) { Plugin.Warn("Ultimate SCM integration: " + exception.Message); }
        }

        private static PropertyInfo _regIcon;
        private static FieldInfo _commandsField;

        /// <summary>
        /// -1 means no SCM, -2 means the panel type exists without a Revision property, and -3
        /// means reading the property failed. A change between any of these states triggers a
        /// rebuild.
        /// </summary>
        private static int ScmRevision()
        {
            try
            {
                return _scmRevisionProp != null ? (int)_scmRevisionProp.GetValue(null, null)
                     : _scmPanelType != null ? -2 : -1;
            }
            catch { return -3; }
        }

        // SCMRegistration is SCM's internal type: read by field name, cached per concrete type
        private static object RegValue(object reg, string field)
        {
            // The cache key includes the type's full name, so registration types from different
            // assemblies do not share entries.
            var t = reg.GetType();
            var key = t.FullName + "." + field;
            if (!RegFields.TryGetValue(key, out var f))
            {
                f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                RegFields[key] = f;
            }
            // Returns null for a missing field or a failed read, so callers treat both like an
            // absent value.
            try { return f != null ? f.GetValue(reg) : null; } catch { return null; }
        }

        private static string RegString(object reg, string field)
        {
            // Returns null when the field holds a non-string value.
            return RegValue(reg, field) as string;
        }

        /// <summary>The icon an SCM registration carries (its <c>IconTexture</c>), or null.</summary>
        internal static Texture2D ScmIcon(object reg)
        {
            if (reg == null) return null;
            try
            {
                // The property is resolved from the first registration's type and then reused for
                // every later registration.
                if (_regIcon == null)
                    _regIcon = reg.GetType().GetProperty("IconTexture", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return _regIcon != null ? _regIcon.GetValue(reg, null) as Texture2D : null;
            }
            catch { return null; }
        }

        /// <summary>Name / description / version / icon from the plugin's own manifest.json + icon.png.</summary>
        private static LinkedMod FromPlugin(PluginInfo info)
        {
            // Fills the entry from BepInEx metadata first, then lets manifest values override it.
            // Example: a manifest name "Some_Mod" becomes "Some Mod". An empty description is
            // accepted, but name and version must be non-empty to override. If an exception
            // occurs, the fields set so far are kept.
            var m = new LinkedMod();
            try
            {
                m.Guid = info.Metadata.GUID;
                m.Name = info.Metadata.Name ?? m.Guid;
                m.Version = info.Metadata.Version != null ? info.Metadata.Version.ToString() : "";
                var root = PackageRoot(info.Location);
                if (root != null)
                {
                    var manifest = Path.Combine(root, "manifest.json");
                    if (File.Exists(manifest))
                    {
                        var json = File.ReadAllText(manifest);
                        var name = JsonString(json, "name");
                        var description = JsonString(json, "description");
                        var version = JsonString(json, "version_number");
                        if (!string.IsNullOrEmpty(name)) m.Name = name.Replace('_', ' ');
                        if (description != null) m.Description = description;
                        if (!string.IsNullOrEmpty(version)) m.Version = version;
                    }
                    var icon = Path.Combine(root, "icon.png");
                    if (File.Exists(icon)) m.IconPath = icon;
                }
            }
            catch (Exception exception) { Plugin.Warn("Integration data of " + m.Guid + ": " + exception.Message); }
            return m;
        }

        /// <summary>Walks upward from the plugin dll to the folder that carries manifest.json.</summary>
        private static string PackageRoot(string location)
        {
            // Checks the dll's folder and at most three parents. It returns null on reaching the
            // BepInEx plugins root, so a manifest in or above that folder is never used. Example:
            // plugins/Pack/sub/mod.dll checks sub, then Pack.
            if (string.IsNullOrEmpty(location)) return null;
            var dir = Path.GetDirectoryName(location);
            string pluginsRoot = null;
            try { pluginsRoot = Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/'); } catch { }
            for (var i = 0; i < 4 && !string.IsNullOrEmpty(dir); i++)
            {
                string full;
                try { full = Path.GetFullPath(dir).TrimEnd('\\', '/'); } catch { return null; }
                if (pluginsRoot != null && string.Equals(full, pluginsRoot, StringComparison.OrdinalIgnoreCase)) return null;
                if (File.Exists(Path.Combine(dir, "manifest.json"))) return dir;
                var parent = Directory.GetParent(dir);
                dir = parent != null ? parent.FullName : null;
            }
            return null;
        }

        // Manifests are small and mostly one-line JSON; a regex avoids a JSON dependency and
        // reads identically whether the file is minified or pretty-printed.
        private static string JsonString(string json, string key)
        {
            // Captures a quoted string value, escaped characters included, for the first
            // occurrence of the key anywhere in the text. Non-string values return null.
            var m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value).Trim() : null;
        }

        private static MethodInfo _loadImage;
        private static bool _loadImageResolved;

        /// <summary>Loads a PNG from disk into a texture, resolving UnityEngine.ImageConversionModule
        /// by name so the mod still runs if that module is ever stripped.</summary>
        internal static Texture2D LoadImage(string path, bool mipmaps)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                // In batch mode there is no rendering, so no texture is created.
                if (Application.isBatchMode || !File.Exists(path)) return null;
                // The reflection lookup runs once; if it fails, every later call returns null.
                if (!_loadImageResolved)
                {
                    _loadImageResolved = true;
                    var t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                    if (t != null)
                        _loadImage = t.GetMethod("LoadImage", BindingFlags.Static | BindingFlags.Public,
                                                  null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                }
                if (_loadImage == null) return null;
                var png = File.ReadAllBytes(path);
                if (png.Length == 0) return null;
                // The 2x2 size is only a starting point; Unity's LoadImage resizes the texture to
                // the image.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
                // Keeps the texture out of scene unloading and saving, so it lives until it is
                // destroyed explicitly.
                texture.hideFlags = HideFlags.HideAndDontSave;
                var loaded = _loadImage.Invoke(null, new object[] { texture, png });
                // A false result means the bytes were not a readable image; the texture is
                // destroyed so it does not leak.
                if (loaded is bool && !(bool)loaded)
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                // Trilinear filtering, anisotropy and a negative mip bias are applied only when
                // mipmaps exist; icons loaded by LinkedMod take the bilinear path.
                texture.filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Bilinear;
                if (mipmaps)
                {
                    texture.anisoLevel = 8;
                    texture.mipMapBias = -0.6f;
                }
                return texture;
            }
            catch (Exception exception)
            {
                Plugin.Warn("Image " + path + ": " + exception.Message);
                return null;
            }
        }
    }
}
