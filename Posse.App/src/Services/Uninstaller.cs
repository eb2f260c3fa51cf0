/*
 * Removes a per-user Posse install in three steps: shortcuts, then the HKCU uninstall and protocol
 * keys, then a detached batch script that deletes the program directory after a delay. Each step
 * appends lines to one shared StringBuilder, which is written to uninstall.log at the end.
 * Shortcut and registry errors are recorded and the run goes on. An exception while scheduling the
 * delete makes Run return 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;

namespace Posse.App.Services
{
    /// <summary>
    /// 卸载器：删除快捷方式与注册表项，再由 %TEMP% 下的分离脚本删除安装目录（当前 exe 所在目录）。
    /// 操作与失败写入安装目录下的 uninstall.log。
    /// </summary>
    public static class Uninstaller
    {
        private const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Posse";

        /// <summary>
        /// Returns 0 when the user declines the prompt or every step ran, and 1 when an exception
        /// escapes a step. Passing silent skips the confirmation box.
        /// </summary>
        public static int Run(bool silent)
        {
            if (!silent && MessageBox.Show(
                    "卸载 Posse？\n\n会删除程序文件和快捷方式；账号、设置与缓存保留（%AppData%\\Posse）。",
                    "Posse", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return 0;

            // BaseDirectory ends with a separator; trimming it gives the bare directory path that
            // is quoted into the delete script and used for the log file.
            var dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            var log = new StringBuilder();
            try
            {
                RemoveShortcuts(log);
                RemoveRegistry(log);
                ScheduleDelete(dir, log);
                WriteLog(dir, log);
                return 0;
            }
            catch (Exception ex) { log.AppendLine("FATAL " + ex); WriteLog(dir, log); return 1; }
        }

        private static void WriteLog(string dir, StringBuilder log)
        {
            try { File.WriteAllText(Path.Combine(dir, "uninstall.log"), log.ToString()); }
            catch { /* 目录即将删除，写失败无妨 */ }
        }

        private static void RemoveShortcuts(StringBuilder log)
        {
            // Only the current user's desktop and Start-menu Programs folder are searched. A
            // failure is logged by its exception type name alone.
            var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Posse.lnk");
            try { if (File.Exists(desktop)) { File.Delete(desktop); log.AppendLine("desktop lnk removed"); } }
            catch (Exception ex) { log.AppendLine("desktop lnk: " + ex.GetType().Name); }

            var startDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Posse");
            try { if (Directory.Exists(startDir)) { Directory.Delete(startDir, recursive: true); log.AppendLine("start menu dir removed"); } }
            catch (Exception ex) { log.AppendLine("start menu: " + ex.GetType().Name); }
        }

        private static void RemoveRegistry(StringBuilder log)
        {
            // With throwOnMissingSubKey false, a key that is already gone is not an error, so the
            // log also says "removed" in that case.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); log.AppendLine("uninstall key removed"); }
            catch (Exception ex) { log.AppendLine("uninstall key: " + ex.GetType().Name); }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\posse", throwOnMissingSubKey: false); log.AppendLine("protocol removed"); }
            catch (Exception ex) { log.AppendLine("protocol: " + ex.GetType().Name); }
        }

        /// <summary>自删除：延迟后 rmdir 整目录，再删自己。不依赖本进程存活——否则 exe 被锁、DLL 删不掉。</summary>
        private static void ScheduleDelete(string dir, StringBuilder log)
        {
            // The GUID in the file name keeps separate uninstall runs from overwriting each
            // other's script.
            var script = Path.Combine(Path.GetTempPath(), $"posse-uninstall-{Guid.NewGuid():N}.cmd");
            // 批处理中 % 需写成 %% 才按字面处理
            var safeDir = dir.Replace("%", "%%");
            // ping sends four echoes about a second apart, which gives roughly three seconds of
            // delay before rmdir. %~f0 then expands to the script's own full path, so the script
            // deletes itself last.
            File.WriteAllText(script,
                "@echo off\r\n" +
                "ping 127.0.0.1 -n 4 >nul\r\n" +
                $"rmdir /s /q \"{safeDir}\"\r\n" +
                "del /f /q \"%~f0\"\r\n");
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
            {
                CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
            });
            log.AppendLine("delete scheduled");
        }
    }
}
