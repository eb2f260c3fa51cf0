using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Posse.Setup {
    public static class Installer {
        public const string AppName = "Posse";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Posse";
        /// <summary>
        /// Set only by a successful WriteLog. While it is null, LogPath reports the temp-folder
        /// default.
        /// </summary>
        static string _logTarget;

        public static string DefaultDir() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", AppName);
        }

        /// 安装日志的路径。安装不应依赖桌面可写——写诊断日志绝不能让安装失败。
        public static string LogPath() {
            return _logTarget ?? Path.Combine(Path.GetTempPath(), "posse-setup.log");
        }

        /// 把日志随安装结果一起写入。所有候选路径都可能不可写，逐个尝试直到成功。
        public static void WriteLog(string text) {
            // Candidates are tried in order: temp, LocalApplicationData, then the setup's own
            // folder. The first write that succeeds wins. If every write fails, nothing is logged
            // and _logTarget is unchanged.
            foreach (var path in LogCandidates()) {
                try { File.WriteAllText(path, text ?? ""); _logTarget = path; return; }
                catch { }
            }
        }
        /// <summary>
        /// Each candidate is resolved in its own try, so a lookup that throws drops only that path.
        /// The array can come back empty.
        /// </summary>
        static string[] LogCandidates() {
            var list = new List<string>();
            try { list.Add(Path.Combine(Path.GetTempPath(), "posse-setup.log")); } catch { }
            try {
                string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(la)) list.Add(Path.Combine(la, "posse-setup.log"));
            } catch { }
            try { list.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "posse-setup.log")); } catch { }
            return list.ToArray();
        }
        static void Trace(StringBuilder sb, string line) {
            // Each line is prefixed with local time and two spaces, as in "14:03:09  write test
            // ok".
            sb.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
        }

        /// 应用是否正在运行（不能覆盖正在运行的程序）
        public static bool IsAppRunning() {
            // Only processes named Posse match. The current process is skipped, and a process
            // whose Id can't be read is ignored.
            foreach (var p in Process.GetProcessesByName(AppName)) {
                try { if (p.Id != Process.GetCurrentProcess().Id) return true; } catch { }
            }
            return false;
        }

        public static bool TryKillApp() {
            bool allKilled = true;
            // Unlike IsAppRunning, this loop does not skip the current process. Each process gets
            // up to 3000 ms to exit, and the result turns false only when Kill or WaitForExit
            // throws.
            foreach (var p in Process.GetProcessesByName(AppName)) {
                try { p.Kill(); p.WaitForExit(3000); } catch { allKilled = false; }
            }
            return allKilled;
        }

        public static bool IsElevated() {
            try {
                using (var id = WindowsIdentity.GetCurrent()) {
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
            } catch { return false; }
        }

        /// 目录是否可写（写测试文件）
        public static bool CanWrite(string dir) {
            // Any exception while creating the directory, writing the probe or deleting it gives
            // false.
            try {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".posse-write-test");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return true;
            } catch { return false; }
        }

        /// 执行安装。日志写到返回值，成功/失败都给出明确信息。
        public static void Install(string dir, bool desktopShortcut, out string logText) {
            var log = new StringBuilder();
            // These header lines are traced before the try, so they appear in every log.
            Trace(log, "target = " + dir);
            Trace(log, "elevated = " + IsElevated());
            Trace(log, "running = " + IsAppRunning());
            try {
                Directory.CreateDirectory(dir);
                Trace(log, "directory ready");
                // The general handler below catches this exception and rethrows it as an
                // InstallException with the same message, so callers see InstallException.
                if (!CanWrite(dir)) { Trace(log, "write test FAILED"); throw new PermissionException(dir); }
                Trace(log, "write test ok");

                ExtractPayload(dir, log);
                string exe = Path.Combine(dir, "Posse.exe");
                // This check stops the shortcut and registry steps from pointing at an executable
                // that the payload did not provide.
                if (!File.Exists(exe)) throw new IOException("安装包缺少 Posse.exe");

                // Shell 类操作：能做就做，失败只记日志（用户仍在自己的目录，应用本身可用）
                Try(delegate { CreateShortcut(Path.Combine(StartMenuDir(), "Posse.lnk"), exe, dir); }, log, "start menu shortcut");
                if (desktopShortcut) Try(delegate {
                    CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Posse.lnk"), exe, dir);
                }, log, "desktop shortcut");
                Try(delegate { RegisterProtocol(exe); }, log, "protocol");
                Try(delegate { WriteUninstallEntry(exe, dir); }, log, "uninstall entry");
                Trace(log, "OK");
            } catch (UnauthorizedAccessException ex) {
                // Masking HResult with 0xFFFF keeps the Win32 code, so 0x80070005 gives 5.
                // Extraction errors arrive already wrapped as InstallException, so this branch
                // covers steps outside that wrapping, such as creating the target directory.
                Trace(log, "FAIL access denied, win32=" + (ex.HResult & 0xFFFF) + " elevated=" + IsElevated());
                // logText is an out parameter, so it is assigned on every exit, throwing ones
                // included.
                logText = log.ToString();
                throw new InstallException("无法创建或写入目录：\n" + dir + "\n\n" +
                    "Win32 错误 " + (ex.HResult & 0xFFFF) + "（访问被拒绝）\n" +
                    "当前权限：" + (IsElevated() ? "管理员" : "普通用户") + "\n\n" +
                    "可以改用默认目录（用户目录，一定能写），或以管理员身份重试。", ex);
            } catch (Exception ex) {
                Trace(log, "FAIL " + ex);
                logText = log.ToString();
                throw new InstallException(ex.Message, ex);
            }
            logText = log.ToString();
        }

        /// <summary>
        /// The exception is swallowed, and the trace reads "name ok" or "name FAILED:" followed by
        /// the exception type and message.
        /// </summary>
        static void Try(Action action, StringBuilder sb, string name) {
            try { action(); Trace(sb, name + " ok"); }
            catch (Exception e) { Trace(sb, name + " FAILED: " + e.GetType().Name + " " + e.Message); }
        }

        static void ExtractPayload(string dir, StringBuilder sb) {
            using (Stream zipStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
                if (zipStream == null) throw new InvalidOperationException("安装包内容缺失（payload.zip）");
                using (ZipArchive zip = new ZipArchive(zipStream, ZipArchiveMode.Read)) {
                    int ok = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries) {
                        // Entries with an empty Name are directory entries. Folders are instead
                        // created from each file's own path.
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        string target = Path.Combine(dir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                        try {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            ExtractWithRetry(entry, target, sb);
                            ok++;
                        } catch (Exception e) {
                            Trace(sb, "extract failed: " + entry.FullName + " -> " + e.GetType().Name);
                            // The first file that can't be written aborts the install, and files
                            // extracted before it stay on disk.
                            throw new InstallException("无法写入文件：\n" + target + "\n\n" + e.Message, e);
                        }
                    }
                    Trace(sb, "extracted " + ok + " files");
                }
            }
        }

        /// 覆盖安装时目标文件可能被短暂占用（杀毒扫描/上次进程残留）。重试而不是失败。
        static void ExtractWithRetry(ZipArchiveEntry entry, string target, StringBuilder sb) {
            Exception last = null;
            // There are three attempts, with waits of 250, 500 and 750 ms after each failure, the
            // last included. A file that stays locked therefore costs about 1.5 s before the last
            // exception is rethrown.
            for (int i = 0; i < 3; i++) {
                try {
                    // Resetting the attributes clears read-only, which would otherwise block the
                    // overwrite.
                    if (File.Exists(target)) File.SetAttributes(target, FileAttributes.Normal);
                    entry.ExtractToFile(target, true);   // true = 覆盖
                    return;
                } catch (Exception e) {
                    last = e;
                    Trace(sb, "extract attempt " + (i + 1) + " failed: " + Path.GetFileName(target));
                    System.Threading.Thread.Sleep(250 * (i + 1));
                }
            }
            throw last ?? new IOException("写入失败");
        }

        static string StartMenuDir() {
            // SpecialFolder.Programs is the per-user Start Menu Programs folder.
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
            Directory.CreateDirectory(p);
            return p;
        }

        /// 把语言习惯写进用户配置（settings.json）。
        public static void WriteLang(string lang) {
            // Settings live under roaming AppData. Every exception is swallowed, so writing the
            // language never fails the caller.
            try {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "settings.json");
                if (!File.Exists(path)) { File.WriteAllText(path, "{\"Theme\":\"dark\",\"Lang\":\"" + lang + "\"}"); return; }
                var json = File.ReadAllText(path);
                // The regex replaces every "Lang" string value in the text, however deeply it is
                // nested.
                if (json.Contains("\"Lang\"")) json = Regex.Replace(json, "\"Lang\"\\s*:\\s*\"[^\"]*\"", "\"Lang\":\"" + lang + "\"");
                else {
                    int i = json.LastIndexOf('}');
                    // The new key goes before the last '}', after trimming a trailing comma. For
                    // example, {"Theme":"dark"} becomes {"Theme":"dark","Lang":"en" } and {} becomes
                    // {"Lang":"en" }. If the only '}' is the first character, the file is left as it was.
                    if (i > 0) {
                        var head = json.Substring(0, i).TrimEnd().TrimEnd(',');
                        json = head + (head.EndsWith("{") ? "" : ",") + "\"Lang\":\"" + lang + "\" }";
                    }
                }
                File.WriteAllText(path, json);
            } catch { }
        }

        // ---- 快捷方式（WScript.Shell COM）----
        public static void CreateShortcut(string lnkPath, string exePath, string workDir) {
            // The shell object is bound late through its ProgID, so a missing registration fails
            // here with a clear message.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) throw new InvalidOperationException("WScript.Shell 不可用");
            dynamic shell = Activator.CreateInstance(t);
            dynamic lnk = shell.CreateShortcut(lnkPath);
            lnk.TargetPath = exePath;
            lnk.WorkingDirectory = workDir;
            lnk.IconLocation = exePath + ",0";
            lnk.Description = AppName;
            lnk.Save();
        }

        // ---- 协议注册 posse:// ----
        static void RegisterProtocol(string exe) {
            // Keys under HKCU\Software\Classes need no administrator rights. The URL default value
            // and the empty "URL Protocol" value mark a URL scheme, and the open command passes
            // the whole URL as one quoted argument.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\posse")) {
                k.SetValue(null, "URL:Posse Protocol");
                k.SetValue("URL Protocol", "");
                using (RegistryKey ic = k.CreateSubKey(@"DefaultIcon")) ic.SetValue(null, "\"" + exe + "\",0");
                using (RegistryKey cmd = k.CreateSubKey(@"shell\open\command")) cmd.SetValue(null, "\"" + exe + "\" \"%1\"");
            }
        }

        // ---- 卸载条目（控制面板）----
        static void WriteUninstallEntry(string exe, string dir) {
            // FileVersion is null when the executable has no version resource, and "0.1.0" is
            // shown then.
            string version = FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "0.1.0";
            // An entry under HKCU lists the app in installed programs for the current user only.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                k.SetValue("DisplayName", AppName);
                k.SetValue("DisplayVersion", version);
                k.SetValue("Publisher", AppName);
                k.SetValue("DisplayIcon", exe + ",0");
                k.SetValue("InstallLocation", dir);
                k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                // Setting NoModify and NoRepair to 1 hides the Change and Repair options.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
    }

    /// 权限不足（能提权）和其他异常分开处理
    public sealed class PermissionException : Exception {
        public string TargetDir { get; }
        public PermissionException(string dir) : base("没有写入权限：" + dir) { TargetDir = dir; }
    }
    /// 安装自身失败（消息可直接展示给用户）
    public sealed class InstallException : Exception {
        public InstallException(string message, Exception inner) : base(message, inner) { }
    }
}
