/*
 * Builds and drives the launcher's main window from an embedded XAML resource. It looks up named
 * controls and wires their events, then keeps the view in step with shared state: the selected
 * server, the last fetched status, the game folder, the launcher self-update state and the last
 * step message. Server status is fetched when the window loads and every 60 seconds after that.
 * Each fetch result is merged with the previous news feed and drawn as the status dot, realm
 * cards, news and links. Play starts one background patcher per launch; its events are marshalled
 * back to the UI thread to drive the tray icon and restore the window. ApplyLanguage re-renders
 * every localized text from the stored state, so a language switch needs no refetch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Path = System.IO.Path;
using WinFormsIcon = System.Drawing.Icon;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace ForeverLauncher {
    public sealed class LauncherWindow {
        /// <summary>
        /// Status colours shared by the status dot, realm cards and step text. Green means up, Red
        /// means down, Amber means partly up and Grey means no server is selected.
        /// </summary>
        static readonly Color Green = Color.FromRgb(92, 214, 122);
        static readonly Color Red = Color.FromRgb(224, 90, 78);
        static readonly Color Amber = Color.FromRgb(240, 178, 62);
        static readonly Color Grey = Color.FromRgb(138, 138, 138);

        /// <summary>
        /// Self-update lifecycle: None keeps the banner untouched, Available offers the update,
        /// Downloading and Restarting block a second run, Failed offers a manual download, and Done
        /// reports an update that has just been applied.
        /// </summary>
        enum UpdateState { None, Available, Downloading, Restarting, Failed, Done }

        public readonly Window Window;
        readonly Application app;
        readonly Dispatcher ui;

        CheckBox noFogBox;
        Button playButton, folderButton, logButton, updateLink, serverButton, reloadServersLink, websiteLink;
        TextBlock statusText, detailText, pingText, messageText, stepText, folderText, versionText, updateText;
        TextBlock subtitleText, newsHeader, loginLabel, newsPlaceholder, titleText, launcherTitleText, serverLabel;
        Ellipse statusDot, statusHalo, loginDot;
        System.Windows.Controls.Primitives.UniformGrid realmGrid;
        StackPanel newsList;
        WrapPanel linksPanel;
        Border updateBanner;
        Canvas stars;

        string gameDir;
        readonly List<Patcher> patchers = new List<Patcher>();
        bool gameRunning;
        NotifyIcon tray;
        /// <summary>
        /// Read by RenderLauncherUpdate and RenderStatus. A feed's version notice may only take
        /// over the banner while this is still None.
        /// </summary>
        UpdateState updateState;
        LauncherRelease launcherUpdate;
        int updatePercent;
        string updateError;
        /// <summary>
        /// Fallback page for the update link, used when no release page is known. A status feed
        /// that advertises a launcher URL replaces it.
        /// </summary>
        string updateUrl = "https://downloads.example/launcher/releases/latest";
        /// <summary>
        /// Last fetched status for the current server. It is reset to null on every server switch,
        /// so RefreshStatus never mixes feed data from two servers.
        /// </summary>
        ServerStatus lastStatus;
        ServerEntry server;
        /// <summary>
        /// Kept so that ApplyLanguage can redraw the current step message in the newly chosen
        /// language.
        /// </summary>
        StatusMessage lastStep;

        public LauncherWindow(Application app) {
            this.app = app;
            // The window is read from XAML at runtime. Every later Find call depends on the
            // element names in that resource.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ForeverLauncher.MainWindow.xaml"))
                Window = (Window)XamlReader.Load(s);
            ui = Window.Dispatcher;
            // The icon is taken from the executable and is best effort; any failure leaves the
            // default window icon.
            try { Window.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(AppIcon().Handle, Int32Rect.Empty, null); } catch { }

            playButton = Find<Button>("PlayButton");
            folderButton = Find<Button>("FolderButton");
            logButton = Find<Button>("LogButton");
            updateLink = Find<Button>("UpdateLink");
            statusText = Find<TextBlock>("StatusText");
            detailText = Find<TextBlock>("DetailText");
            pingText = Find<TextBlock>("PingText");
            messageText = Find<TextBlock>("MessageText");
            stepText = Find<TextBlock>("StepText");
            folderText = Find<TextBlock>("FolderText");
            versionText = Find<TextBlock>("VersionText");
            updateText = Find<TextBlock>("UpdateText");
            statusDot = Find<Ellipse>("StatusDot");
            statusHalo = Find<Ellipse>("StatusHalo");
            loginDot = Find<Ellipse>("LoginDot");
            realmGrid = Find<System.Windows.Controls.Primitives.UniformGrid>("RealmGrid");
            newsList = Find<StackPanel>("NewsList");
            linksPanel = Find<WrapPanel>("LinksPanel");
            updateBanner = Find<Border>("UpdateBanner");
            stars = Find<Canvas>("Stars");
            subtitleText = Find<TextBlock>("SubtitleText");
            newsHeader = Find<TextBlock>("NewsHeader");
            loginLabel = Find<TextBlock>("LoginLabel");
            newsPlaceholder = Find<TextBlock>("NewsPlaceholder");
            titleText = Find<TextBlock>("TitleText");
            launcherTitleText = Find<TextBlock>("LauncherTitleText");
            serverLabel = Find<TextBlock>("ServerLabel");
            serverButton = Find<Button>("ServerButton");
            reloadServersLink = Find<Button>("ReloadServersLink");
            websiteLink = Find<Button>("WebsiteLink");
            // The Click handlers below are closures over this instance. They read fields such as
            // server and updateState when clicked, not when they are wired.
            serverButton.Click += delegate { ShowServerMenu(); };
            reloadServersLink.Click += delegate { LoadServers(); };
            websiteLink.Click += delegate { if (server != null) OpenUrl(server.Website); };
            Button discordButton = Find<Button>("DiscordButton");
            discordButton.Click += delegate { OpenUrl("PLACEHOLDER_DISCORD"); };
            discordButton.ToolTip = "Proximamente";
            launcherTitleText.Text = "ALVIVEL LAUNCHER";

            Find<Grid>("TitleBar").MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
                if (e.ButtonState == MouseButtonState.Pressed) Window.DragMove();
            };
            Find<Button>("MinButton").Click += delegate { Window.WindowState = WindowState.Minimized; };
            Find<Button>("CloseButton").Click += delegate { OnCloseClicked(); };
            playButton.Click += delegate { Play(); };
            folderButton.Click += delegate { PickFolder(); };
            // The fog setting is static on Patcher, so it is loaded before the checkbox mirrors
            // it. Each click writes the new value to Patcher and to the settings store.
            Patcher.RemoveFog = Settings.LoadRemoveFog();
            noFogBox = Find<CheckBox>("NoFogBox");
            noFogBox.IsChecked = Patcher.RemoveFog;
            noFogBox.Click += delegate { Patcher.RemoveFog = noFogBox.IsChecked == true; Settings.SaveRemoveFog(Patcher.RemoveFog); };
            Find<Button>("LangButton").Click += delegate { ShowLanguageMenu(); };
            logButton.Click += delegate { OpenLog(); };
            // Installs in place only when an update is Available and the install folder is
            // writable. Otherwise it opens the release page, or the fallback update page when no
            // release page is known.
            updateLink.Click += delegate {
                if (updateState == UpdateState.Available && Updater.CanWriteHere()) RunLauncherUpdate();
                else OpenUrl(launcherUpdate != null && launcherUpdate.PageUrl != null ? launcherUpdate.PageUrl : updateUrl);
            };

            // Closing the window while a game runs is cancelled and the window goes to the tray,
            // so the patchers keep running.
            Window.Closing += delegate(object s, CancelEventArgs e) {
                if (gameRunning) { e.Cancel = true; HideToTray(); }
            };
            Window.Closed += delegate { Shutdown(); };

            // Order matters here. LoadServers selects a server before ApplyLanguage renders status
            // text for it, and SetGameDir runs last so its step message is the one left showing.
            PulseHalo();
            DrawStars();
            LoadServers();
            ApplyLanguage();
            // A saved folder wins over auto-detection. save is false because nothing new has been
            // chosen.
            SetGameDir(Settings.LoadGameDir() ?? GameLocator.Find(), false);

            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            timer.Tick += delegate { RefreshStatus(); };
            // SelectServer skips the fetch before the window is loaded, so this first
            // RefreshStatus call is what fills the initial status. The timer then repeats it every
            // 60 seconds.
            Window.Loaded += delegate { timer.Start(); RefreshStatus(); CheckLauncherUpdate(); };
        }

        /// <summary>
        /// Checks for a newer launcher release on a worker thread. If the launcher was just
        /// updated, Done is shown first and may be replaced by Available when an even newer release
        /// exists.
        /// </summary>
        async void CheckLauncherUpdate() {
            Updater.Cleanup();
            if (App.UpdatedTo != null) {
                updateState = UpdateState.Done;
                RenderLauncherUpdate();
            }
            LauncherRelease r = await Task.Run(() => Updater.Latest());
            // No newer release leaves the state as it was, which is None or Done.
            if (!Updater.IsNewer(r)) return;
            launcherUpdate = r;
            updateState = UpdateState.Available;
            RenderLauncherUpdate();
            // With auto-update on and a writable folder, installation starts with no click needed.
            if (Updater.AutoUpdate && Updater.CanWriteHere()) RunLauncherUpdate();
        }

        /// <summary>
        /// Downloads the release, then installs and restarts. The first check stops a second click
        /// from starting a parallel download.
        /// </summary>
        async void RunLauncherUpdate() {
            if (updateState == UpdateState.Downloading || updateState == UpdateState.Restarting) return;
            updateState = UpdateState.Downloading;
            updatePercent = 0;
            RenderLauncherUpdate();
            try {
                // The progress callback may run off the UI thread, so each percentage is posted
                // through the dispatcher. A late post that arrives after the state has moved on is
                // dropped, so it cannot overwrite the Restarting or Failed text.
                await Updater.Download(launcherUpdate, delegate(int p) {
                    ui.BeginInvoke(new Action(delegate {
                        if (updateState != UpdateState.Downloading) return;
                        updatePercent = p;
                        RenderLauncherUpdate();
                    }));
                });
                updateState = UpdateState.Restarting;
                RenderLauncherUpdate();
                Updater.InstallAndRestart(launcherUpdate.Version);
                // InstallAndRestart hands over to the new version, and Shutdown then stops the
                // patchers and closes this process.
                Shutdown();
            } catch (Exception e) {
                updateState = UpdateState.Failed;
                // Network errors get a localized no-connection text; any other exception shows its
                // own message.
                updateError = e is WebException ? Localization.Get("upd.nonet") : e.Message;
                RenderLauncherUpdate();
            }
        }

        /// <summary>
        /// Draws the banner for the current update state. The version comes from the tracked
        /// release, or from App.UpdatedTo after a completed update.
        /// </summary>
        void RenderLauncherUpdate() {
            string ver = launcherUpdate != null ? launcherUpdate.Version : App.UpdatedTo;
            switch (updateState) {
                // None returns before touching the banner, so a feed notice already placed there
                // by RenderStatus stays as it is.
                case UpdateState.None: return;
                case UpdateState.Available:
                    updateText.Text = Localization.Get("ui.update", ver);
                    updateLink.Content = Localization.Get("upd.now");
                    break;
                case UpdateState.Downloading: updateText.Text = Localization.Get("upd.downloading", ver, updatePercent); break;
                case UpdateState.Restarting: updateText.Text = Localization.Get("upd.restarting"); break;
                case UpdateState.Failed:
                    updateText.Text = Localization.Get("upd.failed", ver, updateError);
                    updateLink.Content = Localization.Get("ui.download");
                    break;
                case UpdateState.Done: updateText.Text = Localization.Get("upd.done", ver); break;
            }
            // The link is shown only where there is an action: install when Available, manual
            // download when Failed.
            updateLink.Visibility = updateState == UpdateState.Available || updateState == UpdateState.Failed ? Visibility.Visible : Visibility.Collapsed;
            updateBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// FindName returns null for an unknown name, and the cast then passes null through. An
        /// element of a different type throws InvalidCastException.
        /// </summary>
        T Find<T>(string name) where T : class {
            return (T)Window.FindName(name);
        }

        void SetLanguage(string lang) {
            // Picking the current language again does nothing, so it neither saves nor redraws.
            if (Localization.Lang == lang) return;
            Localization.Lang = lang;
            Localization.Save();
            ApplyLanguage();
        }

        void ShowLanguageMenu() {
            ContextMenu menu = new ContextMenu();
            // codes and names are parallel arrays; index i pairs a language code with its display
            // name.
            string[] codes = { "en", "es", "ru", "de" };
            string[] names = { "English", "Español", "Русский", "Deutsch" };
            for (int i = 0; i < codes.Length; i++) {
                // The for variable i is shared by all iterations, so each item captures its own
                // copy of the code. Without the copy, every item would read the value i has after
                // the loop ends.
                string code = codes[i];
                MenuItem item = new MenuItem();
                item.Header = code.ToUpperInvariant() + "   " + names[i];
                item.IsCheckable = true;
                item.IsChecked = Localization.Lang == code;
                item.Click += delegate { SetLanguage(code); };
                menu.Items.Add(item);
            }
            menu.PlacementTarget = Find<Button>("LangButton");
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Re-renders every localized text from stored state: update state, game state, folder,
        /// status, last step and tray menu.
        /// </summary>
        void ApplyLanguage() {
            Brush gold = (Brush)Window.FindResource("Gold");
            Brush lang = new SolidColorBrush(Color.FromArgb(51, 232, 196, 106));
            newsHeader.Text = Localization.Get("ui.news");
            loginLabel.Text = Localization.Get("ui.login");
            logButton.Content = Localization.Get("ui.viewlog");
            serverLabel.Text = Localization.Get("ui.server");
            reloadServersLink.Content = Localization.Get("ui.reloadservers");
            websiteLink.Content = Localization.Get("ui.website");
            // The link text is reset to the generic download label first. RenderLauncherUpdate
            // then swaps in the install label when an update is Available.
            updateLink.Content = Localization.Get("ui.download");
            RenderLauncherUpdate();
            playButton.Content = Localization.Get(gameRunning ? "ui.playanother" : "ui.play");
            folderButton.Content = Localization.Get(gameDir == null ? "ui.pickfolder" : "ui.changefolder");
            UpdateFogControl();
            // The placeholder is only updated while it is still attached to the visual tree.
            if (newsPlaceholder.Parent != null) newsPlaceholder.Text = Localization.Get(lastStatus == null ? "ui.loading" : "ui.newsfail");
            // Status is redrawn from cached data, so a language change sends no network request.
            if (server == null) RenderNoServer();
            else if (lastStatus == null) statusText.Text = Localization.Get("status.checking");
            else RenderStatus(lastStatus);
            if (lastStep != null) Step(lastStep);
            // The tray menu is rebuilt only when the tray icon exists, so its items change
            // language too.
            if (tray != null) BuildTrayMenu();
        }

        static WinFormsIcon AppIcon() {
            return WinFormsIcon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// The fixed seed makes the starfield look the same on every start. Every fifth star gets
        /// its own twinkle with a random duration and delay.
        /// </summary>
        void DrawStars() {
            Random rnd = new Random(1601);
            for (int i = 0; i < 140; i++) {
                // About 12% of stars are large (2.2); the others range from 1.2 to 1.8.
                double sz = rnd.NextDouble() < 0.12 ? 2.2 : 1.2 + rnd.NextDouble() * 0.6;
                Ellipse star = new Ellipse {
                    Width = sz, Height = sz,
                    Fill = Brushes.White,
                    Opacity = 0.25 + rnd.NextDouble() * 0.6
                };
                Canvas.SetLeft(star, rnd.NextDouble() * 978);
                // Raising the random value to the power 1.6 pushes stars toward the top. For
                // example, 0.5 gives 0.5^1.6 ≈ 0.33, so the star lands at about 109 of the 330
                // range instead of 165.
                Canvas.SetTop(star, Math.Pow(rnd.NextDouble(), 1.6) * 330);
                if (i % 5 == 0) {
                    DoubleAnimation a = new DoubleAnimation(star.Opacity, 0.1, TimeSpan.FromSeconds(1.5 + rnd.NextDouble() * 3)) {
                        AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = TimeSpan.FromSeconds(rnd.NextDouble() * 4)
                    };
                    star.BeginAnimation(UIElement.OpacityProperty, a);
                }
                stars.Children.Add(star);
            }
        }

        /// <summary>
        /// The halo grows from 1x to 2.1x while fading from 0.5 to 0 over 1.8 seconds, and repeats
        /// forever. One animation drives both axes, so the scaling stays uniform.
        /// </summary>
        void PulseHalo() {
            ScaleTransform scale = new ScaleTransform(1, 1);
            statusHalo.RenderTransform = scale;
            DoubleAnimation grow = new DoubleAnimation(1, 2.1, TimeSpan.FromSeconds(1.8)) {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            DoubleAnimation fade = new DoubleAnimation(0.5, 0, TimeSpan.FromSeconds(1.8)) {
                RepeatBehavior = RepeatBehavior.Forever
            };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            statusHalo.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Fetches status for the server selected when the call starts. A failed fetch returns
        /// silently and leaves the previous display in place.
        /// </summary>
        async void RefreshStatus() {
            ServerEntry target = server;
            if (target == null) { RenderNoServer(); return; }
            ServerStatus s;
            try { s = await StatusClient.FetchAsync(target); } catch { return; }
            // The await can outlast a server switch. A result for a server that is no longer
            // selected is thrown away so it cannot overwrite the new one.
            if (target != server) return;
            // A good feed, or having no good feed to fall back on, takes the new result as is.
            // Otherwise the feed fields are copied from the last good fetch, so a short feed
            // outage keeps the news and links while login and realm data stay fresh.
            if (s.FeedOk || lastStatus == null || !lastStatus.FeedOk) lastStatus = s;
            else {
                s.FeedOk = true;
                s.Root = lastStatus.Root;
                s.News = lastStatus.News;
                s.Links = lastStatus.Links;
                s.LatestLauncher = lastStatus.LatestLauncher;
                s.LauncherUrl = lastStatus.LauncherUrl;
                lastStatus = s;
            }
            RenderStatus(s);
        }

        /// <summary>
        /// Turns one status result into the dot colour and headline, the login dot, realm cards,
        /// ping, message, news, links and the feed's version notice.
        /// </summary>
        void RenderStatus(ServerStatus s) {
            Color c;
            string key;
            // The checks run from best to worst. With login up and world down the result is amber
            // worlddown. With login unreachable from here but a fresh feed reporting login up, it
            // is amber unreachable. With neither, maintenance comes before offline.
            if (s.LoginUp && s.WorldUp) { c = Green; key = "status.online"; }
            else if (s.LoginUp) { c = Amber; key = "status.worlddown"; }
            else if (s.FeedFresh && s.FeedLoginUp) { c = Amber; key = "status.unreachable"; }
            else if (s.Maintenance) { c = Amber; key = "status.maintenance"; }
            else { c = Red; key = "status.offline"; }
            SetDot(statusDot, c);
            SetDot(statusHalo, c);
            statusText.Text = Localization.Get(key);
            SetDot(loginDot, s.LoginUp ? Green : Red);
            FillRealms(s);
            // A negative LoginMs means no time was measured, and the ping text is cleared.
            pingText.Text = s.LoginMs >= 0 ? s.LoginMs + " ms" : "";
            // A single space keeps the detail line when anything answered; the no-response text
            // appears only when both login and world are down.
            detailText.Text = s.LoginUp || s.WorldUp ? " " : Localization.Get("status.noresponse");

            string msg = s.Root.Get("message") ?? "";
            messageText.Text = msg;
            messageText.Visibility = string.IsNullOrWhiteSpace(msg) ? Visibility.Collapsed : Visibility.Visible;

            if (s.FeedOk) {
                FillNews(s);
                FillLinks(s);
            } else if (string.IsNullOrEmpty(server.StatusUrl)) {
                ShowNewsText(Localization.Get("ui.nofeed"));
            } else {
                ShowNewsText(Localization.Get("ui.newsfail"));
            }

            // The feed can announce a newer launcher, but only while the updater itself is idle.
            // That notice sets the banner text and, when given, the fallback download URL.
            if (updateState == UpdateState.None && StatusClient.IsNewer(s.LatestLauncher, App.Version)) {
                updateText.Text = Localization.Get("ui.update", s.LatestLauncher);
                if (!string.IsNullOrEmpty(s.LauncherUrl)) updateUrl = s.LauncherUrl;
                updateBanner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Rebuilds the realm grid from scratch on each render. Each card has a coloured strip for
        /// the realm kind, an up/down dot, the name, and the state with the ping.
        /// </summary>
        void FillRealms(ServerStatus s) {
            realmGrid.Children.Clear();
            Brush dim = (Brush)Window.FindResource("Dim");
            foreach (RealmStatus realm in s.Realms) {
                Border strip = new Border {
                    Width = 3, CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(0, 0, 10, 0),
                    Background = new SolidColorBrush(RealmColor(realm.Realm.Kind))
                };

                Ellipse dot = new Ellipse {
                    Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                SetDot(dot, realm.Up ? Green : Red);

                StackPanel nameLine = new StackPanel { Orientation = Orientation.Horizontal };
                nameLine.Children.Add(dot);
                nameLine.Children.Add(new TextBlock {
                    Text = realm.Realm.Name, FontSize = 14, FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                StackPanel inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                inner.Children.Add(nameLine);
                inner.Children.Add(new TextBlock {
                    Text = Localization.Get(realm.Up ? "realm.online" : "realm.offline") + (realm.Up ? "  ·  " + realm.Ms + " ms" : ""),
                    FontSize = 11.5,
                    Foreground = realm.Up ? new SolidColorBrush(Green) : dim,
                    Margin = new Thickness(16, 2, 0, 0)
                });

                DockPanel row = new DockPanel();
                DockPanel.SetDock(strip, Dock.Left);
                row.Children.Add(strip);
                row.Children.Add(inner);

                Border card = new Border {
                    Child = row,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 7, 10, 7),
                    Margin = new Thickness(0, 6, 6, 0),
                    Background = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(realm.Up ? (byte)85 : (byte)34, 232, 196, 106)),
                    ToolTip = server.Portal + ":" + realm.Realm.Port
                };
                realmGrid.Children.Add(card);
            }
        }

        /// <summary>
        /// Unknown kinds fall back to the gold tone.
        /// </summary>
        static Color RealmColor(string kind) {
            switch (kind) {
                case "pvp": return Color.FromRgb(208, 74, 60);
                case "rp": return Color.FromRgb(92, 184, 138);
                case "hardcore": return Color.FromRgb(154, 106, 224);
                default: return Color.FromRgb(232, 196, 106);
            }
        }

        /// <summary>
        /// Clears every status element and lists any server file errors, joined by "; ". lastStatus
        /// is reset, so the next fetch starts with no feed to merge.
        /// </summary>
        void RenderNoServer() {
            lastStatus = null;
            SetDot(statusDot, Grey);
            SetDot(statusHalo, Grey);
            statusText.Text = Localization.Get("status.noserver");
            SetDot(loginDot, Grey);
            realmGrid.Children.Clear();
            pingText.Text = "";
            detailText.Text = Servers.Errors.Count > 0 ? Localization.Get("srv.errors", string.Join("; ", Servers.Errors.ToArray())) : Localization.Get("srv.none");
            messageText.Visibility = Visibility.Collapsed;
            ShowNewsText("");
            linksPanel.Children.Clear();
        }

        /// <summary>
        /// Replaces the news list with a single dim line. An empty or null text simply leaves the
        /// list empty.
        /// </summary>
        void ShowNewsText(string text) {
            newsList.Children.Clear();
            if (string.IsNullOrEmpty(text)) return;
            newsList.Children.Add(new TextBlock {
                Text = text,
                Foreground = (Brush)Window.FindResource("Dim"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });
        }

        /// <summary>
        /// Reloads the server list while keeping the current server by name. On the first load it
        /// uses the saved name instead. save is false because the user has not picked anything.
        /// </summary>
        void LoadServers() {
            Servers.Load();
            SelectServer(Servers.Find(server != null ? server.Name : Settings.LoadServer()), false);
            // The step line reports errors before an empty list, and only reports a successful
            // load when neither applies.
            if (Servers.Errors.Count > 0) Step(new StatusMessage(MessageKind.Warn, "srv.errors", string.Join("; ", Servers.Errors.ToArray())));
            else if (Servers.List.Count == 0) Step(new StatusMessage(MessageKind.Warn, "srv.none"));
            else Step(new StatusMessage(MessageKind.Dim, "srv.loaded", Servers.List.Count, Servers.FilePath));
        }

        /// <summary>
        /// Switches the active server and resets the status area to loading. save is true only when
        /// the user picked the server from the menu.
        /// </summary>
        void SelectServer(ServerEntry s, bool save) {
            server = s;
            lastStatus = null;
            titleText.Text = s != null ? s.Name : "Forever Launcher";
            serverButton.Content = (s != null ? s.Name + "  (" + s.Portal + ")" : "-") + "  ▾";
            websiteLink.Visibility = s == null || string.IsNullOrEmpty(s.Website) ? Visibility.Collapsed : Visibility.Visible;
            // Only the previous server's feed notice is hidden; a tracked release keeps its banner.
            if (updateState == UpdateState.None) updateBanner.Visibility = Visibility.Collapsed;
            if (save && s != null) Settings.SaveServer(s.Name);
            if (s == null) { RenderNoServer(); return; }
            statusText.Text = Localization.Get("status.checking");
            ShowNewsText(Localization.Get("ui.loading"));
            linksPanel.Children.Clear();
            // Before the window is loaded, the Loaded handler performs the first fetch.
            if (!Window.IsLoaded) return;
            RefreshStatus();
        }

        void ShowServerMenu() {
            ContextMenu menu = new ContextMenu();
            foreach (ServerEntry s in Servers.List) {
                // Each menu item's click handler captures its own server entry.
                ServerEntry entry = s;
                MenuItem item = new MenuItem {
                    Header = s.Name + "   " + s.Portal,
                    IsCheckable = true,
                    IsChecked = s == server
                };
                item.Click += delegate { SelectServer(entry, true); };
                menu.Items.Add(item);
            }
            // The separator goes in only when at least one server is listed.
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            MenuItem edit = new MenuItem();
            edit.Header = Localization.Get("ui.editservers");
            menu.PlacementTarget = serverButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// The fog option only makes sense with a game folder, so it is hidden until one is set.
        /// </summary>
        void UpdateFogControl() {
            noFogBox.Content = Localization.Get("ui.nofog");
            noFogBox.ToolTip = Localization.Get("ui.nofogtip");
            noFogBox.Visibility = gameDir == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Opens the server file in Notepad after reloading it. A missing file is turned into an
        /// IOException so that it lands in the same error dialog as a failed start.
        /// </summary>
        void EditServers() {
            Servers.Load();
            try {
                if (string.IsNullOrEmpty(Servers.FilePath) || !File.Exists(Servers.FilePath)) throw new IOException("The server configuration could not be created.");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "notepad.exe", Arguments = "\"" + Servers.FilePath + "\"", UseShellExecute = false });
            } catch (Exception e) {
                MessageBox.Show(Window, "Could not open servers.json:\n" + e.Message, "Forever Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        static void SetDot(Shape e, Color c) { e.Fill = new SolidColorBrush(c); }

        /// <summary>
        /// Builds one card per news entry with an optional date, a title and an optional body. A
        /// title with a URL is drawn in gold and opens the link on click.
        /// </summary>
        void FillNews(ServerStatus s) {
            newsList.Children.Clear();
            // An empty feed shows a no-news line instead of leaving the panel blank.
            if (s.News.Count == 0) {
                newsList.Children.Add(new TextBlock { Text = Localization.Get("ui.nonews"), Foreground = (Brush)Window.FindResource("Dim"), FontSize = 13 });
                return;
            }
            foreach (FeedEntry e in s.News) {
                string date = e.Get("date");
                string title = e.Get("title");
                string body = e.Get("text");
                string link = e.Get("url");

                StackPanel card = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
                if (!string.IsNullOrEmpty(date))
                    card.Children.Add(new TextBlock { Text = date, FontSize = 11, Foreground = (Brush)Window.FindResource("Dim") });
                TextBlock t = new TextBlock { Text = title ?? "", FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
                if (!string.IsNullOrEmpty(link)) {
                    t.Cursor = Cursors.Hand;
                    t.Foreground = (Brush)Window.FindResource("Gold");
                    // The handler captures link, so each title opens its own entry's URL.
                    t.MouseLeftButtonUp += delegate { OpenUrl(link); };
                }
                card.Children.Add(t);
                if (!string.IsNullOrEmpty(body))
                    card.Children.Add(new TextBlock {
                        Text = body, FontSize = 12.5,
                        Foreground = new SolidColorBrush(Color.FromRgb(196, 187, 165)),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 3, 0, 0),
                        LineHeight = 18
                    });
                newsList.Children.Add(card);
            }
        }

        /// <summary>
        /// Only https links become buttons; other or missing URLs are skipped.
        /// </summary>
        void FillLinks(ServerStatus s) {
            linksPanel.Children.Clear();
            foreach (FeedEntry e in s.Links) {
                string url = e.Get("url");
                if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;
                Button b = new Button { Content = e.Get("label"), Style = (Style)Window.FindResource("PillButton") };
                b.Click += delegate { OpenUrl(url); };
                linksPanel.Children.Add(b);
            }
        }

        /// <summary>
        /// Opens only https URLs through the shell. Empty, other-scheme and failing URLs are
        /// ignored without any message.
        /// </summary>
        static void OpenUrl(string url) {
            if (string.IsNullOrEmpty(url)) return;
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            } catch { }
        }

        /// <summary>
        /// Stores the folder and validates it in one pass, which yields an optional problem plus
        /// the detected build. The folder is saved only when save is set and no problem was found.
        /// </summary>
        void SetGameDir(string dir, bool save) {
            gameDir = dir;
            string build;
            StatusMessage problem = Patcher.CheckGameDir(dir, out build);
            folderText.Text = dir ?? "";
            folderText.ToolTip = dir;
            folderButton.Content = Localization.Get(dir == null ? "ui.pickfolder" : "ui.changefolder");
            UpdateFogControl();
            versionText.Text = string.IsNullOrEmpty(build) ? "WoW version unavailable" : "WoW " + build;
            if (problem != null) {
                Step(problem);
            } else {
                // A notice for an untested build takes priority over the plain ready message.
                Step(Patcher.UntestedNotice(build) ?? new StatusMessage(MessageKind.Info, "ui.ready"));
                if (save) Settings.SaveGameDir(dir);
            }
        }

        void PickFolder() {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                dlg.Description = Localization.Get("ui.folderdlg");
                dlg.ShowNewFolderButton = false;
                if (gameDir != null && Directory.Exists(gameDir)) dlg.SelectedPath = gameDir;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string selected = dlg.SelectedPath;
                // When the chosen folder lacks the executable but its "_classic_beta_" subfolder
                // has one, the subfolder is used.
                string inner = Path.Combine(selected, "_classic_beta_");
                if (!File.Exists(Path.Combine(selected, "Wow.exe")) && File.Exists(Path.Combine(inner, "Wow.exe")))
                    selected = inner;
                SetGameDir(selected, true);
            }
        }

        /// <summary>
        /// The log lives under the game folder's Logs directory; a missing log only produces a dim
        /// step message.
        /// </summary>
        void OpenLog() {
            if (gameDir == null) return;
            string log = Path.Combine(gameDir, "Logs", "launcher.log");
            if (File.Exists(log)) {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(log) { UseShellExecute = true }); } catch { }
            } else {
                Step(new StatusMessage(MessageKind.Dim, "ui.nolog"));
            }
        }

        /// <summary>
        /// Validates again before launching because the folder may have changed on disk since it
        /// was picked.
        /// </summary>
        void Play() {
            string build;
            StatusMessage problem = Patcher.CheckGameDir(gameDir, out build);
            if (problem != null) {
                Step(new StatusMessage(MessageKind.Error, problem.Key, problem.Args));
                // gameDir may be null here, and the ?? "" keeps Path.Combine from throwing. The
                // picker opens only when the executable itself is missing.
                if (!File.Exists(Path.Combine(gameDir ?? "", "Wow.exe"))) PickFolder();
                return;
            }
            Settings.SaveGameDir(gameDir);
            if (server == null) { Step(new StatusMessage(MessageKind.Error, "srv.none")); return; }
            // A portal ending in that domain is refused before patching begins.
            if (server.Portal.EndsWith("example.com", StringComparison.OrdinalIgnoreCase)) {
                Step(new StatusMessage(MessageKind.Error, "srv.example", server.Name));
                return;
            }

            Patcher patcher = new Patcher(gameDir, server);
            // StartNew is true when a game is already running, which marks this as an extra
            // instance.
            patcher.StartNew = gameRunning;
            gameRunning = true;
            playButton.Content = Localization.Get("ui.playanother");
            folderButton.IsEnabled = false;
            serverButton.IsEnabled = false;
            // Every running patcher is kept in this list so that Shutdown can stop them all and
            // OnPhase knows when the last one has ended.
            patchers.Add(patcher);
            // Patcher events arrive on its own thread, so each one is posted to the UI dispatcher
            // before it touches controls.
            patcher.Message += delegate(StatusMessage m) { ui.BeginInvoke(new Action(delegate { Step(m); })); };
            patcher.PhaseChanged += delegate(PatchPhase p) { ui.BeginInvoke(new Action(delegate { OnPhase(patcher, p); })); };

            Thread t = new Thread(patcher.Run);
            // A background thread does not keep the process alive once the application shuts down.
            t.IsBackground = true;
            t.Name = "patcher";
            t.Start();
        }

        /// <summary>
        /// Reacts to one patcher's phase. The launcher goes to the tray while waiting for login,
        /// alerts when ready, and restores its controls only after the last patcher closes or
        /// fails.
        /// </summary>
        void OnPhase(Patcher patcher, PatchPhase p) {
            switch (p) {
                case PatchPhase.WaitingLogin:
                    ShowTray();
                    Window.WindowState = WindowState.Minimized;
                    break;
                case PatchPhase.Ready:
                    System.Media.SystemSounds.Asterisk.Play();
                    if (tray != null) tray.ShowBalloonTip(6000, Localization.Get("tray.readytitle"), Localization.Get("tray.readytext"), System.Windows.Forms.ToolTipIcon.Info);
                    break;
                case PatchPhase.Closed:
                case PatchPhase.Failed:
                    patchers.Remove(patcher);
                    // Other instances may still be running, so the UI stays locked until the list
                    // is empty.
                    if (patchers.Count <= 0) {
                        gameRunning = false;
                        playButton.IsEnabled = true;
                        playButton.Content = Localization.Get("ui.play");
                        folderButton.IsEnabled = true;
                        serverButton.IsEnabled = true;
                        HideTray();
                        RestoreWindow();
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows a step message in its kind's colour, records it for language changes, and mirrors
        /// it to the tray tooltip.
        /// </summary>
        void Step(StatusMessage m) {
            lastStep = m;
            string text = m.ToString();
            stepText.Text = text;
            Color c;
            switch (m.Kind) {
                case MessageKind.Good: c = Green; break;
                case MessageKind.Warn: c = Amber; break;
                case MessageKind.Error: c = Red; break;
                case MessageKind.Dim: c = Color.FromRgb(176, 168, 148); break;
                default: c = Color.FromRgb(237, 230, 214); break;
            }
            stepText.Foreground = new SolidColorBrush(c);
            // NotifyIcon rejects tooltip text longer than 63 characters, so the text is cut to
            // fit.
            if (tray != null) tray.Text = Truncate("Forever Launcher - " + text, 63);
        }

        /// <summary>
        /// Keeps n-1 characters and adds an ellipsis. A 70-character string becomes 62 characters
        /// plus "…", which is 63.
        /// </summary>
        static string Truncate(string s, int n) {
            return s.Length <= n ? s : s.Substring(0, n - 1) + "…";
        }

        /// <summary>
        /// Creates the tray icon once; later calls reuse it.
        /// </summary>
        void ShowTray() {
            if (tray != null) return;
            tray = new NotifyIcon { Icon = AppIcon(), Text = "Forever Launcher", Visible = true };
            BuildTrayMenu();
            tray.DoubleClick += delegate { RestoreWindow(); };
        }

        /// <summary>
        /// Builds a fresh tray menu in the current language and swaps it in, then disposes the old
        /// one.
        /// </summary>
        void BuildTrayMenu() {
            System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add(Localization.Get("tray.open"), null, delegate { RestoreWindow(); });
            menu.Items.Add(Localization.Get("tray.exit"), null, delegate { ConfirmExit(); });
            System.Windows.Forms.ContextMenuStrip old = tray.ContextMenuStrip;
            tray.ContextMenuStrip = menu;
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Hiding the icon before disposing it removes it from the notification area right away.
        /// </summary>
        void HideTray() {
            if (tray == null) return;
            tray.Visible = false;
            tray.Dispose();
            tray = null;
        }

        /// <summary>
        /// ShowTray runs first so the balloon has an icon to attach to.
        /// </summary>
        void HideToTray() {
            ShowTray();
            Window.Hide();
            tray.ShowBalloonTip(4000, "Forever Launcher", Localization.Get("tray.hidden"), System.Windows.Forms.ToolTipIcon.None);
        }

        /// <summary>
        /// Show and un-minimize come before Activate, so the window comes to the front from both
        /// the hidden and the minimized state.
        /// </summary>
        void RestoreWindow() {
            Window.Show();
            if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
            Window.Activate();
        }

        /// <summary>
        /// While a game runs, the close button hides the window instead of closing it.
        /// </summary>
        void OnCloseClicked() {
            if (gameRunning) { HideToTray(); return; }
            Window.Close();
        }

        /// <summary>
        /// The exit confirmation is asked only while a game is running; without one the launcher
        /// exits at once.
        /// </summary>
        void ConfirmExit() {
            if (gameRunning && MessageBox.Show(Localization.Get("exit.confirm"), "Forever Launcher", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            Shutdown();
        }

        /// <summary>
        /// Stops every patcher and removes the tray icon before ending the application.
        /// Window.Closed, tray exit and a completed update all reach this.
        /// </summary>
        void Shutdown() {
            foreach (Patcher p in patchers) p.Stop();
            HideTray();
            app.Shutdown();
        }

        /// <summary>
        /// Opens the window from the tray, the same as the tray's open item.
        /// </summary>
        void TrayOpenClicked(object s, EventArgs e) {
            RestoreWindow();
        }

        /// <summary>
        /// Goes through the same confirmation as the tray's exit item.
        /// </summary>
        void TrayExitClicked(object s, EventArgs e) {
            ConfirmExit();
        }
    }
}
