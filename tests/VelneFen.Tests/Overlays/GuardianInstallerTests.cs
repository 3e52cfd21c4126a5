using Resources;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Indicators;
using Xunit;

namespace VelneFen.Tests.Overlays
{
    public class GuardianInstallerTests : IDisposable
    {
        readonly string userData = Path.Combine(Path.GetTempPath(), "vf-guardian-" + Guid.NewGuid().ToString("N"));
        readonly string dir;
        readonly string dest;

        public GuardianInstallerTests()
        {
            dir = Path.Combine(userData, StringResources.bVL(), StringResources.bVl());
            dest = Path.Combine(dir, StringResources.bVM());
        }

        public void Dispose()
        {
            try { Directory.Delete(userData, true); } catch { }
        }

        // The same digest text the installer compares against.
        static string Sha(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace(StringResources.Ba(), StringResources.B()).ToLowerInvariant();
        }

        // A real assembly, so the installer can read the version of what it replaced.
        static byte[] AssemblyBytes(out Version version)
        {
            Assembly assembly = typeof(GuardianInstallerTests).Assembly;
            version = assembly.GetName().Version;
            return File.ReadAllBytes(assembly.Location);
        }

        [Fact]
        public void InstallsAVerifiedAssemblyOnceAndSkipsWhenCurrent()
        {
            Version version;
            byte[] bytes = AssemblyBytes(out version);
            Directory.CreateDirectory(dir);

            GuardianInstaller.InstallGuardianAssembly(userData, bytes, Sha(bytes), version);
            Assert.Equal(StringResources.bVU(), GuardianInstaller.InstallStatus);
            Assert.Equal(bytes, File.ReadAllBytes(dest));

            GuardianInstaller.InstallGuardianAssembly(userData, bytes, Sha(bytes), version);
            Assert.Equal(StringResources.bVp(), GuardianInstaller.InstallStatus);
        }

        [Fact]
        public void NewerVersionReplacesTheOldAssemblyAndKeepsABackup()
        {
            Version version;
            byte[] bytes = AssemblyBytes(out version);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(dest, bytes);

            GuardianInstaller.InstallGuardianAssembly(userData, bytes, Sha(bytes), new Version(version.Major + 1, 0));
            Assert.Equal(StringResources.bVU(), GuardianInstaller.InstallStatus);
            string backups = Path.Combine(userData, StringResources.afg(), StringResources.sz(), StringResources.Bsb(), StringResources.bVS());
            Assert.Single(Directory.GetFiles(backups));
            Assert.True(File.Exists(dest));
        }

        [Fact]
        public void RefusesBadHashesMissingFoldersAndQueuedReplacements()
        {
            byte[] bytes = { 1, 2, 3 };
            string result = GuardianInstaller.InstallGuardianAssembly(userData, bytes, Sha(bytes), new Version(1, 0));
            Assert.Equal(StringResources.yC(), GuardianInstaller.InstallStatus);
            Assert.Equal(StringResources.bVo() + dir, result);

            Directory.CreateDirectory(dir);
            result = GuardianInstaller.InstallGuardianAssembly(userData, bytes, Sha(new byte[] { 9 }), new Version(1, 0));
            Assert.Equal(StringResources.bVP(), result);
            Assert.Equal(StringResources.yC(), GuardianInstaller.InstallStatus);
            Assert.Empty(Directory.GetFiles(dir));
            GuardianInstaller.InstallGuardianAssembly(userData, new byte[0], Sha(new byte[0]), new Version(1, 0));
            Assert.Equal(StringResources.yC(), GuardianInstaller.InstallStatus);

            string pending = Path.Combine(dir, StringResources.bVm(), StringResources.bVN());
            Directory.CreateDirectory(Path.GetDirectoryName(pending));
            File.WriteAllBytes(pending, new byte[5000]);
            GuardianInstaller.InstallGuardianAssembly(userData, bytes, Sha(bytes), new Version(1, 0));
            Assert.Equal(StringResources.bVn(), GuardianInstaller.InstallStatus);
            Assert.False(File.Exists(dest));
        }
    }
}
