using System;
using System.Diagnostics;
using System.IO;

namespace Posse.App.Services
{
    /// <summary>
    /// 启动游戏：Steam、Epic 走各自的启动器协议，Rockstar 版直接运行游戏目录里的启动程序。
    /// 失败不抛异常，返回失败的步骤和原因。
    /// </summary>
    public static class Launcher
    {
        public static Result Launch(string root, string platformKey)
        {
            if (!GameLocator.IsGameRoot(root))
                return Fail("check", "这个目录里没有 RDR2.exe，请重新选择游戏根目录");

            var detected = PlatformDetector.Detect(root);
            GamePlatform platform;
            // Parsing ignores case, so "steam" works. A null or unknown key, as in Launch(root,
            // null), falls back to the detected platform, which may be Unknown.
            if (!Enum.TryParse(platformKey, true, out platform))
                platform = (GamePlatform)Enum.Parse(typeof(GamePlatform), detected.Key);

            ProcessStartInfo start;
            switch (platform)
            {
                case GamePlatform.Steam:
                    start = new ProcessStartInfo("steam://rungameid/" + PlatformDetector.SteamAppId);
                    break;
                case GamePlatform.Epic:
                    // The Epic app id always comes from detection on disk, even when the platform
                    // was given by key.
                    if (string.IsNullOrEmpty(detected.AppId))
                        return Fail("platform", "没有在 .egstore 里找到 Epic 的游戏编号，请从 Epic 启动器启动一次游戏");
                    start = new ProcessStartInfo("com.epicgames.launcher://apps/" + detected.AppId + "?action=launch&silent=true");
                    break;
                // Rockstar and Unknown both land here: PlayRDR2.exe is preferred, and RDR2.exe,
                // already checked to exist, is the fallback.
                default:
                    var exe = Path.Combine(root, "PlayRDR2.exe");
                    if (!File.Exists(exe)) exe = Path.Combine(root, "RDR2.exe");
                    start = new ProcessStartInfo(exe) { WorkingDirectory = root };
                    break;
            }
            start.UseShellExecute = true;

            try
            {
                Process.Start(start);
                Boot.Log("[launch] " + platform + ": " + start.FileName);
                return new Result { Ok = true, Step = "start", Message = "已启动（" + platform + "）" };
            }
            catch (Exception ex)
            {
                Boot.Log("[launch] failed " + start.FileName + ": " + ex.Message);
                return Fail("start", "启动失败：" + ex.Message);
            }
        }

        private static Result Fail(string step, string message)
        {
            return new Result { Ok = false, Step = step, Message = message };
        }

        public sealed class Result
        {
            public bool Ok;
            public string Step, Message;
        }
    }
}
