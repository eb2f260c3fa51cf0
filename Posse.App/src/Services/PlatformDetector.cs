/*
 * Classifies an install root by the first marker found: steam_api64.dll means Steam, an .egstore
 * folder means Epic, PlayRDR2.exe means Rockstar, and anything else is Unknown. Result stores the
 * platform as its enum name, together with the marker as evidence and an app id where one is
 * known.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Posse.App.Services
{
    /// <summary>
    /// 从游戏目录里的文件判断是哪个平台的版本：Steam、Epic 或 Rockstar 启动器。
    /// </summary>
    public static class PlatformDetector
    {
        public const string SteamAppId = "1174180";

        public static Result Detect(string root)
        {
            if (File.Exists(Path.Combine(root, "steam_api64.dll")))
                return new Result(GamePlatform.Steam, "steam_api64.dll", SteamAppId);

            var egstore = Path.Combine(root, ".egstore");
            if (Directory.Exists(egstore))
                return new Result(GamePlatform.Epic, ".egstore", EpicAppName(egstore));

            if (File.Exists(Path.Combine(root, "PlayRDR2.exe")))
                return new Result(GamePlatform.Rockstar, "PlayRDR2.exe", null);

            return new Result(GamePlatform.Unknown, null, null);
        }

        /// <summary>The AppName that the launcher wrote into the folder's .mancpn manifests.</summary>
        private static string EpicAppName(string egstore)
        {
            // Returns AppName from the first .mancpn file, in GetFiles order, whose text matches;
            // null when none does.
            foreach (var f in Directory.GetFiles(egstore, "*.mancpn"))
            {
                var m = Regex.Match(File.ReadAllText(f), "\"AppName\"\\s*:\\s*\"([^\"]+)\"");
                if (m.Success) return m.Groups[1].Value;
            }
            return null;
        }

        public sealed class Result
        {
            public readonly string Key, Evidence, AppId;

            public Result(GamePlatform platform, string evidence, string appId)
            {
                Key = platform.ToString();
                Evidence = evidence;
                AppId = appId;
            }
        }
    }
}
