using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class WindowMarkupTests
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        [Fact]
        public void EmbeddedMarkup_HoldsEveryElementTheWindowLooksUp()
        {
            XDocument doc;
            using (Stream s = typeof(Servers).Assembly.GetManifestResourceStream("ForeverLauncher.MainWindow.xaml"))
            {
                Assert.NotNull(s);
                doc = XDocument.Load(s);
            }
            Assert.Equal("Window", doc.Root.Name.LocalName);
            var named = doc.Descendants().Where(e => e.Attribute(X + "Name") != null)
                .ToDictionary(e => (string)e.Attribute(X + "Name"), e => e.Name.LocalName);
            string code = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src", "LauncherWindow.cs"));
            var lookups = Regex.Matches(code, @"Find<([\w.]+)>\(""(\w+)""\)").Cast<Match>().ToList();
            Assert.Contains(lookups, m => m.Groups[2].Value == "NoFogBox");
            foreach (Match m in lookups)
            {
                string name = m.Groups[2].Value, type = m.Groups[1].Value.Split('.').Last();
                Assert.True(named.ContainsKey(name), name + " is missing");
                Assert.Equal(type, named[name]);
            }
            var keys = doc.Descendants().Select(e => (string)e.Attribute(X + "Key")).ToList();
            Assert.Contains("Gold", keys);
            Assert.Contains("Dim", keys);
            Assert.Contains("PillButton", keys);
        }
    }
}
