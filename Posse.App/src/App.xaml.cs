using System;
using System.Windows;

namespace Posse.App
{
    /// <summary>
    /// C# application entry. All UI that the user sees is an HTML/CSS page hosted
    /// by WebView2; this shell only owns the window and the command bridge.
    /// </summary>
    public class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Subscribed before the window is created so that later exceptions on the UI thread
            // are logged and shown instead of ending the process.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            Boot.Log("app startup");

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                Boot.Log("[ERROR] dispatcher: " + e.Exception);
                MessageBox.Show("Posse遇到了一个错误：\n\n" + e.Exception.Message + "\n\n日志：" + (AppPaths.LogFile ?? "%TEMP%\\posse-crash.log"),
                    "Posse", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
            // Marking the exception handled keeps the application running. This line still runs
            // when logging or the dialog itself throws.
            e.Handled = true;
        }

        /// <summary>
        /// These forward to AppPaths and Boot. LogDir and LogPath are null when no per-user folder
        /// is writable.
        /// </summary>
        internal static string LogDir { get { return AppPaths.LogsDir; } }
        internal static string LogPath { get { return AppPaths.LogFile; } }
        internal static void Log(string message)
        {
            Boot.Log(message);
        }
    }
}
