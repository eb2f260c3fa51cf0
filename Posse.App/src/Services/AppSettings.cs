/*
 * Plain data classes that SettingsStore turns into JSON and back. The property initializers give
 * the defaults for a new settings object and for any property that a stored file leaves out.
 */
using System.Collections.Generic;

namespace Posse.App.Services
{
    /// <summary>
    /// 安装记录：保存安装根目录、平台、版本证据与核验时间。
    /// </summary>
    public sealed class InstallRecord
    {
        public string Root { get; set; }
        public string Platform { get; set; }
        public string Evidence { get; set; }
        public string AppId { get; set; }
        public string VerifiedAt { get; set; }
    }

    /// <summary>
    /// 小而稳定的本地设置：主题、语言、所选目录、自启动与托盘行为、安装记录。
    /// </summary>
    public sealed class AppSettings
    {
        public string Theme { get; set; } = "dark";
        public string Lang { get; set; } = "zh";
        public string Selected { get; set; }
        public string TemplatePath { get; set; }
        public bool Autostart { get; set; }                // 随 Windows 登录自动启动
        public bool MinimizeToTray { get; set; } = true;   // 关窗缩到托盘
        /// <summary>
        /// Starts as an empty list, and Load replaces a null read from the file, so callers can add
        /// records without checking for null.
        /// </summary>
        public List<InstallRecord> Installs { get; set; } = new List<InstallRecord>();
    }
}
