using Resources;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using Licensing;

namespace VelneFen.Tests.Trading
{
    /// <summary>Builds update packages: a zip of named entries and a module assembly of a given version.</summary>
    internal static class Packages
    {
        // The module is a real assembly carrying the name the verifier expects.
        public static byte[] Module(string dir, string version)
        {
            string name = StringResources.U();
            var asmName = new AssemblyName(name) { Version = VersionParser.ToSystemVersion(version) };
            string outDir = Path.Combine(dir, "emit" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outDir);
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.Save, outDir);
            builder.DefineDynamicModule(name, "m.dll").DefineType("Filler").CreateType();
            builder.Save("m.dll");
            return File.ReadAllBytes(Path.Combine(outDir, "m.dll"));
        }

        public static string Zip(string dir, params Tuple<string, byte[]>[] entries)
        {
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".zip");
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var e in entries)
                    using (Stream s = archive.CreateEntry(e.Item1).Open()) s.Write(e.Item2, 0, e.Item2.Length);
            return path;
        }
    }
}
