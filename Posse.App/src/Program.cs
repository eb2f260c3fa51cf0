using System;
using System.Runtime.CompilerServices;
using Posse.App.Services;

namespace Posse.App
{
    /// <summary>
    /// Process entry: the command-line modes first, then the WPF application.
    ///   Posse.exe                 window (MainWindow reads --tray itself)
    ///   Posse.exe posse://...     window, with the link's code waiting for the page
    ///   Posse.exe --test-meta     startup.meta self-test on the console
    ///   Posse.exe --uninstall     uninstaller (--silent: no prompt, no dialogs)
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                bool silent = Has(args, "--silent");
                Boot.Silent = silent;
                DeepLink.Capture(args);
                if (Has(args, "--test-meta")) return MetaSelfTest.Run();
                if (Has(args, "--uninstall")) return Uninstaller.Run(silent);
                return RunApp();
            }
            catch (Exception ex)
            {
                Boot.Fatal(ex);
                return 1;
            }
        }

        private static bool Has(string[] args, string flag)
        {
            return Array.Exists(args, a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Kept apart from Main so the console modes run where no WPF is installed: a method
        /// that names a WPF type fails as a whole there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunApp()
        {
            return new App().Run();
        }
    }
}
