using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Resources;

namespace Runtime
{
    /// <summary>One template file under the templates folder; Category is its first folder.</summary>
    internal sealed class TemplateFile
    {
        public string RelativePath = StringResources.B();
        public string FullPath = StringResources.B();
        public string Category = StringResources.B();
    }

    internal sealed class PackResult
    {
        public byte[] Package;
        public readonly List<string> InstalledNames = new List<string>();
        public readonly List<string> Notes = new List<string>();
        public readonly List<string> Errors = new List<string>();
    }

    /// <summary>One file of a package, checked against the templates folder it would go to.</summary>
    internal sealed class ImportEntry
    {
        public string TargetName = StringResources.B();
        public string TargetPath = StringResources.B();
        public byte[] Data;
        /// <summary>A safe path below the templates folder whose content differs from what is there.</summary>
        public bool NeedsWrite;
        public bool TargetExists;
    }

    internal sealed class ImportSummary
    {
        public int CreatedCount;
        public int ReplacedCount;
        public int SkippedCount;
        public int FailedCount;
        public readonly List<string> Messages = new List<string>();
    }

    /// <summary>Export of the templates folder as one zip package, and its import.</summary>
    internal static class TemplateText
    {
        internal static List<TemplateFile> GatherTemplateFiles(string root)
        {
            List<TemplateFile> files = new List<TemplateFile>();
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return files;
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string path in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
            {
                string relative = path.Substring(full.Length).Replace(Path.DirectorySeparatorChar, '/');
                int slash = relative.IndexOf('/');
                files.Add(new TemplateFile { RelativePath = relative, FullPath = path, Category = slash > 0 ? relative.Substring(0, slash) : StringResources.B() });
            }
            files.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));
            return files;
        }

        /// <summary>Zips the files; a file that cannot be read is left out and named in Errors.</summary>
        internal static PackResult BuildPackage(List<TemplateFile> entries, DateTime now)
        {
            PackResult result = new PackResult();
            using (MemoryStream buffer = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (TemplateFile file in entries)
                    {
                        try
                        {
                            byte[] data = File.ReadAllBytes(file.FullPath);
                            ZipArchiveEntry entry = zip.CreateEntry(file.RelativePath);
                            entry.LastWriteTime = now;
                            using (Stream s = entry.Open()) s.Write(data, 0, data.Length);
                            result.InstalledNames.Add(file.RelativePath);
                        }
                        catch (Exception ex)
                        {
                            result.Errors.Add(file.RelativePath + StringResources.LP() + ex.Message);
                        }
                    }
                }
                result.Package = buffer.ToArray();
            }
            return result;
        }

        /// <summary>Reads a package (throws when it is no zip) and checks each file against the templates folder.</summary>
        internal static List<ImportEntry> ReadPackageEntries(byte[] package, string root)
        {
            List<ImportEntry> entries = new List<ImportEntry>();
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry zipEntry in zip.Entries)
                {
                    if (zipEntry.FullName.EndsWith("/")) continue;
                    ImportEntry entry = new ImportEntry { TargetName = zipEntry.FullName };
                    using (Stream s = zipEntry.Open())
                    using (MemoryStream data = new MemoryStream())
                    {
                        s.CopyTo(data);
                        entry.Data = data.ToArray();
                    }
                    string target = Path.GetFullPath(Path.Combine(full, zipEntry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // Entries that would land outside the templates folder are never written.
                    if (target.StartsWith(full, StringComparison.OrdinalIgnoreCase) && entry.Data.Length > 0)
                    {
                        entry.TargetPath = target;
                        entry.TargetExists = File.Exists(target);
                        entry.NeedsWrite = !entry.TargetExists || !File.ReadAllBytes(target).SequenceEqual(entry.Data);
                    }
                    entries.Add(entry);
                }
            }
            return entries;
        }

        /// <summary>Writes the entries that need it; existing templates are replaced only when overwrite is set.</summary>
        internal static ImportSummary InstallEntries(List<ImportEntry> entries, bool overwrite)
        {
            ImportSummary summary = new ImportSummary();
            foreach (ImportEntry entry in entries)
            {
                if (!entry.NeedsWrite) continue;
                if (entry.TargetExists && !overwrite) { summary.SkippedCount++; continue; }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(entry.TargetPath));
                    File.WriteAllBytes(entry.TargetPath, entry.Data);
                    if (entry.TargetExists) summary.ReplacedCount++; else summary.CreatedCount++;
                    summary.Messages.Add(entry.TargetName);
                }
                catch (Exception ex)
                {
                    summary.FailedCount++;
                    summary.Messages.Add(entry.TargetName + StringResources.LP() + ex.Message);
                }
            }
            return summary;
        }
    }

    /// <summary>The platform's saved workspaces (one file each in the workspaces folder).</summary>
    internal static class TemplateFiles
    {
        internal static List<string> ListTemplateNames(string dir)
        {
            List<string> names = new List<string>();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return names;
            foreach (string f in Directory.GetFiles(dir, "*" + StringResources.aHD())) names.Add(Path.GetFileNameWithoutExtension(f));
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>The workspace saved last (the one the platform has open), or null when there is none.</summary>
        internal static string FindTemplateName(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            string newest = null;
            DateTime newestTime = DateTime.MinValue;
            foreach (string f in Directory.GetFiles(dir, "*" + StringResources.aHD()))
            {
                DateTime t = File.GetLastWriteTimeUtc(f);
                if (newest == null || t > newestTime) { newest = f; newestTime = t; }
            }
            return newest != null ? Path.GetFileNameWithoutExtension(newest) : null;
        }

        /// <summary>The number of windows the workspace file holds (the children of its root element).</summary>
        internal static string DescribeTemplate(string xml)
        {
            XDocument doc = XDocument.Parse(xml);
            return doc.Root == null ? StringResources.B() : doc.Root.Elements().Count().ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
