/*
 * Finds game install roots from Steam libraries, Epic launcher manifests and a Rockstar registry
 * value. FindInstalls collects candidate paths from all three and keeps only those that contain
 * RDR2.exe. It normalizes and de-duplicates them case-insensitively, then asks PlatformDetector
 * which platform each root belongs to. IsWritable separately checks the x64\data folder that
 * MetaFileService writes into.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Posse.App.Services
{
    /// <summary>
    /// 查找游戏安装目录：Steam 库、Epic 清单、Rockstar 启动器注册表。根目录以 RDR2.exe 为准。
    /// </summary>
    public static class GameLocator
    {
        public static bool IsGameRoot(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(Path.Combine(path, "RDR2.exe"));
        }

        /// <summary>Whether x64\data, where startup.meta lives, can be written.</summary>
        public static bool IsWritable(string root)
        {
            var data = Path.Combine(root, "x64", "data");
            return Directory.Exists(data) && AppPaths.TryMakeWritable(data);
        }

        public static List<InstallRecord> FindInstalls()
        {
            // Each source is guarded on its own, so one failing source only drops its own roots.
            var candidates = new List<string>();
            try { candidates.AddRange(SteamRoots()); } catch (Exception ex) { Boot.Log("[detect] steam: " + ex.Message); }
            try { candidates.AddRange(EpicRoots()); } catch (Exception ex) { Boot.Log("[detect] epic: " + ex.Message); }
            try
            {
                // This WOW6432Node path is the 32-bit view of HKLM. A missing or non-string
                // InstallFolder adds null, which IsGameRoot later rejects.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Rockstar Games\Red Dead Redemption 2"))
                    if (k != null) candidates.Add(k.GetValue("InstallFolder") as string);
            }
            catch (Exception ex) { Boot.Log("[detect] rockstar: " + ex.Message); }

            var found = new List<InstallRecord>();
            foreach (var c in candidates)
            {
                if (!IsGameRoot(c)) continue;
                // Full path plus trimmed separators makes C:\Games\RDR2\ and C:\Games\RDR2 one
                // root. A folder reported by two sources is listed once, and the earlier source
                // (Steam, then Epic, then Rockstar) wins.
                var root = Path.GetFullPath(c).TrimEnd('\\', '/');
                if (found.Exists(i => string.Equals(i.Root, root, StringComparison.OrdinalIgnoreCase))) continue;
                var pf = PlatformDetector.Detect(root);
                found.Add(new InstallRecord
                {
                    Root = root,
                    Platform = pf.Key,
                    Evidence = pf.Evidence,
                    AppId = pf.AppId,
                    VerifiedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                });
            }
            return found;
        }

        /// <summary>
        /// As an iterator, this method reads the registry and files only when AddRange enumerates
        /// it, inside FindInstalls' try, so its exceptions are caught and logged there.
        /// </summary>
        private static IEnumerable<string> SteamRoots()
        {
            string steam;
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                steam = k == null ? null : k.GetValue("SteamPath") as string;
            if (string.IsNullOrEmpty(steam)) yield break;

            // The main Steam folder is always a library, and each "path" entry in
            // libraryfolders.vdf adds another. Doubled backslashes are collapsed, so D:\\Games in
            // the file becomes D:\Games.
            var libraries = new List<string> { steam };
            var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                    libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            foreach (var lib in libraries)
                yield return Path.Combine(lib, "steamapps", "common", "Red Dead Redemption 2");
        }

        private static IEnumerable<string> EpicRoots()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (!Directory.Exists(dir)) yield break;
            var json = new JavaScriptSerializer();
            foreach (var item in Directory.GetFiles(dir, "*.item"))
            {
                string location = null;
                // One malformed manifest is logged and skipped so the others still yield. The
                // yield stays outside the try because C# forbids yield return inside a try that
                // has a catch.
                try
                {
                    var m = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(item));
                    if (m != null && m.ContainsKey("InstallLocation")) location = m["InstallLocation"] as string;
                }
                catch (Exception ex) { Boot.Log("[detect] epic manifest " + item + ": " + ex.Message); }
                if (location != null) yield return location;
            }
        }
    }
}
