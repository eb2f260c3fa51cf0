/*
 * Tests game discovery, platform detection, launching and killing with temporary folders and real
 * processes. They set a real registry value, run a shell script named PlayRDR2.exe, and run a copy
 * of /bin/sleep named RDR2.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Posse.App.Services;
using Xunit;

namespace Posse.Tests
{
    public class GameTests
    {
        [Fact]
        public void FindsASteamLibraryNamedInTheRegistry()
        {
            using (var d = new TempDir())
            using (var steam = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
            {
                // The current SteamPath is saved so the finally can restore it, or delete it if
                // there was none.
                var before = steam.GetValue("SteamPath");
                var library = Path.Combine(d.Path, "lib");
                var root = Path.Combine(library, "steamapps", "common", "Red Dead Redemption 2");
                // The library folder is named in a "path" entry, and its tab separators match the
                // \s+ in GameLocator's pattern.
                d.File("steam/steamapps/libraryfolders.vdf", "\"libraryfolders\"\n{\n \"1\"\n {\n  \"path\"\t\t\"" + library + "\"\n }\n}\n");
                d.File(Path.Combine(root, "RDR2.exe"), "");
                d.File(Path.Combine(root, "steam_api64.dll"), "");
                try
                {
                    steam.SetValue("SteamPath", Path.Combine(d.Path, "steam"));
                    // The exact == match relies on FindInstalls returning the root with no
                    // trailing separator and unchanged by GetFullPath.
                    var found = GameLocator.FindInstalls().Find(i => i.Root == root);
                    Assert.NotNull(found);
                    Assert.Equal("Steam", found.Platform);
                    Assert.Equal("1174180", found.AppId);
                }
                finally
                {
                    if (before == null) steam.DeleteValue("SteamPath", false);
                    else steam.SetValue("SteamPath", before);
                }
            }
        }

        [Fact]
        public void DetectTellsEpicFromUnknown()
        {
            using (var d = new TempDir())
            {
                d.File("epic/.egstore/A1B2.mancpn", "{\"FormatVersion\": 0, \"AppName\": \"EpicGameName\"}");
                var epic = PlatformDetector.Detect(Path.Combine(d.Path, "epic"));
                Assert.Equal("Epic", epic.Key);
                Assert.Equal("EpicGameName", epic.AppId);
                Assert.Equal("Unknown", PlatformDetector.Detect(d.Path).Key);
            }
        }

        [Fact]
        public void LaunchStartsTheRockstarLauncher()
        {
            using (var d = new TempDir())
            {
                // The empty folder has no RDR2.exe, so Launch stops at the "check" step before
                // starting anything.
                var noGame = Launcher.Launch(d.Path, null);
                Assert.False(noGame.Ok);
                Assert.Equal("check", noGame.Step);

                d.File("RDR2.exe", "");
                // The script creates a file named started in its working directory. Launch sets
                // that directory to root, so the marker shows the right executable ran there.
                var play = d.File("PlayRDR2.exe", "#!/bin/sh\ntouch started\n");
                Process.Start("chmod", "+x \"" + play + "\"").WaitForExit();
                var r = Launcher.Launch(d.Path, "Rockstar");
                Assert.True(r.Ok, r.Message);
                var marker = Path.Combine(d.Path, "started");
                // Polls up to 50 times at 100 ms, about five seconds, for the marker.
                for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
                Assert.True(File.Exists(marker));
            }
        }

        [Fact]
        public void KillAllEndsARunningGame()
        {
            using (var d = new TempDir())
            {
                var exe = Path.Combine(d.Path, "RDR2");
                File.Copy("/bin/sleep", exe);
                Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
                // The process takes its name from the file name RDR2, so both ProcessWatcher and
                // GameKiller treat it as the game; 300 ms gives it time to appear.
                using (var game = Process.Start(exe, "60"))
                {
                    Thread.Sleep(300);
                    Assert.True(ProcessWatcher.IsCoreGameRunning());
                    Assert.True(ProcessWatcher.IsGameRunning());
                    Assert.Equal(1, GameKiller.KillAll());
                    Assert.False(ProcessWatcher.IsCoreGameRunning());
                }
            }
        }
    }
}
