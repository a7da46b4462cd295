using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class UpdaterTests
    {
        const string Api = "/repos/JalraTo/Forever-Launcher/releases/latest";

        static string Release(string tag, string digest)
        {
            return @"{ ""tag_name"": """ + tag + @""", ""html_url"": ""https://release.test/page"", ""assets"": [
                { ""name"": ""notes.txt"", ""browser_download_url"": ""https://api.github.com/dl/notes.txt"" },
                { ""name"": ""Forever-Launcher.exe"", ""browser_download_url"": ""https://api.github.com/dl/new.exe"",
                  ""digest"": """ + digest + @""" } ] }";
        }

        [Fact]
        public void Latest_NewerRelease_DownloadsWithACheckedDigest()
        {
            byte[] exe = { 1, 2, 3, 4, 5 };
            string digest;
            using (SHA256 sha = SHA256.Create())
                digest = "sha256:" + BitConverter.ToString(sha.ComputeHash(exe)).Replace("-", "").ToLowerInvariant();
            string newPath = Updater.ExePath + ".new";
            using (var http = new LocalHttp("https://api.github.com/"))
            {
                http.Pages["/dl/new.exe"] = exe;
                http.Page(Api, Release("v9.0.0", digest));
                LauncherRelease r = Updater.Latest();
                Assert.Equal("9.0.0", r.Version);
                Assert.Equal("https://api.github.com/dl/new.exe", r.ExeUrl);
                Assert.Equal("https://release.test/page", r.PageUrl);
                Assert.True(Updater.IsNewer(r));
                try
                {
                    Updater.Download(r, p => { }).Wait();
                    Assert.Equal(exe, File.ReadAllBytes(newPath));
                    File.Delete(newPath);

                    r.Sha256 = "sha256:" + new string('0', 64);
                    var e = Assert.Throws<AggregateException>(() => Updater.Download(r, p => { }).Wait());
                    Assert.IsType<InvalidDataException>(e.InnerException);
                    Assert.False(File.Exists(newPath));
                }
                finally { File.Delete(newPath); }
            }
        }

        [Fact]
        public void Latest_UnreadableOrOlderRelease_IsNoUpdate()
        {
            using (var http = new LocalHttp("https://api.github.com/"))
            {
                http.Page(Api, Release("v2.5", "sha256:00"));
                Assert.Null(Updater.Latest());
                http.Page(Api, Release("v2.4.2", "sha256:00"));
                Assert.False(Updater.IsNewer(Updater.Latest()));
            }
            using (new LocalHttp("https://api.github.com/"))
                Assert.Null(Updater.Latest());
        }
    }
}
