using System;
using System.IO;
using System.Text;
using App.Trading.Zones;
using Xunit;

namespace VelneFen.Tests.Zones
{
    [Collection("KeyRegistry")]
    public class CopierSupportTests
    {
        [Fact]
        public void AuditFileGetsOneBomAndHeaderThenOnlyRows()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zones-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(dir, "audit.csv");
            try
            {
                Utf8FileHelper.AppendLine(path, "H1;H2", "a;1");
                Utf8FileHelper.AppendLine(path, "H1;H2", "b;2");
                byte[] bytes = File.ReadAllBytes(path);
                Assert.True(Utf8FileHelper.HasBom(path));
                Assert.False(bytes[3] == 0xEF);
                string text = new UTF8Encoding(false).GetString(bytes, 3, bytes.Length - 3);
                Assert.Equal("H1;H2" + Environment.NewLine + "a;1" + Environment.NewLine + "b;2" + Environment.NewLine, text);
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void AppendToFileWithoutBomPrependsIt()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "old" + Environment.NewLine, new UTF8Encoding(false));
                Assert.False(Utf8FileHelper.HasBom(path));
                Utf8FileHelper.AppendLine(path, "H", "new");
                Assert.True(Utf8FileHelper.HasBom(path));
                Assert.Equal("old" + Environment.NewLine + "new" + Environment.NewLine, File.ReadAllText(path));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void AccountKeysAreCountedAndCaseInsensitive()
        {
            KeyRegistry.Clear();
            KeyRegistry.Increment("Sim101");
            KeyRegistry.Increment("SIM101");
            KeyRegistry.Decrement("sim101");
            Assert.True(KeyRegistry.Contains("sim101"));
            KeyRegistry.Decrement("Sim101");
            Assert.False(KeyRegistry.Contains("Sim101"));
            KeyRegistry.Decrement("Sim101");
            Assert.Empty(KeyRegistry.GetKeys());
        }

        [Fact]
        public void SignalIdsMatchExactlyAndOwnersByIdentity()
        {
            KeyRegistry.Clear();
            object owner = new object();
            KeyRegistry.Register(owner, "Sig-1");
            Assert.True(KeyRegistry.IsRegistered(null, "Sig-1"));
            Assert.False(KeyRegistry.IsRegistered(null, "sig-1"));
            Assert.True(KeyRegistry.IsRegistered(owner, null));
            Assert.False(KeyRegistry.IsRegistered(new object(), null));
        }
    }
}
