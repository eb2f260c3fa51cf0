/*
 * Startup picks one mode from the command-line flags, checked in a fixed order. --shot renders the
 * main window to a PNG, --diag shows an environment report for the target directory, --silent
 * installs with no window and reports through the exit code, and otherwise the wizard opens. Each
 * mode that finishes calls Shutdown and returns, so no later mode runs. The directory defaults to
 * Installer.DefaultDir, and if --dir appears more than once the last value wins.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Posse.Setup {
    /// 安装器入口。
    ///   PosseSetup.exe               安装向导（图形界面）
    ///   PosseSetup.exe --auto        自动安装到默认目录（用户级）
    ///   PosseSetup.exe --dir 路径    指定安装目录
    public partial class App : Application {
        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            // 无窗口的截图模式：--shot 输出路径
            for (int i = 0; i < e.Args.Length - 1; i++) {
                if (e.Args[i].Equals("--shot", StringComparison.OrdinalIgnoreCase)) {
                    var mw = new MainWindow {
                        Left = -20000, Top = -20000,
                        ShowInTaskbar = false,
                        WindowStartupLocation = WindowStartupLocation.Manual,
                    };
                    double w = mw.Width, h = mw.Height;
                    mw.Show();
                    mw.UpdateLayout();
                    // Invoking an empty delegate at Loaded priority makes the dispatcher finish
                    // pending layout and loading work first, so the render sees a complete window.
                    mw.Dispatcher.Invoke(new Action(delegate { }),
                        System.Windows.Threading.DispatcherPriority.Loaded);
                    // At 96 DPI one pixel is one device-independent unit, so the PNG matches the
                    // window's Width and Height.
                    var rtb = new RenderTargetBitmap((int)w, (int)h, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(mw);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(rtb));
                    using (var fs = File.Create(e.Args[i + 1])) png.Save(fs);
                    mw.Close();
                    Shutdown(0);
                    return;
                }
            }
            if (Array.Exists(e.Args, a => a.Equals("--diag", StringComparison.OrdinalIgnoreCase))) {
                // 环境诊断：给用户复制，也给新电脑排查用
                string target = Installer.DefaultDir();
                for (int i = 0; i < e.Args.Length - 1; i++)
                    if (e.Args[i].Equals("--dir", StringComparison.OrdinalIgnoreCase)) target = e.Args[i + 1];
                MessageBox.Show(Diagnostics.Run(target), "Posse 环境诊断",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(0);
                return;
            }
            bool silent = Array.Exists(e.Args, a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase));
            if (silent) {
                // 无窗口模式：退出码给出明确失败，日志写到临时目录
                string target = Installer.DefaultDir();
                for (int i = 0; i < e.Args.Length - 1; i++)
                    if (e.Args[i].Equals("--dir", StringComparison.OrdinalIgnoreCase)) target = e.Args[i + 1];
                try {
                    // A silent install never creates a desktop shortcut. On failure the exception
                    // text replaces the trace, and exit code 1 marks it.
                    string log; Installer.Install(target, false, out log);
                    Installer.WriteLog(log);
                    Shutdown(0);
                } catch (Exception ex) {
                    Installer.WriteLog(ex.ToString());
                    Shutdown(1);
                }
                return;
            }
            bool auto = Array.Exists(e.Args, a => a.Equals("--auto", StringComparison.OrdinalIgnoreCase));
            string dir = Installer.DefaultDir();
            for (int i = 0; i < e.Args.Length - 1; i++) {
                if (e.Args[i].Equals("--dir", StringComparison.OrdinalIgnoreCase)) dir = e.Args[i + 1];
            }
            new MainWindow(dir, auto).Show();
        }
    }
}
