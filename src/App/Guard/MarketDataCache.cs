/*
 * Shares one TradeMirror engine among all callers, runs its refresh on a one-second timer, keeps
 * licence text for display and caches live quotes for each instrument. When the engine is built it
 * is wired to GetQuote, IsLicensed and HasConfirmFeature, so its price and licence queries call
 * back into this class. The first quote request for an instrument marks it pending, subscribes on
 * a background thread and waits up to WaitTimeoutMs. OnPrice then fills the cached array under
 * PriceSync. Shutdown stops the engine and timer, detaches every stored handler and clears the
 * price state, then closes the suite window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Protection;
using App.Trading.Zones;
using Licensing;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using Resources;

namespace App.Guard
{
    /// <summary>
    /// Holds the process-wide engine and its refresh timer, the licence state shown to the
    /// user, and a per-instrument cache of live bid/ask/last prices fed by market-data subscriptions.
    /// </summary>
    public static class MarketDataCache
    {
        /// <summary>
        /// EngineSync guards _sharedEngine and _engineTimer, and the licence-field writes in
        /// UpdateLicenseState.
        /// </summary>
        private static readonly object EngineSync = new object();
        private static TradeMirror _sharedEngine;
        private static System.Threading.Timer _engineTimer;

        /// <summary>
        /// Log passes each engine log message here before tracing it, and it ignores any exception
        /// the listener throws.
        /// </summary>
        public static Action<string> StatusListener;
        /// <summary>
        /// When set, LoadLicense returns this provider's record as is and leaves LicenseKey and
        /// LicenseMessage unchanged.
        /// </summary>
        internal static Func<LicenseRecord> LicenseProvider;

        public static string LicenseKey = StringResources.B();
        public static string LicenseStatus = StringResources.B();
        public static string LicenseMessage = StringResources.Bn();

        /// <summary>
        /// PriceSync guards the four dictionaries below and _shuttingDown. Their keys are
        /// instrument FullName values compared ordinally. An entry in _marketData, even a null one,
        /// means a subscription attempt has finished, so GetQuote will not start another.
        /// </summary>
        private static readonly object PriceSync = new object();
        private static readonly Dictionary<string, MarketData> _marketData = new Dictionary<string, MarketData>(StringComparer.Ordinal);
        private static readonly Dictionary<string, EventHandler<MarketDataEventArgs>> _handlers = new Dictionary<string, EventHandler<MarketDataEventArgs>>(StringComparer.Ordinal);
        /// <summary>
        /// Each array is laid out as { bid, ask, last }, and each slot stays NaN until the first
        /// tick of that type arrives.
        /// </summary>
        private static readonly Dictionary<string, double[]> _prices = new Dictionary<string, double[]>(StringComparer.Ordinal);
        /// <summary>
        /// Holds one event per subscription still in flight. GetQuote waits on it and Subscribe
        /// signals it.
        /// </summary>
        private static readonly Dictionary<string, ManualResetEvent> _pending = new Dictionary<string, ManualResetEvent>(StringComparer.Ordinal);
        private static bool _shuttingDown;

        /// <summary>
        /// WaitTimeoutMs limits how long the first GetQuote call blocks. A subscription that takes
        /// SlowRequestThresholdMs or longer is written to the trace log.
        /// </summary>
        internal static int WaitTimeoutMs = 250;
        internal static int SlowRequestThresholdMs = 5000;

        public static string BaseDir
        {
            get
            {
                // Every read sets SuiteStorage.DefaultDirectory before returning SuiteDir. The
                // licence methods read BaseDir only for this side effect.
                SuiteStorage.DefaultDirectory = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg());
                return SuiteStorage.SuiteDir;
            }
        }

        public static string Dir { get { return System.IO.Path.Combine(BaseDir, StringResources.BEt()); } }

        /// <summary>
        /// The shared engine — created lazily on first access. Every caller uses this one instance.
        /// </summary>
        public static TradeMirror Engine { get { lock (EngineSync) { if (_sharedEngine == null) EnsureEngine(); return _sharedEngine; } } }

        /// <summary>True when <paramref name="accountName"/> is the engine's source account or an
        /// enabled entry of its settings list.</summary>
        public static bool HasInstrument(string accountName)
        {
            TradeMirror engine;
            // Reads the field under the lock but never creates the engine, so the method returns
            // false until Engine has been accessed once.
            lock (EngineSync) engine = _sharedEngine;
            if (engine == null || string.IsNullOrEmpty(accountName)) return false;
            SettingsList settings = engine.Settings;
            if (settings == null) return false;
            // The source account matches whatever its flag says, but list items must have Flag
            // set. Null items are skipped and names are compared without regard to case.
            if (string.Equals(settings.Source, accountName, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (ScanSettings item in settings.Items)
            {
                if (item != null && item.Flag && string.Equals(item.Name, accountName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs only inside the Engine getter while EngineSync is held. UpdateLicenseState takes
        /// the same lock again, which Monitor allows on the same thread.
        /// </summary>
        private static void EnsureEngine()
        {
            global::Licensing.LicenseManager.CacheDirectory = BaseDir;
            if (global::Licensing.LicenseManager.ProductVersion == StringResources.BD())
                global::Licensing.LicenseManager.ProductVersion = StringResources.UR();
            TradeMirror engine = new TradeMirror();
            engine.DataFolder = Dir;
            engine.PriceProvider = GetQuote;
            engine.IsEnabledProvider = IsLicensed;
            engine.ConfirmProvider = HasConfirmFeature;
            engine.PreflightCheck = LegacyReplicatorDetector.GetLegacyWarning;
            // The field is set before LoadState and UpdateLicenseState run. If either throws, the
            // exception escapes from Engine but the instance stays stored, and later reads return
            // it without loading again.
            _sharedEngine = engine;
            _sharedEngine.LogSink = Log;
            _sharedEngine.LoadState();
            UpdateLicenseState();
        }

        public static void UpdateLicenseState()
        {
            _ = BaseDir;
            string key, owner, message;
            // The owner value is discarded, and LicenseStatus is reset on every call.
            global::Licensing2.LicenseManager.GetActiveIdentity(out key, out owner, out message);
            lock (EngineSync)
            {
                LicenseKey = key;
                LicenseStatus = StringResources.B();
                LicenseMessage = message;
            }
        }

        public static LicenseRecord LoadLicense()
        {
            // Copying the delegate to a local first means a concurrent reset to null cannot happen
            // between the check and the call.
            Func<LicenseRecord> provider = LicenseProvider;
            if (provider != null) return provider();
            _ = BaseDir;
            string key;
            LicenseRecord record = global::Licensing2.LicenseManager.GetStatusWithKey(out key);
            LicenseKey = key;
            // The message depends only on whether the returned key is non-empty, so the key must
            // not be null.
            LicenseMessage = key.Length > 0 ? StringResources.BN() : StringResources.Bn();
            return record;
        }

        public static bool IsLicenseValid(LicenseRecord record)
        {
            // A record is rejected when it is not Valid or when any feature, lower-cased and with
            // null read as the fallback string, equals one of three excluded values.
            if (record == null || record.State != VelneFenLib.ScLicenseState.Valid) return false;
            foreach (string feature in record.Features)
            {
                string lowered = (feature ?? StringResources.B()).ToLowerInvariant();
                if (lowered == StringResources.BEU() || lowered == StringResources.BEu() || lowered == StringResources.BEV())
                    return false;
            }
            return true;
        }

        private static bool IsLicensed()
        {
            // Runs a fresh lookup on every call, and so does HasConfirmFeature; neither caches the
            // record.
            return IsLicenseValid(LoadLicense());
        }

        private static bool HasConfirmFeature()
        {
            LicenseRecord record = LoadLicense();
            // The feature must match exactly, including case, and the excluded features that
            // IsLicenseValid checks are not checked here.
            return record != null && record.State == VelneFenLib.ScLicenseState.Valid && record.Features.Contains(StringResources.TE());
        }

        public static string GetPlaceholder()
        {
            return null;
        }

        /// <summary>Returns a copy of the cached { bid, ask, last } for the instrument; the first
        /// request subscribes on a background thread and waits briefly for it.</summary>
        private static double[] GetQuote(Instrument instrument)
        {
            // Returns null for a null instrument or when reading FullName throws.
            if (ReferenceEquals(instrument, null)) return null;
            string name;
            try { name = instrument.FullName; }
            catch { return null; }

            ManualResetEvent done = null;
            bool started = false;
            lock (PriceSync)
            {
                // Once a subscription has finished, this returns without waiting: a copy if ticks
                // have arrived, otherwise null.
                if (_marketData.ContainsKey(name))
                {
                    double[] cached;
                    return _prices.TryGetValue(name, out cached) ? (double[])cached.Clone() : null;
                }
                // Only the caller that creates the pending event starts the request and waits for
                // it. Concurrent callers for the same name skip the wait and get whatever is
                // cached, usually null.
                if (!_pending.TryGetValue(name, out done))
                {
                    done = new ManualResetEvent(false);
                    _pending[name] = done;
                    started = true;
                }
            }
            if (started) StartRequest(instrument, name, done);
            try
            {
                // The wait is bounded. Suppose a subscription finishes in 40 ms but no tick has
                // arrived yet: the call returns null, and a later call made after a 101.25 bid
                // returns { 101.25, NaN, NaN }.
                if (started && done != null) done.WaitOne(WaitTimeoutMs);
            }
            catch { }
            lock (PriceSync)
            {
                double[] prices;
                // Returns a clone so callers cannot change the array that OnPrice writes into.
                return _prices.TryGetValue(name, out prices) ? (double[])prices.Clone() : null;
            }
        }

        private static void StartRequest(Instrument instrument, string name, ManualResetEvent done)
        {
            try
            {
                // Runs as a background thread, so it does not keep the process alive.
                new Thread(() => Subscribe(instrument, name, done)) { IsBackground = true, Name = StringResources.BEv() + name }.Start();
            }
            catch
            {
                // If the thread cannot start, the pending entry is removed and the waiter
                // released. _marketData has no entry, so the next call tries again.
                lock (PriceSync) _pending.Remove(name);
                try { done.Set(); } catch { }
            }
        }

        private static void Subscribe(Instrument instrument, string name, ManualResetEvent done)
        {
            DateTime started = DateTime.UtcNow;
            MarketData data = null;
            EventHandler<MarketDataEventArgs> handler = null;
            try
            {
                data = new MarketData(instrument);
                handler = (sender, e) => OnPrice(name, e);
                data.Update += handler;
            }
            catch
            {
                // A failure while constructing or attaching leaves data null. That null is still
                // recorded below, so the instrument is not tried again until Shutdown clears
                // _marketData.
                data = null;
            }

            double elapsedMs = (DateTime.UtcNow - started).TotalMilliseconds;
            bool discard = false;
            lock (PriceSync)
            {
                // Removing the pending entry and recording the result in one locked step means any
                // GetQuote call sees either the pending entry or the finished one.
                _pending.Remove(name);
                if (_shuttingDown)
                {
                    discard = true;
                }
                else
                {
                    _marketData[name] = data;
                    if (data != null) _handlers[name] = handler;
                }
            }
            // A subscription that completes during Shutdown is not recorded, and its handler is
            // detached here.
            if (discard && data != null)
            {
                try { data.Update -= handler; } catch { }
            }
            // Elapsed time covers only constructing the MarketData and attaching the handler.
            if (elapsedMs >= SlowRequestThresholdMs)
            {
                try
                {
                    TraceLog.Write(StringResources.UT(), StringResources.sz(), StringResources.Up(),
                        string.Concat(StringResources.BEW(), name, StringResources.Bs(), (int)elapsedMs, StringResources.aXX()));
                }
                catch { }
            }
            // Signals last so the waiter wakes after the entry is recorded, although ticks may
            // still be missing.
            try { done.Set(); } catch { }
        }

        /// <summary>Last price if known, else the bid/ask midpoint, else NaN.</summary>
        public static double GetLastPrice(Instrument instrument)
        {
            double[] prices = GetQuote(instrument);
            if (prices == null) return double.NaN;
            // Zero or negative values count as unknown. For example, last NaN, bid 100 and ask
            // 100.5 give 100.25.
            if (!double.IsNaN(prices[2]) && prices[2] > 0d) return prices[2];
            if (!double.IsNaN(prices[0]) && !double.IsNaN(prices[1]) && prices[0] > 0d && prices[1] > 0d)
                return (prices[0] + prices[1]) / 2d;
            return double.NaN;
        }

        /// <summary>
        /// Creates the array on the first tick for a name and ignores any data type other than bid,
        /// ask and last. Exceptions are swallowed so they do not reach the code that raises the
        /// market-data event.
        /// </summary>
        private static void OnPrice(string name, MarketDataEventArgs e)
        {
            try
            {
                lock (PriceSync)
                {
                    double[] prices;
                    if (!_prices.TryGetValue(name, out prices))
                    {
                        prices = new double[] { double.NaN, double.NaN, double.NaN };
                        _prices[name] = prices;
                    }
                    if (e.MarketDataType == MarketDataType.Bid) prices[0] = e.Price;
                    else if (e.MarketDataType == MarketDataType.Ask) prices[1] = e.Price;
                    else if (e.MarketDataType == MarketDataType.Last) prices[2] = e.Price;
                }
            }
            catch { }
        }

        public static void StartTimer()
        {
            lock (EngineSync)
            {
                if (_engineTimer != null) return;
                // The first tick comes after one second and the next ones every second after that.
                // Calling this again while the timer exists does nothing.
                _engineTimer = new System.Threading.Timer(OnTimer, null, 1000, 1000);
            }
        }

        public static void StopTimer()
        {
            lock (EngineSync)
            {
                if (_engineTimer == null) return;
                // Dispose does not wait, so a callback that is already running can finish after
                // this returns.
                try { _engineTimer.Dispose(); } catch { }
                _engineTimer = null;
            }
        }

        public static void Shutdown()
        {
            try
            {
                TradeMirror engine;
                lock (EngineSync) engine = _sharedEngine;
                // Stops the engine only when it is active. Failures are ignored so the cleanup
                // below still runs. The engine instance is kept for later use.
                if (engine != null && engine.Active) engine.Stop(StringResources.BEw());
            }
            catch { }
            StopTimer();

            // Pairs are collected under the lock, and handlers are detached after it is released.
            List<KeyValuePair<MarketData, EventHandler<MarketDataEventArgs>>> subscriptions = new List<KeyValuePair<MarketData, EventHandler<MarketDataEventArgs>>>();
            lock (PriceSync)
            {
                // Makes subscriptions that finish during cleanup discard themselves instead of
                // refilling the cleared dictionaries.
                _shuttingDown = true;
                foreach (KeyValuePair<string, MarketData> entry in _marketData)
                {
                    EventHandler<MarketDataEventArgs> handler;
                    if (entry.Value != null && _handlers.TryGetValue(entry.Key, out handler))
                        subscriptions.Add(new KeyValuePair<MarketData, EventHandler<MarketDataEventArgs>>(entry.Value, handler));
                }
                _marketData.Clear();
                _handlers.Clear();
                _prices.Clear();
            }
            foreach (KeyValuePair<MarketData, EventHandler<MarketDataEventArgs>> subscription in subscriptions)
            {
                try { subscription.Key.Update -= subscription.Value; } catch { }
            }
            // Cleared again so later GetQuote calls can subscribe afresh. _pending is left as is,
            // so requests in flight still complete and signal their waiters.
            lock (PriceSync) _shuttingDown = false;
            SuiteLauncher.CloseSuite();
        }

        private static void Log(string message)
        {
            Action<string> listener = StatusListener;
            if (listener != null)
            {
                try { listener(message); } catch { }
            }
            TraceLog.Write(StringResources.Yp(), StringResources.BEX(), StringResources.Bbu(), message);
        }

        private static void OnTimer(object state)
        {
            try
            {
                // Reads the field without the lock. Refreshes only an active engine and swallows
                // exceptions so the timer keeps firing.
                TradeMirror engine = _sharedEngine;
                if (engine != null && engine.Active) engine.RefreshAsync();
            }
            catch { }
        }
    }
}
