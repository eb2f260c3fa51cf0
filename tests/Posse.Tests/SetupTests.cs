/*
 * Tests the installer and diagnostics. A silent install into a temp folder unpacks the app and its
 * web files, and the installer's language choice is merged into existing settings. Diagnostics.Run
 * reports whether the directory and file writes succeeded.
 */
using System;
using System.IO;
using Posse.App;
using Posse.App.Services;
using Posse.Setup;
using Xunit;

namespace Posse.Tests
{
    public class SetupTests
    {
        [Fact]
        public void SilentInstallUnpacksTheApp()
        {
            using (var d = new TempDir())
            {
                string log;
                Installer.Install(d.Path, false, out log);
                Assert.True(File.Exists(Path.Combine(d.Path, "Posse.exe")));
                Assert.True(File.Exists(Path.Combine(d.Path, "web", "index.html")));
                // The log must record the failed start menu shortcut and still end with OK, so
                // that failure does not stop the install.
                Assert.Contains("start menu shortcut FAILED", log);
                Assert.EndsWith("OK", log.TrimEnd());
            }
        }

        [Fact]
        public void InstallerLanguageReachesTheAppSettings()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Posse", "settings.json");
            Assert.Equal(path, AppPaths.SettingsFile);
            // Seeds other values so the test can check that WriteLang changes only Lang and keeps
            // Theme and MinimizeToTray.
            File.WriteAllText(path, "{\"Theme\":\"light\",\"Lang\":\"zh\",\"MinimizeToTray\":false}");
            Installer.WriteLang("en");
            var s = SettingsStore.Load().Current;
            Assert.Equal("en", s.Lang);
            Assert.Equal("light", s.Theme);
            Assert.False(s.MinimizeToTray);
        }

        [Fact]
        public void DiagnosticsReportsTheWriteTest()
        {
            using (var d = new TempDir())
            {
                var target = Path.Combine(d.Path, "target");
                var kept = d.File("target/keep.txt", "mine");
                var report = Diagnostics.Run(target);
                Assert.Contains("【目标目录】" + target + Environment.NewLine + "  建目录: 成功" + Environment.NewLine + "  写文件: 成功", report);
                Assert.True(File.Exists(kept));

                // A directory cannot be created under an existing file, which gives a predictable
                // "建目录: 失败" line.
                var blocked = Path.Combine(kept, "sub");
                Assert.Contains("【目标目录】" + blocked + Environment.NewLine + "  建目录: 失败", Diagnostics.Run(blocked));
            }
        }
    }
}
