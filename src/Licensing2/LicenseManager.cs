/*
 * Decides which license id/key pair is in effect and publishes its validation result. Refresh
 * gathers candidates from the active session, the suite's protected store and per-product stored
 * licenses. It validates them in priority order and takes the first one not rejected as its own.
 * It also settles any pending pair queued by Activate and copies a valid unstored license into the
 * protected store. All mutable state is guarded by _sync, and every Refresh call runs inside that
 * lock. Publish stores a snapshot for lock-free reads and notifies listeners only when Seq, which
 * grows each time the visible state signature changes, moves past the last published value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using App.Protection;
using Indicators;
using Licensing;
using Resources;
using VelneFenLib;

namespace Licensing2
{
    public static class LicenseManager
    {
        public const string NoLicenseMessage = "Escribe tu licencia en Control Center → LICENCIA";
        public const string UnlicensedMessage = "SIN LICENCIA → Control Center · LICENCIA";
        public const string ForgottenLicenseFile = "licencia_olvidada.txt";

        /// <summary>
        /// When set, Derive calls this instead of Licensing.LicenseManager.GetLicense.
        /// </summary>
        public static Func<string, string, LicenseRecord> Validator;
        /// <summary>
        /// When false, Activate queues no background worker, and a pending pair is settled only by
        /// later Refresh calls.
        /// </summary>
        public static bool PollingEnabled = true;

        private static readonly object _sync = new object();
        /// <summary>
        /// Candidates in priority order; Refresh takes the first one not in _rejected.
        /// </summary>
        private static readonly List<LicenseEntry> _candidates = new List<LicenseEntry>();
        /// <summary>
        /// K keys of pairs whose result was InvalidOwn; they are skipped until Deactivate or Reset
        /// clears the set or a successful pending activation removes the key.
        /// </summary>
        private static readonly HashSet<string> _rejected = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Display lines for rejected pairs; BuildReport returns them in Features.
        /// </summary>
        private static readonly List<string> _rejectedLines = new List<string>();

        private static string _suiteDir;
        /// <summary>
        /// Forces LoadCandidates on the next Refresh; starts true so the first call loads.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Limits the copy-to-protected-store attempt in Refresh to once per candidate load,
        /// because LoadCandidates clears it.
        /// </summary>
        private static bool _adopted;
        private static DateTime _vaultWriteTime = DateTime.MinValue;
        /// <summary>
        /// The vault file timestamp is rechecked at most every 2 seconds.
        /// </summary>
        private static DateTime _nextVaultCheck = DateTime.MinValue;
        private static string _pendingId = StringResources.B();
        /// <summary>
        /// A non-empty _pendingKey is what marks an activation as pending.
        /// </summary>
        private static string _pendingKey = StringResources.B();
        private static string _notice = StringResources.B();
        /// <summary>
        /// 1 after a successful activation, 2 while checking, offline or after a deactivation, 3
        /// after a rejected activation, 0 with no notice.
        /// </summary>
        private static int _noticeLevel;
        private static DateTime _noticeUntil = DateTime.MinValue;
        private static LicenseEntry _active;
        private static LicenseRecord _activeResult;
        /// <summary>
        /// _seq grows on each signature change; _publishedSeq holds the value Publish last notified
        /// for.
        /// </summary>
        private static long _seq;
        private static long _publishedSeq;
        private static string _lastSignature = StringResources.B();
        private static Timer _timer;
        /// <summary>
        /// Volatile so GetStatusWithKey can read it outside the lock; it is always replaced whole,
        /// never changed in place.
        /// </summary>
        private static volatile LicenseSnapshot _snapshot;
        private static WaitCallback _activationCallback;
        private static TimerCallback _timerCallback;

        /// <summary>
        /// Null-safe trim.
        /// </summary>
        static string N(string s) { return (s ?? StringResources.B()).Trim(); }
        /// <summary>
        /// Comparison key: both parts are trimmed and upper-cased, then joined with p(), so (" ab",
        /// "cd ") and ("AB", "CD") count as the same pair for dedupe and rejection.
        /// </summary>
        static string K(string o, string II) { return N(o).ToUpperInvariant() + StringResources.p() + N(II).ToUpperInvariant(); }

        /// <summary>
        /// Never returns null: a null result becomes Checking with licensee q(), and any exception
        /// becomes Offline with the message appended to Xm(), so callers can switch on State
        /// directly.
        /// </summary>
        static LicenseRecord Derive(string id, string key)
        {
            try
            {
                var validator = Validator;
                LicenseRecord result = validator != null ? validator(id, key) : global::Licensing.LicenseManager.GetLicense(id, key);
                return result ?? new LicenseRecord { State = ScLicenseState.Checking, Licensee = StringResources.q() };
            }
            catch (Exception ex)
            {
                return new LicenseRecord { State = ScLicenseState.Offline, Licensee = StringResources.Xm() + ex.Message };
            }
        }

        /// <summary>
        /// Only an Invalid result whose Key equals ak() counts; other Invalid results stay eligible
        /// to become the active entry.
        /// </summary>
        static bool InvalidOwn(LicenseRecord result) { return result != null && result.State == ScLicenseState.Invalid && result.Key == StringResources.ak(); }

        /// <summary>
        /// Path of the marker file (baseDir, sz(), XN()), or B() when no directory is known.
        /// Deactivate writes the marker, LoadCandidates skips per-product licenses while it exists,
        /// and a successful activation deletes it.
        /// </summary>
        static string PublicarMensajeOlvidado(string baseDir)
        {
            if (!string.IsNullOrEmpty(baseDir))
                return Path.Combine(Path.Combine(baseDir, StringResources.sz()), StringResources.XN());
            return StringResources.B();
        }

        /// <summary>
        /// Logging failures are swallowed so tracing can never break license evaluation.
        /// </summary>
        static void Escribir(string line) { try { TraceLog.Write(StringResources.UT(), StringResources.Xn(), StringResources.XO(), line); } catch { } }

        public static long Seq { get { return Interlocked.Read(ref _seq); } }

        /// <summary>
        /// Makes the next Refresh reload candidates and the next GetStatusWithKey recompute, rather
        /// than serving the old snapshot.
        /// </summary>
        public static void Invalidate() { lock (_sync) { _dirty = true; _snapshot = null; } }

        /// <summary>
        /// A missing file and a read error both give MinValue, so neither counts as a change
        /// against a stored MinValue.
        /// </summary>
        static DateTime SuiteVaultWriteTimeUtc() { try { string vf = SuiteStorage.VaultFile; return File.Exists(vf) ? File.GetLastWriteTimeUtc(vf) : DateTime.MinValue; } catch { return DateTime.MinValue; } }

        /// <summary>
        /// Rebuilds _candidates in priority order: the session pair, then the protected-store pair,
        /// then per-product licenses unless the marker file exists. Callers must hold _sync. It
        /// also clears _adopted, so the adoption step may run again after each reload.
        /// </summary>
        static void LoadCandidates(string suiteDir)
        {
            _candidates.Clear();
            _suiteDir = suiteDir;
            _dirty = false;
            _adopted = false;
            _vaultWriteTime = suiteDir.Length > 0 ? SuiteVaultWriteTimeUtc() : DateTime.MinValue;
            // The timestamp check waits 2 seconds from each reload.
            _nextVaultCheck = DateTime.UtcNow.AddSeconds(2d);

            string sessionId, sessionKey;
            bool hasSession = SuiteStorage.TryGetActiveSession(out sessionId, out sessionKey);
            string storedId = StringResources.B();
            string storedKey = StringResources.B();
            // The protected store is read from SuiteStorage.SuiteDir with tag U(), not from the
            // suiteDir argument, and only when suiteDir is non-empty.
            bool hasStored = suiteDir.Length > 0 && LicenseStore.TryLoadLicense(SuiteStorage.SuiteDir, StringResources.U(), out storedId, out storedKey);
            // When session and store hold the same pair, a single entry tagged BN() is kept, so
            // the adoption step in Refresh leaves it alone.
            if (hasSession && hasStored && K(sessionId, sessionKey) == K(storedId, storedKey))
            {
                AddCandidate(storedId, storedKey, StringResources.BN());
            }
            else
            {
                // The session pair outranks the stored pair when they differ.
                if (hasSession) AddCandidate(sessionId, sessionKey, StringResources.TA());
                if (hasStored) AddCandidate(storedId, storedKey, StringResources.BN());
            }

            // A failure while probing the marker counts as no marker.
            bool forgotten = false;
            try
            {
                string path = PublicarMensajeOlvidado(suiteDir);
                forgotten = path.Length > 0 && File.Exists(path);
            }
            catch { }
            if (suiteDir.Length > 0 && !forgotten)
            {
                foreach (string tag in ProductInfo.ProductTags)
                {
                    // Per-product pairs follow ProductTags order, each tagged Ta() plus the tag,
                    // which DescribeSource later turns back into display text.
                    if (LicenseStore.TryLoadLicense(suiteDir, tag, out storedId, out storedKey))
                        AddCandidate(storedId, storedKey, StringResources.Ta() + tag);
                }
            }
        }

        /// <summary>
        /// Trims both parts and drops the pair if either is empty or if an equal pair under K is
        /// already listed, so the first source added wins.
        /// </summary>
        static void AddCandidate(string id, string key, string source)
        {
            id = N(id);
            key = N(key);
            if (id.Length == 0 || key.Length == 0) return;
            foreach (LicenseEntry entry in _candidates)
            {
                if (K(entry.Id, entry.Key) == K(id, key)) return;
            }
            _candidates.Add(new LicenseEntry { Id = id, Key = key, Source = source });
        }

        /// <summary>
        /// Runs under _sync: reloads candidates if needed, settles a pending activation, picks the
        /// active entry, may adopt it into the protected store, and returns true only when the
        /// visible signature changed.
        /// </summary>
        static bool Refresh()
        {
            string dir = SuiteStorage.DefaultDirectory ?? StringResources.B();
            // The vault timestamp is polled only when nothing else already forces a reload and the
            // 2-second window has passed.
            if (!_dirty && dir == _suiteDir && dir.Length > 0 && DateTime.UtcNow >= _nextVaultCheck)
            {
                _nextVaultCheck = DateTime.UtcNow.AddSeconds(2d);
                if (SuiteVaultWriteTimeUtc() != _vaultWriteTime) _dirty = true;
            }
            // A changed directory also forces a reload; on the first call _suiteDir is null, so
            // any directory differs.
            if (_dirty || dir != _suiteDir) LoadCandidates(dir);

            if (_pendingKey.Length > 0)
            {
                // The pending pair is validated again on every Refresh until it resolves to Valid
                // or to a rejection.
                LicenseRecord result = Derive(_pendingId, _pendingKey);
                if (result.State == ScLicenseState.Valid)
                {
                    // A null return from ProtectSecret is treated as success; with no directory
                    // the Xo() text stands in as the error.
                    string error = dir.Length > 0 ? SuiteStorage.ProtectSecret(_pendingId, _pendingKey) : StringResources.Xo();
                    // If saving to the protected store failed, the pair is kept as the active
                    // session so the reload below still finds it.
                    if (error != null) SuiteStorage.SetActiveSession(_pendingId, _pendingKey);
                    try
                    {
                        string path = PublicarMensajeOlvidado(dir);
                        if (path.Length > 0 && File.Exists(path)) File.Delete(path);
                    }
                    catch { }
                    // A pair rejected earlier becomes usable again once it activates.
                    _rejected.Remove(K(_pendingId, _pendingKey));
                    _notice = StringResources.XP() + LicenseStore.GetShortCode(_pendingId) + StringResources.Xp() + (error == null ? StringResources.XR() : StringResources.XQ() + error + StringResources.Xq()) + StringResources.Xr();
                    _noticeLevel = 1;
                    _noticeUntil = DateTime.UtcNow.AddMinutes(10d);
                    Escribir(StringResources.TB() + LicenseStore.GetShortCode(_pendingId) + StringResources.XS() + (error == null ? StringResources.XT() : StringResources.Xs() + error + StringResources.aN()));
                    _pendingId = StringResources.B();
                    _pendingKey = StringResources.B();
                    // Reload so the newly saved pair appears among the candidates.
                    LoadCandidates(dir);
                }
                else if (result.State == ScLicenseState.Checking)
                {
                    _notice = StringResources.Xt() + LicenseStore.GetShortCode(_pendingId) + StringResources.XU();
                    _noticeLevel = 2;
                }
                else if (result.State == ScLicenseState.Offline)
                {
                    _notice = StringResources.Xu() + (result.Licensee ?? StringResources.B());
                    _noticeLevel = 2;
                }
                else
                {
                    // Any other state ends the attempt: the notice shows a fixed XW() text for
                    // InvalidOwn, or the library's message for the result key, and the pending key
                    // is cleared.
                    _notice = StringResources.XV() + LicenseStore.GetShortCode(_pendingId) + StringResources.Xv() + (InvalidOwn(result) ? StringResources.XW() : global::Licensing.LicenseManager.GetStateMessage(result.Key ?? StringResources.B())) + StringResources.Xw();
                    _noticeLevel = 3;
                    _noticeUntil = DateTime.UtcNow.AddMinutes(10d);
                    Escribir(StringResources.TB() + LicenseStore.GetShortCode(_pendingId) + StringResources.XX() + (result.Key ?? result.State.ToString()) + StringResources.aN());
                    _pendingKey = StringResources.B();
                }
            }
            else if (_notice.Length > 0 && DateTime.UtcNow > _noticeUntil)
            {
                _notice = StringResources.B();
                _noticeLevel = 0;
            }

            // Every non-rejected candidate up to the chosen one is validated on every Refresh. The
            // first one that is not InvalidOwn wins even if it is Checking, Offline or otherwise
            // invalid, so a later valid candidate is not reached.
            _active = null;
            _activeResult = null;
            foreach (LicenseEntry entry in _candidates)
            {
                string key = K(entry.Id, entry.Key);
                if (_rejected.Contains(key)) continue;
                LicenseRecord result = Derive(entry.Id, entry.Key);
                if (InvalidOwn(result))
                {
                    // The rejection lasts until Deactivate, Reset or a successful activation of
                    // the same pair clears it.
                    _rejected.Add(key);
                    _rejectedLines.Add(LicenseStore.GetShortCode(entry.Id) + StringResources.aM() + DescribeSource(entry.Source) + StringResources.aN());
                    Escribir(StringResources.Xx() + LicenseStore.GetShortCode(entry.Id) + StringResources.gx() + DescribeSource(entry.Source) + StringResources.XY());
                }
                else
                {
                    _active = entry;
                    _activeResult = result;
                    break;
                }
            }

            // A valid active license not yet in the protected store is copied there once. _adopted
            // is set first, so a failing ProtectSecret is not retried on each Refresh until the
            // next reload.
            if (_active != null && _activeResult.State == ScLicenseState.Valid && dir.Length > 0 && _active.Source != StringResources.BN() && !_adopted)
            {
                _adopted = true;
                string error = SuiteStorage.ProtectSecret(_active.Id, _active.Key);
                if (error == null)
                {
                    Escribir(StringResources.TB() + LicenseStore.GetShortCode(_active.Id) + StringResources.aM() + DescribeSource(_active.Source) + StringResources.Xy());
                    string id = _active.Id;
                    string key = _active.Key;
                    LoadCandidates(dir);
                    // Point _active at the reloaded entry for the same pair so its Source reflects
                    // where it now comes from; _activeResult keeps the result already computed.
                    foreach (LicenseEntry entry in _candidates)
                    {
                        if (K(entry.Id, entry.Key) == K(id, key))
                        {
                            _active = entry;
                            break;
                        }
                    }
                }
            }

            // The key is left out of the signature (K with B()), so only the id, source, result
            // state and key, feature count, kind, notice text and rejection count decide whether
            // Seq moves.
            string signature = string.Concat(new object[]
            {
                _active != null ? K(_active.Id, StringResources.B()) + _active.Source : StringResources.Ba(),
                StringResources.p(),
                _activeResult != null
                    ? string.Concat(new object[] { _activeResult.State, StringResources.p(), _activeResult.Key ?? StringResources.B(), StringResources.p(), _activeResult.Features.Count, StringResources.p(), LicenseReporter.GetLicenseKind(_activeResult) })
                    : StringResources.Bd(),
                StringResources.p(),
                _notice,
                StringResources.p(),
                _rejected.Count
            });
            if (signature == _lastSignature) return false;
            _lastSignature = signature;
            Interlocked.Increment(ref _seq);
            return true;
        }

        /// <summary>
        /// Turns an internal source tag into display text: BN() and TA() map to fixed texts, Ta()
        /// plus a tag becomes xA() plus that tag, anything else passes through, and null gives B().
        /// </summary>
        static string DescribeSource(string source)
        {
            if (source == StringResources.BN()) return StringResources.XZ();
            if (source == StringResources.TA()) return StringResources.Xz();
            if ((source ?? StringResources.B()).StartsWith(StringResources.Ta(), StringComparison.Ordinal))
                return StringResources.xA() + source.Substring(StringResources.Ta().Length);
            return source ?? StringResources.B();
        }

        public static LicenseRecord GetStatus()
        {
            string id;
            return GetStatusWithKey(out id);
        }

        /// <summary>
        /// While the timer runs and a snapshot exists, the snapshot is returned without locking,
        /// which can lag by up to one tick. Otherwise it refreshes under the lock and stores a new
        /// snapshot, with a NotConfigured record (licensee xa()) when nothing is active.
        /// </summary>
        public static LicenseRecord GetStatusWithKey(out string id)
        {
            if (_timer != null)
            {
                LicenseSnapshot snapshot = _snapshot;
                if (snapshot != null)
                {
                    id = snapshot.Id;
                    return snapshot.Result;
                }
            }
            lock (_sync)
            {
                Refresh();
                id = _active != null ? _active.Id : StringResources.B();
                LicenseRecord result = _activeResult ?? new LicenseRecord { State = ScLicenseState.NotConfigured, Licensee = StringResources.xa() };
                _snapshot = new LicenseSnapshot { Result = result, Id = id };
                return result;
            }
        }

        public static void GetActiveIdentity(out string id, out string key, out string source)
        {
            lock (_sync)
            {
                Refresh();
                id = _active != null ? _active.Id : StringResources.B();
                key = _active != null ? _active.Key : StringResources.B();
                // With no active entry, the source reported is Bn() and the id and key are B().
                source = _active != null ? _active.Source : StringResources.Bn();
            }
        }

        public static bool IsValidResult(LicenseRecord result)
        {
            // Valid alone is not enough; the feature list must also contain xB().
            return result != null && result.State == ScLicenseState.Valid && result.Features.Contains(StringResources.xB());
        }

        /// <summary>
        /// Returns an error text for empty parts, for a newline in either part or for '|' in the
        /// id, and null once the pair is queued. Validation happens later in Refresh: Publish below
        /// runs one Refresh at once, and the worker keeps trying for up to 30 seconds.
        /// </summary>
        public static string Activate(string id, string key)
        {
            id = N(id);
            key = N(key);
            if (id.Length == 0) return StringResources.xb();
            if (key.Length == 0) return StringResources.xC();
            if (id.IndexOf('\n') >= 0 || key.IndexOf('\n') >= 0 || id.IndexOf('|') >= 0) return StringResources.xc();
            lock (_sync)
            {
                _snapshot = null;
                _pendingId = id;
                _pendingKey = key;
                _notice = StringResources.Xt() + LicenseStore.GetShortCode(id) + StringResources.XU();
                _noticeLevel = 2;
                // MaxValue keeps the checking notice alive for as long as the pair stays pending.
                _noticeUntil = DateTime.MaxValue;
            }
            Escribir(StringResources.TB() + LicenseStore.GetShortCode(id) + StringResources.xD());
            Publish();
            if (PollingEnabled)
            {
                if (_activationCallback == null) _activationCallback = new WaitCallback(ActivationWorker);
                ThreadPool.QueueUserWorkItem(_activationCallback);
            }
            return null;
        }

        /// <summary>
        /// Resets the vault and writes the marker file with a local timestamp formatted by BQ(), so
        /// per-product licenses are ignored on reload. It also drops the pending pair and all
        /// rejections and forces a reload. Returns whether ResetVault reported success; a throwing
        /// call counts as false.
        /// </summary>
        public static bool Deactivate()
        {
            bool reset;
            lock (_sync)
            {
                reset = false;
                try { reset = SuiteStorage.ResetVault(); } catch { }
                try
                {
                    string path = PublicarMensajeOlvidado(SuiteStorage.DefaultDirectory ?? StringResources.B());
                    if (path.Length > 0)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllText(path, StringResources.xd() + DateTime.Now.ToString(StringResources.BQ(), CultureInfo.InvariantCulture) + StringResources.xE());
                    }
                }
                catch { }
                _pendingId = StringResources.B();
                _pendingKey = StringResources.B();
                _rejected.Clear();
                _rejectedLines.Clear();
                _dirty = true;
                _snapshot = null;
                _notice = reset ? StringResources.xF() : StringResources.xe();
                _noticeLevel = 2;
                _noticeUntil = DateTime.UtcNow.AddMinutes(10d);
            }
            Escribir(reset ? StringResources.xG() : StringResources.xf());
            Publish();
            return reset;
        }

        /// <summary>
        /// Refreshes and replaces the snapshot under the lock, then notifies xg() listeners only
        /// when Seq differs from the value last published. Exchange records the new value and
        /// returns the old one in a single step. Every exception is swallowed, because the timer
        /// and the worker call this repeatedly.
        /// </summary>
        public static void Publish()
        {
            try
            {
                lock (_sync)
                {
                    Refresh();
                    _snapshot = new LicenseSnapshot
                    {
                        Result = _activeResult ?? new LicenseRecord { State = ScLicenseState.NotConfigured, Licensee = StringResources.xa() },
                        Id = _active != null ? _active.Id : StringResources.B()
                    };
                }
                long seq = Seq;
                if (Interlocked.Exchange(ref _publishedSeq, seq) != seq)
                    CommandTracker.NotifyEntries(StringResources.xg());
                try { GuardianBridge.PingBridge(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Idempotent. The first tick comes after 1 second and later ones every 2 seconds, each
        /// calling Publish; while the timer exists, GetStatusWithKey reads the snapshot.
        /// </summary>
        public static void StartPolling()
        {
            lock (_sync)
            {
                if (_timer != null) return;
                if (_timerCallback == null) _timerCallback = new TimerCallback(OnTimer);
                _timer = new Timer(_timerCallback, null, 1000, 2000);
            }
        }

        public static void StopPolling()
        {
            lock (_sync)
            {
                if (_timer == null) return;
                try { _timer.Dispose(); } catch { }
                _timer = null;
            }
        }

        /// <summary>
        /// Packs state into LicenseSettings fields whose names do not match their use. DaysLeft
        /// holds the notice level, Features the rejected lines, IsTrial whether a vault exists and
        /// IsExpired whether the marker file exists. Seats holds a status level: 1 valid, 2
        /// checking, offline or nothing active, 3 otherwise.
        /// </summary>
        public static LicenseSettings BuildReport()
        {
            LicenseSettings report = new LicenseSettings();
            lock (_sync)
            {
                Refresh();
                LicenseRecord result = _activeResult;
                report.Profile = result;
                report.IsEnabled = _active != null;
                report.IsActive = result != null && result.State == ScLicenseState.Valid;
                report.Comment = _notice;
                report.DaysLeft = _noticeLevel;
                report.Features.AddRange(_rejectedLines);
                try { report.IsTrial = SuiteStorage.HasVault(); } catch { }
                try
                {
                    string path = PublicarMensajeOlvidado(SuiteStorage.DefaultDirectory ?? StringResources.B());
                    report.IsExpired = path.Length > 0 && File.Exists(path);
                }
                catch { }
                if (_active == null)
                {
                    report.Token = StringResources.xH();
                    report.Seats = 2;
                    report.LicenseKey = StringResources.kp();
                    return report;
                }
                report.Email = LicenseStore.GetShortCode(_active.Id);
                // Email carries the short code of the id and Company the raw source tag.
                report.Company = _active.Source;
                report.LicenseKey = _active.Source == StringResources.BN() ? StringResources.xJ()
                    : _active.Source == StringResources.TA() ? StringResources.xi()
                    : StringResources.xh() + DescribeSource(_active.Source) + StringResources.xI();
                if (result.State == ScLicenseState.Valid)
                {
                    report.Token = StringResources.xj();
                    report.Seats = 1;
                }
                else if (result.State == ScLicenseState.Checking)
                {
                    report.Token = StringResources.xK();
                    report.Seats = 2;
                }
                else if (result.State == ScLicenseState.Offline)
                {
                    report.Token = StringResources.xk() + (result.Licensee ?? StringResources.B());
                    report.Seats = 2;
                }
                else
                {
                    report.Token = StringResources.xL() + (result.Licensee ?? result.State.ToString());
                    report.Seats = 3;
                }
                string now = LicenseReporter.DescribeLicenseNow(result);
                report.Phone = now.Length > 0 ? now + (LicenseReporter.IsTrial(result) ? StringResources.xl() : StringResources.B()) : StringResources.It();
                int rank = LicenseReporter.GetLicenseRank(result);
                // Only ranks 1 to 3 are passed on; any other rank becomes 0.
                report.SeatsUsed = rank == 1 || rank == 2 || rank == 3 ? rank : 0;
                report.Region = report.IsActive
                    ? string.Join(StringResources.Bt(), new List<string>(new SortedSet<string>(result.Features)).ToArray())
                    : StringResources.It();
                if (!string.IsNullOrEmpty(result.MachineId)) report.Website = result.MachineId;
                try
                {
                    // If the library check throws, Locale falls back to It().
                    report.Locale = global::Licensing.LicenseManager.IsLicenseValid(result)
                        ? StringResources.xm() + result.Edition + StringResources.xN()
                        : report.IsActive ? StringResources.xM() : StringResources.It();
                }
                catch
                {
                    report.Locale = StringResources.It();
                }
            }
            return report;
        }

        /// <summary>
        /// One-line status text: null or default state gives xH(), Checking gives xn(), Valid shows
        /// the description plus the id's short code, and anything else shows the licensee or state
        /// name, preceded by the expiry description when the kind is Expired.
        /// </summary>
        public static string Describe(LicenseRecord result, string id)
        {
            if (result == null || result.State == default(ScLicenseState)) return StringResources.xH();
            if (result.State == ScLicenseState.Checking) return StringResources.xn();
            if (result.State == ScLicenseState.Valid)
                return StringResources.xO() + LicenseReporter.DescribeLicenseNow(result) + StringResources.a() + LicenseStore.GetShortCode(id) + StringResources.xo();
            return StringResources.xL()
                + (LicenseReporter.GetLicenseKind(result) == ScLicenseKind.Expired ? LicenseReporter.DescribeLicenseNow(result) + StringResources.a() : StringResources.B())
                + (result.Licensee ?? result.State.ToString())
                + StringResources.xP();
        }

        /// <summary>
        /// Clears candidates, rejections, the pending pair, the notice and the selection, but
        /// leaves the timer, Validator, PollingEnabled and _seq alone. Marking the current Seq as
        /// published means only a later signature change leads Publish to notify.
        /// </summary>
        public static void Reset()
        {
            lock (_sync)
            {
                _snapshot = null;
                _candidates.Clear();
                _rejected.Clear();
                _rejectedLines.Clear();
                _suiteDir = null;
                _dirty = true;
                _pendingId = StringResources.B();
                _pendingKey = StringResources.B();
                _notice = StringResources.B();
                _noticeLevel = 0;
                _active = null;
                _activeResult = null;
                _lastSignature = StringResources.B();
                _adopted = false;
            }
            Interlocked.Exchange(ref _publishedSeq, Interlocked.Read(ref _seq));
        }

        /// <summary>
        /// Stores the pair as the active session without validating it; the forced reload makes the
        /// next Refresh pick it up.
        /// </summary>
        public static void Register(string id, string key)
        {
            SuiteStorage.SetActiveSession(id, key);
            lock (_sync)
            {
                _dirty = true;
                _snapshot = null;
            }
        }

        /// <summary>
        /// Publishes every 250 ms for at most 30 seconds and stops early once the pending key is
        /// cleared by success or rejection. A pair still Checking or Offline after that stays
        /// pending for later Refresh calls.
        /// </summary>
        static void ActivationWorker(object state)
        {
            try
            {
                DateTime until = DateTime.UtcNow.AddSeconds(30d);
                while (DateTime.UtcNow < until)
                {
                    Thread.Sleep(250);
                    Publish();
                    bool pending;
                    lock (_sync)
                    {
                        pending = _pendingKey.Length > 0;
                    }
                    if (!pending) break;
                }
            }
            catch { }
        }

        static void OnTimer(object state)
        {
            Publish();
        }

        /// <summary>
        /// Source is BN() for the protected store, TA() for the session, or Ta() plus a product
        /// tag.
        /// </summary>
        private sealed class LicenseEntry
        {
            public string Id = StringResources.B();
            public string Key = StringResources.B();
            public string Source = StringResources.B();
        }

        /// <summary>
        /// Pair read without the lock by GetStatusWithKey; Publish replaces it rather than changing
        /// it.
        /// </summary>
        private sealed class LicenseSnapshot
        {
            public LicenseRecord Result;
            public string Id = StringResources.B();
        }
    }
}
