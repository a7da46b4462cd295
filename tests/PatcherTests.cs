using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class PatcherTests
    {
        static readonly ServerEntry Server = new ServerEntry { Name = "Local", Portal = "logon.local.test", LoginPort = 3724, SupportHost = "help.local.test" };

        [Fact]
        public void Run_OnAFolderWithoutTheClient_FailsAndWritesTheLog()
        {
            string dir = Sandbox.NewDir();
            var patcher = new Patcher(dir, Server);
            var phases = new List<PatchPhase>();
            var messages = new List<StatusMessage>();
            patcher.PhaseChanged += phases.Add;
            patcher.Message += messages.Add;
            patcher.Run();

            Assert.Equal(new[] { PatchPhase.Starting, PatchPhase.Failed }, phases.ToArray());
            Assert.Equal(MessageKind.Error, messages.Last().Kind);
            Assert.Equal("dir.noexe", messages.Last().Key);
            string log = File.ReadAllText(Path.Combine(dir, "Logs", "launcher.log"));
            Assert.Contains(messages.Last().ToString(), log);
        }

        [Fact]
        public void CheckGameDir_ReportsEachProblem_AndTheBuild()
        {
            string build;
            Assert.Equal("dir.choose", Patcher.CheckGameDir(null, out build).Key);
            string dir = Sandbox.NewDir();
            Assert.Equal("dir.noexe", Patcher.CheckGameDir(dir, out build).Key);
            Assert.Null(build);

            File.Copy(typeof(Patcher).Assembly.Location, Path.Combine(dir, "Wow.exe"));
            StatusMessage bad = Patcher.CheckGameDir(dir, out build);
            Assert.Equal(MessageKind.Warn, bad.Kind);
            Assert.Equal("dir.badbuild", bad.Key);
            Assert.Equal(new object[] { build }, bad.Args);
            Assert.StartsWith("2.4.2", build);

            File.Copy(typeof(PatcherTests).Assembly.Location, Path.Combine(dir, "Wow.exe"), true);
            Assert.Null(Patcher.CheckGameDir(dir, out build));
            Assert.Equal("1.60.0.12345", build);
        }

        [Fact]
        public void UntestedNotice_OnlyForBuildsTheFeedDidNotAnnounce()
        {
            string[] before = Patcher.FeedVersions;
            try
            {
                Patcher.FeedVersions = new string[0];
                Assert.Null(Patcher.UntestedNotice("1.60.0.12345"));
                Patcher.FeedVersions = new[] { "1.60.0.12345" };
                Assert.Null(Patcher.UntestedNotice("1.60.0.12345"));
                Assert.Null(Patcher.UntestedNotice(null));
                StatusMessage m = Patcher.UntestedNotice("1.60.1.54321");
                Assert.Equal("dir.untested", m.Key);
                Assert.Equal(MessageKind.Warn, m.Kind);
            }
            finally { Patcher.FeedVersions = before; }
        }

        [Fact]
        public void WriteConfig_StartsFromThePlayersConfig_ReplacesLines_AndTogglesFog()
        {
            string dir = Sandbox.NewDir();
            string wtf = Path.Combine(dir, "WTF");
            Directory.CreateDirectory(wtf);
            string player = Path.Combine(wtf, "Config.wtf"), config = Path.Combine(wtf, "ForeverLauncher.wtf");
            File.WriteAllLines(player, new[] { "SET gxWindow \"1\"", "SET portal \"old.test\"" });
            try
            {
                Patcher.RemoveFog = true;
                Patcher.WriteConfig(dir, Server);
                Patcher.WriteConfig(dir, Server);
                string[] lines = File.ReadAllLines(config);
                Assert.Equal(new[] { "SET gxWindow \"1\"", "SET portal \"logon.local.test:3724\"", "SET volumeFog \"0\"", "SET supportHost \"help.local.test\"" }, lines);

                Patcher.RemoveFog = false;
                Patcher.WriteConfig(dir, new ServerEntry { Name = "B", Portal = "b.test" });
                Assert.Equal(new[] { "SET gxWindow \"1\"", "SET portal \"b.test\"" }, File.ReadAllLines(config));
                Assert.Equal(new[] { "SET gxWindow \"1\"", "SET portal \"old.test\"" }, File.ReadAllLines(player));

                string bare = Sandbox.NewDir();
                Patcher.WriteConfig(bare, new ServerEntry { Name = "B", Portal = "b.test" });
                Assert.Equal(new[] { "SET portal \"b.test\"" }, File.ReadAllLines(Path.Combine(bare, "WTF", "ForeverLauncher.wtf")));
            }
            finally { Patcher.RemoveFog = false; }
        }

        static byte[] Memory(int tableAt, byte fill)
        {
            var buf = new byte[2000];
            for (int i = 0; i < buf.Length; i++) buf[i] = (byte)(i * 7);
            for (int g = 1; g <= 12; g++)
            {
                System.BitConverter.GetBytes(g).CopyTo(buf, tableAt + (g - 1) * 36);
                for (int k = 0; k < 32; k++) buf[tableAt + (g - 1) * 36 + 4 + k] = fill;
            }
            return buf;
        }

        [Fact]
        public void PatchKeyTable_FindsTheTableByShape_AndWritesTheGroupsKey()
        {
            byte[] key = Enumerable.Range(100, 32).Select(i => (byte)i).ToArray();
            byte[] buf = Memory(804, 0xEE);
            int offset;
            Assert.Equal(Patcher.KeyPatch.Written, Patcher.PatchKeyTable(buf, buf.Length, 8, key, out offset));
            Assert.Equal(804 + 7 * 36 + 4, offset);
            Assert.Equal(key, buf.Skip(offset).Take(32));
            Assert.Equal(Enumerable.Repeat((byte)0xEE, 32), buf.Skip(offset + 36).Take(32));

            Assert.Equal(Patcher.KeyPatch.Already, Patcher.PatchKeyTable(buf, buf.Length, 8, key, out offset));

            Assert.Equal(Patcher.KeyPatch.NoTable, Patcher.PatchKeyTable(buf, 804 + 400, 8, key, out offset));
            byte[] broken = Memory(804, 0xEE);
            broken[804 + 11 * 36] = 13;
            Assert.Equal(Patcher.KeyPatch.NoTable, Patcher.PatchKeyTable(broken, broken.Length, 8, key, out offset));
        }
    }
}
