using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class StatusTests
    {
        static ServerStatus Fetch(string feed)
        {
            var login = new TcpListener(IPAddress.Loopback, 0);
            var realm = new TcpListener(IPAddress.Loopback, 0);
            login.Start();
            realm.Start();
            try
            {
                var server = new ServerEntry
                {
                    Name = "Local", Portal = "127.0.0.1", StatusUrl = "https://status.example/feed.json",
                    LoginPort = ((IPEndPoint)login.LocalEndpoint).Port,
                };
                server.Realms.Add(new RealmEntry { Name = "Up", Port = ((IPEndPoint)realm.LocalEndpoint).Port });
                server.Realms.Add(new RealmEntry { Name = "Down", Port = Sandbox.FreePort() });
                using (var http = new LocalHttp("https://status.example/"))
                {
                    if (feed != null) http.Page("/feed.json", feed);
                    return StatusClient.FetchAsync(server).Result;
                }
            }
            finally { login.Stop(); realm.Stop(); }
        }

        [Fact]
        public void FetchAsync_ProbesPorts_AndReadsTheFeed()
        {
            string[] before = Patcher.FeedVersions;
            try
            {
                ServerStatus s = Fetch(@"{ ""updated"": """ + DateTime.UtcNow.ToString("o") + @""",
                    ""realm"": { ""login"": true, ""world"": true }, ""maintenance"": true, ""message"": ""Hello"",
                    ""news"": [ { ""title"": ""First"" }, ""junk"" ],
                    ""links"": [ { ""label"": ""Forum"", ""url"": ""https://forum.test"" }, { ""label"": ""No url"" } ],
                    ""clientBuilds"": [ ""1.60.0.12345"", ""1.61.0.12345"", ""1.60.1.123"" ],
                    ""launcher"": { ""version"": ""9.0.0"", ""url"": ""https://get.test"" } }");

                Assert.True(s.LoginUp);
                Assert.True(s.LoginMs >= 0);
                Assert.Equal(new[] { true, false }, s.Realms.Select(r => r.Up));
                Assert.Equal("Down", s.Realms[1].Realm.Name);
                Assert.True(s.WorldUp);
                Assert.True(s.FeedOk && s.FeedFresh && s.FeedLoginUp && s.FeedWorldUp && s.Maintenance);
                Assert.Equal("Hello", s.Root.Get("message"));
                Assert.Equal("First", s.News.Single().Get("title"));
                Assert.Equal("Forum", s.Links.Single().Get("label"));
                Assert.Equal(new[] { "1.60.0.12345" }, s.ClientBuilds);
                Assert.Equal(new[] { "1.60.0.12345" }, Patcher.FeedVersions);
                Assert.Equal("9.0.0", s.LatestLauncher);
                Assert.Equal("https://get.test", s.LauncherUrl);
            }
            finally { Patcher.FeedVersions = before; }
        }

        [Fact]
        public void FetchAsync_StaleFeedsRealmBlockIsIgnored_AndAMissingFeedLeavesItUnavailable()
        {
            ServerStatus stale = Fetch(@"{ ""updated"": """ + DateTime.UtcNow.AddHours(-1).ToString("o") + @""",
                ""realm"": { ""login"": true, ""world"": true } }");
            Assert.True(stale.FeedOk);
            Assert.False(stale.FeedFresh || stale.FeedLoginUp || stale.FeedWorldUp);

            ServerStatus none = Fetch(null);
            Assert.False(none.FeedOk);
            Assert.Null(none.Root.Get("message"));
            Assert.Empty(none.News);
        }

        [Fact]
        public void IsNewer_ComparesVersionsAsNumbers()
        {
            Assert.True(StatusClient.IsNewer("2.10.0", "2.9.0"));
            Assert.False(StatusClient.IsNewer("2.4.2", "2.4.2"));
            Assert.False(StatusClient.IsNewer(null, "2.4.2"));
            Assert.False(StatusClient.IsNewer("next", "2.4.2"));
        }
    }
}
