using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace ForeverLauncher
{
    /// <summary>
    /// Starts (or attaches to) the game client and points it at one server: the launch config
    /// names the server's portal, and the client's login public key for the server's region group
    /// is replaced in its memory by the server's own key.
    /// </summary>
    public sealed class Patcher
    {
        /// <summary>The longest supportHost the launch config takes.</summary>
        public const int SupportHostMaxLength = 63;
        /// <summary>Launch option: the config turns volumetric fog off.</summary>
        public static bool RemoveFog;
        /// <summary>Client builds the status feed announces; replaced by StatusClient.</summary>
        public static string[] FeedVersions = new string[0];

        /// <summary>The client line the launcher patches; the feed's clientBuilds are filtered by it too.</summary>
        internal const string ClientLine = @"^1\.60\.\d+\.\d{5}$";
        const string ConfigName = "ForeverLauncher.wtf";
        const string FogLine = "SET volumeFog \"0\"";
        const int Groups = 12, RecordSize = 36, KeySize = 32, TableSize = Groups * RecordSize;
        const int PollMs = 3000, Chunk = 1 << 22;
        static readonly object LogLock = new object();

        readonly string gameDir;
        readonly ServerEntry server;
        volatile bool stopped;
        /// <summary>Reused by every memory search, which runs every few seconds.</summary>
        readonly byte[] buf = new byte[Chunk], back = new byte[KeySize];

        /// <summary>True starts a further client even when one runs from the folder.</summary>
        public bool StartNew;
        public event Action<StatusMessage> Message;
        public event Action<PatchPhase> PhaseChanged;

        public Patcher(string gameDir, ServerEntry server)
        {
            this.gameDir = gameDir;
            this.server = server;
        }

        /// <summary>Null when the folder can be played. build is Wow.exe's file version whenever
        /// Wow.exe exists.</summary>
        public static StatusMessage CheckGameDir(string dir, out string build)
        {
            build = null;
            if (string.IsNullOrEmpty(dir)) return new StatusMessage(MessageKind.Warn, "dir.choose");
            string exe = Path.Combine(dir, "Wow.exe");
            if (!File.Exists(exe)) return new StatusMessage(MessageKind.Warn, "dir.noexe");
            try
            {
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(exe);
                build = v.FileMajorPart + "." + v.FileMinorPart + "." + v.FileBuildPart + "." + v.FilePrivatePart;
            }
            catch { build = ""; }
            return Regex.IsMatch(build, ClientLine) ? null : new StatusMessage(MessageKind.Warn, "dir.badbuild", build);
        }

        /// <summary>A warning when the feed announced builds and this one is not among them.</summary>
        public static StatusMessage UntestedNotice(string build)
        {
            if (string.IsNullOrEmpty(build) || FeedVersions.Length == 0 || FeedVersions.Contains(build)) return null;
            return new StatusMessage(MessageKind.Warn, "dir.untested", build);
        }

        /// <summary>The launcher is closing: the watch ends, the game keeps running.</summary>
        public void Stop() { stopped = true; }

        /// <summary>Body of the patcher thread; reports through Message and PhaseChanged and never
        /// throws.</summary>
        public void Run()
        {
            try
            {
                Phase(PatchPhase.Starting);
                Say(MessageKind.Info, "patch.starting", server.Name);
                string build;
                StatusMessage problem = CheckGameDir(gameDir, out build);
                if (problem != null)
                {
                    Say(MessageKind.Error, problem.Key, problem.Args);
                    Phase(PatchPhase.Failed);
                    return;
                }
                WriteConfig(gameDir, server);
                Say(MessageKind.Dim, "patch.config");
                Process game = StartNew ? null : FindRunning(gameDir);
                if (game != null) Say(MessageKind.Info, "patch.attached");
                else
                {
                    game = Process.Start(new ProcessStartInfo(Path.Combine(gameDir, "Wow.exe"), "-config " + ConfigName)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = gameDir
                    });
                    Say(MessageKind.Info, "patch.launched");
                }
                Phase(PatchPhase.WaitingLogin);
                Say(MessageKind.Info, "patch.waiting");
                byte[] key = HexBytes(server.PublicKey);
                bool ready = false;
                while (!stopped && !game.HasExited)
                {
                    KeyPatch r = PatchProcess(game, key);
                    // Written again after Ready means the client had put its own key back.
                    if (r == KeyPatch.Written || (r == KeyPatch.Already && !ready))
                    {
                        ready = true;
                        Say(MessageKind.Good, "patch.ready", server.Name);
                        Phase(PatchPhase.Ready);
                    }
                    game.WaitForExit(PollMs);
                }
                if (stopped) return;
                Say(MessageKind.Dim, "patch.closed");
                Phase(PatchPhase.Closed);
            }
            catch (Exception ex)
            {
                Say(MessageKind.Error, "patch.error", ex.Message);
                Phase(PatchPhase.Failed);
            }
        }

        void Phase(PatchPhase p)
        {
            Action<PatchPhase> h = PhaseChanged;
            if (h != null) h(p);
        }

        /// <summary>Says a message and appends it to Logs\launcher.log in the game folder.</summary>
        void Say(MessageKind kind, string key, params object[] args)
        {
            StatusMessage m = new StatusMessage(kind, key, args);
            lock (LogLock)
                try
                {
                    string logs = Path.Combine(gameDir, "Logs");
                    Directory.CreateDirectory(logs);
                    File.AppendAllText(Path.Combine(logs, "launcher.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + m + Environment.NewLine);
                }
                catch { }
            Action<StatusMessage> h = Message;
            if (h != null) h(m);
        }

        /// <summary>Writes WTF\ForeverLauncher.wtf, made from the player's Config.wtf when it is
        /// missing; Config.wtf itself is never changed.</summary>
        internal static void WriteConfig(string gameDir, ServerEntry server)
        {
            string wtf = Path.Combine(gameDir, "WTF");
            string path = Path.Combine(wtf, ConfigName), player = Path.Combine(wtf, "Config.wtf");
            Directory.CreateDirectory(wtf);
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList()
                : File.Exists(player) ? File.ReadAllLines(player).ToList() : new List<string>();
            SetLine(lines, "portal", server.Portal + (server.LoginPort != 1119 ? ":" + server.LoginPort : ""));
            if (RemoveFog) SetLine(lines, "volumeFog", "0");
            else lines.Remove(FogLine);
            SetLine(lines, "supportHost", server.SupportHost.Length > 0 ? server.SupportHost : null);
            File.WriteAllLines(path, lines);
        }

        static void SetLine(List<string> lines, string name, string value)
        {
            lines.RemoveAll(l => l.TrimStart().StartsWith("SET " + name + " ", StringComparison.OrdinalIgnoreCase));
            if (value != null) lines.Add("SET " + name + " \"" + value + "\"");
        }

        static Process FindRunning(string dir)
        {
            string full = Path.GetFullPath(dir).TrimEnd('\\');
            foreach (Process p in Process.GetProcessesByName("Wow"))
                try
                {
                    if (string.Equals(Path.GetDirectoryName(p.MainModule.FileName), full, StringComparison.OrdinalIgnoreCase))
                        return p;
                }
                catch { /* a process of another user or already gone */ }
            return null;
        }

        static byte[] HexBytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        internal enum KeyPatch { NoTable, Already, Written }

        /// <summary>Finds the client's login key table in buf[0, length) and puts key into the
        /// entry of regionGroup; keyOffset is where that entry's key starts.</summary>
        internal static KeyPatch PatchKeyTable(byte[] buf, int length, int regionGroup, byte[] key, out int keyOffset)
        {
            // The table's shape: 4-byte aligned, twelve 36-byte records, one per region group 1 to
            // 12 in order, each the group number as a little-endian int32 followed by its 32-byte
            // public key.
            keyOffset = -1;
            for (int at = 0; at + TableSize <= length; at += 4)
            {
                int g = 1;
                while (g <= Groups && BitConverter.ToInt32(buf, at + (g - 1) * RecordSize) == g) g++;
                if (g <= Groups) continue;
                keyOffset = at + (regionGroup - 1) * RecordSize + 4;
                if (buf.Skip(keyOffset).Take(KeySize).SequenceEqual(key)) return KeyPatch.Already;
                Buffer.BlockCopy(key, 0, buf, keyOffset, KeySize);
                return KeyPatch.Written;
            }
            return KeyPatch.NoTable;
        }

        /// <summary>Searches the client's private read-write memory for the key table and writes
        /// the server's key into it, read back to be sure.</summary>
        KeyPatch PatchProcess(Process game, byte[] key)
        {
            IntPtr h = OpenProcess(0x0438 /* VM_OPERATION | VM_READ | VM_WRITE | QUERY_INFORMATION */, false, game.Id);
            if (h == IntPtr.Zero) throw new Win32Exception();
            try
            {
                MemoryInfo mi;
                IntPtr done;
                long addr = 0;
                while (VirtualQueryEx(h, new IntPtr(addr), out mi, new IntPtr(Marshal.SizeOf(typeof(MemoryInfo)))) != IntPtr.Zero)
                {
                    long size = mi.RegionSize.ToInt64();
                    if (mi.State == 0x1000 /* MEM_COMMIT */ && mi.Protect == 0x04 /* PAGE_READWRITE */ && mi.Type == 0x20000 /* MEM_PRIVATE */)
                        // Chunks overlap by one table so a table across their border is still seen.
                        for (long off = 0; off < size; off += Chunk - TableSize)
                        {
                            IntPtr at = new IntPtr(mi.BaseAddress.ToInt64() + off);
                            if (!ReadProcessMemory(h, at, buf, new IntPtr(Math.Min(Chunk, size - off)), out done)) continue;
                            int keyOffset;
                            KeyPatch r = PatchKeyTable(buf, done.ToInt32(), server.RegionGroup, key, out keyOffset);
                            if (r == KeyPatch.NoTable) continue;
                            if (r == KeyPatch.Already) return r;
                            IntPtr target = new IntPtr(at.ToInt64() + keyOffset);
                            if (WriteProcessMemory(h, target, key, new IntPtr(KeySize), out done)
                                && ReadProcessMemory(h, target, back, new IntPtr(KeySize), out done) && back.SequenceEqual(key))
                                return r;
                            return KeyPatch.NoTable;
                        }
                    addr = mi.BaseAddress.ToInt64() + size;
                }
                return KeyPatch.NoTable;
            }
            finally { CloseHandle(h); }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct MemoryInfo
        {
            public IntPtr BaseAddress, AllocationBase;
            public uint AllocationProtect;
            public IntPtr RegionSize;
            public uint State, Protect, Type;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int access, bool inherit, int processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr VirtualQueryEx(IntPtr process, IntPtr address, out MemoryInfo info, IntPtr length);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr read);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr written);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);
    }
}
