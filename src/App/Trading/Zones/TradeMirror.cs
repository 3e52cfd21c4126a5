/*
 * Copies the source account's fills onto a set of follower accounts and mirrors its working stop
 * and limit exits as scaled, OCO-linked copies. Platform callbacks copy their event data and queue
 * an action through Dispatch, so all state changes run one at a time under SyncRoot. A master fill
 * updates a tracked net position per instrument, each follower's target is recomputed by
 * ComputeTarget, and SyncInstrument either sends a market order toward it or, once the quantities
 * match, rebuilds protection with SyncProtection. Follower order and execution events feed back
 * into InstrumentState and trigger the next sync, while Refresh and Resync reconcile tracked
 * quantities with the accounts' real positions. AdoptCore must succeed before any handler is
 * subscribed, and StopCore removes them. Seen execution keys, follower quantities and daily PnL
 * are written under DataFolder so a later activation can skip replayed fills and accept positions
 * it already recorded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using Resources;
using VelneFenLib.Auto;

namespace App.Trading.Zones
{
    /// <summary>
    /// Motor del add-on de copia: replica las posiciones de la cuenta Master y sus órdenes de protección
    /// (Stop/StopLimit y Limit) en las cuentas seguidoras, con cantidad escalada por multiplicador.
    /// Gestiona la configuración persistente, el registro de eventos y la consola. Thread-safe.
    /// </summary>
    public sealed class TradeMirror
    {
        // ------------------------------------------------------------------
        // Metadatos
        // ------------------------------------------------------------------
        public const string Version = "3.0.0.35";

        /// <summary>Prefijo que identifica copias generadas por el add-on en el campo Name de la orden.</summary>
        public const string CopyPrefix = "SCCOPY|";

        /// <summary>Prefijo de las órdenes de cierre enviadas por el propio add-on.</summary>
        public const string FlatPrefix = "SCFLAT|";

        public const string ProductCode = "2231818";

        public const int MaxRetries = 2;

        /// <summary>
        /// The twelve semicolon-separated columns are in the same order as the fields the
        /// nine-argument Log overload joins for each CSV row, from the local and clock timestamps
        /// through origin and detail.
        /// </summary>
        public const string CsvHeader =
            "hora_local;hora_utc;tipo;master;follower;instrumento;cantidad;precio;precio_master;slippage_ticks;origen;detalle";

        public const int BatchSize = 250;

        // ------------------------------------------------------------------
        // Delegados y configuración pública
        // ------------------------------------------------------------------
        public readonly object SyncRoot;
        /// <summary>
        /// Replaced as a whole by LoadState when a stored file deserializes. AdoptCore reads Source
        /// and Items only at activation, so editing the list afterwards does not change the running
        /// followers.
        /// </summary>
        public SettingsList Settings;
        public string DataFolder;
        /// <summary>
        /// Every timestamp used for timeouts, change cooldowns, entry ages and the trading day
        /// comes from this delegate. It defaults to UTC, and GetTradingDay treats its result as
        /// UTC.
        /// </summary>
        public Func<DateTime> ClockFunc;
        /// <summary>
        /// Defaults to FindAccount. AdoptCore and GetSnapshot resolve account names only through
        /// this delegate.
        /// </summary>
        public Func<string, Account> AccountLookup;
        /// <summary>
        /// The returned array is read by position: index 0 and 1 are treated as bid and ask, and
        /// index 2, when present and not NaN, is preferred as the mark in PnL. With no provider or
        /// a short array, the stop-distance check is skipped and unrealized PnL adds nothing for
        /// that instrument.
        /// </summary>
        public Func<Instrument, double[]> PriceProvider;
        /// <summary>
        /// Receives every console line with a resource prefix. Exceptions thrown by the sink are
        /// swallowed so logging never interrupts a dispatched action.
        /// </summary>
        public Action<string> LogSink;
        /// <summary>
        /// AdoptCore refuses to start unless this returns true. The constructor default returns
        /// false, so it must be replaced before activation can succeed.
        /// </summary>
        public Func<bool> IsEnabledProvider;
        /// <summary>
        /// Consulted only when the source or a usable follower fails IsPracticeAccount. Activation
        /// then needs both this delegate to return true and the caller's confirmed flag.
        /// </summary>
        public Func<bool> ConfirmProvider;
        /// <summary>
        /// Any non-null string returned here blocks activation, is logged and is returned to the
        /// caller of Adopt unchanged.
        /// </summary>
        public Func<string> PreflightCheck;
        /// <summary>
        /// Seconds a protective-order cancel may stay pending in Refresh before the follower gets a
        /// timeout fault. It does not cancel or retry anything by itself.
        /// </summary>
        public double OrderTimeoutSeconds;
        /// <summary>
        /// Seconds SyncProtection waits for a broker confirmation of a Change request before
        /// dropping the pending flag and sending a new change.
        /// </summary>
        public double ResubmitCooldownSeconds;
        /// <summary>
        /// Number of consecutive Refresh passes with disagreement between tracked and real
        /// quantities before the master health or a follower's status turns to the mismatch label.
        /// </summary>
        public int MaxMismatchCycles;

        // ------------------------------------------------------------------
        // Estado interno
        // ------------------------------------------------------------------
        private volatile bool isActive;
        /// <summary>
        /// Set only by AdoptCore. Events from any other account are ignored by
        /// HandleMasterExecution.
        /// </summary>
        private Account masterAccount;
        private string masterName;
        /// <summary>
        /// Keyed by instrument FullName. Quantity is signed (positive long, negative short) and is
        /// built from master fills, seeded at activation and overwritten by Resync.
        /// </summary>
        private readonly Dictionary<string, InstrumentPosition> masterPositions;
        /// <summary>
        /// Holds every enabled follower from the settings, including those whose Error is
        /// non-empty. Those are kept so the snapshot can show their reason, but every sync, refresh
        /// and event path skips them.
        /// </summary>
        private readonly List<FollowerState> followers;
        /// <summary>
        /// Maps an order Name tag to its ManagedOrder across all followers. A working copy-tagged
        /// order whose Name is missing here is treated as stray and cancelled.
        /// </summary>
        private readonly Dictionary<string, ManagedOrder> ordersByTag;
        /// <summary>
        /// Together with seenEventOrder this is a FIFO-bounded set of processed execution keys. The
        /// queue keeps insertion order so the oldest key can be evicted once more than 5000 are
        /// held.
        /// </summary>
        private readonly HashSet<string> seenEvents;
        private readonly Queue<string> seenEventOrder;
        /// <summary>
        /// Keyed by follower name, '|' and instrument FullName. Each array holds one element, the
        /// signed quantity last recorded for that pair; ValidateFollower compares it with the live
        /// position.
        /// </summary>
        private readonly Dictionary<string, int[]> savedQuantities;
        private readonly Dictionary<string, double> savedPrices;
        /// <summary>
        /// Keyed by follower name. The value is the trading day, realized PnL and, when positive,
        /// commission, joined with '|', as built by StoreDailyPnl.
        /// </summary>
        private readonly Dictionary<string, string> savedPnl;
        private readonly List<string> logLines;
        /// <summary>
        /// One counter shared by copy tags, OCO ids and flatten order names, so each number is used
        /// once per session tag.
        /// </summary>
        private int sequence;
        private readonly string sessionTag;
        private int duplicateCount;
        private int eventCount;
        /// <summary>
        /// Origin label and order name of the last master fill. Follower entry and fill log lines
        /// reuse it so a copy can be traced to its cause.
        /// </summary>
        private string lastOrigin;
        /// <summary>
        /// Empty until Refresh first computes a health label. GetSnapshot shows the OK label while
        /// it is empty.
        /// </summary>
        private string masterHealth;
        private string lastAlert;
        private int mismatchCycles;
        /// <summary>
        /// Assigns each master order a number the first time PlanProtection sees it. Sorting by
        /// this number keeps the split of protective quantities stable between passes, and orders
        /// without an OCO id use it in their group key.
        /// </summary>
        private readonly Dictionary<Order, int> orderSequence;
        private int orderSequenceCounter;
        /// <summary>
        /// Guards only actionQueue and draining. It is never held while an action runs, so new
        /// actions can be enqueued from any thread while another is executing.
        /// </summary>
        private readonly object queueLock;
        private readonly Queue<Action> actionQueue;
        private bool draining;
        /// <summary>
        /// Resolved once on first use and shared by all instances because the field is static.
        /// </summary>
        private static TimeZoneInfo tradingZone;

        public bool Active
        {
            // Read without SyncRoot. The field is volatile, and it is only written inside
            // dispatched actions.
            get { return isActive; }
        }

        /// <summary>
        /// The provider defaults make activation fail until a host replaces IsEnabledProvider, and
        /// ConfirmProvider returns false until replaced. Any activation involving a non-practice
        /// account is therefore refused by default.
        /// </summary>
        public TradeMirror()
        {
            SyncRoot = new object();
            Settings = new SettingsList();
            DataFolder = string.Empty;
            ClockFunc = () => DateTime.UtcNow;
            AccountLookup = FindAccount;
            IsEnabledProvider = () => false;
            ConfirmProvider = () => false;
            PreflightCheck = () => null;
            OrderTimeoutSeconds = 5d;
            ResubmitCooldownSeconds = 5d;
            MaxMismatchCycles = 3;
            masterName = string.Empty;
            masterPositions = new Dictionary<string, InstrumentPosition>();
            followers = new List<FollowerState>();
            // Ordinal comparison keeps tag and execution-key lookups exact and independent of
            // culture.
            ordersByTag = new Dictionary<string, ManagedOrder>(StringComparer.Ordinal);
            seenEvents = new HashSet<string>(StringComparer.Ordinal);
            seenEventOrder = new Queue<string>();
            savedQuantities = new Dictionary<string, int[]>();
            savedPrices = new Dictionary<string, double>();
            savedPnl = new Dictionary<string, string>();
            logLines = new List<string>();
            lastOrigin = string.Empty;
            masterHealth = string.Empty;
            lastAlert = string.Empty;
            orderSequence = new Dictionary<Order, int>();
            queueLock = new object();
            actionQueue = new Queue<Action>();
            // Whole minutes elapsed since a fixed reference are wrapped by the modulus and
            // formatted with a resource pattern. The text is embedded in every tag and OCO id, so
            // runs started at different minutes produce different tags.
            sessionTag = ((int)(DateTime.UtcNow - new DateTime(2026, 1, 1)).TotalMinutes % 1679616).ToString(StringResources.cm());
        }

        // ------------------------------------------------------------------
        // Cuentas y lectura segura de colecciones de la plataforma
        // ------------------------------------------------------------------
        private static Account FindAccount(string name)
        {
            // Copies Account.All under its monitor with a 100 ms wait and returns the first
            // non-null account whose Name matches exactly, case-sensitively. It returns null both
            // when the lock times out and when nothing matches.
            List<Account> accounts;
            if (!TryCopyLocked<Account>(Account.All, 100, out accounts))
                return null;

            foreach (Account account in accounts)
            {
                if (account != null && account.Name == name)
                    return account;
            }
            return null;
        }

        /// <summary>
        /// Returns an empty list rather than failing when Account.All cannot be locked in time.
        /// Accounts with an empty name are omitted.
        /// </summary>
        public static List<string> GetAccountNames()
        {
            List<string> names = new List<string>();
            List<Account> accounts;
            if (!TryCopyLocked<Account>(Account.All, 100, out accounts))
                return names;

            foreach (Account account in accounts)
            {
                if (account != null && !string.IsNullOrEmpty(account.Name))
                    names.Add(account.Name);
            }
            return names;
        }

        /// <summary>Copia los elementos de una colección de la plataforma bajo su propio lock; false si el lock no se obtiene a tiempo.</summary>
        public static bool TryCopyLocked<T>(IEnumerable source, int timeoutMs, out List<T> items) where T : class
        {
            // A null source counts as readable and yields an empty list. Elements that are not of
            // type T are silently skipped.
            items = new List<T>();
            if (source == null)
                return true;

            bool taken = false;
            try
            {
                // Locks on the collection object itself and waits at most timeoutMs. A timeout
                // returns false, which lets callers tell "could not read" apart from "empty".
                Monitor.TryEnter(source, timeoutMs, ref taken);
                if (!taken)
                    return false;

                foreach (object item in source)
                {
                    T typed = item as T;
                    if (typed != null)
                        items.Add(typed);
                }
                return true;
            }
            catch
            {
                return true;
            }
            finally
            {
                // Exit only when TryEnter actually took the monitor; exiting an untaken monitor
                // would throw.
                if (taken)
                    Monitor.Exit(source);
            }
        }

        /// <summary>
        /// Matches either of two resource prefixes at the start of the name, ignoring case.
        /// Non-matching accounts trigger the confirmation requirement in AdoptCore.
        /// </summary>
        public static bool IsPracticeAccount(string name)
        {
            return !string.IsNullOrEmpty(name) &&
                (name.StartsWith(StringResources.aCj(), StringComparison.OrdinalIgnoreCase) ||
                 name.StartsWith(StringResources.aCK(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Ordinal substring test. A marked name is refused as source or follower, and
        /// CreateAndSubmit refuses to send orders for it.
        /// </summary>
        public static bool HasBlockedMarker(string name)
        {
            return name != null && name.IndexOf(StringResources.aCL(), StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Copies are recognized only by CopyPrefix at the start of Name. Orders named with
        /// FlatPrefix are not copies, so master flatten fills are still processed as master
        /// activity.
        /// </summary>
        public static bool IsCopyOrder(Order order)
        {
            return order != null && order.Name != null && order.Name.StartsWith(CopyPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Includes every state in which an order may still fill or change, including pending
        /// cancels and changes. ManagedOrder.Live, stray detection and foreign-order detection all
        /// depend on this set.
        /// </summary>
        private static bool IsWorkingState(OrderState state)
        {
            return state == OrderState.Accepted ||
                   state == OrderState.Initialized ||
                   state == OrderState.PartFilled ||
                   state == OrderState.CancelPending ||
                   state == OrderState.ChangePending ||
                   state == OrderState.Submitted ||
                   state == OrderState.TriggerPending ||
                   state == OrderState.Working ||
                   state == OrderState.CancelSubmitted ||
                   state == OrderState.ChangeSubmitted;
        }

        /// <summary>
        /// Narrower than IsWorkingState. SyncProtection uses it to hold back a target until its
        /// paired stop has been accepted by the broker.
        /// </summary>
        private static bool IsAcknowledgedState(OrderState state)
        {
            return state == OrderState.Accepted || state == OrderState.Working || state == OrderState.TriggerPending;
        }

        /// <summary>
        /// Buy and BuyToCover give +1. Every other action, such as Sell or SellShort, is counted as
        /// negative wherever fills are signed.
        /// </summary>
        private static bool IsBuyAction(OrderAction action)
        {
            return action == OrderAction.Buy || action == OrderAction.BuyToCover;
        }

        // --- Helpers de instrumento / precio ---

        private static string GetMasterName(Instrument instrument)
        {
            // Any exception or missing part yields an empty string, which makes the instrument
            // unsupported and unmappable.
            try
            {
                return instrument != null && instrument.MasterInstrument != null
                    ? instrument.MasterInstrument.Name ?? string.Empty
                    : string.Empty;
            }
            catch { return string.Empty; }
        }

        private static string GetFullName(Instrument instrument)
        {
            try { return instrument != null ? instrument.FullName ?? string.Empty : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Falls back to 0.25 when the tick size is zero, negative or cannot be read, so divisions
        /// by the tick never divide by zero.
        /// </summary>
        private static double GetTickSize(Instrument instrument)
        {
            try
            {
                double t = instrument.MasterInstrument.TickSize;
                return t > 0 ? t : 0.25;
            }
            catch { return 0.25; }
        }

        /// <summary>
        /// Falls back to 20.0 when the instrument cannot be read. The value converts price
        /// differences into money in realized and unrealized PnL.
        /// </summary>
        private static double GetPointValue(Instrument instrument)
        {
            try { return instrument.MasterInstrument.PointValue; }
            catch { return 20.0; }
        }

        /// <summary>
        /// Only the two master names also accepted by MapInstrument are processed. Every other
        /// instrument is ignored in positions, fills and flatten orders.
        /// </summary>
        private static bool IsSupportedInstrument(Instrument instrument)
        {
            string master = GetMasterName(instrument);
            return master == StringResources.CF() || master == StringResources.PY();
        }

        /// <summary>
        /// Rounds to the nearest multiple of the tick, with halves away from zero. Example: 4500.13
        /// / 0.25 = 18000.52, which rounds to 18001 and gives 4500.25; an exact half such as
        /// 4500.125 also gives 4500.25.
        /// </summary>
        private static double RoundToTick(double price, double tick)
        {
            return Math.Round(price / tick, MidpointRounding.AwayFromZero) * tick;
        }

        /// <summary>
        /// NaN prints as a resource placeholder; other values use invariant culture so log fields
        /// do not depend on the machine's locale.
        /// </summary>
        private static string FormatPrice(double value)
        {
            return double.IsNaN(value) ? StringResources.It() : value.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Positive numbers get a resource prefix, while zero and negatives print as plain
        /// integers. Example: -2 prints as "-2", and 3 prints as the prefix followed by "3".
        /// </summary>
        private static string FormatSigned(int value)
        {
            return value <= 0 ? value.ToString(CultureInfo.InvariantCulture) : StringResources.HK() + value;
        }

        private static int Sign(int value)
        {
            return value > 0 ? 1 : (value < 0 ? -1 : 0);
        }

        /// <summary>Ejecuta las acciones en serie, de una en una y bajo SyncRoot, en el hilo que las encola primero.</summary>
        public void Dispatch(Action action)
        {
            // Only the caller that finds draining false runs the loop; other callers enqueue and
            // return at once without waiting. An action that calls Dispatch itself therefore
            // queues the new action behind itself, and it runs later in the same loop.
            lock (queueLock)
            {
                actionQueue.Enqueue(action);
                if (draining)
                    return;
                draining = true;
            }

            while (true)
            {
                Action next;
                lock (queueLock)
                {
                    // draining is cleared under queueLock only when the queue is empty. An action
                    // enqueued concurrently is therefore either picked up by this loop or finds
                    // draining false and starts its own.
                    if (actionQueue.Count == 0)
                    {
                        draining = false;
                        break;
                    }
                    next = actionQueue.Dequeue();
                }

                try
                {
                    // Every exception is caught per action, so one failing action neither stops
                    // the loop nor leaves draining stuck at true.
                    lock (SyncRoot)
                        next();
                }
                catch (AdoptException ex)
                {
                    try
                    {
                        lock (SyncRoot)
                            Log(StringResources.Up(), string.Empty, string.Empty, StringResources.BcK() + ex.Message + StringResources.Bck());
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    try
                    {
                        lock (SyncRoot)
                            Log(StringResources.yC(), string.Empty, string.Empty, StringResources.BcL() + ex.GetType().Name + StringResources.hE() + ex.Message);
                    }
                    catch { }
                }
            }
        }

        // ------------------------------------------------------------------
        // Configuración persistente
        // ------------------------------------------------------------------
        public string ConfigPath
        {
            // Built from DataFolder on every read, so changing DataFolder redirects later loads
            // and saves.
            get { return Path.Combine(DataFolder, StringResources.Bcl()); }
        }

        /// <summary>
        /// Runs once per SettingsList: it copies each item's Enabled into Flag and then sets
        /// Loaded, so later calls with the same list do nothing.
        /// </summary>
        public static void ResetEnabledFlags(SettingsList settings)
        {
            if (settings == null || settings.Loaded)
                return;

            foreach (ScanSettings item in settings.Items)
            {
                if (item != null)
                    item.Flag = item.Enabled;
            }

            settings.Loaded = true;
        }

        /// <summary>
        /// Runs three independent steps under SyncRoot. A config read failure is logged and keeps
        /// the current Settings, while failures in the event and position files are swallowed
        /// without a log entry.
        /// </summary>
        public void LoadState()
        {
            lock (SyncRoot)
            {
                try
                {
                    if (File.Exists(ConfigPath))
                    {
                        using (FileStream stream = File.OpenRead(ConfigPath))
                        using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                        {
                            SettingsList loaded = (SettingsList)new XmlSerializer(typeof(SettingsList)).Deserialize(reader);
                            if (loaded != null)
                                Settings = loaded;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(StringResources.Up(), string.Empty, string.Empty, StringResources.BcM() + ex.Message + StringResources.Bcm());
                }

                // Guarantees a non-null Items list so every later loop over Settings.Items can run
                // without a null check.
                if (Settings.Items == null)
                    Settings.Items = new List<ScanSettings>();
                ResetEnabledFlags(Settings);

                try
                {
                    string eventsPath = Path.Combine(DataFolder, StringResources.BcN());
                    if (File.Exists(eventsPath))
                    {
                        string[] lines = File.ReadAllLines(eventsPath);
                        // Only the last 5000 lines are registered, matching RegisterEvent's cap,
                        // with persist false so loading does not append them to the file again.
                        int first = Math.Max(0, lines.Length - 5000);
                        for (int i = first; i < lines.Length; i++)
                            RegisterEvent(lines[i].Trim(), false);
                        // Compacts the file once it passes 6000 lines by rewriting it with the
                        // keys that were retained. Example: 6500 lines leave the last 5000
                        // registered, duplicates among them are dropped by RegisterEvent, and the
                        // rewritten file holds at most 5000 keys.
                        if (lines.Length > 6000)
                            File.WriteAllLines(eventsPath, new List<string>(seenEventOrder).ToArray());
                    }
                }
                catch { }

                try
                {
                    string positionsPath = Path.Combine(DataFolder, StringResources.Bcn());
                    if (File.Exists(positionsPath))
                    {
                        foreach (string line in File.ReadAllLines(positionsPath))
                        {
                            // Rows are tab-separated. A quantity row has a marker, a key, a
                            // quantity and a price; a PnL row has a marker, a follower name, a
                            // day, a realized value and an optional commission.
                            string[] fields = line.Split(new char[] { '\t' });
                            int quantity;
                            double price;
                            if (fields.Length == 4 && fields[0] == StringResources.BcO())
                            {
                                if (int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out quantity) &&
                                    double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out price))
                                {
                                    savedQuantities[fields[1]] = new int[] { quantity };
                                    savedPrices[fields[1]] = price;
                                }
                            }
                            else if ((fields.Length == 4 || fields.Length == 5) && fields[0] == StringResources.Bco())
                            {
                                // Rebuilds the same '|'-joined form that StoreDailyPnl produces,
                                // so RestoreDailyPnl can parse restored and fresh values the same
                                // way.
                                savedPnl[fields[1]] = fields[2] + "|" + fields[3] + (fields.Length == 5 ? "|" + fields[4] : string.Empty);
                            }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Serializes to a temporary file first and only then replaces the real file. A
        /// serialization failure leaves the previous file untouched and returns the exception
        /// message; success returns null.
        /// </summary>
        public string SaveSettings()
        {
            lock (SyncRoot)
            {
                try
                {
                    Directory.CreateDirectory(DataFolder);
                    string temp = ConfigPath + StringResources.Bl();
                    using (FileStream stream = File.Create(temp))
                        new XmlSerializer(typeof(SettingsList)).Serialize(stream, Settings);
                    if (File.Exists(ConfigPath))
                        File.Delete(ConfigPath);
                    File.Move(temp, ConfigPath);
                    return null;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file from savedQuantities and savedPnl on every call, and it is
        /// called after each follower fill and each PnL update. A quantity without a recorded price
        /// is written as 0.
        /// </summary>
        private void SavePositions()
        {
            try
            {
                StringBuilder text = new StringBuilder();
                foreach (KeyValuePair<string, int[]> entry in savedQuantities)
                {
                    text.Append(StringResources.BcP()).Append(entry.Key).Append('\t')
                        .Append(entry.Value[0].ToString(CultureInfo.InvariantCulture)).Append('\t')
                        .Append((savedPrices.ContainsKey(entry.Key) ? savedPrices[entry.Key] : 0d).ToString(StringResources.Ll(), CultureInfo.InvariantCulture))
                        .Append(Environment.NewLine);
                }
                foreach (KeyValuePair<string, string> entry in savedPnl)
                {
                    // The '|' separators in the stored PnL text become tabs, so LoadState sees the
                    // day, realized value and commission as separate fields.
                    text.Append(StringResources.Bcp()).Append(entry.Key).Append('\t').Append(entry.Value.Replace('|', '\t')).Append(Environment.NewLine);
                }

                Directory.CreateDirectory(DataFolder);
                string path = Path.Combine(DataFolder, StringResources.Bcn());
                string temp = path + StringResources.Bl();
                // Writes to a temporary path and then moves it over the target, so a failed write
                // leaves the previous file in place. All I/O errors are swallowed.
                File.WriteAllText(temp, text.ToString());
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temp, path);
            }
            catch { }
        }

        /// <summary>Registra un evento ya procesado; false si ya se había visto.</summary>
        private bool RegisterEvent(string key, bool persist)
        {
            // An empty or null key is reported as already seen and is never stored. Once more than
            // 5000 keys are held, the oldest are evicted, and an evicted key is accepted again if
            // it reappears.
            if (string.IsNullOrEmpty(key) || !seenEvents.Add(key))
                return false;

            seenEventOrder.Enqueue(key);
            while (seenEventOrder.Count > 5000)
                seenEvents.Remove(seenEventOrder.Dequeue());

            if (persist)
            {
                try
                {
                    Directory.CreateDirectory(DataFolder);
                    // With persist true each new key is appended on its own line, which is the
                    // file LoadState replays so that fills repeated after a restart are still
                    // recognized.
                    File.AppendAllText(Path.Combine(DataFolder, StringResources.BcN()), key + Environment.NewLine);
                }
                catch { }
            }
            return true;
        }

        public bool HasSeenEvent(string key)
        {
            // Takes SyncRoot because seenEvents is otherwise changed only inside dispatched
            // actions.
            lock (SyncRoot)
                return seenEvents.Contains(key);
        }

        // ------------------------------------------------------------------
        // Consola y auditoría
        // ------------------------------------------------------------------
        private void Log(string kind, string follower, string instrument, string message)
        {
            // Leaves the quantity, price, master price, slippage and origin columns empty in the
            // CSV row.
            Log(kind, follower, instrument, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, message);
        }

        /// <summary>
        /// Every caller must already hold SyncRoot, because logLines has no lock of its own.
        /// Callers are dispatched actions and LoadState, which hold it.
        /// </summary>
        private void Log(string kind, string follower, string instrument, string quantity, string price, string masterPrice, string slippage, string origin, string message)
        {
            string line = DateTime.Now.ToString(StringResources.adi(), CultureInfo.InvariantCulture) + StringResources.Bs() + kind
                + (follower.Length > 0 ? StringResources.a() + follower : string.Empty)
                + (instrument.Length > 0 ? StringResources.a() + instrument : string.Empty)
                + StringResources.a() + message;
            logLines.Add(line);
            // Drops the oldest line so the console buffer keeps the newest 300.
            if (logLines.Count > 300)
                logLines.RemoveAt(0);

            // Reads the delegate once so a concurrent reassignment cannot turn it null between the
            // check and the call.
            Action<string> sink = LogSink;
            if (sink != null)
            {
                try { sink(StringResources.BcQ() + line); }
                catch { }
            }

            try
            {
                // Without a data folder only the console buffer and the sink receive the line.
                if (string.IsNullOrEmpty(DataFolder))
                    return;

                // One CSV file per local date, named from resource parts around DateTime.Now
                // formatted with a resource pattern. AppendLine also receives a resource string.
                string file = Path.Combine(DataFolder, StringResources.Bcq() + DateTime.Now.ToString(StringResources.aVn(), CultureInfo.InvariantCulture) + StringResources.aVC());
                // The second timestamp comes from ClockFunc, which is UTC by default, while the
                // first uses local time. The free-text fields pass through NormalizeText before
                // being joined.
                Utf8FileHelper.AppendLine(file, StringResources.BcR(), string.Join(StringResources.Bp(), new string[]
                {
                    DateTime.Now.ToString(StringResources.yf(), CultureInfo.InvariantCulture),
                    ClockFunc().ToString(StringResources.yf(), CultureInfo.InvariantCulture),
                    Utf8FileHelper.NormalizeText(kind),
                    Utf8FileHelper.NormalizeText(masterName),
                    Utf8FileHelper.NormalizeText(follower),
                    Utf8FileHelper.NormalizeText(instrument),
                    quantity,
                    price,
                    masterPrice,
                    slippage,
                    Utf8FileHelper.NormalizeText(origin),
                    Utf8FileHelper.NormalizeText(message)
                }));
            }
            catch { }
        }

        public List<string> GetRecentLog()
        {
            // Returns a copy so the caller can enumerate it without holding SyncRoot.
            lock (SyncRoot)
                return new List<string>(logLines);
        }

        // ------------------------------------------------------------------
        // Activación
        // ------------------------------------------------------------------
        public string Adopt(ScAdopt mode, bool confirmed)
        {
            // Runs AdoptCore as a dispatched action and polls up to 500 times at 10 ms, about five
            // seconds, for it to finish; otherwise it returns a resource timeout message. Called
            // from inside a dispatched action it can only time out, because the queued action
            // cannot start until the current one returns.
            string result = null;
            bool done = false;
            Dispatch(() =>
            {
                try
                {
                    try
                    {
                        result = AdoptCore(mode, confirmed);
                    }
                    catch (AdoptException ex)
                    {
                        // Lock timeouts raised while reading positions or orders are turned into a
                        // returned message instead of escaping to Dispatch.
                        result = string.Concat(StringResources.CbK(), ex.Message, StringResources.Cbk());
                    }
                }
                finally
                {
                    done = true;
                }
            });

            for (int attempt = 0; attempt < 500; attempt++)
            {
                lock (SyncRoot)
                {
                    // done is set while the dispatched action holds SyncRoot, so reading it under
                    // the same lock sees the write together with result.
                    if (done)
                        return result;
                }
                Thread.Sleep(10);
            }
            return StringResources.Bcr();
        }

        /// <summary>
        /// Returns a message on every refusal and null on success; an already active engine also
        /// returns null. Nothing is changed until all checks pass and the position snapshots have
        /// been read.
        /// </summary>
        private string AdoptCore(ScAdopt mode, bool confirmed)
        {
            if (isActive)
                return null;

            string blocker = PreflightCheck != null ? PreflightCheck() : null;
            if (blocker != null)
            {
                Log(StringResources.yD(), string.Empty, string.Empty, blocker);
                return blocker;
            }

            if (IsEnabledProvider == null || !IsEnabledProvider())
                return StringResources.BcS();

            // The source name is trimmed before the blocked-marker check and the lookup, so
            // surrounding spaces in the settings do not cause a failed lookup.
            string sourceName = (Settings.Source ?? string.Empty).Trim();
            if (sourceName.Length == 0)
                return StringResources.Bcs();
            if (HasBlockedMarker(sourceName))
                return StringResources.BcT();

            Account source = AccountLookup(sourceName);
            if (source == null)
                return StringResources.Bct() + sourceName + StringResources.BcU();

            // Every enabled, named settings item becomes a follower even when validation fails.
            // Its Error holds the reason, and it is kept for display but never copied to.
            List<FollowerState> candidates = new List<FollowerState>();
            foreach (ScanSettings item in Settings.Items)
            {
                if (item != null && item.Enabled && !string.IsNullOrEmpty(item.Name))
                {
                    FollowerState follower = new FollowerState();
                    follower.Config = item.Clone();
                    follower.Name = item.Name;
                    follower.Error = ValidateFollower(follower, sourceName);
                    candidates.Add(follower);
                }
            }

            if (candidates.Count == 0)
                return StringResources.Bcu();

            // Activation needs at least one follower with an empty Error; if none qualifies, every
            // follower's reason is returned in one message.
            int usable = 0;
            foreach (FollowerState follower in candidates)
            {
                if (follower.Error.Length == 0)
                    usable++;
            }

            if (usable == 0)
            {
                List<string> reasons = new List<string>();
                foreach (FollowerState follower in candidates)
                    reasons.Add(follower.Name + StringResources.LP() + follower.Error);
                return StringResources.BcV() + string.Join(StringResources.a(), reasons.ToArray());
            }

            // Non-practice accounts need two separate approvals: ConfirmProvider must return true
            // and the caller must pass confirmed. The two refusals return different messages.
            List<string> warnings = new List<string>();
            if (!IsPracticeAccount(sourceName))
                warnings.Add(sourceName + StringResources.Bcv());
            foreach (FollowerState follower in candidates)
            {
                if (follower.Error.Length == 0 && !IsPracticeAccount(follower.Name))
                    warnings.Add(follower.Name + StringResources.BcW());
            }

            if (warnings.Count > 0)
            {
                if (ConfirmProvider == null || !ConfirmProvider())
                    return StringResources.Bcw() + string.Join(StringResources.Bt(), warnings.ToArray()) + StringResources.BcX();
                if (!confirmed)
                    return StringResources.Bcx() + string.Join(StringResources.Bt(), warnings.ToArray());
            }

            // Both snapshots are read before any field changes. GetPositions throws AdoptException
            // on a lock timeout, which aborts activation with the previous state intact.
            Dictionary<string, InstrumentPosition> masterSnapshot = ReadPositions(source);
            Dictionary<FollowerState, List<Position>> followerPositions = new Dictionary<FollowerState, List<Position>>();
            foreach (FollowerState follower in candidates)
            {
                if (follower.Error.Length == 0)
                    followerPositions[follower] = GetPositions(follower.Account);
            }

            bool masterOpen = false;
            foreach (InstrumentPosition position in masterSnapshot.Values)
            {
                if (position.Quantity != 0)
                    masterOpen = true;
            }

            // With any open master position, the default ScAdopt value refuses activation. Wait
            // marks the open positions PendingFlatten so they are ignored until flat, and Adopt
            // copies them at once through SyncFollowers.
            if (masterOpen && mode == default(ScAdopt))
                return StringResources.BcY();

            masterAccount = source;
            masterName = sourceName;
            masterPositions.Clear();
            foreach (KeyValuePair<string, InstrumentPosition> entry in masterSnapshot)
            {
                // Only positions that are open at activation and adopted in Wait mode are set
                // aside; a flat position starts copyable.
                entry.Value.PendingFlatten = entry.Value.Quantity != 0 && mode == ScAdopt.Wait;
                masterPositions[entry.Key] = entry.Value;
            }

            // Replaces the follower list, discarding any state from a previous activation;
            // mismatch tracking and master health start over.
            followers.Clear();
            followers.AddRange(candidates);
            mismatchCycles = 0;
            masterHealth = string.Empty;
            lastAlert = string.Empty;

            foreach (FollowerState follower in followers)
            {
                if (follower.Error.Length > 0)
                {
                    Log(StringResources.Bcy(), follower.Name, string.Empty, follower.Error);
                    continue;
                }

                // The daily PnL is restored first, then NetQuantity and AveragePrice are seeded
                // from the account, which ValidateFollower already matched against
                // savedQuantities, so the first sync starts from the real position.
                RestoreDailyPnl(follower);
                foreach (Position position in followerPositions[follower])
                {
                    if (position != null && IsSupportedInstrument(position.Instrument) && position.MarketPosition != MarketPosition.Flat)
                    {
                        InstrumentState state = GetState(follower, position.Instrument);
                        state.NetQuantity = (position.MarketPosition == MarketPosition.Long ? 1 : -1) * position.Quantity;
                        state.AveragePrice = position.AveragePrice;
                    }
                }
                // Stray copies are cancelled before the follower's handlers are attached, so their
                // cancellation events are not processed as tracked orders.
                CancelStrayCopies(follower);
                Subscribe(follower.Account, false);
            }

            // The master is subscribed last and isActive is set after all subscriptions. Events
            // that arrive meanwhile are queued behind this action and see the engine active when
            // they run.
            Subscribe(source, true);
            isActive = true;
            Log(StringResources.aDe(), string.Empty, string.Empty, StringResources.BcZ() + sourceName + StringResources.Bcz() + DescribeFollowers()
                + (masterOpen ? (mode == ScAdopt.Adopt ? StringResources.BDa() : StringResources.BDA()) : string.Empty));
            if (masterOpen && mode == ScAdopt.Adopt)
                SyncFollowers(StringResources.BDB());
            return null;
        }

        private string DescribeFollowers()
        {
            // Lists only usable followers with their multiplier and caption; with none, a resource
            // placeholder is returned.
            List<string> parts = new List<string>();
            foreach (FollowerState follower in followers)
            {
                if (follower.Error.Length == 0)
                    parts.Add(follower.Name + StringResources.EE() + follower.Config.Multiplier.ToString(StringResources.Eo(), CultureInfo.InvariantCulture) + StringResources.Bs() + follower.Config.Caption);
            }
            return parts.Count != 0 ? string.Join(StringResources.Bt(), parts.ToArray()) : StringResources.aID();
        }

        /// <summary>Devuelve el motivo por el que un seguidor no puede copiar, o vacío si está listo.</summary>
        private string ValidateFollower(FollowerState follower, string sourceName)
        {
            // Checks run in order and the first failure is returned: blocked marker, same name as
            // the source ignoring case, a KeyRegistry entry, a non-positive or NaN multiplier, a
            // failed account lookup, working non-copy orders, and open positions. Account is set
            // only after the lookup succeeds.
            string name = follower.Name;
            if (HasBlockedMarker(name))
                return StringResources.BDb();
            if (string.Equals(name, sourceName, StringComparison.OrdinalIgnoreCase))
                return StringResources.BDC();
            if (KeyRegistry.Contains(name))
                return StringResources.BDc();
            if (follower.Config.Multiplier <= 0d || double.IsNaN(follower.Config.Multiplier))
                return StringResources.BDD();

            Account account = AccountLookup(name);
            if (account == null)
                return StringResources.BDd();
            follower.Account = account;

            // Any working order not tagged with CopyPrefix refuses the follower and lists each
            // such order's name and instrument.
            List<string> foreign = new List<string>();
            foreach (Order order in GetOrders(account))
            {
                if (order != null && IsWorkingState(order.OrderState) && !IsCopyOrder(order))
                    foreign.Add((order.Name ?? string.Empty) + StringResources.Bs() + GetFullName(order.Instrument));
            }
            if (foreign.Count > 0)
                return StringResources.BDE() + string.Join(StringResources.Bt(), foreign.ToArray()) + StringResources.aN();

            // An open position is accepted only if savedQuantities holds exactly the same signed
            // quantity for this follower and instrument. Example: long 2 with a saved value of 2
            // passes, while a saved 1 or a missing entry refuses activation.
            foreach (Position position in GetPositions(account))
            {
                if (position != null && position.MarketPosition != MarketPosition.Flat && position.Quantity != 0)
                {
                    int quantity = (position.MarketPosition == MarketPosition.Long ? 1 : -1) * position.Quantity;
                    int[] saved;
                    if (!savedQuantities.TryGetValue(name + "|" + GetFullName(position.Instrument), out saved) || saved[0] != quantity)
                        return StringResources.BDe() + FormatSigned(quantity) + StringResources.Bs() + GetFullName(position.Instrument) + StringResources.BDF();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A null account yields an empty list and counts as readable; the account's Positions
        /// collection is locked for at most 250 ms.
        /// </summary>
        private static bool TryGetPositions(Account account, out List<Position> positions)
        {
            if (account == null)
            {
                positions = new List<Position>();
                return true;
            }
            return TryCopyLocked<Position>(account.Positions, 250, out positions);
        }

        private static bool TryGetOrders(Account account, out List<Order> orders)
        {
            if (account == null)
            {
                orders = new List<Order>();
                return true;
            }
            return TryCopyLocked<Order>(account.Orders, 250, out orders);
        }

        /// <summary>
        /// Turns a lock timeout into an AdoptException. AdoptCore and Resync let it abort the whole
        /// action, while Refresh catches it and skips the master check.
        /// </summary>
        private static List<Position> GetPositions(Account account)
        {
            List<Position> values;
            if (!TryGetPositions(account, out values))
                throw new AdoptException(StringResources.BDf() + (account != null ? account.Name : StringResources.Ce()));
            return values;
        }

        private static List<Order> GetOrders(Account account)
        {
            List<Order> values;
            if (!TryGetOrders(account, out values))
                throw new AdoptException(StringResources.BDG() + (account != null ? account.Name : StringResources.Ce()));
            return values;
        }

        /// <summary>
        /// Keys the result by FullName and skips unsupported instruments. Flat positions are kept
        /// with quantity 0, so callers can tell flat from unknown.
        /// </summary>
        private Dictionary<string, InstrumentPosition> ReadPositions(Account account)
        {
            Dictionary<string, InstrumentPosition> result = new Dictionary<string, InstrumentPosition>(StringComparer.Ordinal);
            foreach (Position position in GetPositions(account))
            {
                if (position == null || !IsSupportedInstrument(position.Instrument))
                    continue;

                InstrumentPosition snapshot = new InstrumentPosition();
                snapshot.Instrument = position.Instrument;
                snapshot.Quantity = position.MarketPosition == MarketPosition.Flat
                    ? 0
                    : (position.MarketPosition == MarketPosition.Long ? 1 : -1) * position.Quantity;
                snapshot.AveragePrice = position.AveragePrice;
                result[GetFullName(position.Instrument)] = snapshot;
            }
            return result;
        }

        /// <summary>Cancela copias vivas del seguidor que este motor no reconoce.</summary>
        private void CancelStrayCopies(FollowerState follower)
        {
            // Cancels working copy-tagged orders whose Name is not in ordersByTag, so orders left
            // by an earlier run or another session tag do not keep protecting or adding. A lock
            // timeout is logged and nothing is cancelled.
            List<Order> stray = new List<Order>();
            List<Order> orders;
            if (!TryGetOrders(follower.Account, out orders))
            {
                Log(StringResources.Up(), follower.Name, string.Empty, StringResources.BDg());
                return;
            }

            foreach (Order order in orders)
            {
                // Only orders in a working state are collected, since cancelling a finished order
                // has no effect.
                if (order != null && IsCopyOrder(order) && IsWorkingState(order.OrderState) && !ordersByTag.ContainsKey(order.Name))
                    stray.Add(order);
            }
            if (stray.Count == 0)
                return;

            foreach (Order order in stray)
                Log(StringResources.BDH(), follower.Name, GetFullName(order.Instrument), StringResources.BDh() + order.Name + StringResources.BDI());

            try
            {
                follower.Account.Cancel(stray.ToArray());
            }
            catch (Exception ex)
            {
                Log(StringResources.yC(), follower.Name, string.Empty, StringResources.BDi() + ex.Message);
            }
        }

        /// <summary>
        /// Queues the stop like any other action, so events already queued run first and still see
        /// the engine active.
        /// </summary>
        public void Stop(string reason)
        {
            Dispatch(() => StopCore(reason));
        }

        private void StopCore(string reason)
        {
            // isActive is cleared before unsubscribing so any action still queued returns early.
            // Working copies are left at the broker.
            if (!isActive)
                return;

            isActive = false;
            if (masterAccount != null)
                Unsubscribe(masterAccount, true);
            foreach (FollowerState follower in followers)
            {
                // Only usable followers are unsubscribed, matching AdoptCore, which subscribed
                // only those.
                if (follower.Account != null && follower.Error.Length == 0)
                    Unsubscribe(follower.Account, false);
            }
            Log(StringResources.acG(), string.Empty, string.Empty, StringResources.BDJ()
                + (string.IsNullOrEmpty(reason) ? string.Empty : StringResources.aM() + reason + StringResources.aN()) + StringResources.BDj());
        }

        // ------------------------------------------------------------------
        // Suscripción a eventos de cuenta
        // ------------------------------------------------------------------
        private void Subscribe(Account account, bool isMaster)
        {
            // The master gets the master order and execution handlers and followers get the
            // follower ones, so one event source always reaches the right handler. Both kinds also
            // get OnPositionUpdate.
            if (account == null)
                return;

            if (isMaster)
            {
                account.OrderUpdate += OnMasterOrder;
                account.ExecutionUpdate += OnMasterExecution;
                account.PositionUpdate += OnPositionUpdate;
                return;
            }

            account.OrderUpdate += OnFollowerOrder;
            account.ExecutionUpdate += OnFollowerExecution;
            account.PositionUpdate += OnPositionUpdate;
        }

        private void Unsubscribe(Account account, bool isMaster)
        {
            // Removal errors are swallowed so StopCore can finish for every account.
            try
            {
                if (isMaster)
                {
                    account.OrderUpdate -= OnMasterOrder;
                    account.ExecutionUpdate -= OnMasterExecution;
                    account.PositionUpdate -= OnPositionUpdate;
                }
                else
                {
                    account.OrderUpdate -= OnFollowerOrder;
                    account.ExecutionUpdate -= OnFollowerExecution;
                    account.PositionUpdate -= OnPositionUpdate;
                }
            }
            catch { }
        }

        private void OnMasterExecution(object sender, ExecutionEventArgs e)
        {
            // Every field is copied from the event args on the callback thread before queueing, so
            // the queued action does not depend on the args object afterwards. The execution id
            // falls back to the Execution's own id.
            try
            {
                Execution execution = e.Execution;
                Order order = execution != null ? execution.Order : null;
                string executionId = !string.IsNullOrEmpty(e.ExecutionId) ? e.ExecutionId : execution != null ? execution.ExecutionId : string.Empty;
                int quantity = e.Quantity;
                double price = e.Price;
                MarketPosition marketPosition = e.MarketPosition;
                Instrument instrument = order != null ? order.Instrument : null;
                Account account = sender as Account;
                Dispatch(() => HandleMasterExecution(account, order, executionId, quantity, price, marketPosition, instrument));
            }
            catch { }
        }

        private void OnMasterOrder(object sender, OrderEventArgs e)
        {
            // Any update to a non-copy master order resynchronizes all followers, which is how
            // new, moved or cancelled master stops and targets reach the copies.
            try
            {
                Order order = e.Order;
                Dispatch(() =>
                {
                    if (!isActive || order == null || IsCopyOrder(order))
                        return;
                    SyncFollowers(null);
                });
            }
            catch { }
        }

        private void OnPositionUpdate(object sender, PositionEventArgs e)
        {
        }

        private void OnFollowerOrder(object sender, OrderEventArgs e)
        {
            // OrderState, Error and Comment are taken from the event args, not from the order
            // object, so the queued handler sees the state of this particular update.
            try
            {
                Order order = e.Order;
                OrderState orderState = e.OrderState;
                ErrorCode error = e.Error;
                string comment = e.Comment;
                Account account = sender as Account;
                Dispatch(() => HandleFollowerOrder(account, order, orderState, error, comment));
            }
            catch { }
        }

        private void OnFollowerExecution(object sender, ExecutionEventArgs e)
        {
            try
            {
                // Commission is NaN when the execution object is missing, and the fill then adds
                // nothing to follower costs.
                Execution execution = e.Execution;
                Order order = execution != null ? execution.Order : null;
                string executionId = !string.IsNullOrEmpty(e.ExecutionId) ? e.ExecutionId : execution != null ? execution.ExecutionId : string.Empty;
                int quantity = e.Quantity;
                double price = e.Price;
                Account account = sender as Account;
                double commission = execution != null ? execution.Commission : double.NaN;
                Dispatch(() => HandleFollowerExecution(account, order, executionId, quantity, price, commission));
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Ejecuciones del Master
        // ------------------------------------------------------------------
        private InstrumentPosition GetMasterPosition(Instrument instrument)
        {
            // Creates a zero-quantity entry the first time an instrument is seen, so later fills
            // always find a position to update.
            string key = GetFullName(instrument);
            InstrumentPosition position;
            if (!masterPositions.TryGetValue(key, out position))
            {
                position = new InstrumentPosition { Instrument = instrument };
                masterPositions[key] = position;
            }
            return position;
        }

        /// <summary>
        /// Fills from any account other than masterAccount are ignored, as are zero or negative
        /// quantities and unknown instruments.
        /// </summary>
        private void HandleMasterExecution(Account account, Order order, string executionId, int quantity, double price, MarketPosition marketPosition, Instrument instrument)
        {
            if (!isActive || account == null || masterAccount == null || account != masterAccount)
                return;
            if (instrument == null || quantity <= 0)
                return;

            if (!IsSupportedInstrument(instrument))
            {
                Log(StringResources.avT(), string.Empty, GetFullName(instrument), StringResources.BDK());
                return;
            }

            // Copy-tagged orders on the master are logged and skipped, so a copy placed on the
            // master is never copied again.
            if (IsCopyOrder(order))
            {
                Log(StringResources.avT(), string.Empty, GetFullName(instrument), StringResources.BDk() + order.Name + StringResources.BDL());
                return;
            }

            // The key is a resource prefix, the master name and the execution id; without an id it
            // falls back to order id, quantity and price. The key is persisted, so a fill replayed
            // after a restart is counted as a duplicate instead of being copied twice.
            string eventKey = StringResources.BDl() + masterName + "|" + (string.IsNullOrEmpty(executionId)
                ? string.Concat(new object[] { order != null ? order.OrderId : string.Empty, "|", quantity, "|", price.ToString(StringResources.Ll(), CultureInfo.InvariantCulture) })
                : executionId);
            if (!RegisterEvent(eventKey, true))
            {
                duplicateCount++;
                Log(StringResources.BDM(), string.Empty, GetFullName(instrument), StringResources.BDm() + executionId + StringResources.BDN());
                return;
            }

            eventCount++;
            // The sign comes from the order action, or from MarketPosition when the order is
            // unknown. Example: a Sell of 2 gives delta -2, and a BuyToCover of 1 gives +1.
            int delta = (order != null ? (IsBuyAction(order.OrderAction) ? 1 : -1) : (marketPosition == MarketPosition.Long ? 1 : -1)) * quantity;
            InstrumentPosition position = GetMasterPosition(instrument);
            int previous = position.Quantity;
            ApplyFill(ref position.Quantity, ref position.AveragePrice, delta, price);

            string origin = ClassifyOrigin(order);
            lastOrigin = origin + (order != null && !string.IsNullOrEmpty(order.Name) ? StringResources.aM() + order.Name + StringResources.aN() : string.Empty);
            Log(StringResources.ya(), string.Empty, GetFullName(instrument), FormatSigned(delta), FormatPrice(price), FormatPrice(price), string.Empty, origin,
                StringResources.BDn() + FormatSigned(previous) + StringResources.Ee() + FormatSigned(position.Quantity) + StringResources.PK() + FormatPrice(position.AveragePrice)
                + (order != null && order.Name != null && order.Name.StartsWith(FlatPrefix, StringComparison.Ordinal) ? StringResources.BDO() : string.Empty)
                + (position.PendingFlatten ? StringResources.BDo() : string.Empty));

            // A position set aside in Wait mode is only tracked. When its quantity reaches 0 the
            // flag is cleared and later fills are copied; until then followers are neither updated
            // nor synced for it.
            if (position.PendingFlatten)
            {
                if (position.Quantity == 0)
                {
                    position.PendingFlatten = false;
                    Log(StringResources.BDP(), string.Empty, GetFullName(instrument), StringResources.BDp());
                }
                return;
            }

            foreach (FollowerState follower in followers)
            {
                if (follower.Error.Length > 0)
                    continue;

                Instrument target = MapInstrument(follower, instrument);
                if (target == null)
                    continue;

                InstrumentState state = GetState(follower, target);
                // A cap of -1 means none. It is removed when the master goes flat or turns against
                // CapDirection, and it grows when the master adds in the same direction. Example:
                // master 2 to 4 with multiplier 0.5 raises the cap by Truncate(2 * 0.5) = 1.
                if (state.QuantityCap >= 0)
                {
                    if (position.Quantity == 0 || Sign(position.Quantity) != state.CapDirection)
                    {
                        state.QuantityCap = -1;
                        Log(StringResources.Fd(), follower.Name, GetFullName(target), StringResources.BDQ()
                            + (position.Quantity == 0 ? StringResources.BDR() : StringResources.BDq()) + StringResources.BDr());
                    }
                    else if (Math.Abs(position.Quantity) > Math.Abs(previous) && Sign(previous) == Sign(position.Quantity))
                    {
                        state.QuantityCap += (int)Math.Truncate((Math.Abs(position.Quantity) - Math.Abs(previous)) * follower.Config.Multiplier);
                    }
                    else if (Sign(previous) != Sign(position.Quantity) && previous != 0)
                    {
                        state.QuantityCap = -1;
                    }
                }

                // A frozen instrument unfreezes only once every master position mapped to it is
                // flat, excluding positions set aside in Wait mode.
                if (state.Frozen && GetMasterQuantity(follower, target) == 0)
                {
                    state.Frozen = false;
                    Log(StringResources.Fd(), follower.Name, GetFullName(target), StringResources.BDS());
                }
                // Stored as the reference price of the next entry order, against which
                // HandleFollowerExecution measures slippage.
                state.LastMasterPrice = price;
            }

            SyncFollowers(StringResources.BDs() + FormatSigned(delta) + StringResources.Bs() + GetFullName(instrument) + StringResources.dF() + FormatPrice(price));
        }

        /// <summary>Aplica un fill firmado a la cantidad neta y al precio medio.</summary>
        private static void ApplyFill(ref int quantity, ref double averagePrice, int delta, double price)
        {
            // Adding in the same direction averages by quantity, reducing keeps the average,
            // flipping takes the fill price, and flat sets it to 0. Example: 2 at 100 plus 1 at
            // 103 gives (200 + 103) / 3 = 101; 2 minus 5 at 99 gives -3 at 99.
            int next = quantity + delta;
            if (quantity == 0 || Sign(quantity) == Sign(delta))
                averagePrice = quantity == 0 ? price : (averagePrice * Math.Abs(quantity) + price * Math.Abs(delta)) / Math.Abs(next);
            else if (next != 0 && Sign(next) != Sign(quantity))
                averagePrice = price;

            if (next == 0)
                averagePrice = 0d;
            quantity = next;
        }

        private string ClassifyOrigin(Order order)
        {
            // Checks run in order and the first match wins: a null order, a KeyRegistry
            // registration, a copy or flatten prefix, a numbered name, one specific name resolved
            // through HasNumberedOrder, then empty or listed names. Exceptions fall through to the
            // default label.
            if (order == null)
                return StringResources.atm();

            try
            {
                if (KeyRegistry.IsRegistered(order, order.OrderId))
                    return StringResources.BDT();

                string name = order.Name ?? string.Empty;
                if (name.StartsWith(CopyPrefix, StringComparison.Ordinal) || name.StartsWith(FlatPrefix, StringComparison.Ordinal))
                    return StringResources.Yp();
                if (IsNumberedName(name))
                    return StringResources.BDt();
                if (name == StringResources.aaY())
                    return HasNumberedOrder(order.Instrument) ? StringResources.BDt() : StringResources.Zw();
                if (name.Length == 0 || name == StringResources.BDU() || name == StringResources.BDu() || name == StringResources.BDV() || name == StringResources.aay()
                    || name.StartsWith(StringResources.BDU(), StringComparison.Ordinal) || name.StartsWith(StringResources.BDv(), StringComparison.Ordinal))
                    return StringResources.Zw();
            }
            catch { }

            return StringResources.atm();
        }

        private static bool IsNumberedName(string name)
        {
            // True only when the name is one of two prefixes followed by one or two characters
            // that are all digits. Example with prefix "P": "P1" and "P12" match, while "P",
            // "P123" and "P1x" do not.
            if (string.IsNullOrEmpty(name))
                return false;

            foreach (string prefix in new string[] { StringResources.aaZ(), StringResources.aaz() })
            {
                if (name.StartsWith(prefix, StringComparison.Ordinal) && name.Length > prefix.Length && name.Length <= prefix.Length + 2)
                {
                    bool digits = true;
                    for (int i = prefix.Length; i < name.Length; i++)
                    {
                        if (!char.IsDigit(name[i]))
                            digits = false;
                    }
                    if (digits)
                        return true;
                }
            }
            return false;
        }

        private bool HasNumberedOrder(Instrument instrument)
        {
            // Looks for a working numbered master order on the same instrument; a lock timeout
            // counts as none found.
            List<Order> orders;
            if (!TryGetOrders(masterAccount, out orders))
                return false;

            foreach (Order order in orders)
            {
                if (order != null && IsWorkingState(order.OrderState) && IsNumberedName(order.Name) && GetFullName(order.Instrument) == GetFullName(instrument))
                    return true;
            }
            return false;
        }

        /// <summary>Traduce el instrumento del Master al que opera el seguidor (mismo contrato o su variante full/micro).</summary>
        private Instrument MapInstrument(FollowerState follower, Instrument instrument)
        {
            // Unsupported instruments map to null. A null caption uses a resource default, and an
            // unrecognized caption means the same instrument; the mapping from the PY name to the
            // CF name is allowed only when the follower's config is locked.
            string master = GetMasterName(instrument);
            if (master != StringResources.CF() && master != StringResources.PY())
                return null;

            string wanted = (follower.Config.Caption ?? StringResources.Bcj()).ToUpperInvariant();
            if (wanted != StringResources.CF() && wanted != StringResources.PY())
                wanted = master;

            if (master == StringResources.PY() && wanted == StringResources.CF() && !follower.Config.IsLocked)
                return null;
            if (wanted == master)
                return instrument;

            // Cross-mapping keeps the part of FullName after the master name and prefixes it with
            // the wanted name; a failed lookup returns null, and the follower then ignores that
            // master position.
            string fullName = GetFullName(instrument);
            string expiry = fullName.Length > master.Length ? fullName.Substring(master.Length) : string.Empty;
            try
            {
                return Instrument.GetInstrument(wanted + expiry, false);
            }
            catch
            {
                return null;
            }
        }

        private InstrumentState GetState(FollowerState follower, Instrument instrument)
        {
            // Creates the state on first use, keyed by FullName; Symbol stores the same key so
            // later lookups and saved entries agree.
            string key = GetFullName(instrument);
            InstrumentState state;
            if (!follower.Instruments.TryGetValue(key, out state))
            {
                state = new InstrumentState();
                state.Instrument = instrument;
                state.Symbol = key;
                follower.Instruments[key] = state;
            }
            return state;
        }

        private int GetMasterQuantity(FollowerState follower, Instrument instrument)
        {
            // Sums every master position that maps to this follower instrument, skipping positions
            // set aside in Wait mode. Two master instruments that map to one follower instrument
            // add up.
            int total = 0;
            foreach (InstrumentPosition position in masterPositions.Values)
            {
                if (position.PendingFlatten)
                    continue;

                Instrument mapped = MapInstrument(follower, position.Instrument);
                if (mapped != null && GetFullName(mapped) == GetFullName(instrument))
                    total += position.Quantity;
            }
            return total;
        }

        /// <summary>Cantidad objetivo del seguidor para un instrumento, aplicando multiplicador, tope y restricciones.</summary>
        private int ComputeTarget(FollowerState follower, InstrumentState state, out string note)
        {
            // The base target truncates each master quantity times the multiplier toward zero and
            // sums them. Example: master 3 at 0.5 gives 1, and -3 gives -1; master 1 gives 0,
            // which sets the rounding note.
            note = string.Empty;
            int target = 0;
            bool roundedAway = false;
            foreach (InstrumentPosition position in masterPositions.Values)
            {
                if (position.PendingFlatten || position.Quantity == 0)
                    continue;

                Instrument mapped = MapInstrument(follower, position.Instrument);
                if (mapped == null || GetFullName(mapped) != state.Symbol)
                    continue;

                int scaled = (int)Math.Truncate(position.Quantity * follower.Config.Multiplier);
                if (scaled == 0)
                    roundedAway = true;
                target += scaled;
            }

            if (roundedAway)
                note = StringResources.BDW() + follower.Config.Multiplier.ToString(StringResources.Eo(), CultureInfo.InvariantCulture) + StringResources.BDw();

            // A negative Depth counts as 0. Example: target 7 with Depth 5 becomes 5, and -7
            // becomes -5, replacing any rounding note with the depth note.
            int limit = Math.Max(0, follower.Config.Depth);
            if (Math.Abs(target) > limit)
            {
                note = string.Concat(new object[] { StringResources.BDX(), limit, StringResources.BDx(), Math.Abs(target), StringResources.aN() });
                target = Sign(target) * limit;
            }

            int current = state.NetQuantity;
            int desired = target;
            // Both flags are computed once from the unmodified target, so the later rules do not
            // change which kind of move this is. A flip counts as both a reduction and an
            // increase.
            bool reduces = current != 0 && (Sign(desired) != Sign(current) || Math.Abs(desired) < Math.Abs(current));
            bool increases = desired != 0 && (Sign(desired) != Sign(current) || Math.Abs(desired) > Math.Abs(current));
            // With ShowTop off, adding is blocked. Example: current 2 and desired 4 stay at 2, and
            // current 0 and desired 3 become 0. With ShowRightEdge off, any reduction, including a
            // flip, is held at current.
            if (increases && !follower.Config.ShowTop)
                desired = Sign(desired) == Sign(current) ? current : 0;
            if (reduces && !follower.Config.ShowRightEdge)
                desired = current;
            // Example: cap 1 in direction +1 turns a desired 3 into 1. A cap of 0 turns any
            // same-direction target into 0, which closes the follower.
            if (state.QuantityCap >= 0 && Sign(desired) == state.CapDirection && Math.Abs(desired) > state.QuantityCap)
                desired = state.CapDirection * state.QuantityCap;
            if (state.Frozen)
                desired = 0;
            // After a daily loss hit, Settings.Active chooses between closing the follower (0) and
            // holding its current quantity.
            if (follower.LossLimitHit)
                desired = Settings.Active ? 0 : current;
            // Rejections, foreign activity and faults with a certain resource prefix allow only
            // reductions. A flip becomes 0, and an increase is held at current.
            if (follower.Rejected || follower.ForeignActivity || follower.Fault.StartsWith(StringResources.TL(), StringComparison.Ordinal))
            {
                if (Sign(desired) != Sign(current))
                    desired = 0;
                else if (Math.Abs(desired) > Math.Abs(current))
                    desired = current;
            }
            return desired;
        }

        // ------------------------------------------------------------------
        // Sincronización de seguidores
        // ------------------------------------------------------------------
        private void SyncFollowers(string reason)
        {
            // A failure in one follower is stored as its Fault and logged, so the remaining
            // followers still sync.
            foreach (FollowerState follower in followers)
            {
                if (follower.Error.Length != 0)
                    continue;

                try
                {
                    SyncFollower(follower);
                }
                catch (Exception ex)
                {
                    follower.Fault = StringResources.BDY() + ex.Message;
                    Log(StringResources.yC(), follower.Name, string.Empty, ex.GetType().Name + StringResources.hE() + ex.Message);
                }
            }
        }

        private bool IsConnected(Account account)
        {
            // A null Connection counts as connected; any exception while reading the status counts
            // as disconnected.
            try
            {
                return account != null && (account.Connection == null || account.Connection.Status == ConnectionStatus.Connected);
            }
            catch
            {
                return false;
            }
        }

        private void SyncFollower(FollowerState follower)
        {
            // Guards re-check isActive and usability because this runs from handlers and Refresh
            // as well as from a master fill.
            if (!isActive || follower.Error.Length > 0 || follower.Account == null)
                return;

            // Creates states for every mapped master instrument so a newly opened master position
            // gets a target, then syncs over copies of both collections.
            foreach (InstrumentPosition position in new List<InstrumentPosition>(masterPositions.Values))
            {
                Instrument mapped = MapInstrument(follower, position.Instrument);
                if (mapped != null)
                    GetState(follower, mapped);
            }

            foreach (InstrumentState state in new List<InstrumentState>(follower.Instruments.Values))
                SyncInstrument(follower, state);
        }

        private void SyncInstrument(FollowerState follower, InstrumentState state)
        {
            // Three gates come first: disconnected accounts, broker fills not yet seen as
            // executions, and an entry still pending. Each returns without action until a later
            // event or Refresh.
            if (!IsConnected(follower.Account))
                return;
            if (HasUnprocessedFills(state))
                return;
            if (state.PendingEntry != null)
                return;

            string note;
            int target = ComputeTarget(follower, state, out note);
            follower.QuantityNote = note;
            // When the target differs, a reduction with live protective orders first cancels them
            // and returns, so exits and a market order cannot both close the same contracts. The
            // Cancelled event syncs again and sends the reduction.
            if (target != state.NetQuantity)
            {
                bool reduces = state.NetQuantity != 0 && (Sign(target) != Sign(state.NetQuantity) || Math.Abs(target) < Math.Abs(state.NetQuantity));
                if (reduces && HasLiveOrders(state))
                {
                    if (!state.CancelPending)
                    {
                        state.CancelPending = true;
                        state.CancelStartedAt = ClockFunc();
                        CancelLive(follower, state, StringResources.BDy());
                    }
                    return;
                }

                state.CancelPending = false;
                // Example: target 3 and net 1 give delta +2, sent as a market buy of 2.
                int delta = target - state.NetQuantity;
                SubmitEntry(follower, state, delta, StringResources.BDZ() + FormatSigned(target) + StringResources.BDz() + FormatSigned(state.NetQuantity) + StringResources.aN());
                return;
            }

            // Protection is rebuilt only when the quantity already matches the target.
            state.CancelPending = false;
            SyncProtection(follower, state);
        }

        private static bool HasUnprocessedFills(InstrumentState state)
        {
            // True when the broker reports more filled contracts than FilledQuantity recorded,
            // meaning execution events are still on their way.
            foreach (ManagedOrder order in state.Orders)
            {
                if (order.BrokerOrder != null && order.BrokerOrder.Filled > order.FilledQuantity)
                    return true;
            }
            return false;
        }

        private void PruneClosed(InstrumentState state)
        {
            // Walks backwards so removal does not skip entries. A closed order stays until all its
            // broker fills are recorded, and the tag is removed only while it still points to this
            // same object.
            for (int i = state.Orders.Count - 1; i >= 0; i--)
            {
                ManagedOrder order = state.Orders[i];
                if (order.Closed && (order.BrokerOrder == null || order.FilledQuantity >= order.BrokerOrder.Filled))
                {
                    state.Orders.RemoveAt(i);
                    ManagedOrder known;
                    if (ordersByTag.TryGetValue(order.Tag, out known) && known == order)
                        ordersByTag.Remove(order.Tag);
                }
            }
        }

        private bool HasLiveOrders(InstrumentState state)
        {
            // LiveOrdersByTag holds only protective orders, so entry orders never count here.
            foreach (ManagedOrder order in state.LiveOrdersByTag.Values)
            {
                if (order.Live)
                    return true;
            }
            return false;
        }

        private void CancelLive(FollowerState follower, InstrumentState state, string reason)
        {
            // CancelRequested is set before sending, so repeated calls do not send the same cancel
            // again. A failed Cancel call is stored as the follower's Fault.
            List<Order> toCancel = new List<Order>();
            foreach (ManagedOrder order in state.LiveOrdersByTag.Values)
            {
                if (order.Live && !order.CancelRequested)
                {
                    order.CancelRequested = true;
                    toCancel.Add(order.BrokerOrder);
                }
            }
            if (toCancel.Count == 0)
                return;

            Log(StringResources.BDH(), follower.Name, state.Symbol, string.Concat(toCancel.Count, StringResources.BdA(), reason));
            try
            {
                follower.Account.Cancel(toCancel.ToArray());
            }
            catch (Exception ex)
            {
                follower.Fault = StringResources.Bda() + ex.Message;
                Log(StringResources.yC(), follower.Name, state.Symbol, StringResources.BDi() + ex.Message);
            }
        }

        /// <summary>Marca de copia (Order.Name): prefijo|tipo|sesión|número monótono.</summary>
        private string NewCopyTag(string kind)
        {
            // Example: kind K, session tag S and a next sequence of 12 give CopyPrefix followed by
            // "K|S|12". The Name field is how the order is found again later.
            sequence++;
            return CopyPrefix + kind + "|" + sessionTag + "|" + sequence.ToString(CultureInfo.InvariantCulture);
        }

        private string NewOcoId()
        {
            // Uses the same counter as NewCopyTag, so OCO ids and tags never repeat a number
            // within one session tag.
            sequence++;
            return StringResources.BdB() + sessionTag + StringResources.cm() + sequence.ToString(CultureInfo.InvariantCulture);
        }

        private void SubmitEntry(FollowerState follower, InstrumentState state, int delta, string reason)
        {
            // A zero delta sends nothing, so callers can pass the raw difference.
            if (delta == 0)
                return;

            ManagedOrder entry = new ManagedOrder();
            entry.Follower = follower;
            entry.State = state;
            entry.Kind = StringResources.afZ();
            entry.Tag = NewCopyTag(StringResources.afZ());
            entry.OrderType = OrderType.Market;
            entry.Action = delta > 0 ? OrderAction.Buy : OrderAction.Sell;
            entry.Quantity = Math.Abs(delta);
            entry.SignedQuantity = delta;
            // The last master fill price becomes the entry's reference for slippage; it stays NaN
            // until the master has filled in this session.
            entry.ReferencePrice = state.LastMasterPrice;
            entry.CreatedAt = ClockFunc();
            if (!CreateAndSubmit(follower, state, entry, OrderType.Market, 0d, 0d, string.Empty, TimeInForce.Day))
                return;

            // PendingEntry is set only after a successful submit. It blocks further syncs on this
            // instrument until the entry finishes or Refresh abandons it as stale.
            state.PendingEntry = entry;
            Log(StringResources.Yz(), follower.Name, state.Symbol, FormatSigned(delta), StringResources.Bdb(), FormatPrice(state.LastMasterPrice), string.Empty, lastOrigin, reason + StringResources.a() + entry.Tag);
        }

        private bool CreateAndSubmit(FollowerState follower, InstrumentState state, ManagedOrder managed, OrderType orderType, double limitPrice, double stopPrice, string oco, TimeInForce timeInForce)
        {
            // Blocked accounts never receive orders, even after passing activation.
            if (HasBlockedMarker(follower.Name))
            {
                follower.Fault = StringResources.BdC();
                return false;
            }

            Order order;
            try
            {
                order = follower.Account.CreateOrder(state.Instrument, managed.Action, orderType, OrderEntry.Automated, timeInForce, managed.Quantity,
                    limitPrice, stopPrice, oco ?? string.Empty, managed.Tag, NinjaTrader.Core.Globals.MaxDate, null);
            }
            catch (Exception ex)
            {
                follower.Fault = StringResources.Bdc() + ex.Message;
                Log(StringResources.yC(), follower.Name, state.Symbol, StringResources.BdD() + ex.Message);
                return false;
            }

            if (order == null)
            {
                follower.Fault = StringResources.Bdd();
                Log(StringResources.yC(), follower.Name, state.Symbol, StringResources.BdE());
                return false;
            }

            // The order is registered in ordersByTag and state.Orders before Submit, so a queued
            // update for it always finds its tag; a failed Submit removes both entries again.
            managed.BrokerOrder = order;
            managed.OcoId = oco ?? string.Empty;
            ordersByTag[managed.Tag] = managed;
            state.Orders.Add(managed);
            try
            {
                follower.Account.Submit(new Order[] { order });
            }
            catch (Exception ex)
            {
                ordersByTag.Remove(managed.Tag);
                state.Orders.Remove(managed);
                follower.Fault = StringResources.Bde() + ex.Message;
                Log(StringResources.yC(), follower.Name, state.Symbol, StringResources.BdF() + ex.Message);
                return false;
            }
            return true;
        }

        private int GetOrderSequence(Order order)
        {
            // Keyed by the Order instance and numbered from 1 in order of first sight; an order's
            // number never changes.
            int value;
            if (!orderSequence.TryGetValue(order, out value))
            {
                value = ++orderSequenceCounter;
                orderSequence[order] = value;
            }
            return value;
        }

        /// <summary>Reparte las órdenes de protección del Master (stops y targets) sobre la posición del seguidor.</summary>
        private List<PlannedOrder> PlanProtection(FollowerState follower, InstrumentState state)
        {
            // Collects the master's working exits for each master position that maps here and has
            // the follower's direction. Stops and targets are each split over the follower's
            // quantity, and their prices are shifted to the follower's average.
            List<PlannedOrder> plan = new List<PlannedOrder>();
            if (state.NetQuantity == 0 || masterAccount == null)
                return plan;

            int direction = Sign(state.NetQuantity);
            foreach (InstrumentPosition position in masterPositions.Values)
            {
                if (position.PendingFlatten || position.Quantity == 0)
                    continue;

                Instrument mapped = MapInstrument(follower, position.Instrument);
                if (mapped == null || GetFullName(mapped) != state.Symbol || Sign(position.Quantity) != direction)
                    continue;

                List<PlannedOrder> stops = new List<PlannedOrder>();
                List<PlannedOrder> targets = new List<PlannedOrder>();
                try
                {
                    foreach (Order order in GetOrders(masterAccount))
                    {
                        // Orders that are Initialized or being cancelled are left out, so a master
                        // exit that is going away is not copied.
                        if (order == null || IsCopyOrder(order) || !IsWorkingState(order.OrderState) || GetFullName(order.Instrument) != GetFullName(position.Instrument)
                            || order.OrderState == OrderState.Initialized || order.OrderState == OrderState.CancelSubmitted || order.OrderState == OrderState.CancelPending)
                            continue;

                        // A closing order is on the opposite side of the master position:
                        // sell-side for a long, buy-side for a short.
                        bool closes = position.Quantity > 0 ? !IsBuyAction(order.OrderAction) : IsBuyAction(order.OrderAction);
                        if (!closes)
                            continue;

                        int remaining = order.Quantity - order.Filled;
                        if (remaining <= 0)
                            continue;

                        // Orders sharing an OCO id share one group key, so a bracket's stop and
                        // target become one follower group; other orders get their own group from
                        // their sequence number.
                        string groupKey = string.IsNullOrEmpty(order.Oco) ? string.Concat(StringResources.BdG(), GetOrderSequence(order)) : StringResources.Bdf() + order.Oco;
                        if (order.OrderType == OrderType.StopMarket || order.OrderType == OrderType.StopLimit)
                        {
                            PlannedOrder stop = new PlannedOrder();
                            stop.GroupKey = groupKey;
                            stop.Kind = StringResources.NV();
                            stop.OrderType = order.OrderType;
                            stop.SourcePrice = order.StopPrice;
                            // For a StopLimit the limit is kept as its offset from the stop.
                            // Example: stop 100 and limit 99.5 store -0.5, which is re-applied to
                            // the shifted stop.
                            stop.LimitPrice = order.OrderType == OrderType.StopLimit ? order.LimitPrice - order.StopPrice : 0d;
                            stop.Quantity = remaining;
                            stop.SourceOrder = order;
                            stop.Sequence = GetOrderSequence(order);
                            stops.Add(stop);
                        }
                        else if (order.OrderType == OrderType.Limit)
                        {
                            PlannedOrder target = new PlannedOrder();
                            target.GroupKey = groupKey;
                            target.Kind = StringResources.nk();
                            target.OrderType = OrderType.Limit;
                            target.SourcePrice = order.LimitPrice;
                            target.Quantity = remaining;
                            target.SourceOrder = order;
                            target.Sequence = GetOrderSequence(order);
                            targets.Add(target);
                        }
                    }
                }
                catch (AdoptException)
                {
                    // Lock timeouts propagate to SyncProtection. Any other error keeps whatever
                    // stops and targets were collected before it.
                    throw;
                }
                catch { }

                double tick = GetTickSize(state.Instrument);
                foreach (List<PlannedOrder> bucket in new List<PlannedOrder>[] { stops, targets })
                {
                    if (bucket.Count == 0)
                        continue;
                    // ShowBottom gates copied stops and ShowLeft gates copied targets.
                    if (bucket == stops && !follower.Config.ShowBottom)
                        continue;
                    if (bucket == targets && !follower.Config.ShowLeft)
                        continue;

                    bucket.Sort((left, right) => left.Sequence.CompareTo(right.Sequence));
                    int total = 0;
                    foreach (PlannedOrder planned in bucket)
                        total += planned.Quantity;

                    // If the master's exits cover its whole position, the follower's exits cover
                    // its whole quantity. Otherwise the scaled exit total is used, capped at the
                    // follower quantity. Example: master long 4 with targets for 2 at multiplier
                    // 0.5 gives min(|net|, 1).
                    int allotted = total >= Math.Abs(position.Quantity)
                        ? Math.Abs(state.NetQuantity)
                        : Math.Min(Math.Abs(state.NetQuantity), (int)Math.Truncate(total * follower.Config.Multiplier));

                    int assigned = 0;
                    int[] shares = new int[bucket.Count];
                    for (int i = 0; i < bucket.Count; i++)
                    {
                        // Each order gets the floor of its proportional share, and the remainder
                        // goes one by one from the first order. Example: quantities 1, 1, 1 with
                        // allotted 2 give 0, 0, 0 then 1, 1, 0; orders left at 0 are skipped.
                        shares[i] = (int)Math.Floor((double)bucket[i].Quantity * allotted / total);
                        assigned += shares[i];
                    }

                    int next = 0;
                    while (assigned < allotted && bucket.Count > 0)
                    {
                        shares[next]++;
                        assigned++;
                        next = (next + 1) % bucket.Count;
                    }

                    for (int i = 0; i < bucket.Count; i++)
                    {
                        PlannedOrder planned = bucket[i];
                        planned.Quantity = shares[i];
                        if (planned.Quantity <= 0)
                            continue;

                        // With Dirty set, the master's price is used as is. Otherwise the distance
                        // from the master's average is kept. Example: follower average 100.25,
                        // master average 100.00 and master stop 98.00 give 98.25.
                        double price = Settings.Dirty ? planned.SourcePrice : state.AveragePrice + (planned.SourcePrice - position.AveragePrice);
                        price = RoundToTick(price, tick);
                        if (planned.Kind == StringResources.NV())
                        {
                            planned.StopPrice = price;
                            planned.LimitPrice = planned.OrderType == OrderType.StopLimit ? RoundToTick(price + planned.LimitPrice, tick) : 0d;
                        }
                        else
                        {
                            planned.LimitPrice = price;
                        }
                        plan.Add(planned);
                    }
                }
            }
            return plan;
        }

        /// <summary>Comprueba que un stop quede al menos dos ticks fuera del mercado; devuelve el motivo o null.</summary>
        private string CheckStopDistance(InstrumentState state, double stopPrice)
        {
            // Returns null, meaning no objection, when there is no provider, the provider throws
            // or the quote has fewer than two values.
            double[] quote = null;
            try
            {
                Func<Instrument, double[]> provider = PriceProvider;
                if (provider != null)
                    quote = provider(state.Instrument);
            }
            catch
            {
                quote = null;
            }

            if (quote == null || quote.Length < 2)
                return null;

            double tick = GetTickSize(state.Instrument);
            double bid = quote[0];
            double ask = quote[1];
            // A long's stop must be at least two ticks below the bid, and a short's at least two
            // ticks above the ask; 1e-09 absorbs rounding. Example: tick 0.25 and bid 100.00
            // accept 99.50 but reject 99.75.
            if (state.NetQuantity > 0 && !double.IsNaN(bid) && stopPrice > bid - 2d * tick + 1e-09)
                return string.Concat(new object[] { StringResources.Bdg(), FormatPrice(stopPrice), StringResources.BdH(), FormatPrice(bid), StringResources.Bdh(), 2, StringResources.df() });
            if (state.NetQuantity < 0 && !double.IsNaN(ask) && stopPrice < ask + 2d * tick - 1e-09)
                return string.Concat(new object[] { StringResources.BdI(), FormatPrice(stopPrice), StringResources.Bdi(), FormatPrice(ask), StringResources.DI(), 2, StringResources.df() });
            return null;
        }

        private void LockQuantity(FollowerState follower, InstrumentState state, string reason)
        {
            // A cap of 0 in the current direction makes ComputeTarget return 0, so the follower is
            // closed by a market order instead of being protected by a stop that sits too near the
            // market.
            state.QuantityCap = 0;
            state.CapDirection = Sign(state.NetQuantity);
            Log(StringResources.yc(), follower.Name, state.Symbol, FormatSigned(-state.NetQuantity), StringResources.Bdb(), string.Empty, string.Empty, lastOrigin, reason + StringResources.BdJ());
        }

        private void SyncProtection(FollowerState follower, InstrumentState state)
        {
            // A flat follower needs no protection; any protective order still live is cancelled.
            if (state.NetQuantity == 0)
            {
                if (HasLiveOrders(state))
                    CancelLive(follower, state, StringResources.Bdj());
                return;
            }

            List<PlannedOrder> plan;
            try
            {
                // A lock timeout while reading master orders is logged and ends this pass, leaving
                // existing protection untouched.
                plan = PlanProtection(follower, state);
            }
            catch (AdoptException ex)
            {
                Log(StringResources.Up(), follower.Name, state.Symbol, StringResources.BdK() + ex.Message + StringResources.Bdk());
                return;
            }

            // Planned orders are matched to live ones by group key and kind, the same key
            // LiveOrdersByTag uses.
            HashSet<string> wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (PlannedOrder planned in plan)
                wanted.Add(planned.GroupKey + "|" + planned.Kind);

            List<Order> toCancel = new List<Order>();
            foreach (ManagedOrder order in state.LiveOrdersByTag.Values)
            {
                if (!order.Live || order.CancelRequested)
                    continue;

                string key = order.GroupKey + "|" + order.Kind;
                bool cancel;
                // An unplanned live order is cancelled when ShowMarkers is set or it exceeds the
                // position; otherwise it survives unless the flag for its kind is off.
                if (wanted.Contains(key))
                    cancel = false;
                else if (follower.Config.ShowMarkers || order.Quantity > Math.Abs(state.NetQuantity))
                    cancel = true;
                else if (order.Kind == StringResources.NV())
                    cancel = !follower.Config.ShowBottom;
                else if (order.Kind == StringResources.nk())
                    cancel = !follower.Config.ShowLeft;
                else
                    cancel = false;

                if (cancel)
                {
                    order.CancelRequested = true;
                    toCancel.Add(order.BrokerOrder);
                }
            }

            if (toCancel.Count > 0)
            {
                Log(StringResources.BDH(), follower.Name, state.Symbol, string.Concat(toCancel.Count, StringResources.BdL()));
                try
                {
                    follower.Account.Cancel(toCancel.ToArray());
                }
                catch (Exception ex)
                {
                    Log(StringResources.yC(), follower.Name, state.Symbol, StringResources.BDi() + ex.Message);
                }
            }

            // Entries that are no longer live are dropped before matching, so a finished order is
            // replaced instead of changed.
            foreach (PlannedOrder planned in plan)
            {
                string key = planned.GroupKey + "|" + planned.Kind;
                ManagedOrder existing;
                state.LiveOrdersByTag.TryGetValue(key, out existing);
                if (existing != null && !existing.Live)
                {
                    state.LiveOrdersByTag.Remove(key);
                    existing = null;
                }
                if (existing != null && existing.CancelRequested)
                    continue;

                if (planned.Kind == StringResources.NV())
                {
                    // With ShowLeftEdge off, stops do not follow the master: a live stop keeps its
                    // price, and a re-created stop returns to the first price recorded for its
                    // group.
                    if (existing != null && !follower.Config.ShowLeftEdge)
                    {
                        planned.StopPrice = existing.StopPrice;
                        planned.LimitPrice = existing.LimitPrice;
                    }
                    if (existing == null && !follower.Config.ShowLeftEdge && state.InitialStops.ContainsKey(planned.GroupKey))
                        planned.StopPrice = state.InitialStops[planned.GroupKey];

                    string tooClose = CheckStopDistance(state, planned.StopPrice);
                    if (tooClose != null)
                    {
                        // A stop too close to the market locks the quantity instead of sending the
                        // stop, and re-syncs this instrument when the lock changes its target.
                        LockQuantity(follower, state, tooClose);
                        string lockNote;
                        if (ComputeTarget(follower, state, out lockNote) != state.NetQuantity)
                            SyncInstrument(follower, state);
                        return;
                    }
                }
                else
                {
                    // With ShowRight off, a live target keeps its price.
                    if (existing != null && !follower.Config.ShowRight)
                        planned.LimitPrice = existing.LimitPrice;

                    double rejectedPrice;
                    // A target rejected at this exact price is not resent; a different price is
                    // tried again. RejectedTargets is cleared when the follower goes flat or on
                    // Resync.
                    if (existing == null && state.RejectedTargets.TryGetValue(key, out rejectedPrice) && Math.Abs(rejectedPrice - planned.LimitPrice) < 1e-09)
                        continue;
                }

                if (existing == null)
                {
                    // A sibling is a live order from the same group that is not being cancelled,
                    // usually the stop paired with this target.
                    string oco = null;
                    ManagedOrder sibling = null;
                    foreach (ManagedOrder other in state.LiveOrdersByTag.Values)
                    {
                        if (other.GroupKey == planned.GroupKey && other.Live && !other.CancelRequested)
                        {
                            sibling = other;
                            break;
                        }
                    }

                    // When the plan has a stop in this group, the target waits until that stop is
                    // live and acknowledged, so a target is never working without its stop.
                    if (planned.Kind == StringResources.nk())
                    {
                        bool hasStop = false;
                        foreach (PlannedOrder other in plan)
                        {
                            if (other.GroupKey == planned.GroupKey && other.Kind == StringResources.NV())
                                hasStop = true;
                        }
                        if (hasStop && (sibling == null || sibling.Kind != StringResources.NV() || !IsAcknowledgedState(sibling.BrokerOrder.OrderState)))
                            continue;
                    }

                    if (sibling != null)
                    {
                        // The new order joins the sibling's OCO unless a member of that OCO has
                        // already ended. In that case the sibling is cancelled and the pair is
                        // rebuilt under a new OCO id on a later pass.
                        if (sibling.OcoId.Length > 0 && !state.SeenOcoTags.Contains(sibling.OcoId))
                        {
                            oco = sibling.OcoId;
                        }
                        else
                        {
                            sibling.CancelRequested = true;
                            try
                            {
                                follower.Account.Cancel(new Order[] { sibling.BrokerOrder });
                                continue;
                            }
                            catch
                            {
                                continue;
                            }
                        }
                    }

                    if (oco == null)
                        oco = NewOcoId();

                    ManagedOrder created = new ManagedOrder();
                    created.Follower = follower;
                    created.State = state;
                    created.Kind = planned.Kind;
                    created.GroupKey = planned.GroupKey;
                    created.Tag = NewCopyTag(planned.Kind);
                    created.OrderType = planned.OrderType;
                    // Exits are on the opposite side of the follower position: sells for a long
                    // and buys for a short.
                    created.Action = state.NetQuantity > 0 ? OrderAction.Sell : OrderAction.Buy;
                    created.Quantity = planned.Quantity;
                    created.StopPrice = planned.StopPrice;
                    created.LimitPrice = planned.LimitPrice;
                    created.CreatedAt = ClockFunc();

                    // Protective copies are GTC, while entries are Day orders.
                    bool submitted = planned.Kind == StringResources.NV()
                        ? CreateAndSubmit(follower, state, created, planned.OrderType, planned.OrderType == OrderType.StopLimit ? planned.LimitPrice : 0d, planned.StopPrice, oco, TimeInForce.Gtc)
                        : CreateAndSubmit(follower, state, created, OrderType.Limit, planned.LimitPrice, 0d, oco, TimeInForce.Gtc);
                    if (submitted)
                    {
                        // InitialStops records only the first stop price per group, which
                        // ShowLeftEdge-off re-creation returns to.
                        state.LiveOrdersByTag[key] = created;
                        if (planned.Kind == StringResources.NV() && !state.InitialStops.ContainsKey(planned.GroupKey))
                            state.InitialStops[planned.GroupKey] = planned.StopPrice;

                        Log(planned.Kind == StringResources.NV() ? StringResources.BdM() : StringResources.Bdl(), follower.Name, state.Symbol,
                            FormatSigned(created.Action == OrderAction.Buy ? created.Quantity : -created.Quantity),
                            FormatPrice(planned.Kind == StringResources.NV() ? planned.StopPrice : planned.LimitPrice),
                            FormatPrice(planned.SourcePrice), string.Empty, ClassifyOrigin(planned.SourceOrder),
                            (Settings.Dirty
                                ? StringResources.BdO()
                                : StringResources.Bdm() + FormatPrice(state.AveragePrice) + StringResources.BdN() + FormatPrice(planned.SourcePrice) + StringResources.Bdn() + FormatPrice(GetMasterAveragePrice(follower, state)) + StringResources.aN())
                            + StringResources.Bdo() + oco + StringResources.a() + created.Tag);
                    }
                }
                else
                {
                    // A change still awaiting confirmation blocks new changes until the cooldown
                    // passes; after that the flag is dropped, a log line is written, and the
                    // change is re-evaluated.
                    if (existing.ModifyPending)
                    {
                        TimeSpan waited = ClockFunc() - existing.ModifiedAt;
                        if (!(waited.TotalSeconds > ResubmitCooldownSeconds))
                            continue;

                        existing.ModifyPending = false;
                        Log(StringResources.Up(), follower.Name, state.Symbol, string.Concat(new object[] { StringResources.BdP(), existing.Tag, StringResources.Bdp(), ResubmitCooldownSeconds, StringResources.BdQ() }));
                    }

                    // A target change passes its existing stop price through unchanged, since only
                    // the limit applies to it.
                    double stopPrice = planned.Kind == StringResources.NV() ? planned.StopPrice : existing.StopPrice;
                    double limitPrice = planned.LimitPrice;
                    int quantity = planned.Quantity;
                    // Prices compare with a 1e-09 tolerance so floating-point noise after tick
                    // rounding does not trigger a change.
                    bool priceChanged = planned.Kind == StringResources.NV()
                        ? Math.Abs(stopPrice - existing.StopPrice) > 1e-09 || planned.OrderType == OrderType.StopLimit && Math.Abs(limitPrice - existing.LimitPrice) > 1e-09
                        : Math.Abs(limitPrice - existing.LimitPrice) > 1e-09;
                    bool quantityChanged = quantity != existing.Quantity;
                    if (priceChanged || quantityChanged)
                    {
                        // The requested values are kept aside and copied into StopPrice,
                        // LimitPrice and Quantity only when HandleFollowerOrder sees the change
                        // confirmed, so comparisons always use the last confirmed values.
                        existing.ModifyPending = true;
                        existing.ModifiedAt = ClockFunc();
                        existing.PendingStopPrice = stopPrice;
                        existing.PendingLimitPrice = limitPrice;
                        existing.PendingQuantity = quantity;
                        try
                        {
                            existing.BrokerOrder.QuantityChanged = quantity;
                            if (planned.Kind == StringResources.NV())
                            {
                                existing.BrokerOrder.StopPriceChanged = stopPrice;
                                if (planned.OrderType == OrderType.StopLimit)
                                    existing.BrokerOrder.LimitPriceChanged = limitPrice;
                            }
                            else
                            {
                                existing.BrokerOrder.LimitPriceChanged = limitPrice;
                            }
                            follower.Account.Change(new Order[] { existing.BrokerOrder });

                            Log(planned.Kind == StringResources.NV() ? StringResources.BdR() : StringResources.Bdq(), follower.Name, state.Symbol,
                                quantity.ToString(CultureInfo.InvariantCulture),
                                FormatPrice(planned.Kind == StringResources.NV() ? stopPrice : limitPrice),
                                FormatPrice(planned.SourcePrice), string.Empty, ClassifyOrigin(planned.SourceOrder),
                                (priceChanged
                                    ? (planned.Kind == StringResources.NV() ? FormatPrice(existing.StopPrice) : FormatPrice(existing.LimitPrice)) + StringResources.Ee() + (planned.Kind == StringResources.NV() ? FormatPrice(stopPrice) : FormatPrice(limitPrice))
                                    : string.Empty)
                                + (quantityChanged ? string.Concat(new object[] { StringResources.Bdr(), existing.Quantity, StringResources.Ee(), quantity }) : string.Empty)
                                + StringResources.BdS() + existing.Tag);
                        }
                        catch (Exception ex)
                        {
                            // A failed Change call clears the pending flag so the next pass tries
                            // again.
                            existing.ModifyPending = false;
                            Log(StringResources.yC(), follower.Name, state.Symbol, StringResources.Bds() + ex.Message);
                        }
                    }
                }
            }
        }

        private double GetMasterAveragePrice(FollowerState follower, InstrumentState state)
        {
            // Returns the average of the first open master position mapping here, or NaN; it only
            // feeds log text.
            foreach (InstrumentPosition position in masterPositions.Values)
            {
                Instrument mapped = MapInstrument(follower, position.Instrument);
                if (mapped != null && GetFullName(mapped) == state.Symbol && position.Quantity != 0)
                    return position.AveragePrice;
            }
            return double.NaN;
        }

        private FollowerState FindFollower(Account account)
        {
            // Only usable followers are matched, so events from refused accounts are ignored.
            foreach (FollowerState follower in followers)
            {
                if (follower.Account == account && follower.Error.Length == 0)
                    return follower;
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Eventos de las cuentas seguidoras
        // ------------------------------------------------------------------
        private void HandleFollowerOrder(Account account, Order order, OrderState orderState, ErrorCode error, string comment)
        {
            // Order events are ignored when the engine is inactive or the account is not a usable
            // follower.
            if (!isActive || order == null)
                return;

            FollowerState follower = FindFollower(account);
            if (follower == null)
                return;

            // A working order not tagged as a copy marks foreign activity once. From then on
            // ComputeTarget allows only reductions, until Resync clears the flag.
            if (!IsCopyOrder(order))
            {
                if (IsWorkingState(orderState) && !follower.ForeignActivity)
                {
                    follower.ForeignActivity = true;
                    Log(StringResources.yd(), follower.Name, GetFullName(order.Instrument), StringResources.BdT() + (order.Name ?? string.Empty) + StringResources.Bdt());
                }
                return;
            }

            ManagedOrder managed;
            // Copy-tagged orders this engine does not track are cancelled while they are working,
            // so they cannot change the follower's position.
            if (!ordersByTag.TryGetValue(order.Name, out managed))
            {
                if (IsWorkingState(orderState))
                {
                    try { account.Cancel(new Order[] { order }); }
                    catch { }
                }
                return;
            }

            InstrumentState state = managed.State;
            string detail = (error != ErrorCode.NoError ? error.ToString() + StringResources.Bs() : string.Empty) + (comment ?? string.Empty);

            // A rejection marks its OCO as used. A rejected entry sets Rejected, a rejected stop
            // on an open position caps the quantity at 0, and a rejected target records its price
            // and sets a Fault; then the order is closed and the instrument synced.
            if (orderState == OrderState.Rejected)
            {
                if (!string.IsNullOrEmpty(managed.OcoId))
                    state.SeenOcoTags.Add(managed.OcoId);

                if (managed.Kind == StringResources.afZ() || managed.Kind == StringResources.BdG())
                {
                    if (state.PendingEntry == managed)
                        state.PendingEntry = null;
                    follower.Rejected = true;
                    follower.RejectReason = detail.Trim();
                    Log(StringResources.BdU(), follower.Name, state.Symbol, FormatSigned(managed.SignedQuantity), string.Empty, string.Empty, string.Empty, lastOrigin,
                        detail.Trim() + StringResources.a() + managed.Tag + StringResources.Bdu());
                }
                else if (managed.Kind == StringResources.NV())
                {
                    state.LiveOrdersByTag.Remove(managed.GroupKey + StringResources.BdV());
                    if (managed.ModifyPending || state.NetQuantity != 0)
                    {
                        Log(StringResources.Bdv(), follower.Name, state.Symbol, string.Empty, FormatPrice(managed.StopPrice), string.Empty, string.Empty, string.Empty, detail.Trim() + StringResources.BdW());
                        if (state.NetQuantity != 0)
                        {
                            state.QuantityCap = 0;
                            state.CapDirection = Sign(state.NetQuantity);
                        }
                    }
                }
                else
                {
                    state.LiveOrdersByTag.Remove(managed.GroupKey + StringResources.Bdw());
                    state.RejectedTargets[managed.GroupKey + StringResources.Bdw()] = managed.LimitPrice;
                    follower.Fault = StringResources.BdX() + detail.Trim() + StringResources.aN();
                    Log(StringResources.Bdx(), follower.Name, state.Symbol, string.Empty, FormatPrice(managed.LimitPrice), string.Empty, string.Empty, string.Empty, detail.Trim() + StringResources.BdY());
                }

                managed.Closed = true;
                PruneClosed(state);
                SyncInstrument(follower, state);
                return;
            }

            // A live entry is removed only if it still points to this order, so a replacement
            // under the same key survives.
            if (orderState == OrderState.Cancelled || orderState == OrderState.Filled)
            {
                managed.Closed = true;
                if (!string.IsNullOrEmpty(managed.OcoId))
                    state.SeenOcoTags.Add(managed.OcoId);

                if (managed.Kind == StringResources.NV() || managed.Kind == StringResources.nk())
                {
                    ManagedOrder live;
                    if (state.LiveOrdersByTag.TryGetValue(managed.GroupKey + "|" + managed.Kind, out live) && live == managed)
                        state.LiveOrdersByTag.Remove(managed.GroupKey + "|" + managed.Kind);
                }

                // The pending entry is released when all broker fills are recorded and the order
                // was cancelled or fully filled; otherwise the execution handler releases it.
                if (state.PendingEntry == managed && managed.FilledQuantity >= order.Filled)
                {
                    if (orderState == OrderState.Cancelled || managed.FilledQuantity >= managed.Quantity)
                        state.PendingEntry = null;
                }

                PruneClosed(state);
                // Once the last live protective order is gone, the waiting reduction may be sent
                // by the sync that follows.
                if (state.CancelPending && !HasLiveOrders(state))
                    state.CancelPending = false;
                SyncInstrument(follower, state);
                return;
            }

            // A working, accepted or trigger-pending update confirms a pending change. A change or
            // reject error instead fails it: a failed stop change that is now too near the market
            // caps the quantity, and otherwise it sets a Fault.
            if (managed.ModifyPending)
            {
                if (orderState == OrderState.Working || orderState == OrderState.Accepted || orderState == OrderState.TriggerPending)
                {
                    managed.ModifyPending = false;
                    if (error == ErrorCode.UnableToChangeOrder || error == ErrorCode.OrderRejected)
                    {
                        Log(StringResources.Bdy(), follower.Name, state.Symbol, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, detail.Trim() + StringResources.a() + managed.Tag);
                        if (managed.Kind == StringResources.NV())
                        {
                            string tooClose = CheckStopDistance(state, managed.PendingStopPrice);
                            if (tooClose != null)
                                LockQuantity(follower, state, tooClose + StringResources.BdZ());
                            else
                                follower.Fault = StringResources.Bdz() + detail.Trim() + StringResources.aN();
                        }
                    }
                    else
                    {
                        managed.StopPrice = managed.PendingStopPrice;
                        managed.LimitPrice = managed.PendingLimitPrice;
                        managed.Quantity = managed.PendingQuantity;
                    }
                }
            }

            SyncInstrument(follower, state);
        }

        private void HandleFollowerExecution(Account account, Order order, string executionId, int quantity, double price)
        {
            // Forwards with NaN commission, so no cost is added.
            HandleFollowerExecution(account, order, executionId, quantity, price, double.NaN);
        }

        private void HandleFollowerExecution(Account account, Order order, string executionId, int quantity, double price, double commission)
        {
            // Any fill from a non-copy order marks foreign activity once and is not counted into
            // NetQuantity.
            if (!isActive)
                return;

            FollowerState follower = FindFollower(account);
            if (follower == null || quantity <= 0)
                return;

            if (order == null || !IsCopyOrder(order))
            {
                if (!follower.ForeignActivity)
                {
                    follower.ForeignActivity = true;
                    Log(StringResources.yd(), follower.Name, order != null ? GetFullName(order.Instrument) : string.Empty, StringResources.BEA());
                }
                return;
            }

            // The key is built like the master's but carries a different prefix and the follower
            // name, so the same execution id never collides across accounts.
            string eventKey = StringResources.BEa() + follower.Name + "|" + (string.IsNullOrEmpty(executionId)
                ? string.Concat(new object[] { order.Name, "|", quantity, "|", price.ToString(StringResources.Ll(), CultureInfo.InvariantCulture) })
                : executionId);
            if (!RegisterEvent(eventKey, true))
            {
                duplicateCount++;
                return;
            }

            // Costs are added to the current trading day, after rolling over if the day changed,
            // and stored at once.
            if (!double.IsNaN(commission) && commission > 0d)
            {
                RollTradingDay(follower);
                follower.Commission += commission;
                StoreDailyPnl(follower);
            }

            ManagedOrder managed;
            ordersByTag.TryGetValue(order.Name ?? string.Empty, out managed);
            // Without a tracked order, as after a restart, the fill still updates the instrument
            // state found by the order's instrument.
            InstrumentState state = managed != null ? managed.State : GetState(follower, order.Instrument);
            if (managed != null)
                managed.FilledQuantity += quantity;

            int delta = (IsBuyAction(order.OrderAction) ? 1 : -1) * quantity;
            int previous = state.NetQuantity;
            double previousAverage = state.AveragePrice;
            // Realized PnL counts only the closing part. Example: long 2 at 100, sell 3 at 101,
            // point value 50 closes 2 and adds (101 - 100) * 1 * 2 * 50 = 100, leaving short 1 at
            // 101.
            if (previous != 0 && Sign(delta) != Sign(previous))
            {
                int closed = Math.Min(Math.Abs(delta), Math.Abs(previous));
                RollTradingDay(follower);
                follower.RealizedPnl += (price - previousAverage) * Sign(previous) * closed * GetPointValue(state.Instrument);
                StoreDailyPnl(follower);
            }

            ApplyFill(ref state.NetQuantity, ref state.AveragePrice, delta, price);
            // Saved after every fill so ValidateFollower accepts this position on the next
            // activation.
            savedQuantities[follower.Name + "|" + state.Symbol] = new int[] { state.NetQuantity };
            savedPrices[follower.Name + "|" + state.Symbol] = state.AveragePrice;
            SavePositions();

            double tick = GetTickSize(state.Instrument);
            string slippage = string.Empty;
            if (managed != null && managed.Kind == StringResources.afZ() && !double.IsNaN(managed.ReferencePrice))
            {
                // Positive ticks mean a worse price than the reference. Example: a buy at 100.50
                // against 100.00 with tick 0.25 gives +2, and a sell at 99.75 against 100.00 gives
                // +1.
                double ticks = (price - managed.ReferencePrice) * Sign(delta) / tick;
                slippage = ticks.ToString(StringResources.LL(), CultureInfo.InvariantCulture);
            }

            follower.LastFill = DateTime.Now.ToString(StringResources.adi(), CultureInfo.InvariantCulture) + StringResources.Bs() + FormatSigned(delta) + StringResources.dF() + FormatPrice(price)
                + (slippage.Length > 0 ? StringResources.BEB() + slippage + StringResources.cp() : string.Empty);
            Log(StringResources.YZ(), follower.Name, state.Symbol, FormatSigned(delta), FormatPrice(price), managed != null ? FormatPrice(managed.ReferencePrice) : string.Empty, slippage, lastOrigin,
                StringResources.aDD() + FormatSigned(previous) + StringResources.Ee() + FormatSigned(state.NetQuantity) + StringResources.PK() + FormatPrice(state.AveragePrice)
                + (managed != null ? StringResources.a() + managed.Tag : string.Empty));

            // When a stop or target fills while the master still holds the same direction, the
            // follower is capped at what is left. Example: long 3 with 1 stopped out leaves a cap
            // of 2 until the master adds, goes flat or turns.
            if (managed != null && (managed.Kind == StringResources.NV() || managed.Kind == StringResources.nk()))
            {
                int masterQuantity = GetMasterQuantity(follower, state.Instrument);
                if (masterQuantity != 0 && Sign(masterQuantity) == Sign(previous))
                {
                    state.QuantityCap = Math.Abs(state.NetQuantity);
                    state.CapDirection = Sign(previous);
                    Log(StringResources.BEb(), follower.Name, state.Symbol, (managed.Kind == StringResources.NV() ? StringResources.BEC() : StringResources.ath()) + StringResources.BEc());
                }
            }

            if (managed != null && state.PendingEntry == managed)
            {
                // An entry is released once fully filled, or once closed with all its broker fills
                // recorded.
                if (managed.FilledQuantity >= managed.Quantity || managed.Closed && managed.FilledQuantity >= order.Filled)
                    state.PendingEntry = null;
            }

            PruneClosed(state);
            // A flat instrument forgets its first stop prices and rejected targets, so the next
            // position starts fresh.
            if (state.NetQuantity == 0)
            {
                state.InitialStops.Clear();
                state.RejectedTargets.Clear();
            }
            SyncInstrument(follower, state);
        }

        // ------------------------------------------------------------------
        // PnL diario por seguidor
        // ------------------------------------------------------------------
        private static DateTime GetTradingDay(DateTime utc)
        {
            // Shifting the local time by six hours makes the day roll at 18:00 local. Example:
            // 17:59 keeps its date and 18:00 counts as the next day. Two zone ids are tried and
            // the result is cached; on failure UTC plus two hours is used.
            try
            {
                if (tradingZone == null)
                {
                    try
                    {
                        tradingZone = TimeZoneInfo.FindSystemTimeZoneById(StringResources.acl());
                    }
                    catch
                    {
                        tradingZone = TimeZoneInfo.FindSystemTimeZoneById(StringResources.acM());
                    }
                }
                DateTime local = TimeZoneInfo.ConvertTimeFromUtc(utc, tradingZone);
                return local.AddHours(6d).Date;
            }
            catch
            {
                return utc.AddHours(2d).Date;
            }
        }

        private void RollTradingDay(FollowerState follower)
        {
            // A new trading day resets realized PnL and commission and lifts the daily loss stop,
            // with a log line when the stop was hit.
            DateTime day = GetTradingDay(ClockFunc());
            if (day != follower.TradingDay)
            {
                follower.TradingDay = day;
                follower.RealizedPnl = 0d;
                follower.Commission = 0d;
                if (follower.LossLimitHit)
                {
                    follower.LossLimitHit = false;
                    Log(StringResources.BED(), follower.Name, string.Empty, StringResources.BEd());
                }
            }
        }

        private void RestoreDailyPnl(FollowerState follower)
        {
            // Stored values are used only when their day text equals today's, so a previous day's
            // PnL starts again at 0.
            follower.TradingDay = GetTradingDay(ClockFunc());
            follower.RealizedPnl = 0d;
            follower.Commission = 0d;

            string stored;
            if (savedPnl.TryGetValue(follower.Name, out stored))
            {
                string[] parts = stored.Split(new char[] { '|' });
                double value;
                if (parts.Length >= 2 && parts[0] == follower.TradingDay.ToString(StringResources.LB(), CultureInfo.InvariantCulture)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    follower.RealizedPnl = value;
                    if (parts.Length >= 3 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        follower.Commission = value;
                }
            }
        }

        /// <summary>
        /// Commission is written only when positive, which gives the four- or five-field rows
        /// LoadState accepts.
        /// </summary>
        private void StoreDailyPnl(FollowerState follower)
        {
            savedPnl[follower.Name] = follower.TradingDay.ToString(StringResources.LB(), CultureInfo.InvariantCulture) + "|"
                + follower.RealizedPnl.ToString(StringResources.Ll(), CultureInfo.InvariantCulture)
                + (follower.Commission > 0d ? "|" + follower.Commission.ToString(StringResources.Ll(), CultureInfo.InvariantCulture) : string.Empty);
            SavePositions();
        }

        private bool HasQuotes(FollowerState follower)
        {
            // True when every open instrument has a mark or both bid and ask; a follower with
            // nothing open counts as priced.
            foreach (InstrumentState state in follower.Instruments.Values)
            {
                if (state.NetQuantity == 0)
                    continue;

                double[] quote = null;
                try
                {
                    if (PriceProvider != null)
                        quote = PriceProvider(state.Instrument);
                }
                catch { }

                bool priced = quote != null && (quote.Length > 2 && !double.IsNaN(quote[2]) || quote.Length > 1 && !double.IsNaN(quote[0]) && !double.IsNaN(quote[1]));
                if (!priced)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Infinity and any read failure become NaN so the panel can show them as unknown.
        /// </summary>
        private static double GetAccountValue(Account account, AccountItem item)
        {
            if (account == null)
                return double.NaN;

            try
            {
                double value = account.Get(item, Currency.UsDollar);
                return double.IsInfinity(value) ? double.NaN : value;
            }
            catch
            {
                return double.NaN;
            }
        }

        private double GetUnrealizedPnl(FollowerState follower)
        {
            // The mark is index 2 when present, otherwise the bid-ask midpoint. Example: long 2 at
            // 100, mid 100.5 and point value 50 give 0.5 * 2 * 50 = 50; unpriced instruments add
            // nothing.
            double total = 0d;
            foreach (InstrumentState state in follower.Instruments.Values)
            {
                if (state.NetQuantity == 0)
                    continue;

                double[] quote = null;
                try
                {
                    if (PriceProvider != null)
                        quote = PriceProvider(state.Instrument);
                }
                catch { }

                double mark = quote != null && quote.Length > 2 && !double.IsNaN(quote[2])
                    ? quote[2]
                    : quote != null && quote.Length > 1 && !double.IsNaN(quote[0]) && !double.IsNaN(quote[1])
                        ? (quote[0] + quote[1]) / 2d
                        : double.NaN;
                if (!double.IsNaN(mark))
                    total += (mark - state.AveragePrice) * state.NetQuantity * GetPointValue(state.Instrument);
            }
            return total;
        }

        // ------------------------------------------------------------------
        // Refresco periódico
        // ------------------------------------------------------------------
        public void RefreshAsync()
        {
            // Queued like any event, so a refresh never overlaps a handler.
            Dispatch(Refresh);
        }

        private void Refresh()
        {
            if (!isActive)
                return;

            // One timestamp serves every timeout check in this pass.
            DateTime now = ClockFunc();
            Dictionary<string, InstrumentPosition> snapshot = null;
            if (masterAccount != null)
            {
                try
                {
                    snapshot = ReadPositions(masterAccount);
                }
                catch (AdoptException)
                {
                    snapshot = null;
                }
            }

            if (masterAccount != null && snapshot != null)
            {
                bool connected = IsConnected(masterAccount);
                bool mismatch = false;
                // Master health compares tracked quantities against the real ones in both
                // directions; a lock timeout skips the check and leaves the counter as it was.
                foreach (InstrumentPosition known in masterPositions.Values)
                {
                    InstrumentPosition actual;
                    int quantity = snapshot.TryGetValue(GetFullName(known.Instrument), out actual) ? actual.Quantity : 0;
                    if (quantity != known.Quantity)
                        mismatch = true;
                }
                foreach (InstrumentPosition actual in snapshot.Values)
                {
                    if (actual.Quantity != 0 && !masterPositions.ContainsKey(GetFullName(actual.Instrument)))
                        mismatch = true;
                }

                // Counts consecutive disagreeing passes; one agreeing pass resets it to 0.
                mismatchCycles = mismatch ? mismatchCycles + 1 : 0;
                string health = !connected ? StringResources.BEE() : mismatchCycles >= MaxMismatchCycles ? StringResources.yE() : StringResources.aDI();
                if (health != masterHealth)
                {
                    // The very first OK result is not logged; every later change of label is.
                    if (health != StringResources.aDI() || masterHealth.Length > 0)
                        Log(StringResources.yB(), string.Empty, string.Empty, StringResources.BEe() + health + (health == StringResources.yE() ? StringResources.BEF() : string.Empty));
                    masterHealth = health;
                }
            }

            foreach (FollowerState follower in followers)
            {
                if (follower.Error.Length > 0)
                    continue;

                // A follower found in KeyRegistry while running gets a Fault, unless its Fault
                // already starts with that resource prefix.
                if (KeyRegistry.Contains(follower.Name) && !follower.Fault.StartsWith(StringResources.TL(), StringComparison.Ordinal))
                {
                    follower.Fault = StringResources.BEf();
                    Log(StringResources.yC(), follower.Name, string.Empty, follower.Fault);
                }

                RollTradingDay(follower);
                double dayPnl = follower.RealizedPnl + GetUnrealizedPnl(follower);
                // With a positive Threshold, realized plus unrealized at or below minus Threshold
                // stops the follower for the day. Example: threshold 500, realized -300 and
                // unrealized -250 give -550, which hits.
                if (!follower.LossLimitHit && follower.Config.Threshold > 0d && dayPnl <= -follower.Config.Threshold)
                {
                    follower.LossLimitHit = true;
                    Log(StringResources.aDi(), follower.Name, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                        StringResources.BEG() + dayPnl.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.auN()
                        + follower.Config.Threshold.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.BEg()
                        + (Settings.Active ? StringResources.BEH() : string.Empty));
                    SyncFollower(follower);
                }

                bool mismatch = false;
                Dictionary<string, int> actualQuantities = new Dictionary<string, int>(StringComparer.Ordinal);
                List<Position> positions;
                // If the positions cannot be locked in time, this follower is skipped for the pass
                // and its mismatch count is left unchanged.
                if (!TryGetPositions(follower.Account, out positions))
                    continue;

                foreach (Position position in positions)
                {
                    if (position != null && IsSupportedInstrument(position.Instrument))
                        actualQuantities[GetFullName(position.Instrument)] = position.MarketPosition == MarketPosition.Flat
                            ? 0
                            : (position.MarketPosition == MarketPosition.Long ? 1 : -1) * position.Quantity;
                }

                foreach (InstrumentState state in follower.Instruments.Values)
                {
                    int held;
                    actualQuantities.TryGetValue(state.Symbol, out held);
                    string note;
                    int target = ComputeTarget(follower, state, out note);
                    bool busy = state.PendingEntry != null || state.CancelPending;
                    // A held quantity different from the tracked one always counts as mismatch,
                    // while a missed target counts only when the instrument is idle and connected.
                    if (held != state.NetQuantity)
                        mismatch = true;
                    else if (!busy && target != state.NetQuantity && IsConnected(follower.Account))
                        mismatch = true;

                    if (state.CancelPending)
                    {
                        TimeSpan waited = now - state.CancelStartedAt;
                        // The timeout is reported once; the Fault prefix check keeps it from being
                        // logged again each pass.
                        if (waited.TotalSeconds > OrderTimeoutSeconds && !follower.Fault.StartsWith(StringResources.BEh(), StringComparison.Ordinal))
                        {
                            follower.Fault = string.Concat(StringResources.BEI(), OrderTimeoutSeconds, StringResources.BEi());
                            Log(StringResources.yC(), follower.Name, state.Symbol, follower.Fault);
                        }
                    }

                    if (state.PendingEntry != null)
                    {
                        // An entry older than ten seconds whose order no longer works is
                        // abandoned, and the held quantity becomes the tracked one, so the next
                        // sync starts from reality.
                        if ((now - state.PendingEntry.CreatedAt).TotalSeconds > 10d && state.PendingEntry.BrokerOrder != null && !IsWorkingState(state.PendingEntry.BrokerOrder.OrderState))
                        {
                            ManagedOrder stale = state.PendingEntry;
                            stale.FilledQuantity = stale.BrokerOrder.Filled;
                            stale.Closed = true;
                            state.PendingEntry = null;
                            state.NetQuantity = held;
                            PruneClosed(state);
                            Log(StringResources.Up(), follower.Name, state.Symbol, StringResources.BEJ() + stale.Tag + StringResources.BEj() + FormatSigned(held) + StringResources.aN());
                        }
                    }

                    // Idle instruments resync protection on every pass, which also picks up master
                    // exit changes not signaled by an event.
                    if (!busy && IsConnected(follower.Account))
                        SyncProtectionIfAligned(follower, state);
                }

                // Open positions on instruments without any state count as mismatch.
                foreach (KeyValuePair<string, int> entry in actualQuantities)
                {
                    if (entry.Value != 0 && !follower.Instruments.ContainsKey(entry.Key))
                        mismatch = true;
                }
                follower.MismatchCycles = mismatch ? follower.MismatchCycles + 1 : 0;
            }
        }

        private void SyncProtectionIfAligned(FollowerState follower, InstrumentState state)
        {
            // Runs SyncProtection only when nothing is pending and the follower already holds its
            // target, so a refresh never sends entries.
            if (HasUnprocessedFills(state) || state.PendingEntry != null)
                return;

            string note;
            if (ComputeTarget(follower, state, out note) == state.NetQuantity)
                SyncProtection(follower, state);
        }

        // ------------------------------------------------------------------
        // Resincronización con las posiciones reales
        // ------------------------------------------------------------------
        public void ResyncAsync()
        {
            // Queued, so it runs between events and never overlaps a handler.
            Dispatch(Resync);
        }

        private void Resync()
        {
            if (!isActive)
                return;

            // All follower positions are read first; a lock timeout throws and aborts the resync
            // before anything changes.
            Dictionary<FollowerState, List<Position>> followerPositions = new Dictionary<FollowerState, List<Position>>();
            foreach (FollowerState follower in followers)
            {
                if (follower.Error.Length == 0)
                    followerPositions[follower] = GetPositions(follower.Account);
            }

            Dictionary<string, InstrumentPosition> snapshot = masterAccount != null ? ReadPositions(masterAccount) : null;
            if (masterAccount != null)
            {
                // Tracked master quantities are overwritten with the real ones; Wait-mode holds
                // are dropped, and instruments missing from the account drop to 0.
                foreach (KeyValuePair<string, InstrumentPosition> entry in snapshot)
                {
                    InstrumentPosition known = GetMasterPosition(entry.Value.Instrument);
                    known.Quantity = entry.Value.Quantity;
                    known.AveragePrice = entry.Value.AveragePrice;
                    known.PendingFlatten = false;
                }
                foreach (InstrumentPosition known in masterPositions.Values)
                {
                    if (!snapshot.ContainsKey(GetFullName(known.Instrument)))
                    {
                        known.Quantity = 0;
                        known.PendingFlatten = false;
                    }
                }
                mismatchCycles = 0;
            }

            foreach (FollowerState follower in followers)
            {
                if (follower.Error.Length > 0)
                    continue;

                // Rejections, foreign activity, mismatch counts and faults are cleared, except
                // faults starting with one resource prefix.
                follower.Rejected = false;
                follower.RejectReason = string.Empty;
                follower.ForeignActivity = false;
                if (!follower.Fault.StartsWith(StringResources.TL(), StringComparison.Ordinal))
                    follower.Fault = string.Empty;
                follower.MismatchCycles = 0;

                // Every instrument state is zeroed, uncapped and unfrozen, and then reseeded from
                // real positions.
                foreach (InstrumentState state in follower.Instruments.Values)
                {
                    state.NetQuantity = 0;
                    state.AveragePrice = 0d;
                    state.QuantityCap = -1;
                    state.Frozen = false;
                    state.CancelPending = false;
                    state.RejectedTargets.Clear();
                    state.InitialStops.Clear();
                }

                foreach (Position position in followerPositions[follower])
                {
                    if (position != null && IsSupportedInstrument(position.Instrument) && position.MarketPosition != MarketPosition.Flat)
                    {
                        InstrumentState state = GetState(follower, position.Instrument);
                        state.NetQuantity = (position.MarketPosition == MarketPosition.Long ? 1 : -1) * position.Quantity;
                        state.AveragePrice = position.AveragePrice;
                    }
                }

                foreach (InstrumentState state in follower.Instruments.Values)
                {
                    // The reseeded quantities replace the saved ones, so the next activation
                    // accepts them.
                    savedQuantities[follower.Name + "|" + state.Symbol] = new int[] { state.NetQuantity };
                    savedPrices[follower.Name + "|" + state.Symbol] = state.AveragePrice;
                }
                CancelStrayCopies(follower);
            }

            SavePositions();
            Log(StringResources.BEK(), string.Empty, string.Empty, StringResources.BEk());
            // After reseeding, one full sync moves each follower toward its new target.
            SyncFollowers(StringResources.BEL());
        }

        // ------------------------------------------------------------------
        // Congelar copias y cierre de la cuenta Master
        // ------------------------------------------------------------------
        public void StopAsync()
        {
            // Freezes without closing the master.
            Dispatch(() => Freeze(false));
        }

        /// <summary>
        /// Freezes and also closes the master's positions.
        /// </summary>
        public void FlattenAndStopAsync()
        {
            Dispatch(() => Freeze(true));
        }

        private void Freeze(bool flatten)
        {
            // Does nothing except log when the engine is inactive.
            if (!isActive)
            {
                Log(StringResources.Up(), string.Empty, string.Empty, StringResources.BEl());
                return;
            }

            Log(StringResources.aEV(), string.Empty, string.Empty, flatten ? StringResources.BEm() : StringResources.BEM());
            foreach (FollowerState follower in followers)
            {
                // Only followers with ShowMarkerEdges are frozen; the rest keep copying.
                if (follower.Error.Length > 0 || !follower.Config.ShowMarkerEdges)
                    continue;

                foreach (InstrumentState state in follower.Instruments.Values)
                {
                    // Instruments where the master still holds positions are frozen, which makes
                    // their target 0. With flatten, instruments the master holds flat are
                    // unfrozen.
                    if (GetMasterQuantity(follower, state.Instrument) != 0 || flatten)
                        state.Frozen = GetMasterQuantity(follower, state.Instrument) != 0;

                    if (HasLiveOrders(state))
                    {
                        // Live exits are cancelled; the cancel counts as pending only when a
                        // position is still open.
                        state.CancelPending = state.NetQuantity != 0;
                        state.CancelStartedAt = ClockFunc();
                        CancelLive(follower, state, StringResources.aEV());
                    }

                    // Open unfrozen positions are capped at 0 in their direction, which also makes
                    // ComputeTarget return 0 for them.
                    if (state.NetQuantity != 0 && !state.Frozen)
                    {
                        state.QuantityCap = 0;
                        state.CapDirection = Sign(state.NetQuantity);
                    }
                }
                CancelStrayCopies(follower);
                SyncFollower(follower);
            }

            // Without flatten, or without a master, freezing ends here.
            if (!flatten || masterAccount == null)
                return;

            List<Order> working = new List<Order>();
            // Every working master order on a supported instrument is cancelled, including orders
            // not tagged as copies.
            foreach (Order order in GetOrders(masterAccount))
            {
                if (order != null && IsWorkingState(order.OrderState) && IsSupportedInstrument(order.Instrument))
                    working.Add(order);
            }

            if (working.Count > 0)
            {
                Log(StringResources.aEV(), masterName, string.Empty, string.Concat(StringResources.BEN(), working.Count, StringResources.BEn()));
                try
                {
                    masterAccount.Cancel(working.ToArray());
                }
                catch (Exception ex)
                {
                    Log(StringResources.yC(), masterName, string.Empty, StringResources.BDi() + ex.Message);
                }
            }

            // Positions are read again and each open one gets an opposite market order named with
            // FlatPrefix. Its fills are processed as master fills and marked in the log.
            foreach (InstrumentPosition position in ReadPositions(masterAccount).Values)
            {
                if (position.Quantity == 0)
                    continue;

                try
                {
                    sequence++;
                    Order order = masterAccount.CreateOrder(position.Instrument, position.Quantity > 0 ? OrderAction.Sell : OrderAction.Buy, OrderType.Market, OrderEntry.Manual,
                        TimeInForce.Day, Math.Abs(position.Quantity), 0d, 0d, string.Empty,
                        FlatPrefix + sessionTag + "|" + sequence.ToString(CultureInfo.InvariantCulture), NinjaTrader.Core.Globals.MaxDate, null);
                    masterAccount.Submit(new Order[] { order });
                    Log(StringResources.aEV(), masterName, GetFullName(position.Instrument), StringResources.BEO() + FormatSigned(-position.Quantity));
                }
                catch (Exception ex)
                {
                    Log(StringResources.yC(), masterName, GetFullName(position.Instrument), StringResources.BEo() + ex.Message);
                }
            }
        }

        // ------------------------------------------------------------------
        // Estado para el panel
        // ------------------------------------------------------------------
        public LevelGroup GetSnapshot()
        {
            // State is copied under SyncRoot, then account values, connections and quotes are read
            // outside the lock. Rank holds the event count and Count the duplicate count.
            LevelGroup snapshot = new LevelGroup { Heading = StringResources.UR() };
            bool running;
            Account master = null;
            List<InstrumentPosition> masterCopy = new List<InstrumentPosition>();
            List<FollowerState> followerCopy = new List<FollowerState>();
            List<ScanSettings> configured = new List<ScanSettings>();

            lock (SyncRoot)
            {
                running = isActive;
                snapshot.IsOpen = isActive;
                snapshot.Summary = !isActive ? Settings.Source ?? string.Empty : masterName;
                snapshot.Status = lastOrigin;
                snapshot.Rank = eventCount;
                snapshot.Count = duplicateCount;
                snapshot.Extra = !isActive ? StringResources.acG() : masterHealth.Length == 0 ? StringResources.aDI() : masterHealth;

                if (isActive)
                {
                    master = masterAccount;
                    foreach (InstrumentPosition position in masterPositions.Values)
                    {
                        InstrumentPosition copy = new InstrumentPosition();
                        copy.Instrument = position.Instrument;
                        copy.Quantity = position.Quantity;
                        copy.AveragePrice = position.AveragePrice;
                        copy.PendingFlatten = position.PendingFlatten;
                        masterCopy.Add(copy);
                    }

                    foreach (FollowerState follower in followers)
                    {
                        FollowerState copy = new FollowerState();
                        copy.Config = follower.Config;
                        copy.Account = follower.Account;
                        copy.Name = follower.Name;
                        copy.Error = follower.Error;
                        copy.Rejected = follower.Rejected;
                        copy.LossLimitHit = follower.LossLimitHit;
                        copy.ForeignActivity = follower.ForeignActivity;
                        copy.RejectReason = follower.RejectReason;
                        copy.Fault = follower.Fault;
                        copy.LastFill = follower.LastFill;
                        copy.QuantityNote = follower.QuantityNote;
                        copy.MismatchCycles = follower.MismatchCycles;
                        copy.RealizedPnl = follower.RealizedPnl;
                        copy.Commission = follower.Commission;
                        foreach (KeyValuePair<string, InstrumentState> entry in follower.Instruments)
                        {
                            InstrumentState stateCopy = new InstrumentState();
                            stateCopy.Instrument = entry.Value.Instrument;
                            stateCopy.Symbol = entry.Value.Symbol;
                            stateCopy.NetQuantity = entry.Value.NetQuantity;
                            stateCopy.AveragePrice = entry.Value.AveragePrice;
                            stateCopy.QuantityCap = entry.Value.QuantityCap;
                            stateCopy.Frozen = entry.Value.Frozen;
                            copy.Instruments[entry.Key] = stateCopy;
                        }
                        followerCopy.Add(copy);
                    }
                }
                else
                {
                    foreach (ScanSettings item in Settings.Items)
                    {
                        if (item != null && item.Enabled)
                            configured.Add(item);
                    }
                }

                // Only the newest 80 console lines are included.
                int first = Math.Max(0, logLines.Count - 80);
                for (int i = first; i < logLines.Count; i++)
                    snapshot.Notes.Add(logLines[i]);
            }

            if (running)
            {
                snapshot.Origin = master == null ? StringResources.BEP() : IsConnected(master) ? StringResources.acn() : StringResources.acN();
                snapshot.Start = GetAccountValue(master, AccountItem.RealizedProfitLoss);
                snapshot.End = GetAccountValue(master, AccountItem.TotalCashBalance);

                List<string> open = new List<string>();
                foreach (InstrumentPosition position in masterCopy)
                {
                    if (position.Quantity != 0)
                        open.Add(FormatSigned(position.Quantity) + StringResources.Bs() + GetFullName(position.Instrument) + StringResources.BEp() + FormatPrice(position.AveragePrice)
                            + (position.PendingFlatten ? StringResources.BEQ() : string.Empty));
                }
                snapshot.Remark = open.Count == 0 ? StringResources.BEq() : string.Join(StringResources.a(), open.ToArray());

                foreach (FollowerState follower in followerCopy)
                {
                    LevelInfo info = new LevelInfo();
                    info.TagText = follower.Name;
                    info.IsEdge = follower.Error.Length > 0;
                    info.Note = follower.LastFill;
                    info.Hint = follower.QuantityNote;

                    bool connected = follower.Account != null && IsConnected(follower.Account);
                    info.SourceName = follower.Account == null ? StringResources.BEP() : connected ? StringResources.acn() : StringResources.acN();
                    // The status follows a fixed order: error, disconnected, rejected, fault, loss
                    // stop, foreign activity, mismatch, then OK. The first match wins.
                    info.BodyText = follower.Error.Length > 0 ? StringResources.sK()
                        : !connected ? StringResources.BEE()
                        : follower.Rejected ? StringResources.BER()
                        : follower.Fault.Length > 0 ? StringResources.yC()
                        : follower.LossLimitHit ? StringResources.aDi()
                        : follower.ForeignActivity ? StringResources.yE()
                        : follower.MismatchCycles >= MaxMismatchCycles ? StringResources.yE()
                        : StringResources.aDI();
                    info.Footer = follower.Error.Length > 0 ? follower.Error
                        : follower.Rejected ? StringResources.BES() + follower.RejectReason
                        : follower.Fault.Length > 0 ? follower.Fault
                        : follower.ForeignActivity ? StringResources.BEr()
                        : string.Empty;

                    List<string> held = new List<string>();
                    foreach (InstrumentState state in follower.Instruments.Values)
                    {
                        if (state.NetQuantity != 0)
                        {
                            held.Add(FormatSigned(state.NetQuantity) + StringResources.Bs() + state.Symbol + StringResources.BEp() + FormatPrice(state.AveragePrice)
                                + (state.QuantityCap >= 0 ? StringResources.BEs() : string.Empty) + (state.Frozen ? StringResources.BET() : string.Empty));
                            // Level sums the absolute open quantities, and Mark ends up as the
                            // symbol of the last open instrument.
                            info.Level += Math.Abs(state.NetQuantity);
                            info.Mark = state.Symbol;
                        }
                    }
                    info.Detail = held.Count == 0 ? StringResources.BEq() : string.Join(StringResources.a(), held.ToArray());

                    // With nothing open, Mark falls back to the first mapped master instrument,
                    // then to the caption.
                    if (info.Mark.Length == 0)
                    {
                        foreach (InstrumentPosition position in masterCopy)
                        {
                            Instrument mapped = MapInstrument(follower, position.Instrument);
                            if (mapped != null)
                            {
                                info.Mark = GetFullName(mapped);
                                break;
                            }
                        }
                    }
                    if (info.Mark.Length == 0)
                        info.Mark = follower.Config.Caption;

                    // Low carries unrealized PnL and High the day total of realized plus
                    // unrealized.
                    info.Low = follower.Error.Length > 0 ? 0d : GetUnrealizedPnl(follower);
                    info.High = follower.RealizedPnl + info.Low;
                    info.Weight = follower.Commission;
                    info.Visible = follower.Error.Length > 0 || HasQuotes(follower);
                    info.Min = GetAccountValue(follower.Account, AccountItem.RealizedProfitLoss);
                    info.Max = GetAccountValue(follower.Account, AccountItem.TotalCashBalance);
                    snapshot.Entries.Add(info);
                }
            }
            else
            {
                // While inactive, the configured source is looked up just to show whether it
                // exists and is connected.
                Account account = string.IsNullOrEmpty(snapshot.Summary) ? null : AccountLookup(snapshot.Summary);
                snapshot.Origin = string.IsNullOrEmpty(snapshot.Summary) ? string.Empty
                    : account == null ? StringResources.asf()
                    : IsConnected(account) ? StringResources.acn() : StringResources.acN();
                snapshot.Remark = StringResources.It();
                foreach (ScanSettings item in configured)
                    snapshot.Entries.Add(new LevelInfo { TagText = item.Name, BodyText = StringResources.acG(), Mark = item.Caption });
            }

            return snapshot;
        }

        public int GetTargetQuantity(string followerName, string symbol)
        {
            // Returns the tracked net quantity, not the result of ComputeTarget; unknown followers
            // or symbols give 0.
            lock (SyncRoot)
            {
                foreach (FollowerState follower in followers)
                {
                    if (follower.Name == followerName)
                    {
                        InstrumentState state;
                        return follower.Instruments.TryGetValue(symbol, out state) ? state.NetQuantity : 0;
                    }
                }
                return 0;
            }
        }

        public string GetAccountStatus(string name)
        {
            // Builds a full snapshot on each call just to find one row's status.
            foreach (LevelInfo info in GetSnapshot().Entries)
            {
                if (info.TagText == name)
                    return info.BodyText;
            }
            return string.Empty;
        }

        public string GetAccountDetail(string name)
        {
            // Builds a full snapshot on each call just to find one row's footer.
            foreach (LevelInfo info in GetSnapshot().Entries)
            {
                if (info.TagText == name)
                    return info.Footer;
            }
            return string.Empty;
        }

        // ------------------------------------------------------------------
        // Tipos internos
        // ------------------------------------------------------------------
        private sealed class InstrumentPosition
        {
            /// <summary>
            /// One master instrument's tracked net position; the snapshot copies it field by field.
            /// </summary>
            public Instrument Instrument;
            public int Quantity;
            public double AveragePrice;
            public bool PendingFlatten;
        }

        /// <summary>
        /// A follower order created by this engine, linking the broker order to its follower and
        /// instrument state.
        /// </summary>
        private sealed class ManagedOrder
        {
            public FollowerState Follower;
            public InstrumentState State;
            public Order BrokerOrder;
            public OrderType OrderType;
            public OrderAction Action;
            public double StopPrice;
            public double LimitPrice;
            public int Quantity;
            public int SignedQuantity;
            /// <summary>
            /// Sum of execution quantities seen for this order, compared with the broker's Filled
            /// to detect fills not yet processed.
            /// </summary>
            public int FilledQuantity;
            public bool ModifyPending;
            public bool CancelRequested;
            public bool Closed;
            /// <summary>
            /// Values requested by the last Change, applied only on confirmation.
            /// </summary>
            public double PendingStopPrice;
            public double PendingLimitPrice;
            public int PendingQuantity;
            public DateTime CreatedAt;
            public DateTime ModifiedAt;
            public string Tag = string.Empty;
            public string Kind = string.Empty;
            /// <summary>
            /// Group key from the plan; entries leave it empty.
            /// </summary>
            public string GroupKey = string.Empty;
            public string OcoId = string.Empty;
            /// <summary>
            /// NaN except for entries, where it holds the master price that slippage is measured
            /// against.
            /// </summary>
            public double ReferencePrice = double.NaN;

            public bool Live
            {
                // Derived from the broker order's current state, so it changes without any event
                // being processed.
                get { return BrokerOrder != null && IsWorkingState(BrokerOrder.OrderState); }
            }
        }

        /// <summary>
        /// One follower's tracked position and order bookkeeping for a single instrument.
        /// </summary>
        private sealed class InstrumentState
        {
            public Instrument Instrument;
            public int NetQuantity;
            public double AveragePrice;
            public int CapDirection;
            public bool Frozen;
            public ManagedOrder PendingEntry;
            public bool CancelPending;
            public DateTime CancelStartedAt;
            public string Symbol = string.Empty;
            /// <summary>
            /// -1 means no cap; a value of 0 or more limits the quantity in the CapDirection sign.
            /// </summary>
            public int QuantityCap = -1;
            public double LastMasterPrice = double.NaN;
            /// <summary>
            /// Orders holds every order still being tracked, entries included, while
            /// LiveOrdersByTag is keyed by group key, '|' and kind and holds only protective
            /// orders.
            /// </summary>
            public readonly List<ManagedOrder> Orders = new List<ManagedOrder>();
            public readonly Dictionary<string, ManagedOrder> LiveOrdersByTag = new Dictionary<string, ManagedOrder>(StringComparer.Ordinal);
            /// <summary>
            /// OCO ids of which a member has ended; new orders never join them.
            /// </summary>
            public readonly HashSet<string> SeenOcoTags = new HashSet<string>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> RejectedTargets = new Dictionary<string, double>(StringComparer.Ordinal);
            /// <summary>
            /// First stop price per group, to which ShowLeftEdge-off re-creations return.
            /// </summary>
            public readonly Dictionary<string, double> InitialStops = new Dictionary<string, double>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> PriceNotes = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Error is set once at activation and excludes the follower; Fault is set while running
        /// and leaves it running.
        /// </summary>
        private sealed class FollowerState
        {
            public ScanSettings Config;
            public Account Account;
            public bool Rejected;
            public bool LossLimitHit;
            public bool ForeignActivity;
            public int MismatchCycles;
            public double RealizedPnl;
            public double Commission;
            public DateTime TradingDay;
            public string Name = string.Empty;
            public string Error = string.Empty;
            public string RejectReason = string.Empty;
            public string Fault = string.Empty;
            public string LastFill = string.Empty;
            public string QuantityNote = string.Empty;
            public readonly Dictionary<string, InstrumentState> Instruments = new Dictionary<string, InstrumentState>(StringComparer.Ordinal);
        }

        private sealed class AdoptException : Exception
        {
            /// <summary>
            /// Thrown when a platform collection cannot be locked in time, so callers can tell
            /// timeouts apart from other failures.
            /// </summary>
            public AdoptException(string message) : base(message)
            {
            }
        }

        private sealed class PlannedOrder
        {
            /// <summary>
            /// One planned protective order. For a StopLimit, LimitPrice holds the offset from the
            /// stop until PlanProtection turns it into a price.
            /// </summary>
            public OrderType OrderType;
            public double StopPrice;
            public double LimitPrice;
            public double SourcePrice;
            public int Quantity;
            public Order SourceOrder;
            public int Sequence;
            public string GroupKey = string.Empty;
            public string Kind = string.Empty;
        }
    }
}
