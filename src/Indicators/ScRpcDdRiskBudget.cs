/*
 * Tracks risk-budget state for several accounts that report under one shared key, all of it held
 * in memory behind a single lock. Accounts post sizings through RecordCall. TryReserve picks one
 * leader account per key, and it keeps that role while it calls again within ToleranceSeconds.
 * ProcessQuote lets only the leader merge recent sizings, reconcile them against closed trades and
 * confirmed reservations, store a snapshot, and possibly raise a lockout decision that drives
 * cancel and close actions. TryAddReservation and EvaluateQuote check budgets against that
 * snapshot, and session equity marks and decisions are persisted under StoragePath until
 * TryConfirm clears a decision. SessionRegistry is a separate locked map from key to SignalRecord.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Resources;
using VelneFenLib.Auto;
using VelneFenLib.Config;
using Trading2;

namespace Indicators
{
    /// <summary>
    /// Every public method takes SyncRoot before touching Calls, Settings or States, and the
    /// private helpers assume the caller already holds it.
    /// </summary>
    public static class CacheManager
    {
        public const string RpcVersion = "RPC 1.1";
        public static string StoragePath;
        /// <summary>
        /// A call record older than this, measured against the caller's now, is skipped by
        /// Aggregate and by EvaluateQuote's fallback sums; it is never deleted here, only ignored.
        /// </summary>
        public static int CallWindowSeconds = 120;
        /// <summary>
        /// Another account can take leadership of a key only after the current leader has gone more
        /// than this many seconds without calling TryReserve.
        /// </summary>
        public static int ToleranceSeconds = 5;
        /// <summary>
        /// ProcessQuote drops any reservation whose age exceeds this many seconds.
        /// </summary>
        public static int ReservationTtlSeconds = 60;
        /// <summary>
        /// A reconciliation snapshot older than this many seconds counts as missing, so
        /// TryAddReservation refuses and EvaluateQuote falls back to raw call sums.
        /// </summary>
        public static int QuoteWindowSeconds = 5;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Maps key to account to that account's latest call, so each account holds at most one
        /// record per key and each RecordCall replaces it.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, CallRecord>> Calls = new Dictionary<string, Dictionary<string, CallRecord>>(System.StringComparer.Ordinal);
        /// <summary>
        /// Settings cached per key; an entry is loaded lazily from the .rpcriskstate file and stays
        /// cached until ClearKey.
        /// </summary>
        private static readonly Dictionary<string, SignalSettings> Settings = new Dictionary<string, SignalSettings>(System.StringComparer.Ordinal);
        private static readonly Dictionary<string, KeyState> States = new Dictionary<string, KeyState>(System.StringComparer.Ordinal);
        /// <summary>
        /// One account's latest report; RecordCall clamps Value, Quantity and Priority to zero or
        /// more, and Key holds the account name.
        /// </summary>
        private sealed class CallRecord
        {
            public PositionSizing Result;
            public double Value;
            public int Quantity;
            public int Priority;
            public System.DateTime Timestamp;
            public string Key = "";
        }
        /// <summary>
        /// A budget reservation made by the account in Key for one item code; Confirmed becomes
        /// true once that item code shows up among closed trade references in ProcessQuote.
        /// </summary>
        private sealed class LedgerEntry
        {
            public string Key = "";
            public string ItemCode = "";
            public double Amount;
            public System.DateTime ReservedAt;
            public string Reference = "";
            public bool Confirmed;
        }
        /// <summary>
        /// Per-key state: LastKey is the leader account and LastCheck its last successful
        /// TryReserve, Snapshot is the last reconciliation, Decision is the active lockout, and
        /// History is a capped log.
        /// </summary>
        private sealed class KeyState
        {
            public string LastKey = "";
            public System.DateTime LastCheck;
            public ReconciliationResult Snapshot;
            public Settlement Decision;
            public readonly List<LedgerEntry> Reservations = new List<LedgerEntry>();
            public readonly List<string> History = new List<string>();
        }
        /// <summary>
        /// Predicate for RemoveAll that matches every reservation made by one account.
        /// </summary>
        private sealed class ReservationMatcher
        {
            public string ReservationId;
            public bool Matches(LedgerEntry entry) { return entry.Key == ReservationId; }
        }
        private sealed class RequestTime
        {
            public System.DateTime Now;
        }
        /// <summary>
        /// An entry is stale when it is older than ReservationTtlSeconds, for example reserved at
        /// 10:00:00 and checked at 10:01:01 (61 s &gt; 60), or when it was confirmed but its item
        /// code is no longer among the closed trade references.
        /// </summary>
        private sealed class ConfirmationFilter
        {
            public RequestTime Request;
            public HashSet<string> ConfirmedItems;
            public bool IsStale(LedgerEntry entry) { return (Request.Now - entry.ReservedAt).TotalSeconds > ReservationTtlSeconds || (entry.Confirmed && !ConfirmedItems.Contains(entry.ItemCode)); }
        }
        /// <summary>
        /// Matches an open position whose Symbol equals the trade's Code and whose quantity is not
        /// zero.
        /// </summary>
        private sealed class RuleMatcher
        {
            public ConfirmationFilter Context;
            public RequestTime Request;
            public Trade2 Item;
            public bool MatchesRule(Position2 position) { return position.Symbol == Item.Code && position.Quantity != 0; }
        }
        /// <summary>
        /// Matches a reservation only when both the account and the item code are equal.
        /// </summary>
        private sealed class EntryMatcher
        {
            public string Key;
            public string Detail;
            public bool MatchesEntry(LedgerEntry entry) { return entry.Key == Key && entry.ItemCode == this.Detail; }
        }
        /// <summary>
        /// Replaces every character other than a letter, digit, '-' or '_' with '_', so "EUR/USD 1"
        /// becomes "EUR_USD_1", then puts the StringResources.bsR() prefix in front and the
        /// extension after it inside StoragePath.
        /// </summary>
        private static string BuildPath(string key, string extension)
        {
            StringBuilder safeName = new StringBuilder();
            foreach (char ch in key)
                safeName.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            return Path.Combine(StoragePath, StringResources.bsR() + safeName + extension);
        }
        /// <summary>
        /// Creates the state on first use and loads any persisted decision, so a lockout written
        /// before a restart is active again from the first access.
        /// </summary>
        private static KeyState GetState(string key)
        {
            KeyState state;
            if (!States.TryGetValue(key, out state))
            {
                States[key] = state = new KeyState();
                state.Decision = LoadDecision(key);
            }
            return state;
        }
        /// <summary>
        /// A missing StoragePath, a missing file or a parse error leaves a default SignalSettings;
        /// that default is still cached, so the file is not read again for the key.
        /// </summary>
        private static SignalSettings LoadSettings(string key)
        {
            SignalSettings settings;
            if (Settings.TryGetValue(key, out settings)) return settings;
            settings = new SignalSettings();
            try
            {
                if (!string.IsNullOrEmpty(StoragePath) && File.Exists(BuildPath(key, ".rpcriskstate")))
                    settings = SignalSettings.ParseSettings(File.ReadAllText(BuildPath(key, ".rpcriskstate")));
            }
            catch { }
            Settings[key] = settings;
            return settings;
        }

        /// <summary>
        /// Writes to a .tmp file and then moves it into place, so readers never see a half-written
        /// target; does nothing without StoragePath and ignores any IO error.
        /// </summary>
        private static void WriteFile(string path, string content)
        {
            try
            {
                if (string.IsNullOrEmpty(StoragePath)) return;
                Directory.CreateDirectory(StoragePath);
                File.WriteAllText(path + ".tmp", content);
                // File.Move throws when the destination exists, so the old file is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            }
            catch { }
        }

        private static void SaveSettings(string key, SignalSettings settings)
        {
            if (!string.IsNullOrEmpty(StoragePath)) WriteFile(BuildPath(key, ".rpcriskstate"), settings.ToSettingsString());
        }

        /// <summary>
        /// Reads the Currency|Account|final-flag|Reference format that SaveDecision writes; fewer
        /// than four fields or any read error yields null, and SettledAt is set to the load time
        /// because no time is stored.
        /// </summary>
        private static Settlement LoadDecision(string key)
        {
            try
            {
                if (string.IsNullOrEmpty(StoragePath) || !File.Exists(BuildPath(key, ".rpclockout"))) return null;
                string[] parts = File.ReadAllText(BuildPath(key, ".rpclockout")).Split('|');
                if (parts.Length < 4) return null;
                Settlement decision = new Settlement();
                decision.Currency = parts[0];
                decision.Account = parts[1];
                decision.IsFinal = parts[2] == "1";
                decision.Reference = parts[3];
                decision.SettledAt = System.DateTime.UtcNow;
                return decision;
            }
            catch
            {
                return null;
            }
        }

        private static void SaveDecision(string key, Settlement decision)
        {
            if (string.IsNullOrEmpty(StoragePath)) return;
            // A null decision deletes the lockout file instead of writing it.
            if (decision == null)
            {
                try { File.Delete(BuildPath(key, ".rpclockout")); } catch { }
                return;
            }

            // Pipes in Reference become '/', so the text stays in the fourth field when
            // LoadDecision splits on '|'.
            WriteFile(BuildPath(key, ".rpclockout"), decision.Currency + "|" + decision.Account + "|" + (decision.IsFinal ? "1" : "0") + "|" + decision.Reference.Replace("|", "/"));
        }
        /// <summary>
        /// Ignores the call when key or account is empty; otherwise the account's previous record
        /// is replaced, with a negative quantity such as -3 stored as 0.
        /// </summary>
        public static void RecordCall(string key, string account, PositionSizing sizing, double value, int quantity, int priority, System.DateTime timestamp)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(account)) return;
            lock (SyncRoot)
            {
                Dictionary<string, CallRecord> records;
                if (!Calls.TryGetValue(key, out records)) Calls[key] = records = new Dictionary<string, CallRecord>(System.StringComparer.Ordinal);
                records[account] = new CallRecord { Result = sizing, Value = System.Math.Max(0.0, value), Quantity = System.Math.Max(0, quantity), Priority = System.Math.Max(0, priority), Timestamp = timestamp, Key = account };
            }
        }
        /// <summary>
        /// Removes the account's call record and all its reservations, and clears leadership if the
        /// account was leader, so the next TryReserve by any account succeeds.
        /// </summary>
        public static void RemoveRecord(string key, string account)
        {
            ReservationMatcher matcher = new ReservationMatcher();
            matcher.ReservationId = account;
            lock (SyncRoot)
            {
                Dictionary<string, CallRecord> records;
                if (key != null && Calls.TryGetValue(key, out records)) records.Remove(matcher.ReservationId ?? "");
                KeyState state;
                if (key != null && States.TryGetValue(key, out state))
                {
                    if (state.LastKey == matcher.ReservationId) state.LastKey = "";
                    state.Reservations.RemoveAll(matcher.Matches);
                }
            }
        }
        /// <summary>
        /// Grants or keeps leadership. With leader A checked at 10:00:00, B asking at 10:00:04 gets
        /// false (4 s is not over 5), and B asking at 10:00:06 becomes leader; a leader calling
        /// again refreshes LastCheck.
        /// </summary>
        public static bool TryReserve(string key, string account, System.DateTime now)
        {
            lock (SyncRoot)
            {
                var state = GetState(key);
                if (state.LastKey == account || string.IsNullOrEmpty(state.LastKey) || (now - state.LastCheck).TotalSeconds > ToleranceSeconds)
                {
                    // History records only a change of leader, not every renewal.
                    if (state.LastKey != account) state.History.Add(now.ToString("o", Formatting.Culture) + " LIDER cuenta " + account + (string.IsNullOrEmpty(state.LastKey) ? "" : " (anterior " + state.LastKey + ")"));
                    state.LastKey = account; state.LastCheck = now;
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Returns the leader account, or "" when the key has no state; it does not create state.
        /// </summary>
        public static string GetStatus(string key)
        {
            lock (SyncRoot)
            {
                KeyState state;
                return key != null && States.TryGetValue(key, out state) ? state.LastKey : "";
            }
        }
        public static Settlement GetDecision(string key)
        {
            lock (SyncRoot)
            {
                KeyState state;
                return key != null && States.TryGetValue(key, out state) ? state.Decision : null;
            }
        }
        /// <summary>
        /// Returns a copy so the caller can iterate it outside the lock.
        /// </summary>
        public static List<string> GetHistory(string key)
        {
            lock (SyncRoot)
            {
                KeyState state;
                return key != null && States.TryGetValue(key, out state) ? new List<string>(state.History) : new List<string>();
            }
        }
        /// <summary>
        /// The message must equal "RPC_DD_ACK|" followed by the key. The method creates state if
        /// none exists, clears the decision in memory and on disk, and returns true even when no
        /// decision was active.
        /// </summary>
        public static bool TryConfirm(string key, string message)
        {
            if (message != "RPC_DD_ACK|" + key) return false;
            lock (SyncRoot)
            {
                KeyState state = GetState(key);
                state.History.Add(System.DateTime.UtcNow.ToString("o", Formatting.Culture) + " ACK recibido del maestro: freno de cuenta paciente ya custodiado asi que se cancelan liquidador y escudo del worker");
                state.Decision = null; SaveDecision(key, null);
                return true;
            }
        }
        /// <summary>
        /// Collects every in-window record, null results included, and merges them through
        /// PositionSizing.Merge; count is the number of in-window accounts. Only non-null results
        /// with data add a description, and reason is set only when more than one distinct
        /// description appears.
        /// </summary>
        private static PositionSizing Aggregate(string key, System.DateTime now, out int count, out string reason)
        {
            count = 0; reason = "";
            List<PositionSizing> sizings = new List<PositionSizing>();
            HashSet<string> reasons = new HashSet<string>();
            if (key != null)
            {
                Dictionary<string, CallRecord> records;
                if (Calls.TryGetValue(key, out records))
                    foreach (var record in records.Values)
                        if ((now - record.Timestamp).TotalSeconds <= CallWindowSeconds)
                        {
                            count++; sizings.Add(record.Result);
                            if (record.Result != null && record.Result.HasData) reasons.Add(record.Result.Describe());
                        }
            }
            if (reasons.Count > 1) reason = "RPC: " + reasons.Count + " cuentas mismo motivo";
            return PositionSizing.Merge(sizings);
        }
        /// <summary>
        /// Returns "" unless the portfolio and key are present and the caller wins TryReserve.
        /// Otherwise it returns the actions taken, joined with " + ", which may be empty.
        /// </summary>
        public static string ProcessQuote(string key, string account, IPortfolioSource portfolio, string origin, System.DateTime now, bool persist)
        {
            RequestTime request = new RequestTime();
            request.Now = now;
            if (portfolio == null || string.IsNullOrEmpty(key) || !TryReserve(key, account, request.Now)) return "";
            System.Collections.Generic.List<string> actions = new System.Collections.Generic.List<string>();
            lock (SyncRoot)
            {
                ConfirmationFilter filter = new ConfirmationFilter();
                filter.Request = request;
                int count; string reason;
                PositionSizing sizing = Aggregate(key, request.Now, out count, out reason);
                if (sizing == null) return "";
                KeyState state = GetState(key);
                // Reservations whose item code matches a closed trade reference are marked
                // confirmed before stale ones are removed, so a reservation whose trade has just
                // closed is kept unless it is past the TTL.
                System.Collections.Generic.List<Trade2> trades = portfolio.GetClosedTrades();
                filter.ConfirmedItems = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                foreach (Trade2 trade in trades) filter.ConfirmedItems.Add(trade.Reference ?? "");
                foreach (LedgerEntry entry in state.Reservations)
                    if (filter.ConfirmedItems.Contains(entry.ItemCode)) entry.Confirmed = true;
                state.Reservations.RemoveAll(filter.IsStale);
                // Sums confirmed amounts per item code; two confirmed entries of 50 and 30 for
                // "T1" give 80.
                Dictionary<string, double> confirmed = new Dictionary<string, double>(System.StringComparer.Ordinal);
                foreach (LedgerEntry entry in state.Reservations)
                    if (entry.Confirmed) confirmed[entry.ItemCode] = confirmed.ContainsKey(entry.ItemCode) ? confirmed[entry.ItemCode] + entry.Amount : entry.Amount;
                // The stored snapshot is what TryAddReservation and EvaluateQuote require to be
                // fresh.
                ReconciliationResult result = Reconciler.Reconcile(portfolio, sizing, confirmed);
                state.Snapshot = result;
                // A non-final decision raised by a different origin is dropped when the merged
                // sizing uses capital.
                if (state.Decision != null && !state.Decision.IsFinal && sizing.UseCapital && state.Decision.Account != origin)
                {
                    state.History.Add(request.Now.ToString("o", Formatting.Culture) + " ACCION cancelada: la causa de supervision patron " + origin + " ya no se reporta");
                    state.Decision = null;
                    if (persist) SaveDecision(key, null);
                }
                double exposure = portfolio.GetTotalExposure();
                SignalSettings settings = LoadSettings(key);
                // New rules are evaluated only when exposure is positive and no decision is
                // active.
                if (!double.IsNaN(exposure) && exposure > 0.0 && state.Decision == null)
                {
                    double net = exposure - result.TotalCost;
                    string message = null, code = null;
                    bool isFinal = false;
                    double gap = CeilingGap(sizing, settings);
                    // First rule: net exposure 10500 - 300 = 10200 is at or below gap 10000 +
                    // capital 250 = 10250, so a final HUELLA_PRECISA decision is raised.
                    if (sizing.Stop > 0.0 && !double.IsNaN(gap) && net <= gap + System.Math.Max(0.0, sizing.Capital))
                    {
                        message = "exposicion " + sizing.DrawdownMode + " " + sizing.DrawdownCalc + " " + net.ToString("0.00", Formatting.Culture) + " supera hueco protegido " + gap.ToString("0.00", Formatting.Culture) + " + quote " + sizing.Capital.ToString("0.00", Formatting.Culture) + ": freno de cuenta paciente";
                        code = "HUELLA_PRECISA";
                        isFinal = true;
                    }
                    // Second rule runs only if the first did not fire and the stored session label
                    // equals origin. With ThirdValue 10000 and net 9400 the drop is 600, which
                    // meets MaxLoss 800 - capital 250 = 550; the decision is final only when
                    // capital is not used.
                    if (message == null && sizing.MaxLoss > 0.0 && settings.Label == origin && !double.IsNaN(settings.ThirdValue) && settings.ThirdValue - net >= sizing.MaxLoss - System.Math.Max(0.0, sizing.Capital))
                    {
                        message = "caida " + (settings.ThirdValue - net).ToString("0.00", Formatting.Culture) + " ya supera el suelo " + sizing.MaxLoss.ToString("0.00", Formatting.Culture) + " + quote " + sizing.Capital.ToString("0.00", Formatting.Culture) + ": liquidacion del worker (el equipo no enviara nada mas)";
                        code = "LIQUIDAR_WORKER";
                        isFinal = !sizing.UseCapital;
                    }
                    // The decision is persisted only when persist is true, but it is always logged
                    // and always produces a CIERRE_TOTAL action.
                    if (message != null)
                    {
                        state.Decision = new Settlement { Reference = message, Currency = code, Account = origin, SettledAt = request.Now, IsFinal = isFinal };
                        if (persist) SaveDecision(key, state.Decision);
                        state.History.Add(request.Now.ToString("o", Formatting.Culture) + " ACCION " + message + (isFinal ? " [custodia, ACK del maestro pendiente]" : " [escudo del worker]"));
                        actions.Add("CIERRE_TOTAL " + message);
                    }
                }
                // While a decision is active, each leader call repeats the actions: every symbol
                // with a nonzero open quantity is blocked, and closed trades are sent to the
                // watchlist.
                if (state.Decision != null)
                {
                    System.Collections.Generic.List<Position2> openOrders = portfolio.GetOpenOrders();
                    System.Collections.Generic.List<string> toClose = new System.Collections.Generic.List<string>();
                    foreach (Position2 position in openOrders) if (position.Quantity != 0) toClose.Add(position.Symbol);
                    System.Collections.Generic.List<string> toCancel = new System.Collections.Generic.List<string>();
                    foreach (Trade2 trade in trades)
                    {
                        RuleMatcher matcher = new RuleMatcher();
                        matcher.Context = filter; matcher.Request = request; matcher.Item = trade;
                        Position2 match = openOrders.Find(matcher.MatchesRule);
                        // An exit trade opposes the open position's sign, so a long position with
                        // positive quantity needs Side -1, and its Kind must be "Salida" or
                        // "Salida forzada".
                        bool isExit = match != null && trade.Side == -System.Math.Sign(match.Quantity) && (trade.Kind == "Salida" || trade.Kind == "Salida forzada");
                        // A trade is kept off the cancel list only when it is such an exit and
                        // there is something to close; when nothing is open, every trade is
                        // listed.
                        if (!isExit || toClose.Count == 0) toCancel.Add(matcher.Item.Symbol);
                    }
                    if (toCancel.Count > 0)
                    {
                        portfolio.SetWatchlist(toCancel);
                        actions.Add("CANCELAR " + toCancel.Count + " LIMIT");
                    }
                    if (toClose.Count > 0)
                    {
                        portfolio.SetBlockedSymbols(toClose);
                        actions.Add("CERRAR " + string.Join(",", toClose.ToArray()));
                    }
                    // Skips the LIQUIDADOR line when the first action is the CIERRE_TOTAL just
                    // logged as ACCION.
                    if (actions.Count > 0 && !actions[0].StartsWith("CIERRE_TOTAL"))
                        state.History.Add(request.Now.ToString("o", Formatting.Culture) + " LIQUIDADOR " + string.Join(" + ", actions.ToArray()));
                    // Reservations are discarded while a decision is active.
                    state.Reservations.Clear();
                }
                // Once history passes 200 lines the oldest 100 are dropped.
                if (state.History.Count > 200) state.History.RemoveRange(0, 100);
            }
            return string.Join(" + ", actions.ToArray());
        }
        /// <summary>
        /// Returns NaN without a stop. The ceiling is FirstValue for MOVIL_SEGUN_BENEFICIO and
        /// SecondValue otherwise, raised to Target if that is larger. For example, with stop 500,
        /// target 10000, FirstValue 10800 and mode MOVIL_HASTA_CAPITAL, the result is min(10300,
        /// 10000) = 10000; FIJO ignores the ceiling and gives target - stop.
        /// </summary>
        private static double CeilingGap(PositionSizing sizing, SignalSettings settings)
        {
            if (sizing.Stop <= 0.0) return double.NaN;

            double target = sizing.Target > 0.0 ? sizing.Target : double.NaN;
            double ceiling = sizing.DrawdownCalc == MODO_DD.MOVIL_SEGUN_BENEFICIO ? settings.FirstValue : settings.SecondValue;
            if (!double.IsNaN(target)) ceiling = double.IsNaN(ceiling) ? target : System.Math.Max(ceiling, target);

            if (sizing.DrawdownMode == VelneFenLib.Auto.ScRpcDdModo.FIJO) return !double.IsNaN(target) ? target - sizing.Stop : double.NaN;
            if (sizing.DrawdownMode != VelneFenLib.Auto.ScRpcDdModo.MOVIL_HASTA_CAPITAL) return !double.IsNaN(ceiling) ? ceiling - sizing.Stop : double.NaN;
            if (!double.IsNaN(ceiling)) return !double.IsNaN(target) ? System.Math.Min(ceiling - sizing.Stop, target) : ceiling - sizing.Stop;
            return double.NaN;
        }
        /// <summary>
        /// Refuses when a decision is active or the snapshot is missing, stale or unknown, and
        /// accepts without checks when there is no merged sizing. The amount in use includes
        /// unconfirmed pending reservations, and a NaN budget means no limit.
        /// </summary>
        public static bool TryAddReservation(string key, string account, string itemCode, double amount, System.DateTime now, out string reason)
        {
            reason = "";
            lock (SyncRoot)
            {
                var state = GetState(key);
                if (state.Decision != null) { reason = "RiskBudget: cuenta ya avisada " + state.Decision.Reference; return false; }
                int count; string aggregateReason;
                PositionSizing sizing = Aggregate(key, now, out count, out aggregateReason);
                if (sizing == null) return true;
                ReconciliationResult snapshot = state.Snapshot;
                if (snapshot == null || (now - snapshot.Timestamp).TotalSeconds > QuoteWindowSeconds)
                { reason = "RiskBudget: D confirmado caducado; recombinacion viva en " + QuoteWindowSeconds + " s"; return false; }
                if (snapshot.Unknown) { reason = "RiskBudget: " + string.Join(",", snapshot.Messages.ToArray()) + " sin DD"; return false; }
                double pending = 0.0;
                foreach (LedgerEntry entry in state.Reservations) if (!entry.Confirmed) pending += entry.Amount;
                double budget = ComputeBudget(key, sizing, snapshot.MatchedRisk + snapshot.OffsetRisk + pending, snapshot.TotalCost);
                // The 1e-06 margin lets an amount equal to the budget pass despite rounding.
                if (!double.IsNaN(budget) && amount > budget + 1e-06) { reason = "RiskBudget: " + amount.ToString("0.00", Formatting.Culture) + " supera presupuesto " + budget.ToString("0.00", Formatting.Culture); return false; }
                // Reference joins the account and the item code with '|'.
                state.Reservations.Add(new LedgerEntry { Key = account, ItemCode = itemCode ?? "", Amount = amount, ReservedAt = now, Reference = account + "|" + itemCode });
                return true;
            }
        }
        public static void RemoveReservation(string key, string account, string itemCode)
        {
            EntryMatcher matcher = new EntryMatcher();
            matcher.Key = account; matcher.Detail = itemCode;
            lock (SyncRoot) { KeyState state; if (key != null && States.TryGetValue(key, out state)) { state.Reservations.RemoveAll(matcher.MatchesEntry); } }
        }
        /// <summary>
        /// Takes the smallest limit. For example, with Slippage 1000 and used 400 the limit is 600;
        /// with current 10600 - 100 = 10500, gap 10000 and capital 50, the equity limit is 10500 -
        /// 10000 - 50 - 400 = 50, so the budget is 50. An unlimited result becomes NaN, and
        /// negatives become 0.
        /// </summary>
        private static double ComputeBudget(string key, PositionSizing sizing, double used, double cost)
        {
            SignalSettings settings = LoadSettings(key);
            double budget = sizing.MaxGain > 0.0 ? sizing.MaxGain : double.PositiveInfinity;
            if (sizing.Slippage > 0.0) budget = System.Math.Min(budget, sizing.Slippage - used);
            double current = settings.FourthValue - cost;
            double gap = CeilingGap(sizing, settings);
            if (!double.IsNaN(gap) && !double.IsNaN(current)) budget = System.Math.Min(budget, current - gap - System.Math.Max(0.0, sizing.Capital) - used);
            if (sizing.MaxLoss > 0.0 && !double.IsNaN(settings.ThirdValue) && !double.IsNaN(current)) budget = System.Math.Min(budget, sizing.MaxLoss - System.Math.Max(0.0, sizing.Capital) - System.Math.Max(0.0, settings.ThirdValue - current) - used);
            return double.IsPositiveInfinity(budget) ? double.NaN : System.Math.Max(0.0, budget);
        }
        /// <summary>
        /// Needs no leadership. It fills a Holding with usage, limits and a blocking label, and it
        /// updates session equity marks from the equity passed in.
        /// </summary>
        public static Holding EvaluateQuote(string key, double equity, string session, System.DateTime now, bool persist)
        {
            Holding holding = new Holding();
            lock (SyncRoot)
            {
                int count; string reason;
                PositionSizing sizing = Aggregate(key, now, out count, out reason);
                holding.Venue = sizing; holding.Ordinal = count; holding.Notes = reason;
                if (sizing == null) return holding;
                holding.IsActive = true;
                KeyState state = GetState(key);
                ReconciliationResult snapshot = state.Snapshot != null && (now - state.Snapshot.Timestamp).TotalSeconds <= QuoteWindowSeconds ? state.Snapshot : null;
                double pending = 0.0;
                foreach (LedgerEntry entry in state.Reservations) if (!entry.Confirmed) pending += entry.Amount;
                // A fresh snapshot supplies usage; otherwise raw in-window call values are summed,
                // with pending added only when the key has records.
                if (snapshot != null) { holding.Price = snapshot.MatchedRisk + snapshot.OffsetRisk + pending; holding.OpenQuantity = snapshot.ShortQuantity; holding.ClosedQuantity = snapshot.LongQuantity; }
                else
                {
                    Dictionary<string, CallRecord> records;
                    if (key != null && Calls.TryGetValue(key, out records))
                    {
                        foreach (var record in records.Values)
                            if ((now - record.Timestamp).TotalSeconds <= CallWindowSeconds)
                            { holding.Price += record.Value; holding.OpenQuantity += record.Quantity; holding.ClosedQuantity += record.Priority; }
                        holding.Price += pending;
                    }
                }
                double cost = snapshot != null ? snapshot.TotalCost : 0.0;
                SignalSettings settings = LoadSettings(key);
                bool changed = false;
                // Only equity that is not NaN and is above zero counts as a live reading and
                // updates the marks.
                holding.IsLong = !double.IsNaN(equity) && equity > 0.0; holding.EntryPrice = equity;
                if (holding.IsLong)
                {
                    // On a session change, SecondValue takes the larger of itself and the last
                    // equity (10200 vs 10400 gives 10400), and ThirdValue resets to the new
                    // session's starting equity.
                    if (settings.Label != session)
                    {
                        if (!double.IsNaN(settings.FourthValue)) settings.SecondValue = double.IsNaN(settings.SecondValue) ? settings.FourthValue : System.Math.Max(settings.SecondValue, settings.FourthValue);
                        settings.Label = session; settings.ThirdValue = equity; changed = true;
                    }
                    if (double.IsNaN(settings.FirstValue) || equity > settings.FirstValue) { settings.FirstValue = equity; changed = true; }
                    // FirstValue tracks the peak; FourthValue always takes the latest equity but
                    // alone does not mark settings as changed.
                    settings.FourthValue = equity;
                }
                holding.ExitPrice = CeilingGap(sizing, settings);
                // Bid is how far net equity sits above the protected gap; Ask is the drop from the
                // session start, and Low is the loss room left under MaxLoss.
                if (holding.IsLong && !double.IsNaN(holding.ExitPrice)) holding.Bid = equity - cost - holding.ExitPrice;
                if (sizing.MaxLoss > 0.0 && holding.IsLong && !double.IsNaN(settings.ThirdValue)) { holding.Ask = System.Math.Max(0.0, settings.ThirdValue - (equity - cost)); holding.Low = sizing.MaxLoss - holding.Ask; }
                holding.High = ComputeBudget(key, sizing, holding.Price, cost);
                // Remaining daily quantities are floored at zero, and each is 0 when its limit is
                // not set.
                holding.LotSize = sizing.MinQuantity > 0 ? System.Math.Max(0, sizing.MinQuantity - holding.OpenQuantity) : 0;
                holding.TickCount = sizing.MaxQuantity > 0 ? System.Math.Max(0, sizing.MaxQuantity - holding.ClosedQuantity) : 0;
                holding.Comment = state.LastKey; holding.Summary = snapshot; holding.Settlement = state.Decision;
                // Only the first matching condition sets Label, so an active decision outranks
                // every budget message.
                if (state.Decision != null) holding.Label = "ACCION " + state.Decision.Reference + (state.Decision.IsFinal ? " [custodia, esperando ACK del maestro]" : " [escudo del worker]") + ": no se aceptan entradas";
                else if (!holding.IsLong && (sizing.Stop > 0.0 || sizing.MaxLoss > 0.0)) holding.Label = "RiskBudget: falta ESTADO_CUENTA para confirmar DD";
                else if (snapshot == null && persist) holding.Label = "RiskBudget: maestro vivo pero faltan cuentas MANDO del grupo";
                else if (snapshot != null && snapshot.Unknown) holding.Label = "RiskBudget: D desconocido en " + string.Join(",", snapshot.Messages.ToArray()) + " no se toca hasta leer PnL";
                else if (!double.IsNaN(holding.Bid) && holding.Bid <= System.Math.Max(0.0, sizing.Capital)) holding.Label = "RiskBudget: quote no separa hoja maestra de riesgo real";
                else if (!double.IsNaN(holding.Low) && holding.Low <= System.Math.Max(0.0, sizing.Capital)) holding.Label = "RiskBudget: suelo maximo B agotado, holgura " + holding.Ask.ToString("0.00", Formatting.Culture);
                else if ((sizing.MinQuantity > 0 || sizing.MaxQuantity > 0) && (sizing.MinQuantity <= 0 || holding.LotSize <= 0) && (sizing.MaxQuantity <= 0 || holding.TickCount <= 0)) holding.Label = "RiskBudget: limites maximos diarios agotados";
                else if (!double.IsNaN(holding.High) && holding.High <= 0.0) holding.Label = "RiskBudget: presupuesto diario agotado " + holding.Price.ToString("0.00", Formatting.Culture);
                // Settings are written only when the session or the peak changed and persist is
                // true.
                if (changed) { if (persist) SaveSettings(key, settings); }
            }
            return holding;
        }
        /// <summary>
        /// Removes only the in-memory entries for the key; persisted files stay and are read again
        /// on next use.
        /// </summary>
        public static void ClearKey(string key)
        {
            lock (SyncRoot) { Settings.Remove(key ?? ""); Calls.Remove(key ?? ""); States.Remove(key ?? ""); }
        }
    }
    /// <summary>
    /// The last Register for a key wins; a null record or an empty key is ignored, and Find returns
    /// null for an unknown key.
    /// </summary>
    public static class SessionRegistry
    {
        private static readonly Dictionary<string, SignalRecord> Entries =
            new Dictionary<string, SignalRecord>();

        public static void Register(string key, SignalRecord record)
        {
            if (record == null || string.IsNullOrEmpty(key)) return;
            lock (Entries) Entries[key] = record;
        }

        public static SignalRecord Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            lock (Entries)
            {
                SignalRecord record;
                return Entries.TryGetValue(key, out record) ? record : null;
            }
        }
    }
}
