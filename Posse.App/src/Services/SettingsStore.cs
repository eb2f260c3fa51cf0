/*
 * Loads AppSettings once through Load from the JSON file at AppPaths.SettingsFile, keeps it in
 * Current, and writes the whole object back on Save. A missing file or unreadable JSON leaves the
 * defaults in place. If reading the path throws, FilePath stays null, the store keeps settings in
 * memory only, and Save returns without writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Posse.App.Services
{
    /// <summary>最小设置存储：读失败给默认值，写失败只记日志。</summary>
    public sealed class SettingsStore
    {
        /// <summary>
        /// Shared by Load and Save, so the length limit applies both when reading and when writing
        /// the settings text.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };

        public string FilePath { get; private set; }
        public AppSettings Current { get; private set; }

        /// <summary>
        /// Private so that instances come only from Load, which always sets Current before
        /// returning.
        /// </summary>
        private SettingsStore() { }

        public static SettingsStore Load()
        {
            var s = new SettingsStore { Current = new AppSettings() };
            try
            {
                s.FilePath = AppPaths.SettingsFile;
                if (s.FilePath != null && File.Exists(s.FilePath))
                {
                    var loaded = Json.Deserialize<AppSettings>(File.ReadAllText(s.FilePath));
                    if (loaded != null) s.Current = loaded;
                }
            }
            catch (Exception ex) { Boot.Log("[WARN] settings load failed: " + ex.Message); }
            // A file containing "Installs": null would otherwise leave the list null after
            // deserializing.
            s.Current.Installs = s.Current.Installs ?? new List<InstallRecord>();
            Boot.Log("settings at " + (s.FilePath ?? "(memory only)"));
            return s;
        }

        public void Save()
        {
            if (FilePath == null) return;
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, Json.Serialize(Current));
            }
            catch (Exception ex) { Boot.Log("[WARN] settings save failed: " + ex.Message); }
        }
    }
}
