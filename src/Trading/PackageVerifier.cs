/*
 * Checks a downloaded package against a ChangeNote before its module is used. The package size
 * must equal note.SortKey, and its SHA-256 hex string must equal note.Category. The zip entries
 * must all have allowed names, with no duplicates, and must include a module entry of at least
 * 1024 bytes. The module is then written into the staging directory, and its assembly name and
 * version are compared with the expected values. VerifyPackage returns null and sets assemblyPath
 * on success; on any failure it returns an error string, with exceptions converted into messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

using Licensing;
using Resources;

#region Namespace
namespace Trading
{
    public static class PackageVerifier
    {
        public const string ModuleFileName = "VelneFen.dll";
        public const string ModuleName = "VelneFen";

        /// <summary>
        /// BitConverter.ToString yields upper-case hex pairs separated by dashes. The Replace call
        /// and ToLowerInvariant reshape that text into the form VerifyPackage compares with
        /// note.Category.
        /// </summary>
        public static string ComputeFileHash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace(StringResources.Ba(), StringResources.B()).ToLowerInvariant();
        }

        public static string ComputeBytesHash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace(StringResources.Ba(), StringResources.B()).ToLowerInvariant();
        }

        public static string VerifyPackage(string packagePath, Runtime.ChangeNote note, string stagingDirectory, out string assemblyPath)
        {
            // assemblyPath stays null on every failure path and is set only just before the
            // successful return.
            assemblyPath = null;
            try
            {
                if (note == null || !VersionParser.IsValidVersion(note.Version)) return StringResources.BSs();

                FileInfo package = new FileInfo(packagePath);
                if (!package.Exists) return StringResources.BST();
                // A zero or negative SortKey always fails, so a note without a usable size cannot
                // pass. For example, a 5000-byte file checked against a SortKey of 4999 returns a
                // message that contains both numbers.
                if (note.SortKey <= 0 || package.Length != note.SortKey)
                    return StringResources.BSt() + package.Length + StringResources.afN() + note.SortKey + StringResources.BSU();
                // The cheap length check runs before hashing the file. The comparison is exact and
                // case-sensitive, and it relies on ParseNote lowercasing Category and on the hash
                // being lowercased.
                if (String.IsNullOrEmpty(note.Category) || ComputeFileHash(packagePath) != note.Category) return StringResources.BSu();

                List<KeyValuePair<string, byte[]>> entries;
                // The whole package is read into memory, and any exception from the zip reader
                // becomes an error message.
                try { entries = App.Trading.Zones.ZipArchiver.ReadEntries(File.ReadAllBytes(packagePath)); }
                catch (Exception ex) { return StringResources.BSV() + ex.Message + StringResources.aN(); }

                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                byte[] moduleBytes = null;
                foreach (KeyValuePair<string, byte[]> entry in entries)
                {
                    string name = entry.Key ?? StringResources.B();
                    if (name.EndsWith(StringResources.bi())) return StringResources.BSv();
                    // Array.IndexOf uses exact, case-sensitive equality against AllowedEntryNames.
                    if (Array.IndexOf(AllowedEntryNames, name) < 0) return StringResources.BSW() + name;
                    // HashSet.Add returns false for a repeated name, so a duplicate entry rejects
                    // the package.
                    if (!seen.Add(name)) return StringResources.BSw() + name;
                    if (name == StringResources.BSX()) moduleBytes = entry.Value;
                }
                // A package whose module entry is missing or shorter than 1024 bytes is rejected.
                if (moduleBytes == null || moduleBytes.Length < 1024) return StringResources.BSx();

                Directory.CreateDirectory(stagingDirectory);
                string modulePath = Path.Combine(stagingDirectory, StringResources.BSX());
                // CreateDirectory does nothing if the directory exists, and WriteAllBytes
                // overwrites any earlier module file at this path.
                File.WriteAllBytes(modulePath, moduleBytes);

                AssemblyName assemblyName;
                // GetAssemblyName reads only the metadata and throws, for example with
                // BadImageFormatException, when the file is not an assembly.
                try { assemblyName = AssemblyName.GetAssemblyName(modulePath); }
                catch (Exception ex) { return StringResources.BSY() + ex.GetType().Name + StringResources.aN(); }
                if (assemblyName.Name != StringResources.U()) return StringResources.BSy() + assemblyName.Name + StringResources.aN();
                Version expected = VersionParser.ToSystemVersion(note.Version);
                // Version equality compares all four components, so the assembly must match the
                // version that ToSystemVersion derives from note.Version in every part.
                if (expected == null || assemblyName.Version != expected)
                    return StringResources.BSZ() + assemblyName.Version + StringResources.BSz() + note.Version + StringResources.aN();
                assemblyPath = modulePath;
                return null;
            }
            catch (Exception ex) { return StringResources.BsA() + ex.Message; }
        }

        // страховочный белый список допустимых имён файлов из пакета
        private static readonly string[] AllowedEntryNames = new string[] { StringResources.Bsa(), StringResources.BsB(), StringResources.BSX() };
    }
}
#endregion
