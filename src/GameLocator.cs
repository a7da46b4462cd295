using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace ForeverLauncher
{
    internal static class GameLocator
    {
        /// <summary>
        /// Returns the full path of the first candidate folder containing Wow.exe, or null. Order
        /// decides priority: launcher folders, then registry, then drive scan.
        /// </summary>
        public static string Find()
        {
            // First the launcher's own folder and its neighbours.
            var launcherDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var candidates = new List<string> { launcherDir };
            candidates.Add(Path.Combine(launcherDir, "_classic_beta_"));
            // GetDirectoryName returns null when the launcher sits at a drive root.
            candidates.Add(Path.Combine(Path.GetDirectoryName(launcherDir) ?? launcherDir,
                "_classic_beta_"));
            // Then the installation paths recorded in the registry.
            foreach (var subKey in new[] { "SOFTWARE\\WOW6432Node\\Blizzard Entertainment\\World of Warcraft",
                                           "SOFTWARE\\Blizzard Entertainment\\World of Warcraft" })
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(subKey))
                    {
                        if (key == null) continue;
                        foreach (var value in new[] { "InstallPath", "GamePath" })
                        {
                            var p = key.GetValue(value) as string;
                            if (string.IsNullOrEmpty(p)) continue;
                            // The registry value may name the executable instead of its folder.
                            if (File.Exists(p)) p = Path.GetDirectoryName(p);
                            // Without trimming, "C:\Games\WoW\" would give "C:\Games\WoW" as its
                            // own parent; trimmed, the parent is "C:\Games".
                            var root = p.TrimEnd('\\');
                            var parent = Path.GetDirectoryName(root);
                            // A root such as "C:" has no parent.
                            if (parent != null) candidates.Add(Path.Combine(parent, "_classic_beta_"));
                            candidates.Add(Path.Combine(root, "_classic_beta_"));
                        }
                    }
                }
                catch { /* unreadable registry key */ }
            }
            // Then every drive for the usual folder names.
            foreach (var drive in DriveInfo.GetDrives().Where(d => { try { return d.DriveType == DriveType.Fixed && d.IsReady; } catch { return false; } }))
            {
                var root = drive.RootDirectory.FullName;
                foreach (var sub in new[] { "World of Warcraft", "Program Files (x86)\\World of Warcraft",
                                             "Program Files\\World of Warcraft", "Games\\World of Warcraft",
                                             "Juegos\\World of Warcraft", "Battle.net\\World of Warcraft",
                                             "Blizzard\\World of Warcraft",
                                             "Program Files (x86)\\Battle.net\\World of Warcraft" })
                {
                    candidates.Add(Path.Combine(root, sub, "_classic_beta_"));
                }
            }
            foreach (var c in candidates)
            {
                // Registry text may contain characters invalid in paths; duplicate candidates are
                // harmless because the first hit returns.
                try { if (File.Exists(Path.Combine(c, "Wow.exe"))) return Path.GetFullPath(c); }
                catch { /* inaccessible path, keep looking */ }
            }
            return null;
        }
    }
}
