/*
 * Tests update checks and downloads against a local HTTP server, settings persistence and log
 * rotation. The Server helper serves byte bodies by URL path. The tests feed it version JSON or
 * zip archives to see which releases Check returns and which downloads DownloadAndRestart refuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Posse.App;
using Posse.App.Services;
using Xunit;

namespace Posse.Tests
{
    public class UpdateSettingsLogTests
    {
        /// <summary>Answers every request on 127.0.0.1 with the body the test gives for its path.</summary>
        private sealed class Server : IDisposable
        {
            private readonly HttpListener _http = new HttpListener();
            public readonly string Url;
            public readonly Dictionary<string, byte[]> Bodies = new Dictionary<string, byte[]>();

            public Server()
            {
                // Binding to port 0 lets the OS choose a free port; the probe is stopped so
                // HttpListener can take that port for its prefix.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                _http.Prefixes.Add(Url);
                _http.Start();
                // Serves requests one at a time while listening; a path not in Bodies gets 404
                // with an empty body.
                Task.Run(() =>
                {
                    while (_http.IsListening)
                    {
                        var c = _http.GetContext();
                        byte[] body;
                        c.Response.StatusCode = Bodies.TryGetValue(c.Request.Url.AbsolutePath, out body) ? 200 : 404;
                        c.Response.OutputStream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
                        c.Response.Close();
                    }
                });
            }

            /// <summary>
            /// Sets the body for /v1/client/latest, the path that Check reads its release JSON
            /// from.
            /// </summary>
            public void Json(string json) { Bodies["/v1/client/latest"] = Encoding.UTF8.GetBytes(json); }

            public void Dispose() { try { _http.Stop(); } catch { } }
        }

        [Fact]
        public void CheckReturnsOnlyANewerRelease()
        {
            using (var s = new Server())
            {
                s.Json("{\"available\":true,\"version\":\"9.1.0\",\"url\":\"" + s.Url + "u.zip\",\"sha256\":\"ab\",\"size\":12,\"notes\":\"n\"}");
                var r = UpdateService.Check(s.Url, null);
                Assert.Equal("9.1.0", r.Version);
                Assert.Equal(s.Url + "u.zip", r.Url);
                Assert.Equal("ab", r.Sha256);
                Assert.Equal(12, r.Size);

                // A release with the app's own version is not newer, so Check returns null.
                s.Json("{\"available\":true,\"version\":\"" + UpdateService.CurrentVersion + "\",\"url\":\"x\"}");
                Assert.Null(UpdateService.Check(s.Url, null));
                // Here available is the string "true" rather than a boolean, and Check still
                // returns null.
                s.Json("{\"available\":\"true\",\"version\":\"9.1.0\",\"url\":\"x\"}");
                Assert.Null(UpdateService.Check(s.Url, null));
            }
        }

        private static byte[] Zip(string entry)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing
                // the archive is what writes the finished zip, so ToArray must come after that.
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(z.CreateEntry(entry).Open())) w.Write("exe");
                return ms.ToArray();
            }
        }

        [Fact]
        public void DownloadRefusesABadHashOrAZipWithoutTheApp()
        {
            using (var s = new Server())
            {
                s.Bodies["/good.zip"] = Zip("Posse.exe");
                s.Bodies["/nested.zip"] = Zip("Posse/Posse.exe");
                var badHash = new UpdateService.Release { Url = s.Url + "good.zip", Sha256 = new string('0', 64), Version = "9.0.0" };
                Assert.Contains("sha256", Assert.Throws<InvalidOperationException>(() => UpdateService.DownloadAndRestart(badHash)).Message);
                // This zip holds Posse.exe only under a Posse folder, and the refusal message must
                // name Posse.exe.
                var nested = new UpdateService.Release { Url = s.Url + "nested.zip", Sha256 = "x", Version = "9.0.0" };
                Assert.Contains("Posse.exe", Assert.Throws<InvalidOperationException>(() => UpdateService.DownloadAndRestart(nested)).Message);
            }
        }

        [Fact]
        public void SettingsSurviveSaveAndLoad()
        {
            // Works on the real per-user settings file and deletes it at the end.
            var store = SettingsStore.Load();
            store.Current.Theme = "light";
            store.Current.Lang = "en";
            store.Current.MinimizeToTray = false;
            // A list of InstallRecord must survive the round trip, not just the flat fields.
            store.Current.Installs = new List<InstallRecord> { new InstallRecord { Root = "/games/rdr2", Platform = "Epic", AppId = "E1" } };
            store.Save();

            var back = SettingsStore.Load().Current;
            Assert.Equal("light", back.Theme);
            Assert.Equal("en", back.Lang);
            Assert.False(back.MinimizeToTray);
            Assert.Equal("E1", Assert.Single(back.Installs).AppId);
            File.Delete(AppPaths.SettingsFile);
        }

        [Fact]
        public void LogStartsOverPastTwoMegabytes()
        {
            // Once the log is over two megabytes, the next Log call must move it to .old,
            // replacing the older file, and start a new log.
            var log = AppPaths.LogFile;
            Boot.Log("first");
            File.WriteAllText(log + ".old", "older");
            // 2 MiB plus one byte puts the log just past the limit; its size is recorded to
            // compare with .old afterwards.
            File.AppendAllText(log, new string('x', 2 * 1024 * 1024 + 1));
            var big = new FileInfo(log).Length;
            Boot.Log("after rotation");
            Assert.Equal(big, new FileInfo(log + ".old").Length);
            Assert.EndsWith("after rotation" + Environment.NewLine, File.ReadAllText(log));
            // Under 100 bytes shows the new log holds only the latest line.
            Assert.True(new FileInfo(log).Length < 100);
        }
    }
}
