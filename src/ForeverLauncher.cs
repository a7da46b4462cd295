/*
 * Loads a downloadable list of game servers, keeps the launcher's per-user choices in small text
 * files, probes a chosen server's login and realm ports, reads its optional JSON status feed, and
 * replaces the launcher executable with a newer release. Servers.Load downloads the configuration,
 * turns each JSON object into a ServerEntry, fills in default realms and keeps only entries that
 * pass Validate, recording the rest in Errors. StatusClient.FetchAsync takes one entry, starts
 * every TCP probe and the feed download at once, and gathers the results into one ServerStatus; a
 * feed that lists client builds also overwrites the shared Patcher.FeedVersions. Updater expects
 * the order Latest, then Download (which writes the .new file), then InstallAndRestart, and
 * Cleanup deletes the leftover files afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Web.Script.Serialization;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;


namespace ForeverLauncher
{
    /// <summary>
    /// One realm to probe on the server's host: a TCP port, a display name and a kind string, which
    /// Load lowercases.
    /// </summary>
    public sealed class RealmEntry
    {
        public int Port;
        public string Name = "";
        public string Kind = "";
    }
    /// <summary>
    /// Probe result for one realm; Up is derived from Ms, so a timed-out or refused connection (Ms
    /// of -1) reads as down.
    /// </summary>
    public sealed class RealmStatus
    {
        public RealmEntry Realm;
        public bool Up { get { return Ms >= 0; } }
        /// <summary>Connect time in ms, or -1 if it's down.</summary>
        public long Ms = -1;
    }

    /// <summary>
    /// Settings for one server; the field defaults match what Load uses when a key is missing:
    /// region group 8, login port 1119, world port 8085.
    /// </summary>
    public sealed class ServerEntry
    {
        public string Name = "";
        public string Portal = "";          /* host; the login and world ports live on it */
        /// <summary>
        /// Default key used when the configuration has no "publicKey"; Load trims and uppercases
        /// whatever it reads.
        /// </summary>
        public const string TrinityCorePublicKey =
            "02596F0D0C061A8B30745988FD72C59E29EC367FB0F341F28E0F08D037BAFC69";
        public string PublicKey = TrinityCorePublicKey;
        public int RegionGroup = 8;
        public int LoginPort = 1119;
        public int WorldPort = 8085;

        /// <summary>Optional HTTPS JSON status feed. Its "realm" block, "maintenance" flag,
        /// "launcher" block and "news", "links" and "clientBuilds" arrays are read by
        /// StatusClient.</summary>
        public string StatusUrl = "";
        public string Website = "";
        public string SupportHost = "";

        /// <summary>Realm ports to probe. When the configuration lists none, Load fills in
        /// DefaultRealms(worldPort).</summary>
        public List<RealmEntry> Realms = new List<RealmEntry>();

        /// <summary>
        /// Four realms spaced 10 ports apart above the world port; with the default 8085 that gives
        /// 8085, 8095, 8105 and 8115.
        /// </summary>
        public static List<RealmEntry> DefaultRealms(int worldPort)
        {
            return new List<RealmEntry>
            {
                new RealmEntry { Name = "Normal",   Port = worldPort,      Kind = "normal" },
                new RealmEntry { Name = "PvP",      Port = worldPort + 10, Kind = "pvp" },
                new RealmEntry { Name = "RP",       Port = worldPort + 20, Kind = "rp" },
                new RealmEntry { Name = "Hardcore", Port = worldPort + 30, Kind = "hardcore" },
            };
        }

        /// <summary>Portal must be a host, publicKey 64 hex characters, regionGroup 2-12 but
        /// not 9, statusUrl HTTPS, supportHost a short host name. Null when fine.</summary>
        public string Validate()
        {
            if (string.IsNullOrWhiteSpace(Name))
                return "missing \"name\"";
            if (string.IsNullOrWhiteSpace(Portal) || Portal.Contains("/") || Portal.Contains(" "))
                return "\"portal\" must be a host name";
            // The ?? "" makes a null key fail the pattern instead of throwing; either letter case
            // passes here.
            if (!Regex.IsMatch(PublicKey ?? "", @"^[0-9A-Fa-f]{64}$"))
                return "\"publicKey\" must be 64 hex characters";
            // Both ends are inclusive: 2 and 12 pass, while 1, 9 and 13 fail.
            if (RegionGroup < 2 || RegionGroup > 12 || RegionGroup == 9)
                return "\"regionGroup\" must be 2-12 (not 9)";
            if (!string.IsNullOrEmpty(StatusUrl)
                && !StatusUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return "\"statusUrl\" must start with https://";
            // Only letters, digits, dots and hyphens are allowed, so a scheme, a ":port" suffix or
            // a path is rejected.
            if (!string.IsNullOrEmpty(SupportHost)
                && !Regex.IsMatch(SupportHost, @"^[A-Za-z0-9.-]+$"))
                return "\"supportHost\" must be a host name (no https://, port or path)";
            // The limit comes from Patcher.SupportHostMaxLength, so both places use the same
            // number.
            if (!string.IsNullOrEmpty(SupportHost)
                && SupportHost.Length > Patcher.SupportHostMaxLength)
                return "\"supportHost\" is too long (at most " + Patcher.SupportHostMaxLength + " characters)";
            // Checks run in order and only the first failure is returned.
            return null;
        }
    }

    /// <summary>
    /// Holds the server list and load problems as static lists that are cleared and refilled in
    /// place, so any caller holding a reference sees the new contents after Load.
    /// </summary>
    public static class Servers
    {
        public const string FileName = "servers.json";
        public const string ServersUrl = "https://servers.example/launcher/servers.json";

        /// <summary>
        /// Reports the download URL, not a path on disk.
        /// </summary>
        public static string FilePath { get { return ServersUrl; } }
        /// <summary>
        /// servers.json in the folder that holds the running assembly.
        /// </summary>
        static string PortablePath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), FileName);
            }
        }
        /// <summary>
        /// servers.json in the per-user settings folder.
        /// </summary>
        static string UserPath { get { return Path.Combine(Settings.Dir, FileName); } }

        public static readonly List<ServerEntry> List = new List<ServerEntry>();

        /// <summary>Problems found while loading, for the window to show (download failures, an
        /// entry that fails Validate). Cleared and refilled by every Load call.</summary>
        public static readonly List<string> Errors = new List<string>();

        /// <summary>
        /// Runs synchronously: DownloadString blocks the calling thread until the download finishes
        /// or fails.
        /// </summary>
        public static void Load()
        {
            // Clearing first means that after a failed download both lists hold only this run's
            // result: no servers and one error.
            List.Clear();
            Errors.Clear();

            object[] raw;
            try
            {
                string json;
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    json = wc.DownloadString(ServersUrl);
                }
                // DeserializeObject returns a Dictionary for a JSON object, so a top-level array
                // or plain value makes root null and yields no servers and no error.
                var root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                object serversRaw;
                // A missing "servers" key gives an empty array; a string value is IEnumerable too,
                // and its characters are then skipped below as non-objects.
                raw = root != null && root.TryGetValue("servers", out serversRaw) && serversRaw is IEnumerable
                    ? ((IEnumerable)serversRaw).Cast<object>().ToArray()
                    : new object[0];
            }
            catch (Exception ex)
            {
                Errors.Add("Error downloading server configuration: " + ex.Message);
                return;
            }

            foreach (var item in raw)
            {
                // Entries that are not JSON objects are skipped silently and are not reported in
                // Errors.
                var d = item as Dictionary<string, object>;
                if (d == null)
                    continue;
                // Int parses the value's text, so a port given as "8085" in quotes works, while
                // 8085.5 fails int.TryParse and falls back to the default.
                var s = new ServerEntry
                {
                    Name = Str(d, "name") ?? "",
                    Portal = (Str(d, "portal") ?? "").Trim(),
                    PublicKey = (Str(d, "publicKey") ?? ServerEntry.TrinityCorePublicKey).Trim().ToUpperInvariant(),
                    RegionGroup = Int(d, "regionGroup", 8),
                    LoginPort = Int(d, "loginPort", 1119),
                    WorldPort = Int(d, "worldPort", 8085),
                    StatusUrl = Str(d, "statusUrl") ?? "",
                    Website = Str(d, "website") ?? "",
                    SupportHost = (Str(d, "supportHost") ?? "").Trim(),
                };
                object realms;
                // Strings are excluded because a string would enumerate as characters.
                if (d.TryGetValue("realms", out realms) && realms is IEnumerable
                    && !(realms is string))
                    foreach (var rItem in (IEnumerable)realms)
                    {
                        var r = rItem as Dictionary<string, object>;
                        // A missing or non-numeric port becomes 0, so it is dropped with zero,
                        // negative and 65536-or-higher values.
                        int p = r != null ? Int(r, "port", 0) : 0;
                        if (r == null || p <= 0 || p >= 65536)
                            continue;
                        // An unnamed realm is labelled from its port, e.g. port 8095 becomes "Port
                        // 8095".
                        s.Realms.Add(new RealmEntry { Name = Str(r, "name") ?? "Port " + p,
                            Port = p, Kind = (Str(r, "kind") ?? "").ToLowerInvariant() });
                    }
                // Defaults are used also when every listed realm was dropped for a bad port.
                if (s.Realms.Count == 0)
                    s.Realms = ServerEntry.DefaultRealms(s.WorldPort);
                string err = s.Validate();
                if (err != null)
                    Errors.Add((s.Name.Length > 0 ? s.Name : "server #" + (List.Count + Errors.Count + 1)) + ": " + err);
                else
                    List.Add(s);
            }
        }

        /// <summary>Pick by name, falling back to the first entry.</summary>
        public static ServerEntry Find(string name)
        {
            // Names compare case-sensitively and the first of duplicate names wins; the result is
            // null only when List is empty.
            return List.FirstOrDefault(s => s.Name == name) ?? List.FirstOrDefault();
        }

        /// <summary>Remove an old bundled example beside the executable, then put the user's own
        /// config or the bundled one there if nothing is left.</summary>
        static void EnsureConfigFile()
        {
            // A file recognised as the example is deleted first so that a real configuration can
            // take its place below.
            try
            {
                if (File.Exists(PortablePath) && IsExampleConfig(PortablePath))
                    File.Delete(PortablePath);
                if (File.Exists(PortablePath))
                    return;
                Directory.CreateDirectory(Path.GetDirectoryName(PortablePath));
                // The user copy is used only when it is not the example; otherwise the embedded
                // resource is written.
                if (File.Exists(UserPath) && !IsExampleConfig(UserPath))
                    File.Copy(UserPath, PortablePath);
                else
                    WriteBundledConfig(PortablePath);
            }
            catch (Exception ex)
            {
                // The error is recorded even when the fallback below then succeeds.
                Errors.Add("Could not create servers.json beside the launcher: " + ex.Message);
                /* Still fall back to the user-local copy. */
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(UserPath));
                    // A real user copy is left alone; a missing or example copy is replaced by the
                    // bundled file.
                    if (!File.Exists(UserPath) || IsExampleConfig(UserPath))
                    {
                        if (File.Exists(UserPath))
                            File.Delete(UserPath);
                        WriteBundledConfig(UserPath);
                    }
                }
                catch (Exception inner) { Errors.Add("Could not create a user server config: " + inner.Message); }
            }
        }

        /// <summary>
        /// Recognises the example by a fixed host name anywhere in the text, ignoring case; an
        /// unreadable file counts as not the example, so it is kept.
        /// </summary>
        static bool IsExampleConfig(string path)
        {
            try { return File.ReadAllText(path, Encoding.UTF8).IndexOf("logon.example.com", StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }

        /// <summary>
        /// File.Create overwrites an existing file; a missing resource throws, and EnsureConfigFile
        /// catches that into Errors.
        /// </summary>
        static void WriteBundledConfig(string path)
        {
            using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "ForeverLauncher.config.servers.json"))
            {
                if (src == null)
                    throw new InvalidOperationException("The bundled server configuration is missing.");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var dst = File.Create(path))
                    src.CopyTo(dst);
            }
        }

        /// <summary>
        /// A missing key and a JSON null both give null; numbers and booleans come back as their
        /// ToString text.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null ? v.ToString() : null;
        }
        /// <summary>
        /// Returns def for a missing key, a null value or text that int.TryParse rejects.
        /// </summary>
        static int Int(Dictionary<string, object> d, string k, int def)
        {
            object v;
            int n;
            return d.TryGetValue(k, out v) && v != null && int.TryParse(v.ToString(), out n) ? n : def;
        }
    }

    /// <summary>
    /// Each setting is a small text file under the roaming application data folder; every read
    /// falls back on any error and every write swallows errors, so a missing or locked file never
    /// stops the launcher.
    /// </summary>
    static class Settings
    {
        public static string Dir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ForeverLauncher");
            }
        }
        static string GameDirFile { get { return Path.Combine(Dir, "gamedir.txt"); } }
        static string ServerFile { get { return Path.Combine(Dir, "server.txt"); } }

        public static string LoadServer()
        {
            // Null when nothing was saved yet or the file can't be read.
            try { return File.ReadAllText(ServerFile).Trim(); }
            catch { return null; }
        }
        public static void SaveServer(string name)
        {
            try { Directory.CreateDirectory(Dir); File.WriteAllText(ServerFile, name ?? ""); }
            catch { }
        }

        /// <summary>
        /// The saved folder is returned only while it still contains Wow.exe, so a moved or deleted
        /// install reads as unset.
        /// </summary>
        public static string LoadGameDir()
        {
            try
            {
                string dir = File.ReadAllText(GameDirFile).Trim();
                return File.Exists(Path.Combine(dir, "Wow.exe")) ? dir : null;
            }
            catch { return null; }
        }

        public static void SaveGameDir(string dir)
        {
            try
            {
                // The parent of GameDirFile is Dir, so this creates the settings folder.
                Directory.CreateDirectory(Path.GetDirectoryName(GameDirFile));
                File.WriteAllText(GameDirFile, dir);
            }
            catch { }
        }

        /// <summary>Fog-removal launch option, off by default.</summary>
        static string NoFogFile { get { return Path.Combine(Dir, "nofog.txt"); } }
        /// <summary>
        /// Only the exact text "1" after trimming means on; any other content or a missing file
        /// means off.
        /// </summary>
        public static bool LoadRemoveFog()
        {
            try { return File.ReadAllText(NoFogFile).Trim() == "1"; } catch { return false; }
        }
        public static void SaveRemoveFog(bool on)
        {
            try { Directory.CreateDirectory(Dir); File.WriteAllText(NoFogFile, on ? "1" : "0"); } catch { }
        }

        /// <summary>Software-rendering launch option, off by default; once saved it stays on.</summary>
        static string SoftwareRenderFile { get { return Path.Combine(Dir, "softwarerender.txt"); } }
        public static bool LoadSoftwareRendering()
        {
            try { return File.ReadAllText(SoftwareRenderFile).Trim() == "1";} catch { return false; }
        }
        public static void SaveSoftwareRendering()
        {
            try { Directory.CreateDirectory(Dir); File.WriteAllText(SoftwareRenderFile, "1"); } catch { }
        }
    }

    /// <summary>Port probes plus whatever JSON the operator publishes.</summary>
    public static class StatusClient
    {
        /// <summary>
        /// Every probe and the feed start before the first await, so they run at the same time and
        /// the total wait is roughly the slowest one rather than the sum.
        /// </summary>
        public static async Task<ServerStatus> FetchAsync(ServerEntry server)
        {
            var s = new ServerStatus();
            var login = ProbeAsync(server.Portal, server.LoginPort);
            var realms = new List<Task<long>>();
            foreach (var r in server.Realms)
                realms.Add(ProbeAsync(server.Portal, r.Port));
            // With no status URL a completed task stands in for the feed, and the feed fields keep
            // their defaults.
            var feed = string.IsNullOrEmpty(server.StatusUrl) ? Task.FromResult(0) : FeedAsync(s, server.StatusUrl);
            s.LoginMs = await login;
            s.LoginUp = s.LoginMs >= 0;
            // Awaiting in list order keeps s.Realms in the same order as server.Realms; WorldUp
            // becomes true if any single realm answers.
            for (int i = 0; i < realms.Count; i++)
            {
                var rs = new RealmStatus { Realm = server.Realms[i], Ms = await realms[i] };
                s.Realms.Add(rs);
                if (rs.Up)
                    s.WorldUp = true;
            }
            // FeedAsync writes into this same ServerStatus, so it must finish before s is
            // returned.
            await feed;
            return s;
        }

        /// <summary>
        /// Returns the milliseconds a TCP connect took, or -1 after 3000 ms or on any error such as
        /// a refused connection or an unknown host.
        /// </summary>
        static async Task<long> ProbeAsync(string host, int port)
        {
            var c = new TcpClient();
            try
            {
                var sw = Stopwatch.StartNew();
                var connect = c.ConnectAsync(host, port);
                if (await Task.WhenAny(connect, Task.Delay(3000)) != connect)
                    return -1;
                // Awaiting the finished connect rethrows a failure, which the catch turns into -1,
                // so a quick refusal reads as down rather than as a fast answer.
                await connect;
                return sw.ElapsedMilliseconds;
            }
            catch { return -1; }
            finally { try { c.Close(); } catch { } }
        }

        static async Task FeedAsync(ServerStatus s, string feedUrl)
        {
            try
            {
                string json;
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    // The t parameter changes once a minute (600,000,000 ticks are 60 seconds); a
                    // URL that already has a query gets "&t=" instead of "?t=".
                    json = await wc.DownloadStringTaskAsync(feedUrl +
                        (feedUrl.Contains("?") ? "&t=" : "?t=") + (DateTime.UtcNow.Ticks / 600000000));
                }
                var root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                // Non-object JSON leaves FeedOk false.
                if (root == null)
                    return;
                s.FeedOk = true;
                DateTime stamp;
                // "updated" is read as UTC; a missing or unparsable stamp leaves FeedFresh false.
                // A stamp 14 minutes old is fresh, one 16 minutes old is not.
                if (DateTime.TryParse(Str(root, "updated"), null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal, out stamp))
                    s.FeedFresh = (DateTime.UtcNow - stamp).TotalMinutes < 15;
                /* Older feeds have no "realm" block: stay unknown rather than read back as down. */
                var realm = root.ContainsKey("realm") ? root["realm"] as Dictionary<string, object> : null;
                // Realm flags come only from a fresh feed; Bool turns a missing or non-boolean
                // value into false.
                if (realm != null && s.FeedFresh)
                {
                    s.FeedLoginUp = Bool(realm, "login");
                    s.FeedWorldUp = Bool(realm, "world");
                }
                // Maintenance is read whether or not the feed is fresh.
                s.Maintenance = Bool(root, "maintenance");
                s.Root = new FeedEntry(root);
                var launcher = root.ContainsKey("launcher") ? root["launcher"] as Dictionary<string, object> : null;
                if (launcher != null)
                {
                    s.LatestLauncher = Str(launcher, "version");
                    s.LauncherUrl = Str(launcher, "url");
                }
                foreach (object o in List(root, "news"))
                {
                    var item = o as Dictionary<string, object>;
                    if (item != null)
                        s.News.Add(new FeedEntry(item));
                }
                foreach (object o in List(root, "links"))
                {
                    var item = o as Dictionary<string, object>;
                    // Links without both a label and a url are dropped.
                    if (item != null && Str(item, "label") != null && Str(item, "url") != null)
                        s.Links.Add(new FeedEntry(item));
                }
                foreach (object o in List(root, "clientBuilds"))
                {
                    string b = o as string;
                    // Builds are kept only if they match Patcher.ClientLine.
                    if (b != null && Regex.IsMatch(b, Patcher.ClientLine))
                        s.ClientBuilds.Add(b);
                }
                // Overwrites shared static state only when at least one build was found; otherwise
                // the previous value stays, which may come from another server's feed.
                if (s.ClientBuilds.Count > 0)
                    Patcher.FeedVersions = s.ClientBuilds.ToArray();
            }
            catch { /* No feed for this server: everything above shows as unavailable. */ }
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null ? v.ToString() : null;
        }
        /// <summary>
        /// Only a JSON boolean true counts; the string "true" gives false.
        /// </summary>
        static bool Bool(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v is bool && (bool)v;
        }
        /// <summary>
        /// A missing key, a non-list or a string yields an empty sequence, so callers can loop
        /// without checks.
        /// </summary>
        static IEnumerable List(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v is IEnumerable && !(v is string)
                ? (IEnumerable)v : new object[0];
        }

        /// <summary>Compares dotted versions as numbers rather than as text.</summary>
        public static bool IsNewer(string latest, string current)
        {
            Version a, b;
            return latest != null && Version.TryParse(latest, out a) && Version.TryParse(current, out b) && a > b;
        }
    }

    /// <summary>Launcher application updates. The launcher is one exe: an update is that same exe
    /// replaced by a copy that carries the new version. Windows will neither overwrite nor delete
    /// a process image in use, but it will rename one, so the running exe moves aside first and
    /// the new copy takes over its path. The old exe is deleted at the next start.</summary>
    public static class Updater
    {
        /// <summary>GitHub "owner/name" of the launcher source; Releases publish the exe asset.</summary>
        public const string Repo = "JalraTo/Forever-Launcher";
        /// <summary>
        /// Matched exactly and case-sensitively against each release asset's name.
        /// </summary>
        public const string ExeAsset = "Forever-Launcher.exe";
        /// <summary>
        /// Passed to the relaunched exe together with the new version.
        /// </summary>
        public const string UpdatedArg = "--updated";
        const string LatestReleaseApi = "https://api.github.com/repos/" + Repo + "/releases/latest";

        /// <summary>Full path of the running launcher exe.</summary>
        public static string ExePath { get { return Path.GetFullPath(Assembly.GetExecutingAssembly().Location); } }
        /// <summary>
        /// The suffix is appended to the whole name, e.g. "Launcher.exe.new".
        /// </summary>
        static string NewPath { get { return ExePath + ".new"; } }
        static string OldPath { get { return ExePath + ".old"; } }
        static string AutoUpdateFile { get { return Path.Combine(Settings.Dir, "autoupdate.txt"); } }

        /// <summary>
        /// On unless the file's trimmed text is exactly "0"; a missing or unreadable file means on.
        /// </summary>
        public static bool AutoUpdate
        {
            get
            {
                try { return File.ReadAllText(AutoUpdateFile).Trim() != "0"; }
                catch { return true; }
            }
        }

        /// <summary>
        /// The caller owns and disposes the client; GitHub's API rejects requests that have no
        /// User-Agent.
        /// </summary>
        static WebClient Client()
        {
            var wc = new WebClient();
            wc.Headers[HttpRequestHeader.UserAgent] = "Forever-Launcher/" + App.Version;
            wc.Headers[HttpRequestHeader.Accept] = "application/vnd.github+json";
            return wc;
        }

        /// <summary>The newest release, or null when GitHub can't be asked (no network, rate
        /// limit, a tag that isn't "vMAJOR.MINOR.BUILD"): an unreadable answer is "no update".
        /// The exe URL comes from the release's own asset list rather than being composed.</summary>
        public static LauncherRelease Latest()
        {
            try
            {
                string json;
                using (WebClient client = Client())
                {
                    json = client.DownloadString(LatestReleaseApi);
                }
                // The generic Deserialize returns nested JSON arrays as ArrayList, which is why
                // assets is cast to ArrayList below.
                var release = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (release == null)
                    return null;
                string tag = release.ContainsKey("tag_name") ? release["tag_name"] as string : null;
                // The tag must be "v" plus exactly three numbers: "v1.4.2" gives "1.4.2", while
                // "v1.4" or "1.4.2" returns null.
                Match m = Regex.Match(tag ?? "", @"^v(\d+\.\d+\.\d+)$");
                if (!m.Success)
                    return null;
                LauncherRelease result = new LauncherRelease();
                result.Version = m.Groups[1].Value;
                result.PageUrl = release.ContainsKey("html_url") ? release["html_url"] as string : null;
                ArrayList assets = release.ContainsKey("assets") ? release["assets"] as ArrayList : null;
                if (assets != null)
                    foreach (object asset in assets)
                    {
                        var a = asset as Dictionary<string, object>;
                        // The first asset with the exact name wins.
                        if (a != null && a.ContainsKey("name")
                            && string.Equals(a["name"] as string, ExeAsset, StringComparison.Ordinal))
                        {
                            result.ExeUrl = a.ContainsKey("browser_download_url") ? a["browser_download_url"] as string : null;
                            // Kept as given, e.g. "sha256:<hex>"; Download checks its form.
                            result.Sha256 = a.ContainsKey("digest") ? a["digest"] as string : null;
                            break;
                        }
                    }
                // A release with no matching asset counts as no update.
                return string.IsNullOrEmpty(result.ExeUrl) ? null : result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Compares numerically against the running App.Version, so 1.4.10 is newer than 1.4.9; an
        /// unparsable version on either side means no update.
        /// </summary>
        public static bool IsNewer(LauncherRelease release)
        {
            Version latest, current;
            return release != null
                && Version.TryParse(release.Version, out latest)
                && Version.TryParse(App.Version, out current)
                && latest > current;
        }

        /// <summary>Download Latest()'s exe beside the running one as "...exe.new", checking
        /// the release asset's own SHA-256 when GitHub publishes it.</summary>
        public static async Task Download(LauncherRelease release, Action<int> progress)
        {
            // The whole exe is held in memory so it can be hashed before anything is written; a
            // failed check throws and leaves no .new file behind.
            byte[] bytes;
            using (WebClient client = Client())
            {
                client.DownloadProgressChanged += (s, e) =>
                {
                    progress(e.ProgressPercentage);
                };
                bytes = await client.DownloadDataTaskAsync(release.ExeUrl);
            }
            if (!string.IsNullOrEmpty(release.Sha256))
            {
                // "sha256:abcd" splits into two parts; any other prefix or shape throws rather
                // than skipping the check.
                string[] parts = release.Sha256.Split(':');
                if (parts.Length != 2 || !string.Equals(parts[0], "sha256", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("unsupported release asset digest");
                using (SHA256 sha = SHA256.Create())
                {
                    // The hash is rendered as hex without dashes and compared ignoring case.
                    string actual = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                    if (!string.Equals(actual, parts[1], StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("release asset SHA-256 mismatch");
                }
            }
            // WriteAllBytes overwrites a .new left by an earlier attempt.
            File.WriteAllBytes(NewPath, bytes);
        }

        /// <summary>Swap the downloaded exe in: current → *.old, *.new → current, relaunch.
        /// If the second move fails the first is undone, so the installed copy never ends up
        /// missing.</summary>
        public static void InstallAndRestart(string version)
        {
            // A delete failure is ignored here; File.Move below then throws because the target
            // still exists, before anything has moved.
            try { if (File.Exists(OldPath)) File.Delete(OldPath); } catch { }
            File.Move(ExePath, OldPath);
            try { File.Move(NewPath, ExePath); }
            catch { File.Move(OldPath, ExePath); throw; }
            // The new process gets "--updated <version>"; nothing here ends the current process.
            Process.Start(new ProcessStartInfo(ExePath, UpdatedArg + " " + version)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(ExePath)
            });
        }

        /// <summary>Delete the replaced exe and any leftover .new. Both are often locked for a
        /// short while after a relaunch while the old process winds down, hence the retries.</summary>
        public static void Cleanup()
        {
            // Runs in the background and returns at once: up to 20 attempts 500 ms apart, about 10
            // seconds, then gives up silently.
            Task.Run(async () =>
            {
                for (int attempt = 0; attempt < 20; attempt++)
                    try
                    {
                        if (File.Exists(OldPath))
                            File.Delete(OldPath);
                        if (File.Exists(NewPath))
                            File.Delete(NewPath);
                        // Stops only when both deletes succeed; a failure on either one retries
                        // both.
                        break;
                    }
                    catch { await Task.Delay(500); }
            });
        }

        /// <summary>The rename-aside install needs the launcher's own folder to be writable:
        /// installed copies in a protected location (C:\Program Files and the like) can't be
        /// replaced.</summary>
        public static bool CanWriteHere()
        {
            // Writes and deletes an empty probe file; any exception on either step means the
            // folder counts as not writable.
            try
            {
                string probe = Path.Combine(Path.GetDirectoryName(ExePath), ".update-probe");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }
    }

    public enum MessageKind
    {
        Info,
        Good,
        Warn,
        Error,
        Dim,
    }

    public enum PatchPhase
    {
        Starting,
        WaitingLogin,
        Ready,
        Closed,
        Failed,
    }
}
