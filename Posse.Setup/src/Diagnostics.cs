/*
 * Builds a plain-text setup diagnostics report covering the OS, the process bitness, the current
 * Windows identity and admin role, and the setup folder. It then runs write probes on the target
 * folder and on two scratch folders. Run fills a single StringBuilder and Probe appends each
 * folder's results to it. The report is then saved under LocalApplicationData, and the save
 * outcome is added to the returned text.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace Posse.Setup {
    /// 安装环境诊断。所有权限相关操作都在这里有记录。
    /// 复制这段文字给我就能看到失败在哪一步。
    internal static class Diagnostics {
        public static string Run(string target) {
            var sb = new StringBuilder();
            sb.AppendLine("Posse 安装环境诊断");
            sb.AppendLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("系统: " + Environment.OSVersion.VersionString + (Environment.Is64BitProcess ? " x64" : " x86"));
            sb.AppendLine();
            try {
                // A failure to read the identity is noted, and the report still continues with the
                // folder probes.
                using (var id = WindowsIdentity.GetCurrent()) {
                    sb.AppendLine("身份: " + id.Name);
                    // Token is a handle, so this prints the raw handle number.
                    sb.AppendLine("类型: " + id.Token);
                    var pr = new WindowsPrincipal(id);
                    sb.AppendLine("管理员: " + pr.IsInRole(WindowsBuiltInRole.Administrator));
                }
            } catch (Exception e) { sb.AppendLine("身份读取失败: " + e.Message); }
            sb.AppendLine("安装包所在: " + AppDomain.CurrentDomain.BaseDirectory);
            sb.AppendLine();
            Probe(sb, "目标目录", target);
            // Throwaway "PosseDiag" folders in two known user locations give a baseline to compare
            // against the target.
            Probe(sb, "用户目录", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PosseDiag"));
            Probe(sb, "临时目录", Path.Combine(Path.GetTempPath(), "PosseDiag"));
            string report = sb.ToString();
            string logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "posse-setup-diag.txt");
            // If saving fails, logPath becomes null and the returned text says the file could not
            // be saved.
            try { File.WriteAllText(logPath, report); } catch { logPath = null; }
            return report + (logPath != null ? "\n\n已保存到：\n" + logPath : "\n\n（无法保存诊断文件）");
        }

        /// <summary>
        /// Probe creates the folder, writes write-test.txt, then deletes the file and the folder. A
        /// failed create ends the section early. Cleanup errors are ignored, and a folder that
        /// still holds other files is not removed.
        /// </summary>
        static void Probe(StringBuilder sb, string label, string dir) {
            sb.AppendLine("【" + label + "】" + dir);
            // The low 16 bits of HResult give the Win32 code. For example, 0x80070005 yields 5.
            try { Directory.CreateDirectory(dir); sb.AppendLine("  建目录: 成功"); }
            catch (Exception e) { sb.AppendLine("  建目录: 失败 " + e.GetType().Name + " win32=" + (e.HResult & 0xFFFF) + " " + e.Message); sb.AppendLine(); return; }
            string t = Path.Combine(dir, "write-test.txt");
            try { File.WriteAllText(t, "ok"); sb.AppendLine("  写文件: 成功"); }
            catch (Exception e) { sb.AppendLine("  写文件: 失败 " + e.GetType().Name + " win32=" + (e.HResult & 0xFFFF)); }
            finally { try { File.Delete(t); Directory.Delete(dir); } catch { } }
            sb.AppendLine();
        }
    }
}
