using System;
using System.IO;
using System.Text;
using Posse.App.Services;

namespace Posse.App
{
    /// <summary>
    /// Self-test for the `x64/data/startup.meta` handling. Writes a sample file in a
    /// scratch directory, runs Inspect / Restore / Apply on it, and reports failures.
    ///
    /// Output goes to the console and a summary line to the file log via Boot.Log.
    /// </summary>
    internal static class MetaSelfTest
    {
        /// <summary>
        /// A minimal manifest holding only the root element and an empty dataFiles list. The token
        /// is written straight after the closing root tag.
        /// </summary>
        private const string Manifest =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
            "<CDataFileMgr__ContentsOfDataFileXml>\r\n" +
            " <dataFiles itemType=\"CDataFileMgr__DataFile\">\r\n" +
            " </dataFiles>\r\n" +
            "</CDataFileMgr__ContentsOfDataFileXml>";

        public static int Run()
        {
            int failures = 0;

            // Scratch folders go under the data root, or under the working directory when nothing
            // is writable. A six-hex-character random suffix keeps separate runs apart.
            string baseDir = AppPaths.Root ?? Directory.GetCurrentDirectory();
            string scratch = Path.Combine(baseDir, "metatest-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // The service calls take the scratch folder as the base and look inside x64\data, so
            // the sample file is placed there.
            string metaDir = Path.Combine(scratch, "x64", "data");
            Directory.CreateDirectory(metaDir);
            string metaPath = Path.Combine(metaDir, "startup.meta");

            // Sample file: the manifest followed by a token and a trailing newline.
            File.WriteAllText(metaPath,
                Manifest + "ORIGINAL99\r\n", new UTF8Encoding(false));

            Console.WriteLine("== Meta 回归测试 ==");

            // 1. Inspect before restore: the token should be readable.
            var before = MetaFileService.Inspect(scratch);
            // The steps share one file and run in order, each depending on the state the previous
            // step left.
            Assert(ref failures, "读取口令", before.Token == "ORIGINAL99", "token=" + before.Token);

            // 2. Restore: file should remain present, token should be null.
            MetaFileService.Restore(scratch);
            Assert(ref failures, "还原后文件仍存在", File.Exists(metaPath), "");
            var afterRestore = MetaFileService.Inspect(scratch);
            Assert(ref failures, "还原后无口令", afterRestore.Token == null, "token=" + (afterRestore.Token ?? "null"));

            // 3. After restore, the file must still parse as startup.meta (has its root node).
            var restoredContent = File.ReadAllText(metaPath);
            Assert(ref failures, "还原后内容仍含根节点",
                restoredContent.Contains("</CDataFileMgr__ContentsOfDataFileXml>"), "");

            // 4. Backup should have been written during the first Restore() that had a file to back up.
            Assert(ref failures, "还原后备份已生成", Directory.Exists(MetaFileService.BackupDir), "");

            // 5. Idempotency: Restore() on a file that's already clean must not throw.
            MetaFileService.Restore(scratch);
            // A second Restore on a file with no token must not throw and must leave it without a
            // token.
            Assert(ref failures, "重复还原不报错", MetaFileService.Inspect(scratch).Token == null, "");

            // 6. Apply writes the new token.
            MetaFileService.Apply(scratch, "NEWTOKEN1");
            var applied = MetaFileService.Inspect(scratch);
            Assert(ref failures, "写入口令", applied.Token == "NEWTOKEN1", "token=" + applied.Token);
            Assert(ref failures, "写入后干净", applied.Clean, "");
            // Round-trip must preserve the original trailing newline.
            Assert(ref failures, "保留结尾换行", applied.TailRaw == "NEWTOKEN1\r\n",
                "tail=" + BitConverter.ToString(Encoding.UTF8.GetBytes(applied.TailRaw ?? "")));

            // 7. Apply rejects a token that contains a space.
            try { MetaFileService.Apply(scratch, "BAD TOKEN"); Assert(ref failures, "拒绝含空格口令", false, ""); }
            catch (AppException) { Assert(ref failures, "拒绝含空格口令", true, ""); }

            // 8. Restore again removes the token.
            MetaFileService.Restore(scratch);
            Assert(ref failures, "再次还原", MetaFileService.Inspect(scratch).Token == null, "");

            // 9. Fresh-generate path: a directory with x64\data but no startup.meta
            //    should still yield an applied file after Apply (built from the embedded
            //    template).
            string scratch2 = Path.Combine(AppPaths.Root ?? Directory.GetCurrentDirectory(),
                "metafresh-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // Only the data folder is created, so Apply has no startup.meta to start from and must
            // build one.
            Directory.CreateDirectory(Path.Combine(scratch2, "x64", "data"));
            MetaFileService.Apply(scratch2, "FRESHTOK1");
            var fresh = MetaFileService.Inspect(scratch2);
            Assert(ref failures, "无文件时用内置模板生成", fresh.Exists && fresh.Token == "FRESHTOK1",
                "token=" + (fresh.Token ?? "null"));
            Assert(ref failures, "生成内容含根节点",
                File.ReadAllText(MetaFileService.MetaPath(scratch2)).Contains("</CDataFileMgr__ContentsOfDataFileXml>"), "");

            // Cleanup errors are ignored so they never count as failures. Only the two scratch
            // folders are deleted; anything under BackupDir stays.
            try { Directory.Delete(scratch2, true); } catch { }
            try { Directory.Delete(scratch, true); } catch { }

            Console.WriteLine(failures == 0 ? "全部通过" : (failures + " 项失败"));
            Boot.Log("[test-meta] failures=" + failures);
            // The exit code is 0 when every check passes and 1 otherwise. The failure count is
            // written to the console and the log.
            return failures == 0 ? 0 : 1;
        }

        private static void Assert(ref int failures, string name, bool ok, string detail = "")
        {
            // The detail text is printed only when it is non-empty.
            Console.WriteLine((ok ? "  [PASS] " : "  [FAIL] ") + name + (detail.Length == 0 ? "" : "  " + detail));
            if (!ok) failures++;
        }
    }
}
