using System;
using System.Threading;
using System.Web;

namespace Posse.App.Services
{
    /// <summary>
    /// posse:// 链接：安装器把它注册为 "Posse.exe" "%1"。链接里的口令（code 参数，或最后一段路径）
    /// 留给页面取一次。
    /// </summary>
    public static class DeepLink
    {
        private const string Scheme = "posse://";
        private static string _pending;

        public static void Capture(string[] args)
        {
            foreach (var a in args)
            {
                if (!a.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)) continue;
                var rest = a.Substring(Scheme.Length);
                int q = rest.IndexOf('?');
                var code = q < 0 ? null : HttpUtility.ParseQueryString(rest.Substring(q + 1))["code"];
                if (string.IsNullOrEmpty(code))
                {
                    var segments = (q < 0 ? rest : rest.Substring(0, q)).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (segments.Length > 0) code = Uri.UnescapeDataString(segments[segments.Length - 1]);
                }
                if (!string.IsNullOrEmpty(code)) _pending = code;
            }
        }

        /// <summary>The link's code once, then null.</summary>
        public static string TakePending()
        {
            // Reads and clears the slot in one atomic step, so two callers can never both get the
            // same code.
            return Interlocked.Exchange(ref _pending, null);
        }
    }
}
