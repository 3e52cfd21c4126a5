/*
 * Keeps the suite's display flags in static fields behind one lock. It loads them once from a
 * settings file and writes them back on a pool thread after each global change. Each chart also
 * gets its own copy of the flags through ChartRegistry. That copy is seeded on first read, either
 * from a marker list kept in ModuleListCache for one of the chart's labels or from the global
 * values. Per-chart setters write that list back instead of the file. Every change bumps Epoch,
 * touches ModuleListCache and raises OnChange.
 */
using System;
using System.Threading;
using System.IO;

namespace App.Protection
{
    // estado compartido de la suite.
    public static class ProtectionState
    {
        internal const string InitToken = @"@init";
        internal const string CapasOffToken = @"@capas_off";
        internal const string FuerzaOffToken = @"@fuerza_off";
        internal const string OfCajaOffToken = @"@ofcaja_off";
        internal const string CvdOffToken = @"@cvd_off";
        internal const string VistaLimpiaToken = @"@vista_limpia";
        internal const string VistaCustomToken = @"@vista_custom";

        // viene del archivo.
        private static readonly object stateLock = new object();
        /// <summary>
        /// Once set, by LoadSettings or ResetDefaults, further LoadSettings calls return at once
        /// without touching the file.
        /// </summary>
        private static bool loaded = false;   // ya se leyo el archivo
        private static bool hidden = false;
        private static bool dedup = true;
        private static bool fuerza = true; // fuerza (persistente)
        private static bool limpio = false;  // vista limpia (persistente)
        private static bool custom = false;  // modo custom (persistente)
        private static bool ofCaja = true;  // caja visible (persistente)
        private static bool cvdTexto = true;   // CVD visible (persistente)
        /// <summary>
        /// Bumped by LoadSettings, every global save and every per-chart change, so readers can
        /// poll Epoch to see that something changed.
        /// </summary>
        private static long epoch = 0;      // contador de cambios (no es persistente)
        /// <summary>
        /// Bumped only by SaveAndNotify; queued writers compare against it so that only the latest
        /// snapshot reaches disk.
        /// </summary>
        private static long saveEpoch = 0;  // contador de guardados globales (no es persistente)

        /// <summary>
        /// When false, LoadSettings reads from the path B returns and SaveAndNotify queues no
        /// write, but it still bumps counters, touches caches and raises OnChange.
        /// </summary>
        public static bool WriteEnabled = true;

        /// <summary>
        /// Raised synchronously on the calling thread after each global save and each per-chart
        /// change; exceptions from handlers are swallowed.
        /// </summary>
        public static event Action OnChange;

        private static string GetSettingsPath()
        {
            // With an empty directory, it falls back to B's result; a zero-length result makes
            // both load and save skip the file.
            string dir = global::Licensing2.ModuleListCache.Dir;
            if (dir.Length != 0) { return Path.Combine(dir, Resources.StringResources.Wn()); }
            return Resources.StringResources.B();
        }

        // lee el archivo UNA sola vez.
        public static void LoadSettings()
        {
            bool fileCustom = false;
            // Only the claim flag is taken under the lock; the file is read outside it, and the
            // results are applied in one locked block, so readers never see a half-loaded set.
            lock (stateLock)
            {
                if (loaded) { return; }
                loaded = true;
            }
            // These locals start at the same defaults as the fields, so a missing or unreadable
            // file leaves every flag at its default.
            bool fileHidden = false, fileDedup = true, fileFuerza = true, fileLimpio = false, fileVistaMarca = false, fileOfCaja = true, fileCvd = true;
            try
            {
                string path = WriteEnabled ? GetSettingsPath() : Resources.StringResources.B();
                if (path.Length > 0 && File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
                    int index = 0;
                    while (index < lines.Length)
                    {
                        // Lines are trimmed and lowercased with the invariant culture, so matching
                        // ignores case and surrounding blanks; unknown lines are skipped. When
                        // lines conflict, the later one wins.
                        string line = lines[index].Trim().ToLowerInvariant();
                        if (line == Resources.StringResources.WO()) { fileHidden = true; }
                        else if (line == Resources.StringResources.Wo()) { fileDedup = false; }
                        else if (line == Resources.StringResources.WP()) { fileFuerza = false; }
                        else if (line == Resources.StringResources.Wp()) { fileLimpio = false; }
                        else if (line == Resources.StringResources.WQ()) { fileLimpio = true; }
                        else if (line.StartsWith(Resources.StringResources.Wq(), StringComparison.Ordinal)) { fileVistaMarca = true; fileCustom = (line == Resources.StringResources.WR()); }
                        else if (line == Resources.StringResources.Wr()) { fileOfCaja = false; }
                        else if (line == Resources.StringResources.WS()) { fileCvd = false; }
                        index++;
                    }
                }
            }
            catch { }
            // A file that turns clean view on but has no view-mode line is treated as custom. For
            // example, a file holding only the WQ line yields limpio true and custom true, so
            // ViewText returns Wt.
            if (fileLimpio && !fileVistaMarca) { fileCustom = true; }
            lock (stateLock)
            {
                hidden = fileHidden;
                dedup = fileDedup;
                fuerza = fileFuerza;
                limpio = fileLimpio;
                custom = fileCustom;
                ofCaja = fileOfCaja;
                cvdTexto = fileCvd;
            }
            // Only epoch is bumped here; loading writes nothing and raises no OnChange.
            System.Threading.Interlocked.Increment(ref epoch);
        }

        public static bool Hidden { get { lock (stateLock) { return hidden; } } }
        public static bool Dedup { get { lock (stateLock) { return dedup; } } }
        public static bool Fuerza { get { lock (stateLock) { return fuerza; } } }
        public static bool Limpio { get { lock (stateLock) { return limpio; } } }
        public static bool Custom { get { lock (stateLock) { return custom; } } }
        /// <summary>
        /// Custom takes priority over limpio: with custom true the result is Wt whatever limpio
        /// holds, then WT for limpio true, else Ws.
        /// </summary>
        public static string ViewText { get { lock (stateLock) { return custom ? Resources.StringResources.Wt() : (limpio ? Resources.StringResources.WT() : Resources.StringResources.Ws()); } } }

        public static bool MatchesClean(bool value)
        {
            // This is true only outside custom mode and when limpio equals the argument. For
            // example, custom false and limpio true gives true for value true and false for value
            // false; custom true gives false for both.
            lock (stateLock) { return (!custom && limpio == value); }
        }

        public static void SetClean(bool value) { ResetForClean(value); }
        public static void ResetForClean(bool value)
        {
            // This clears custom and sets the three display flags to the opposite of value, so
            // value true turns fuerza, ofCaja and cvdTexto off. Dedup and hidden are left
            // unchanged.
            lock (stateLock) { limpio = value; custom = false; ofCaja = !value; cvdTexto = !value; fuerza = !value; }
            try { global::Licensing2.ModuleListCache.ApplyHiddenToAll(value); } catch { }
            SaveAndNotify();
        }

        public static void MarkDirty()
        {
            // If custom is already set, it returns before saving, so repeated calls cause no extra
            // write or notification.
            lock (stateLock) { if (custom) { return; } custom = true; }
            SaveAndNotify();
        }

        public static bool OfCaja { get { lock (stateLock) { return ofCaja; } } }
        public static bool CvdTexto { get { lock (stateLock) { return cvdTexto; } } }

        public static void SetOfCaja(bool value)
        {
            // An unchanged value returns without saving. A real change also switches on custom
            // mode, which ViewText and MatchesClean then report.
            lock (stateLock) { if (ofCaja == value) { return; } ofCaja = value; custom = true; }
            SaveAndNotify();
        }

        public static void SetCvdTexto(bool value)
        {
            lock (stateLock) { if (cvdTexto == value) { return; } cvdTexto = value; custom = true; }
            SaveAndNotify();
        }

        /// <summary>
        /// This is a constant false; no state backs it.
        /// </summary>
        public static bool NearestOnly { get { return false; } }

        // se sube cada vez que algo cambia.
        public static long Epoch { get { return System.Threading.Interlocked.Read(ref epoch); } }

        public static void SetHidden(bool value)
        {
            // Unlike the display flags, hidden and dedup do not switch on custom mode when
            // changed.
            lock (stateLock) { if (hidden == value) { return; } hidden = value; }
            SaveAndNotify();
        }

        public static void SetDedup(bool value)
        {
            lock (stateLock) { if (dedup == value) { return; } dedup = value; }
            SaveAndNotify();
        }

        public static void SetFuerza(bool value)
        {
            lock (stateLock) { if (fuerza == value) { return; } fuerza = value; custom = true; }
            SaveAndNotify();
        }

        // guarda y avisa.
        private static void SaveAndNotify()
        {
            // The epoch and the save counter are bumped before the snapshot, and the worker compares
            // against the save counter read after it, so any global save that lands in between makes
            // this write skip in favour of the newer one.
            System.Threading.Interlocked.Increment(ref epoch);
            System.Threading.Interlocked.Increment(ref saveEpoch);
            string content;
            // Every flag picks one of two fragments; this text is what LoadSettings parses back
            // from the same path, so a new field needs both a fragment here and a match there.
            lock (stateLock) { content = Resources.StringResources.WU() + (hidden ? Resources.StringResources.WV() : Resources.StringResources.Wu()) + Resources.StringResources.Wv() + (dedup ? Resources.StringResources.Ww() : Resources.StringResources.WW()) + Resources.StringResources.WX() + (fuerza ? Resources.StringResources.Wu() : Resources.StringResources.WV()) + Resources.StringResources.Wx() + (limpio ? Resources.StringResources.Wy() : Resources.StringResources.WY()) + Resources.StringResources.WZ() + (custom ? Resources.StringResources.Wz() : Resources.StringResources.dQ()) + Resources.StringResources.wA() + (ofCaja ? Resources.StringResources.Wu() : Resources.StringResources.WV()) + Resources.StringResources.wa() + (cvdTexto ? Resources.StringResources.Wu() : Resources.StringResources.WV()) + Resources.StringResources.BL(); }
            long savedEpoch = System.Threading.Interlocked.Read(ref saveEpoch);
            // The write runs only if no later global save bumped the save counter before the worker
            // starts, so a burst of changes writes just the last snapshot; content was captured under
            // the lock so the worker never reads live fields.
            if (WriteEnabled) { ThreadPool.QueueUserWorkItem(delegate(object x) { try { if (System.Threading.Interlocked.Read(ref saveEpoch) != savedEpoch) { return; } string path = GetSettingsPath(); if (path.Length == 0) { return; } Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, content, System.Text.Encoding.UTF8); } catch { } }); }
            // The cache touch and OnChange run on the caller's thread even when WriteEnabled is
            // false or the queued write is later skipped.
            try { global::Licensing2.ModuleListCache.TouchAll(); } catch { }
            Action handler; handler = OnChange; if (handler != null) { try { handler(); } catch { } }
        }

        /// <summary>
        /// This is an exact, case-sensitive comparison; unlike LoadSettings, it does no trimming or
        /// lowercasing.
        /// </summary>
        public static bool MatchesInitLine(string line) { return line == Resources.StringResources.uU(); }

        public static void ResetDefaults()
        {
            // This also marks the file as loaded, so a later LoadSettings will not overwrite these
            // defaults. It saves nothing, bumps no epoch and raises no event.
            lock (stateLock) { loaded = true; hidden = false; dedup = true; fuerza = true; limpio = false; custom = false; ofCaja = true; cvdTexto = true; }
        }

        // estado por grafico: se resuelve UNA sola vez por grafico; si no hay nada guardado toma el global.
        private static ChartRegistry.ChartState GetState(object chart)
        {
            ChartRegistry.ChartState state = ChartRegistry.GetOrCreateState(chart);
            if (state == null) { return null; }
            // On a chart's state, Hidden marks that it was already resolved, so the saved list and
            // globals are consulted only on the first call.
            if (state.Hidden) { return state; }
            global::Licensing2.SymbolFilter saved = null;
            foreach (string[] label in ChartRegistry.GetChartLabels(chart))
            {
                VelneFenLib.ScSuiteModule module;
                // A label whose first element does not parse as a ScSuiteModule name is skipped;
                // the first filter carrying the wB marker wins.
                try { module = (VelneFenLib.ScSuiteModule)System.Enum.Parse(typeof(VelneFenLib.ScSuiteModule), label[0]); } catch { continue; }
                global::Licensing2.SymbolFilter filter = global::Licensing2.ModuleListCache.PeekPathSet(module, label[1], label[2]);
                if (filter.IsHidden(Resources.StringResources.wB())) { saved = filter; break; }
            }
            lock (stateLock)
            {
                if (saved != null)
                {
                    // These read the marker list that PersistState writes, mapping each absent
                    // marker back to the default. Pinned records that the values came from
                    // storage.
                    state.Selected = saved.IsHidden(Resources.StringResources.wb());
                    state.ShowLabels = !saved.IsHidden(Resources.StringResources.wC());
                    state.ShowLegend = !saved.IsHidden(Resources.StringResources.wc());
                    state.ShowGrid = !saved.IsHidden(Resources.StringResources.wD());
                    state.Expanded = saved.IsHidden(Resources.StringResources.wd());
                    state.Collapsed = saved.IsHidden(Resources.StringResources.wE());
                    state.Pinned = true;
                }
                else
                {
                    // With nothing saved, the chart copies the current globals field by field,
                    // with custom mapped to Collapsed. GetState never re-copies them later, so
                    // later global changes do not reach an already resolved chart.
                    state.Selected = hidden;
                    state.ShowLabels = fuerza;
                    state.ShowLegend = ofCaja;
                    state.ShowGrid = cvdTexto;
                    state.Expanded = limpio;
                    state.Collapsed = custom;
                    state.Pinned = false;
                }
                state.Hidden = true;
                return state;
            }
        }

        // se lee con el estado LOCAL del grafico
        public static bool IsHiddenFor(object chart) { ChartRegistry.ChartState state = GetState(chart); if (state == null) { return Hidden; } lock (stateLock) { return state.Selected; } }
        public static bool IsFuerzaFor(object chart) { ChartRegistry.ChartState state = GetState(chart); if (state == null) { return Fuerza; } lock (stateLock) { return state.ShowLabels; } }
        public static bool IsOfCajaFor(object chart) { ChartRegistry.ChartState state = GetState(chart); if (state == null) { return OfCaja; } lock (stateLock) { return state.ShowLegend; } }
        public static bool IsCvdTextoFor(object chart) { ChartRegistry.ChartState state = GetState(chart); if (state == null) { return CvdTexto; } lock (stateLock) { return state.ShowGrid; } }
        /// <summary>
        /// This is the per-chart form of MatchesClean, with Collapsed in place of custom and
        /// Expanded in place of limpio.
        /// </summary>
        public static bool MatchesLimpioFor(object chart, bool value) { ChartRegistry.ChartState state = GetState(chart); if (state == null) { return MatchesClean(value); } lock (stateLock) { return (!state.Collapsed && state.Expanded == value); } }
        public static string GetViewTextFor(object chart) { ChartRegistry.ChartState state = GetState(chart); if (state == null) { return ViewText; } lock (stateLock) { return state.Collapsed ? Resources.StringResources.Wt() : (state.Expanded ? Resources.StringResources.WT() : Resources.StringResources.Ws()); } }

        // se guarda por grafico
        private static void PersistState(object chart, ChartRegistry.ChartState state)
        {
            System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
            // The wB marker is always written first, so GetState recognises the list as saved even
            // when no flag is listed.
            items.Add(Resources.StringResources.wB());
            lock (stateLock)
            {
                // Only non-default values are listed. For example, Selected true and ShowLegend
                // false give [wB, wb, wc], and GetState reads that back as Selected true and
                // ShowLegend false.
                if (state.Selected) { items.Add(Resources.StringResources.wb()); }
                if (!state.ShowLabels) { items.Add(Resources.StringResources.wC()); }
                if (!state.ShowLegend) { items.Add(Resources.StringResources.wc()); }
                if (!state.ShowGrid) { items.Add(Resources.StringResources.wD()); }
                if (state.Expanded) { items.Add(Resources.StringResources.wd()); }
                if (state.Collapsed) { items.Add(Resources.StringResources.wE()); }
                state.Pinned = true;
            }
            foreach (string[] label in ChartRegistry.GetChartLabels(chart))
            {
                VelneFenLib.ScSuiteModule module;
                try { module = (VelneFenLib.ScSuiteModule)System.Enum.Parse(typeof(VelneFenLib.ScSuiteModule), label[0]); } catch { continue; }
                // The same list is written under every label that parses, so any of the chart's
                // labels can later seed its state.
                global::Licensing2.ModuleListCache.ReplaceHidden(module, label[1], label[2], items);
            }
        }

        // cambia lo del grafico, lo guarda y lo avisa a las pantallas.
        private static void ApplyToChart(object chart, Action<ChartRegistry.ChartState> change)
        {
            ChartRegistry.ChartState state = GetState(chart);
            // An unknown chart is silently ignored: nothing is persisted and no event is raised.
            if (state == null) { return; }
            lock (stateLock) { change(state); }
            PersistState(chart, state);
            // Only epoch is bumped; the global settings file is not rewritten for per-chart
            // changes.
            System.Threading.Interlocked.Increment(ref epoch);
            try { global::Licensing2.ModuleListCache.TouchAll(); } catch { }
            Action handler; handler = OnChange; if (handler != null) { try { handler(); } catch { } }
        }

        public static void SetHiddenFor(object chart, bool value) { ApplyToChart(chart, delegate(ChartRegistry.ChartState x) { x.Selected = value; }); }
        /// <summary>
        /// Changing a display flag also sets Collapsed, the per-chart equivalent of custom mode,
        /// whereas SetHiddenFor leaves it untouched.
        /// </summary>
        public static void SetFuerzaFor(object chart, bool value) { ApplyToChart(chart, delegate(ChartRegistry.ChartState x) { x.ShowLabels = value; x.Collapsed = true; }); }
        public static void SetOfCajaFor(object chart, bool value) { ApplyToChart(chart, delegate(ChartRegistry.ChartState x) { x.ShowLegend = value; x.Collapsed = true; }); }
        public static void SetCvdTextoFor(object chart, bool value) { ApplyToChart(chart, delegate(ChartRegistry.ChartState x) { x.ShowGrid = value; x.Collapsed = true; }); }
        public static void MarkEntryCustomFor(object chart)
        {
            if (chart == null) { return; }
            ApplyToChart(chart, MarkCustom);
        }

        public static void SetLimpioFor(object chart, bool value)
        {
            if (chart == null) { return; }
            // A failure in ApplyBatch is swallowed, and the chart state is still updated below.
            try { global::Licensing2.ModuleListCache.ApplyBatch(ChartRegistry.GetChartLabels(chart), value); } catch { }
            // This mirrors ResetForClean at chart level: it leaves custom mode and sets the three
            // display flags to the opposite of value.
            ApplyToChart(chart, delegate(ChartRegistry.ChartState x) { x.Expanded = value; x.Collapsed = false; x.ShowLegend = !value; x.ShowGrid = !value; x.ShowLabels = !value; });
        }

        /// <summary>
        /// The global flags are reset first, then every registered chart. An exception on one chart
        /// is swallowed, so the loop continues with the rest.
        /// </summary>
        public static void ApplyCleanToAll(bool value) { ResetForClean(value); foreach (object chart in ChartRegistry.GetAllKeys())
            {
                try
                {
                    SetLimpioFor(chart, value);
                }
                catch { }
            } }

        /// <summary>
        /// This sets the global flag, which saves only if it changed, then applies the same value
        /// to each registered chart. Per-chart errors are swallowed.
        /// </summary>
        public static void ApplyHiddenToAll(bool value) { SetHidden(value); foreach (object chart in ChartRegistry.GetAllKeys())
            {
                try
                {
                    SetHiddenFor(chart, value);
                }
                catch { }
            } }

        private static void MarkCustom(ChartRegistry.ChartState state)
        {
            // Used by MarkEntryCustomFor; this puts the chart in custom mode without changing any
            // display flag.
            state.Collapsed = true;
        }
    }
}
