using System.IO;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class SettingsTests
    {
        public SettingsTests() { Assert.NotNull(Sandbox.Config); }

        [Fact]
        public void Values_RoundTrip_WithTheirDefaults()
        {
            Assert.StartsWith(Sandbox.Config, Settings.Dir);
            Settings.SaveServer("Alpha");
            Assert.Equal("Alpha", Settings.LoadServer());

            string game = Sandbox.NewDir();
            Settings.SaveGameDir(game);
            Assert.Null(Settings.LoadGameDir());
            File.WriteAllText(Path.Combine(game, "Wow.exe"), "");
            Assert.Equal(game, Settings.LoadGameDir());

            Settings.SaveRemoveFog(true);
            Assert.True(Settings.LoadRemoveFog());
            Settings.SaveRemoveFog(false);
            Assert.False(Settings.LoadRemoveFog());

            Settings.SaveSoftwareRendering();
            Assert.True(Settings.LoadSoftwareRendering());

            string auto = Path.Combine(Settings.Dir, "autoupdate.txt");
            Assert.True(Updater.AutoUpdate);
            File.WriteAllText(auto, "0");
            Assert.False(Updater.AutoUpdate);
            File.Delete(auto);
        }

        [Fact]
        public void GameLocator_FindsTheClientInClassicBetaBesideTheLauncher()
        {
            string beside = Path.Combine(Path.GetDirectoryName(typeof(Settings).Assembly.Location), "_classic_beta_");
            Directory.CreateDirectory(beside);
            try
            {
                File.WriteAllText(Path.Combine(beside, "Wow.exe"), "");
                Assert.Equal(Path.GetFullPath(beside), GameLocator.Find());
            }
            finally { Directory.Delete(beside, true); }
        }
    }
}
