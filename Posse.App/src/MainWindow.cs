using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Posse.App.Bridge;
using Posse.App.Services;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;

namespace Posse.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The "web" folder beside the executable. It is mapped to the virtual host, and its
        /// index.html must exist before any navigation happens.
        /// </summary>
        private readonly string _webRoot;
        private readonly SettingsStore _settings;
        /// <summary>
        /// Stays null until OnLoaded gets past WebView2 setup; the handlers that use it are
        /// attached only after it is assigned.
        /// </summary>
        private BridgeHost _bridge;
        /// <summary>
        /// Created lazily by EnsureTray and disposed in OnClosing when the window really closes.
        /// </summary>
        private WinForms.NotifyIcon _tray;
        /// <summary>
        /// Set only by the tray menu's quit action, so that OnClosing lets the close go through
        /// even when MinimizeToTray is on.
        /// </summary>
        private bool _reallyClose;

        // DWM attributes for "borderless but still looks native" — rounded corners on
        // Win11, and a proper dark caption strip on Win10 too so the title bar never
        // flashes white before the page paints. Values come straight out of dwmapi.
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        /// <summary>
        /// ApplyDwmTheme tries this attribute first and falls back to the older value 19 when DWM
        /// returns a non-zero HRESULT.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;   // Win11 value is 20
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWCP_ROUND = 2;

        // WM_NCLBUTTONDOWN + synthetic caption hit — the cleanest way to hand a
        // mouse-down over the custom titlebar to the OS so Windows drives the move/resize
        // (including drag-to-top-to-maximize and Aero Snap) without us grabbing coordinates.
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;

        public MainWindow()
        {
            InitializeComponent();

            // Settings are loaded before anything else because the theme decides the background
            // colour painted below.
            _settings = SettingsStore.Load();
            _webRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");

            // Painting the grid now means the window shows the theme colour, not white, during the
            // seconds WebView2 takes to start.
            ApplyThemeBackground(_settings.Current.Theme);
            // SourceInitialized is the first point at which the HWND exists; ApplyDwmTheme returns
            // without effect while the handle is still zero.
            SourceInitialized += (s, e) =>
            {
                TryEnableRoundedCorners();
            };

            // WebView2 setup is asynchronous, so it waits for Loaded instead of running in the
            // constructor.
            this.Loaded += OnLoaded;
            this.Closing += OnClosing;
        }

        private void ApplyThemeBackground(string theme)
        {
            // Only the exact string "light" picks the light colour; any other value, including
            // null, gets the dark one.
            var c = theme == "light"
                ? System.Drawing.Color.FromArgb(245, 246, 248)
                : System.Drawing.Color.FromArgb(14, 16, 20);
            this.RootGrid.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
            // Gives the WebView2 control's own surface the same colour, so the area under the page
            // matches the grid before the page paints.
            if (this.Web != null) this.Web.DefaultBackgroundColor = c;
        }

        /// <summary>
        /// async void: every awaited step resumes on the WPF dispatcher, and any failure is caught
        /// below and turned into the inline error panel.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // WebView2 user data goes to the per-user data folder, or to TEMP when
                // no per-user folder is writable.
                string userData = AppPaths.WebView2Dir
                    ?? Path.Combine(Path.GetTempPath(), "Posse", "WebView2");
                Directory.CreateDirectory(userData);

                // A null or empty BrowserArgs passes null options, so WebView2 starts with its
                // defaults.
                var opts = string.IsNullOrEmpty(BrowserArgs) ? null : new CoreWebView2EnvironmentOptions(BrowserArgs);
                // A null browser folder makes WebView2 use the installed runtime; userData keeps
                // its profile and cache under the per-user or TEMP folder.
                var env = await CoreWebView2Environment.CreateAsync(null, userData, opts);
                Boot.Log("[webview] env created");
                // Web.CoreWebView2 is null until this completes, so every use of cwv must come
                // after it.
                await Web.EnsureCoreWebView2Async(env);
                Boot.Log("[webview] controller ready");

                var cwv = Web.CoreWebView2;
                // With menus, status bar, dev tools, zoom and browser shortcuts switched off, the
                // page behaves like an application window.
                cwv.Settings.AreDefaultContextMenusEnabled = false;
                cwv.Settings.IsStatusBarEnabled = false;
                cwv.Settings.AreDevToolsEnabled = false;
                cwv.Settings.IsZoomControlEnabled = false;
                cwv.Settings.AreBrowserAcceleratorKeysEnabled = false;

                // Serve the local web folder under a virtual https origin.
                cwv.SetVirtualHostNameToFolderMapping(
                    "app.posse.local", _webRoot, CoreWebView2HostResourceAccessKind.Allow);

                // The bridge is built before the message handler is attached, so the handler
                // always has a non-null _bridge.
                _bridge = new BridgeHost(this, cwv, _settings);

                // Tell the page when the window is minimised or hidden.
                StateChanged += (s2, e2) => _bridge.PostEvent("window.state", new { minimized = WindowState == WindowState.Minimized });
                // A window that is hidden, for example in the tray, is reported to the page as
                // minimized even if its WindowState is Normal.
                IsVisibleChanged += (s2, e2) => _bridge.PostEvent("window.state", new { minimized = !IsVisible || WindowState == WindowState.Minimized });

                cwv.WebMessageReceived += (s, args) =>
                {
                    // Only accept bridge messages from our own origin — never forward from anywhere else.
                    if (!IsLocalPage(args.Source)) return;
                    // The raw JSON is passed through unchanged; parsing and dispatch happen inside
                    // BridgeHost.Handle.
                    _bridge.Handle(args.WebMessageAsJson);
                };

                // Block navigation away from the local origin; open links in the default browser.
                cwv.NavigationStarting += (s, args) =>
                {
                    // Local pages load normally. Any other URL is cancelled in the WebView and
                    // handed to OpenExternal, which drops everything that is not http or https.
                    if (IsLocalPage(args.Uri)) return;
                    args.Cancel = true;
                    OpenExternal(args.Uri);
                };
                cwv.NewWindowRequested += (s, args) =>
                {
                    // Marking the request handled stops WebView2 from opening its own popup
                    // window.
                    args.Handled = true;
                    OpenExternal(args.Uri);
                };
                cwv.NavigationCompleted += (s, args) =>
                {
                    App.Log("WebView2 navigation completed, success=" + args.IsSuccess);
                };

                // With no index.html the method returns before navigating, so the window keeps
                // only its background and the --tray switch below is not processed.
                if (!File.Exists(Path.Combine(_webRoot, "index.html")))
                {
                    App.Log("web assets missing: " + _webRoot);
                    MessageBox.Show(
                        "缺少前端资源，请先运行 scripts\\build.ps1 重新构建。\n\n期望目录：" + _webRoot,
                        "Posse", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Bust WebView2's persistent disk cache once per version, so the assets
                // referenced by index.html are not served from an earlier version's cache.
                try
                {
                    string ver = typeof(MainWindow).Assembly.GetName().Version.ToString(3);
                    string stampDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Posse");
                    string stampPath = Path.Combine(stampDir, "web-cache-version.txt");
                    // A missing stamp file reads as "", which never equals a version, so the first
                    // run always clears the cache.
                    string prev = File.Exists(stampPath) ? File.ReadAllText(stampPath).Trim() : "";
                    // The stamp is written only after the cache clear succeeds. Any exception is
                    // logged as a warning, and navigation still goes ahead.
                    if (prev != ver)
                    {
                        await cwv.Profile.ClearBrowsingDataAsync(
                            CoreWebView2BrowsingDataKinds.DiskCache);
                        Directory.CreateDirectory(Path.GetDirectoryName(stampPath));
                        File.WriteAllText(stampPath, ver);
                        Boot.Log("[webview] cache cleared for version " + ver);
                    }
                }
                catch (Exception cacheEx)
                {
                    Boot.Log("[WARN] clear webview cache failed: " + cacheEx.Message);
                }

                // The ?v= value makes the URL different for each version. StartupQuery is appended
                // as-is, so it must start with "&" to form a separate parameter, as in
                // "...?v=1.4.2&page=x".
                cwv.Navigate("https://app.posse.local/index.html?v="
                    + typeof(MainWindow).Assembly.GetName().Version.ToString(3) + StartupQuery);

                // Started with --tray: keep running in the notification area with the
                // window hidden.
                foreach (var a in Environment.GetCommandLineArgs())
                {
                    // Matching ignores case, so "--TRAY" also counts; the loop stops after the
                    // first match.
                    if (!string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase)) continue;
                    // The tray icon is created before the window is hidden, so the user still has
                    // a way to bring it back.
                    EnsureTray();
                    ShowInTaskbar = false;
                    Hide();
                    break;
                }
            }
            catch (Exception ex)
            {
                App.Log("[ERROR] WebView2 init failed: " + ex);
                ShowFatalInline("界面引擎启动失败",
                    "WebView2 没能创建浏览器进程。常见原因：\n"
                    + "· 系统缺少 Microsoft Edge WebView2 Runtime\n"
                    + "· 程序运行在没有交互桌面的会话里\n\n"
                    + "错误：" + ex.Message + "\n日志：" + (AppPaths.LogFile ?? "%TEMP%\\posse-crash.log"));
            }
        }

        /// <summary>
        /// Gives other classes in the assembly access to the WebView2 control named Web.
        /// </summary>
        internal Microsoft.Web.WebView2.Wpf.WebView2 WebControl
        {
            get { return Web; }
        }

        // ---- window actions invoked by the WebView2 bridge ----------------------

        public void DoMinimize()
        {
            this.WindowState = WindowState.Minimized;
        }

        public void DoMaximize()
        {
            // Only Maximized switches back to Normal; Normal and Minimized both switch to
            // Maximized.
            this.WindowState = this.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        public void DoDrag()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // The mouse capture from the current press is released first, so Windows can start
                // its own move loop from the synthetic caption click.
                ReleaseCapture();
                SendMessage(hwnd, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                App.Log("[WARN] drag failed: " + ex.Message);
            }
        }

        public void DoClose()
        {
            // This goes through OnClosing, so with MinimizeToTray on, the bridge's close hides the
            // window instead of ending the process.
            Close();
        }

        public void SetThemeBackground(string theme)
        {
            ApplyThemeBackground(theme);
            // DWM dark mode follows the same rule as the background: anything other than "light"
            // counts as dark.
            ApplyDwmTheme(theme != "light");
        }

        // ---- helpers -------------------------------------------------------------

        private static bool IsLocalPage(string uri)
        {
            // The trailing slash in the prefix means a host that only begins with app.posse.local,
            // such as app.posse.localhost, does not match.
            return !string.IsNullOrEmpty(uri) &&
                   uri.StartsWith("https://app.posse.local/", StringComparison.OrdinalIgnoreCase);
        }

        private static void OpenExternal(string uri)
        {
            try
            {
                Uri u;
                // Relative or malformed strings, and schemes such as file: or mailto:, are ignored
                // without a log entry.
                if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
                if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return;
                // UseShellExecute makes the shell open the URL in the user's default browser.
                Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                App.Log("[WARN] open external failed: " + e.Message);
            }
        }

        // "Minimize to tray" behaviour, driven by settings.minimizeToTray. When set, the
        // titlebar close button hides to the notification area and the process keeps
        // running. The tray menu's quit sets _reallyClose so the next Close() actually
        // tears down.
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // The close goes ahead when quitting from the tray or when the setting is off;
            // disposing the icon removes it from the notification area.
            if (_reallyClose || !_settings.Current.MinimizeToTray)
            {
                _tray?.Dispose();
                return;
            }
            // The close is cancelled: the window is hidden and removed from the taskbar, and the
            // process keeps running behind the tray icon.
            e.Cancel = true;
            EnsureTray();
            Hide();
            ShowInTaskbar = false;
        }

        private void EnsureTray()
        {
            // Repeated calls reuse the one icon, so hiding several times never stacks extra icons.
            if (_tray != null) return;
            try
            {
                _tray = new WinForms.NotifyIcon
                {
                    Icon = AppIcon(),
                    Text = "Posse",
                    Visible = true,
                };
                _tray.MouseUp += (s, e) =>
                {
                    // The menu is queued on the window's dispatcher instead of being opened inside
                    // the icon's mouse handler.
                    if (e.Button == WinForms.MouseButtons.Right)
                        Dispatcher.BeginInvoke(new Action(ShowTrayMenu));
                };
                _tray.DoubleClick += (s, e) => RestoreFromTray();
            }
            catch (Exception ex)
            {
                App.Log("[WARN] tray init failed: " + ex.Message);
            }
        }

        private void RestoreFromTray()
        {
            // This reverses the hide step by step: back on the taskbar, shown, un-minimized, then
            // brought to the foreground.
            ShowInTaskbar = true;
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void ShowTrayMenu()
        {
            // A new TrayMenu and new handlers are made on each right-click.
            var menu = new TrayMenu();
            menu.OpenRequested += RestoreFromTray;
            menu.OpenLogRequested += () =>
            {
                try
                {
                    var dir = AppPaths.LogsDir;
                    // Explorer is started only when a log folder was resolved; any failure is
                    // ignored.
                    if (!string.IsNullOrEmpty(dir)) Process.Start("explorer.exe", dir);
                }
                catch { }
            };
            menu.CheckUpdateRequested += CheckUpdateFromTray;
            menu.QuitRequested += () =>
            {
                // The flag must be set before Close() so that OnClosing does not turn this close
                // into another hide.
                _reallyClose = true;
                Close();
            };
            try { menu.Show(); menu.Activate(); }
            catch (Exception ex) { App.Log("[WARN] tray menu show failed: " + ex.Message); }
        }

        private void CheckUpdateFromTray()
        {
            try
            {
                // The check runs on the UI thread. A null result is treated as "already up to
                // date".
                var release = UpdateService.Check(UpdateService.DefaultServer, UpdateService.CurrentVersion);
                if (release == null)
                {
                    MessageBox.Show("已经是最新版本。", "Posse", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var result = MessageBox.Show(
                    "发现新版本 " + release.Version + "，现在更新？\n\n更新时程序会退出并自动重启。",
                    "Posse", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                    UpdateService.DownloadAndRestart(release);
            }
            catch (Exception ex)
            {
                MessageBox.Show("检查更新失败：" + ex.Message, "Posse", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static System.Drawing.Icon AppIcon()
        {
            try
            {
                // Uses the icon embedded in the executable, or the generic application icon if
                // extraction returns null or throws.
                return System.Drawing.Icon.ExtractAssociatedIcon(
                    System.Reflection.Assembly.GetExecutingAssembly().Location) ?? System.Drawing.SystemIcons.Application;
            }
            catch { return System.Drawing.SystemIcons.Application; }
        }

        // Inline diagnostic fallback: if WebView2 blows up, swap the window contents for
        // a native panel with the error and an "open log" button. The caller supplies
        // the title and detail text.
        private void ShowFatalInline(string title, string detail)
        {
            try
            {
                var panel = new System.Windows.Controls.StackPanel
                {
                    Margin = new Thickness(36),
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 720
                };
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = title,
                    FontSize = 19,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = _settings.Current.Theme == "light"
                        ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White
                });
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = detail,
                    Margin = new Thickness(0, 12, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 21,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(163, 172, 185))
                });
                var button = new System.Windows.Controls.Button
                {
                    Content = "打开日志目录",
                    Margin = new Thickness(0, 20, 0, 0),
                    Padding = new Thickness(16, 7, 16, 7),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                button.Click += (s, e) =>
                {
                    try { Process.Start("explorer.exe", App.LogDir); } catch { }
                };
                panel.Children.Add(button);
                // Clearing RootGrid also removes the WebView2 control, so the panel is all the
                // window shows afterwards.
                this.RootGrid.Children.Clear();
                this.RootGrid.Children.Add(panel);
            }
            catch (Exception e) { App.Log("[WARN] inline fallback failed: " + e.Message); }
        }

        // Ask DWM for rounded corners (honoured on Windows 11).
        private void TryEnableRoundedCorners()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // Windows versions without rounded corners return an error here, which is ignored.
                int pref = DWMWCP_ROUND;
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
            }
            catch { }

            // Immersive dark mode tints the one-pixel border and title-bar when it exists,
            // so the first paint never shows a white strip behind our custom titlebar.
            ApplyDwmTheme(_settings.Current.Theme != "light");
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        private void ApplyDwmTheme(bool dark)
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // Before SourceInitialized there is no handle, so a theme change made that early
                // only changes the background brush.
                if (hwnd == IntPtr.Zero) return;

                int v = dark ? 1 : 0;
                // A non-zero HRESULT from the newer attribute number leads to a retry with the
                // older one.
                if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref v, sizeof(int)) != 0)
                    DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref v, sizeof(int));

                // Light passes 0xFFFFFFFF, which DWM takes as the system default border colour;
                // dark passes a fixed dark colour.
                int border = dark ? 0x00221B17 : unchecked((int)0xFFFFFFFF);
                DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref border, sizeof(int));
            }
            catch { }
        }

        // Launch settings, set before the window is created: StartupQuery is appended
        // to the navigation URL, BrowserArgs become additional browser arguments for
        // WebView2. Both default to empty.
        internal static string StartupQuery = "";
        /// <summary>
        /// Null or empty means no environment options are created at all.
        /// </summary>
        internal static string BrowserArgs = null;
    }
}
