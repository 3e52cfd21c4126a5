/*
 * Enforces daily and per-session trading limits and keeps the counters they are checked against.
 * The recording methods, AddNote and EvaluateBlock first call ResetIfNewDay, so counters roll over
 * when the trading day changes, and a trading day starts at 18:00. Trade outcomes arrive through
 * two separate paths. RecordTradeAt updates P&L, the loss streak, per-session losses and traded
 * keys, while RecordTradeResult updates trade, win and loss counts and per-session trade counts.
 * EvaluateBlock reads both sets and returns the first limit hit as a message, or null. Serialize
 * and TryRestore carry this state across restarts within one trading day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;

namespace Trading3
{
    public sealed class DailyLimitTracker
    {
        /// <summary>
        /// Cap on trades in the current session key, checked whatever TrackPerSession is. Zero or
        /// less disables it, and MaxWins and MaxLosses are disabled at zero the same way.
        /// </summary>
        public int MaxTradesPerKey;
        public int MaxWins;
        public int MaxLosses;
        /// <summary>
        /// Outside TryRestore, TradeCount, WinCount and LossCount advance only in
        /// RecordTradeResult, while ConsecutiveLosses and NetPnL change only in RecordTradeAt.
        /// </summary>
        public int TradeCount;
        public int WinCount;
        public int LossCount;
        public int ConsecutiveLosses;
        public double NetPnL;

        /// <summary>
        /// Loss streak of the session containing time, or 0 when that session has no entry yet.
        /// </summary>
        public int GetLossCount(DateTime time)
        {
            int count;
            return lossesByKey.TryGetValue(GetSessionKey(time), out count) ? count : 0;
        }

        /// <summary>
        /// The trading day changes at 18:00: a Monday at 18:00 or later belongs to Tuesday, while
        /// earlier times keep their own date.
        /// </summary>
        public static DateTime GetTradingDay(DateTime time)
        {
            return time.TimeOfDay >= new TimeSpan(18, 0, 0) ? time.Date.AddDays(1.0) : time.Date;
        }

        public static string GetSessionKey(DateTime time)
        {
            return MarketSchedule.SessionNameAt(time);
        }

        /// <summary>
        /// Clears all day-scoped state, including Notes and the lockout, only when time falls in a
        /// different trading day than the last reset. currentDay starts at MinValue, so the first
        /// call always resets.
        /// </summary>
        public void ResetIfNewDay(DateTime time)
        {
            DateTime day = GetTradingDay(time);
            if (day == currentDay)
                return;

            currentDay = day;
            TradeCount = 0;
            WinCount = 0;
            LossCount = 0;
            ConsecutiveLosses = 0;
            NetPnL = 0.0;
            tradesByKey.Clear();
            lossesByKey.Clear();
            tradedKeys.Clear();
            Notes.Clear();
            LockoutUntil = DateTime.MinValue;
        }

        /// <summary>
        /// Clears counters and the lockout at once but keeps currentDay and Notes, so a later
        /// ResetIfNewDay on the same trading day does nothing.
        /// </summary>
        public void Reset()
        {
            TradeCount = 0;
            WinCount = 0;
            LossCount = 0;
            ConsecutiveLosses = 0;
            NetPnL = 0.0;
            tradesByKey.Clear();
            lossesByKey.Clear();
            tradedKeys.Clear();
            LockoutUntil = DateTime.MinValue;
        }

        /// <summary>
        /// Builds one string: trading day, the counters, NetPnL, lockout ticks, then per-session
        /// entries. Sessions with trades write key, trade count and loss count, and sessions with
        /// only losses write key and loss count. Separators and formats come from StringResources.
        /// </summary>
        public string Serialize()
        {
            var entries = new List<string>();
            foreach (KeyValuePair<string, int> pair in tradesByKey)
            {
                int losses;
                lossesByKey.TryGetValue(pair.Key, out losses);
                entries.Add(string.Concat(new object[] { pair.Key, StringResources.LA(), pair.Value, StringResources.LA(), losses }));
            }

            foreach (KeyValuePair<string, int> pair in lossesByKey)
            {
                if (!tradesByKey.ContainsKey(pair.Key))
                    entries.Add(pair.Key + StringResources.La() + pair.Value);
            }

            return string.Concat(new object[]
            {
                currentDay.ToString(StringResources.LB(), CultureInfo.InvariantCulture), StringResources.p(),
                TradeCount, StringResources.p(),
                WinCount, StringResources.p(),
                LossCount, StringResources.p(),
                ConsecutiveLosses, StringResources.p(),
                NetPnL.ToString(StringResources.Eo(), CultureInfo.InvariantCulture), StringResources.p(),
                LockoutUntil.Ticks, StringResources.p(),
                string.Join(StringResources.BS(), entries.ToArray())
            });
        }

        /// <summary>
        /// Merges saved state into the current state and reports whether it was applied. Data from
        /// a trading day other than that of now is rejected, and any parse error returns false
        /// through the catch.
        /// </summary>
        public bool TryRestore(string data, DateTime now)
        {
            try
            {
                if (string.IsNullOrEmpty(data))
                    return false;

                // Fields are split on '|'. At least seven are required, and the per-session list
                // in the eighth is optional.
                string[] parts = data.Trim().Split('|');
                if (parts.Length < 7)
                    return false;

                DateTime day = DateTime.ParseExact(parts[0], StringResources.LB(), CultureInfo.InvariantCulture);
                if (day != GetTradingDay(now))
                    return false;

                // Runs the day rollover first, so the merge below starts from today's counters and
                // not a previous day's.
                ResetIfNewDay(now);
                // Each merge keeps the value that blocks sooner: higher counts, the lower NetPnL
                // and the later lockout. Example: an in-memory TradeCount of 2 and a saved 3 give
                // 3.
                TradeCount = Math.Max(TradeCount, int.Parse(parts[1], CultureInfo.InvariantCulture));
                WinCount = Math.Max(WinCount, int.Parse(parts[2], CultureInfo.InvariantCulture));
                LossCount = Math.Max(LossCount, int.Parse(parts[3], CultureInfo.InvariantCulture));
                ConsecutiveLosses = Math.Max(ConsecutiveLosses, int.Parse(parts[4], CultureInfo.InvariantCulture));
                NetPnL = Math.Min(NetPnL, double.Parse(parts[5], CultureInfo.InvariantCulture));

                // The lockout is stored as raw ticks.
                DateTime lockout = new DateTime(long.Parse(parts[6], CultureInfo.InvariantCulture));
                if (lockout > LockoutUntil)
                    LockoutUntil = lockout;

                if (parts.Length > 7 && parts[7].Length > 0)
                {
                    // Each entry is a colon-separated key, trade count and loss count. Entries
                    // with fewer than three fields are skipped.
                    foreach (string entry in parts[7].Split(','))
                    {
                        string[] fields = entry.Split(':');
                        if (fields.Length < 3)
                            continue;

                        int trades = int.Parse(fields[1], CultureInfo.InvariantCulture);
                        int losses = int.Parse(fields[2], CultureInfo.InvariantCulture);

                        int existingTrades;
                        tradesByKey.TryGetValue(fields[0], out existingTrades);
                        tradesByKey[fields[0]] = Math.Max(existingTrades, trades);
                        // Only keys with trades are marked as traded, which feeds the
                        // AllowRepeatSymbol check.
                        if (trades > 0)
                            tradedKeys.Add(fields[0]);

                        int existingLosses;
                        lossesByKey.TryGetValue(fields[0], out existingLosses);
                        lossesByKey[fields[0]] = Math.Max(existingLosses, losses);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public int GetTradeCount(DateTime time)
        {
            int count;
            return tradesByKey.TryGetValue(GetSessionKey(time), out count) ? count : 0;
        }

        /// <summary>
        /// Checks only the direction-independent limits, because direction 0 skips the MaxWins and
        /// MaxLosses tests.
        /// </summary>
        public string GetBlockReason(DateTime time)
        {
            return EvaluateBlock(time, 0);
        }

        /// <summary>
        /// Tests the limits in a fixed order and returns the message for the first one hit, or null
        /// when trading is allowed. Count limits of zero or less are skipped.
        /// </summary>
        public string EvaluateBlock(DateTime time, int direction)
        {
            ResetIfNewDay(time);

            // Math.Abs makes the sign of MaxDailyLoss irrelevant. With the default 250, a NetPnL
            // of -250 already blocks. A MaxDailyLoss of 0 blocks whenever NetPnL is zero or
            // negative.
            if (NetPnL <= -Math.Abs(MaxDailyLoss))
            {
                return StringResources.Lb()
                    + NetPnL.ToString(StringResources.BR(), CultureInfo.InvariantCulture)
                    + StringResources.LC()
                    + Math.Abs(MaxDailyLoss).ToString(StringResources.BR(), CultureInfo.InvariantCulture)
                    + StringResources.Lc();
            }

            // Per-session mode compares the session's own loss streak and trade count with the
            // limits. Otherwise the day-wide streak and TradeCount are compared with the same
            // limits.
            if (TrackPerSession)
            {
                string key = GetSessionKey(time);
                if (MaxConsecutiveLosses > 0 && GetLossCount(time) >= MaxConsecutiveLosses)
                    return string.Concat(new object[] { StringResources.LD(), MaxConsecutiveLosses, StringResources.Ld(), key, StringResources.LE() });
                if (MaxTrades > 0 && GetTradeCount(time) >= MaxTrades)
                    return string.Concat(new object[] { StringResources.Le(), key, StringResources.aM(), MaxTrades, StringResources.aN() });
            }
            else
            {
                if (MaxConsecutiveLosses > 0 && ConsecutiveLosses >= MaxConsecutiveLosses)
                    return MaxConsecutiveLosses + StringResources.LF();
                if (MaxTrades > 0 && TradeCount >= MaxTrades)
                    return StringResources.Lf() + MaxTrades + StringResources.aN();
            }

            // Applied in both modes, so with TrackPerSession on it acts as a second cap on the
            // same per-session count.
            if (MaxTradesPerKey > 0 && GetTradeCount(time) >= MaxTradesPerKey)
                return StringResources.LG() + MaxTradesPerKey + StringResources.aN();

            // A direction above zero is compared with WinCount, and one below zero with LossCount.
            if (direction > 0 && MaxWins > 0 && WinCount >= MaxWins)
                return StringResources.Lg() + MaxWins + StringResources.aN();

            if (direction < 0 && MaxLosses > 0 && LossCount >= MaxLosses)
                return StringResources.LH() + MaxLosses + StringResources.aN();

            // Blocks any further trade in a session that already recorded one.
            if (!AllowRepeatSymbol && tradedKeys.Contains(GetSessionKey(time)))
                return StringResources.Lh();

            // The lockout end is exclusive: at exactly LockoutUntil, trading is allowed again.
            if (time < LockoutUntil)
                return StringResources.LI();

            return null;
        }

        /// <summary>
        /// Passes MinValue as the entry time, which makes RecordTradeAt use time for the session
        /// key.
        /// </summary>
        public void RecordTrade(DateTime time, double pnl, bool startLockout)
        {
            RecordTradeAt(time, pnl, startLockout, DateTime.MinValue);
        }

        /// <summary>
        /// Records a closed trade's P&amp;L. It does not touch TradeCount or tradesByKey, which
        /// advance only through RecordTradeResult.
        /// </summary>
        public void RecordTradeAt(DateTime time, double pnl, bool startLockout, DateTime entryTime)
        {
            ResetIfNewDay(time);
            NetPnL += pnl;

            if (pnl < 0.0)
                ConsecutiveLosses++;
            else if (pnl > 0.0)
                ConsecutiveLosses = 0;

            // The loss streak is charged to the session where the trade was entered, while the
            // traded mark below uses the session of time. Example: a trade entered at 16:50 and
            // closed at 17:10 adds to the 09:30 to 17:00 session's streak but marks the 17:00
            // hour's key.
            string key = GetSessionKey(entryTime == DateTime.MinValue ? time : entryTime);
            int losses;
            lossesByKey.TryGetValue(key, out losses);
            // Per-session losses form a streak: a loss adds one, a win resets it to 0, and a zero
            // P&L leaves the entry unchanged or absent.
            if (pnl < 0.0)
                lossesByKey[key] = losses + 1;
            else if (pnl > 0.0)
                lossesByKey[key] = 0;

            tradedKeys.Add(GetSessionKey(time));

            // Each lockout replaces the previous one and is measured from time. With the default
            // 30 minutes, a trade at 10:00 blocks until 10:30.
            if (startLockout)
                LockoutUntil = time.AddMinutes(LockoutMinutes);
        }

        /// <summary>
        /// Notes is a set, so repeated text is stored once. Null or empty notes are ignored.
        /// </summary>
        public void AddNote(DateTime time, string note)
        {
            ResetIfNewDay(time);
            if (!string.IsNullOrEmpty(note))
                Notes.Add(note);
        }

        public void RecordNeutralTrade(DateTime time)
        {
            RecordTradeResult(time, 0);
        }

        /// <summary>
        /// Counts one trade for the day and for the session of time. A positive result adds a win,
        /// a negative one a loss, and zero counts only the trade.
        /// </summary>
        public void RecordTradeResult(DateTime time, int result)
        {
            ResetIfNewDay(time);
            TradeCount++;

            if (result > 0)
                WinCount++;
            else if (result < 0)
                LossCount++;

            string key = GetSessionKey(time);
            int trades;
            tradesByKey.TryGetValue(key, out trades);
            tradesByKey[key] = trades + 1;
        }

        public int MaxTrades = 3;
        public int MaxConsecutiveLosses = 2;
        public double MaxDailyLoss = 250.0;
        public int LockoutMinutes = 30;
        public bool AllowRepeatSymbol = true;
        public bool TrackPerSession = true;
        /// <summary>
        /// Per-session loss streak, keyed by SessionNameAt.
        /// </summary>
        private readonly Dictionary<string, int> lossesByKey = new Dictionary<string, int>();
        private DateTime currentDay = DateTime.MinValue;
        private readonly Dictionary<string, int> tradesByKey = new Dictionary<string, int>();
        /// <summary>
        /// Sessions in which a trade has closed, used by the AllowRepeatSymbol check.
        /// </summary>
        private readonly HashSet<string> tradedKeys = new HashSet<string>();
        /// <summary>
        /// MinValue means no lockout is active.
        /// </summary>
        public DateTime LockoutUntil = DateTime.MinValue;
        /// <summary>
        /// Free-text notes for the current trading day. Of the methods here, only ResetIfNewDay
        /// clears them.
        /// </summary>
        public readonly HashSet<string> Notes = new HashSet<string>();
    }
}
