/*
 * Turns a stream of intraday bars into up to three entry signals per day, and each leg fires at
 * most once. Process expects one call per bar in time order. The first session bar of a new date
 * clears all per-day state and sets the opening range, and bars two to five widen a second range.
 * The first leg fires on a close beyond the opening range and the second on a close beyond the
 * wider range from bar six on. ProcessThirdLeg runs a phase machine of breakout, full separation,
 * pullback and renewed close, and CreateSignal builds every signal while Log feeds both message
 * lists.
 */
using System;
using System.Collections.Generic;
using Resources;
using VelneFenLib;


namespace App.Protection
{
    public sealed class Signal
    {
        /// <summary>
        /// Distance between EntryPrice and ExitPrice. CreateSignal puts the stop in ExitPrice, so
        /// entry 100 with stop 99 gives 1.
        /// </summary>
        public double RiskPts
        {
            get { return Math.Abs(EntryPrice - ExitPrice); }
        }
        public MpOsKind Kind;
        public int Direction;
        public DateTime Time;
        public double EntryPrice;
        public double ExitPrice;
        public double Target;
        public double StopPrice;
        public double HighWater;
        public double LowWater;
        public string EntryText = StringResources.B();
        public string ExitText = StringResources.B();
    }
    public sealed class SignalEngine
    {
        /// <summary>
        /// Smallest entry-to-stop distance CreateSignal accepts. A breakout with less risk yields
        /// no signal, but its leg still counts as used.
        /// </summary>
        public double MinGap = 0.25;
        /// <summary>
        /// Bars at or before OpenTime or after CloseTime are ignored. With these defaults a bar
        /// stamped 09:30 is skipped and one stamped 16:00 is processed.
        /// </summary>
        public TimeSpan OpenTime = new TimeSpan(9, 30, 0);
        public TimeSpan CloseTime = new TimeSpan(16, 0, 0);
        /// <summary>
        /// After CutoffTime the third leg takes no new breakouts and only winds down.
        /// </summary>
        public TimeSpan CutoffTime = new TimeSpan(11, 30, 0);
        /// <summary>
        /// When set, the second leg's stop is the far side of the opening range instead of the
        /// breakout bar's own extreme.
        /// </summary>
        public bool SecondLegArmed;
        public bool EnableFirstLeg = true;
        public bool EnableSecondLeg = true;
        public bool EnableThirdLeg = true;
        /// <summary>
        /// Session bars seen today: 1 is the opening bar, 2 to 5 build the wider range, and from 6
        /// on the second leg may fire.
        /// </summary>
        private int barCount;
        private DateTime currentDate = DateTime.MinValue;
        public double OpeningHigh = double.NaN;
        public double OpeningLow = double.NaN;
        public double RangeHigh = double.NaN;
        private bool firstLegDone;
        public double RangeLow = double.NaN;
        private bool secondLegDone;
        public string Status = StringResources.B();
        private bool thirdLegDone;
        /// <summary>
        /// Third-leg phase: 0 no breakout, 1 broken out, 2 a whole bar cleared the opening range, 4
        /// pulled back into it, 5 entry attempted, 6 past cutoff awaiting a touch, 9 ended.
        /// </summary>
        public int phase;
        public int lastDirection;
        /// <summary>
        /// Messages holds only the current Process call's lines, while DayMessages keeps every line
        /// since the date changed.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        public readonly List<string> DayMessages = new List<string>();
        public string LegOneStatus = StringResources.B();
        public string LegTwoStatus = StringResources.B();
        public string LegThreeStatus = StringResources.B();
        public int flipCount;
        public static string DescribeKind(MpOsKind kind)
        {
            switch (kind)
            {
                case MpOsKind.E2: return StringResources.Sf();
                case MpOsKind.E1: return StringResources.SG();
            }
            return StringResources.SF();
        }
        private void Log(DateTime time, string text)
        {
            string line = time.ToString(StringResources.IF()) + StringResources.Bs() + text;
            Messages.Add(line);
            DayMessages.Add(line);
        }
        public static string Describe(MpOsKind kind, DateTime time, int direction)
        {
            return DescribeKind(kind) + StringResources.Bb() + time.ToString(StringResources.mW()) + StringResources.Bb() + (direction > 0 ? StringResources.bD() : StringResources.bc());
        }
        private Signal CreateSignal(MpOsKind kind, DateTime time, int direction, double entry, double stop, double multiple)
        {
            // The target sits multiple risks away in the trade direction. A long at 100 with stop
            // 99 and multiple 3 targets 103, while a gap of 0.2 under MinGap 0.25 returns null.
            double risk = Math.Abs(entry - stop);
            if (risk < MinGap) return null;
            Signal signal = new Signal();
            signal.Kind = kind;
            signal.Direction = direction;
            signal.Time = time;
            signal.EntryPrice = entry;
            signal.ExitPrice = stop;
            signal.StopPrice = multiple;
            signal.Target = entry + direction * risk * multiple;
            // E2 signals carry the wider five-bar range as their band; all other kinds carry the
            // opening range.
            signal.HighWater = kind == MpOsKind.E2 ? RangeHigh : OpeningHigh;
            signal.LowWater = kind == MpOsKind.E2 ? RangeLow : OpeningLow;
            signal.EntryText = Describe(kind, time, direction);
            signal.ExitText = DescribeKind(kind);
            return signal;
        }
        public List<Signal> Process(DateTime time, double open, double high, double low, double close)
        {
            List<Signal> signals = new List<Signal>();
            // Cleared before the time filter, so Messages reflects only this bar even when the bar
            // is then ignored.
            Messages.Clear();
            TimeSpan timeOfDay = time.TimeOfDay;
            if (timeOfDay <= OpenTime || timeOfDay > CloseTime) return signals;
            // Runs on the first session bar of a new date and resets every per-day field. The
            // enable flags, SecondLegArmed and the time settings survive.
            if (time.Date != currentDate)
            {
                currentDate = time.Date;
                barCount = 0;
                OpeningHigh = OpeningLow = RangeHigh = RangeLow = double.NaN;
                firstLegDone = secondLegDone = thirdLegDone = false;
                phase = 0;
                lastDirection = 0;
                Status = StringResources.B();
                flipCount = 0;
                DayMessages.Clear();
                LegOneStatus = LegTwoStatus = LegThreeStatus = StringResources.B();
            }
            barCount++;
            // The opening bar seeds both ranges and returns before any leg is checked, so it can
            // never produce a signal.
            if (barCount == 1)
            {
                OpeningHigh = high;
                OpeningLow = low;
                RangeHigh = high;
                RangeLow = low;
                Log(time, StringResources.Sg() + OpeningLow.ToString(StringResources.Bq()) + StringResources.dr() + OpeningHigh.ToString(StringResources.Bq()));
                LegOneStatus = StringResources.SH();
                LegTwoStatus = StringResources.Sh();
                LegThreeStatus = StringResources.SI();
                return signals;
            }
            // The range widens before the leg checks below, so a bar in this span can also fire
            // the first leg against the unchanged opening range.
            if (barCount <= 5)
            {
                RangeHigh = Math.Max(RangeHigh, high);
                RangeLow = Math.Min(RangeLow, low);
                LegTwoStatus = StringResources.Si() + barCount + StringResources.SJ();
                if (barCount == 5)
                {
                    Log(time, StringResources.Sj() + RangeLow.ToString(StringResources.Bq()) + StringResources.dr() + RangeHigh.ToString(StringResources.Bq()));
                    LegTwoStatus = StringResources.SK();
                }
            }
            if (EnableFirstLeg && !firstLegDone)
            {
                int direction = close > OpeningHigh ? 1 : close < OpeningLow ? -1 : 0;
                if (direction != 0)
                {
                    // Marked done before the risk check, so a breakout with too little risk still
                    // uses up the first leg for the day.
                    firstLegDone = true;
                    // A long stops at the bar's low and a short at its high, aiming three risks
                    // out.
                    Signal signal = CreateSignal(MpOsKind.E1, time, direction, close, direction > 0 ? low : high, 3.00);
                    if (signal != null)
                    {
                        signals.Add(signal);
                        Log(time, StringResources.Sk() + (direction > 0 ? StringResources.bD() : StringResources.bc()));
                        LegOneStatus = (direction > 0 ? StringResources.Sl() : StringResources.SL()) + StringResources.KS();
                    }
                    else
                    {
                        Log(time, StringResources.SM());
                        LegOneStatus = StringResources.Sm();
                    }
                }
            }
            // Starts at bar 6, so the range tested is the final one built from bars 1 to 5.
            if (EnableSecondLeg && !secondLegDone && barCount >= 6)
            {
                int direction = close > RangeHigh ? 1 : close < RangeLow ? -1 : 0;
                if (direction != 0)
                {
                    secondLegDone = true;
                    // With SecondLegArmed a long stops at OpeningLow. For example, close 102 and
                    // OpeningLow 99 give risk 3 and, at two risks, a target of 108.
                    Signal signal = CreateSignal(MpOsKind.E2, time, direction, close, SecondLegArmed ? direction > 0 ? OpeningLow : OpeningHigh : direction > 0 ? low : high, 2.00);
                    if (signal != null)
                    {
                        signals.Add(signal);
                        Log(time, StringResources.SN() + (direction > 0 ? StringResources.bD() : StringResources.bc()));
                        LegTwoStatus = (direction > 0 ? StringResources.Sl() : StringResources.SL()) + StringResources.KS();
                    }
                    else
                    {
                        Log(time, StringResources.Sn());
                        LegTwoStatus = StringResources.Sm();
                    }
                }
            }
            if (EnableThirdLeg && !thirdLegDone) ProcessThirdLeg(time, open, high, low, close, signals);
            return signals;
        }
        private void ProcessThirdLeg(DateTime time, double open, double high, double low, double close, List<Signal> signals)
        {
            TimeSpan timeOfDay = time.TimeOfDay;
            int direction = lastDirection;
            // Past the cutoff no new breakout is taken. With no side the leg ends, phases 1 and 2
            // move to 6, phase 4 ends the leg, and phase 6 finishes without a signal once price
            // touches the opening range.
            if (timeOfDay > CutoffTime)
            {
                if (direction == 0) { EndThirdLeg(time, StringResources.SO()); return; }
                if (phase == 1 || phase == 2) { phase = 6; Status = StringResources.So(); Log(time, StringResources.SP()); LegThreeStatus = StringResources.Sp(); }
                else if (phase == 4) { EndThirdLeg(time, StringResources.SQ()); return; }
                // Runs in the same call that set phase 6, so a bar that both passes the cutoff and
                // touches the range finishes the leg at once. For a long, the touch is a low at or
                // below OpeningHigh.
                if (phase == 6 && (direction > 0 ? low <= OpeningHigh : high >= OpeningLow)) { Status = StringResources.Sq(); Log(time, StringResources.SR()); thirdLegDone = true; }
                return;
            }
            // A close outside the opening range on a side other than the known one restarts the
            // sequence at phase 1. A repeat close on the same side falls through to the phase
            // checks.
            int breakDirection = close > OpeningHigh ? 1 : close < OpeningLow ? -1 : 0;
            if (breakDirection != 0 && breakDirection != direction)
            {
                // Only a reversal of an existing side counts as a flip; the day's first breakout
                // does not.
                if (direction != 0) { flipCount++; Log(time, StringResources.Sr()); }
                Log(time, breakDirection > 0 ? StringResources.Ss() : StringResources.SS()); Log(time, breakDirection > 0 ? StringResources.St() : StringResources.ST());
                lastDirection = breakDirection; phase = 1; LegThreeStatus = (flipCount > 0 ? StringResources.SU() : StringResources.B()) + (breakDirection > 0 ? StringResources.SV() : StringResources.Su()) + StringResources.Sv();
                return;
            }
            if (direction == 0) return;
            string sideText = direction > 0 ? StringResources.SV() : StringResources.Su();
            // Phase 2 needs a whole bar beyond the range, for a long a low above OpeningHigh, not
            // just a close.
            if (phase == 1 && (direction > 0 ? low > OpeningHigh : high < OpeningLow)) { phase = 2; Log(time, StringResources.SW()); LegThreeStatus = sideText + StringResources.Sw(); return; }
            if (phase == 2 && (direction > 0 ? low <= OpeningHigh : high >= OpeningLow)) { phase = 4; Log(time, StringResources.SX()); Log(time, StringResources.Sx()); Log(time, StringResources.SY()); LegThreeStatus = sideText + StringResources.Sy(); return; }
            // A fresh close beyond the range after the pullback attempts the E3A entry at three
            // risks. The leg is finished whether or not CreateSignal accepts the risk.
            if (phase == 4 && (direction > 0 ? close > OpeningHigh : close < OpeningLow))
            {
                Signal signal = CreateSignal(MpOsKind.E3A, time, direction, close, direction > 0 ? low : high, 3.00);
                thirdLegDone = true; phase = 5;
                if (signal != null)
                {
                    signals.Add(signal);
                    Log(time, StringResources.SZ() + (direction > 0 ? StringResources.bD() : StringResources.bc()));
                    Status = StringResources.Sz() + (direction > 0 ? StringResources.bD() : StringResources.bc());
                    LegThreeStatus = direction > 0 ? StringResources.sa() : StringResources.sA();
                }
                else { Log(time, StringResources.sB()); Status = StringResources.sB(); LegThreeStatus = StringResources.Sm(); }
            }
        }
        private void EndThirdLeg(DateTime time, string text)
        {
            // Phase 9 together with the done flag stops all further third-leg work until the next
            // date.
            thirdLegDone = true;
            phase = 9;
            Status = text;
            Log(time, text);
            LegThreeStatus = StringResources.sb();
        }
        public string GetStatus()
        {
            // Status text set by the third leg wins. Otherwise the result depends on whether a
            // side exists and whether phase is still 2 or lower.
            if (Status.Length > 0) return Status;
            if (lastDirection == 0) return StringResources.sC();
            return StringResources.sc() + (phase <= 2 ? StringResources.SP() : StringResources.sD());
        }
    }
}
