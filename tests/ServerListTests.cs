using System.Linq;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class ServerListTests
    {
        const string Key = "AB596F0D0C061A8B30745988FD72C59E29EC367FB0F341F28E0F08D037BAFC69";

        [Fact]
        public void Load_KeepsValidEntries_ReportsTheRest_FillsDefaultRealms()
        {
            using (var http = new LocalHttp("https://servers.example/"))
            {
                http.Page("/launcher/servers.json", @"{ ""servers"": [
                    { ""name"": ""Alpha"", ""portal"": "" logon.alpha.test "", ""publicKey"": """ + Key.ToLowerInvariant() + @""",
                      ""regionGroup"": 3, ""loginPort"": 3724, ""statusUrl"": ""https://alpha.test/status.json"",
                      ""realms"": [ { ""name"": ""Main"", ""port"": 8090, ""kind"": ""PvP"" }, { ""port"": 70000 }, { ""port"": 8100 } ] },
                    { ""name"": ""Beta"", ""portal"": ""beta.test"", ""worldPort"": 9000 },
                    { ""name"": ""Gamma"", ""portal"": ""https://gamma.test/"" },
                    { ""portal"": ""delta.test"" } ] }");
                Servers.Load();
            }

            Assert.Equal(new[] { "Alpha", "Beta" }, Servers.List.Select(s => s.Name));
            ServerEntry alpha = Servers.Find("Alpha");
            Assert.Equal("logon.alpha.test", alpha.Portal);
            Assert.Equal(Key, alpha.PublicKey);
            Assert.Equal(3, alpha.RegionGroup);
            Assert.Equal(3724, alpha.LoginPort);
            Assert.Equal(new[] { "Main:8090:pvp", "Port 8100:8100:" },
                alpha.Realms.Select(r => r.Name + ":" + r.Port + ":" + r.Kind));

            ServerEntry beta = Servers.Find("Beta");
            Assert.Equal(ServerEntry.TrinityCorePublicKey, beta.PublicKey);
            Assert.Equal(new[] { 9000, 9010, 9020, 9030 }, beta.Realms.Select(r => r.Port));
            Assert.Same(alpha, Servers.Find("nobody"));

            Assert.Equal(2, Servers.Errors.Count);
            Assert.StartsWith("Gamma: \"portal\"", Servers.Errors[0]);
            Assert.Equal("server #4: missing \"name\"", Servers.Errors[1]);
        }

        [Fact]
        public void Load_DownloadFailure_LeavesListEmptyWithOneError()
        {
            using (new LocalHttp("https://servers.example/"))
                Servers.Load();

            Assert.Empty(Servers.List);
            Assert.Single(Servers.Errors);
            Assert.Null(Servers.Find(null));
        }

        [Fact]
        public void Validate_Rules()
        {
            var s = new ServerEntry { Name = "A", Portal = "a.test" };
            Assert.Null(s.Validate());
            s.RegionGroup = 9;
            Assert.Contains("regionGroup", s.Validate());
            s.RegionGroup = 12;
            s.StatusUrl = "http://a.test/status.json";
            Assert.Contains("statusUrl", s.Validate());
            s.StatusUrl = "";
            s.SupportHost = "https://support.test";
            Assert.Contains("supportHost", s.Validate());
            s.SupportHost = new string('a', Patcher.SupportHostMaxLength + 1);
            Assert.Contains("too long", s.Validate());
            s.SupportHost = "";
            s.PublicKey = "XYZ";
            Assert.Contains("publicKey", s.Validate());
        }
    }
}
