using System;
using System.IO;
using System.Threading;
using App.Protection;
using Licensing2;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Licensing
{
    [Collection("SuiteLicence")]
    public class CatalogTests
    {
        [Fact]
        public void PublishedViewIsKeptAndWrittenUnderTheSuiteFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vf-vista-" + Guid.NewGuid().ToString("N"));
            string savedDir = SuiteStorage.DefaultDirectory;
            try
            {
                SuiteStorage.DefaultDirectory = dir;
                VistaState.SaveCurrent(ScMceVista.AVANZADO);
                Assert.Equal(ScMceVista.AVANZADO, VistaState.GetCurrent());
                string path = VistaState.FilePath;
                Assert.StartsWith(SuiteStorage.SuiteDir, path);
                for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(50);
                Assert.StartsWith(ScMceVista.AVANZADO.ToString(), File.ReadAllText(path));
                // A receiver takes over the write; Reset returns to the default view.
                string received = null;
                VistaState.StateSaved = (file, content) => received = content;
                VistaState.SaveCurrent(ScMceVista.PRINCIPIANTE);
                Assert.StartsWith(ScMceVista.PRINCIPIANTE.ToString(), received);
                VistaState.SaveCurrent(ScMceVista.AVANZADO);
                VistaState.Reset();
                Assert.Equal(ScMceVista.PRINCIPIANTE, VistaState.GetCurrent());
            }
            finally
            {
                VistaState.StateSaved = null;
                VistaState.Reset();
                SuiteStorage.DefaultDirectory = savedDir;
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public void ModuleListToggleIsSavedPerModuleAndInstrument()
        {
            string path = null, text = null;
            ModuleListCache.ClearAll();
            ModuleListCache.WriteCallback = (file, content) => { path = file; text = content; };
            try
            {
                SymbolFilter before = ModuleListCache.PeekModuleSet(ScSuiteModule.NQ, "NQ MR26");
                Assert.True(before.IsVisible("row-1"));
                // The panel passes the current state; each call flips the row.
                ModuleListCache.SetHiddenItem(ScSuiteModule.NQ, "NQ MR26", "row-1", !before.IsVisible("row-1"));
                SymbolFilter after = ModuleListCache.PeekModuleSet(ScSuiteModule.NQ, "NQ MR26");
                Assert.False(after.IsVisible("row-1"));
                Assert.True(before.IsVisible("row-1"));
                Assert.True(after.Timestamp > before.Timestamp);
                Assert.Contains("row-1", text);
                Assert.Equal(ModuleListCache.GetModuleFilePath(ScSuiteModule.NQ, "NQ MR26"), path);
                Assert.True(ModuleListCache.PeekModuleSet(ScSuiteModule.MCEPro, "NQ MR26").IsVisible("row-1"));
                ModuleListCache.SetHiddenItem(ScSuiteModule.NQ, "NQ MR26", "row-1", !after.IsVisible("row-1"));
                Assert.True(ModuleListCache.PeekModuleSet(ScSuiteModule.NQ, "NQ MR26").IsVisible("row-1"));
            }
            finally
            {
                ModuleListCache.WriteCallback = null;
                ModuleListCache.ClearAll();
            }
        }
    }
}
