// Stand-in for the game's classes (the game assembly is not available here), written from the
// plugin's callers: the console, chat, menus, map, message HUD, input and localization.
// The host (a test or the example program) sets the visible flags to simulate open windows.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public bool IsCheat;
        public ConsoleEvent Action;

        // Registers itself under its lower-case name, replacing an older command of that name.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Action = action;
            IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }

        // A cheat command runs only with cheats on, unless the caller skips the check.
        public bool IsValid(Terminal context, bool skipAllowedCheck)
        {
            return !IsCheat || skipAllowedCheck || s_cheatsEnabled;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            if (Action != null)
            {
                Action(args);
            }
        }
    }

    // Every console command by lower-case name; read by the plugin by name (declared here, on
    // Terminal itself).
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public static bool s_cheatsEnabled;

    private static bool s_initialized;

    // Lines the terminal printed (unknown commands, command output).
    public readonly List<string> m_output = new List<string>();

    private void Awake()
    {
        InitTerminal();
    }

    // The game's own commands, registered once, when the first terminal wakes.
    private static void InitTerminal()
    {
        if (s_initialized)
        {
            return;
        }
        s_initialized = true;
        // Turning the cheats on is counted in the profile, which then no longer earns achievements.
        new ConsoleCommand("devcommands", "Toggles the cheat commands", args =>
        {
            s_cheatsEnabled = !s_cheatsEnabled;
            if (s_cheatsEnabled && Game.instance != null)
            {
                Game.instance.GetPlayerProfile().Stats.Inc(PlayerStatType.Cheats, 1f);
            }
            args.Context.AddString("Dev commands: " + s_cheatsEnabled);
        });
    }

    // Runs "name arg arg": looks the first word up and calls its action.
    public void TryRunCommand(string text, bool silentFail, bool skipAllowedCheck)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        string[] args = text.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0)
        {
            return;
        }
        ConsoleCommand command;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out command) || !command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail)
            {
                AddString("Unknown command: " + args[0]);
            }
            return;
        }
        command.RunAction(new ConsoleEventArgs { Context = this });
    }

    public void AddString(string text)
    {
        m_output.Add(text);
    }
}

// The game's F5 console; m_chatWindow is its window, active while the console is open.
public class Console : Terminal
{
    public static Console instance { get; set; }

    public Component m_chatWindow;

    public static bool IsVisible()
    {
        return instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeSelf;
    }

    // Opens or closes the console window (host helper).
    public void SetVisible(bool visible)
    {
        m_chatWindow.gameObject.SetActive(visible);
    }
}

public class Chat : Terminal
{
    public static Chat instance { get; set; }

    public bool m_hasFocus;                    // the chat input has the keyboard (host-set)

    public bool HasFocus()
    {
        return m_hasFocus;
    }

    // "x y z" with invariant numbers, for the host's output.
    internal static string Xyz(Vector3 v)
    {
        System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;
        return v.x.ToString(c) + " " + v.y.ToString(c) + " " + v.z.ToString(c);
    }

    // Marks a point on everybody's map; the stand-in tells the host.
    public void SendPing(Vector3 position)
    {
        EngineHost.Print("ping " + Xyz(position));
    }
}

// A text entry dialog (sign text, portal tag ...).
public class TextInput : MonoBehaviour
{
    public static bool s_visible;              // host-set

    public static bool IsVisible()
    {
        return s_visible;
    }
}

// The in-game (Esc) menu.
public class Menu : MonoBehaviour
{
    public static bool s_visible;              // host-set

    public static bool IsVisible()
    {
        return s_visible;
    }
}

// A trader's shop window.
public class StoreGui : MonoBehaviour
{
    public static bool s_visible;              // host-set

    public static bool IsVisible()
    {
        return s_visible;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; set; }

    public bool m_visible;                     // host-set

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void Hide()
    {
        m_visible = false;
    }

    public Recipe m_craftRecipe;                   // the recipe chosen in the crafting tab
    public ItemDrop.ItemData m_craftUpgradeItem;   // the carried item it upgrades; null crafts a new one

    // Crafts the chosen recipe: a new item at quality 1, or the carried one a quality higher. The
    // player knows the recipe and the item, and the statistics count it.
    public void DoCrafting(Player player)
    {
        PlayerProfile.PlayerStats stats = Game.instance.GetPlayerProfile().Stats;
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality++;
            stats.Inc(PlayerStatType.Upgrades, 1f);
        }
        else
        {
            player.AddKnownItem(player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount, 1));
            stats.Inc(PlayerStatType.Crafts, 1f);
            stats.Inc(stats.m_itemCraftStats, m_craftRecipe.m_item.name);
        }
        player.AddKnownRecipe(m_craftRecipe);
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
        Hildir1,
        Hildir2,
        Hildir3
    }

    public static Minimap instance { get; set; }

    public static bool s_inTextInput;          // naming a pin (host-set)

    // Metres per map pixel, and which pixels of the square map the player has explored
    // (textureSize x textureSize bits; SmallWorld sets both).
    public float m_pixelSize;
    public int m_textureSize;
    private BitArray m_explored;

    // The map's sprites: one per pin type, and those of the locations that have their own.
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public class LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();

    // Replaces the explored bits (host helper), e.g. to give the map a size.
    public void SetExplored(BitArray bits)
    {
        m_explored = bits;
    }

    public static bool InTextInput()
    {
        return s_inTextInput;
    }

    // Metres around the player that each frame uncovers on the map.
    public float m_exploreRadius = 100f;

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
        }
    }

    // Marks the map pixels within radius metres of the point as explored (the map is centred on
    // the world's origin).
    public void Explore(Vector3 p, float radius)
    {
        int cx = (int)(p.x / m_pixelSize) + m_textureSize / 2, cy = (int)(p.z / m_pixelSize) + m_textureSize / 2;
        int r = (int)System.Math.Ceiling(radius / m_pixelSize);
        for (int y = System.Math.Max(0, cy - r); y <= System.Math.Min(m_textureSize - 1, cy + r); y++)
        {
            for (int x = System.Math.Max(0, cx - r); x <= System.Math.Min(m_textureSize - 1, cx + r); x++)
            {
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                {
                    m_explored[y * m_textureSize + x] = true;
                }
            }
        }
    }

    // Opens the large map centred on the point; the stand-in tells the host.
    public void ShowPointOnMap(Vector3 point)
    {
        EngineHost.Print("map " + Chat.Xyz(point));
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance { get; set; }

    // Centre messages go to the host's output; top-left ones are not shown.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyTutorial = false, bool wide = false)
    {
        if (type == MessageType.Center)
        {
            EngineHost.Print("message " + text);
        }
    }
}

// The game's input layer over the engine's keyboard.
public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyDown(key);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return Input.GetKey(key);
    }
}

// Translates the game's $ tokens. The plugin finds it by name: a static property instance,
// string Localize(string) and string GetSelectedLanguage().
public class Localization
{
    private static Localization s_instance;

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
            }
            return s_instance;
        }
    }

    // The language the player picked in the game's settings (host-set).
    public static string s_language = "English";

    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");

    // English texts of the tokens the stand-in world uses.
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static void Reset()
    {
        s_instance = null;
    }

    public void AddWord(string key, string text)
    {
        m_words[key.TrimStart('$')] = text;
    }

    public string GetSelectedLanguage()
    {
        return s_language;
    }

    // Replaces every $token in the text; an unknown token comes back as "[$token]".
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        return Token.Replace(text, m =>
        {
            string word;
            return m_words.TryGetValue(m.Value.Substring(1), out word) ? word : "[" + m.Value + "]";
        });
    }
}
