// The host program: does what the game and its plugin loader would do, and no more. It builds the small
// stand-in world, points the loader at a data folder, loads the plugin, spawns the player, then runs the
// commands read from standard input (one a line, each echoed as "> line") until the input ends, and quits.
// Everything the engine prints (the plugin's log, centre messages, opened addresses, clipboard changes)
// goes to standard output as it happens.
//
//   dotnet run --project example [-- --data PATH]      (default data folder: example/data from the repo root)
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
    private const string Usage = "commands: wait SECONDS | frames N | key NAME | click TEXT | click X Y | scroll LINES | type TEXT | screen | console LINE | language NAME";

    private static int Main(string[] args)
    {
        string data = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length)
            {
                data = args[++i];
            }
        }
        if (data == null)
        {
            data = File.Exists(Path.Combine("example", "Example.csproj")) ? Path.Combine("example", "data") : "data";
        }
        data = Path.GetFullPath(data);

        EngineHost.Output = line => System.Console.WriteLine(line);
        Start(data);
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

    // What the host does before the first command: the world, the loader, the plugin, the player.
    internal static void Start(string data)
    {
        SmallWorld.Create(data);
        Paths.SetDataFolder(data);
        Chainloader.LoadPlugin(typeof(SteamAD.Plugin));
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
            default:
                Print(Usage);
                break;
        }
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
    // is closed again afterwards if it is still open (as the player would close it).
    private static void RunConsole(string line)
    {
        global::Console console = global::Console.instance;
        if (console == null)
        {
            Print("the game has no console");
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
