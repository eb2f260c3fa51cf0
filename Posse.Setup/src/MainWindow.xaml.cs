/*
 * Drives the setup window: it reads the install folder, language and checkbox choices, then runs
 * the installer's copy step on a worker thread and reports the outcome. The interface text is
 * written in Chinese in the window and is swapped to English at run time by walking the control
 * tree and looking each string up in a fixed table. On a permission failure the user can retry in
 * an elevated copy of this same program, which gets the chosen folder on its command line and
 * starts installing as soon as its window loads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Posse.Setup
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// When true, the install starts by itself once the window has loaded, with no click.
        /// </summary>
        private readonly bool _autoStart;

        public MainWindow() : this(Installer.DefaultDir(), false) { }

        /// <summary>
        /// Only "zh" or "en" is ever stored here; SetLang maps every other value to "zh".
        /// </summary>
        private string _lang = "zh";

        /// <summary>
        /// An empty or blank dir falls back to the default folder.
        /// </summary>
        public MainWindow(string dir, bool autoStart)
        {
            InitializeComponent();
            PathBox.Text = string.IsNullOrWhiteSpace(dir) ? Installer.DefaultDir() : dir;
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end so that args[i + 1] always exists; the flag matches in
            // any case, but its value must be exactly "en".
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i].Equals("--lang", StringComparison.OrdinalIgnoreCase) && args[i + 1] == "en")
                    SetLang("en");
            _autoStart = autoStart;
            // Waiting for Loaded means every control already exists and the window is on screen
            // before the install runs.
            if (_autoStart) Loaded += (_, __) => OnInstall(this, new RoutedEventArgs());
        }

        private void OnLangZh(object sender, RoutedEventArgs e) { SetLang("zh"); }
        private void OnLangEn(object sender, RoutedEventArgs e) { SetLang("en"); }

        private void SetLang(string lang)
        {
            _lang = lang == "en" ? "en" : "zh";
            ApplyLang(this);
            // The active language's button gets one color and the other button gets the second
            // color.
            ZhButton.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(_lang == "zh" ? "#2A2222" : "#1C1414");
            EnButton.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(_lang == "en" ? "#2A2222" : "#1C1414");
        }

        /// <summary>
        /// The keys must match the Chinese text in the window, or the text passed to T, exactly;
        /// any text that is not listed stays in Chinese.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> EN = new System.Collections.Generic.Dictionary<string, string>
        {
            { "安装位置", "Install location" }, { "默认", "Default" },
            { "创建桌面快捷方式", "Create desktop shortcut" }, { "安装完成后启动 Posse", "Launch Posse after install" },
            { "安装", "Install" }, { "退出", "Exit" },
            { "把朋友凑进同一个战局", "Get your friends into the same lobby" },
            { "改用默认目录", "Use default folder" }, { "以管理员身份重试", "Retry as administrator" },
            { "打开日志", "Open log" }, { "语言/Language", "语言/Language" },
            { "默认位置在用户目录，之后的自动更新不需要管理员权限；装到 Program Files 等位置时，更新可能需要提权。",
              "The default folder is under your user profile, so updates later need no admin rights. Installing to Program Files may require elevation for updates." },
            { "请填写安装位置。", "Please enter an install location." },
            { "检测到 Posse 正在运行，继续安装会先关闭它。是否继续？", "Posse is running. It will be closed before installing. Continue?" },
            { "无法以管理员身份启动：", "Could not start as administrator: " },
            { "Posse 安装程序", "Posse Setup" }, { "正在安装…", "Installing…" },
            { "安装完成", "Installation complete" }, { "安装失败：", "Install failed: " }, { "安装失败", "Install failed" }
        };

        /// <summary>
        /// Goes through the logical tree depth first. On the first visit, each control's original
        /// Chinese text is saved in its Tag and is used as the lookup key from then on, so
        /// switching back and forth always starts from the source text rather than from English
        /// that was already put in. Any Tag the control had before is overwritten.
        /// </summary>
        private void ApplyLang(DependencyObject root)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is System.Windows.Controls.TextBlock tb)
                {
                    string src = tb.Tag as string ?? tb.Text;
                    tb.Tag = src;
                    tb.Text = (_lang == "en" && EN.TryGetValue(src ?? "", out string enV)) ? enV : src;
                }
                else if (child is System.Windows.Controls.ContentControl cc && cc.Content is string)
                {
                    string src = cc.Tag as string ?? (string)cc.Content;
                    cc.Tag = src;
                    cc.Content = (_lang == "en" && EN.TryGetValue(src ?? "", out string enV)) ? enV : src;
                }
                // Also goes into the translated controls, so text nested inside buttons is
                // reached.
                if (child is DependencyObject dep) ApplyLang(dep);
            }
        }

        private string T(string text)
        {
            // Text that is not in the table, such as an exception message, comes back unchanged.
            if (_lang != "en" || string.IsNullOrEmpty(text)) return text;
            return EN.TryGetValue(text, out string v) ? v : text;
        }

        private void OnClose(object sender, RoutedEventArgs e) { Close(); }
        private void OnDefaultPath(object sender, RoutedEventArgs e) { PathBox.Text = Installer.DefaultDir(); }
        private void OnOpenLog(object sender, RoutedEventArgs e)
        {
            try { Process.Start("notepad.exe", Installer.LogPath()); } catch { }
        }
        /// <summary>
        /// With canElevate set, both recovery options appear: retry as administrator, or switch to
        /// the default folder in the user profile.
        /// </summary>
        private void ShowError(string text, bool canElevate = false)
        {
            MsgText.Text = T(text);
            MsgBox.Visibility = Visibility.Visible;
            LogButton.Visibility = Visibility.Visible;
            ElevateButton.Visibility = canElevate ? Visibility.Visible : Visibility.Collapsed;
            UseDefaultButton.Visibility = canElevate ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnUseDefault(object sender, RoutedEventArgs e)
        {
            PathBox.Text = Installer.DefaultDir();
            MsgBox.Visibility = Visibility.Collapsed;
            OnInstall(this, new RoutedEventArgs());
        }

        private void OnElevate(object sender, RoutedEventArgs e)
        {
            try
            {
                string self = Process.GetCurrentProcess().MainModule.FileName;
                string dirArg = PathBox.Text.Trim().Replace("\"", "");
                int trailing = dirArg.Length - dirArg.TrimEnd('\\').Length;
                // Any backslashes at the end are doubled because a backslash right before the
                // closing quote would otherwise escape it. For example, C:\Posse\ becomes
                // "C:\Posse\\", which the child process reads back as C:\Posse\.
                string args = "--auto --dir \"" + dirArg + new string('\\', trailing) + "\"";
                // runas with shell execute brings up the elevation prompt; if the user declines,
                // the call throws and the catch below reports it.
                Process.Start(new ProcessStartInfo(self, args) { UseShellExecute = true, Verb = "runas" });
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, T("无法以管理员身份启动：") + ex.Message, T("Posse 安装程序"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Runs through two awaits; the code after each one continues on the UI thread, so it can
        /// touch the controls.
        /// </summary>
        private async void OnInstall(object sender, RoutedEventArgs e)
        {
            try { Installer.WriteLang(_lang); } catch { }
            string dir = (PathBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(dir)) { ShowError("请填写安装位置。"); return; }
            if (Installer.IsAppRunning())
            {
                if (MessageBox.Show(this,
                        T("检测到 Posse 正在运行，继续安装会先关闭它。是否继续？"),
                        T("Posse 安装程序"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                InstallButton.IsEnabled = false;
                Installer.TryKillApp();
                // Gives the closed app 600 ms to exit before the installer starts on its files.
                await System.Threading.Tasks.Task.Delay(600);
            }
            // Disabled while installing (and above, before the pause for the closing app) so a second
            // click cannot start a parallel install. It is re-enabled on both success and failure.
            InstallButton.IsEnabled = false;
            MsgBox.Visibility = Visibility.Collapsed;
            Bar.Visibility = Visibility.Visible;
            Status.Text = T("正在安装…");
            // The checkboxes are read here, on the UI thread, because the worker below must not
            // touch the controls.
            bool desktop = DesktopBox.IsChecked == true;
            bool launch = LaunchBox.IsChecked == true;
            string log = null, error = null;
            bool permissionDenied = false;
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // If Install throws before it sets log, log stays null and "no log" is written
                    // instead.
                    Installer.Install(dir, desktop, out log);
                });
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // Only permission failures offer elevation; every other error shows just the
                // message and the log button.
                permissionDenied = ex is PermissionException
                    || ex is UnauthorizedAccessException
                    || ex.InnerException is UnauthorizedAccessException;
            }
            finally
            {
                Installer.WriteLog(log ?? "no log");
            }
            Bar.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = true;
            if (error != null)
            {
                Status.Text = T("安装失败");
                ShowError(error, permissionDenied);
                return;
            }
            Status.Text = T("安装完成");
            if (launch)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(dir, "Posse.exe"))
                    {
                        WorkingDirectory = dir, UseShellExecute = true
                    });
                }
                catch { }
            }
            // Leaves "Installation complete" on screen for 700 ms before the window closes.
            await System.Threading.Tasks.Task.Delay(700);
            Close();
        }
    }
}
