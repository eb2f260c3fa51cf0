/*
 * Routes JSON requests from the WebView2 page to the app's services and sends back one reply per
 * request. Handle decodes the { id, cmd, data } envelope and passes it to the Dispatch switch,
 * which picks a service by command name. Commands starting with "win." run inline on the UI
 * thread; every other command runs on the thread pool, and its result or error is marshalled back
 * through the window Dispatcher before Reply posts it. Dialogs and the clipboard are also moved
 * onto the UI thread with Dispatcher.Invoke. _settings.Current is shared state: DetectGame and
 * ChooseFolder write the installs and selection, and RootFrom reads the selection back when a
 * command leaves out root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Posse.App.Services;

namespace Posse.App.Bridge
{
    /// JS↔C# messages. Envelope: { id, cmd, data } → { id, ok, data | error }.
    /// Events are pushed as { event, data }.
    public sealed class BridgeHost
    {
        private readonly MainWindow _win;
        private readonly CoreWebView2 _web;
        private readonly SettingsStore _settings;
        /// <summary>
        /// One serializer parses incoming envelopes and serializes both replies and events; the
        /// limit is 8 * 1024 * 1024 = 8,388,608 characters.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        public BridgeHost(MainWindow win, CoreWebView2 web, SettingsStore settings)
        {
            _win = win;
            _web = web;
            _settings = settings;
        }

        /// <summary>
        /// A message that fails to parse, or has no cmd, is dropped without any reply, so a page
        /// waiting on that id never hears back.
        /// </summary>
        public void Handle(string json)
        {
            string id = null, cmd = null;
            Dictionary<string, object> data = null;
            try
            {
                var msg = _json.Deserialize<Dictionary<string, object>>(json);
                if (msg == null) return;
                id = Get(msg, "id");
                cmd = Get(msg, "cmd");
                // The "as" cast turns an array or scalar data value into null, and Str/Bool then
                // treat every key as missing.
                if (msg.ContainsKey("data")) data = msg["data"] as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                App.Log("[WARN] bad bridge message: " + ex.Message);
                return;
            }
            if (string.IsNullOrEmpty(cmd)) return;

            // Window-chrome commands apply directly to the hosting window, so they
            // run inline on the UI thread and reply right away.
            if (cmd.StartsWith("win.", StringComparison.Ordinal))
            {
                // The error shape here comes from Error(), which keeps only AppException codes and
                // reports every other exception as INTERNAL without logging it.
                try { Reply(id, Dispatch(cmd, data), null); }
                catch (Exception ex) { Reply(id, null, Error(ex)); }
                return;
            }

            // Everything else runs off the UI thread so network and file I/O never
            // block the window.
            Task.Run(() =>
            {
                object result = null;
                Dictionary<string, object> error = null;
                // The catch order matters. AppException keeps its own code,
                // UnauthorizedAccessException becomes UNAUTHORIZED with a localized prefix, and
                // anything else is logged with its full stack and reported as INTERNAL.
                try { result = Dispatch(cmd, data); }
                catch (AppException ex) { error = new Dictionary<string, object> { { "code", ex.Code }, { "message", ex.Message } }; }
                catch (UnauthorizedAccessException ex) { error = new Dictionary<string, object> { { "code", "UNAUTHORIZED" }, { "message", "写入被拒绝：游戏目录需要管理员权限。" + ex.Message } }; }
                catch (Exception ex) { App.Log("[ERROR] cmd " + cmd + " failed: " + ex); error = new Dictionary<string, object> { { "code", "INTERNAL" }, { "message", ex.Message } }; }
                // The reply is posted from the UI thread, where the CoreWebView2 was created,
                // rather than from the pool thread that ran the command.
                _win.Dispatcher.BeginInvoke(new Action(() => Reply(id, result, error)));
            });
        }

        /// <summary>
        /// Each case returns an anonymous object or dictionary that becomes the reply's data. This
        /// method runs on the UI thread for win.* commands and on a pool thread for all the others.
        /// </summary>
        private object Dispatch(string cmd, Dictionary<string, object> data)
        {
            switch (cmd)
            {
                case "app.info":
                    return new { version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3), os = Environment.OSVersion.VersionString, admin = IsAdmin() };

                case "update.check":
                {
                    var baseUrl = Str(data, "baseUrl");
                    // The page may supply the version to compare against, but the reply always
                    // reports UpdateService.CurrentVersion as current. A null result means no
                    // update, and the other fields then fall back to null or 0.
                    var current = Str(data, "version") ?? UpdateService.CurrentVersion;
                    var r = UpdateService.Check(baseUrl, current);
                    return new
                    {
                        available = r != null,
                        current = UpdateService.CurrentVersion,
                        version = r != null ? r.Version : null,
                        notes = r != null ? r.Notes : null,
                        size = r != null ? r.Size : 0L,
                        sha256 = r != null ? r.Sha256 : null,
                        url = r != null ? r.Url : null,
                    };
                }

                case "update.install":
                {
                    // Only url, sha256 and version come from the page; Notes and Size are left
                    // unset. Only the url is checked before the download.
                    var r = new UpdateService.Release
                    {
                        Url = Str(data, "url"),
                        Sha256 = Str(data, "sha256"),
                        Version = Str(data, "version"),
                    };
                    if (string.IsNullOrEmpty(r.Url)) throw new InvalidOperationException("缺少更新地址");
                    UpdateService.DownloadAndRestart(r);
                    return new { ok = true };
                }

                case "credentials.save":
                    // Missing fields are stored as empty strings, not null.
                    CredentialStore.Save(Str(data, "email") ?? "", Str(data, "password") ?? "");
                    return new { ok = true };
                case "credentials.get":
                    return CredentialStore.Load();
                case "credentials.clear":
                    CredentialStore.Clear();
                    return new { ok = true };

                case "deeplink.pending":
                    return new { code = DeepLink.TakePending() };

                // The "win." prefix check in Handle means these four cases only ever run inline on
                // the UI thread.
                case "win.minimize":
                    _win.DoMinimize();
                    return new { ok = true };
                case "win.maximize":
                    _win.DoMaximize();
                    return new { ok = true };
                case "win.close":
                    _win.DoClose();
                    return new { ok = true };
                case "win.drag":
                    _win.DoDrag();
                    return new { ok = true };

                case "settings.get":
                    return SettingsPayload(_settings.Current);
                // ApplySettings changes only the keys that are present. Save runs even when data
                // is null and nothing changed.
                case "settings.set":
                    ApplySettings(data);
                    _settings.Save();
                    return new { ok = true };

                case "game.detect":
                    return DetectGame();

                case "log.tail":
                {
                    // This returns the last 400 lines, capped to their final 60,000 characters.
                    // For a 1,000-line log, n = 400 and the join starts at index 600; if those 400
                    // lines add up to 70,000 characters, the first 10,000 are dropped, which can
                    // cut a line mid-way. The whole file is read before trimming.
                    var p = AppPaths.LogFile;
                    if (string.IsNullOrEmpty(p) || !File.Exists(p))
                        return new { text = "" };
                    var lines = File.ReadAllLines(p);
                    int n = Math.Min(lines.Length, 400);
                    var text = string.Join("\n", lines, lines.Length - n, n);
                    if (text.Length > 60000)
                        text = text.Substring(text.Length - 60000);
                    return new { text };
                }

                case "game.kill":
                    return new { killed = GameKiller.KillAll() };

                case "game.running":
                    // This uses IsCoreGameRunning, a different check from the IsGameRunning that
                    // DetectGame reports.
                    return new { running = ProcessWatcher.IsCoreGameRunning() };

                case "log.note":
                    // Lets the web layer leave a breadcrumb in the log.
                    var note = Str(data, "text") ?? "";
                    // Notes are cut to their first 400 characters and written through Boot.Log,
                    // not App.Log.
                    if (note.Length > 400) note = note.Substring(0, 400);
                    Boot.Log("[web] " + note);
                    return new { ok = true };

                case "game.chooseFolder":
                    return ChooseFolder();

                case "game.launch":
                {
                    // RootFrom falls back to the saved selection and throws NO_INSTALL if no
                    // existing folder results.
                    var root = RootFrom(data);
                    var platformKey = Str(data, "platform");
                    LaunchTrace.Start(150);
                    var r = Launcher.Launch(root, platformKey);
                    // A failed launch still answers ok:true at the envelope level; the failure is
                    // carried in ok, step and message inside data.
                    return new { ok = r.Ok, step = r.Step, message = r.Message };
                }

                case "meta.verify":
                    return MetaFileService.Verify(RootFrom(data));

                case "shell.openUrl":
                {
                    // Refuse anything that is not plain http(s) — never hand the
                    // shell an app protocol or a file path.
                    var url = (Str(data, "url") ?? "").Trim();
                    Uri u;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out u) ||
                        (u.Scheme != "http" && u.Scheme != "https"))
                        throw new AppException("URL_INVALID", "只能打开 http/https 链接");
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    return new { ok = true };
                }

                case "meta.inspect":
                {
                    var s = MetaFileService.Inspect(RootFrom(data));
                    return new
                    {
                        exists = s.Exists, path = s.Path, token = s.Token,
                        clean = s.Clean,
                        tailLength = s.TailRaw == null ? 0 : s.TailRaw.Length,
                        hasTemplate = MetaFileService.HasTemplate,
                        templatePath = MetaFileService.TemplatePath,
                    };
                }
                case "meta.apply":
                {
                    var root = RootFrom(data);
                    var token = Str(data, "token");
                    // The hash returned by Apply is echoed back to the page.
                    var hash = MetaFileService.Apply(root, token);
                    return new { ok = true, hash };
                }
                case "meta.restore":
                {
                    var root = RootFrom(data);
                    MetaFileService.Restore(root);
                    return new { ok = true };
                }
                case "meta.importTemplate":
                    return ImportTemplate();

                case "shell.openLog":
                    // This opens App.LogDir, which is not the same path value as the
                    // AppPaths.LogFile that log.tail reads.
                    Process.Start("explorer.exe", App.LogDir);
                    return new { ok = true };

                case "app.restartElevated":
                    // Failures surface as CANCELLED or ELEVATION_FAILED. On success the reply is
                    // sent, and then this instance shuts down.
                    RestartElevated();
                    return new { ok = true };

                case "clipboard.write":
                {
                    var text = Str(data, "text") ?? string.Empty;
                    // Invoke blocks this pool thread until the UI thread has run the write, since
                    // the WPF clipboard needs the STA thread. Any clipboard failure is swallowed,
                    // so the reply is ok:true either way.
                    _win.Dispatcher.Invoke(new Action(() =>
                    {
                        try { System.Windows.Clipboard.SetText(text); }
                        catch { /* clipboard may be unavailable */ }
                    }));
                    return new { ok = true };
                }

                default:
                    throw new AppException("UNKNOWN_CMD", "未知命令：" + cmd);
            }
        }

        /// Re-launch this process with the UAC verb so file writes against a
        /// protected game directory succeed.
        private void RestartElevated()
        {
            var exe = Assembly.GetExecutingAssembly().Location;
            try
            {
                // UseShellExecute with the "runas" verb is what makes Windows show the UAC prompt;
                // the new process starts from the executable's own folder.
                Process.Start(new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    Verb = "runas",              // elevate via UAC
                    WorkingDirectory = Path.GetDirectoryName(exe),
                });
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // ERROR_CANCELLED — the user dismissed the UAC prompt.
                throw new AppException("CANCELLED", "已取消管理员授权");
            }
            catch (Exception ex)
            {
                // Any other start failure is wrapped, and its message is kept.
                throw new AppException("ELEVATION_FAILED", "无法以管理员身份重启：" + ex.Message);
            }
            // BeginInvoke so the reply to this command is queued before the
            // shutdown; let the queue drain, then shut down cleanly.
            Boot.Log("[elevate] relaunched as admin, exiting current instance");
            // The elevated instance is already running at this point, so both instances coexist
            // until the queued shutdown runs.
            _win.Dispatcher.BeginInvoke(new Action(() => System.Windows.Application.Current.Shutdown()));
        }

        // ---- settings ----
        internal static Dictionary<string, object> SettingsPayload(AppSettings s)
        {
            // An empty theme falls back to "dark" and an empty lang to "zh"; the two flags pass
            // through unchanged.
            return new Dictionary<string, object>
            {
                { "theme", string.IsNullOrEmpty(s.Theme) ? "dark" : s.Theme },
                { "autostart", s.Autostart },
                { "minimizeToTray", s.MinimizeToTray },
                { "lang", string.IsNullOrEmpty(s.Lang) ? "zh" : s.Lang },
            };
        }

        /// <summary>
        /// Replaces the stored install list with a fresh scan. The previous selection is kept if it
        /// matches a found root, ignoring case; otherwise the first install is chosen. For example,
        /// Selected "D:\Games\RDR2" plus a scanned "d:\games\rdr2" keeps the scanned spelling. If
        /// nothing is found, Installs becomes empty, Selected is left as it was and writable is
        /// false; settings are saved in every case.
        /// </summary>
        private Dictionary<string, object> DetectGame()
        {
            var installs = GameLocator.FindInstalls();
            var list = new List<Dictionary<string, object>>();
            foreach (var i in installs)
                list.Add(new Dictionary<string, object>
                {
                    { "root", i.Root }, { "platform", i.Platform },
                    { "evidence", i.Evidence }, { "appId", i.AppId },
                });

            _settings.Current.Installs = installs;
            if (installs.Count > 0)
            {
                var keep = installs.Find(i => string.Equals(i.Root, _settings.Current.Selected, StringComparison.OrdinalIgnoreCase));
                _settings.Current.Selected = (keep ?? installs[0]).Root;
            }
            _settings.Save();

            return new Dictionary<string, object>
            {
                { "installs", list },
                { "selected", _settings.Current.Selected },
                { "running", ProcessWatcher.IsGameRunning() },
                { "writable", installs.Count > 0 && GameLocator.IsWritable(_settings.Current.Selected) },
            };
        }

        /// <summary>
        /// The dialog must run on the UI thread, so it is invoked from the pool thread. A cancelled
        /// dialog throws CANCELLED, and a folder without the game executable throws NOT_GAME_ROOT
        /// before any settings change.
        /// </summary>
        private object ChooseFolder()
        {
            string picked = null;
            _win.Dispatcher.Invoke(new Action(() =>
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "选择 Red Dead Redemption 2 游戏根目录（含 RDR2.exe）",
                    ShowNewFolderButton = false,
                })
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        picked = dlg.SelectedPath;
            }));

            if (string.IsNullOrEmpty(picked)) throw new AppException("CANCELLED", "已取消");
            if (!GameLocator.IsGameRoot(picked))
                throw new AppException("NOT_GAME_ROOT", "这个目录里没有 RDR2.exe，请选择游戏根目录（不是 x64 或 data）");

            var pf = PlatformDetector.Detect(picked);
            var rec = new InstallRecord
            {
                Root = picked,
                Platform = pf.Key,
                Evidence = pf.Evidence,
                AppId = pf.AppId,
                VerifiedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            // Stored settings may have no install list yet.
            _settings.Current.Installs = _settings.Current.Installs ?? new List<InstallRecord>();
            // The remove-then-insert order means choosing a known folder again leaves one entry,
            // now at the front, rather than a duplicate.
            _settings.Current.Installs.RemoveAll(i => string.Equals(i.Root, picked, StringComparison.OrdinalIgnoreCase));
            _settings.Current.Installs.Insert(0, rec);
            _settings.Current.Selected = picked;
            _settings.Save();

            return new Dictionary<string, object>
            {
                { "root", rec.Root }, { "platform", rec.Platform },
                { "evidence", rec.Evidence }, { "appId", rec.AppId },
            };
        }

        /// Let the user point at a startup.meta they obtained themselves so the
        /// launcher can serve it as a last resort.
        internal object ImportTemplate()
        {
            // The dialog runs on the UI thread. A cancel throws CANCELLED, and the reply carries
            // the destination path chosen by MetaFileService.
            string picked = null;
            _win.Dispatcher.Invoke(new Action(() =>
            {
                using (var dlg = new System.Windows.Forms.OpenFileDialog
                {
                    Title = "选择一份 startup.meta 模板",
                    // Offer the exact name plus an escape hatch for other layouts.
                    Filter = "startup.meta|startup.meta|所有文件|*.*",
                })
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        picked = dlg.FileName;
            }));
            if (string.IsNullOrEmpty(picked)) throw new AppException("CANCELLED", "已取消");
            var dest = MetaFileService.ImportTemplate(picked);
            return new Dictionary<string, object> { { "ok", true }, { "path", dest } };
        }

        private void ApplySettings(Dictionary<string, object> data)
        {
            if (data == null) return;
            var theme = Str(data, "theme");
            // An empty or missing theme or lang is ignored rather than cleared. A new theme is
            // pushed to the window at once.
            if (!string.IsNullOrEmpty(theme))
            {
                _settings.Current.Theme = theme;
                _win.SetThemeBackground(theme);
            }
            // Presence decides whether a flag changes. Bool maps any value other than true or
            // "true" to false, so "yes" or 1 turns the flag off.
            if (data.ContainsKey("autostart")) _settings.Current.Autostart = Bool(data, "autostart");
            if (data.ContainsKey("minimizeToTray")) _settings.Current.MinimizeToTray = Bool(data, "minimizeToTray");
            var lang = Str(data, "lang");
            if (!string.IsNullOrEmpty(lang)) _settings.Current.Lang = lang;
            // Autostart.Apply runs after Current is updated, so it receives the new value; it is
            // skipped when the key is absent.
            if (data.ContainsKey("autostart"))
                Autostart.Apply(_settings.Current.Autostart);
        }

        // ---- helpers ----
        private string RootFrom(Dictionary<string, object> data)
        {
            // An explicit root wins, then the saved selection. Either way the folder must exist on
            // disk at call time.
            var root = Str(data, "root");
            if (string.IsNullOrEmpty(root)) root = _settings.Current.Selected;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                throw new AppException("NO_INSTALL", "还没有检测到游戏安装目录，请到设置里指定");
            return root;
        }

        private static string Str(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key)) return null;
            // A key with a JSON null value yields "" rather than null, because Convert.ToString
            // returns an empty string for a null object. So "version": null sends "" to Check
            // instead of falling back to CurrentVersion.
            return Convert.ToString(data[key]);
        }

        private static bool Bool(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key)) return false;
            var v = data[key];
            if (v is bool) return (bool)v;
            // Only a real boolean or the text "true" in any case counts; 1 becomes "1" and is
            // false.
            return string.Equals(Convert.ToString(v), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string Get(Dictionary<string, object> msg, string key)
        {
            // Any id type is turned into a string, so a numeric id 7 is echoed back as "7".
            return msg.ContainsKey(key) ? Convert.ToString(msg[key]) : null;
        }

        private static bool IsAdmin()
        {
            try
            {
                // Any failure while reading the identity is reported as not admin.
                using (var id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // ---- messaging ----
        public void PostEvent(string name, object data)
        {
            try
            {
                // Events carry no id and expect no answer. Failures are logged, never thrown to
                // the caller.
                var env = new Dictionary<string, object> { { "event", name }, { "data", data } };
                _web.PostWebMessageAsJson(_json.Serialize(env));
            }
            catch (Exception ex) { App.Log("[WARN] post event failed: " + ex.Message); }
        }

        private void Reply(string id, object data, Dictionary<string, object> error)
        {
            // ok is derived only from error. data is left out when null, so a null result gives
            // just { id, ok: true }, and the id stays null if the envelope had none.
            var env = new Dictionary<string, object> { { "id", id }, { "ok", error == null } };
            if (data != null) env["data"] = data;
            if (error != null) env["error"] = error;
            try { _web.PostWebMessageAsJson(_json.Serialize(env)); }
            catch (Exception ex) { App.Log("[WARN] reply failed: " + ex.Message); }
        }

        private static Dictionary<string, object> Error(Exception ex)
        {
            // Unlike the pool-thread path, this does not single out UnauthorizedAccessException
            // and logs nothing.
            var app = ex as AppException;
            return new Dictionary<string, object>
            {
                { "code", app != null ? app.Code : "INTERNAL" },
                { "message", ex.Message },
            };
        }
    }
}
