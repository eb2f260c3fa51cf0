/*
 * Keeps one email and password pair in credentials.bin under AppPaths.Root. Save serializes a
 * two-key dictionary to JSON, encrypts the UTF-8 bytes for the current Windows user and overwrites
 * the file. Load reverses those steps, and Clear deletes the file. When AppPaths.Root is null,
 * every method leaves the disk alone and Load returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Posse.App.Services
{
    /// <summary>
    /// 保存的登录信息：加密（DPAPI，仅当前 Windows 用户可解）后放在用户数据目录。
    /// </summary>
    public static class CredentialStore
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private static string FilePath
        {
            // Null whenever AppPaths.Root is null; all three methods check for this before
            // touching the disk.
            get { return AppPaths.Root == null ? null : Path.Combine(AppPaths.Root, "credentials.bin"); }
        }

        public static void Save(string email, string password)
        {
            if (FilePath == null) return;
            var plain = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object>
            {
                { "email", email }, { "password", password },
            }));
            File.WriteAllBytes(FilePath, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        }

        /// <summary>{ email, password }, or null when nothing is saved or it cannot be read.</summary>
        public static Dictionary<string, object> Load()
        {
            try
            {
                if (FilePath == null || !File.Exists(FilePath)) return null;
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
                return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(plain));
            }
            catch (Exception ex)
            {
                // Any failure, such as a file that DPAPI cannot unprotect for this user or text
                // that is not the expected JSON, is logged and treated as nothing saved.
                Boot.Log("[WARN] credentials unreadable: " + ex.Message);
                return null;
            }
        }

        public static void Clear()
        {
            if (FilePath != null && File.Exists(FilePath)) File.Delete(FilePath);
        }
    }
}
