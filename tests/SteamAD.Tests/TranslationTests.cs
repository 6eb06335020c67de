/*
 * Checks that panel texts start in English and that a German file in the plugin's Translations
 * folder takes over once the language changes, while keys it lacks still fall back to English.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace SteamAD.Tests
{
    [Collection("Plugin")]
    public class TranslationTests
    {
        [Fact]
        public void TextsAreEnglishAndALanguageFileWinsAfterTheLanguageChanges()
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Translations", "German.json");
            // The file holds a single key; it is written before the session starts and deleted in
            // finally so later tests never load it.
            File.WriteAllText(file, "{ \"pg_overview\": \"\u00dcbersicht\" }");
            try
            {
                using (Session s = new Session())
                {
                    s.Run("wait 8", "key F4");
                    Assert.Contains(s.Screen(), t => Regex.IsMatch(t, @"^\d+ cards in the compendium, \d+ of them from mods$"));
                    Assert.True(s.Shows("Overview"));

                    // The language changes while the panel is closed, and reopening it shows the
                    // German title in place of Overview.
                    s.Run("key F4", "language German", "key F4");
                    Assert.True(s.Shows("\u00dcbersicht"));
                    Assert.False(s.Shows("Overview"));
                    // The keys the file lacks fall back to English.
                    Assert.True(s.Shows("Search"));
                    s.Run("key F4");
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
