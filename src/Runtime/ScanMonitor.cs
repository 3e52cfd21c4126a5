/*
 * Keeps a refreshed status snapshot for the UI. A background worker, or the caller itself in
 * inline mode, runs Scan, which captures account and market state, reads engine levels, queues
 * scans of open chart windows at most every five seconds, builds an analysis and publishes it as a
 * new StatusRecord that readers take without locking. Each chart window is scanned on its own
 * dispatcher by ScanWindow, which stores its tools, instrument names and per-tool reports in maps
 * keyed by the window; ChartTools and HostScans return only entries stamped within the last six
 * seconds. One lock guards those maps, the key list and the sound settings, while the scan guard,
 * phase and ping flags use Interlocked so a timer can spot a scan stuck in one phase. Until Start
 * creates the worker, the class counts as inline and scans on demand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Analysis;
using App.Guard;
using App.Protection;
using App.Settings;
using App.Trading.Zones;
using Licensing2;
using Resources;
using VelneFenLib;
using VelneFenLib.Auto;
namespace Runtime
{
    public static class ScanMonitor
    {
        /// <summary>
        /// Guards the per-window maps, _tokens, the sound settings, _lastScanUtc, _lastStampByKey
        /// and the worker thread reference.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Time of the last scan that passed the throttle; a non-forced Scan within 900 ms of it
        /// returns without working.
        /// </summary>
        private static DateTime _lastScanUtc = DateTime.MinValue;
        /// <summary>
        /// Time Scan last queued window scans; limits ScanWindows to once per 5 seconds unless a
        /// scan is forced.
        /// </summary>
        private static DateTime _lastGatewayCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Set and cleared with Interlocked by Scan and SetScanning; Stuck and TryReportStuck read
        /// it.
        /// </summary>
        private static int _scanGuard; // 1 = a scan is currently running (skip re-entry)
        // Chart windows whose scan is queued on their dispatcher.
        private static readonly HashSet<object> _loadedWindows = new HashSet<object>();
        /// <summary>
        /// Per window: when ScanWindow last finished and the tools it found. ChartTools ignores
        /// entries older than 6 seconds.
        /// </summary>
        private static readonly Dictionary<object, KeyValuePair<DateTime, List<SourceEntry>>> _byWindow
            = new Dictionary<object, KeyValuePair<DateTime, List<SourceEntry>>>();
        /// <summary>
        /// Per window: a weak reference to it and the distinct instrument names of its tools.
        /// ChartInstruments checks liveness rather than age.
        /// </summary>
        private static readonly Dictionary<object, KeyValuePair<WeakReference, List<string>>> _faceByWindow
            = new Dictionary<object, KeyValuePair<WeakReference, List<string>>>();
        /// <summary>
        /// Per window: when it was scanned and one SessionReport per tool. HostScans uses the same
        /// 6-second cutoff as ChartTools.
        /// </summary>
        private static readonly Dictionary<object, KeyValuePair<DateTime, List<SessionReport>>> _scanByWindow
            = new Dictionary<object, KeyValuePair<DateTime, List<SessionReport>>>();
        /// <summary>
        /// Records for minted keys. Each MintToken call prunes the records whose tool has been
        /// collected.
        /// </summary>
        private static readonly List<WindowRecord> _tokens = new List<WindowRecord>();
        /// <summary>
        /// Counter appended to each new key, so keys minted in this process differ from one
        /// another.
        /// </summary>
        private static int _tokenSeq;

        /// <summary>
        /// When set, HostScans returns this provider's result instead of window data; a null result
        /// or an exception becomes an empty list.
        /// </summary>
        internal static Func<List<SessionReport>> hostScanProvider;
        /// <summary>
        /// When set, Scan calls this to fill the CatalogState instead of
        /// AccountSnapshotter.CaptureSnapshot. It also changes how engine messages are read.
        /// </summary>
        internal static Action<CatalogState> contextHook;
        /// <summary>
        /// When set, ChartTools returns this provider's list, and HostScans groups those tools
        /// instead of reading _scanByWindow.
        /// </summary>
        internal static Func<List<SourceEntry>> chartToolProvider;
        /// <summary>
        /// Worker sleep between passes in milliseconds; setting _wakeEvent cuts it short.
        /// </summary>
        internal static int workerIntervalMs = 1000;
        /// <summary>
        /// Seconds a running scan may stay in one phase before Stuck becomes true.
        /// </summary>
        internal static int stuckThresholdSec = 15;
        /// <summary>
        /// When true, Start never creates a worker, so every scan runs on the calling thread.
        /// </summary>
        internal static bool inlineMode;
        /// <summary>
        /// Minimum gap between two FillChartTool log entries for the same tool key.
        /// </summary>
        internal static readonly TimeSpan logThrottle = TimeSpan.FromSeconds(30d);
        /// <summary>
        /// Counts the reflective method calls made by FillChartTool.
        /// </summary>
        internal static int methodInvokeCount;
        /// <summary>
        /// Counts the tool warnings FillChartTool has logged.
        /// </summary>
        internal static int warningCount;

        /// <summary>
        /// Loaded lazily by Sounds; null until the first access or after Reset.
        /// </summary>
        private static SoundSettings _sounds;
        /// <summary>
        /// Stays true after a failed load, so the file is not read again on every access.
        /// </summary>
        private static bool _soundsLoaded;
        /// <summary>
        /// Set by Start. The worker clears it itself when it leaves its loop.
        /// </summary>
        private static Thread _workerThread;
        /// <summary>
        /// Set by Stop; the worker checks it under the lock at the top of each pass.
        /// </summary>
        private static volatile bool _stopRequested;
        private static volatile bool _started;
        /// <summary>
        /// Last published scan. Scan replaces it as a whole, so readers take the reference once and
        /// use it without locking.
        /// </summary>
        private static volatile StatusRecord _snapshot;
        /// <summary>
        /// Incremented once per published snapshot and stored in the record's Duration field.
        /// </summary>
        private static long _snapshotSeq;
        /// <summary>
        /// Number of threads currently inside WorkerLoop.
        /// </summary>
        private static int _aliveWorkers;
        /// <summary>
        /// 1 while a dispatcher ping is queued but has not run yet, so PingUi does not queue a
        /// second one.
        /// </summary>
        private static int _pingPending;
        /// <summary>
        /// Checks for a stuck scan every 5 seconds. It is created with the first worker and
        /// disposed by Stop.
        /// </summary>
        private static System.Threading.Timer _stuckTimer;
        /// <summary>
        /// 1 once the current stuck episode has been logged; cleared when the scan is no longer
        /// stuck.
        /// </summary>
        private static int _stuckReported;
        /// <summary>
        /// Auto-reset, so one Set wakes the worker for exactly one early pass.
        /// </summary>
        private static readonly AutoResetEvent _wakeEvent = new AutoResetEvent(false);
        /// <summary>
        /// Time of the last routine scan log entry, used for the 60-second rule in Scan's finally
        /// block.
        /// </summary>
        private static DateTime _lastLogUtc = DateTime.MinValue;
        /// <summary>
        /// Name of the current scan step. It starts with the same value Scan restores when a scan
        /// ends.
        /// </summary>
        private static volatile string _phase = StringResources.Bnw();
        /// <summary>
        /// UTC ticks when _phase last changed. It is read and written through Interlocked because a
        /// long is not read atomically on 32-bit platforms.
        /// </summary>
        private static long _phaseTicks = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Per tool key, the last time FillChartTool logged that tool; keys compare ordinally.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _lastStampByKey = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>Mints (or reuses, if the tool already has one) the key of a tool on a live chart window.</summary>
        private static string MintToken(object win, System.Windows.Window winObj)
        {
            // Pruning, lookup and adding happen under one lock, so concurrent callers cannot mint
            // two keys for the same tool.
            lock (_lock)
            {
                // Dropping collected tools first means a key whose tool is gone is never returned.
                _tokens.RemoveAll(IsTokenDead);
                // Matching is by reference, so the same tool object keeps its key across repeated
                // window scans, and ScanWindow can copy that key's CreatedUtc onto its report.
                foreach (WindowRecord t in _tokens)
                    if (object.ReferenceEquals(t.OwnerRef.Target, win)) return t.Key;
                WindowRecord nt = new WindowRecord();
                // The counter is incremented before formatting, so the first key minted uses 1;
                // invariant culture keeps the text the same on every machine locale.
                nt.Key = StringResources.Bnl() + (++_tokenSeq).ToString(StringResources.aez(), CultureInfo.InvariantCulture);
                // Weak references mean holding a key never keeps a closed window or its tool in
                // memory.
                nt.OwnerRef = new WeakReference(win);
                nt.WindowRef = new WeakReference(winObj);
                nt.CreatedUtc = DateTime.UtcNow;
                _tokens.Add(nt);
                return nt.Key;
            }
        }

        /// <summary>A minted key is dropped once its tool has been collected.</summary>
        private static bool IsTokenDead(WindowRecord t)
        {
            return !t.OwnerRef.IsAlive;
        }

        /// <summary>Tools on live chart windows, grouped per tool. NEVER throws.</summary>
        public static List<SessionReport> HostScans
        {
            get
            {
                // The delegate is copied to a local so the null check and the call see the same
                // provider.
                Func<List<SessionReport>> seam = hostScanProvider;
                if (seam != null)
                {
                    try { return seam() ?? new List<SessionReport>(); }
                    catch { return new List<SessionReport>(); }
                }
                // Provider mode groups tools by window title plus cleaned label. For example, two
                // tools with the same title and label share one report, and each tool is added as
                // a row.
                if (chartToolProvider != null)
                {
                    List<SessionReport> hosts = new List<SessionReport>();
                    foreach (SourceEntry tool in ChartTools)
                    {
                        string key = StringResources.BnM() + tool.Name + StringResources.p() + SuiteGroups.CleanName(tool.Label);
                        SessionReport hs = hosts.Find(delegate(SessionReport s) { return s.Title == key; });
                        if (hs == null)
                        {
                            // Summary holds the window title and Footer the raw label, while the
                            // grouping key uses the cleaned label.
                            hs = new SessionReport { Title = key, Summary = tool.Name, Footer = tool.Label, Footnote = StringResources.yU() };
                            hosts.Add(hs);
                        }
                        hs.Rows.Add(tool);
                    }
                    return hosts;
                }
                // Default mode returns reports from windows scanned in the last 6 seconds. A
                // window whose dispatcher has not run a scan recently drops out until its next
                // one.
                List<SessionReport> scans = new List<SessionReport>();
                DateTime now = DateTime.UtcNow;
                lock (_lock)
                {
                    foreach (KeyValuePair<object, KeyValuePair<DateTime, List<SessionReport>>> pair in _scanByWindow)
                    {
                        // For example, a window scanned 7 seconds ago is skipped, and one scanned
                        // 5.9 seconds ago is included.
                        if ((now - pair.Value.Key).TotalSeconds < 6.0)
                        {
                            scans.AddRange(pair.Value.Value);
                        }
                    }
                }
                return scans;
            }
        }

        /// <summary>The hosts mapped onto their charts, each with its state.</summary>
        public static List<AccountGroup> Hosts
        {
            get
            {
                // Pairs the host reports with the current command snapshots through
                // ChartNames.BuildCharts; HostScans never throws.
                return ChartNames.BuildCharts(HostScans, CommandTracker.GetSnapshots(null));
            }
        }

        /// <summary>The window and tool behind a minted key.</summary>
        internal static bool TryFindWindow(string key, out System.Windows.Window win, out object tools)
        {
            // The outs are cleared first, so every false result leaves both as null.
            win = null;
            tools = null;
            lock (_lock)
            {
                foreach (WindowRecord g in _tokens)
                {
                    if (g.Key == key)
                    {
                        win = g.WindowRef.Target as System.Windows.Window;
                        tools = g.OwnerRef.Target;
                        // Stops at the first record with this key. It returns false when the
                        // window or the tool has been collected, even though the key is still
                        // listed.
                        return win != null && tools != null;
                    }
                }
            }
            return false;
        }

        /// <summary>Describes the order a tool is attached to. NEVER throws.</summary>
        private static string DescribeTool(object tool)
        {
            try
            {
                // Members are read by reflection. A missing order, a missing number or a failed
                // conversion falls back to StringResources.B().
                object order = UiInvoker.GetMemberValue(tool, StringResources.Bnm());
                if (order == null) return StringResources.B();
                object number = UiInvoker.GetMemberValue(order, StringResources.BnN());
                object name = UiInvoker.GetMemberValue(order, StringResources.Bnn());
                // A number is required; a missing name is replaced by the fallback text.
                return number != null
                    ? SuiteLabels.FormatOrderLabel(Convert.ToInt32(number, CultureInfo.InvariantCulture), name != null ? name.ToString() : StringResources.B())
                    : StringResources.B();
            }
            catch
            {
                return StringResources.B();
            }
        }

        public static string SoundsFile
        {
            get
            {
                // Combined on every access from MarketDataCache.BaseDir and two resource segments.
                return Path.Combine(MarketDataCache.BaseDir, StringResources.BfX(), StringResources.BnO());
            }
        }

        public static SoundSettings Sounds
        {
            get
            {
                lock (_lock)
                {
                    // The first read loads from the file. If the file is missing,
                    // StringResources.B() is parsed instead, so settings come from that text.
                    if (!_soundsLoaded)
                    {
                        // The flag is set before reading, so a failed read leaves defaults and is
                        // not retried until Reset or the setter runs.
                        _soundsLoaded = true;
                        try
                        {
                            string path = SoundsFile;
                            _sounds = SoundSettings.FromSettingsText(File.Exists(path) ? File.ReadAllText(path) : StringResources.B());
                        }
                        catch
                        {
                            _sounds = new SoundSettings();
                        }
                    }
                    // Never returns null, even after Reset if the load stored nothing.
                    return _sounds ?? new SoundSettings();
                }
            }
            set
            {
                lock (_lock)
                {
                    // Assigning null stores defaults. Marking the settings as loaded stops a later
                    // get from overwriting them from the file.
                    _sounds = value ?? new SoundSettings();
                    _soundsLoaded = true;
                }
            }
        }

        public static void SaveSounds()
        {
            try
            {
                string path = SoundsFile;
                // The folder is created first because the first save may come before it exists.
                // All errors are swallowed, so saving never throws to the caller.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, Sounds.ToSettingsText());
            }
            catch
            {
            }
        }

        public static string Phase
        {
            get { return _phase; }
        }

        public static double PhaseAgeSec
        {
            // Ticks are 100 ns, so dividing by 1e7 gives seconds; for example, 25,000,000 ticks is
            // 2.5 seconds.
            get { return (DateTime.UtcNow.Ticks - Interlocked.Read(ref _phaseTicks)) / 1e+07; }
        }

        public static bool Stuck
        {
            // True only while a scan runs and its phase has not changed for longer than
            // stuckThresholdSec. With the default of 15, a phase 16 seconds old counts as stuck.
            get { return Thread.VolatileRead(ref _scanGuard) != 0 && PhaseAgeSec > stuckThresholdSec; }
        }

        private static void SetPhase(string phase)
        {
            // Changing the phase restarts the age that Stuck and PhaseAgeSec measure.
            _phase = phase;
            Interlocked.Exchange(ref _phaseTicks, DateTime.UtcNow.Ticks);
        }

        internal static void SetPhaseAt(string phase, DateTime at)
        {
            // Sets any start time for the phase, so PhaseAgeSec and Stuck can be driven without
            // waiting.
            _phase = phase;
            Interlocked.Exchange(ref _phaseTicks, at.Ticks);
        }

        internal static void SetScanning(bool scanning)
        {
            // Sets the guard directly; while it is 1, Scan returns at once.
            Interlocked.Exchange(ref _scanGuard, scanning ? 1 : 0);
        }

        internal static bool TryReportStuck()
        {
            // Leaving the stuck state clears the flag, so the next stuck episode is logged again.
            if (!Stuck)
            {
                Interlocked.Exchange(ref _stuckReported, 0);
                return false;
            }
            // CompareExchange lets only one caller log each episode, even when timer ticks
            // overlap.
            if (Interlocked.CompareExchange(ref _stuckReported, 1, 0) != 0)
            {
                return false;
            }
            // Logs the phase name and its age truncated to whole seconds.
            Log(StringResources.Bno(), string.Concat(new object[] { StringResources.BnP(), _phase, StringResources.Bnp(), (int)PhaseAgeSec, StringResources.BnQ() }));
            return true;
        }

        public static bool Inline
        {
            // True before Start and in inline mode. In that case RequestScan, BuildScanResult and
            // TryGetCharts do their work on the caller's thread.
            get { return !_started || inlineMode; }
        }

        public static int AliveWorkers
        {
            get { return Thread.VolatileRead(ref _aliveWorkers); }
        }

        public static bool Running
        {
            get
            {
                lock (_lock)
                {
                    // Also false after the worker has left its loop on its own, because the worker
                    // clears _workerThread.
                    return _workerThread != null && !_stopRequested;
                }
            }
        }

        public static StatusRecord Snapshot
        {
            get { return _snapshot; }
        }

        public static void Start()
        {
            try
            {
                // Points the funding cache at the NinjaTrader user data folder. A failure is
                // ignored so that Start still proceeds.
                FundedSourceCache.SetStoreRoot(FundedSourceCache.BuildFilePath(NinjaTrader.Core.Globals.UserDataDir));
            }
            catch
            {
            }
            lock (_lock)
            {
                // _started is set even in inline mode; Inline then stays true through inlineMode.
                _started = true;
                _stopRequested = false;
                if (inlineMode)
                {
                    return;
                }
                // When a worker already exists, this wakes it for an immediate pass instead of
                // starting a second thread.
                if (_workerThread != null)
                {
                    _wakeEvent.Set();
                    return;
                }
                // A background thread does not keep the process alive. Below-normal priority keeps
                // scans behind UI work.
                _workerThread = new Thread(WorkerLoop) { IsBackground = true, Name = StringResources.Bnq(), Priority = ThreadPriority.BelowNormal };
                _workerThread.Start();
                // The timer is created once, together with the first worker, and Stop disposes it.
                if (_stuckTimer == null)
                {
                    _stuckTimer = new System.Threading.Timer(OnStuckTimer, null, 5000, 5000);
                }
            }
        }

        public static void Stop()
        {
            Thread worker;
            lock (_lock)
            {
                // The timer is disposed even when there is no worker to stop.
                if (_stuckTimer != null)
                {
                    try { _stuckTimer.Dispose(); }
                    catch { }
                    _stuckTimer = null;
                }
                if (_workerThread == null)
                {
                    return;
                }
                // The flag and the thread are captured under the lock. The wait happens outside it
                // because the worker takes the same lock to exit.
                _stopRequested = true;
                worker = _workerThread;
            }
            // Waking the worker means it sees the flag now instead of sleeping out its interval.
            _wakeEvent.Set();
            try
            {
                // A thread joining itself would block, so that case is skipped. The wait is capped
                // at 200 ms, so Stop can return while the worker is still finishing a scan.
                if (Thread.CurrentThread != worker)
                {
                    worker.Join(200);
                }
            }
            catch
            {
            }
        }

        private static void WorkerLoop()
        {
            // The counter covers the worker's whole life; the finally block decrements it even
            // after an exception.
            Interlocked.Increment(ref _aliveWorkers);
            try
            {
                try
                {
                    Log(StringResources.BnR(), StringResources.B());
                    while (true)
                    {
                        lock (_lock)
                        {
                            // The worker clears its own reference under the lock, so a later Start
                            // creates a fresh thread.
                            if (_stopRequested)
                            {
                                _workerThread = null;
                                break;
                            }
                        }
                        try
                        {
                            // Pruning failures are ignored so the loop keeps running.
                            CommandTracker.PruneDeadEntries();
                        }
                        catch
                        {
                        }
                        // The scan is not forced, so the 900 ms throttle applies; a wake-up sooner
                        // than that returns without scanning.
                        Scan(false);
                        PingUi();
                        // Sleeps up to workerIntervalMs, or less when RequestScan, Start or Stop
                        // sets the event.
                        _wakeEvent.WaitOne(workerIntervalMs);
                    }
                }
                catch
                {
                    // Any exception that escapes ends the loop. Clearing the reference lets Start
                    // create a new worker.
                    lock (_lock)
                    {
                        _workerThread = null;
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref _aliveWorkers);
                Log(StringResources.Bnr(), StringResources.B());
            }
        }

        public static void RequestScan()
        {
            // Inline mode scans on the caller's thread at once. The 900 ms throttle and the scan
            // guard still apply.
            if (Inline)
            {
                Scan(false);
                return;
            }
            _wakeEvent.Set();
        }

        internal static void Reset()
        {
            lock (_lock)
            {
                // Clearing the snapshot and both timestamps makes the next Scan run fully,
                // including window scans. Clearing the sound flag makes the next access reread the
                // file.
                _snapshot = null;
                _lastScanUtc = DateTime.MinValue;
                _lastGatewayCheckUtc = DateTime.MinValue;
                _byWindow.Clear();
                _faceByWindow.Clear();
                _loadedWindows.Clear();
                _soundsLoaded = false;
                _sounds = null;
            }
        }

        private static void Log(string category, string message)
        {
            try
            {
                // The log folder is set on first use when none has been configured.
                if (string.IsNullOrEmpty(DiagnosticLog.LogDirectory))
                {
                    DiagnosticLog.LogDirectory = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.uI());
                }
                // All errors are swallowed, so logging never interrupts a scan or the worker.
                DiagnosticLog.WriteLogEntry(category, StringResources.BfR(), StringResources.B(), StringResources.B(), StringResources.B(), StringResources.B(), -1L, message);
            }
            catch
            {
            }
        }

        /// <summary>Measures how long the settings window's dispatcher takes to answer.</summary>
        private static void PingUi()
        {
            try
            {
                // With no settings window open there is nothing to measure.
                SettingsWindow settings = ScSuiteUi.Current;
                if (settings == null)
                {
                    return;
                }
                // Only one ping is kept in flight. A dispatcher that never runs the callback
                // leaves the flag set, so no more pings are queued.
                if (Interlocked.CompareExchange(ref _pingPending, 1, 0) != 0)
                {
                    return;
                }
                // The stopwatch measures how long the callback waits in the dispatcher queue
                // before it runs.
                Stopwatch clock = Stopwatch.StartNew();
                settings.Dispatcher.InvokeAsync(new Action(delegate
                {
                    long elapsed = clock.ElapsedMilliseconds;
                    Interlocked.Exchange(ref _pingPending, 0);
                    // Only delays over 250 ms are logged.
                    if (elapsed > 250L)
                    {
                        Log(StringResources.CfL(), string.Concat(StringResources.Cfl(), elapsed, StringResources.CfM()));
                    }
                }));
            }
            catch
            {
                // If queuing failed, the callback will never run, so the flag must be cleared
                // here.
                Interlocked.Exchange(ref _pingPending, 0);
            }
        }

        internal static bool T_PingPending
        {
            // Reports whether a ping is still waiting for its dispatcher callback.
            get { return Thread.VolatileRead(ref _pingPending) != 0; }
        }

        public static void Scan(bool force)
        {
            // Re-entry guard: while any thread is scanning, this returns at once. The outer
            // finally clears the guard on every path that got past this check.
            if (Interlocked.CompareExchange(ref _scanGuard, 1, 0) != 0)
            {
                return;
            }
            ExecutionStats stats = new ExecutionStats();
            try
            {
                try
                {
                    DateTime now = DateTime.UtcNow;
                    lock (_lock)
                    {
                        // Throttle. For example, a non-forced call 600 ms after the last accepted
                        // scan returns here, and the finally block still logs and releases the
                        // guard.
                        if (!force && (now - _lastScanUtc).TotalMilliseconds < 900d)
                        {
                            return;
                        }
                        // The time is stamped before the work, so a long scan counts from its
                        // start.
                        _lastScanUtc = now;
                    }
                    CatalogState state = new CatalogState();
                    long mark = stats.Now;
                    SetPhase(StringResources.BnS());
                    // The hook is copied to a local so every later check in this scan sees the
                    // same value.
                    Action<CatalogState> hook = contextHook;
                    if (hook != null)
                    {
                        hook(state);
                    }
                    else
                    {
                        AccountSnapshotter.CaptureSnapshot(state, stats);
                    }
                    if (hook != null)
                    {
                        // In hook mode the capture time is added here; otherwise stats is passed
                        // to CaptureSnapshot instead.
                        stats.TotalElapsed += stats.Now - mark;
                    }
                    mark = stats.Now;
                    // Collects the non-empty symbols. They go to ReadEngineState unless a hook is
                    // set, and they stand in for messages when none are returned.
                    List<string> names = new List<string>();
                    foreach (MarketSnapshot market in state.Markets)
                    {
                        if (market.Symbol.Length > 0)
                        {
                            names.Add(market.Symbol);
                        }
                    }
                    SetPhase(StringResources.Bns());
                    LevelGroup levels;
                    List<string> messages;
                    // With a hook, null is passed for the names, and the messages are then
                    // replaced by the engine's recent log.
                    AccountSnapshotter.ReadEngineState(state, hook != null ? null : names, out levels, out messages);
                    if (hook != null)
                    {
                        messages = MarketDataCache.Engine.GetRecentLog();
                    }
                    // Adds this step's time to stats.CallCount. Later steps add theirs to
                    // ErrorCount and SkipCount the same way, and SampleCount gets the running
                    // total from stats.Now.
                    stats.CallCount += stats.Now - mark;
                    mark = stats.Now;
                    SetPhase(StringResources.BnT());
                    // Window scans run at most every 5 seconds unless the scan is forced. They
                    // only queue work on dispatchers, so their results show up in later scans.
                    if (force || (now - _lastGatewayCheckUtc).TotalSeconds >= 5d)
                    {
                        _lastGatewayCheckUtc = now;
                        ScanWindows();
                    }
                    SetPhase(StringResources.Bnt());
                    // The current command snapshots and chart tools become part of the analysed
                    // state.
                    state.Offers.AddRange(CommandTracker.GetSnapshots(null));
                    state.Rules.AddRange(ChartTools);
                    // The trading day is taken in exchange time, so day statistics match the
                    // exchange's date.
                    DateTime tradingDay = ToExchangeTime(now);
                    foreach (MarketSnapshot market in state.Markets)
                    {
                        try
                        {
                            // Day statistics are loaded only for markets with a non-zero maximum
                            // magnitude. Each series stores the net total followed by the peak
                            // net, and a failure skips that market.
                            if (ReportBuilder.MaxMagnitude(state, market.Symbol) > 0d)
                            {
                                AccountDayStats day = LossTracker.GetStats(market.Symbol, tradingDay);
                                state.Series[market.Symbol] = new double[] { day.NetTotal, day.PeakNet };
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Keys ignore case, so symbols that differ only in casing share one entry.
                    Dictionary<string, FundingState> zones = new Dictionary<string, FundingState>(StringComparer.OrdinalIgnoreCase);
                    Dictionary<string, ScFundedSource> funding = new Dictionary<string, ScFundedSource>(StringComparer.OrdinalIgnoreCase);
                    foreach (MarketSnapshot market in state.Markets)
                    {
                        try
                        {
                            // Funding records are loaded only for markets that have a source
                            // entry; a failed load skips that symbol.
                            if (ReportBuilder.FindSourceEntry(state, market.Symbol) != null)
                            {
                                ScFundedSource source;
                                zones[market.Symbol] = FundedSourceCache.LoadRecord(market.Symbol, out source);
                                funding[market.Symbol] = source;
                            }
                        }
                        catch
                        {
                        }
                    }
                    state.ZonesByKey = zones;
                    state.FundingByKey = funding;
                    stats.ErrorCount += stats.Now - mark;
                    mark = stats.Now;
                    AnalysisResult result = ReportBuilder.BuildAnalysis(state, StringResources.Yd());
                    // The previous snapshot is kept before it is replaced, so sound events compare
                    // the old analysis with the new one.
                    StatusRecord previous = _snapshot;
                    StatusRecord record = new StatusRecord();
                    record.Stats = state;
                    record.Source = result;
                    record.Target = levels;
                    // When no messages were returned, the market symbols are used instead.
                    record.Messages = messages ?? names;
                    record.Timestamp = DateTime.UtcNow;
                    // The Duration field holds the snapshot sequence number, so consecutive
                    // records get 1, 2, 3 and so on.
                    record.Duration = Interlocked.Increment(ref _snapshotSeq);
                    // IsActive is true when the scan collected notes; Title joins those notes with
                    // a separator.
                    record.IsActive = stats.Notes.Count > 0;
                    record.Title = string.Join(StringResources.Baf(), stats.Notes.ToArray());
                    stats.SkipCount += stats.Now - mark;
                    stats.SampleCount = stats.Now;
                    record.Label = stats.ToString();
                    // All fields are set before this volatile write, so readers never see a
                    // half-filled record.
                    _snapshot = record;
                    AlertCache.Refresh(result.Issues, DateTime.Now);
                    // Sounds come from the change between analyses. On the first scan, null is
                    // passed as the previous one.
                    foreach (ScSoundEvent sound in SoundEventPlanner.DetectSoundEvents(previous != null ? previous.Source : null, result, Sounds))
                    {
                        SoundService.PlaySound(sound);
                        TraceLog.Write(StringResources.UT(), StringResources.BnU(), StringResources.Bnu(), SoundSettings.EventName(sound));
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged by type and message, and the previous snapshot stays
                    // published.
                    Log(StringResources.BnV(), ex.GetType().Name + StringResources.LP() + ex.Message);
                }
            }
            finally
            {
                // An early return leaves SampleCount at 0, so it is filled here for the log.
                if (stats.SampleCount == 0L)
                {
                    stats.SampleCount = stats.Now;
                }
                try
                {
                    // Totals over 500 are always logged under one category. Otherwise a routine
                    // entry is written when there are notes, the total exceeds 100, or 60 seconds
                    // have passed; for example, a total of 150 logs even 10 seconds after the last
                    // entry.
                    if (stats.SampleCount > 500L)
                    {
                        Log(StringResources.Bnv(), stats.ToString());
                    }
                    else if (stats.Notes.Count > 0 || stats.SampleCount > 100L || (DateTime.UtcNow - _lastLogUtc).TotalSeconds >= 60d)
                    {
                        _lastLogUtc = DateTime.UtcNow;
                        Log(StringResources.BnW(), stats.ToString());
                    }
                }
                catch
                {
                }
                // The phase is reset before the guard is cleared, so a scan never appears to be
                // running in a finished phase.
                SetPhase(StringResources.Bnw());
                Interlocked.Exchange(ref _scanGuard, 0);
            }
        }

        /// <summary>Converts a UTC time to the exchange's local time, falling back to UTC-4.</summary>
        private static DateTime ToExchangeTime(DateTime utc)
        {
            // Tries two zone ids in order, and the first one the system finds wins.
            foreach (string zoneId in new string[] { StringResources.acl(), StringResources.acM() })
            {
                try
                {
                    return TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById(zoneId));
                }
                catch
                {
                }
            }
            // When neither zone is found, a fixed offset of 4 hours is used, which does not follow
            // daylight saving changes.
            return utc.AddHours(-4d);
        }

        public static string DescribeSnapshot(StatusRecord record)
        {
            // With no record, the text is either a plain placeholder or, while stuck, one naming
            // the current phase.
            if (record == null)
            {
                if (!Stuck)
                {
                    return StringResources.adZ();
                }
                return StringResources.BnX() + _phase + StringResources.aN();
            }
            // A record older than 4 seconds counts as stale. For example, 7.8 seconds is shown as
            // 7, and the phase is included when the scan is stuck.
            double age = (DateTime.UtcNow - record.Timestamp).TotalSeconds;
            if (age > 4d && Stuck)
            {
                return StringResources.Bnx() + ((int)age).ToString(CultureInfo.InvariantCulture) + StringResources.BnY() + _phase + StringResources.aN();
            }
            if (age > 4d)
            {
                return StringResources.Bny() + ((int)age).ToString(CultureInfo.InvariantCulture) + StringResources.BnZ();
            }
            // A fresh record with notes shows them; otherwise StringResources.B() is returned.
            if (record.IsActive)
            {
                return StringResources.Bnz() + record.Title;
            }
            return StringResources.B();
        }

        public static AnalysisResult BuildScanResult(string family)
        {
            StatusRecord record = _snapshot;
            // Only inline mode forces a scan to fill an empty snapshot. In worker mode the caller
            // gets the placeholder until the worker publishes.
            if (record == null && Inline)
            {
                Scan(true);
                record = _snapshot;
            }
            if (record == null)
            {
                return new AnalysisResult { Notes = StringResources.adZ() };
            }
            CatalogState source = record.Stats;
            // A new state is built so that selecting a family does not change the stored snapshot.
            // The lists and Series are copied, while the catalog and the zone and funding maps are
            // shared.
            CatalogState state = new CatalogState();
            state.Catalog = source.Catalog;
            state.SelectedFamily = family;
            state.ZonesByKey = source.ZonesByKey;
            state.FundingByKey = source.FundingByKey;
            state.Markets.AddRange(source.Markets);
            state.Products.AddRange(source.Products);
            state.Rules.AddRange(source.Rules);
            foreach (KeyValuePair<string, double[]> pair in source.Series)
            {
                state.Series[pair.Key] = pair.Value;
            }
            // Offers are taken fresh, so command changes since the snapshot are included.
            state.Offers.AddRange(CommandTracker.GetSnapshots(null));
            AnalysisResult result = ReportBuilder.BuildAnalysis(state, family);
            // Notes are replaced with the freshness text from DescribeSnapshot.
            result.Notes = DescribeSnapshot(record);
            return result;
        }

        public static AnalysisResult Latest
        {
            get
            {
                StatusRecord record = _snapshot;
                if (record == null)
                {
                    return null;
                }
                return record.Source;
            }
        }

        public static bool TryGetCharts(TradeMirror mirror, out LevelGroup levels, out List<string> messages)
        {
            // Inline mode reads the mirror directly. Otherwise the mirror is ignored and the
            // snapshot's levels and messages are returned.
            if (Inline)
            {
                levels = mirror.GetSnapshot();
                messages = mirror.GetRecentLog();
                return true;
            }
            StatusRecord record = _snapshot;
            // Returns false until a scan has published levels.
            if (record == null || record.Target == null)
            {
                levels = null;
                messages = null;
                return false;
            }
            levels = record.Target;
            messages = record.Messages;
            return true;
        }

        /// <summary>Tools found on live chart windows in the last few seconds. NEVER throws.</summary>
        public static List<SourceEntry> ChartTools
        {
            get
            {
                // The same local-copy pattern as HostScans: a null result or an exception becomes
                // an empty list.
                Func<List<SourceEntry>> provider = chartToolProvider;
                if (provider != null)
                {
                    try { return provider() ?? new List<SourceEntry>(); }
                    catch { return new List<SourceEntry>(); }
                }
                List<SourceEntry> tools = new List<SourceEntry>();
                DateTime now = DateTime.UtcNow;
                lock (_lock)
                {
                    foreach (KeyValuePair<object, KeyValuePair<DateTime, List<SourceEntry>>> pair in _byWindow)
                    {
                        // Uses the same 6-second cutoff as HostScans; stale windows contribute
                        // nothing.
                        if ((now - pair.Value.Key).TotalSeconds < 6d)
                        {
                            tools.AddRange(pair.Value.Value);
                        }
                    }
                }
                return tools;
            }
        }

        public static List<string> ChartInstruments
        {
            get
            {
                List<string> names = new List<string>();
                lock (_lock)
                {
                    foreach (KeyValuePair<object, KeyValuePair<WeakReference, List<string>>> pair in _faceByWindow)
                    {
                        // Only windows that have not been collected count. Names are kept distinct
                        // in first-seen order.
                        if (pair.Value.Key.IsAlive)
                        {
                            foreach (string name in pair.Value.Value)
                            {
                                if (!names.Contains(name))
                                {
                                    names.Add(name);
                                }
                            }
                        }
                    }
                }
                return names;
            }
        }

        public static string ScanText
        {
            get
            {
                int windows;
                lock (_lock)
                {
                    // The lock is released before ChartTools runs, because ChartTools takes the
                    // same lock itself.
                    windows = _faceByWindow.Count;
                }
                return string.Concat(new object[] { windows, StringResources.BOA(), ChartTools.Count, StringResources.BOa() });
            }
        }

        internal static System.Windows.Window FindWindowByInstrument(string instrument)
        {
            lock (_lock)
            {
                foreach (KeyValuePair<object, KeyValuePair<WeakReference, List<string>>> pair in _faceByWindow)
                {
                    System.Windows.Window win = pair.Value.Key.Target as System.Windows.Window;
                    if (win == null) continue;
                    foreach (string name in pair.Value.Value)
                    {
                        // Both names are cleaned and compared case-insensitively. The first live
                        // window that matches is returned, and dictionary order decides between
                        // ties.
                        if (string.Equals(SuiteGroups.CleanName(name), SuiteGroups.CleanName(instrument), StringComparison.OrdinalIgnoreCase))
                        {
                            return win;
                        }
                    }
                }
            }
            return null;
        }

        internal static string GetFirstInstrumentName(object tool)
        {
            try
            {
                // Only the first element is read. An empty array, a null first element or any
                // failure returns StringResources.B().
                Array items = UiInvoker.GetMemberValue(tool, StringResources.BOB()) as Array;
                if (items != null && items.Length > 0 && items.GetValue(0) != null)
                {
                    return InstrumentNameOf(UiInvoker.GetMemberValue(items.GetValue(0), StringResources.aaJ()));
                }
            }
            catch
            {
            }
            return StringResources.B();
        }

        internal static void FillChartTool(object onScan, SourceEntry tool)
        {
            try
            {
                // A tool is secondary when its type comes from an assembly other than the one
                // containing CommandTracker.
                tool.IsSecondary = onScan.GetType().Assembly != typeof(CommandTracker).Assembly;
                tool.Note = UiInvoker.GetMemberValue(onScan, StringResources.BOb()) as string ?? StringResources.B();
                // For a group SuiteGuard does not know, only IsSecondary and Note are filled in.
                if (!SuiteGuard.IsKnownSuiteName(tool.Group))
                {
                    return;
                }
                // A note that matches a known command snapshot ends here without any logging.
                if (tool.Note.Length > 0 && CommandTracker.GetSnapshot(tool.Note) != null)
                {
                    return;
                }
                // Throttle key from name, label and kind. For example, a tool seen every second is
                // logged at most once every 30 seconds.
                string text = tool.Name + StringResources.p() + tool.Label + StringResources.p() + tool.Kind;
                DateTime utcNow = DateTime.UtcNow;
                lock (_lock)
                {
                    DateTime value;
                    if (_lastStampByKey.TryGetValue(text, out value) && utcNow - value < logThrottle)
                    {
                        return;
                    }
                    _lastStampByKey[text] = utcNow;
                }
                warningCount++;
                // Only the first 4 characters of the note are written to the log.
                Log(StringResources.BOC(), StringResources.ave() + ((tool.Note.Length > 0) ? tool.Note.Substring(0, Math.Min(4, tool.Note.Length)) : StringResources.It()) + StringResources.avF() + tool.Label + StringResources.avf() + LicenseAliases.AliasGroup(FamilyCatalog.ResolveKnownFamily(tool.Label)) + StringResources.avG() + tool.Kind + StringResources.BOc() + tool.Group + StringResources.BOD() + (tool.IsSecondary ? StringResources.BOd() : StringResources.B()));
                // Secondary tools are only logged; no method is invoked on them.
                if (tool.IsSecondary)
                {
                    return;
                }
                // Looks up a public instance method with no parameters, named by BOE(). A
                // non-empty string it returns replaces Note.
                MethodInfo method = onScan.GetType().GetMethod(StringResources.BOE(), BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    return;
                }
                string text2 = method.Invoke(onScan, null) as string;
                methodInvokeCount++;
                if (!string.IsNullOrEmpty(text2))
                {
                    tool.Note = text2;
                }
                // Logs whether the returned value matches a command snapshot, again showing only
                // its first 4 characters.
                Log(StringResources.avi(), StringResources.BOe() + tool.Label + StringResources.avG() + tool.Kind + StringResources.Ee() + ((CommandTracker.GetSnapshot(text2) != null) ? (StringResources.BOf() + text2.Substring(0, Math.Min(4, text2.Length)) + StringResources.aN()) : StringResources.BOF()));
            }
            catch
            {
            }
        }

        /// <summary>Prunes windows NinjaTrader has closed, then queues a scan of every open chart window
        /// on its own dispatcher. NEVER throws.</summary>
        private static void ScanWindows()
        {
            try
            {
                // Reads a public static field of Globals by reflection. If the field is missing or
                // not enumerable, nothing is scanned this round.
                FieldInfo field = typeof(NinjaTrader.Core.Globals).GetField(StringResources.BOG(), BindingFlags.Static | BindingFlags.Public);
                IEnumerable enr = field != null ? field.GetValue(null) as IEnumerable : null;
                if (enr == null)
                {
                    return;
                }
                List<System.Windows.Window> live = new List<System.Windows.Window>();
                bool taken = false;
                try
                {
                    try
                    {
                        // The collection itself is locked with a zero timeout. If another thread
                        // holds it, this round is skipped rather than blocking the worker.
                        Monitor.TryEnter(enr, 0, ref taken);
                        if (!taken)
                        {
                            return;
                        }
                        foreach (object current in enr)
                        {
                            System.Windows.Window window = current as System.Windows.Window;
                            if (window == null) continue;
                            // Keeps chart windows and windows whose type's full name matches
                            // BOg().
                            if (window is NinjaTrader.Gui.Chart.Chart || window.GetType().FullName == StringResources.BOg())
                            {
                                live.Add(window);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // The lock is released only if it was taken.
                    if (taken)
                    {
                        Monitor.Exit(enr);
                    }
                }
                lock (_lock)
                {
                    List<object> dead = new List<object>();
                    // Windows that were collected or are no longer open are removed from all three
                    // per-window maps.
                    foreach (KeyValuePair<object, KeyValuePair<WeakReference, List<string>>> fp in _faceByWindow)
                        if (!fp.Value.Key.IsAlive || !live.Contains(fp.Value.Key.Target as System.Windows.Window)) dead.Add(fp.Key);
                    foreach (object d in dead)
                    {
                        _faceByWindow.Remove(d);
                        _byWindow.Remove(d);
                        _scanByWindow.Remove(d);
                    }
                }
                foreach (System.Windows.Window win in live)
                {
                    lock (_lock)
                    {
                        // A window whose scan is still queued is not queued again; ScanWindow
                        // removes the mark when it finishes.
                        if (_loadedWindows.Contains(win)) continue;
                        _loadedWindows.Add(win);
                    }
                    System.Windows.Window chart = win;
                    // The window is captured as its own local for the delegate.
                    Action act = delegate { ScanWindow(chart); };
                    try
                    {
                        // The scan is queued on the window's own UI thread, where its members can
                        // be read. ScanWindows does not wait for it.
                        win.Dispatcher.InvokeAsync(act);
                    }
                    catch
                    {
                        // If queuing fails, the mark is removed so the next round can try again.
                        lock (_lock)
                        {
                            _loadedWindows.Remove(win);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>Collects the tools of one chart window; runs on that window's dispatcher.</summary>
        private static void ScanWindow(System.Windows.Window win)
        {
            try
            {
                try
                {
                    List<SourceEntry> tools = new List<SourceEntry>();
                    List<string> faces = new List<string>();
                    List<SessionReport> portfolios = new List<SessionReport>();
                    // The title comes from one member, then a second one, then
                    // StringResources.B().
                    object rawTitle = UiInvoker.GetMemberValue(win, StringResources.Cfm());
                    if (rawTitle == null) rawTitle = UiInvoker.GetMemberValue(win, StringResources.CfN());
                    if (rawTitle == null) rawTitle = StringResources.B();
                    string title = rawTitle.ToString();
                    // For each tool the window reports, this records its instrument name and
                    // builds a report keyed by the tool's minted key.
                    foreach (object tools2 in ToolsOf(win))
                    {
                        string face = InstrumentNameOf(UiInvoker.GetMemberValue(tools2, StringResources.aaJ()));
                        if (face.Length > 0 && !faces.Contains(face)) faces.Add(face);
                        SessionReport portfolio = new SessionReport();
                        portfolio.Title = MintToken(tools2, win);
                        portfolio.Summary = title;
                        portfolio.Footer = face;
                        portfolio.Footnote = DescribeTool(tools2);
                        portfolios.Add(portfolio);
                        // Two passes read the primary and the secondary item lists; IsPrimary
                        // records which list an item came from.
                        foreach (bool primary in new bool[] { true, false })
                        {
                            IEnumerable items = UiInvoker.GetMemberValue(tools2, primary ? StringResources.CfO() : StringResources.Cfn()) as IEnumerable;
                            if (items == null) continue;
                            foreach (object item in items)
                            {
                                if (item == null) continue;
                                // The code comes from a member, or from the type name when that
                                // member is missing. If the code does not parse as a module, the
                                // type name is tried, and the item is skipped if neither parses.
                                object rawCode = UiInvoker.GetMemberValue(item, StringResources.Cfo());
                                if (rawCode == null) rawCode = item.GetType().Name;
                                string code = rawCode.ToString();
                                if (!SuiteGuard.ParseModule(code).HasValue)
                                {
                                    if (!SuiteGuard.ParseModule(item.GetType().Name).HasValue) continue;
                                    code = item.GetType().Name;
                                }
                                object owner = UiInvoker.GetMemberValue(item, StringResources.aaI());
                                // The label comes from the item's first instrument, falling back
                                // to the tool's instrument.
                                string label = GetFirstInstrumentName(item);
                                if (label.Length == 0) label = face;
                                SourceEntry tool = new SourceEntry();
                                tool.Name = title;
                                tool.Code = code;
                                object group = UiInvoker.GetMemberValue(item, StringResources.aaN());
                                tool.Group = (group ?? StringResources.B()).ToString();
                                tool.Label = label;
                                if (owner == null)
                                {
                                    tool.Kind = StringResources.B();
                                }
                                else
                                {
                                    object kind = UiInvoker.GetMemberValue(owner, StringResources.Cfo());
                                    tool.Kind = (kind ?? StringResources.B()).ToString();
                                }
                                tool.IsPrimary = primary;
                                // Only primary items whose module parses to the default value go
                                // through FillChartTool. All others just get IsSecondary and Note.
                                if (primary && SuiteGuard.ParseModule(code) == default(ScSuiteModule))
                                {
                                    FillChartTool(item, tool);
                                }
                                else
                                {
                                    try
                                    {
                                        tool.IsSecondary = item.GetType().Assembly != typeof(CommandTracker).Assembly;
                                        tool.Note = UiInvoker.GetMemberValue(item, StringResources.BOb()) as string ?? StringResources.B();
                                    }
                                    catch
                                    {
                                    }
                                }
                                tools.Add(tool);
                                portfolio.Rows.Add(tool);
                            }
                        }
                    }
                    // The results replace the window's previous entries in all three maps with
                    // fresh timestamps.
                    lock (_lock)
                    {
                        _byWindow[win] = new KeyValuePair<DateTime, List<SourceEntry>>(DateTime.UtcNow, tools);
                        _faceByWindow[win] = new KeyValuePair<WeakReference, List<string>>(new WeakReference(win), faces);
                        _scanByWindow[win] = new KeyValuePair<DateTime, List<SessionReport>>(DateTime.UtcNow, portfolios);
                        // Each report is stamped with the creation time of its key, matched by
                        // title.
                        foreach (SessionReport m in portfolios)
                        {
                            foreach (WindowRecord f in _tokens)
                            {
                                if (f.Key == m.Title) m.Generated = f.CreatedUtc;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // The queued mark is always removed, so ScanWindows can queue this window again
                // even after a failure.
                lock (_lock)
                {
                    _loadedWindows.Remove(win);
                }
            }
        }

        private static string InstrumentNameOf(object instrument)
        {
            // A null instrument or a null name gives StringResources.B().
            if (instrument == null)
            {
                return StringResources.B();
            }
            object name = UiInvoker.GetMemberValue(instrument, StringResources.BOH());
            if (name == null)
            {
                return StringResources.B();
            }
            return name.ToString();
        }

        /// <summary>Every tool a chart window reports, directly and through its tabs.</summary>
        private static List<object> ToolsOf(System.Windows.Window win)
        {
            List<object> tools = new List<object>();
            // Collects the tool on the window itself first, then one per tab entry. An entry is
            // unwrapped through BOi() when that member exists, and tools already listed are
            // skipped.
            object a = UiInvoker.GetMemberValue(win, StringResources.BOh());
            if (a != null) tools.Add(a);
            IEnumerable keys = UiInvoker.GetMemberValue(UiInvoker.GetMemberValue(win, StringResources.BOI()), StringResources.BnC()) as IEnumerable;
            if (keys != null)
            {
                foreach (object k in keys)
                {
                    object key = UiInvoker.GetMemberValue(k, StringResources.BOi()) ?? k;
                    object v = UiInvoker.GetMemberValue(key, StringResources.BOJ());
                    if (v != null && !tools.Contains(v)) tools.Add(v);
                }
            }
            return tools;
        }

        private static void OnStuckTimer(object state)
        {
            // Exceptions are swallowed because an exception left unhandled in a timer callback
            // would end the process.
            try
            {
                TryReportStuck();
            }
            catch
            {
            }
        }

        /// <summary>
        /// One minted key: weak references to its tool and window, and the mint time that
        /// ScanWindow copies into reports as Generated.
        /// </summary>
        private sealed class WindowRecord
        {
            public string Key;
            public WeakReference OwnerRef;
            public WeakReference WindowRef;
            public DateTime CreatedUtc;
        }
    }
}
