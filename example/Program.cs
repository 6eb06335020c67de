// The host program: does what the game and its plugin loader would do, and no more. It builds the small
// stand-in world, points the loader at a data folder, loads the plugin, spawns the player, then runs the
// commands read from standard input (one a line, each echoed as "> line") until the input ends, and quits.
// Everything the engine prints (the plugin's log, centre messages, opened addresses, clipboard changes)
// goes to standard output as it happens.
//
//   dotnet run --project example [-- [--data PATH] [--with uqol|scm|scm-late]...]   (default data: example/data)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private const string Usage = "commands: wait SECONDS | frames N | key NAME | click TEXT | click X Y | scroll LINES | type TEXT | screen | console [LINE] | language NAME | skill NAME LEVEL | explore METRES | chest ITEM [COUNT] | tame | breed | ride | trade | vegvisir | summon | hit PREFAB DAMAGETYPE | read"
        + " | goto X Z | spawn PREFAB [LEVEL] | despawn PREFAB | kill PREFAB | pickup ITEM [N] | craft ITEM | upgrade ITEM | eat ITEM | build PIECE"
        + " | pick PREFAB | event [NAME] | sail helm|crew SECONDS | power BOSS | save | logout | login";

    private static int Main(string[] args)
    {
        string data = null;
        var with = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length)
            {
                data = args[++i];
            }
            else if (args[i] == "--with" && i + 1 < args.Length)
            {
                with.Add(args[++i]);
            }
            else if (args[i] == "--as" && i + 1 < args.Length)
            {
                Role = args[++i];
            }
        }
        if (data == null)
        {
            data = File.Exists(Path.Combine("example", "Example.csproj")) ? Path.Combine("example", "data") : "data";
        }
        data = Path.GetFullPath(data);

        EngineHost.Output = line => System.Console.WriteLine(line);
        Start(data, with.ToArray());
        string input;
        while ((input = System.Console.ReadLine()) != null)
        {
            string line = input.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            Print("> " + line);
            try
            {
                Run(line);
            }
            catch (Exception e)
            {
                Print("error: " + e.Message);
            }
        }
        Quit();
        return 0;
    }

    // null: the player hosts the world; "client" or "admin": the player joined it (--as ROLE).
    internal static string Role;

    // What the host does before the first command: the loader and the plugin (its patches in place
    // before the game wakes), the world, another installed mod adding its content to the game's,
    // then the player.
    // Companions (with: "uqol", "scm", "scm-late") load before the plugin, Ultimate QOL as its soft dependency;
    // "scm-late" loads SCM after it.
    internal static void Start(string data, params string[] with)
    {
        Paths.SetDataFolder(data);
        foreach (string c in with.Where(c => c != "scm-late")) Companions.Load(c);
        Chainloader.LoadPlugin(typeof(SteamAD.Plugin));
        SmallWorld.Create(data);
        // A client of a server that is not here: it may not change what the server keeps, unless listed as admin.
        ZNet.instance.m_isServer = Role == null;
        ZNet.instance.m_isAdmin = Role == "admin";
        Chainloader.LoadPlugin(typeof(WildLandsPlugin));
        if (with.Contains("scm-late")) Companions.Load("scm-late");
        SmallWorld.SpawnPlayer();
    }

    // The game saves on quit (the player leaves, the character is saved).
    internal static void Quit()
    {
        SmallWorld.DespawnPlayer();
    }

    // Everything goes through the engine's host output, so a test reads it from EngineHost.Printed.
    private static void Print(string line)
    {
        EngineHost.Print(line);
    }

    // One command. Add game actions as new cases.
    internal static void Run(string line)
    {
        int space = line.IndexOf(' ');
        string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        switch (verb)
        {
            case "wait":
                EngineHost.RunSeconds(Number(rest));
                break;
            case "frames":
                EngineHost.Frames((int)Number(rest));
                break;
            case "key":
                KeyCode key;
                if (!Enum.TryParse(rest, true, out key))
                {
                    Print("no key named " + rest);
                    break;
                }
                EngineHost.PressKey(key);
                EngineHost.Frames(3);
                break;
            case "click":
                float x, y;
                if (words.Length == 2 && TryNumber(words[0], out x) && TryNumber(words[1], out y))
                {
                    Click(x, y);
                }
                else
                {
                    ClickText(rest);
                }
                break;
            case "scroll":
                EngineHost.Scroll(Number(rest));
                EngineHost.Frames(2);
                break;
            case "type":
                EngineHost.Type(rest);
                EngineHost.Frames(2);
                break;
            case "screen":
                PrintScreen();
                break;
            case "console":
                RunConsole(rest);
                break;
            case "language":
                // The game's language setting, as the player changes it in the game's settings.
                Localization.s_language = rest;
                break;
            case "skill":
                // The player's skill stands at the level (skill Swords 23.5).
                Me.GetSkills().GetSkill(Enum.Parse<Skills.SkillType>(words[0], true)).m_level = Number(words[1]);
                break;
            case "explore":
                // The player roams the land within that many metres around them: the map uncovers it.
                Minimap.instance.Explore(Me.transform.position, Number(rest));
                break;
            case "chest":
                // Puts COUNT of ITEM into the placed chest nearest to the player (chest Bronze 4).
                Use<Container>("no chest is placed", c => true, c =>
                {
                    if (c.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(words[0]), words.Length > 1 ? (int)Number(words[1]) : 1, 1) == null)
                    {
                        Print("no item named " + words[0]);
                    }
                });
                break;
            // The player uses the nearest thing of its kind (tame, breed, ride, trade, vegvisir, summon, read).
            case "tame":
                Use<Tameable>("nothing to tame", t => !t.GetComponent<Character>().IsTamed(), t => t.Tame());
                break;
            case "breed":
                Use<Procreation>("nothing tamed to breed", p => p.GetComponent<Character>().IsTamed(), p => p.Procreate());
                break;
            case "ride":
                Use<Sadle>("nothing to ride", m => m.m_character.IsTamed() && m.m_rider == null, m => m.Interact(Me, false, false));
                break;
            case "trade":
                // The store opens, and the player closes it again.
                Use<Trader>("no trader", t => true, t =>
                {
                    t.Interact(Me, false, false);
                    EngineHost.Frames(2);
                    StoreGui.s_visible = false;
                });
                break;
            case "vegvisir":
                Use<Vegvisir>("no Vegvisir", v => true, v => v.Interact(Me, false, false));
                break;
            case "summon":
                // The offering is made at the altar: its boss appears beside it.
                Use<OfferingBowl>("no altar", b => true, b => b.SpawnBoss(b.transform.position + new Vector3(0f, 0f, 5f)));
                break;
            case "read":
                Use<RuneStone>("no rune stone", r => true, r => r.Interact(Me, false, false));
                break;
            case "hit":
            {
                // The player hits the nearest PREFAB with 10 of one damage type (hit Boar Fire).
                HitData hit = new HitData { m_attacker = Me };
                object damage = hit.m_damage;
                typeof(HitData.DamageTypes).GetField("m_" + words[1].ToLowerInvariant()).SetValue(damage, 10f);
                hit.m_damage = (HitData.DamageTypes)damage;
                Use<Character>("no " + words[0] + " here", c => Utils.GetPrefabName(c.gameObject) == words[0], c => c.Damage(hit));
                break;
            }
            // The player's own actions, each through the game's method for it.
            case "goto":
                // The player goes to the point (goto X Z); the game notes the biome on the next frame.
                Me.transform.position = new Vector3(Number(words[0]), 0f, Number(words[1]));
                EngineHost.Frames(1);
                break;
            case "spawn":
            {
                // PREFAB appears 5 m ahead; a creature's LEVEL is its stars + 1 (spawn Boar 3).
                Character born = SmallWorld.Spawn(words[0], Me.transform.position + new Vector3(0f, 0f, 5f)).GetComponent<Character>();
                if (born != null && words.Length > 1)
                {
                    born.SetLevel((int)Number(words[1]));
                }
                break;
            }
            case "despawn":
                Use<Character>("no " + rest + " here", c => Utils.GetPrefabName(c.gameObject) == rest, c => SmallWorld.Despawn(c.gameObject));
                break;
            case "kill":
                // The player deals the nearest PREFAB a deadly blow.
                Use<Character>("no " + rest + " here", c => Utils.GetPrefabName(c.gameObject) == rest,
                    c => c.Damage(new HitData { m_damage = { m_blunt = 1e6f }, m_attacker = Me }));
                break;
            case "pickup":
            {
                // The player picks up ITEM lying within 10 m (a drop), else N of it found at their feet (pickup Wood 10).
                ItemDrop drop = UnityEngine.Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(d => Utils.GetPrefabName(d.gameObject) == words[0]
                    && (d.transform.position - Me.transform.position).sqrMagnitude < 100f) ?? SmallWorld.Spawn(words[0], Me.transform.position).GetComponent<ItemDrop>();
                if (words.Length > 1)
                {
                    drop.m_itemData.m_stack = (int)Number(words[1]);
                }
                Me.Pickup(drop.gameObject);
                break;
            }
            case "craft":
            case "upgrade":
            {
                // Crafts ITEM from its recipe, or takes the carried one a quality higher (no station or cost is asked).
                InventoryGui gui = InventoryGui.instance;
                gui.m_craftRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item.name == rest);
                gui.m_craftUpgradeItem = verb == "craft" ? null : Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == rest && i.m_quality < i.m_shared.m_maxQuality);
                if (gui.m_craftRecipe == null || (verb == "upgrade" && gui.m_craftUpgradeItem == null))
                {
                    Print("nothing to " + verb + " named " + rest);
                    break;
                }
                gui.DoCrafting(Me);
                break;
            }
            case "eat":
            {
                ItemDrop.ItemData food = Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == rest);
                if (food == null)
                {
                    Print("no " + rest + " to eat");
                    break;
                }
                Me.EatFood(food);
                break;
            }
            case "build":
                // The player places PIECE 3 m ahead (build piece_workbench).
                Me.PlacePiece(ZNetScene.instance.GetPrefab(rest).GetComponent<Piece>());
                break;
            case "pick":
                Use<Pickable>("no " + rest + " here", p => Utils.GetPrefabName(p.gameObject) == rest, p => p.Interact(Me, false, false));
                break;
            case "event":
                // A random event runs around the player (event army_eikthyr); "event" alone ends it.
                if (rest.Length == 0)
                {
                    RandEventSystem.instance.StopEvent();
                }
                else if (RandEventSystem.instance.StartEvent(rest, Me.transform.position) == null)
                {
                    Print("no event named " + rest);
                }
                break;
            case "sail":
            {
                // The player boards a ship for SECONDS, at the helm or as crew (sail helm 60), then steps off.
                Player me = Me;
                Ship ship = SmallWorld.Spawn("Karve", me.transform.position).GetComponent<Ship>();
                ship.OnTriggerEnter(me);
                if (words[0] == "helm")
                {
                    me.StartShipControl(ship);
                }
                EngineHost.RunSeconds(Number(words[1]));
                me.StopShipControl();
                ship.OnTriggerExit(me);
                SmallWorld.Despawn(ship.gameObject);
                break;
            }
            case "power":
                // The player uses a forsaken power, named as its statistic (power Eikthyr, power Elder).
                Me.SetGuardianPower("GP_" + rest);
                if (!Me.ActivateGuardianPower())
                {
                    Print("no power named " + rest);
                }
                break;
            case "save":
                Game.instance.SavePlayerProfile(false);
                break;
            case "logout":
                // The player leaves the world (the game saves the character and unloads the world) and the game goes on a moment.
                SmallWorld.DespawnPlayer();
                SmallWorld.UnloadWorld();
                EngineHost.Frames(2);
                break;
            case "login":
                SmallWorld.LoadWorld();
                SmallWorld.SpawnPlayer();
                break;
            default:
                Print(Usage);
                break;
        }
    }

    private static Player Me => Player.m_localPlayer;

    // The player uses the live T nearest to them that fits; without one, the host says so.
    private static void Use<T>(string none, Func<T, bool> fits, Action<T> use) where T : Component
    {
        Vector3 me = Me.transform.position;
        T nearest = UnityEngine.Object.FindObjectsOfType<T>().Where(fits).OrderBy(t => (t.transform.position - me).sqrMagnitude).FirstOrDefault();
        if (nearest == null)
        {
            Print(none);
            return;
        }
        use(nearest);
    }

    private static float Number(string text)
    {
        float value;
        if (!TryNumber(text, out value))
        {
            throw new FormatException("not a number: " + text);
        }
        return value;
    }

    private static bool TryNumber(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static void Click(float x, float y)
    {
        EngineHost.Click(x, y);
        EngineHost.Frames(3);
    }

    // The centre of the drawn text that equals text, else of the first that contains it.
    private static void ClickText(string text)
    {
        List<Drawn> texts = Texts();
        Drawn hit = texts.FirstOrDefault(d => d.Text == text) ?? texts.FirstOrDefault(d => d.Text.Contains(text));
        if (hit == null)
        {
            Print("nothing on the screen reads \"" + text + "\"");
            return;
        }
        Click(hit.Rect.x + hit.Rect.width / 2f, hit.Rect.y + hit.Rect.height / 2f);
    }

    // What the last Repaint drew with a text, top to bottom and left to right.
    private static List<Drawn> Texts()
    {
        return EngineHost.Screen.Where(d => !string.IsNullOrEmpty(d.Text))
            .OrderBy(d => d.Rect.y).ThenBy(d => d.Rect.x).ToList();
    }

    private static void PrintScreen()
    {
        List<Drawn> texts = Texts();
        if (texts.Count == 0)
        {
            Print("(no text on the screen)");
        }
        foreach (Drawn d in texts)
        {
            Print("  " + d);
        }
    }

    // Opens the game's console, runs the line through it and shows what the console printed; the console
    // is closed again afterwards if it is still open (as the player would close it). Without a line the
    // console opens, or closes when it is open.
    private static void RunConsole(string line)
    {
        global::Console console = global::Console.instance;
        if (console == null)
        {
            Print("the game has no console");
            return;
        }
        if (line.Length == 0)
        {
            console.SetVisible(!global::Console.IsVisible());
            EngineHost.Frames(2);
            return;
        }
        console.SetVisible(true);
        int before = console.m_output.Count;
        console.TryRunCommand(line, false, false);
        EngineHost.Frames(2);
        for (int i = before; i < console.m_output.Count; i++)
        {
            Print("console: " + console.m_output[i]);
        }
        if (global::Console.IsVisible())
        {
            console.SetVisible(false);
        }
    }
}
