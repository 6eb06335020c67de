using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace SteamAD.Tests
{
    // What the test classes share: the panel driven as a player drives it (clicks on drawn texts, the
    // sidebar, dropdowns and settings rows), what the screen shows, and the marks and config behind it.
    internal static class Drive
    {
        internal static string CfgFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

        internal static St Done(string key)
        {
            return Catalog.ByKey[key].Done;
        }

        // The last drawn text in the panel (not a toast beside it) that reads exactly so, optionally right of x.
        internal static Drawn Find(string text, float minX = 0f)
        {
            return EngineHost.Screen.LastOrDefault(d => d.Text == text && d.Rect.x >= minX && d.Rect.x < 1330f);
        }

        // Each text is on the screen (the message lists what is).
        internal static void See(Session s, params string[] texts)
        {
            foreach (string t in texts) Assert.True(s.Shows(t), "\"" + t + "\" not in: " + string.Join(" | ", s.Screen()));
        }

        internal static void Gone(Session s, params string[] texts)
        {
            foreach (string t in texts) Assert.True(Find(t) == null, "\"" + t + "\" in: " + string.Join(" | ", s.Screen()));
        }

        // The example's click at the centre of a rectangle.
        internal static string ClickAt(Rect r)
        {
            return string.Format(CultureInfo.InvariantCulture, "click {0} {1}", r.x + r.width / 2f, r.y + r.height / 2f);
        }

        internal static void Click(Session s, Drawn d)
        {
            Assert.NotNull(d);
            s.Run(ClickAt(d.Rect));
        }

        // Opens a dropdown and picks a row of its popup (drawn over the page).
        internal static void Pick(Session s, string dropdown, string row)
        {
            s.Run("click " + dropdown);
            Click(s, Find(row));
        }

        // The on/off button or chip on the settings row titled so.
        internal static void ClickOnRow(Session s, string row, string button)
        {
            // The page keeps its scroll from an earlier visit: the wheel over a row's text brings the row in.
            foreach (int lines in new[] { -40, 40 })
            {
                if (Find(row) != null) break;
                Click(s, EngineHost.Screen.Last(d => d.Text != null && d.Rect.x > 510f && d.Rect.x < 600f && d.Rect.y > 250f));
                s.Run("scroll " + lines);
            }
            Drawn title = Find(row);
            Assert.NotNull(title);
            Click(s, EngineHost.Screen.Last(d => d.Text == button && d.Rect.x > 1000f && d.Rect.y >= title.Rect.y - 12f && d.Rect.y < title.Rect.y + 30f));
        }

        // Opens a page from the sidebar, scrolling it when the row is out of sight.
        internal static void Open(Session s, string page)
        {
            foreach (int lines in new[] { 0, 40, -40 })
            {
                if (lines != 0) s.Run("click 300 600", "scroll " + lines);
                Drawn row = EngineHost.Screen.FirstOrDefault(d => d.Text == page && d.Rect.x < 330f);
                if (row != null)
                {
                    Click(s, row);
                    return;
                }
            }
            Assert.Fail("no sidebar row " + page);
        }
    }
}
