/*
 * Produces the same two breakout setups as OpeningRangeBreakout, but a breakout becomes a signal
 * only after confirmation: price must extend beyond the broken level, pull back near it, then
 * close back through it. Each breakout is held as a PendingTrade that Advance moves through its
 * states once per bar, and the opening range and the box each have at most one pending trade at a
 * time. Evaluate also keeps its own smoothed five-minute ATR to size boxes, while the ATR passed
 * in sets the confirmation and retrace distances.
 */
using System;
using System.Collections.Generic;
using App.Protection;
using Resources;
using VelneFenLib;

namespace App.Trading.Zones
{
    /// <summary>
    /// Ruptura de rango de apertura y de cajas con confirmación: ruptura, extensión, retroceso y reanudación.
    /// </summary>
    public sealed class RangeBreakoutV2
    {
        public double Tolerance = 0.25;
        public double MaxRangeAtr = 1d;
        public double MaxDriftAtr = 0.6;
        /// <summary>
        /// Extension beyond the entry, as a multiple of the passed ATR, that confirms a breakout.
        /// </summary>
        public double ConfirmAtrMultiple = 0.3;
        /// <summary>
        /// Scales the passed ATR into a band around the entry: a retrace counts once price comes
        /// within it, and a close more than the band on the wrong side drops the trade.
        /// </summary>
        public double StopAtrFactor = 0.25;
        public int MinWindow = 5;
        public int MaxWindow = 12;
        /// <summary>
        /// Bars a box trade may wait for its retrace; the wait for resumption allows five more.
        /// </summary>
        public int MaxPendingBars = 10;
        /// <summary>
        /// Limits both how long a box stays armed and how long a breakout may wait for its
        /// extension.
        /// </summary>
        public int MaxBarsArmed = 30;
        public TimeSpan RangeStart = new TimeSpan(9, 30, 0);
        public TimeSpan RangeEnd = new TimeSpan(9, 35, 0);
        public TimeSpan EntryCutoff = new TimeSpan(10, 30, 0);
        public TimeSpan SessionEnd = new TimeSpan(15, 30, 0);
        public readonly List<string> Messages = new List<string>();

        private DateTime currentDate = DateTime.MinValue;
        private double rangeHigh = double.NaN;
        private double rangeLow = double.NaN;
        private bool rangeComplete;
        /// <summary>
        /// Opening-range signals already issued today without a note; any later one is flagged.
        /// </summary>
        private int confirmedCount;
        private int breakoutCount;
        private int firstDirection;
        private PendingTrade rangeTrade;
        private PendingTrade boxTrade;
        private readonly List<double[]> recentBars = new List<double[]>();
        private bool boxArmed;
        private double boxHigh;
        private double boxLow;
        private int barsSinceArmed;
        private int boxBars;

        /// <summary>
        /// Unlike the day state, the five-minute ATR and bucket fields survive the daily reset and
        /// carry across days.
        /// </summary>
        private double fiveMinuteAtr = double.NaN;
        private double previousClose = double.NaN;
        private DateTime bucketStart = DateTime.MinValue;
        private double bucketOpen;
        private double bucketHigh;
        private double bucketLow;
        private double bucketClose;
        private int bucketBars;

        /// <summary>
        /// Groups bars into five-minute buckets keyed by the time one minute earlier, so bars
        /// stamped 9:31 to 9:35 share the 9:30 bucket; a bar whose minute is a multiple of five
        /// closes the bucket.
        /// </summary>
        private void UpdateFiveMinuteAtr(DateTime time, double open, double high, double low, double close)
        {
            DateTime bucket = time.AddMinutes(-1d);
            bucket = new DateTime(bucket.Year, bucket.Month, bucket.Day, bucket.Hour, bucket.Minute - bucket.Minute % 5, 0);
            if (bucket != bucketStart)
            {
                bucketStart = bucket;
                bucketOpen = open;
                bucketHigh = high;
                bucketLow = low;
                bucketBars = 0;
            }
            bucketHigh = Math.Max(bucketHigh, high);
            bucketLow = Math.Min(bucketLow, low);
            bucketClose = close;
            bucketBars++;
            if (time.Minute % 5 == 0)
            {
                // True range against the previous bucket's close: high 105, low 103 and previous
                // close 101 give max(2, 4, 2) = 4.
                double trueRange = double.IsNaN(previousClose)
                    ? bucketHigh - bucketLow
                    : Math.Max(bucketHigh - bucketLow, Math.Max(Math.Abs(bucketHigh - previousClose), Math.Abs(bucketLow - previousClose)));
                // The first closed bucket seeds the average; after that, a prior value of 3 and a
                // true range of 4 give (39 + 4) / 14 ≈ 3.07.
                fiveMinuteAtr = double.IsNaN(fiveMinuteAtr) ? trueRange : (fiveMinuteAtr * 13d + trueRange) / 14d;
                previousClose = bucketClose;
            }
        }

        public List<OpeningRangeBreakout.Signal> Evaluate(DateTime time, double open, double high, double low, double close, double atr)
        {
            List<OpeningRangeBreakout.Signal> signals = new List<OpeningRangeBreakout.Signal>();
            Messages.Clear();
            if (atr <= 0d || double.IsNaN(atr)) atr = 4d * Tolerance;
            UpdateFiveMinuteAtr(time, open, high, low, close);

            TimeSpan timeOfDay = time.TimeOfDay;
            if (time.Date != currentDate && timeOfDay > RangeStart)
            {
                currentDate = time.Date;
                rangeHigh = rangeLow = double.NaN;
                rangeComplete = false;
                confirmedCount = 0;
                breakoutCount = 0;
                rangeTrade = null;
                boxTrade = null;
                recentBars.Clear();
                boxArmed = false;
            }
            if (time.Date != currentDate) return signals;

            // With the default factor of 0.25 and an ATR of 4, the band is 1.
            double retraceBand = StopAtrFactor * atr;

            if (timeOfDay > RangeStart && timeOfDay <= RangeEnd)
            {
                rangeHigh = double.IsNaN(rangeHigh) ? high : Math.Max(rangeHigh, high);
                rangeLow = double.IsNaN(rangeLow) ? low : Math.Min(rangeLow, low);
                if (timeOfDay == RangeEnd) rangeComplete = true;
                return signals;
            }

            // After EntryCutoff this block is skipped, so a range trade that is still pending
            // stops advancing until the daily reset.
            if (rangeComplete && timeOfDay <= EntryCutoff)
            {
                // A new attempt needs no pending trade and at most one earlier attempt; a second
                // attempt must go against the first direction and is marked as a repeat.
                if (rangeTrade == null && breakoutCount <= 1)
                {
                    int direction = close > rangeHigh + Tolerance ? 1 : close < rangeLow - Tolerance ? -1 : 0;
                    if (direction != 0 && (breakoutCount == 0 || direction != firstDirection))
                    {
                        rangeTrade = new PendingTrade
                        {
                            Direction = direction,
                            State = 1,
                            EntryPrice = direction > 0 ? rangeHigh : rangeLow,
                            Extreme = close,
                            IsRepeatEntry = breakoutCount != 0,
                            Description = StringResources.ahK() + MarketMath.FormatPrice(direction > 0 ? rangeHigh : rangeLow)
                        };
                        if (breakoutCount == 0) firstDirection = direction;
                        breakoutCount++;
                        Messages.Add(StringResources.ahk() + (direction > 0 ? StringResources.ahl() : StringResources.ahL()) + StringResources.gx()
                            + MarketMath.FormatPrice(rangeTrade.EntryPrice) + StringResources.ahM());
                    }
                }

                // Advance also runs on the bar that created the trade, so that bar's high or low
                // can already confirm it; int.MaxValue removes the retrace timeout for range
                // trades.
                OpeningRangeBreakout.Signal rangeSignal = Advance(rangeTrade, MpSetupKind.S12V2, time, open, high, low, close, atr, retraceBand, int.MaxValue);
                if (rangeSignal != null)
                {
                    // Only the first unflagged signal of a day is counted; a repeat entry or any
                    // later signal gets the note instead.
                    if (rangeTrade.IsRepeatEntry || confirmedCount >= 1) rangeSignal.Note = StringResources.ahm();
                    else confirmedCount++;
                    signals.Add(rangeSignal);
                    rangeTrade = null;
                }
                else if (rangeTrade != null && rangeTrade.State < 0)
                {
                    // Dropping a discarded trade lets a second, opposite attempt start on a later
                    // bar if one is still allowed.
                    rangeTrade = null;
                }
            }

            if (timeOfDay <= RangeEnd || timeOfDay > SessionEnd)
            {
                if (timeOfDay > SessionEnd)
                {
                    boxArmed = false;
                    recentBars.Clear();
                    boxTrade = null;
                }
                return signals;
            }

            // While a box trade is pending it owns the bar: no arming, breakout check or window
            // update happens until it signals or is discarded, and a discard lets this same bar
            // continue below.
            if (boxTrade != null)
            {
                OpeningRangeBreakout.Signal boxSignal = Advance(boxTrade, MpSetupKind.S11V2, time, open, high, low, close, atr, retraceBand, MaxPendingBars);
                if (boxSignal != null)
                {
                    signals.Add(boxSignal);
                    boxTrade = null;
                    return signals;
                }
                if (boxTrade.State < 0) boxTrade = null;
                else return signals;
            }

            if (boxArmed)
            {
                barsSinceArmed++;
                int direction = close > boxHigh + Tolerance ? 1 : close < boxLow - Tolerance ? -1 : 0;
                // A box breakout only opens a pending trade; unlike the range trade, its first
                // Advance comes on the next bar because this path returns.
                if (direction != 0)
                {
                    boxTrade = new PendingTrade
                    {
                        Direction = direction,
                        State = 1,
                        EntryPrice = direction > 0 ? boxHigh : boxLow,
                        Extreme = close,
                        Description = StringResources.qq() + MarketMath.FormatPrice(boxLow) + StringResources.dr() + MarketMath.FormatPrice(boxHigh)
                            + StringResources.aM() + boxBars + StringResources.bB()
                    };
                    boxArmed = false;
                    recentBars.Clear();
                    Messages.Add(StringResources.ahN() + (direction > 0 ? StringResources.ahl() : StringResources.ahL()) + StringResources.ahn()
                        + boxTrade.Description + StringResources.ahO());
                    return signals;
                }
                // After expiry the bar still enters the window below and may arm a new box at
                // once.
                if (barsSinceArmed > MaxBarsArmed) boxArmed = false;
            }

            recentBars.Add(new double[] { open, high, low, close });
            if (recentBars.Count > MaxWindow) recentBars.RemoveAt(0);

            // No box is searched for until the first five-minute bucket has closed; the height cap
            // uses that ATR, so a value of 3 with MaxRangeAtr 1 allows a box up to 3 tall.
            if (!double.IsNaN(fiveMinuteAtr))
            {
                for (int length = Math.Min(MaxWindow, recentBars.Count); length >= MinWindow; length--)
                {
                    int start = recentBars.Count - length;
                    double top = double.MinValue;
                    double bottom = double.MaxValue;
                    for (int i = start; i < recentBars.Count; i++)
                    {
                        top = Math.Max(top, recentBars[i][1]);
                        bottom = Math.Min(bottom, recentBars[i][2]);
                    }
                    double height = top - bottom;
                    if (height <= 0d || height > MaxRangeAtr * fiveMinuteAtr
                        || Math.Abs(recentBars[recentBars.Count - 1][3] - recentBars[start][0]) > MaxDriftAtr * height) continue;

                    // Only a fresh arming is announced; an armed box is refreshed silently.
                    if (!boxArmed)
                    {
                        Messages.Add(StringResources.aho() + MarketMath.FormatPrice(bottom) + StringResources.dr() + MarketMath.FormatPrice(top)
                            + StringResources.aM() + length + StringResources.ahg() + MarketMath.FormatPrice(height) + StringResources.ahP());
                    }
                    boxArmed = true;
                    boxHigh = top;
                    boxLow = bottom;
                    barsSinceArmed = 0;
                    boxBars = length;
                    break;
                }
            }
            return signals;
        }

        /// <summary>Estados: 1 ruptura pendiente de extensión, 2 esperando retroceso, 3 esperando reanudación, -1 descartada.</summary>
        private OpeningRangeBreakout.Signal Advance(PendingTrade trade, MpSetupKind kind, DateTime time, double open, double high, double low, double close, double atr, double band, int maxBars)
        {
            // Returns a signal only on the bar where the trade resumes; otherwise it returns null,
            // and the trade's State tells the caller whether it is still pending or was discarded
            // (-1).
            if (trade == null) return null;
            int direction = trade.Direction;
            // Counts bars in the current state; the count is reset only on the move to state 2.
            trade.BarsInState++;

            if (trade.State == 1)
            {
                trade.Extreme = direction > 0 ? Math.Max(trade.Extreme, high) : Math.Min(trade.Extreme, low);
                // Example, long from 104 with ATR 4: confirmation needs a high of at least 105.2,
                // while a close below 103 drops the trade first.
                if ((trade.Extreme - trade.EntryPrice) * direction >= ConfirmAtrMultiple * atr)
                {
                    trade.State = 2;
                    trade.BarsInState = 0;
                }
                else if ((trade.EntryPrice - close) * direction > band || trade.BarsInState > MaxBarsArmed)
                {
                    trade.State = -1;
                }
                return null;
            }

            if (trade.State == 2)
            {
                trade.Extreme = direction > 0 ? Math.Max(trade.Extreme, high) : Math.Min(trade.Extreme, low);
                // maxBars is MaxPendingBars for box trades and unbounded for range trades.
                if (trade.BarsInState > maxBars)
                {
                    trade.State = -1;
                    return null;
                }
                // A long has retraced once its low reaches entry plus band, which is 105 for an
                // entry of 104 and a band of 1.
                bool retraced = direction > 0 ? low <= trade.EntryPrice + band : high >= trade.EntryPrice - band;
                if (!retraced) return null;
                // There is no return here: the same bar is tested at once as state 3, and
                // BarsInState carries on from state 2, so the state-3 limit counts from
                // confirmation.
                trade.State = 3;
                trade.RetraceExtreme = direction > 0 ? low : high;
            }

            if (trade.State == 3)
            {
                trade.RetraceExtreme = direction > 0 ? Math.Min(trade.RetraceExtreme, low) : Math.Max(trade.RetraceExtreme, high);
                if ((trade.EntryPrice - close) * direction > band)
                {
                    trade.State = -1;
                    return null;
                }
                // Resumption needs a bar that closes in the trade's direction and on the breakout
                // side of the entry.
                bool resumed = (close - open) * direction > 0d && (close - trade.EntryPrice) * direction > 0d;
                if (!resumed)
                {
                    // Widened to long so that int.MaxValue + 5 cannot overflow for range trades.
                    if (trade.BarsInState > (long)maxBars + 5) trade.State = -1;
                    return null;
                }
                // The stop sits 2 × Tolerance beyond the deepest retrace, so a long that dipped to
                // 103.5 gets a stop of 103.0.
                return new OpeningRangeBreakout.Signal
                {
                    Kind = kind,
                    Direction = direction,
                    EntryPrice = trade.EntryPrice,
                    StopPrice = trade.RetraceExtreme - direction * 2 * Tolerance,
                    TriggerPrice = close,
                    Id = kind + StringResources.Ba() + time.Ticks,
                    Reason = StringResources.ahp() + trade.Description + StringResources.ahQ() + MarketMath.FormatPrice(trade.RetraceExtreme)
                        + StringResources.ahq() + MarketMath.FormatPrice(close)
                };
            }
            return null;
        }

        /// <summary>
        /// Mutable progress of one breakout; Direction is +1 or -1, and Extreme tracks the furthest
        /// price reached in that direction.
        /// </summary>
        private sealed class PendingTrade
        {
            public int Direction;
            public int State;
            public int BarsInState;
            public double EntryPrice;
            public double Extreme;
            public double RetraceExtreme;
            public double Buffer;
            public bool IsRepeatEntry;
            public string Description = StringResources.B();
        }
    }
}
