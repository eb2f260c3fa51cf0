/*
 * Kills every process whose name is in ProcessWatcher.GameProcesses, waiting up to three seconds
 * for each. It returns how many Kill calls succeeded; a failure on one process is logged and
 * skipped.
 */
using System;
using System.Diagnostics;

namespace Posse.App.Services
{
    /// <summary>结束所有游戏进程（游戏本体和启动程序），返回结束了几个。</summary>
    public static class GameKiller
    {
        public static int KillAll()
        {
            int killed = 0;
            foreach (var name in ProcessWatcher.GameProcesses)
                foreach (var p in Process.GetProcessesByName(name))
                    using (p)
                    {
                        try
                        {
                            p.Kill();
                            // The count still rises when the process has not exited within the
                            // three-second wait.
                            p.WaitForExit(3000);
                            killed++;
                        }
                        catch (Exception ex) { Boot.Log("[kill] " + name + " " + p.Id + ": " + ex.Message); }
                    }
            Boot.Log("[kill] ended " + killed);
            return killed;
        }
    }
}
