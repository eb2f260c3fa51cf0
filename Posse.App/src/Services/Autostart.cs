/*
 * Turns start-at-login on or off by writing or deleting a "Posse" value under the current user's
 * Run key; its command starts this assembly's file with --tray.
 */
using System.Reflection;
using Microsoft.Win32;

namespace Posse.App.Services
{
    /// <summary>随 Windows 登录启动：HKCU 的 Run 项，以 --tray 启动到托盘。</summary>
    public static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void Apply(bool on)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) k.SetValue("Posse", "\"" + Assembly.GetExecutingAssembly().Location + "\" --tray");
                else k.DeleteValue("Posse", false);
            }
        }
    }
}
