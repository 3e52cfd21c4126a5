using System;
using System.IO;
using Analysis;
using Indicators;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Overlays
{
    public class DrawdownRuleFileTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "vf-ddrules-" + Guid.NewGuid().ToString("N"));

        public DrawdownRuleFileTests()
        {
            SettingsFile.RootDirectory = root;
            SettingsFile.ClearSettingsCache();
        }

        public void Dispose()
        {
            SettingsFile.ClearSettingsCache();
            try { Directory.Delete(root, true); } catch { }
        }

        [Fact]
        public void AnAccountsRuleIsSavedReadBackAndClearedWithABackup()
        {
            DrawdownRule rule = new DrawdownRule { AccountDrawdown = 2500, Mode = ScDrawdownMode.Trailing, Enabled = true, DayTarget = 600, TrailingFloor = 48000 };
            Assert.Null(SettingsFile.SaveSettings("Apex-1", rule));
            DrawdownRule loaded = SettingsFile.LoadSettings("Apex-1");
            Assert.Equal(2500, loaded.AccountDrawdown);
            Assert.Equal(ScDrawdownMode.Trailing, loaded.Mode);
            Assert.True(loaded.Enabled);
            Assert.Equal(600, loaded.DayTarget);
            Assert.Equal(48000, loaded.TrailingFloor);
            Assert.Null(SettingsFile.LoadSettings("Apex-2"));

            // An empty rule removes the file but keeps the previous one beside it.
            Assert.Null(SettingsFile.SaveSettings("Apex-1", new DrawdownRule()));
            Assert.Null(SettingsFile.LoadSettings("Apex-1"));
            Assert.Single(Directory.GetFiles(root));
        }

        [Fact]
        public void AccountNamesCannotLeaveTheRulesFolder()
        {
            string path = SettingsFile.GetSettingsPath("..\\..\\evil/acct");
            Assert.Equal(Path.GetFullPath(root), Path.GetDirectoryName(Path.GetFullPath(path)));
            Assert.Equal(SettingsFile.GetSettingsPath("a.b"), SettingsFile.GetSettingsPath("a b"));
            Assert.Null(SettingsFile.GetSettingsPath(""));
            Assert.NotNull(SettingsFile.SaveSettings("", new DrawdownRule { AccountDrawdown = 1 }));
        }
    }
}
