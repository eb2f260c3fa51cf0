using System;
using System.Collections.Generic;
using System.IO;

namespace Posse.App
{
    /// <summary>
    /// Where Posse keeps its per-user data (logs, settings, backups, WebView2 cache).
    ///
    /// The first candidate folder that the current user can write to is used, and a
    /// write failure never propagates: when nothing is writable the paths are null
    /// and callers carry on without them.
    /// </summary>
    public static class AppPaths
    {
        /// <summary>
        /// Resolution happens at most once per process. A null result is cached the same way as a
        /// real path.
        /// </summary>
        private static bool _resolved;
        private static string _root;

        /// <summary>Root directory for all per-user data, or null when nothing is writable.</summary>
        public static string Root
        {
            get
            {
                if (!_resolved) Resolve();
                return _root;
            }
        }

        /// <summary>posse.log lives here.</summary>
        public static string LogsDir
        {
            // Every derived path is null exactly when Root is null. For example, Root
            // "...\Roaming\Posse" gives LogFile "...\Roaming\Posse\logs\posse.log".
            get { return Root == null ? null : Path.Combine(Root, "logs"); }
        }

        /// <summary>posse.log full path.</summary>
        public static string LogFile
        {
            get { return LogsDir == null ? null : Path.Combine(LogsDir, "posse.log"); }
        }

        /// <summary>settings.json full path (per-user, never in the install folder).</summary>
        public static string SettingsFile
        {
            get { return Root == null ? null : Path.Combine(Root, "settings.json"); }
        }

        /// <summary>backups root.</summary>
        public static string BackupsDir
        {
            get { return Root == null ? null : Path.Combine(Root, "backups"); }
        }

        /// <summary>templates root.</summary>
        public static string TemplatesDir
        {
            get { return Root == null ? null : Path.Combine(Root, "templates"); }
        }

        /// <summary>WebView2 user data folder.</summary>
        public static string WebView2Dir
        {
            get { return Root == null ? null : Path.Combine(Root, "WebView2"); }
        }

        /// <summary>Candidate root directories, best-first. Each is probed until one is
        /// writable by the current user.</summary>
        public static IEnumerable<string> Candidates()
        {
            // Each lookup is guarded separately, so a failing source only drops its own candidate.
            // Null or empty results are skipped below.
            string appData = null, localAppData = null, temp = null, exeDir = null;
            try { appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } catch { }
            try { localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } catch { }
            try { temp = Path.GetTempPath(); } catch { }
            try { exeDir = AppDomain.CurrentDomain.BaseDirectory; } catch { }

            // 1) %APPDATA%\Posse
            if (!string.IsNullOrEmpty(appData)) yield return Path.Combine(appData, "Posse");
            // 2) %LOCALAPPDATA%\Posse
            if (!string.IsNullOrEmpty(localAppData)) yield return Path.Combine(localAppData, "Posse");
            // 3) %TEMP%\Posse
            if (!string.IsNullOrEmpty(temp)) yield return Path.Combine(temp, "Posse");
            // 4) <install>\data
            if (!string.IsNullOrEmpty(exeDir)) yield return Path.Combine(exeDir, "data");
        }

        /// <summary>True if <paramref name="dir"/> can be created and a file written there.</summary>
        public static bool TryMakeWritable(string dir)
        {
            // The directory is created as a side effect even when the later write fails. The probe
            // file is deleted only after a successful write.
            if (string.IsNullOrEmpty(dir)) return false;
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".posse.write-test");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        private static void Resolve()
        {
            // Set before probing, so a failed search is not repeated on every access to Root.
            _resolved = true;
            foreach (var c in Candidates())
            {
                // The order of Candidates() decides the root. The first writable one wins, and
                // later candidates are never probed or created.
                if (TryMakeWritable(c))
                {
                    _root = c;
                    // One-time migration: if a settings.json exists in the former
                    // "Campfire" folder beside the new root and the new one doesn't,
                    // copy it across instead of silently resetting everything.
                    MigrateLegacy(c);
                    return;
                }
            }
            // Nothing writable at all — leave null; callers must tolerate no-logs.
            _root = null;
        }

        private static void MigrateLegacy(string target)
        {
            try
            {
                string newSettings = Path.Combine(target, "settings.json");
                // An existing settings.json is never overwritten. Because overwrite is false, the
                // copy throws if a file appears in the meantime, and the catch swallows that.
                if (File.Exists(newSettings)) return;
                // The legacy folder is a sibling of the chosen root. For "%APPDATA%\Posse" it is
                // "%APPDATA%\Campfire\settings.json".
                string installParent = Path.GetDirectoryName(target);
                if (string.IsNullOrEmpty(installParent)) return;
                string oldSettings = Path.Combine(Path.Combine(installParent, "Campfire"), "settings.json");
                if (!File.Exists(oldSettings)) return;
                File.Copy(oldSettings, newSettings, false);
            }
            catch { }
        }

        /// <summary>Which candidate locations are writable right now, for diagnostics.</summary>
        public static List<KeyValuePair<string, bool>> ProbeAll()
        {
            // Unlike Resolve, this probes every candidate, so each writable one has its directory
            // created.
            var result = new List<KeyValuePair<string, bool>>();
            foreach (var c in Candidates())
                result.Add(new KeyValuePair<string, bool>(c, TryMakeWritable(c)));
            return result;
        }
    }
}
