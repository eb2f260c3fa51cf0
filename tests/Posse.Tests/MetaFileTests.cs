/*
 * Tests MetaFileService on temporary game folders. Apply's hash matches Verify until the file
 * changes, and imported templates are checked and then used for new files. A file without the
 * closing tag is left unchanged, and line endings follow the existing file.
 */
using System.IO;
using Posse.App;
using Posse.App.Services;
using Xunit;

namespace Posse.Tests
{
    public class MetaFileTests
    {
        /// <summary>
        /// A minimal file body that ends right at the closing tag with no line break, so each test
        /// adds its own tail.
        /// </summary>
        private const string Body = "<CDataFileMgr__ContentsOfDataFileXml>\r\n <dataFiles />\r\n</CDataFileMgr__ContentsOfDataFileXml>";

        [Fact]
        public void SelfTestPasses()
        {
            Assert.Equal(0, MetaSelfTest.Run());
        }

        [Fact]
        public void VerifyMatchesApplyUntilTheFileChanges()
        {
            using (var d = new TempDir())
            {
                var meta = d.File("x64/data/startup.meta", Body + "OLD\r\n");
                var hash = MetaFileService.Apply(d.Path, "TOKEN42");
                var v = MetaFileService.Verify(d.Path);
                Assert.Equal(hash, v["hash"]);
                Assert.Equal("TOKEN42", v["token"]);
                // Clean holds because Apply leaves only the token and one line break after the
                // tag.
                Assert.True((bool)v["clean"]);

                File.AppendAllText(meta, "extra words\r\n");
                var changed = MetaFileService.Verify(d.Path);
                Assert.NotEqual(hash, changed["hash"]);
                Assert.False((bool)changed["clean"]);
            }
        }

        [Fact]
        public void ImportedTemplateIsCheckedAndUsedForAFreshFile()
        {
            using (var d = new TempDir())
            {
                // Only the opening tag is present, so Head finds no closing tag and the import is
                // refused.
                var bad = d.File("bad.meta", "<CDataFileMgr__ContentsOfDataFileXml>");
                Assert.Equal("TEMPLATE_INVALID", Assert.Throws<AppException>(() => MetaFileService.ImportTemplate(bad)).Code);

                // The comment before the body must survive while JUNK after the tag must not,
                // since only the head is kept.
                var good = d.File("good.meta", "<!-- imported -->" + Body + "JUNK\r\n");
                // The finally deletes the shared per-user template so later tests fall back to the
                // embedded one.
                try
                {
                    Assert.Equal(MetaFileService.TemplatePath, MetaFileService.ImportTemplate(good));
                    Directory.CreateDirectory(Path.Combine(d.Path, "x64", "data"));
                    MetaFileService.Apply(d.Path, "FRESH1");
                    Assert.Equal("<!-- imported -->" + Body + "FRESH1\r\n", File.ReadAllText(MetaFileService.MetaPath(d.Path)));
                }
                finally { File.Delete(MetaFileService.TemplatePath); }
            }
        }

        [Fact]
        public void ApplyLeavesAFileWithoutTheClosingTagAlone()
        {
            using (var d = new TempDir())
            {
                var meta = d.File("x64/data/startup.meta", "<CDataFileMgr__ContentsOfDataFileXml>\r\n");
                Assert.Equal("META_INVALID", Assert.Throws<AppException>(() => MetaFileService.Apply(d.Path, "T1")).Code);
                Assert.Equal("<CDataFileMgr__ContentsOfDataFileXml>\r\n", File.ReadAllText(meta));
                // An empty token is refused by the argument check before the file is even read.
                Assert.Throws<AppException>(() => MetaFileService.Apply(d.Path, ""));
            }
        }

        [Fact]
        public void LineBreaksFollowTheFile()
        {
            using (var d = new TempDir())
            {
                var meta = d.File("x64/data/startup.meta", Body + "OLD\n");
                MetaFileService.Apply(d.Path, "T2");
                Assert.Equal(Body + "T2\n", File.ReadAllText(meta));
                MetaFileService.Restore(d.Path);
                Assert.Equal(Body + "\n", File.ReadAllText(meta));

                File.WriteAllText(meta, Body);
                MetaFileService.Apply(d.Path, "T3");
                Assert.Equal(Body + "T3\r\n", File.ReadAllText(meta));
            }
        }
    }
}
