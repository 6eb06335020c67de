/*
 * Runs the plugin alongside its two companion mods by starting the example as a child process for
 * each case, writing commands to its standard input and reading back what it prints. Example owns
 * that process. Its constructor turns each requested companion or role into command-line flags,
 * Run writes commands followed by a marker and collects output until the marker's echo, and
 * Dispose closes the input and waits for the exit. ScreenTexts, At and Switch parse the printed
 * screen dump into rectangles and texts so tests can compare positions. Each test instance has its
 * own data directory under the temp folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static SteamAD.Tests.Drive;

namespace SteamAD.Tests
{
    // The two companion plugins, Ultimate SCM and Ultimate QOL. Without them the tests run in this process; with
    // them the example runs as a process of its own, as a user starts it (--with ...): plugins load when the game
    // starts, and the plugin keeps what it found of them for the rest of the process.
    [Collection("Plugin")]
    public class CompanionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own directory. The "N"
        /// format gives 32 hex digits without dashes.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "sad-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // A test may fail before the example ever creates the directory, so existence is
            // checked first. The recursive delete removes the config and plugin folders the
            // example wrote beneath it.
            if (Directory.Exists(_data)) Directory.Delete(_data, true);
        }

        // The example started with the companions; Run sends commands and returns what they printed.
        private sealed class Example : IDisposable
        {
            /// <summary>
            /// Both standard input and output are redirected, so Run is the only way to talk to
            /// this process and Dispose is the only way to end it.
            /// </summary>
            private readonly Process _p;

            /// <summary>
            /// Builds the command line: the example's assembly beside the test binaries, the data
            /// directory, then one flag pair per entry of with. For example, with = { "uqol", "as
            /// admin" } gives --with uqol --as admin.
            /// </summary>
            internal Example(string data, params string[] with)
            {
                // DOTNET_HOST_PATH names the host running the tests when it is set; otherwise the
                // dotnet found on the path starts the example. Standard error is not redirected,
                // so only standard output is parsed.
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                // ArgumentList quotes each entry itself, so a temp path with spaces still arrives
                // as one argument.
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
                start.ArgumentList.Add("--data");
                start.ArgumentList.Add(data);
                foreach (string w in with)
                {
                    // "as admin" joins as that role; anything else is a companion.
                    start.ArgumentList.Add(w.StartsWith("as ") ? "--as" : "--with");
                    // Substring(3) drops the "as " prefix and leaves the role, for example
                    // "admin".
                    start.ArgumentList.Add(w.StartsWith("as ") ? w.Substring(3) : w);
                }
                // The process keeps running across every Run call of a test, so whatever the
                // companions loaded at start stays for the whole test.
                _p = Process.Start(start);
            }

            /// <summary>
            /// Writes the commands, then the marker "frames 0". It reads lines until the example
            /// echoes the marker as "&gt; frames 0" and returns everything before that. If the
            /// process ends first, ReadLine returns null and the lines read so far are returned.
            /// </summary>
            internal List<string> Run(params string[] commands)
            {
                foreach (string c in commands) _p.StandardInput.WriteLine(c);
                // Without the marker Run could not tell where the output of these commands ends,
                // and ReadLine would block waiting for more.
                _p.StandardInput.WriteLine("frames 0");
                var lines = new List<string>();
                string line;
                while ((line = _p.StandardOutput.ReadLine()) != null && line != "> frames 0") lines.Add(line);
                return lines;
            }

            public void Dispose()
            {
                // Closing standard input ends the command stream. WaitForExit then blocks until
                // the example has exited, so its files are written and released before the class
                // deletes the data directory.
                _p.StandardInput.Close();
                _p.WaitForExit();
                _p.Dispose();
            }
        }

        // The texts a "screen" printed, with where they were drawn.
        private static List<(Rect R, string T)> ScreenTexts(List<string> lines)
        {
            var drawn = new List<(Rect, string)>();
            foreach (string l in lines)
            {
                // Matches one drawn item of a dump: two spaces, a kind word, "(x,y wxh)" and the
                // quoted text. For example, `  text (520,140.5 200x30) "Boar"` gives Rect(520,
                // 140.5, 200, 30) and "Boar". Only x and y may be negative. Log lines do not match
                // and are skipped.
                Match m = Regex.Match(l, @"^  \w+ \(([-\d.]+),([-\d.]+) ([\d.]+)x([\d.]+)\) ""(.*)""$");
                // The invariant culture makes the decimal point parse the same on any machine
                // locale. F is only called once the match has succeeded.
                float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
                if (m.Success) drawn.Add((new Rect(F(1), F(2), F(3), F(4)), m.Groups[5].Value));
            }
            return drawn;
        }

        private static Rect At(List<string> lines, string text)
        {
            // First throws when no drawn text equals the given one exactly, and that exception
            // fails the test.
            return ScreenTexts(lines).First(d => d.T == text).R;
        }

        // The on/off button on the settings row titled so.
        private static (Rect R, string T) Switch(List<string> lines, string row)
        {
            // The row title must be on screen, because its y is the reference for finding the
            // switch.
            float y = At(lines, row).y;
            // Takes the first On or Off drawn strictly below the title's y and less than 30 units
            // under it. A button on the title's own line or on a row further down is not picked.
            return ScreenTexts(lines).First(d => (d.T == "On" || d.T == "Off") && d.R.y > y && d.R.y < y + 30f);
        }

        /// <summary>
        /// The companion's config lives under the test's data directory, named after its GUID.
        /// Tests write it before starting the example and read it after the example has exited.
        /// </summary>
        private string UqolConfig => Path.Combine(_data, "BepInEx", "config", Integration.UqolGuid + ".cfg");

        [Fact]
        public void WithBothTheLinkedModsAreListedFromTheirManifestsAndOpenTheirPanels()
        {
            using (var e = new Example(_data, "scm", "uqol"))
            {
                // After the 8-second wait the plugin is ready; the toast test below finds its
                // ready message after the same wait.
                List<string> page = e.Run("wait 8", "key F4", "click Linked Mods", "screen");
                Rect scm = At(page, "Ultimate SCM"), uqol = At(page, "Ultimate QOL");
                // A smaller y is higher on screen, so the SCM card is drawn above the QOL card.
                Assert.True(scm.y < uqol.y);
                Assert.Contains(page, l => l.Contains("Smart Config Manager: one in-game panel"));
                Assert.Contains(page, l => l.EndsWith("\"v1.4.2\""));
                Assert.Contains(page, l => l.EndsWith("\"v2.3.1\""));
                // Both cards have a button reading "Open". The array keeps them in dump order, and
                // the last assertion expects open[1] to be QOL's.
                Rect[] open = ScreenTexts(page).Where(d => d.T == "Open").Select(d => d.R).ToArray();
                Assert.Equal(2, open.Length);
                // SCM, loaded before the plugin, lists the plugin's panel.
                List<string> scmPanel = e.Run("click Open", "screen");
                // "click Open" hits the first Open on screen, SCM's. The log line reports one
                // registered panel, and the next assertion shows it is the plugin's.
                Assert.Contains("[Info   : Ultimate SCM] Panel opened: 1 registered.", scmPanel);
                Assert.Contains(scmPanel, l => l.EndsWith("\"Steam Achievements & Discoveries: discoveries_config\""));
                // Returns to the Linked Mods page so that QOL's button is drawn again at the
                // position recorded in open.
                e.Run("key F4", "click Linked Mods");
                // Clicks by position rather than by text, because both buttons read "Open".
                Assert.Contains("[Info   : Ultimate QOL] Panel opened.", e.Run(ClickAt(open[1])));
            }
        }

        [Fact]
        public void LinkedModsCardsDrawTheirIconsAndAnIconThatIsNoPngFallsBackToTheInitial()
        {
            using (var e = new Example(_data, "scm", "uqol"))
            {
                // Both packages are installed by now; SCM's icon is spoilt before the page first draws it.
                e.Run("wait 8");
                // Overwriting the icon with plain text makes it fail to decode as a PNG. This
                // happens after the wait, when the package is on disk, and before the page first
                // draws the icon.
                File.WriteAllText(Path.Combine(_data, "BepInEx", "plugins", "Cynotix-Ultimate_SCM", "icon.png"), "not a png");
                List<string> page = e.Run("key F4", "click Linked Mods", "screen");
                // Single demands exactly one "U" drawn right of x 500. That is the content side,
                // so a "U" in the sidebar is ignored.
                Rect initial = ScreenTexts(page).Single(d => d.T == "U" && d.R.x > 500f).R;
                // Within 40 units of the SCM title's y means the initial sits on that card, in
                // place of the spoilt icon.
                Assert.True(Math.Abs(initial.y - At(page, "Ultimate SCM").y) < 40f);
            }
        }

        [Fact]
        public void ScmListsThePluginsPanelWhenItLoadsAfterThePlugin()
        {
            // "scm-late" starts SCM after the plugin. The same panel entry is expected as when SCM
            // loads first.
            using (var e = new Example(_data, "scm-late"))
            {
                List<string> screen = e.Run("wait 8", "key F4", "click Linked Mods", "click Open", "screen");
                Assert.Contains(screen, l => l.EndsWith("\"Steam Achievements & Discoveries: discoveries_config\""));
            }
        }

        [Fact]
        public void UqolsSteamSwitchesAreShownAndChangedThroughIt()
        {
            // The config folder does not exist in a fresh data directory, so it is created before
            // the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(UqolConfig));
            // Only AllowAchievements is set, so the cheats switch shows Off while it stays unset
            // in the file.
            File.WriteAllText(UqolConfig, "[97 - Achievements]\nAllowAchievements = true\n");
            using (var e = new Example(_data, "uqol"))
            {
                // Reaches the Spoilers part of Settings and scrolls down to the rows that QOL
                // shares.
                List<string> before = e.Run("wait 8", "key F4", "click Overview", "scroll 50", "click Settings", "click Spoilers", "scroll 100", "screen");
                Assert.Contains(before, l => l.Contains("These switches are shared with Ultimate QOL"));
                Assert.Equal("On", Switch(before, "Allow achievements").T);
                Assert.Equal("Off", Switch(before, "Even after cheats").T);
                // "click Off" hits the only Off on screen, the cheats switch, because the other
                // switch shows On.
                List<string> after = e.Run("click Off", "screen");
                Assert.Contains(after, l => l.EndsWith("\"Setting saved.\""));
                Assert.Equal("On", Switch(after, "Even after cheats").T);
            }
            // Read after the process has exited, so the companion has written its config by then.
            Assert.Contains("AchievementsEvenWithCheats = true", File.ReadAllText(UqolConfig));
            // The plugin's own switches stay as they were.
            Assert.Contains("AllowAchievements = false", File.ReadAllText(Path.Combine(_data, "BepInEx", "config", Plugin.Guid + ".cfg")));
            // On a client only an admin may change them, and the change goes to the server.
            foreach ((string role, string shown) in new[] { ("as admin", "Change sent to the server."), ("as client", "Only the server or an admin can change") })
            {
                // Each role uses the same data directory, so both start from the config the first
                // run left, with AllowAchievements on.
                using (var e = new Example(_data, "uqol", role))
                {
                    List<string> page = e.Run("wait 8", "key F4", "click Overview", "scroll 50", "click Settings", "click Spoilers", "scroll 100", "screen");
                    (Rect on, string state) = Switch(page, "Allow achievements");
                    Assert.Equal("On", state);
                    // Clicks the switch at its position, because a click by the text "On" could
                    // hit another On.
                    List<string> after = e.Run(ClickAt(on), "screen");
                    Assert.Contains(after, l => l.Contains(shown));
                }
            }
            // The file still holds true after both runs. The admin's click was sent to the server
            // and the client's was refused, so neither changed the local file.
            Assert.Contains("AllowAchievements = true", File.ReadAllText(UqolConfig));
        }

        [Fact]
        public void ToastsKeepToTheSideAwayFromUqolsPickupList()
        {
            // Its list in the bottom right corner (the default), then in the bottom left one.
            foreach (bool right in new[] { true, false })
            {
                // The first pass runs with the default bottom-right corner. The second edits the
                // config that run wrote, changing the corner from 3 to 2. ReadAllText throws if
                // the first run left no file.
                if (!right) File.WriteAllText(UqolConfig, File.ReadAllText(UqolConfig).Replace("PickupListCorner = 3", "PickupListCorner = 2"));
                using (var e = new Example(_data, "uqol"))
                {
                    // The ready toast appears after the wait with the panel still closed.
                    Rect toast = At(e.Run("wait 8", "screen"), "Ready! Press F4 to open.");
                    // With the list on the right (true) the toast must be on the left half. With
                    // the list bottom-left it must be on the right half.
                    Assert.Equal(right, toast.x < Screen.width / 2f);
                }
            }
        }

        [Fact]
        public void UqolsContentHasCardsAndItsTraitsPageFollowsCreaturesCountingStampedCreaturesSeenAndKilled()
        {
            using (var e = new Example(_data, "uqol"))
            {
                List<string> home = e.Run("wait 8", "key F4", "screen");
                // Checks the home screen order by y: Creatures above Traits & Infusions, which is
                // above Bosses.
                Assert.True(At(home, "Creatures").y < At(home, "Traits & Infusions").y && At(home, "Traits & Infusions").y < At(home, "Bosses").y);
                List<string> seen = e.Run("key F4", "spawn Boar", "wait 3", "key F4", "click Traits & Infusions", "screen");
                // Reads how many of the 26 traits count as discovered once a Boar was in view. The
                // number is kept as text to build the expected line after the kill.
                Match m = seen.Select(l => Regex.Match(l, @"""(\d+) of 26 discovered, 0 complete\.""")).First(x => x.Success);
                // A count above zero shows that a stamped creature seen counts towards discovering
                // traits.
                Assert.NotEqual("0", m.Groups[1].Value);
                List<string> killed = e.Run("key F4", "kill Boar", "wait 3", "key F4", "click Traits & Infusions", "screen");
                // After the kill every discovered trait is complete as well. With N discovered the
                // line reads "N of 26 discovered, N complete.", so N is used twice.
                Assert.Contains(killed, l => l.EndsWith("\"" + m.Groups[1].Value + " of 26 discovered, " + m.Groups[1].Value + " complete.\""));
                // A piece the QOL companion adds is built, then looked for under Recent on the
                // Building Pieces page.
                List<string> pieces = e.Run("key F4", "build Cynotix_UQ_Drawer_Wood", "wait 3", "key F4", "click Overview", "scroll 8",
                    "click Building Pieces", "click Recent", "screen");
                Assert.Contains(pieces, l => l.EndsWith("\"Wooden drawer\""));
            }
        }

        [Fact]
        public void WithoutCompanionsTheirCardsOpenTheirPages()
        {
            // Without companions the test runs in this process through Session, and
            // EngineHost.Printed records what the engine was asked to do.
            using (Session s = new Session())
            {
                s.Run("wait 8", "key F4", "click Linked Mods");
                Assert.True(s.Shows("Ultimate QOL"));
                // The QOL card shows "Not installed", and the QOL-only Traits & Infusions page is
                // absent.
                Assert.True(s.Shows("Not installed"));
                Assert.False(s.Shows("Traits & Infusions"));
                s.Run("click Get it");
                // The card's Get it button asks the engine to open Plugin.UqolUrl.
                Assert.Contains("open URL " + Plugin.UqolUrl, EngineHost.Printed);
            }
        }
    }
}
