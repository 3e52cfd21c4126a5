/*
 * Keeps one main SettingsWindow and any number of detached DetailWindow instances, all created on
 * Globals.RandomDispatcher, and persists their arrangement as a WorkspaceState. The state is read
 * lazily from LayoutFile, changed under the sync lock whenever a window opens, closes or changes,
 * or a funding-account preference is set, and each change ends in SaveLayout. SaveLayout
 * serializes under the lock and writes either inline or through one thread-pool writer that keeps
 * only the newest text. RestoreLayout replays the state once per load. Shutdown and the host
 * application's Closing set isLayoutSuspended before any window closes, and that flag is handed to
 * the close handlers.
 */
using System;
using System.IO;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using Analysis;
using App.Guard;
using App.Protection;
using App.Settings;
using Licensing2;
using Resources;
using Runtime;
using Trading;

namespace VelneFenLib.Auto
{
    /// <summary>
    /// Suite con ventanas desacopladas: la ventana PRINCIPAL trae los modulos que se
    /// activen; cada modulo se puede separar a una ventana propia.
    /// El layout (principal abierta + ventanas separadas) PERSISTE en disco y se
    /// restaura al reabrir; Dock trae el modulo de vuelta a la principal.
    /// </summary>
    public static class ScSuiteUi
    {
        public const string DashboardTab = "DASHBOARD";
        public const string AutoTab = "AUTO";
        public const string MceTab = "MCE";
        public const string NqTab = "NQ";
        public const string CopierTab = "COPIADOR";
        public const string LicenseTab = "LICENCIA";
        public const string SetupsTab = "SETUPS";
        public const string GuardianTab = "GUARDIÁN";
        public const string FundingAccountsTab = "CUENTAS DE FONDEO";
        public const string SystemTab = "SISTEMA";
        public const string WorkZoneTab = "ZONA DE TRABAJO";
        public const string UpdatesTab = "ACTUALIZACIONES";
        public const string LogsTab = "LOGS";
        public const string DiagnosticsTab = "DIAGNÓSTICO";
        public const string ProfilesTab = "PERFILES";
        public const string WorkspaceTitle = "WORKSPACE TALSATEC";
        public const string LoadToolsLabel = "CARGAR HERRAMIENTAS";

        // Orden del menu = orden de los modulos.
        public static readonly string[] KnownTabs = new string[]
        {
            StringResources.acg(),
            StringResources.TL(),
            StringResources.NZ(),
            StringResources.CF(),
            StringResources.Yp(),
            StringResources.um(),
            StringResources.BGc(),
            StringResources.BGD(),
            StringResources.XO(),
            StringResources.YQ(),
            StringResources.BfT(),
            StringResources.BGd()
        };

        /// <summary>
        /// Guards mainWindow, isOpening, openingSinceUtc, detachedWindows, layoutState,
        /// layoutRestored, replicadorHostCount and pendingLayout, and every read or change made
        /// through Layout.
        /// </summary>
        private static readonly object sync = new object();
        private static SettingsWindow mainWindow;        // ventana principal (null si cerrada)
        private static bool isOpening;       // apertura en curso
        private static DateTime openingSinceUtc;   // cuándo empezó la apertura asíncrona
        private static readonly List<DetailWindow> detachedWindows = new List<DetailWindow>(); // ventanas separadas abiertas
        private static WorkspaceState layoutState;       // estado persistido (principal + separadas)
        private static bool layoutRestored;       // restaurar solo una vez
        /// <summary>
        /// A separate lock for the render metrics, so diagnostic timing never waits on the window
        /// and layout lock.
        /// </summary>
        private static readonly object renderLock = new object();
        private static int replicadorHostCount;        // hosts WPF del Replicador vivos
        public static Action<string> MessageSink;  // Output
        /// <summary>
        /// Volatile because it is set and read without the lock, from UI threads and thread-pool
        /// callbacks.
        /// </summary>
        public static volatile bool isLayoutSuspended; // true mientras cerramos TODO (Shutdown); las ventanas asíncronas no persisten
        public static bool IsOpen
        {
            get { lock (sync) return mainWindow != null; }
        }
        internal static SettingsWindow Current
        {
            get { lock (sync) return mainWindow; }
        }
        internal static List<DetailWindow> Detached
        {
            // Returns a snapshot, so callers can loop over it while windows closing on their
            // dispatchers remove themselves from the real list.
            get { lock (sync) return new List<DetailWindow>(detachedWindows); }
        }

        // Traza silenciosa del flujo de la ventana, paso a paso, para diagnosticar
        // una ventana que no llega a abrir. Todo tolerante.
        internal static void TraceEvent(string ev, string detail)
        {
            // Every failure is swallowed, so tracing can never break the window flow it records.
            try
            {
                // Sets the log directory under the user data folder on first use, but only when no
                // other code has set one.
                if (string.IsNullOrEmpty(DiagnosticLog.LogDirectory))
                    DiagnosticLog.LogDirectory = Path.Combine(Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.uI());
                DiagnosticLog.WriteLogEntry(ev, StringResources.BfR(), StringResources.B(), StringResources.B(), StringResources.B(), StringResources.B(), -1, detail);
            }
            catch { }
        }
        private static void Say(string m)
        {
            // The delegate is copied to a local, so a concurrent reset of MessageSink to null
            // between the check and the call cannot throw.
            Action<string> s = MessageSink;
            if (s != null) try { s(m); } catch { }
        }

        // Acepta la clave canonica o un alias viejo, asi los call sites antiguos y el
        // JSON siguen abriendo la ventana correcta.
        public static string Canon(string tab)
        {
            // Legacy aliases map to their canonical key first; any other value goes through
            // ModuleCatalog.NormalizeModuleName.
            if (tab == StringResources.YN()) return StringResources.YQ();
            if (tab == StringResources.Yn()) return StringResources.YQ();
            if (tab == StringResources.Bfr()) return StringResources.YQ();
            if (tab == StringResources.BfS()) return StringResources.BfT();
            if (tab == StringResources.Bfs()) return StringResources.BfT();
            if (tab == StringResources.YO()) return StringResources.NZ();
            if (tab == StringResources.Yo()) return StringResources.Yp();
            return ModuleCatalog.NormalizeModuleName(tab);
        }

        public static string TabOf(string view)
        {
            // The view is canonicalized and returned as is when it is a known tab. Otherwise the
            // parsed module picks a tab: Auto gives the second KnownTabs entry, MCEPro the third
            // and NQ the fourth. Anything else, including text that does not parse, falls back to
            // the first entry.
            view = Canon(view);
            if (Array.IndexOf(KnownTabs, view) >= 0) return view;
            ScSuiteModule? m = SuiteGuard.ParseModule(view);
            if (m == ScSuiteModule.Auto) return StringResources.TL();
            if (m == ScSuiteModule.NQ) return StringResources.CF();
            if (m == ScSuiteModule.MCEPro) return StringResources.NZ();
            return StringResources.acg();
        }
        public static void Open(string tab, string instanceId) { Open(tab, instanceId, null); }

        public static void Open(string tab, string instanceId, string instrument)
        {
            // The tab is canonicalized once here, so every path below (reuse, queued creation and
            // trace) uses the same key.
            tab = Canon(tab);
            TraceEvent(StringResources.Bft(), tab + StringResources.a() + (instrument ?? StringResources.B()));
            try
            {
                SettingsWindow w;
                lock (sync) w = mainWindow;
                // A window that still has not finished loading 10 seconds after startedUtc is
                // dropped from the field rather than closed. For example, if it started 12 s ago
                // and isLoaded is false, a new window is built below.
                if (w != null && !w.isLoaded && (DateTime.UtcNow - w.startedUtc).TotalSeconds > 10)
                {
                    // La ventana existe pero nunca termino de cargar: reemplazarla en lugar
                    // de reenviarle el pedido sobre el mismo dispatcher.
                    TraceEvent(StringResources.BfU(), StringResources.Bfu());
                    lock (sync)
                    {
                        // Clears the field only if it still holds this window, so a window
                        // registered meanwhile by another call is kept.
                        if (mainWindow == w) mainWindow = null;
                    }
                    w = null;
                }
                if (w != null)
                {
                    // Reuse path: the request is posted to the window's own dispatcher because WPF
                    // objects can only be touched on their thread. The call returns without
                    // waiting for it.
                    w.Dispatcher.InvokeAsync(delegate()
                    {
                        try
                        {
                            TraceEvent(StringResources.Cbq(), tab);
                            w.OpenSuiteWindow(tab, instanceId, instrument);
                        }
                        catch (Exception e)
                        {
                            TraceEvent(StringResources.CbR(), e.Message);
                        }
                    });
                    return;
                }
                // la ventana puede estar abriéndose asíncronamente -> no duplicar
                bool openingNow;
                DateTime openingSince;
                lock (sync) { openingNow = isOpening; openingSince = openingSinceUtc; }
                // While another creation is in flight, this request is dropped, and its tab is not
                // shown. Past 10 seconds only a trace is written; isOpening is left as it is.
                if (openingNow)
                {
                    if ((DateTime.UtcNow - openingSince).TotalSeconds > 10)
                        TraceEvent(StringResources.BfV(), StringResources.Bfv() + (int)(DateTime.UtcNow - openingSince).TotalSeconds + StringResources.BfW());
                    return;
                }

                Globals.RandomDispatcher.BeginInvoke((Action)delegate()
                {
                    try
                    {
                        SettingsWindow w2 = null;
                        lock (sync)
                        {
                            // Checked again under the lock, because two Open calls can both pass
                            // the outer checks and queue two creations.
                            if (mainWindow != null || isOpening) return;
                            isOpening = true;
                            openingSinceUtc = DateTime.UtcNow;      // cuándo empezó la apertura asíncrona
                        }
                        TraceEvent(StringResources.Cbo(), StringResources.CbP());
                        try { w2 = new SettingsWindow(); }
                        finally { lock (sync) { isOpening = false; if (w2 != null) { if (mainWindow == null) mainWindow = w2; else w2 = null; } } }
                        if (w2 == null) return;
                        // On close, the field is cleared only if it still points at this window;
                        // MainClosed then updates and saves the layout.
                        w2.Closed += new EventHandler(delegate(object s, EventArgs e)
                        {
                            lock (sync) { if (mainWindow == w2) mainWindow = null; }
                            MainClosed();
                        });
                        // The window is shown before the tab is opened in it. Afterwards the
                        // layout is marked with the main window open and saved, so RestoreLayout
                        // reopens it.
                        w2.Show();
                        w2.OpenSuiteWindow(tab, instanceId, instrument);
                        lock (sync) Layout.IsEnabled = true;
                        SaveLayout();
                    }
                    catch (Exception ex)
                    {
                        // Resets the opening state so that the next Open call tries again from
                        // scratch.
                        lock (sync) { mainWindow = null; isOpening = false; }
                        TraceEvent(StringResources.Cbp(), ex.ToString());
                        Say(StringResources.CbQ() + ex.Message);
                    }
                });
            }
            catch (Exception e) { Say(StringResources.Bfw() + e.Message); }
        }
        public static void Close()
        {
            try
            {
                SettingsWindow w;
                lock (sync) w = mainWindow;
                // The close is posted without waiting; clearing the field and updating the layout
                // happen in the Closed handler set up in Open.
                if (w != null) w.Dispatcher.InvokeAsync(delegate() { try { w.Close(); } catch { } });
            }
            catch { }
        }
        public static void Shutdown()
        {
            // Cierre total, ORDEN:
            //  1) CAPTURAR el layout REAL primero (todavia intacto) y mandarlo a guardar.
            //  2) Cerrar TODAS las ventanas (con isLayoutSuspended=true el layout vaciado
            //     durante el cierre NO se persiste).
            //  3) Soltar el estado estatico de los servicios.
            isLayoutSuspended = true;
            // Serializes the intact layout before any close is posted. The flag set on the line
            // above stays true afterwards, because nothing in Shutdown resets it.
            SaveLayout();
            try { WorkspaceSyncManager.Shutdown(); } catch { }
            Close();
            // Iterates the snapshot from Detached, since each close removes its window from the
            // live list.
            foreach (DetailWindow w in Detached)
            {
                try { w.Dispatcher.InvokeAsync(delegate() { try { w.Close(); } catch { } }); }
                catch { }
            }
            try { ScanMonitor.Stop(); } catch { }
            try { CommandTracker.DetailsUpdater = null; CommandTracker.Clear(); } catch { }
            try { global::Licensing2.LicenseManager.StopPolling(); } catch { }
        }

        // —— layout persistido ——
        public static string PlacementFile { get { return Path.Combine(MarketDataCache.BaseDir, StringResources.BfX(), StringResources.Bfx()); } }
        /// <summary>
        /// Sits in the same folder under MarketDataCache.BaseDir as PlacementFile.
        /// </summary>
        public static string LayoutFile { get { return Path.Combine(MarketDataCache.BaseDir, StringResources.BfX(), StringResources.BfY()); } }
        internal static WorkspaceState Layout
        {
            get
            {
                lock (sync)
                {
                    // Lazy load under the lock. A missing file deserializes the empty resource
                    // string, and any exception yields a fresh WorkspaceState. Callers change the
                    // returned object while holding sync as well.
                    if (layoutState == null)
                    {
                        try
                        {
                            string p = LayoutFile;
                            layoutState = WorkspaceState.Deserialize(File.Exists(p) ? File.ReadAllText(p) : StringResources.B());
                        }
                        catch { layoutState = new WorkspaceState(); }
                    }
                    return layoutState;
                }
            }
        }
        internal static void SaveLayout()
        {
            try
            {
                string t;
                // Nothing is written when no state was ever loaded, so a save can never replace
                // the file with an unloaded default.
                lock (sync) { if (layoutState == null) return; t = layoutState.Serialize(); }
                try { WorkspaceSyncManager.RequestSave(StringResources.Bfy()); } catch { }
                // In inline mode the file is written on the calling thread and nothing is queued.
                if (ScanMonitor.Inline) { WriteLayout(t); return; }
                // Coalescing: each save overwrites pendingLayout, and only the call that flips
                // layoutWriterBusy from 0 to 1 queues a writer. For example, three saves made
                // during one write cost just one more write, of the third text.
                lock (sync) pendingLayout = t;
                if (Interlocked.CompareExchange(ref layoutWriterBusy, 1, 0) != 0) return; // ya hay un escritor: recogera el ultimo texto
                // The callback is created once and reused, so queuing does not allocate a delegate
                // each time.
                if (layoutWriterCallback == null) layoutWriterCallback = new WaitCallback(WriteQueuedLayouts);
                ThreadPool.QueueUserWorkItem(layoutWriterCallback);
            }
            catch { }
        }
        /// <summary>
        /// Written through StorageHelper.WriteFileAtomic; any failure is swallowed, so the previous
        /// file is left as it was.
        /// </summary>
        private static void WriteLayout(string t) { try { StorageHelper.WriteFileAtomic(LayoutFile, t); } catch { } }
        /// <summary>
        /// Goes through Layout, so it loads the state from disk if nothing is cached yet.
        /// </summary>
        internal static string LayoutText() { lock (sync) return Layout.Serialize(); }   // estado actual para el reporte del dashboard (exportar/compartir)
        internal static void SetMainOpen(bool on)
        {
            lock (sync) Layout.IsEnabled = on;
            SaveLayout();
        }
        internal static void ApplyLayoutFromDisk()
        {
            // Layout cargado desde ARCHIVO: cerrar las ventanas actuales (isLayoutSuspended=true:
            // sus cierres no guardan sobre el archivo recien escrito) y descartar el cache,
            // que RestoreLayout entonces re-lee de disco. Best-effort.
            List<DetailWindow> olds = Detached;
            isLayoutSuspended = true;
            foreach (DetailWindow w in olds)
            {
                try { w.Dispatcher.InvokeAsync(delegate() { try { w.Close(); } catch { } }); }
                catch { }
            }
            // Waits 800 ms only when windows were closed and the mode is not inline, giving their
            // dispatchers time to run the posted closes while the flag is still set.
            if (olds.Count > 0 && !ScanMonitor.Inline) Thread.Sleep(800); // deja cerrar
            isLayoutSuspended = false;
            // Dropping the cache and the restored flag makes RestoreLayout below read the file
            // again and run in full.
            lock (sync) { layoutState = null; layoutRestored = false; }
            RestoreLayout();
        }
        internal static void UiRender(string what, long ms)
        {
            try
            {
                // A render over 250 ms is traced at once and is not counted toward the per-minute
                // maximum.
                if (ms > 250) { TraceEvent(StringResources.BfZ(), what + StringResources.Bs() + ms + StringResources.aXX()); return; }
                bool log = false; long mx;
                lock (renderLock)
                {
                    // Keeps the largest render time in the current window. When 60 s have passed,
                    // the maximum is logged and reset. For example, renders of 40, 120 and 90 ms,
                    // then a 30 ms render after the minute, log 120.
                    if (ms > maxRenderMs) maxRenderMs = ms;
                    mx = maxRenderMs;
                    if ((DateTime.UtcNow - renderWindowStartUtc).TotalSeconds >= 60) { log = true; maxRenderMs = 0; renderWindowStartUtc = DateTime.UtcNow; }
                }
                if (log) TraceEvent(StringResources.Bfz(), StringResources.BGA() + mx + StringResources.aXX());
            }
            catch { }
        }
        internal static void T_ReloadLayout()
        {
            // El layout en disco cambio: forzar a que el proximo RestoreLayout lo lea
            // de disco en vez del estado ya cargado.
            lock (sync) { layoutState = null; layoutRestored = false; }
        }
        private static void MainClosed()
        {
            // isLayoutSuspended is passed along, so a close that is part of a total shutdown is
            // handled by WorkspaceActions according to that flag.
            lock (sync) WorkspaceActions.DisableEnabledUnless(Layout, isLayoutSuspended);
            SaveLayout();
        }

        public static void OpenView(string view, string instrument)
        {
            // A null view becomes the first known tab, and a null instrument becomes an empty
            // anchor.
            OpenDetached(new ChartPanel2 { Module = Canon(view ?? StringResources.acg()), Anchor = instrument ?? StringResources.B() });
        }

        internal static void OpenDetached(ChartPanel2 e)
        {
            try
            {
                Globals.RandomDispatcher.BeginInvoke((Action)delegate()
                {
                    try
                    {
                        // A new window is created on every call, with no check for an existing
                        // window on the same module. It is added to the list and to the layout
                        // before it is shown.
                        DetailWindow w = new DetailWindow(e);
                        lock (sync) { detachedWindows.Add(w); Layout.AddOrUpdatePanel(e); }
                        SaveLayout();
                        w.Closed += new EventHandler(delegate(object s, EventArgs ev) { DetachedClosed(w); });
                        w.Show();
                        // The display family is added to the trace only when the anchor is not
                        // empty.
                        TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.BGa(), StringResources.Cbr() + e.Module + (e.Anchor.Length > 0 ? StringResources.a() + FamilyCatalog.ToDisplayFamily(e.Anchor) : StringResources.B()));
                    }
                    catch (Exception ex) { Say(StringResources.CbS() + e.Module + StringResources.Cbs() + ex.Message); }
                });
            }
            catch (Exception ex) { Say(StringResources.Bfw() + ex.Message); }
        }
        private static void DetachedClosed(DetailWindow w)
        {
            // The panel is removed from the layout through WorkspaceActions, with the suspension
            // flag passed along, and the window always leaves the in-memory list.
            lock (sync) { detachedWindows.Remove(w); WorkspaceActions.RemovePanelUnless(Layout, w.Target.Id, isLayoutSuspended); }
            SaveLayout();
        }
        internal static void DetachedChanged(ChartPanel2 e)
        {
            // Called when a detached window's panel data changes; the update is stored and saved.
            if (isLayoutSuspended) return;            // cierre total en curso: no persistir el estado vaciado
            lock (sync) Layout.AddOrUpdatePanel(e);
            SaveLayout();
        }
        internal static List<string> LoadedInstruments()
        {
            List<string> l = new List<string>();
            // Combines the products of tracked scan sessions with the labels of chart tools whose
            // code contains the marker. Duplicates are not removed, and each source fails on its
            // own without affecting the other.
            try { foreach (ScanSession session in CommandTracker.GetSnapshots(null)) if (session != null && session.Target != null) l.Add(session.Target.Product); } catch { }
            try { foreach (SourceEntry t in ScanMonitor.ChartTools) if (t != null && t.Code.IndexOf(StringResources.U(), StringComparison.OrdinalIgnoreCase) >= 0) l.Add(t.Label); } catch { }
            return l;
        }
        internal static void MainFilterChanged(string filter)
        {
            // A null filter is stored as empty text in LayoutName.
            lock (sync) Layout.LayoutName = filter ?? StringResources.B();
            SaveLayout();
        }

        // Cuentas de fondeo: preferencias sueltas {clave -> texto}.
        internal static string Pref(string key)
        {
            // A null key is looked up as the empty key, and a missing key returns empty text.
            lock (sync) { string v; return Layout.Options.TryGetValue(key ?? StringResources.B(), out v) ? v : StringResources.B(); }
        }
        internal static void SetPref(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (sync)
            {
                // An empty value removes the key, so Pref returns empty text whether the value was
                // cleared or never set.
                if (string.IsNullOrEmpty(value)) Layout.Options.Remove(key); else Layout.Options[key] = value;
            }
            SaveLayout();
        }

        // Cuentas de fondeo: orden personalizado de las filas + la columna/sentido
        // del ordenamiento por columnas.
        internal static void AccountsOrder(out List<string> order, out int col, out bool desc)
        {
            // Row order, sort column and direction are kept in the Symbols, ActiveIndex and
            // IsPinned fields of the layout; the order list is returned as a copy.
            lock (sync)
            {
                order = new List<string>(Layout.Symbols);
                col = Layout.ActiveIndex;
                desc = Layout.IsPinned;
            }
        }
        internal static void AccountsOrderChanged(List<string> order, int col, bool desc)
        {
            lock (sync)
            {
                Layout.Symbols.Clear();
                if (order != null)
                    foreach (string k in order)
                        if (!string.IsNullOrEmpty(k) && !Layout.Symbols.Contains(k)) Layout.Symbols.Add(k);
                Layout.ActiveIndex = col;
                Layout.IsPinned = desc;
            }
            SaveLayout();
        }

        // Cuentas de fondeo: dos listas de nombres (removed elige cual); AccountListSet
        // agrega o quita un nombre sin distinguir mayusculas.
        internal static List<string> AccountList(bool removed)
        {
            // removed set to true reads CollapsedSections, false reads HiddenSections; the caller
            // gets a copy.
            lock (sync) return new List<string>(removed ? Layout.CollapsedSections : Layout.HiddenSections);
        }
        internal static void AccountListSet(bool removed, string name, bool on)
        {
            if (string.IsNullOrEmpty(name)) return;
            lock (sync)
            {
                List<string> l = removed ? Layout.CollapsedSections : Layout.HiddenSections;
                // Matching ignores case and the new entry keeps the given casing. For example,
                // with acct1 stored, setting ACCT1 on leaves one entry, ACCT1.
                l.RemoveAll(delegate(string k) { return string.Equals(k, name, StringComparison.OrdinalIgnoreCase); });
                if (on) l.Add(name);
            }
            SaveLayout();
        }

        internal static void Dock(DetailWindow w)
        {
            try
            {
                // Module and anchor are read before closing, since the close triggers
                // DetachedClosed, which removes the panel from the layout.
                string tab = TabOf(w.Target.Module); string inst = w.Target.Anchor;
                // Close is called directly, so Dock has to run on that window's dispatcher thread.
                w.Close();               // dispara DetachedClosed
                // A null instance id is passed; Open reuses a loaded main window or creates one.
                Open(tab, null, inst);   // la principal se crea/invoca y retoma el modulo
            }
            catch { }
        }
        public static void RestoreLayout()
        {
            try
            {
                // The flag is set before any work, so a restore that fails is not retried until
                // the flag is reset by ApplyLayoutFromDisk or T_ReloadLayout.
                lock (sync) { if (layoutRestored) return; layoutRestored = true; }
                WorkspaceState L = Layout;
                // If SystemParameters cannot be read, panels are scaled against a 1920 by 1080
                // screen at the origin.
                double ox = 0, oy = 0, sw = 1920, sh = 1080;
                try
                {
                    ox = SystemParameters.VirtualScreenLeft; oy = SystemParameters.VirtualScreenTop;
                    sw = SystemParameters.VirtualScreenWidth; sh = SystemParameters.VirtualScreenHeight;
                }
                catch { }
                List<ChartPanel2> specs; bool main;
                lock (sync)
                {
                    // Panel specs are scaled to the current virtual screen under the lock; the
                    // windows themselves are opened outside it.
                    specs = L.ScalePanels(ox, oy, sw, sh);
                    main = L.IsEnabled;
                }
                if (main) Open(null, null);
                foreach (ChartPanel2 e in specs) OpenDetached(e);
                if (main || specs.Count > 0)
                    TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.BGa(),
                        StringResources.BGB() + (main ? StringResources.BGb() : StringResources.B()) + specs.Count + StringResources.BGC());
            }
            catch { }
        }

        // ——— adjuntar a la ventana de la aplicacion NT ———
        public static void AttachApp(Window ntControlCenter)
        {
            try
            {
                if (ntControlCenter == null) return;
                // A weak reference, so holding the host window does not keep it alive.
                AppWindowRef = new WeakReference(ntControlCenter);
                // The handler is created once and cached, so the same delegate instance is
                // attached each time.
                if (appClosingHandler == null) appClosingHandler = new CancelEventHandler(OnAppClosing);
                ntControlCenter.Closing += appClosingHandler;
            }
            catch { }
        }

        private static void OnAppClosing(object s, CancelEventArgs e)
        {
            // The close is not cancelled. The real layout is saved first, and the flush then runs
            // on the thread pool without blocking the closing.
            isLayoutSuspended = true;                                   // cierre total: las ventanas asíncronas no escriben el layout vaciado
            SaveLayout();                                 // el layout real primero
            try
            {
                if (flushCallback == null) flushCallback = new WaitCallback(FlushPendingSave);
                ThreadPool.QueueUserWorkItem(flushCallback); // flush no bloqueante
            }
            catch { }
            // isLayoutSuspended goes back to false 20 seconds later whether or not the application
            // actually closes.
            if (resumeCallback == null) resumeCallback = new WaitCallback(ResumeLayoutPersistence);
            ThreadPool.QueueUserWorkItem(resumeCallback);
        }
        private static void FlushPendingSave(object state)
        {
            WorkspaceSyncManager.FlushPendingSave();
        }
        private static void ResumeLayoutPersistence(object state)
        {
            Thread.Sleep(20000);
            isLayoutSuspended = false;
        }

        private static void WriteQueuedLayouts(object state)
        {
            try
            {
                string t;
                // Takes and clears pendingLayout under the lock until it is empty, so saves that
                // arrive during a write are picked up by the same writer.
                for (; ; )
                {
                    lock (sync) { t = pendingLayout; pendingLayout = null; }
                    if (t == null) break;
                    WriteLayout(t);
                }
            }
            finally { Interlocked.Exchange(ref layoutWriterBusy, 0); }
        }

        /// <summary>
        /// Cuenta los hosts WPF del Replicador vivos. El cierre de uno de ellos NO debe
        /// ejecutar los paros globales; ReplicadorHostClosing devuelve true solo cuando
        /// no queda ninguno.
        /// </summary>
        internal static void ReplicadorHostOpened()
        {
            lock (sync) replicadorHostCount++;
        }
        internal static bool ReplicadorHostClosing()
        {
            lock (sync)
            {
                // Clamped at zero, so extra closing calls never go negative. For example, with two
                // hosts the calls return false and then true; a call at zero stays at zero and
                // returns true.
                replicadorHostCount = Math.Max(0, replicadorHostCount - 1);
                return replicadorHostCount == 0;
            }
        }
        internal static int ReplicadorHosts { get { lock (sync) return replicadorHostCount; } }

        // —— estado ——
        private static long maxRenderMs;               // render de UI más lento (métrica diagnóstica)
        /// <summary>
        /// Starts when the type is initialized, so the first minute is counted from the first use
        /// of the class.
        /// </summary>
        private static DateTime renderWindowStartUtc = DateTime.UtcNow;
        internal static WeakReference AppWindowRef;            // ventana de la aplicacion NT
        private static WaitCallback layoutWriterCallback;
        private static string pendingLayout;
        /// <summary>
        /// Changed only through Interlocked: set to 1 by the save that queues the writer and back
        /// to 0 when the writer finishes.
        /// </summary>
        private static int layoutWriterBusy;     // 0/1 = Interlocked (escritor de layout en curso)
        private static CancelEventHandler appClosingHandler; // handler del Closing de la app NT (sin closure por llamada)
        private static WaitCallback flushCallback;            // flush al cerrar (sin closure por llamada)
        private static WaitCallback resumeCallback;            // retraso hasta permitir re-guardar tras el cierre (sin closure por llamada)
    }
}
