using System;
using System.IO;
using System.Text;
using App.Protection;
using VelneFenLib;

namespace Licensing2
{
    /// <summary>
    /// Publica en que vista esta el panel central: principiante o avanzado (MCE terminal).
    /// Guarda la vista en memoria y, en segundo plano, en un fichero junto a los datos de la
    /// suite; al arrancar la lee una vez de ese fichero. Si hay un receptor en
    /// <see cref="StateSaved"/>, se le entrega en lugar de escribir el fichero.
    /// Best effort todo: ninguna excepcion sale de aqui.
    /// </summary>
    public static class VistaState
    {
        static readonly object sync = new object();
        static ScMceVista current = ScMceVista.PRINCIPIANTE;
        static bool loaded = false;
        static bool loading = false;
        /// <summary>
        /// Rises on each save, load and reset. A queued write runs only if this number has not
        /// changed since it was scheduled.
        /// </summary>
        static long version = 0;

        public static bool persistEnabled = true;
        public static Action<string, string> StateSaved;

        public static string FilePath
        {
            get
            {
                try
                {
                    string aa = SuiteStorage.DefaultDirectory;
                    // An empty path turns off both loading and writing; any exception from the
                    // storage lookup also yields "".
                    return string.IsNullOrEmpty(aa) ? ""
                        : Path.Combine(SuiteStorage.SuiteDir, ScPaths.WatchDir, ScPaths.SimVistaFile);
                }
                catch { return ""; }
            }
        }

        /// <summary>Lo ultimo publicado; PRINCIPIANTE si aun no llego publicacion.</summary>
        public static ScMceVista GetCurrent()
        {
            ScheduleLoad();
            lock (sync) return current;
        }

        /// <summary>Cambia con cada publicacion o carga.</summary>
        public static long Version { get { lock (sync) return version; } }

        /// <summary>
        /// Carga diferida: la primera vez se lee el fichero en segundo plano. Si antes llega
        /// una publicacion, la lectura no la pisa.
        /// </summary>
        public static void ScheduleLoad()
        {
            lock (sync)
            {
                // Only one background read ever runs. A save or Reset marks the view as loaded and
                // stops it from starting.
                if (loaded || loading || !persistEnabled) return;
                loading = true;
            }
            // The read runs on a pool thread, so the first GetCurrent returns PRINCIPIANTE until
            // it finishes.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(LoadFromFile));
        }

        /// <summary>
        /// Publica una vista: en memoria y, si no hay receptor, escritura asincrona a disco
        /// que se descarta si mientras tanto llega otra publicacion.
        /// </summary>
        public static void SaveCurrent(ScMceVista aa)
        {
            Action<string, string> ab;
            SaveJob job = new SaveJob();
            lock (sync)
            {
                current = aa;
                // Marking loaded here keeps a slower file read from overwriting this published
                // value.
                loaded = true;
                job.expectedVersion = version = version + 1;
            }
            job.filePath = FilePath;
            job.content = aa + ScPaths.Linea + ScPaths.AViejaA;
            ab = StateSaved;
            // With a receiver set, the receiver gets the path and content and no file is written,
            // even when persisting is off.
            if (ab != null)
            {
                ab(job.filePath, job.content);
                return;
            }
            if (!persistEnabled || job.filePath.Length == 0) return;
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(job.WriteIfCurrent));
        }

        /// <summary>Vuelve a PRINCIPIANTE sin escribir nada.</summary>
        public static void Reset()
        {
            lock (sync)
            {
                current = ScMceVista.PRINCIPIANTE;
                loaded = true;
                loading = false;
                version = version + 1;
            }
        }

        static void LoadFromFile(object aa)
        {
            ScMceVista ab = ScMceVista.PRINCIPIANTE;
            bool ac = false;
            try
            {
                string ad = FilePath;
                if (ad.Length > 0 && File.Exists(ad))
                {
                    string ae = File.ReadAllText(ad, Encoding.UTF8).Trim().ToUpperInvariant();
                    // Anything that does not start with AVANZADO, including an empty file, reads
                    // as PRINCIPIANTE.
                    if (ae.StartsWith(ScMceVista.AVANZADO.ToString(), StringComparison.Ordinal))
                        ab = ScMceVista.AVANZADO;
                    ac = true;
                }
            }
            catch { }
            lock (sync)
            {
                // If a save or reset came first, the file result is thrown away, but loading is
                // still cleared.
                if (!loaded)
                {
                    if (ac) current = ab;
                    loaded = true;
                    version = version + 1;
                }
                loading = false;
            }
            try
            {
                // Runs outside the lock so that observers can read the state without a deadlock.
                CommandTracker.NotifyEntries("");
            }
            catch { }
        }

        sealed class SaveJob
        {
            public long expectedVersion;
            public string filePath;
            public string content;

            public void WriteIfCurrent(object aa)
            {
                try
                {
                    lock (sync)
                    {
                        // Version is checked and the file written under one lock, so a newer save
                        // cannot land between the two and then be overwritten by this older one.
                        if (version != expectedVersion) return;
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        File.WriteAllText(filePath, content, Encoding.UTF8);
                    }
                }
                catch { /* publicacion best-effort */ }
            }
        }
    }
}
