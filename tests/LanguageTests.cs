using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class LanguageTests
    {
        public LanguageTests() { Assert.NotNull(Sandbox.Config); }

        [Fact]
        public void Get_UsesLang_FallsBackToEnglishThenTheKey()
        {
            Localization.Lang = "de";
            Assert.Equal("Launcher 3.0.0 ist verfügbar.", Localization.Get("ui.update", "3.0.0"));
            Localization.Lang = "fr";
            Assert.Equal("Downloading launcher 3.0.0… 42%", Localization.Get("upd.downloading", "3.0.0", 42));
            Assert.Equal("no.such.key", Localization.Get("no.such.key"));
            Localization.Lang = "en";
        }

        [Fact]
        public void EveryKeyTheCodeUses_IsInAllFourLanguages()
        {
            string src = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src");
            var keys = Directory.GetFiles(src, "*.cs").Where(f => !f.EndsWith("Localization.cs"))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"((?:app|ui|upd|status|realm|srv|tray|exit|dir|patch)\\.[a-z]+)\"")
                    .Cast<Match>().Select(m => m.Groups[1].Value))
                .Distinct().ToList();
            Assert.Contains("patch.ready", keys);
            var missing = new List<string>();
            foreach (string lang in new[] { "en", "es", "ru", "de" })
            {
                Localization.Lang = lang;
                missing.AddRange(keys.Where(k => Localization.Get(k, "x", "y") == k).Select(k => lang + ":" + k));
            }
            Localization.Lang = "en";
            Assert.Empty(missing);
        }

        [Fact]
        public void SaveAndLoad_KeepTheChoice_AndIgnoreAnUnknownOne()
        {
            Localization.Lang = "ru";
            Localization.Save();
            Localization.Lang = "en";
            Localization.Load();
            Assert.Equal("ru", Localization.Lang);

            File.WriteAllText(Path.Combine(Settings.Dir, "lang.txt"), "xx");
            Localization.Load();
            Assert.Contains(Localization.Lang, new[] { "en", "es", "ru", "de" });
            Localization.Lang = "en";
        }

        [Fact]
        public void FeedEntry_PrefersTheValueInLang()
        {
            var e = new FeedEntry(new Dictionary<string, object> { { "title", "News" }, { "title_es", "Noticias" }, { "text_es", "" }, { "text", "Body" } });
            Localization.Lang = "es";
            Assert.Equal("Noticias", e.Get("title"));
            Assert.Equal("Body", e.Get("text"));
            Assert.Null(e.Get("url"));
            Localization.Lang = "en";
            Assert.Equal("News", e.Get("title"));
        }
    }
}
