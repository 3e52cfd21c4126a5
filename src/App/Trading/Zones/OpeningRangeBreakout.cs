/*
 * Turns a stream of bars, one per Evaluate call, into breakout signals for two setups. During the
 * opening window it records the high and low, then signals when a close clears that range by
 * Tolerance, at most once per side before EntryCutoff. Through the session it also looks for a
 * tight consolidation box in the latest bars, arms it, and signals when a later close leaves it.
 * All state lives in instance fields that reset on the first bar of each new date, so bars must
 * arrive in time order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Protection;
using Resources;
using VelneFenLib;

namespace App.Trading.Zones
{
    /// <summary>
    /// Ruptura del rango de apertura y ruptura de cajas de consolidación durante la sesión.
    /// </summary>
    public sealed class OpeningRangeBreakout
    {
        /// <summary>
        /// Price buffer that a close must clear beyond a boundary; stops sit twice this beyond the
        /// opposite boundary, and four times it replaces a missing ATR.
        /// </summary>
        public double Tolerance = 0.25;
        public double MaxRangeAtr = 0.6;
        /// <summary>
        /// Measured against box height, not ATR: the last close may sit at most this fraction of
        /// the height away from the window's first open.
        /// </summary>
        public double MaxDriftAtr = 0.6;
        public double BreakoutAtrMultiple = 1d;
        public int MinWindow = 5;
        public int MaxWindow = 12;
        public int MaxBarsArmed = 30;
        public TimeSpan RangeStart = new TimeSpan(9, 30, 0);
        /// <summary>
        /// Bar times are compared by time of day; the opening range takes bars after RangeStart up
        /// to and including RangeEnd.
        /// </summary>
        public TimeSpan RangeEnd = new TimeSpan(9, 35, 0);
        public TimeSpan EntryCutoff = new TimeSpan(10, 30, 0);
        public TimeSpan SessionEnd = new TimeSpan(15, 30, 0);
        /// <summary>
        /// Cleared at the start of every Evaluate, so it only holds notes from the latest bar.
        /// </summary>
        public readonly List<string> Messages = new List<string>();

        private DateTime currentDate = DateTime.MinValue;
        private double rangeHigh = double.NaN;
        private double rangeLow = double.NaN;
        private bool rangeComplete;
        private int breakoutCount;
        private int firstDirection;
        /// <summary>
        /// Each entry is {open, high, low, close}; only the newest MaxWindow bars are kept.
        /// </summary>
        private readonly List<double[]> recentBars = new List<double[]>();
        private bool boxArmed;
        private double boxHigh;
        private double boxLow;
        private int barsSinceArmed;
        private int boxBars;
        private int boxCount;
        private DateTime boxTime;

        public List<Signal> Evaluate(DateTime time, double open, double high, double low, double close, double atr)
        {
            List<Signal> signals = new List<Signal>();
            Messages.Clear();
            // With the default Tolerance of 0.25, a missing or non-positive ATR becomes 1.
            if (atr <= 0d || double.IsNaN(atr)) atr = 4d * Tolerance;

            TimeSpan timeOfDay = time.TimeOfDay;
            // A new day starts only on its first bar after RangeStart; earlier bars of that date
            // reach the return below and change nothing. boxCount is not reset here and keeps
            // counting across days.
            if (time.Date != currentDate && timeOfDay > RangeStart)
            {
                currentDate = time.Date;
                rangeHigh = double.NaN;
                rangeLow = double.NaN;
                rangeComplete = false;
                breakoutCount = 0;
                firstDirection = 0;
                recentBars.Clear();
                boxArmed = false;
            }
            if (time.Date != currentDate) return signals;

            if (timeOfDay > RangeStart && timeOfDay <= RangeEnd)
            {
                rangeHigh = double.IsNaN(rangeHigh) ? high : Math.Max(rangeHigh, high);
                rangeLow = double.IsNaN(rangeLow) ? low : Math.Min(rangeLow, low);
                // The range completes only on a bar stamped exactly at RangeEnd; a day without
                // such a bar gets no opening-range signals.
                if (timeOfDay == RangeEnd)
                {
                    rangeComplete = true;
                    Messages.Add(StringResources.aHY() + MarketMath.FormatPrice(rangeLow) + StringResources.dr() + MarketMath.FormatPrice(rangeHigh));
                }
                return signals;
            }

            if (rangeComplete && timeOfDay > RangeEnd && timeOfDay <= EntryCutoff && breakoutCount < 2)
            {
                // Example: range 100–104 with Tolerance 0.25; a close of 104.5 is above 104.25, so
                // the signal is long with entry 104 and stop 99.5.
                int direction = close > rangeHigh + Tolerance ? 1 : close < rangeLow - Tolerance ? -1 : 0;
                // firstDirection is 0 until the first breakout, so either side may fire first;
                // afterwards only the opposite side can, giving at most one signal per side.
                if (direction != 0 && direction != firstDirection)
                {
                    Signal signal = new Signal
                    {
                        Kind = MpSetupKind.S12,
                        Direction = direction,
                        EntryPrice = direction > 0 ? rangeHigh : rangeLow,
                        StopPrice = direction > 0 ? rangeLow - 2d * Tolerance : rangeHigh + 2d * Tolerance,
                        TriggerPrice = close,
                        Id = StringResources.aHy() + time.Ticks,
                        Reason = StringResources.aHZ() + (direction > 0 ? StringResources.ahA() : StringResources.aHz()) + StringResources.aha()
                            + MarketMath.FormatPrice(direction > 0 ? rangeHigh : rangeLow) + StringResources.ahB() + MarketMath.FormatPrice(close)
                    };
                    if (breakoutCount == 1) signal.Note = StringResources.ahb();
                    breakoutCount++;
                    if (firstDirection == 0) firstDirection = direction;
                    signals.Add(signal);
                }
            }

            // Box logic runs only after RangeEnd and up to SessionEnd; past SessionEnd any box and
            // the bar window are discarded.
            if (timeOfDay <= RangeEnd || timeOfDay > SessionEnd)
            {
                if (timeOfDay > SessionEnd)
                {
                    boxArmed = false;
                    recentBars.Clear();
                }
                return signals;
            }

            bool triggered = false;
            if (boxArmed)
            {
                barsSinceArmed++;
                int direction = close > boxHigh + Tolerance ? 1 : close < boxLow - Tolerance ? -1 : 0;
                if (direction != 0)
                {
                    double entry = direction > 0 ? boxHigh : boxLow;
                    Signal signal = new Signal
                    {
                        Kind = MpSetupKind.S11,
                        Direction = direction,
                        EntryPrice = entry,
                        StopPrice = direction > 0 ? boxLow - 2d * Tolerance : boxHigh + 2d * Tolerance,
                        TriggerPrice = close,
                        Id = StringResources.ahC() + boxCount + StringResources.Ba() + time.Ticks,
                        Reason = StringResources.ahc() + MarketMath.FormatPrice(boxLow) + StringResources.dr() + MarketMath.FormatPrice(boxHigh)
                            + StringResources.aM() + boxBars + StringResources.ahD()
                            + boxTime.ToString(StringResources.IF(), CultureInfo.InvariantCulture)
                            + StringResources.ahd() + MarketMath.FormatPrice(close)
                    };
                    // Flags a chased entry: with ATR 4 and a multiple of 1, a close more than 4
                    // beyond the box edge gets the note.
                    if (Math.Abs(close - entry) > BreakoutAtrMultiple * atr)
                    {
                        signal.Note = StringResources.ahE() + MarketMath.FormatPrice(Math.Abs(close - entry)) + StringResources.ahe();
                    }
                    signals.Add(signal);
                    boxArmed = false;
                    recentBars.Clear();
                    triggered = true;
                }
                else if (barsSinceArmed > MaxBarsArmed)
                {
                    // Expiry happens on the first bar past MaxBarsArmed, which is the 31st bar
                    // with the default of 30.
                    boxArmed = false;
                    Messages.Add(StringResources.ahF() + MarketMath.FormatPrice(boxLow) + StringResources.dr() + MarketMath.FormatPrice(boxHigh) + StringResources.ahf());
                }
            }
            // A breakout bar is not added to the window, so the next box is built only from later
            // bars.
            if (triggered) return signals;

            recentBars.Add(new double[] { open, high, low, close });
            if (recentBars.Count > MaxWindow) recentBars.RemoveAt(0);

            // Tries the longest window first and stops at the first one that fits, so the widest
            // qualifying box wins.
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
                // Example with ATR 4: height must be positive and at most 2.4; for a height of 2,
                // the drift from the window's first open to the last close may be at most 1.2.
                if (height <= 0d || height > MaxRangeAtr * atr
                    || Math.Abs(recentBars[recentBars.Count - 1][3] - recentBars[start][0]) > MaxDriftAtr * height) continue;

                // An already armed box is refreshed with the new bounds and its bar counter
                // restarted, with no message and no new box number.
                bool newlyArmed = !boxArmed;
                boxArmed = true;
                boxHigh = top;
                boxLow = bottom;
                barsSinceArmed = 0;
                boxBars = length;
                boxTime = time;
                if (newlyArmed)
                {
                    boxCount++;
                    Messages.Add(StringResources.ahG() + MarketMath.FormatPrice(bottom) + StringResources.dr() + MarketMath.FormatPrice(top)
                        + StringResources.aM() + length + StringResources.ahg() + MarketMath.FormatPrice(height) + StringResources.ahH());
                }
                break;
            }
            return signals;
        }

        public string Describe()
        {
            string boxText = boxArmed
                ? StringResources.ahI() + MarketMath.FormatPrice(boxLow) + StringResources.dr() + MarketMath.FormatPrice(boxHigh)
                    + StringResources.aM() + barsSinceArmed + StringResources.bi() + MaxBarsArmed + StringResources.aN()
                : StringResources.ahh();
            string rangeText = rangeComplete
                ? StringResources.ahJ() + MarketMath.FormatPrice(rangeLow) + StringResources.dr() + MarketMath.FormatPrice(rangeHigh)
                    + (breakoutCount > 0 ? StringResources.a() + breakoutCount + StringResources.ahj() : StringResources.B())
                : StringResources.ahi();
            return boxText + StringResources.a() + rangeText;
        }

        /// <summary>
        /// One trade proposal: Direction is +1 for long and -1 for short, EntryPrice is the broken
        /// boundary, and TriggerPrice is the close that broke it.
        /// </summary>
        public sealed class Signal
        {
            public MpSetupKind Kind;
            public int Direction;
            public double EntryPrice;
            public double StopPrice;
            public double TriggerPrice;
            public string Note = StringResources.B();
            public string Reason = StringResources.B();
            public string Id = StringResources.B();
        }
    }
}
