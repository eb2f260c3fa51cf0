using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace Posse.App
{
    /// <summary>
    /// Early file logging, plus a native message box for fatal errors so the user is
    /// never left staring at nothing.
    /// </summary>
    internal static class Boot
    {
        /// <summary>
        /// When true, Fatal only logs and never shows a dialog.
        /// </summary>
        internal static bool Silent;

        /// <summary>
        /// True if the current process can open the session's input desktop — i.e. a
        /// user is logged in and looking at the screen.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseDesktop(IntPtr desktop);
        public static bool HasInteractiveDesktop()
        {
            try
            {
                // Only read access is requested, and the handle is closed straight away. All that
                // matters is whether opening succeeds; a zero handle counts as no visible desktop.
                IntPtr d = OpenInputDesktop(0, false, 0x0001 /*DESKTOP_READOBJECTS*/);
                if (d == IntPtr.Zero) return false;
                CloseDesktop(d);
                return true;
            }
            catch { return false; }
        }

        public static void Log(string message)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine;
            try
            {
                string dir = AppPaths.LogsDir;
                if (dir == null) return;   // no writable location — skip rather than throw
                Directory.CreateDirectory(dir);
                string path = AppPaths.LogFile;
                // Light rotation: a log that grows past ~2 MB starts over, so it never fills
                // the disk and the tail stays readable.
                try
                {
                    var fi = new FileInfo(path);
                    // Only one previous file is kept. Once posse.log passes 2,097,152 bytes it is
                    // renamed to posse.log.old, replacing any earlier .old file.
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024)
                    {
                        var previous = path + ".old";
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(path, previous);
                    }
                }
                catch { }
                // The encoding writes no byte-order mark.
                File.AppendAllText(path, line, new UTF8Encoding(false));
            }
            catch { /* logging must never crash the app */ }
        }

        public static void Fatal(Exception ex)
        {
            string msg = ex == null ? "(unknown)" : ex.ToString();
            // The normal logger runs first. The TEMP copy below covers the case where it had
            // nowhere to write.
            Log("[FATAL] " + msg);

            // Last-resort crash file in TEMP: present even when AppPaths.Root is null
            // and the regular logger had nowhere to write.
            try
            {
                // This fixed name is appended to across runs and gets none of the rotation applied
                // to posse.log.
                string fallback = Path.Combine(Path.GetTempPath(), "posse-crash.log");
                File.AppendAllText(fallback,
                    DateTime.Now.ToString() + Environment.NewLine + msg + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch { }

            // Only pop a dialog when someone can actually see it — otherwise the process
            // would sit forever waiting on an OK button nobody can reach.
            if (Silent || !HasInteractiveDesktop()) return;

            try
            {
                MessageBox.Show(
                    "Posse启动失败：\n\n" + (ex == null ? "未知错误" : ex.Message) + "\n\n日志位置："
                        + (AppPaths.LogFile ?? "%TEMP%\\posse-crash.log"),
                    "Posse", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }
    }
}
