/*
 * Round-trip tests against real per-user state. Saved credentials load back and are not stored as
 * plain text, a deep-link code is handed out once, and the autostart Run value is written and then
 * removed.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using Posse.App;
using Posse.App.Services;
using Xunit;

namespace Posse.Tests
{
    public class AccountShellTests
    {
        [Fact]
        public void CredentialsAreSavedEncryptedAndCleared()
        {
            CredentialStore.Save("rider@example.com", "s3cret-Pass");
            var loaded = CredentialStore.Load();
            Assert.Equal("rider@example.com", loaded["email"]);
            Assert.Equal("s3cret-Pass", loaded["password"]);
            var onDisk = File.ReadAllBytes(Path.Combine(AppPaths.Root, "credentials.bin"));
            // The password must not appear in the file's bytes read as UTF-8, as it would if the
            // JSON were stored unencrypted.
            Assert.DoesNotContain("s3cret-Pass", Encoding.UTF8.GetString(onDisk));
            CredentialStore.Clear();
            Assert.Null(CredentialStore.Load());
        }

        [Fact]
        public void DeepLinkCodeIsTakenOnce()
        {
            DeepLink.Capture(new[] { "--tray", "posse://join?code=ABC123" });
            Assert.Equal("ABC123", DeepLink.TakePending());
            Assert.Null(DeepLink.TakePending());
            DeepLink.Capture(new[] { "posse://lobby/Xy9/" });
            Assert.Equal("Xy9", DeepLink.TakePending());
        }

        [Fact]
        public void AutostartWritesAndRemovesTheRunValue()
        {
            // The finally removes the Run value even when the assertion fails, so no autostart
            // entry is left behind.
            try
            {
                Autostart.Apply(true);
                using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.EndsWith("Posse.exe\" --tray", (string)run.GetValue("Posse"));
            }
            finally { Autostart.Apply(false); }
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(run.GetValue("Posse"));
        }
    }
}
