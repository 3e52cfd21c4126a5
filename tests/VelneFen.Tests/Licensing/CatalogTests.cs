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
    }
}
