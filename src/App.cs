using System;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace ForeverLauncher
{
    /// <summary>Entry point and global crash handling.</summary>
    public static class App
    {
        /// <summary>Version string, also written into the crash log.</summary>
        public const string Version = "2.4.2";
        public const string Title = "Alvivel Launcher";
        public const string ReleasesUrl = "https://releases.example/launcher/latest";
        public const string DiscordUrl = "https://discord.gg/invite-code";

        /// <summary>Set when the process was started by the installing updater.</summary>
        public static string UpdatedTo;

        /// <summary>
        /// WPF requires the main thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, Updater.UpdatedArg);
            // args[0] is the executable path, so only a later "--updated" counts. "--updated
            // 2.4.3" gives "2.4.3"; a trailing "--updated" with no value gives the own Version.
            if (i > 0) UpdatedTo = i + 1 < args.Length ? args[i + 1] : Version;
            bool owner;
            // owner is false when another process already holds this named mutex.
            using (var mutex = new Mutex(true, "ForeverLauncher-single", out owner))
            {
                // The relaunching process may briefly overlap the one closing down.
                if (!owner && UpdatedTo != null)
                {
                    // An abandoned mutex still passes to this wait, so the previous holder exiting
                    // without releasing it counts as ownership.
                    try { owner = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
                    catch (AbandonedMutexException) { owner = true; }
                }
                if (!owner)
                {
                    // Loaded on this path too, because the refusal message needs localized text.
                    Localization.Load();
                    MessageBox.Show(Localization.Get("app.already"), Title);
                    return;
                }
                Localization.Load();                                      // language, resolved before anything that shows text
                // Or-ing adds TLS 1.2 and keeps whatever protocols are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
                {
                    Crash(e.ExceptionObject as Exception);
                };
                // Must be set before any window exists, since the render mode applies to the whole
                // process.
                if (Settings.LoadSoftwareRendering()) RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                // The window hides instead of closing, so the app would otherwise never shut down.
                var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
                {
                    Crash(e.Exception);
                    // Marking it handled stops WPF's default crash; with explicit shutdown mode
                    // the app must then be stopped here.
                    e.Handled = true;
                    app.Shutdown();
                };
                var window = new LauncherWindow(app);
                try
                {
                    app.Run(window.Window);
                }
                catch (Exception ex)
                {
                    // Other exceptions propagate to the domain handler, which logs them and shows
                    // the crash notice.
                    if (!IsRenderFailure(ex)) throw;
                    Log(ex);
                    Settings.SaveSoftwareRendering();      // next start renders in software up front
                }
            }
        }

        /// <summary>
        /// True when any exception in the inner chain looks like a failure of the WPF render
        /// thread.
        /// </summary>
        private static bool IsRenderFailure(Exception ex)
        {
            // The render worker thread dying surfaces as an out-of-memory or COM exception with
            // the media frames on the stack, or with the render thread failure code in its message.
            for (var e = ex; e != null; e = e.InnerException)
            {
                // An exception that was never thrown has no stack trace.
                string trace = e.StackTrace ?? "";
                if (((e is OutOfMemoryException || e is System.Runtime.InteropServices.COMException)
                     && trace.Contains("System.Windows.Media.MediaContext"))
                    || e.Message.Contains("UCEERR_RENDERTHREADFAILURE")) return true;
            }
            return false;
        }
        private static void Log(Exception ex)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CrashFile));
                // Appended, so earlier crashes stay; each entry has a timestamp and version header
                // and ends with a blank line.
                System.IO.File.AppendAllText(CrashFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    + " v" + Version + Environment.NewLine + ex + Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }
        /// <summary>Next to the settings.</summary>
        public static string CrashFile { get { return System.IO.Path.Combine(Settings.Dir, "crash.txt"); } }
        /// <summary>
        /// Shared by both crash handlers; logs first so the file exists before the notice names it.
        /// </summary>
        private static void Crash(Exception ex)
        {
            Log(ex);
            // Failures here are swallowed so the crash handler itself never throws.
            try
            {
                if (IsRenderFailure(ex))
                {
                    // Read before saving, so the message choice reflects the setting this run
                    // started with.
                    bool wasHardware = Settings.LoadSoftwareRendering();
                    Settings.SaveSoftwareRendering();
                    MessageBox.Show(Localization.Get(wasHardware ? "app.crash" : "app.renderfail", CrashFile),
                        Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else MessageBox.Show(Localization.Get("app.crash", CrashFile), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }
    }
}
