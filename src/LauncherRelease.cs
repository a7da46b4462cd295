/*
 * A plain data holder of four public string fields describing a release, with no logic or
 * validation.
 */
using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;

namespace ForeverLauncher
{
    public sealed class LauncherRelease
    {
        public string Version;
        public string ExeUrl;
        public string Sha256;
        public string PageUrl;
    }
}
