/*
 * Keeps one registry for the whole process of bridge sessions, each tied weakly to an owner
 * object, and routes commands from Submit into per-session queues that the owner later drains with
 * ProcessPending. Each command that is recorded gets a result (Queued, Rejected, Expired or
 * Executed) in a bounded map that GetResult reads; Duplicate answers are returned without being
 * stored. All registry state is guarded by the Sync lock, and ChangeSeq is bumped on every visible
 * change so that pollers can detect changes cheaply. Heartbeats are rate-limited per session and
 * held as pending until a later heartbeat or a snapshot read publishes them. Clock is replaceable,
 * so every time-based rule can be driven with chosen times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using VelneFenLib;

namespace App.Protection {
public static class CommandTracker {
    /// <summary>
    /// Cap on the accepted ids remembered per session; past it the oldest id is forgotten, and a
    /// retry that reuses it would be queued again.
    /// </summary>
    private const int MaxSeenIds = 400;
    /// <summary>
    /// Cap on the result map shared by all sessions; recording a 401st distinct id evicts the
    /// oldest recorded id.
    /// </summary>
    private const int MaxResults = 400;

    /// <summary>
    /// Minimum spacing between published heartbeats of one session; a report arriving sooner is
    /// only held as pending.
    /// </summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMilliseconds(250.0);

    /// <summary>
    /// Commands that are older than this when drained are recorded as Expired instead of being
    /// passed to the handler.
    /// </summary>
    public static readonly TimeSpan ExpiryTimeout = TimeSpan.FromSeconds(10.0);

    /// <summary>
    /// A session with no LastActive refresh for longer than this gets IsEnabled set in its
    /// snapshot.
    /// </summary>
    public static readonly TimeSpan IdleThreshold = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Source of every timestamp in the tracker; replacing it changes the expiry, throttling and
    /// idle arithmetic.
    /// </summary>
    public static Func<DateTime> Clock;

    static CommandTracker() {
        Clock = () => DateTime.UtcNow;
    }

    private static readonly object Sync = new object();
    /// <summary>
    /// Active sessions keyed by session id, compared ordinally.
    /// </summary>
    private static readonly Dictionary<string, TrackedEntry> Entries = new Dictionary<string, TrackedEntry>(StringComparer.Ordinal);
    /// <summary>
    /// Latest result per command id across all sessions; ResultOrder keeps first-insertion order
    /// for eviction.
    /// </summary>
    private static readonly Dictionary<string, CommandEntry> Results = new Dictionary<string, CommandEntry>(StringComparer.Ordinal);
    private static readonly Queue<string> ResultOrder = new Queue<string>();
    /// <summary>
    /// Written with Interlocked so that readers of ChangeSeq need not take Sync.
    /// </summary>
    private static long changeSeq;
    public static long ChangeSeq { get { return Interlocked.Read(ref changeSeq); } }

    private static void BumpChangeSeq() { Interlocked.Increment(ref changeSeq); }

    /// <summary>
    /// Mutable per-session state, read and written only under Sync.
    /// </summary>
    private sealed class TrackedEntry {
        public ScanIdentity Session;
        /// <summary>
        /// Weak so that the registry does not keep the owner alive; a collected owner is detected
        /// by Submit, PruneDeadEntries and NotifyEntries.
        /// </summary>
        public WeakReference OwnerRef;
        public Action<object> Callback;
        public HashSet<ScSuiteCommandKind> AllowedKinds;
        public ScanReport LastHeartbeat;
        /// <summary>
        /// Newest report that arrived inside the heartbeat interval; FlushPendingHeartbeat or a
        /// later ApplyHeartbeat publishes or replaces it.
        /// </summary>
        public ScanReport PendingHeartbeat;
        public DateTime LastActive;
        /// <summary>
        /// MinValue stands for never, so the first heartbeat always publishes, and a LastResponse
        /// of MinValue reads as no response yet in BuildSnapshot.
        /// </summary>
        public DateTime LastHeartbeatAt = DateTime.MinValue;
        public DateTime LastResponse = DateTime.MinValue;
        public readonly Queue<CommandRecord> Commands = new Queue<CommandRecord>();
        /// <summary>
        /// SeenIds is the lookup set and SeenOrder its FIFO eviction order; RememberId changes both
        /// together.
        /// </summary>
        public readonly HashSet<string> SeenIds = new HashSet<string>(StringComparer.Ordinal);
        public readonly Queue<string> SeenOrder = new Queue<string>();
    }

    public static string NewId() { return Guid.NewGuid().ToString("N"); }

    /// <summary>
    /// Opens a session with a fresh id. Any session already held by the same owner instance is
    /// removed, and its queued commands are rejected. A null allowedKinds leaves no command kind
    /// allowed.
    /// </summary>
    public static ScanIdentity Register(object owner, ScSuiteModule module, string name,
                              string region, string variant, string qualifier,
                              IEnumerable<ScSuiteCommandKind> allowedKinds,
                              Action<object> callback) {
        if (owner == null) throw new ArgumentNullException("owner");
        DateTime now = Clock();
        var session = new ScanIdentity(NewId(), module, name, region, variant, qualifier, now);
        // Collect the command queues of the sessions being replaced and reject
        // them under the same lock, so a Submit racing in from a module thread
        // can never land on a queue that has already been drained.
        var stale = new List<CommandRecord>();
        lock (Sync) {
            // End any older session still owned by the same live owner
            // instance, so the registry keeps one active session per owner.
            // A dead owner (garbage collected) is only purged via
            // PruneDeadEntries().
            foreach (var pair in new List<KeyValuePair<string, TrackedEntry>>(Entries)) {
                // Ownership is decided by reference identity, not Equals; a collected owner has a
                // null Target and never matches.
                if (ReferenceEquals(pair.Value.OwnerRef.Target, owner)) {
                    stale.AddRange(pair.Value.Commands);
                    Entries.Remove(pair.Key);
                }
            }
            var entry = new TrackedEntry {
                Session = session,
                OwnerRef = new WeakReference(owner),
                Callback = callback,
                AllowedKinds = new HashSet<ScSuiteCommandKind>(allowedKinds ?? new ScSuiteCommandKind[0]),
                LastActive = now
            };
            Entries[session.Id] = entry;
            // Rejections are recorded under the same lock, after the new entry is registered, so
            // each replaced command ends with a terminal result.
            foreach (var command in stale) RecordResult(command, ScCommandStatus.Rejected, "Bridge session re-attached", now);
        }
        BumpChangeSeq();
        TraceLog.Write("BRIDGE", session.Label, "TETARDADO",
            "SESSAO " + session.ShortId + " aberta");
        return session;
    }

    /// <summary>
    /// Returns false for a null, empty or unknown id; otherwise it removes the session and gives
    /// every command still in its queue a Rejected result.
    /// </summary>
    public static bool Unregister(string sessionId) {
        if (string.IsNullOrEmpty(sessionId)) return false;
        TrackedEntry entry;
        DateTime now = Clock();
        // Remove and reject the queue atomically with respect to Submit's
        // enqueue path, which runs under the same lock.
        lock (Sync) {
            if (!Entries.TryGetValue(sessionId, out entry)) return false;
            Entries.Remove(sessionId);
            while (entry.Commands.Count > 0)
                RecordResult(entry.Commands.Dequeue(), ScCommandStatus.Rejected,
                              "Bridge session encerrada", now);
        }
        BumpChangeSeq();
        TraceLog.Write("BRIDGE", entry.Session.Label, "TETARDADO",
            "SESSAO " + entry.Session.ShortId + " fechada");
        return true;
    }
    /// <summary>
    /// Replaces the identity through CloneWith only when a non-null argument differs from the held
    /// Product or Account; a null argument never triggers a change.
    /// </summary>
    public static void UpdateDetails(string sessionId, string region, string name) {
        bool changed = false; TrackedEntry entry;
        lock (Sync) {
            if (sessionId != null && Entries.TryGetValue(sessionId, out entry)) {
                if ((region != null && region != entry.Session.Product) || (name != null && name != entry.Session.Account)) {
                    entry.Session = entry.Session.CloneWith(region, name);
                    changed = true;
                }
            }
        }
        // Only an actual change bumps the change sequence; an echo of the
        // values already held does not.
        if (changed) BumpChangeSeq();
    }
    /// <summary>
    /// Looks the session up by report.Title and returns true only when the report is published.
    /// With heartbeats at 0, 100 and 300 ms, the first publishes, the second is held as pending,
    /// and the third publishes (300 ≥ 250) and clears pending. Every report for a known session
    /// refreshes LastActive.
    /// </summary>
    public static bool ApplyHeartbeat(ScanReport report) {
        if (report == null) return false;
        DateTime now = Clock();
        bool published;
        TrackedEntry entry;
        lock (Sync) {
            if (!Entries.TryGetValue(report.Title, out entry)) return false;
            entry.LastActive = now;
            published = (now - entry.LastHeartbeatAt) >= HeartbeatInterval;
            if (published) {
                entry.LastHeartbeat = report;
                entry.PendingHeartbeat = null;
                entry.LastHeartbeatAt = now;
            } else {
                entry.PendingHeartbeat = report;
            }
        }
        if (published) BumpChangeSeq();
        return published;
    }
    /// <summary>
    /// Refreshes LastActive at most once every 500 ms; unknown ids are ignored, and any exception
    /// is swallowed.
    /// </summary>
    public static void MarkActive(string sessionId) {
        if (string.IsNullOrEmpty(sessionId)) return;
        try {
            DateTime now = Clock();
            lock (Sync) {
                TrackedEntry entry;
                if (Entries.TryGetValue(sessionId, out entry) &&
                    (now - entry.LastActive).TotalMilliseconds >= 500.0)
                    entry.LastActive = now;
            }
        } catch { /* telemetry only */ }
    }
    /// <summary>
    /// Uses the same 500 ms throttle, keyed on LastResponse, and a response also counts as
    /// activity.
    /// </summary>
    public static void MarkResponded(string sessionId) {
        if (string.IsNullOrEmpty(sessionId)) return;
        try {
            DateTime now = Clock();
            lock (Sync) {
                TrackedEntry entry;
                if (Entries.TryGetValue(sessionId, out entry) &&
                    (now - entry.LastResponse).TotalMilliseconds >= 500.0) {
                    entry.LastResponse = now;
                    entry.LastActive = now;
                }
            }
        } catch { /* telemetry only */ }
    }
    /// <summary>
    /// Same as MarkActive.
    /// </summary>
    public static void Touch(string sessionId) { MarkActive(sessionId); }

    /// <summary>
    /// Caller holds the lock. Publishes the held report once the interval since the last
    /// publication has passed, and returns whether ChangeSeq needs a bump.
    /// </summary>
    private static bool FlushPendingHeartbeat(TrackedEntry entry, DateTime now) {
        if (entry.PendingHeartbeat == null || (now - entry.LastHeartbeatAt) < HeartbeatInterval) return false;
        entry.LastHeartbeat = entry.PendingHeartbeat; entry.PendingHeartbeat = null; entry.LastHeartbeatAt = now;
        return true;
    }
    /// <summary>
    /// Caller holds the lock. Builds a separate view, copying AllowedKinds so that callers cannot
    /// change the registry's set.
    /// </summary>
    private static ScanSession BuildSnapshot(TrackedEntry entry, DateTime now) {
        var snapshot = new ScanSession {
            Target = entry.Session,
            Report = entry.LastHeartbeat,
            Retries = entry.Commands.Count,
            EnabledCommands = new HashSet<ScSuiteCommandKind>(entry.AllowedKinds)
        };
        // Seconds since the last activity.
        snapshot.MinScore = (now - entry.LastActive).TotalSeconds;
        // True only after more than 90 s without activity.
        snapshot.IsEnabled = (now - entry.LastActive) > IdleThreshold;
        // NaN when the session has never responded.
        snapshot.MaxScore = (entry.LastResponse == DateTime.MinValue)
            ? double.NaN : (now - entry.LastResponse).TotalSeconds;
        // Before any response the session's creation time is measured instead: for example, a
        // session created 61 s ago with no response gives true against the 60 s InactivityLimit.
        snapshot.IsCancelled = (entry.LastResponse == DateTime.MinValue)
            ? (now - entry.Session.Timestamp) > InactivityLimit : (now - entry.LastResponse) > InactivityLimit;
        return snapshot;
    }
    /// <summary>
    /// Returns null for a null or unknown id. Reading a snapshot can publish a pending heartbeat,
    /// and that bumps ChangeSeq.
    /// </summary>
    public static ScanSession GetSnapshot(string sessionId) {
        DateTime now = Clock();
        bool flushed = false; ScanSession snapshot = null;
        lock (Sync) {
            TrackedEntry entry;
            if (sessionId != null && Entries.TryGetValue(sessionId, out entry)) {
                flushed = FlushPendingHeartbeat(entry, now);
                snapshot = BuildSnapshot(entry, now);
            }
        }
        if (flushed) BumpChangeSeq();
        return snapshot;
    }
    /// <summary>
    /// A null module returns every session, otherwise only that module's sessions; sorting runs
    /// after the lock is released.
    /// </summary>
    public static List<ScanSession> GetSnapshots(ScSuiteModule? module) {
        DateTime now = Clock();
        bool flushed = false;
        var snapshots = new List<ScanSession>();
        lock (Sync) {
            foreach (var entry in Entries.Values) {
                if (module.HasValue && entry.Session.Module != module.Value) continue;
                flushed |= FlushPendingHeartbeat(entry, now);
                snapshots.Add(BuildSnapshot(entry, now));
            }
        }
        if (flushed) BumpChangeSeq();
        snapshots.Sort(CompareSnapshots);
        return snapshots;
    }
    public static int Count {
        get { lock (Sync) return Entries.Count; }
    }

    public static CommandEntry Submit(string sessionId, ScSuiteCommandKind kind, string commandId, string detail) {
        return Submit(sessionId, kind, commandId, detail, null);
    }
    /// <summary>
    /// The checks run in a fixed order, and the first match decides. A command id already in
    /// Results gives Duplicate with the earlier status, and a missing session gives Rejected. An id
    /// this session already accepted gives Duplicate, and a kind that is not allowed gives
    /// Rejected. A state-changing kind that is already queued gives Duplicate carrying the queued
    /// command's id. A collected owner drops the session and gives Rejected. Only a command that
    /// passes every check is queued, and then the owner is woken through its callback.
    /// </summary>
    public static CommandEntry Submit(string sessionId, ScSuiteCommandKind kind, string commandId,
                string detail, string reference) {
        DateTime now = Clock();
        // An empty commandId gets a new one, so such a call never matches the duplicate checks.
        string id = string.IsNullOrEmpty(commandId) ? NewId() : commandId;
        TrackedEntry entry;
        object owner = null;
        Action<object> callback = null;
        CommandEntry queued;

        lock (Sync) {
            CommandEntry previous;
            // Duplicate answers are returned without being recorded, so the stored result for the
            // id stays unchanged.
            if (Results.TryGetValue(id, out previous)) {
                return new CommandEntry(id, previous.Name, previous.Kind, ScCommandStatus.Duplicate,
                             "Comando duplicado " + SuiteLabels.StatusText(previous.Status), now);
            }
            if (string.IsNullOrEmpty(sessionId) || !Entries.TryGetValue(sessionId, out entry)) {
                return RecordResult(new CommandRecord(id, sessionId, kind, now, detail), ScCommandStatus.Rejected,
                                  "Bridge sem sessão válida", now);
            }
            // An id already accepted for this session is answered Duplicate,
            // so a retry never runs the same intent twice.
            if (entry.SeenIds.Contains(id))
                return new CommandEntry(id, sessionId, kind, ScCommandStatus.Duplicate,
                             "Comando duplicado no bridge", now);
            if (!entry.AllowedKinds.Contains(kind)) {
                return RecordResult(new CommandRecord(id, sessionId, kind, now, detail), ScCommandStatus.Rejected,
                                  SuiteLabels.ModuleName(entry.Session.Module) + " nao elegivel", now);
            }
            // Idempotency: a state-changing intent already queued for this
            // session is answered Duplicate instead of being queued twice.
            if (kind == ScSuiteCommandKind.AutoOn || kind == ScSuiteCommandKind.AutoOff ||
                kind == ScSuiteCommandKind.StopAutomation || kind == ScSuiteCommandKind.CloseAll) {
                foreach (CommandRecord pending in entry.Commands) {
                    if (pending.Kind == kind) {
                        return new CommandEntry(pending.Id, sessionId, kind, ScCommandStatus.Duplicate,
                                     SuiteLabels.CommandName(kind) + " já pendente", now);
                    }
                }
            }
            // Holding a strong reference here keeps the owner alive until the callback below has
            // run.
            owner = entry.OwnerRef.Target;
            if (owner == null) {
                Entries.Remove(sessionId);
                while (entry.Commands.Count > 0)
                    RecordResult(entry.Commands.Dequeue(), ScCommandStatus.Rejected,
                                  "Dono do bridge coletado", now);
                return RecordResult(new CommandRecord(id, sessionId, kind, now, detail), ScCommandStatus.Rejected,
                                  "Dono do bridge já foi coletado", now);
            }
            var command = new CommandRecord(id, sessionId, kind, now, detail, reference);
            entry.Commands.Enqueue(command);
            RememberId(entry, id);
            queued = RecordResult(command, ScCommandStatus.Queued, "Comando na fila da utilidade", now);
            callback = entry.Callback;
        }

        TraceLog.Write("BRIDGE", DescribeSession(sessionId), "COMANDO",
            SuiteLabels.CommandName(kind) + " | " +
            (detail ?? "") + " [" + id.Substring(0, Math.Min(8, id.Length)) + "]");

        if (callback != null) {
            // The callback runs outside the lock, so a slow waker does not hold Sync; if it
            // throws, the failure is logged and the command stays queued.
            try { callback(owner); } catch (Exception ex) {
                TraceLog.Write("BRIDGE", DescribeSession(sessionId), "FALHA",
                    "despertador falhou " + ex.GetType().Name);
            }
        }
        // If the callback has already drained the command, the map holds its newer status; if the
        // id was evicted, the Queued result is returned.
        return GetResult(id) ?? queued;
    }

    /// Remember an accepted id so a retried request is answered Duplicate
    /// instead of running the intent twice. Caller holds the lock. Bounded FIFO.
    private static void RememberId(TrackedEntry entry, string id) {
        entry.SeenIds.Add(id);
        entry.SeenOrder.Enqueue(id);
        // For example, at the 401st accepted id the first one is dequeued and dropped from the
        // set.
        while (entry.SeenOrder.Count > MaxSeenIds) {
            entry.SeenIds.Remove(entry.SeenOrder.Dequeue());
        }
    }

    // Caller holds the lock. Results are remembered bounded.
    private static CommandEntry RecordResult(CommandRecord command, ScCommandStatus status, string message, DateTime now) {
        var result = new CommandEntry(command.Id, command.Name, command.Kind, status, message, now);
        // A re-recorded id overwrites its result but keeps its first place in the eviction order,
        // so a command moving from Queued to Executed is evicted by the time it was first
        // recorded.
        if (!Results.ContainsKey(command.Id)) ResultOrder.Enqueue(command.Id);
        Results[command.Id] = result;
        while (ResultOrder.Count > MaxResults) Results.Remove(ResultOrder.Dequeue());
        // Every recorded result bumps ChangeSeq, even while Sync is held.
        BumpChangeSeq();
        return result;
    }

    /// <summary>
    /// Takes the whole queue under the lock, then runs the handler on each command in FIFO order
    /// outside the lock, so Submit is not blocked meanwhile. Returns how many commands succeeded,
    /// and 0 for a missing argument, an unknown session or an empty queue.
    /// </summary>
    public static int ProcessPending(string sessionId, Func<CommandRecord, ValidationResult> handler) {
        if (string.IsNullOrEmpty(sessionId) || handler == null) return 0;
        var pending = new List<CommandRecord>();
        lock (Sync) {
            TrackedEntry entry;
            if (!Entries.TryGetValue(sessionId, out entry) || entry.Commands.Count == 0) return 0;
            pending.AddRange(entry.Commands);
            entry.Commands.Clear();
            entry.LastActive = Clock();
        }
        int succeeded = 0;
        foreach (var command in pending) {
            DateTime now = Clock();
            ScCommandStatus status; String message;
            // A command's Name holds the session id it was submitted to; a mismatch is rejected
            // without running the handler.
            if (command.Name != sessionId) {
                status = ScCommandStatus.Rejected;
                message = "Sessão divergente no drenar";
            } else if ((now - command.Timestamp) > ExpiryTimeout) {
                status = ScCommandStatus.Expired;
                message = "Comando caducou em fila (>" +
                     ExpiryTimeout.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + "s)";
            } else {
                ValidationResult result;
                // A null handler result counts as success with an empty message; an exception
                // becomes a failure that names its type.
                try { result = handler(command) ?? ValidationResult.Success(""); }
                catch (Exception ex) { result = ValidationResult.Failure("falha " + ex.GetType().Name); }
                status = result.IsSuccess ? ScCommandStatus.Executed : ScCommandStatus.Rejected;
                message = result.Message;
                if (result.IsSuccess) succeeded++;
            }
            // Each result is recorded as soon as its command finishes, so GetResult shows progress
            // during a drain.
            lock (Sync) RecordResult(command, status, message, now);
            TraceLog.Write("BRIDGE", DescribeSession(sessionId), "COMANDO",
                SuiteLabels.CommandName(command.Kind) + " [" +
                command.Id.Substring(0, Math.Min(8, command.Id.Length)) + " | " +
                SuiteLabels.StatusText(status) + (message.Length > 0 ? " | " + message : ""));
        }
        return succeeded;
    }

    /// <summary>
    /// Null for a null id, for an id never recorded, or for one evicted past MaxResults.
    /// </summary>
    public static CommandEntry GetResult(string commandId) {
        lock (Sync) { CommandEntry result; return (commandId != null && Results.TryGetValue(commandId, out result)) ? result : null; }
    }
    public static int PendingCount(string sessionId) {
        lock (Sync) { TrackedEntry entry; return (sessionId != null && Entries.TryGetValue(sessionId, out entry)) ? entry.Commands.Count : 0; }
    }
    /// <summary>
    /// Label for trace lines; for an unknown id it falls back to the first four characters of the
    /// id.
    /// </summary>
    private static string DescribeSession(string sessionId) {
        lock (Sync) { TrackedEntry entry;
            return (sessionId != null && Entries.TryGetValue(sessionId, out entry))
                ? (entry.Session.Label + "/" + entry.Session.ShortId)
                : "sessao " + (sessionId ?? "").Substring(0, Math.Min(4, (sessionId ?? "").Length));
        }
    }

    // Purge sessions whose owner was garbage collected.
    public static int PruneDeadEntries() {
        int removed = 0;
        var dead = new List<TrackedEntry>();
        DateTime now = Clock();
        lock (Sync) {
            foreach (var pair in new List<KeyValuePair<string, TrackedEntry>>(Entries)) {
                // IsAlive is false once the owner has been collected; such a session is removed,
                // and each command in its queue gets a terminal result.
                if (pair.Value.OwnerRef.IsAlive) continue;
                Entries.Remove(pair.Key);
                dead.Add(pair.Value);
                // Seal and reject this dead session's pending queue too, so
                // its commands are not stranded without a terminal result.
                while (pair.Value.Commands.Count > 0)
                    RecordResult(pair.Value.Commands.Dequeue(), ScCommandStatus.Rejected,
                                  "Dono do bridge coletado", now);
                removed++;
            }
        }
        // Trace lines are written after the lock is released; the return value is the number of
        // sessions removed.
        if (removed > 0) {
            BumpChangeSeq();
            foreach (var entry in dead)
                TraceLog.Write("BRIDGE", entry.Session.Label, "TETARDADO",
                    "SESSAO " + entry.Session.ShortId + " fechada: dono coletado");
        }
        return removed;
    }
    /// <summary>
    /// Collects each live owner and its callback under the lock, then calls them outside it;
    /// returns how many calls did not throw.
    /// </summary>
    public static int NotifyEntries(string reason) {
        var targets = new List<KeyValuePair<object, Action<object>>>();
        lock (Sync) {
            foreach (var entry in Entries.Values) {
                var owner = entry.OwnerRef.Target;
                if (owner == null || entry.Callback == null) continue;
                targets.Add(new KeyValuePair<object, Action<object>>(owner, entry.Callback));
            }
        }
        int notified = 0;
        foreach (var target in targets) {
            try { target.Value(target.Key); notified++; } catch { /* waker gone */ }
        }
        return notified;
    }

    /// <summary>
    /// Drops all sessions and results without recording rejections for queued commands; seen ids go
    /// with their entries.
    /// </summary>
    public static void Clear() {
        lock (Sync) { Entries.Clear(); Results.Clear(); ResultOrder.Clear(); }
        BumpChangeSeq();
    }

    /// <summary>
    /// Passes the pair to DetailsUpdater when it is set; otherwise it looks up type C.x and its
    /// static method a through reflection and invokes that. A missing method or any exception
    /// returns false.
    /// </summary>
    public static bool TryNotify(string first, string second) {
        try {
            var updater = DetailsUpdater;
            if (updater == null) {
                var type = typeof(CommandTracker).Assembly.GetType("C.x", false);
                var method = type?.GetMethod("a", new[] { typeof(string), typeof(string) });
                if (method == null) return false;
                method.Invoke(null, new object[] { first, second });
                return true;
            }
            updater(first, second);
            return true;
        } catch { return false; }
    }

    // Deterministic snapshot ordering: module, then label, then creation
    // time (registry order is Dictionary-internal).
    private static int CompareSnapshots(ScanSession left, ScanSession right) {
        // Orders by Module's CompareTo, then by ordinal label, then by creation time, so sessions
        // with equal labels still sort in a fixed order.
        int result = left.Target.Module.CompareTo(right.Target.Module);
        if (result != 0) return result;
        result = string.CompareOrdinal(left.Target.Label, right.Target.Label);
        return result != 0 ? result : left.Target.Timestamp.CompareTo(right.Target.Timestamp);
    }

    /// <summary>
    /// BuildSnapshot compares against this to set IsCancelled.
    /// </summary>
    public static readonly TimeSpan InactivityLimit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Optional hook that TryNotify uses before falling back to reflection.
    /// </summary>
    public static Action<string, string> DetailsUpdater;
}
}
