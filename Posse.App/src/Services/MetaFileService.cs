/*
 * Reads and writes a token kept as one line after the last root closing tag in
 * x64\data\startup.meta. Head cuts the text at that tag, and Inspect, Apply, Restore and
 * ImportTemplate all build on it. Apply and Restore back up an existing file first, write UTF-8
 * without a BOM and reuse the file's own line ending. When the file is missing, Apply builds it
 * from the imported template or else from the embedded resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Posse.App.Services
{
    /// <summary>
    /// 口令读写：x64\data\startup.meta 的根节点闭合标签之后的一行文字就是战局口令，
    /// 口令相同的朋友进入同一个战局。改动前先备份到 BackupDir。
    /// </summary>
    public static class MetaFileService
    {
        private const string CloseTag = "</CDataFileMgr__ContentsOfDataFileXml>";
        private static readonly UTF8Encoding NoBom = new UTF8Encoding(false);

        public static string BackupDir
        {
            get { return AppPaths.BackupsDir; }
        }

        /// <summary>Imported template, or null when no per-user folder is writable.</summary>
        public static string TemplatePath
        {
            get { return AppPaths.TemplatesDir == null ? null : Path.Combine(AppPaths.TemplatesDir, "startup.meta"); }
        }

        public static bool HasTemplate
        {
            get { return TemplatePath != null && File.Exists(TemplatePath); }
        }

        public static string MetaPath(string root)
        {
            return Path.Combine(root, "x64", "data", "startup.meta");
        }

        public static MetaState Inspect(string root)
        {
            var s = new MetaState { Path = MetaPath(root) };
            // A missing file returns Exists false with every other field at its default. A file
            // without the tag returns Exists true, no token and Clean false.
            if (!File.Exists(s.Path)) return s;
            s.Exists = true;
            var text = File.ReadAllText(s.Path);
            var head = Head(text);
            if (head == null) return s;
            s.TailRaw = text.Substring(head.Length);
            var token = s.TailRaw.Trim();
            s.Token = token.Length == 0 ? null : token;
            // After the tag: line breaks, at most one token without white space, line breaks.
            s.Clean = Regex.IsMatch(s.TailRaw, @"^[\r\n]*(\S+)?[\r\n]*$");
            return s;
        }

        /// <summary>Writes the token after the closing tag and returns the file's SHA-256.</summary>
        public static string Apply(string root, string token)
        {
            // Rejecting all whitespace keeps the token one line that Inspect reads back whole.
            if (string.IsNullOrEmpty(token) || Regex.IsMatch(token, @"\s"))
                throw new AppException("TOKEN_INVALID", "口令不能为空，也不能含空格或换行");
            var path = MetaPath(root);
            bool exists = File.Exists(path);
            string text;
            // Source order: the existing file, then a template if the x64\data folder exists; with
            // no data folder there is nothing to write into.
            if (exists)
                text = File.ReadAllText(path);
            else if (Directory.Exists(Path.GetDirectoryName(path)))
                text = HasTemplate ? File.ReadAllText(TemplatePath) : EmbeddedTemplate();
            else
                throw new AppException("META_MISSING", "游戏目录里没有 x64\\data 文件夹：" + root);

            var head = Head(text);
            // Checked before any backup or write, so a file without the closing tag stays
            // untouched.
            if (head == null)
                throw new AppException("META_INVALID", "startup.meta 缺少根节点闭合标签，已保持原样：" + path);
            if (exists) Backup(path);
            var lineEnd = LineEnd(text);
            // Everything after the tag is replaced. The old line ending is reused, or \r\n when
            // there was none: Body+"OLD\n" becomes Body+"T2\n", and a bare Body becomes
            // Body+"T3\r\n".
            File.WriteAllText(path, head + token + (lineEnd.Length == 0 ? "\r\n" : lineEnd), NoBom);
            return UpdateService.Sha256Of(path);
        }

        /// <summary>Removes the token and keeps the file's final line break.</summary>
        public static void Restore(string root)
        {
            var path = MetaPath(root);
            if (!File.Exists(path)) return;
            var text = File.ReadAllText(path);
            var head = Head(text);
            // Nothing to do when the tag is missing or only whitespace follows it, so no backup is
            // made either.
            if (head == null || text.Substring(head.Length).Trim().Length == 0) return;
            Backup(path);
            // Drops the token but keeps the line break it ended with, as read from the current
            // text.
            File.WriteAllText(path, head + LineEnd(text), NoBom);
        }

        public static string ImportTemplate(string path)
        {
            var head = Head(File.ReadAllText(path));
            if (head == null)
                throw new AppException("TEMPLATE_INVALID", "这个文件不是 startup.meta（缺少根节点闭合标签）");
            Directory.CreateDirectory(Path.GetDirectoryName(TemplatePath));
            // Only the head is stored, so any token after the tag in the imported file is dropped.
            File.WriteAllText(TemplatePath, head, NoBom);
            return TemplatePath;
        }

        public static Dictionary<string, object> Verify(string root)
        {
            var s = Inspect(root);
            return new Dictionary<string, object>
            {
                { "exists", s.Exists },
                { "token", s.Token },
                { "clean", s.Clean },
                { "hash", s.Exists ? UpdateService.Sha256Of(s.Path) : null },
            };
        }

        /// <summary>Everything up to and including the last closing tag, or null without one.</summary>
        private static string Head(string text)
        {
            int end = text.LastIndexOf(CloseTag, StringComparison.Ordinal);
            // LastIndexOf means an earlier copy of the tag cannot cut the file short; the result
            // includes the tag itself.
            return end < 0 ? null : text.Substring(0, end + CloseTag.Length);
        }

        private static string LineEnd(string text)
        {
            return text.EndsWith("\r\n") ? "\r\n" : text.EndsWith("\n") ? "\n" : "";
        }

        private static void Backup(string path)
        {
            var dir = BackupDir;
            if (dir == null) return;
            Directory.CreateDirectory(dir);
            // A millisecond timestamp plus six hex characters of a new GUID keep two backups
            // apart; File.Copy would throw if the target already existed.
            File.Copy(path, Path.Combine(dir, "startup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")
                + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".meta"));
        }

        private static string EmbeddedTemplate()
        {
            using (var s = typeof(MetaFileService).Assembly.GetManifestResourceStream("startup.meta"))
            using (var r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd();
        }

        public sealed class MetaState
        {
            public bool Exists, Clean;
            public string Path, Token, TailRaw;
        }
    }
}
