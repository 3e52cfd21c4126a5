using Resources;
using System;
using System.IO;
using Runtime;
using Trading;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class PackageVerifierTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vf-pkg-" + Guid.NewGuid().ToString("N"));

        public PackageVerifierTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        private byte[] Module(string version) { byte[] bytes = Packages.Module(dir, version); Assert.True(bytes.Length >= 1024); return bytes; }

        private string Package(params Tuple<string, byte[]>[] entries) { return Packages.Zip(dir, entries); }

        private static ChangeNote NoteFor(string path, string version)
        {
            return new ChangeNote { Version = version, SortKey = new FileInfo(path).Length, Category = PackageVerifier.ComputeFileHash(path) };
        }

        [Fact]
        public void AcceptsAPackageWhoseSizeHashEntriesAndModuleVersionMatch()
        {
            string path = Package(Tuple.Create(StringResources.BSX(), Module("2.1.0")), Tuple.Create(StringResources.Bsa(), new byte[] { 1 }));
            string assembly;
            Assert.Null(PackageVerifier.VerifyPackage(path, NoteFor(path, "2.1.0"), Path.Combine(dir, "stage"), out assembly));
            Assert.Equal(Path.Combine(dir, "stage", StringResources.BSX()), assembly);
            Assert.True(File.Exists(assembly));
        }

        [Fact]
        public void RejectsWrongSizeOrHashBeforeOpeningTheArchive()
        {
            string path = Package(Tuple.Create(StringResources.BSX(), Module("2.1.0")));
            string assembly;
            ChangeNote size = NoteFor(path, "2.1.0"); size.SortKey += 1;
            Assert.StartsWith(StringResources.BSt(), PackageVerifier.VerifyPackage(path, size, dir, out assembly));
            ChangeNote noSize = NoteFor(path, "2.1.0"); noSize.SortKey = 0;
            Assert.StartsWith(StringResources.BSt(), PackageVerifier.VerifyPackage(path, noSize, dir, out assembly));
            ChangeNote hash = NoteFor(path, "2.1.0"); hash.Category = PackageVerifier.ComputeBytesHash(new byte[] { 9 });
            Assert.Equal(StringResources.BSu(), PackageVerifier.VerifyPackage(path, hash, dir, out assembly));
            Assert.Equal(StringResources.BSs(), PackageVerifier.VerifyPackage(path, new ChangeNote { Version = "x" }, dir, out assembly));
            Assert.Null(assembly);
        }

        [Fact]
        public void RejectsForeignDuplicateOrDirectoryEntriesAndASmallModule()
        {
            byte[] module = Module("2.1.0");
            string assembly;
            string foreign = Package(Tuple.Create(StringResources.BSX(), module), Tuple.Create("../evil.dll", new byte[] { 1 }));
            Assert.Equal(StringResources.BSW() + "../evil.dll", PackageVerifier.VerifyPackage(foreign, NoteFor(foreign, "2.1.0"), dir, out assembly));
            string twice = Package(Tuple.Create(StringResources.BSX(), module), Tuple.Create(StringResources.BSX(), module));
            Assert.Equal(StringResources.BSw() + StringResources.BSX(), PackageVerifier.VerifyPackage(twice, NoteFor(twice, "2.1.0"), dir, out assembly));
            string folder = Package(Tuple.Create(StringResources.BSX() + StringResources.bi(), new byte[0]));
            Assert.Equal(StringResources.BSv(), PackageVerifier.VerifyPackage(folder, NoteFor(folder, "2.1.0"), dir, out assembly));
            string small = Package(Tuple.Create(StringResources.BSX(), new byte[100]));
            Assert.Equal(StringResources.BSx(), PackageVerifier.VerifyPackage(small, NoteFor(small, "2.1.0"), dir, out assembly));
            Assert.Null(assembly);
        }

        [Fact]
        public void RejectsAModuleOfAnotherVersionOrName()
        {
            string path = Package(Tuple.Create(StringResources.BSX(), Module("2.1.0")));
            string assembly;
            Assert.StartsWith(StringResources.BSZ(), PackageVerifier.VerifyPackage(path, NoteFor(path, "2.1.1"), Path.Combine(dir, "a"), out assembly));
            string other = Package(Tuple.Create(StringResources.BSX(), File.ReadAllBytes(typeof(PackageVerifier).Assembly.Location)));
            Assert.StartsWith(StringResources.BSy(), PackageVerifier.VerifyPackage(other, NoteFor(other, "2.1.0"), Path.Combine(dir, "b"), out assembly));
            Assert.Null(assembly);
        }
    }
}
