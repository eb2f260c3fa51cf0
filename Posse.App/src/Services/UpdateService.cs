/*
 * Check asks the update server for the latest stable win-x64 release and returns a Release only
 * when it is newer than the running version. DownloadAndRestart takes that Release, saves the zip
 * under %TEMP%\posse-update and verifies it. It then writes apply.ps1 beside the zip, starts
 * PowerShell on it and ends this process so the script can replace the locked files. Version
 * comparison goes through IsNewer and Normalize, while Str and Long read loosely typed JSON
 * values. Errors meant for the user arrive as InvalidOperationException messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace Posse.App.Services
{
    /// <summary>
    /// 应用内更新。
    ///
    /// 服务端契约：
    ///   GET /v1/client/latest?platform=win-x64&amp;channel=stable
    ///   → available:true 时 {version,url,sha256,size,notes}；
    ///   zip 根目录须含 Posse.exe。
    ///
    /// 更新方式：下载 zip → 校验大小、结构与 sha256 → 在 %TEMP% 写 PowerShell 脚本
    /// → 本进程退出 → 脚本等进程真正结束 → 解压到暂存目录并 robocopy 覆盖安装目录
    /// （失败时恢复旧 exe）→ 重启 Posse.exe。脚本日志写 %TEMP% 下的 posse-update.log。
    /// </summary>
    public static class UpdateService
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public const string DefaultServer = "https://updates.example";

        /// <summary>
        /// Has three parts, for example "1.4.2", the same shape Normalize gives to other version
        /// strings.
        /// </summary>
        public static string CurrentVersion =>
            typeof(UpdateService).Assembly.GetName().Version.ToString(3);

        public static string LogPath =>
            Path.Combine(Path.GetTempPath(), "posse-update.log");

        /// <summary>查远端版本；无可用更新或字段缺失时返回 null。</summary>
        public static Release Check(string baseUrl, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;
            var url = baseUrl.TrimEnd('/') + "/v1/client/latest?platform=win-x64&channel=stable";
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) })
            {
                // A blocking wait. An HTTP error status, a network failure or the 12-second
                // timeout reaches the caller as an exception rather than as null.
                var body = http.GetStringAsync(url).GetAwaiter().GetResult();
                var m = Json.Deserialize<Dictionary<string, object>>(body);
                // Only a JSON boolean true counts; "available":"true" as a string, or a missing
                // key, gives null.
                if (m == null || !m.TryGetValue("available", out var av) || !(av is bool b && b)) return null;
                var rel = new Release
                {
                    Version = Str(m, "version"),
                    Url = Str(m, "url"),
                    Sha256 = Str(m, "sha256"),
                    Notes = Str(m, "notes"),
                    Size = Long(m, "size"),
                };
                if (string.IsNullOrEmpty(rel.Version) || string.IsNullOrEmpty(rel.Url)) return null;
                if (!IsNewer(rel.Version, string.IsNullOrWhiteSpace(currentVersion) ? CurrentVersion : currentVersion)) return null;
                return rel;
            }
        }

        /// <summary>
        /// Returns false if either side fails to parse, so a malformed remote version makes Check
        /// return null. Example: remote "1.3" against local "1.2.9" becomes 1.3.0 &gt; 1.2.9, which
        /// is true.
        /// </summary>
        public static bool IsNewer(string remote, string local)
        {
            if (!Version.TryParse(Normalize(remote), out var r)) return false;
            if (!Version.TryParse(Normalize(local), out var l)) return false;
            return r > l;
        }

        /// <summary>
        /// Pads short strings because Version ranks 1.3.0 above 1.3. So "1.3" becomes "1.3.0", "1"
        /// becomes "1.0", and blank becomes "0.0.0". "v1.3" stays as it is and then fails to parse.
        /// </summary>
        private static string Normalize(string v) =>
            string.IsNullOrWhiteSpace(v) ? "0.0.0" : (v.Trim().Split('.').Length < 3 ? v.Trim() + ".0" : v.Trim());

        /// <summary>下载 → 校验 → 交接重启。成功即退出进程；失败抛人话异常。</summary>
        public static void DownloadAndRestart(Release rel)
        {
            var stage = Path.Combine(Path.GetTempPath(), "posse-update");
            // Clears any zip or script left from an earlier attempt before the new download.
            if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
            Directory.CreateDirectory(stage);
            var zip = Path.Combine(stage, "update.zip");

            // Only the timeout is reworded here. Other failures from the request or the file write
            // pass through unchanged.
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
                using (var resp = http.GetAsync(rel.Url).GetAwaiter().GetResult())
                {
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException("下载失败：HTTP " + (int)resp.StatusCode);
                    using (var fs = File.Create(zip)) resp.Content.CopyToAsync(fs).GetAwaiter().GetResult();
                }
            }
            catch (TaskCanceledException)
            {
                throw new InvalidOperationException("下载超时，请检查网络后重试");
            }

            // A Size of 0, which Long returns for a missing or non-integer field, skips this
            // check.
            if (rel.Size > 0 && new FileInfo(zip).Length != rel.Size)
                throw new InvalidOperationException("更新包大小不一致，已放弃更新");

            // ZIP 结构校验：必须含 Posse.exe（若入口目录嵌套会导致覆盖后找不到可执行文件）
            try
            {
                using (var za = ZipFile.OpenRead(zip))
                {
                    bool hasExe = false;
                    // FullName must equal "Posse.exe" apart from case, so an entry such as
                    // "Posse/Posse.exe" inside a folder does not count.
                    foreach (var e in za.Entries)
                        if (string.Equals(e.FullName, "Posse.exe", StringComparison.OrdinalIgnoreCase)) hasExe = true;
                    if (!hasExe) throw new InvalidOperationException("更新包结构异常（缺少 Posse.exe），已放弃更新");
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex) { throw new InvalidOperationException("更新包无法读取：" + ex.Message); }

            // Sha256Of returns lowercase hex, so the comparison trims the server value and ignores
            // case. A blank server hash is refused outright.
            var actual = Sha256Of(zip);
            if (string.IsNullOrWhiteSpace(rel.Sha256))
                throw new InvalidOperationException("更新包校验失败（缺少 sha256），已放弃");
            if (!actual.Equals(rel.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("更新包校验失败（sha256 不一致），已放弃");

            var appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            var script = Path.Combine(stage, "apply.ps1");

            int pid = Process.GetCurrentProcess().Id;
            // 单引号内由单引号转义
            var logSq = LogPath.Replace("'", "''");
            var sb = new StringBuilder();
            // With Continue, failing commands log and move on, so the script still reaches the
            // restore and relaunch steps.
            sb.AppendLine("$ErrorActionPreference = 'Continue'");
            sb.AppendLine($"$log = '{logSq}'");
            sb.AppendLine("function Log($m) { \"$(Get-Date -Format o) $m\" | Out-File $log -Append -Encoding utf8 }");
            sb.AppendLine("Log 'update start'");
            // Polls this process id up to 240 times at 500 ms, about two minutes. It then waits a
            // further 800 ms whether or not the process has exited.
            sb.AppendLine($"for ($i = 0; $i -lt 240; $i++) {{ if (-not (Get-Process -Id {pid} -ErrorAction SilentlyContinue)) {{ break }}; Start-Sleep -Milliseconds 500 }}");
            sb.AppendLine("Start-Sleep -Milliseconds 800");
            sb.AppendLine($"$app = '{appDir.Replace("'", "''")}'");
            sb.AppendLine($"$zip = '{zip.Replace("'", "''")}'");
            // Extraction goes to a separate folder instead of the app directory, so a broken
            // archive leaves the installed files as they were.
            sb.AppendLine("$stage = Join-Path $env:TEMP 'posse-update-stage'");
            sb.AppendLine("$bak = Join-Path $env:TEMP 'posse-update-backup.exe'");
            sb.AppendLine("$exe = Join-Path $app 'Posse.exe'");
            sb.AppendLine("if (Test-Path $stage) { Remove-Item $stage -Recurse -Force }");
            sb.AppendLine("Log 'extracting to stage'");
            sb.AppendLine("try { Expand-Archive -LiteralPath $zip -DestinationPath $stage -Force } catch { Log \"stage extract fail: $_\" }");
            // If extraction produced no Posse.exe, the old install is relaunched unchanged and the
            // script stops with exit code 1.
            sb.AppendLine("if (-not (Test-Path (Join-Path $stage 'Posse.exe'))) {");
            sb.AppendLine("  Log 'stage missing Posse.exe, abort'");
            sb.AppendLine("  Start-Process -FilePath $exe");
            sb.AppendLine("  exit 1");
            sb.AppendLine("}");
            // Only Posse.exe is backed up, so the restore step below puts back that one file.
            sb.AppendLine("Copy-Item $exe $bak -Force");
            sb.AppendLine("Log 'backup old exe'");
            sb.AppendLine("$ok = $false");
            sb.AppendLine("for ($try = 1; $try -le 4; $try++) {");
            sb.AppendLine("  Log \"copy attempt $try\"");
            // /E copies subfolders, and /R:2 /W:2 retries a locked file twice, two seconds apart.
            // The other switches only suppress robocopy's output.
            sb.AppendLine("  robocopy $stage $app /E /R:2 /W:2 /NFL /NDL /NJH /NJS /NP | Out-Null");
            sb.AppendLine("  $code = $LASTEXITCODE");
            sb.AppendLine("  Log \"robocopy exit $code\"");
            // robocopy exit codes below 8 report success, with or without files copied. Codes of 8
            // and above mean failure, so the loop tries again, up to four attempts in all.
            sb.AppendLine("  if ($code -lt 8) { $ok = $true; break }");
            sb.AppendLine("  Start-Sleep -Seconds 2");
            sb.AppendLine("}");
            sb.AppendLine("$newVer = ''");
            // An empty ProductVersion, or a failure reading it, counts as a bad copy, just like a
            // robocopy failure.
            sb.AppendLine("try { $newVer = (Get-Item $exe).VersionInfo.ProductVersion } catch {}");
            sb.AppendLine("Log \"post-copy version: $newVer ok=$ok\"");
            sb.AppendLine("if (-not $ok -or [string]::IsNullOrWhiteSpace($newVer)) {");
            sb.AppendLine("  Log 'update failed, restoring backup'");
            sb.AppendLine("  try { Copy-Item $bak $exe -Force; Log 'backup restored' } catch { Log \"restore fail: $_\" }");
            sb.AppendLine("}");
            sb.AppendLine("if (Test-Path $stage) { Remove-Item $stage -Recurse -Force -ErrorAction SilentlyContinue }");
            // Runs both after a successful copy and after a restore, so Posse is started again in
            // either case.
            sb.AppendLine("Start-Process -FilePath $exe");
            sb.AppendLine("Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue");
            File.WriteAllText(script, sb.ToString(), new UTF8Encoding(false));

            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"",
                UseShellExecute = false, CreateNoWindow = true,
            });

            // 退出让出文件锁
            Task.Run(async () => { await Task.Delay(700); Environment.Exit(0); });
        }

        /// <summary>
        /// Returns 64 lowercase hex characters with no separators, the form the comparison in
        /// DownloadAndRestart expects.
        /// </summary>
        public static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Convert.ToString turns numbers and other JSON values into text. A missing key or a null
        /// value gives null.
        /// </summary>
        private static string Str(Dictionary<string, object> m, string k) =>
            m.TryGetValue(k, out var v) && v != null ? Convert.ToString(v) : null;

        /// <summary>
        /// Parses the text form of the value, so "12.5" or non-numeric text gives 0, which
        /// DownloadAndRestart treats as an unknown size.
        /// </summary>
        private static long Long(Dictionary<string, object> m, string k)
        {
            return m.TryGetValue(k, out var v) && v != null &&
                   long.TryParse(Convert.ToString(v), out var n) ? n : 0;
        }

        public sealed class Release
        {
            public string Version, Url, Sha256, Notes;
            public long Size;
        }
    }
}
