/*
 * Caches one MatchResult per account name, case-insensitively, and refreshes it in the background.
 * TryRequest marks the account pending, stamps the request time and hands BuildWorker to
 * Scheduler. BuildWorker runs SnapshotLoader if set, or else BuildSnapshot, then appends matching
 * trace records and installs the result while clearing the pending mark under Gate. BuildSnapshot
 * copies the account's executions, orders and positions under bounded locks, matches executions
 * against net positions through MatchResult.MatchLots, and adds one TradeRecord per order.
 * GetSnapshot and IsPending only read; Seq rises once per accepted request and once per install.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using App.Protection;
using Analysis;
using App.Trading.Zones;
using Resources;

namespace Runtime
{
/// <summary>
/// Keeps one snapshot per account. Callers read the cached snapshot and ask for a refresh;
/// the snapshot is built on the thread pool and installed under the cache lock.
/// </summary>
internal static class AccountSnapshotCache
{
    /// <summary>
    /// QueueOnPool is the default. A replacement that invokes the action directly makes TryRequest
    /// build and install the snapshot before it returns.
    /// </summary>
    internal static Action<Action> Scheduler = QueueOnPool;
    /// <summary>
    /// Read once per build into a local, so changing it affects only builds that start later.
    /// </summary>
    internal static Func<string, MatchResult> SnapshotLoader;
    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(10);
    private static readonly object Gate = new object();
    private static readonly Dictionary<string, MatchResult> Cache = new Dictionary<string, MatchResult>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pending holds accounts with a build in flight; Issued keeps each account's last request time
    /// and is only ever overwritten, never cleared.
    /// </summary>
    private static readonly HashSet<string> Pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, DateTime> Issued = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bumped with Interlocked outside Gate, so callers can compare two Seq readings to see whether
    /// any request or install happened in between.
    /// </summary>
    private static long _seq;
    /// <summary>
    /// Changes only inside Gate, once for each installed snapshot.
    /// </summary>
    internal static int Version;
    internal static long Seq { get { return Interlocked.Read(ref _seq); } }

    /// <summary>
    /// Returns the cached snapshot for an account without starting work.
    /// </summary>
    internal static MatchResult GetSnapshot(string accountName)
    {
        MatchResult result;
        // A null name is replaced by the StringResources.B() key, because Dictionary lookups throw
        // on a null key.
        lock (Gate) { return Cache.TryGetValue(accountName ?? StringResources.B(), out result) ? result : null; }
    }

    internal static bool IsPending(string accountName)
    {
        lock (Gate) { return Pending.Contains(accountName ?? StringResources.B()); }
    }

    /// <summary>
    /// Starts one background refresh for the account unless one is already running or,
    /// without <paramref name="force"/>, the last request is younger than the refresh interval.
    /// </summary>
    internal static bool TryRequest(string accountName, bool force)
    {
        // Null or empty names are rejected before locking and are never marked pending.
        if (string.IsNullOrEmpty(accountName))
        {
            return false;
        }
        lock (Gate)
        {
            // This check comes before force, so a forced request made during a running build still
            // returns false.
            if (Pending.Contains(accountName))
            {
                return false;
            }
            DateTime last;
            // The request time, not the completion time, is compared. With a request at 12:00:00,
            // an unforced call at 12:00:07 is refused (7 s < 10 s), and one at 12:00:10 is
            // accepted.
            if (!force && Issued.TryGetValue(accountName, out last) && DateTime.UtcNow - last < RefreshInterval)
            {
                return false;
            }
            // The mark and the timestamp are set under the same lock as the checks, so two racing
            // callers cannot both start a build.
            Pending.Add(accountName);
            Issued[accountName] = DateTime.UtcNow;
        }
        Interlocked.Increment(ref _seq);
        // Called outside Gate, so building never runs while the cache lock is held.
        Scheduler(() => BuildWorker(accountName));
        return true;
    }

    private static void QueueOnPool(Action work)
    {
        ThreadPool.QueueUserWorkItem(state => work());
    }

    /// <summary>
    /// Builds the snapshot, attaches the recent log entries that mention the account and
    /// installs the result under the cache lock.
    /// </summary>
    private static void BuildWorker(string accountName)
    {
        MatchResult next;
        // Any loader exception becomes a captioned result naming the exception type, so the
        // install below still runs and clears Pending; otherwise the account would stay pending
        // and refuse all later requests.
        try
        {
            Func<string, MatchResult> loader = SnapshotLoader;
            next = loader != null ? loader(accountName) : BuildSnapshot(accountName);
        }
        catch (Exception x)
        { next = new MatchResult { Caption = StringResources.CfP() + x.GetType().Name + StringResources.aN() }; }
        // Failures while reading the trace log are swallowed, leaving the snapshot with whatever
        // records were attached before the failure.
        try
        {
            foreach (LogRecord candidate in TraceLog.GetRecent(null, 600))
            {
                if (IsForAccount(candidate, accountName))
                {
                    next.Adjustments.Add(candidate);
                }
            }
            // Reverses the whole Adjustments list, including any entries the loader already put
            // there.
            next.Adjustments.Reverse();
        }
        catch { }
        next.GeneratedAt = DateTime.UtcNow;
        // The snapshot, the cleared pending mark and the new Version change together, so a reader
        // never sees the account no longer pending without its new snapshot.
        lock (Gate)
        {
            Cache[accountName] = next;
            Pending.Remove(accountName);
            Version++;
        }
        Interlocked.Increment(ref _seq);
    }

    /// <summary>
    /// The raw name is matched case-insensitively in Extra or Message. The normalized form, only
    /// when it differs, is matched case-sensitively and only in Extra.
    /// </summary>
    private static bool IsForAccount(LogRecord record, string accountName)
    {
        string normalized = AccountClassifier.NormalizeAccount(accountName);
        if ((record.Extra ?? StringResources.B()).IndexOf(accountName, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        if ((record.Message ?? StringResources.B()).IndexOf(accountName, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        if (normalized != accountName)
        {
            return (record.Extra ?? StringResources.B()).Contains(normalized);
        }
        return false;
    }

    /// <summary>
    /// Copies a live collection under a bounded lock. Returns false when the lock could not
    /// be taken in time.
    /// </summary>
    private static bool GetStable<TItem>(IEnumerable source, out List<TItem> values) where TItem : class
    {
        values = new List<TItem>();
        bool taken = false;
        try
        {
            // Locks the collection object itself and waits at most 250 ms. On timeout the caller
            // gets false and an empty list.
            Monitor.TryEnter(source, 250, ref taken);
            if (!taken)
            {
                return false;
            }
            foreach (object raw in source)
            {
                // Null entries and entries of other types are skipped.
                TItem item = raw as TItem;
                if (item != null)
                {
                    values.Add(item);
                }
            }
            return true;
        }
        catch { return true; }
        finally { if (taken) { Monitor.Exit(source); } }
    }

    private static string GetOrderKey(Order order, string orderName)
    {
        // Priority: a mode derived from the order name, then StringResources.TL() for an order
        // registered in KeyRegistry, then StringResources.Zw(). KeyRegistry exceptions fall
        // through to the last case.
        string value = ModeClassifier.ModeFromCode(orderName);
        if (value == null && order != null)
        {
            try
            {
                if (KeyRegistry.IsRegistered(order, order.OrderId))
                {
                    value = StringResources.TL();
                }
            }
            catch { }
        }
        return value ?? StringResources.Zw();
    }

    private static MatchResult BuildSnapshot(string accountName)
    {
        List<Account> accounts;
        if (!GetStable(Account.All, out accounts))
        {
            // If Account.All cannot be locked, no account lookup happens and the result is only
            // flagged and captioned.
            return new MatchResult { Caption = StringResources.BoP(), IsFiltered = true };
        }
        Account account = accounts.FirstOrDefault(row => string.Equals(row.Name, accountName, StringComparison.OrdinalIgnoreCase));
        if (account == null)
        {
            return new MatchResult { Caption = StringResources.Bop() };
        }

        List<Execution> executions;
        List<Order> orders;
        List<Position> positions;
        // Each copy is attempted independently. A failed copy leaves an empty list and sets its
        // flag, and the build continues with the rest.
        bool executionsUnavailable = !GetStable(account.Executions, out executions);
        bool ordersUnavailable = !GetStable(account.Orders, out orders);
        bool positionsUnavailable = !GetStable(account.Positions, out positions);
        Dictionary<string, int> positionNet = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (Position position in positions)
        {
            if (position == null || position.Instrument == null)
            {
                continue;
            }
            // Net quantity is summed per instrument full name. For example, Long 3 and Short 1 on
            // the same instrument give 3 + (−1) = 2, and other market positions add 0.
            int signed = position.MarketPosition == MarketPosition.Long ? position.Quantity :
                position.MarketPosition == MarketPosition.Short ? -position.Quantity : 0;
            int before;
            positionNet.TryGetValue(position.Instrument.FullName, out before);
            positionNet[position.Instrument.FullName] = before + signed;
        }

        List<TradeLot> lots = new List<TradeLot>();
        foreach (Execution execution in executions)
        {
            // Executions with a zero or negative quantity never become lots.
            if (execution == null || execution.Instrument == null || execution.Quantity <= 0)
            {
                continue;
            }
            Order order = execution.Order;
            string orderName = order != null ? (order.Name ?? StringResources.B()) : (execution.Name ?? StringResources.B());
            // Without an order, the execution's market position decides the side: Long counts as a
            // buy.
            bool isBuy = order != null ? order.OrderAction == OrderAction.Buy || order.OrderAction == OrderAction.BuyToCover :
                execution.MarketPosition == MarketPosition.Long;
            double pointValue = double.NaN;
            // PointValue stays NaN when the instrument lookup throws.
            try { pointValue = execution.Instrument.MasterInstrument.PointValue; } catch { }
            // Field names differ from their contents here: Account holds the order name, Venue the
            // order id, Note the execution id and ConversionRate the point value.
            lots.Add(new TradeLot
            {
                TradeDate = execution.Time,
                Symbol = execution.Instrument.FullName,
                IsBuy = isBuy,
                Quantity = execution.Quantity,
                Price = execution.Price,
                Commission = execution.Commission,
                Account = orderName,
                Venue = execution.OrderId ?? StringResources.B(),
                Note = execution.ExecutionId ?? StringResources.B(),
                ConversionRate = pointValue,
                Group = GetOrderKey(order, orderName)
            });
        }

        MatchResult result = MatchResult.MatchLots(lots, positionNet);
        // True when any of the three copies failed.
        result.IsFiltered = executionsUnavailable || ordersUnavailable ? true : positionsUnavailable;
        foreach (Order order in orders)
        {
            if (order == null)
            {
                continue;
            }
            // RecordSymbol holds the order name, RecordAccount the instrument, RecordDirection the
            // order id and RecordSequence the filled quantity; Amount, Fee and Balance hold the
            // limit, stop and average fill prices.
            result.TradeRecords.Add(new TradeRecord
            {
                RecordDate = order.Time,
                RecordSymbol = order.Name ?? StringResources.B(),
                RecordAccount = order.Instrument != null ? order.Instrument.FullName : StringResources.B(),
                RecordCategory = order.OrderAction.ToString(),
                RecordNote = order.OrderType.ToString(),
                RecordGroup = order.OrderState.ToString(),
                RecordDirection = order.OrderId ?? StringResources.B(),
                RecordCount = order.Quantity,
                RecordSequence = order.Filled,
                RecordAmount = order.LimitPrice,
                RecordFee = order.StopPrice,
                RecordBalance = order.AverageFillPrice,
                RecordVenue = GetOrderKey(order, order.Name)
            });
        }
        if (result.IsFiltered)
        {
            // Partial data replaces any caption MatchLots produced.
            result.Caption = StringResources.BoQ();
        }
        return result;
    }
}
}
