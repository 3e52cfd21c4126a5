using System;
using System.Collections.Generic;
using System.IO;
using App.Protection;
using Licensing2;
using Xunit;

namespace VelneFen.Tests.Licensing
{
    [Collection("SuiteLicence")]
    public class ToggleTests
    {
        [Fact]
        public void TogglesArePerFamilyCopyOnWriteAndSavedThroughTheHandler()
        {
            var saved = new List<string>();
            ToggleStore.ClearAll();
            ToggleStore.PersistToDisk = false;
            ToggleStore.SaveHandler = (path, content) => saved.Add(content);
            try
            {
                string id = AddOnCatalog.Catalog[2].Id;
                ToggleSet before = ToggleStore.Get("NQ");
                ToggleStore.SetToggle("NQ", id, false);
                ToggleSet after = ToggleStore.Get("NQ");
                Assert.False(after.IsEnabled(id));
                Assert.True(before.IsEnabled(id));
                Assert.True(after.Version > before.Version);
                Assert.Equal(AddOnCatalog.Catalog.Count - 1, after.OnCount);
                Assert.Contains(id, saved[saved.Count - 1]);
                // Switching an id off twice keeps one entry; a null id always counts as on.
                ToggleStore.SetToggle("NQ", id, false);
                Assert.Single(ToggleStore.Get("NQ").Off);
                Assert.True(after.IsEnabled(null));
                ToggleStore.Reset("NQ");
                Assert.Equal(AddOnCatalog.Catalog.Count, ToggleStore.Get("NQ").OnCount);
            }
            finally
            {
                ToggleStore.SaveHandler = null;
                ToggleStore.PersistToDisk = true;
                ToggleStore.ClearAll();
            }
        }

        [Fact]
        public void TogglingAFamilyNotYetLoadedKeepsTheIdsItsFileHoldsOff()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vf-toggle-" + Guid.NewGuid().ToString("N"));
            string savedDir = SuiteStorage.DefaultDirectory;
            var saved = new List<string>();
            ToggleStore.ClearAll();
            try
            {
                SuiteStorage.DefaultDirectory = dir;
                string path = ToggleStore.GetFilePath("NQ");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, AddOnCatalog.Catalog[1].Id + "\n");
                ToggleStore.SaveHandler = (file, content) => saved.Add(content);
                ToggleStore.SetToggle("NQ", AddOnCatalog.Catalog[2].Id, false);
                Assert.False(ToggleStore.Get("NQ").IsEnabled(AddOnCatalog.Catalog[1].Id));
                Assert.Contains(AddOnCatalog.Catalog[1].Id, saved[saved.Count - 1]);
            }
            finally
            {
                ToggleStore.SaveHandler = null;
                ToggleStore.ClearAll();
                SuiteStorage.DefaultDirectory = savedDir;
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public void IntervalsAreCheckedAgainstTheirKindsRange()
        {
            string[] minute = IntervalCatalog.Indicators[0];
            int period;
            Assert.Null(IntervalCatalog.Validate(minute[0], " 5 ", out period));
            Assert.Equal(5, period);
            Assert.NotNull(IntervalCatalog.Validate(minute[0], "0", out period));
            Assert.NotNull(IntervalCatalog.Validate(minute[0], "x", out period));
            Assert.NotNull(IntervalCatalog.Validate(minute[0], "1441", out period));
            Assert.NotNull(IntervalCatalog.Validate("unknown", "5", out period));
            string key;
            Assert.True(IntervalCatalog.TryParseInterval("15 " + minute[2], out key, out period));
            Assert.Equal(minute[0], key);
            Assert.Equal(15, period);
        }
    }
}
