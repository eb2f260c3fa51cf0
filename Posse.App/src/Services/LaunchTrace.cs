/*
 * Starts a background task that, once a second for the given number of seconds, snapshots the
 * running game processes by id. It logs each id that appeared or vanished since the previous
 * snapshot. The first pass compares against an empty set, so processes already running are logged
 * as started after 0s.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Posse.App.Services
{
    /// <summary>
    /// 启动后在后台每秒看一次游戏进程，出现或退出都写进日志，启动失败时可以从日志里看出停在哪一步。
    /// </summary>
    public static class LaunchTrace
    {
        public static void Start(int seconds)
        {
            Task.Run(async () =>
            {
                var seen = new Dictionary<int, string>();
                for (int i = 0; i < seconds; i++)
                {
                    var now = new Dictionary<int, string>();
                    foreach (var name in ProcessWatcher.GameProcesses)
                        foreach (var p in Process.GetProcessesByName(name))
                            using (p) now[p.Id] = name;
                    foreach (var p in now)
                        if (!seen.ContainsKey(p.Key)) Boot.Log("[trace] " + p.Value + " started, pid " + p.Key + " after " + i + "s");
                    foreach (var p in seen)
                        if (!now.ContainsKey(p.Key)) Boot.Log("[trace] " + p.Value + " exited, pid " + p.Key + " after " + i + "s");
                    seen = now;
                    await Task.Delay(1000);
                }
            });
        }
    }
}
