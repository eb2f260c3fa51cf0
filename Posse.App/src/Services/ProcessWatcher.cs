/*
 * Checks by process name whether the game itself (RDR2) or any game process is running.
 * GameProcesses also drives GameKiller and LaunchTrace, and index 0 must stay the game itself.
 */
using System.Diagnostics;

namespace Posse.App.Services
{
    /// <summary>游戏进程是否在运行：RDR2 是游戏本体，PlayRDR2 是它的启动程序。</summary>
    public static class ProcessWatcher
    {
        internal static readonly string[] GameProcesses = { "RDR2", "PlayRDR2" };

        public static bool IsCoreGameRunning()
        {
            return Running(GameProcesses[0]);
        }

        public static bool IsGameRunning()
        {
            foreach (var name in GameProcesses)
                if (Running(name)) return true;
            return false;
        }

        private static bool Running(string name)
        {
            var found = Process.GetProcessesByName(name);
            // Only the count matters, so each Process handle is disposed right away.
            foreach (var p in found) p.Dispose();
            return found.Length > 0;
        }
    }
}
