using System;
using System.Collections.Generic;
using System.IO;
using Runtime;
using Xunit;

namespace VelneFen.Tests.Runtime
{
    public class TemplatePackageTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "vf-tpl-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        private string Write(string dir, string relative, string text)
        {
            string path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ExportedPackageInstallsElsewhereAndReplacesOnlyWhenAsked()
        {
            // As TemplatePanel exports the templates folder and imports a package into another.
            string source = Path.Combine(root, "a"), target = Path.Combine(root, "b");
            Write(source, "Indicator/Fast.xml", "<fast/>");
            Write(source, "Chart/Night.xml", "<night/>");
            List<TemplateFile> files = TemplateText.GatherTemplateFiles(source);
            Assert.Equal(new[] { "Chart", "Indicator" }, files.ConvertAll(f => f.Category).ToArray());
            PackResult pack = TemplateText.BuildPackage(files, DateTime.Now);
            Assert.Equal(2, pack.InstalledNames.Count);
            Assert.Empty(pack.Errors);

            string existing = Write(target, "Chart/Night.xml", "<mine/>");
            List<ImportEntry> entries = TemplateText.ReadPackageEntries(pack.Package, target);
            Assert.All(entries, e => Assert.True(e.NeedsWrite));
            Assert.Single(entries.FindAll(e => e.TargetExists));

            ImportSummary kept = TemplateText.InstallEntries(entries, false);
            Assert.Equal(1, kept.CreatedCount);
            Assert.Equal(1, kept.SkippedCount);
            Assert.Equal("<mine/>", File.ReadAllText(existing));
            ImportSummary replaced = TemplateText.InstallEntries(TemplateText.ReadPackageEntries(pack.Package, target), true);
            Assert.Equal(1, replaced.ReplacedCount);
            Assert.Equal("<night/>", File.ReadAllText(existing));
            Assert.Throws<InvalidDataException>(() => TemplateText.ReadPackageEntries(new byte[] { 1, 2, 3 }, target));
        }
    }
}
