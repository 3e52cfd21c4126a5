/*
 * Turns one-minute bars into opening-range trade signals, tracks their outcome in R multiples, and
 * filters setups with a five-minute EMA and VWAP band check. OsvSession.ProcessBar takes bars in
 * time order for each day and builds the opening range from the first five session minutes. Each
 * day it can emit at most one of each of three kinds: a close beyond the first bar's range, a
 * close beyond the five-bar range, and a breakout-retest-confirm sequence. PositionTracker takes
 * those positions and resolves each against later bars by stop, target or forced exit. P5Session
 * feeds the same bars through BarAggregator, judges a TradeSetup against the last closed
 * five-minute bar and can raise exit alerts, while Formatting supplies invariant-culture text and
 * CSV cleaning to all of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using VelneFenLib;
using VelneFenLib.Auto;
using Trading3;

namespace Trading2
{
/// <summary>
/// Shared formatting helpers; every number and date goes through InvariantCulture, so CSV and log
/// text do not change with the machine's locale.
/// </summary>
public static class Formatting
{
    public const string OsvVersion = "OSV 1.0";
    public const string CtxVersion = "CTX 1.1";
    public const string P5Version = "P5V 1.1";

    public static string Text
    {
        get { return StringResources.bqR(); }
    }

    /// <summary>
    /// NaN prices, such as range levels not yet set, print as the placeholder resource instead of
    /// the text NaN; any other value uses the resource format pattern.
    /// </summary>
    internal static string FormatPrice(double value)
    {
        if (!double.IsNaN(value))
            return value.ToString(StringResources.Bq(), Culture);
        return StringResources.B();
    }

    /// <summary>
    /// Same NaN handling as FormatPrice, with a different format pattern.
    /// </summary>
    internal static string FormatVolume(double value)
    {
        if (!double.IsNaN(value))
            return value.ToString(StringResources.alV(), Culture);
        return StringResources.B();
    }

    /// <summary>
    /// DateTime.MinValue is the "not set" marker across these classes, so it prints as the
    /// placeholder rather than as year 1.
    /// </summary>
    internal static string FormatDate(DateTime value)
    {
        if (value != DateTime.MinValue)
            return value.ToString(StringResources.BQ(), Culture);
        return StringResources.B();
    }

    /// <summary>
    /// Null input is first replaced by the placeholder resource, so Replace cannot throw on null.
    /// The first substitution removes the resource that both FormatCsvRow methods use to join
    /// columns, so free text cannot shift later columns; the other two substitutions map onto a
    /// single replacement resource.
    /// </summary>
    internal static string Sanitize(string value)
    {
        value = value ?? StringResources.B();
        return value.Replace(StringResources.Bp(), StringResources.BS()).Replace(StringResources.uj(), StringResources.Bs()).Replace(StringResources.BL(), StringResources.Bs());
    }

    /// <summary>
    /// As a static readonly field it is initialized before any static member runs, so declaring it
    /// after the methods that use it is fine.
    /// </summary>
    internal static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
}

/// <summary>
/// Planned trade for one signal. Prices are absolute, Risk is the distance from entry to stop, and
/// TargetPrice sits RewardRatio times that distance beyond entry in the trade's direction.
/// </summary>
public sealed class OsvPosition
{
    public MpOsvKind Kind;
    public int Direction;          // +1 long, -1 short
    public DateTime EntryTime;
    public double EntryPrice;
    public double StopPrice;
    public double Risk;
    public double RewardRatio;
    public double TargetPrice;
    /// <summary>
    /// Levels of the range that was broken: OpeningHigh/OpeningLow for E1 and E3_BASE,
    /// RangeHigh/RangeLow for E2.
    /// </summary>
    public double UpperLevel;
    public double LowerLevel;

    /// <summary>
    /// Recomputed from Kind on every read, so it cannot drift from the kind.
    /// </summary>
    public string Variant
    {
        get { return OsvSession.CodeFor(Kind); }
    }

    public string Label = StringResources.B();
    public string Note = StringResources.B();
}

/// <summary>
/// Sign carries the event's direction (+1, -1, or 0 for neutral events such as range completion);
/// Trade is set only for accepted entries.
/// </summary>
public sealed class LogEntry
{
    public DateTime Time;
    public int Sign;
    public OsvPosition Trade;
    public string Category = StringResources.B();
    public string Message = StringResources.B();
    public string Details = StringResources.B();
}

/// <summary>
/// State machine over one-minute bars that runs once per day. PhaseOneDone, PhaseTwoDone and
/// Finished each let their setup fire at most once per day; ResetDay clears them when the date
/// changes.
/// </summary>
public sealed class OsvSession
{
    public const string CodeE1 = "OSV_E1";
    public const string CodeE2 = "OSV_E2";
    public const string CodeE3Base = "OSV_E3_BASE";
    /// <summary>
    /// FormatCsvRow writes its fields in this column order, from fecha_ny through instrumento.
    /// </summary>
    public const string CsvHeader = "fecha_ny;setup;estado;direccion;id;e_teorica;stop;r_teorica;k;t_teorico;zona_alta;zona_baja;detalle;decision;motivo;cuenta;instrumento;e_fill;r_fill;t_fill;cantidad;deslizamiento_ticks;salida;motivo_salida;r_final;pnl_usd;version";

    /// <summary>
    /// Count of in-session bars seen today; bars 1 to 5 build the opening range.
    /// </summary>
    private int barIndex;
    public bool PhaseOneDone;
    public bool PhaseTwoDone;
    public bool Finished;
    /// <summary>
    /// 0 waits for a close outside the first bar's range, 1 means broken out, 2 retested, 3 entered
    /// or rejected, and 9 expired at ConfirmationCutoff.
    /// </summary>
    public int BreakoutState;
    public int BreakoutDirection;
    /// <summary>
    /// Times the breakout flipped to the opposite side before confirmation; reset daily.
    /// </summary>
    public int WhipsawCount;
    /// <summary>
    /// ResetDay does not reset AcceptedCount or RejectedCount, so both accumulate across days.
    /// </summary>
    public int AcceptedCount;
    public int RejectedCount;

    /// <summary>
    /// E2 and E1 get their own codes; every other kind, including E3_BASE, falls through to the
    /// third code.
    /// </summary>
    public static string CodeFor(MpOsvKind kind)
    {
        switch (kind)
        {
            case MpOsvKind.E2:
                return StringResources.aVW();
            case MpOsvKind.E1:
                return StringResources.aVv();
        }
        return StringResources.bqr();
    }

    /// <summary>
    /// Accepts exactly the three codes CodeFor can return.
    /// </summary>
    public static bool IsKnownCode(string code)
    {
        return code == StringResources.aVv() || code == StringResources.aVW() || code == StringResources.bqr();
    }

    /// <summary>
    /// E2 targets 2R; E1, E3_BASE and any other kind target 3R.
    /// </summary>
    public static double RatioFor(MpOsvKind kind)
    {
        if (kind != MpOsvKind.E2)
            return 3d;
        return 2d;
    }

    /// <summary>
    /// Each entry goes into Logs, which is cleared at the start of every ProcessBar and so holds
    /// only the current bar's events. It also goes into RecentLogs, which keeps the latest 400 for
    /// the day by dropping the oldest.
    /// </summary>
    private void AddLog(DateTime time, string category, string message, int sign, string details, OsvPosition trade)
    {
        LogEntry entry = new LogEntry();
        entry.Time = time;
        entry.Category = category;
        entry.Message = message;
        entry.Sign = sign;
        entry.Details = details ?? StringResources.B();
        entry.Trade = trade;
        Logs.Add(entry);
        RecentLogs.Add(entry);
        if (RecentLogs.Count > 400)
            RecentLogs.RemoveAt(0);
    }

    /// <summary>
    /// Builds the position label by joining the kind code, the bar time and a direction token with
    /// one separator resource; the label also serves as the id in CSV rows and order headlines.
    /// </summary>
    public static string FormatHeader(MpOsvKind kind, DateTime time, int direction)
    {
        return CodeFor(kind) + StringResources.p() + time.ToString(StringResources.nC(), Formatting.Culture) + StringResources.p() + (direction > 0 ? StringResources.bD() : StringResources.bc());
    }

    /// <summary>
    /// The stop is the signal bar's own extreme on the far side, not the range level: a long stops
    /// at the bar low and a short at the bar high. For a long E1 with close 100 and low 98, risk is
    /// 2 and the target is 100 + 3 * 2 = 106. Returns null when risk is below half of
    /// MinRiskFraction (0.125 with the default), and callers count that as a rejection.
    /// </summary>
    private OsvPosition BuildPosition(MpOsvKind kind, DateTime time, int direction, double entry, double high, double low, double upper, double lower)
    {
        double stop = direction > 0 ? low : high;
        double risk = direction > 0 ? entry - stop : stop - entry;
        if (risk < MinRiskFraction * 0.5)
            return null;
        double ratio = RatioFor(kind);
        OsvPosition position = new OsvPosition();
        position.Kind = kind;
        position.Direction = direction;
        position.EntryTime = time;
        position.EntryPrice = entry;
        position.StopPrice = stop;
        position.Risk = risk;
        position.RewardRatio = ratio;
        position.TargetPrice = entry + direction * ratio * risk;
        position.UpperLevel = upper;
        position.LowerLevel = lower;
        position.Label = FormatHeader(kind, time, direction);
        return position;
    }

    /// <summary>
    /// Called on the first in-session bar of a new date. Clears the range levels to NaN, the phase
    /// flags, the halt reason, the breakout state and the day's Trades and RecentLogs; lastBarTime,
    /// the counters and Logs are left as they are.
    /// </summary>
    private void ResetDay(DateTime day)
    {
        CurrentDay = day;
        barIndex = 0;
        OpeningHigh = OpeningLow = RangeHigh = RangeLow = double.NaN;
        PhaseOneDone = PhaseTwoDone = Finished = false;
        HaltReason = StringResources.B();
        BreakoutState = 0;
        BreakoutDirection = 0;
        WhipsawCount = 0;
        retestTime = DateTime.MinValue;
        RecentLogs.Clear();
        Trades.Clear();
        LastSignal = RangeStatus = BreakoutStatus = StringResources.bqS();
    }

    /// <summary>
    /// Expects one-minute bars stamped at their close, in strictly increasing time. Returns the
    /// positions opened on this bar, possibly none, and also appends them to Trades.
    /// </summary>
    public List<OsvPosition> ProcessBar(DateTime time, double open, double high, double low, double close)
    {
        List<OsvPosition> result = new List<OsvPosition>();
        // Logs is cleared even for bars that are then ignored, so after an out-of-session bar it
        // holds nothing.
        Logs.Clear();
        TimeSpan timeOfDay = time.TimeOfDay;
        // The bar stamped exactly at SessionStart falls outside, so the first accepted bar is one
        // minute later. Bars after SessionClose are dropped without touching the day's state.
        if (timeOfDay <= SessionStart || timeOfDay > SessionClose)
            return result;
        if (time.Date != CurrentDay)
            ResetDay(time.Date);
        // Once halted, the rest of the day is skipped; only a new date clears the halt, through
        // ResetDay.
        if (HaltReason.Length > 0)
            return result;
        // Duplicate or backward timestamps halt the session. lastBarTime is not reset per day, so
        // this check also applies across days.
        if (time <= lastBarTime)
        {
            Halt(time, StringResources.bqs() + time.ToString(StringResources.IF(), Formatting.Culture) + StringResources.aN());
            return result;
        }
        lastBarTime = time;
        barIndex++;
        // Minutes since SessionStart, rounded. With the default 9:30 start, a 9:31 bar gives 1 and
        // a 9:35 bar gives 5.
        int minute = (int)Math.Round((timeOfDay - SessionStart).TotalMinutes);
        // With the defaults, a first bar other than the 9:31 bar means the opening minute was
        // missed, so the day halts rather than build a wrong range.
        if (barIndex == 1 && minute != 1)
        {
            Halt(time, StringResources.bqT() + time.ToString(StringResources.IF(), Formatting.Culture) + StringResources.aN());
            return result;
        }
        // Bars 2 to 5 must follow with no missing minute, each exactly barIndex minutes after the
        // start; any gap halts the day.
        if (barIndex <= 5 && minute != barIndex)
        {
            Halt(time, StringResources.bqt() + time.ToString(StringResources.IF(), Formatting.Culture) + StringResources.aN());
            return result;
        }
        // Bar 1 sets the opening range used by E1 and the breakout machine, and also starts the
        // five-bar range. It returns early, so nothing can fire on the bar that defines the range.
        if (barIndex == 1)
        {
            OpeningHigh = high;
            OpeningLow = low;
            RangeHigh = high;
            RangeLow = low;
            AddLog(time, StringResources.UO(), StringResources.bqU(), 0, Formatting.FormatPrice(OpeningLow) + StringResources.dr() + Formatting.FormatPrice(OpeningHigh), null);
            LastSignal = StringResources.bqu() + Formatting.FormatPrice(OpeningLow) + StringResources.dr() + Formatting.FormatPrice(OpeningHigh) + StringResources.aN();
            RangeStatus = StringResources.bqV();
            BreakoutStatus = StringResources.bqv();
            return result;
        }
        // Bars 2 to 5 widen RangeHigh/RangeLow and then fall through, so E1 and the breakout can
        // already fire on them while E2 waits for bar 6.
        if (barIndex <= 5)
        {
            RangeHigh = Math.Max(RangeHigh, high);
            RangeLow = Math.Min(RangeLow, low);
            RangeStatus = StringResources.bqW() + barIndex + StringResources.SJ();
            if (barIndex == 5)
            {
                AddLog(time, StringResources.aVW(), StringResources.bqw(), 0, Formatting.FormatPrice(RangeLow) + StringResources.dr() + Formatting.FormatPrice(RangeHigh), null);
                RangeStatus = StringResources.bqX() + Formatting.FormatPrice(RangeLow) + StringResources.dr() + Formatting.FormatPrice(RangeHigh) + StringResources.aN();
            }
        }
        // E1 fires on the first close beyond the first bar's high or low. PhaseOneDone is set on
        // that first break whether or not the position is accepted, so a rejected E1 is not
        // retried later that day.
        if (FirstBreakEnabled && !PhaseOneDone)
        {
            // With the defaults EntryCutoff equals SessionClose, and later bars are already
            // dropped above, so this branch runs only when EntryCutoff is set earlier.
            if (timeOfDay > EntryCutoff)
            {
                PhaseOneDone = true;
                LastSignal = StringResources.bqx() + EntryCutoff.ToString(StringResources.kz());
                AddLog(time, StringResources.aVv(), StringResources.bqY(), 0, LastSignal, null);
            }
            else
            {
                // A close equal to a level is not a break; only a close strictly above OpeningHigh
                // or strictly below OpeningLow counts.
                int firstDirection = close > OpeningHigh ? 1 : close < OpeningLow ? -1 : 0;
                if (firstDirection != 0)
                {
                    PhaseOneDone = true;
                    OsvPosition firstPosition = BuildPosition(MpOsvKind.E1, time, firstDirection, close, high, low, OpeningHigh, OpeningLow);
                    if (firstPosition != null)
                    {
                        result.Add(firstPosition);
                        AddLog(time, StringResources.aVv(), StringResources.UK(), firstDirection, StringResources.aMo() + Formatting.FormatPrice(close) + (firstDirection > 0 ? StringResources.bqZ() + Formatting.FormatPrice(OpeningHigh) : StringResources.bqy() + Formatting.FormatPrice(OpeningLow)) + StringResources.MQ() + Formatting.FormatPrice(firstPosition.StopPrice) + StringResources.bqz() + Formatting.FormatPrice(firstPosition.TargetPrice), firstPosition);
                        LastSignal = (firstDirection > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.bRA() + time.ToString(StringResources.IF(), Formatting.Culture);
                    }
                    else
                    {
                        RejectedCount++;
                        AddLog(time, StringResources.aVv(), StringResources.bRa(), firstDirection, StringResources.bRB(), null);
                        LastSignal = StringResources.bRb();
                    }
                }
            }
        }
        // E2 follows the same pattern against the completed five-bar range, starting with bar 6,
        // and writes its messages to RangeStatus instead of LastSignal.
        if (SecondBreakEnabled && !PhaseTwoDone && barIndex >= 6)
        {
            if (timeOfDay > EntryCutoff)
            {
                PhaseTwoDone = true;
                RangeStatus = StringResources.bqx() + EntryCutoff.ToString(StringResources.kz());
                AddLog(time, StringResources.aVW(), StringResources.bqY(), 0, RangeStatus, null);
            }
            else
            {
                // With a range of 99.5 to 101, a close of 101.25 on a bar whose low is 100.9 gives
                // a long E2 with risk 0.35 and target 101.25 + 2 * 0.35 = 101.95.
                int secondDirection = close > RangeHigh ? 1 : close < RangeLow ? -1 : 0;
                if (secondDirection != 0)
                {
                    PhaseTwoDone = true;
                    OsvPosition secondPosition = BuildPosition(MpOsvKind.E2, time, secondDirection, close, high, low, RangeHigh, RangeLow);
                    if (secondPosition != null)
                    {
                        result.Add(secondPosition);
                        AddLog(time, StringResources.aVW(), StringResources.UK(), secondDirection, StringResources.aMo() + Formatting.FormatPrice(close) + (secondDirection > 0 ? StringResources.bRc() + Formatting.FormatPrice(RangeHigh) : StringResources.bRC() + Formatting.FormatPrice(RangeLow)) + StringResources.bRD() + Formatting.FormatPrice(secondPosition.StopPrice) + StringResources.bRd() + Formatting.FormatPrice(secondPosition.TargetPrice), secondPosition);
                        RangeStatus = (secondDirection > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.bRA() + time.ToString(StringResources.IF(), Formatting.Culture);
                    }
                    else
                    {
                        RejectedCount++;
                        AddLog(time, StringResources.aVW(), StringResources.bRa(), secondDirection, StringResources.bRE(), null);
                        RangeStatus = StringResources.bRb();
                    }
                }
            }
        }
        // The breakout machine runs after E1 and E2 on the same bar, so one bar can return several
        // positions.
        if (BreakoutEnabled && !Finished)
            EvaluateBreakout(time, high, low, close, result);
        // Only accepted positions reach Trades and AcceptedCount; rejected ones were already
        // counted where BuildPosition returned null.
        foreach (OsvPosition trade in result)
        {
            Trades.Add(trade);
            AcceptedCount++;
        }
        return result;
    }

    /// <summary>
    /// Marks every phase done and overwrites all three status strings with the reason, so nothing
    /// more happens and GetStatus reports only the reason until the next date.
    /// </summary>
    private void Halt(DateTime time, string reason)
    {
        HaltReason = reason;
        PhaseOneDone = PhaseTwoDone = Finished = true;
        LastSignal = RangeStatus = BreakoutStatus = reason;
        AddLog(time, StringResources.UO(), StringResources.bRe(), 0, reason, null);
    }

    /// <summary>
    /// Breakout, retest and confirmation are all judged against the first bar's range. A close
    /// beyond the range starts or flips the direction, a later bar trading back to the broken level
    /// is the retest, and a close beyond it again on a later bar enters E3_BASE.
    /// </summary>
    private void EvaluateBreakout(DateTime time, double high, double low, double close, List<OsvPosition> results)
    {
        TimeSpan timeOfDay = time.TimeOfDay;
        // After ConfirmationCutoff (11:30 by default) the machine stops for the day whatever its
        // state. The status text depends on whether a direction was ever set and whether the
        // machine was waiting in the retest state.
        if (timeOfDay > ConfirmationCutoff)
        {
            Finished = true;
            int previousState = BreakoutState;
            BreakoutState = 9;
            BreakoutStatus = StringResources.bRF() + (BreakoutDirection == 0 ? StringResources.bRg() : previousState == 2 ? StringResources.bRG() : StringResources.bRf());
            AddLog(time, StringResources.bqr(), StringResources.bqY(), BreakoutDirection, BreakoutStatus, null);
            return;
        }
        // Computed from each bar's close; 0 means the close is inside or on the opening range.
        int direction = close > OpeningHigh ? 1 : close < OpeningLow ? -1 : 0;
        if (BreakoutState == 0)
        {
            if (direction != 0)
            {
                BreakoutDirection = direction;
                BreakoutState = 1;
                AddLog(time, StringResources.bqr(), StringResources.bRH(), direction, StringResources.aMo() + Formatting.FormatPrice(close), null);
                BreakoutStatus = (direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.bRh();
            }
            return;
        }
        // A close on the opposite side restarts from state 1 in the new direction and forgets any
        // retest, even when the machine was in state 2.
        if (direction != 0 && direction != BreakoutDirection)
        {
            WhipsawCount++;
            BreakoutDirection = direction;
            BreakoutState = 1;
            retestTime = DateTime.MinValue;
            AddLog(time, StringResources.bqr(), StringResources.bRI(), direction, StringResources.bRi() + (direction > 0 ? StringResources.bD() : StringResources.bc()), null);
            BreakoutStatus = (direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.bRJ();
            return;
        }
        int side = BreakoutDirection;
        if (BreakoutState == 1)
        {
            // The retest can only come on a bar after the breakout bar, because entering state 1
            // returns on the same bar. For a long with an opening high of 100.5, a later low of
            // 100.4 counts as the retest.
            bool retested = side > 0 ? low <= OpeningHigh : high >= OpeningLow;
            if (retested)
            {
                BreakoutState = 2;
                retestTime = time;
                AddLog(time, StringResources.bqr(), StringResources.bRj(), side, side > 0 ? StringResources.aOB() + Formatting.FormatPrice(low) + StringResources.bRk() : StringResources.aOb() + Formatting.FormatPrice(high) + StringResources.bRK(), null);
                BreakoutStatus = (side > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.bRL();
            }
            return;
        }
        // Confirmation needs a bar strictly after the retest bar. If the close does not confirm,
        // state 2 keeps waiting for a later bar.
        if (BreakoutState == 2 && time > retestTime)
        {
            if (side > 0 ? close > OpeningHigh : close < OpeningLow)
            {
                // Finished and state 3 are set before BuildPosition, so a rejected confirmation
                // also ends the breakout for the day.
                Finished = true;
                BreakoutState = 3;
                OsvPosition position = BuildPosition(MpOsvKind.E3_BASE, time, side, close, high, low, OpeningHigh, OpeningLow);
                if (position != null)
                {
                    results.Add(position);
                    AddLog(time, StringResources.bqr(), StringResources.UK(), side, StringResources.bRl() + Formatting.FormatPrice(position.StopPrice) + StringResources.bqz() + Formatting.FormatPrice(position.TargetPrice), position);
                    BreakoutStatus = (side > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.bRA() + time.ToString(StringResources.IF(), Formatting.Culture) + StringResources.bRM();
                    return;
                }
                RejectedCount++;
                AddLog(time, StringResources.bqr(), StringResources.bRa(), side, StringResources.bRE(), null);
                BreakoutStatus = StringResources.bRb();
            }
        }
    }

    /// <summary>
    /// Converts a position into a TradeSetup: the direction goes to Rank, the kind code to
    /// Timeframe and the label to Headline, and IsValid is set true without any check.
    /// </summary>
    public static TradeSetup ToOrder(OsvPosition position)
    {
        TradeSetup setup = new TradeSetup();
        setup.SetupKind = MpSetupKind.Motor;
        setup.Timeframe = position.Variant;
        setup.Rank = position.Direction;
        setup.Entry = position.EntryPrice;
        setup.Risk = position.StopPrice;
        setup.StopLoss = position.Direction > 0 ? position.UpperLevel : position.LowerLevel;
        setup.Target = position.RewardRatio;
        setup.IsValid = true;
        setup.Comment = StringResources.bRm() + position.RewardRatio.ToString(StringResources.BR(), Formatting.Culture) + StringResources.Ll();
        setup.Headline = position.Label;
        setup.Detail = position.Variant + StringResources.Bs() + (position.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.bRN() + Formatting.FormatPrice(position.EntryPrice) + StringResources.MQ() + Formatting.FormatPrice(position.StopPrice) + StringResources.Mq() + position.RewardRatio.ToString(StringResources.BR(), Formatting.Culture) + StringResources.bRn() + Formatting.FormatPrice(position.TargetPrice) + StringResources.bRO();
        return setup;
    }

    /// <summary>
    /// Writes one CSV line in CsvHeader order from fecha_ny through instrumento. Direction 0 writes
    /// the placeholder, and with no position a single resource replaces the seven price columns.
    /// Every free-text field passes through Sanitize so it cannot add columns.
    /// </summary>
    public static string FormatCsvRow(DateTime time, string setup, string state, int direction, OsvPosition position, string detail, string decision, string reason, string account, string instrument)
    {
        CultureInfo culture = Formatting.Culture;
        return Formatting.FormatDate(time) + StringResources.Bp() + setup + StringResources.Bp() + state + StringResources.Bp()
            + (direction > 0 ? StringResources.bD() : direction < 0 ? StringResources.bc() : StringResources.B()) + StringResources.Bp()
            + (position != null ? position.Label : StringResources.B()) + StringResources.Bp()
            + (position != null
                ? Formatting.FormatPrice(position.EntryPrice) + StringResources.Bp() + Formatting.FormatPrice(position.StopPrice) + StringResources.Bp() + Formatting.FormatPrice(position.Risk) + StringResources.Bp() + position.RewardRatio.ToString(StringResources.BR(), culture) + StringResources.Bp() + Formatting.FormatPrice(position.TargetPrice) + StringResources.Bp() + Formatting.FormatPrice(position.UpperLevel) + StringResources.Bp() + Formatting.FormatPrice(position.LowerLevel)
                : StringResources.BAI())
            + StringResources.Bp() + Formatting.Sanitize(detail) + StringResources.Bp() + Formatting.Sanitize(decision) + StringResources.Bp() + Formatting.Sanitize(reason) + StringResources.Bp() + Formatting.Sanitize(account) + StringResources.Bp() + Formatting.Sanitize(instrument) + StringResources.bRo();
    }

    /// <summary>
    /// A halt reason replaces the normal three-part status.
    /// </summary>
    public string GetStatus()
    {
        if (HaltReason.Length > 0)
            return HaltReason;
        return StringResources.bRP() + LastSignal + StringResources.bRp() + RangeStatus + StringResources.bRQ() + BreakoutStatus;
    }

    /// <summary>
    /// BuildPosition applies half of this value as the lower bound on risk, not the value itself.
    /// </summary>
    public double MinRiskFraction = 0.25;
    /// <summary>
    /// Session times are compared with the bar's TimeOfDay, so they are in the same time zone as
    /// the bar timestamps.
    /// </summary>
    public TimeSpan SessionStart = new TimeSpan(9, 30, 0);
    public TimeSpan EntryCutoff = new TimeSpan(16, 0, 0);
    /// <summary>
    /// Only the breakout machine uses this cutoff; E1 and E2 use EntryCutoff.
    /// </summary>
    public TimeSpan ConfirmationCutoff = new TimeSpan(11, 30, 0);
    public TimeSpan SessionClose = new TimeSpan(16, 0, 0);
    public bool FirstBreakEnabled = true;
    public bool SecondBreakEnabled = true;
    public bool BreakoutEnabled = true;
    /// <summary>
    /// CurrentDay starts at MinValue, so the first in-session bar always triggers ResetDay.
    /// </summary>
    public DateTime CurrentDay = DateTime.MinValue;
    private DateTime lastBarTime = DateTime.MinValue;
    public double OpeningHigh = double.NaN;
    public double OpeningLow = double.NaN;
    public double RangeHigh = double.NaN;
    public double RangeLow = double.NaN;
    public string HaltReason = StringResources.B();
    public string LastSignal = StringResources.B();
    public string RangeStatus = StringResources.B();
    public string BreakoutStatus = StringResources.B();
    /// <summary>
    /// Time of the bar that completed the retest; the confirmation bar must come strictly later.
    /// </summary>
    private DateTime retestTime = DateTime.MinValue;
    public readonly List<LogEntry> Logs = new List<LogEntry>();
    public readonly List<LogEntry> RecentLogs = new List<LogEntry>();
    public readonly List<OsvPosition> Trades = new List<OsvPosition>();
}

/// <summary>
/// Holds open positions until a later bar hits the stop or target or the forced-exit time passes,
/// then moves them to a capped list of closed positions.
/// </summary>
public sealed class PositionTracker
{
    /// <summary>
    /// Null is ignored.
    /// </summary>
    public void Add(OsvPosition position)
    {
        if (position != null)
            OpenPositions.Add(new TrackedPosition { Position = position });
    }

    /// <summary>
    /// Walks OpenPositions backwards so that RemoveAt does not skip the next item; because of this,
    /// the returned list is in reverse order of addition.
    /// </summary>
    public List<TrackedPosition> Resolve(DateTime time, double high, double low, double close)
    {
        List<TrackedPosition> resolved = new List<TrackedPosition>();
        for (int i = OpenPositions.Count - 1; i >= 0; i--)
        {
            TrackedPosition tracked = OpenPositions[i];
            OsvPosition position = tracked.Position;
            // The entry bar itself is never checked, since the entry price is that bar's close.
            if (time <= position.EntryTime)
                continue;
            bool stopHit = position.Direction > 0 ? low <= position.StopPrice : high >= position.StopPrice;
            bool targetHit = position.Direction > 0 ? high >= position.TargetPrice : low <= position.TargetPrice;
            // When one bar reaches both stop and target, the order of the two within the bar is
            // unknown, so the exit is recorded with an undefined R (NaN).
            if (stopHit && targetHit)
            {
                tracked.ExitReason = StringResources.bRq();
                tracked.RMultiple = double.NaN;
            }
            else if (stopHit)
            {
                tracked.ExitReason = StringResources.Pw();
                // A stop is booked at exactly -1R.
                tracked.RMultiple = -1d;
            }
            else if (targetHit)
            {
                tracked.ExitReason = StringResources.bRR() + position.RewardRatio.ToString(StringResources.BR(), Formatting.Culture) + StringResources.Ll();
                // A target exit books the position's RewardRatio, for example 3 for E1.
                tracked.RMultiple = position.RewardRatio;
            }
            else
            {
                // If neither level is touched, the position stays open on the entry day until
                // ForcedExitTime; any bar on a later date closes it at once.
                if (time.Date == position.EntryTime.Date && time.TimeOfDay < ForcedExitTime)
                    continue;
                tracked.ExitReason = StringResources.bRr();
                // Marks the position at the bar close in R units. A long with entry 100, risk 2
                // and close 103 gives (103 - 100) * 1 / 2 = 1.5; a short with the same numbers
                // gives -1.5.
                tracked.RMultiple = (close - position.EntryPrice) * position.Direction / position.Risk;
            }
            tracked.Exited = true;
            tracked.ExitTime = time;
            OpenPositions.RemoveAt(i);
            ClosedPositions.Add(tracked);
            resolved.Add(tracked);
            // Only the newest 200 closed positions are kept.
            if (ClosedPositions.Count > 200)
                ClosedPositions.RemoveAt(0);
        }
        return resolved;
    }

    public readonly List<TrackedPosition> OpenPositions = new List<TrackedPosition>();
    public readonly List<TrackedPosition> ClosedPositions = new List<TrackedPosition>();
    public TimeSpan ForcedExitTime = new TimeSpan(16, 0, 0);

    /// <summary>
    /// RMultiple stays NaN until the position is resolved, and remains NaN after an ambiguous bar
    /// that hit both stop and target.
    /// </summary>
    public sealed class TrackedPosition
    {
        public OsvPosition Position;
        public DateTime ExitTime;
        public bool Exited;
        public string ExitReason = StringResources.B();
        public double RMultiple = double.NaN;
    }
}

/// <summary>
/// Rolls one-minute bars into five-minute bars and keeps a 9-period EMA of their closes, together
/// with the VWAP band values supplied on the bar that closes each bucket.
/// </summary>
public sealed class BarAggregator
{
    private double barOpen;
    private double barHigh;
    private double barLow;
    private double barClose;
    /// <summary>
    /// Number of one-minute bars folded into the current bucket; set back to 0 when the bucket
    /// closes.
    /// </summary>
    private int barTicks;
    public bool BandValid;
    public int CompletedBars;

    /// <summary>
    /// True once the EMA has been seeded, that is after EmaPeriod closed bars.
    /// </summary>
    public bool Ready
    {
        get { return !double.IsNaN(Ema9); }
    }

    /// <summary>
    /// Drops the seconds, then rounds up to the next five-minute mark: 9:31:20 becomes 9:35, while
    /// 9:35 and 9:35:40 both stay 9:35. A one-minute bar stamped at its close therefore lands in
    /// the bucket it ends.
    /// </summary>
    public static DateTime CeilToFiveMinutes(DateTime time)
    {
        DateTime minute = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
        int remainder = minute.Minute % 5;
        if (remainder != 0)
            return minute.AddMinutes(5 - remainder);
        return minute;
    }

    /// <summary>
    /// Returns true only when this push closed a bucket. A bar stamped at the bucket time closes it
    /// at once, so with close-stamped bars the 9:35 bar closes the 9:31 to 9:35 bucket.
    /// </summary>
    public bool Push(DateTime time, double open, double high, double low, double close, double vwap, double bandDeviation, bool bandValid)
    {
        DateTime bucket = CeilToFiveMinutes(time);
        bool closed = false;
        // Moving to a new bucket first closes the old one if it still holds bars, which happens
        // when the bar at the bucket's end was missing; that close keeps the previous VWAP and
        // band values.
        if (bucket != currentBucket)
        {
            if (barTicks > 0 && currentBucket != DateTime.MinValue)
                CloseBar(currentBucket);
            currentBucket = bucket;
            // A new bucket starts from this bar's values.
            barOpen = open;
            barHigh = high;
            barLow = low;
            barClose = close;
            barTicks = 0;
        }
        barHigh = Math.Max(barHigh, high);
        barLow = Math.Min(barLow, low);
        barClose = close;
        barTicks++;
        // VWAP and band inputs are stored only on the bar that closes a bucket, so they describe
        // the same moment as LastClose.
        if (time >= currentBucket)
        {
            Vwap = vwap;
            BandDeviation = bandDeviation;
            BandValid = bandValid;
            CloseBar(currentBucket);
            barTicks = 0;
            closed = true;
        }
        return closed;
    }

    /// <summary>
    /// PreviousEma9 is captured before the update, so it stays NaN until the second EMA value
    /// exists.
    /// </summary>
    private void CloseBar(DateTime barTime)
    {
        LastClosedTime = barTime;
        LastClose = barClose;
        CompletedBars++;
        PreviousEma9 = Ema9;
        // Seeding: the first EmaPeriod closes are averaged into a simple mean, which becomes the
        // first EMA value.
        if (double.IsNaN(Ema9))
        {
            seedCloses.Add(barClose);
            if (seedCloses.Count >= EmaPeriod)
            {
                double sum = 0d;
                foreach (double value in seedCloses)
                    sum += value;
                Ema9 = sum / seedCloses.Count;
                seedCloses.Clear();
            }
        }
        else
        {
            // Smoothing factor 2/(N+1) is 0.2 for N = 9, so an EMA of 100 and a close of 105 give
            // 100 + 0.2 * 5 = 101.
            double k = 2d / (EmaPeriod + 1);
            Ema9 += k * (barClose - Ema9);
        }
    }

    /// <summary>
    /// Changing EmaPeriod after seeding changes the smoothing factor but not the seed.
    /// </summary>
    public int EmaPeriod = 9;
    private DateTime currentBucket = DateTime.MinValue;
    public DateTime LastClosedTime = DateTime.MinValue;
    public double LastClose = double.NaN;
    public double Ema9 = double.NaN;
    public double PreviousEma9 = double.NaN;
    public double Vwap = double.NaN;
    public double BandDeviation = double.NaN;
    private readonly List<double> seedCloses = new List<double>();
}

/// <summary>
/// Outcome of one P5Session.Evaluate call. Close, EMA and bar time are copied from the aggregator
/// even on rejection, and the band levels stay NaN if evaluation stopped before they were computed.
/// </summary>
public sealed class SignalResult
{
    public bool Triggered;
    public TradeSetup Order;
    public DateTime BarTime;
    public string Decision = StringResources.B();
    public string Reason = StringResources.B();
    public double Close = double.NaN;
    public double Ema9 = double.NaN;
    public double BandUpper = double.NaN;
    public double BandLower = double.NaN;
}

/// <summary>
/// Filters a TradeSetup against the last closed five-minute bar: price must be on the trade's side
/// of EMA9 and not beyond the VWAP band in the trade's direction. Update has to be called for each
/// one-minute bar so Evaluate and ExitAlert read current aggregator values.
/// </summary>
public sealed class P5Session
{
    public const string VwapEmaMode = "P5_VWAP_EMA9";
    public const string FilterEmaMode = "P5_FILTRO_EMA9";
    public const string ExitEmaVwapMode = "P5_SALIDAS_EMA_VWAP";
    public const string CsvHeader = "fecha_ny;modo;estado;direccion;clave_p5;entrada;stop_original;cierre_5m;hora_5m;ema9_5m;banda_inf_27;banda_sup_27;detalle;decision;motivo;cuenta;instrumento;version";

    /// <summary>
    /// True only if the latest Update closed a five-minute bar; ExitAlert fires only then.
    /// </summary>
    public bool BarCompleted;
    /// <summary>
    /// Every Evaluate call increments Evaluations and exactly one of NotReady, RejectedByTrend,
    /// RejectedByBand or Entries.
    /// </summary>
    public int Evaluations;
    public int Entries;
    public int RejectedByTrend;
    public int RejectedByBand;
    public int NotReady;

    /// <summary>
    /// Accepts the three mode codes that CodeFor can return.
    /// </summary>
    public static bool IsP5Code(string code)
    {
        return code == StringResources.aPg() || code == StringResources.aPH() || code == StringResources.aPh();
    }

    /// <summary>
    /// Two of the three codes count as VWAP modes; the code CodeFor gives for SOLO_FILTRO does not.
    /// </summary>
    public static bool IsVwapMode(string code)
    {
        return code == StringResources.aPg() || code == StringResources.aPh();
    }

    /// <summary>
    /// Any mode other than the two listed maps to the default code.
    /// </summary>
    public static string CodeFor(MpP5Modo mode)
    {
        switch (mode)
        {
            case MpP5Modo.SOLO_SALIDAS:
                return StringResources.aPh();
            case MpP5Modo.SOLO_FILTRO:
                return StringResources.aPH();
        }
        return StringResources.aPg();
    }

    /// <summary>
    /// Copies direction, entry, risk and stop from the source unchanged. The new setup is created
    /// with IsValid false, Target 0 and TakeProfit NaN, and its Headline gets one of three prefixes
    /// chosen by mode.
    /// </summary>
    public static TradeSetup BuildOrder(TradeSetup source, string mode, string detail)
    {
        bool vwapMode = IsVwapMode(mode);
        TradeSetup setup = new TradeSetup();
        setup.SetupKind = MpSetupKind.Motor;
        setup.Timeframe = mode;
        setup.Rank = source.Rank;
        setup.Entry = source.Entry;
        setup.Risk = source.Risk;
        setup.StopLoss = source.StopLoss;
        setup.TakeProfit = double.NaN;
        setup.IsValid = false;
        setup.Target = 0d;
        setup.Comment = vwapMode ? StringResources.aor() : StringResources.lb();
        setup.Headline = (mode == StringResources.aPg() ? StringResources.bRT() : mode == StringResources.aPH() ? StringResources.bRs() : StringResources.bRS()) + source.Headline;
        setup.Detail = mode + StringResources.Bs() + (source.Rank > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.bRt() + Formatting.FormatPrice(source.Risk) + (string.IsNullOrEmpty(detail) ? StringResources.B() : StringResources.a() + detail) + (vwapMode ? StringResources.bRu() : StringResources.bRU());
        return setup;
    }

    /// <summary>
    /// Forwards one one-minute bar with its VWAP and band deviation; BarCompleted then tells
    /// whether a five-minute bar just closed.
    /// </summary>
    public void Update(DateTime time, double open, double high, double low, double close, double vwap, double bandDeviation, bool bandValid)
    {
        BarCompleted = Aggregator.Push(time, open, high, low, close, vwap, bandDeviation, bandValid);
    }

    /// <summary>
    /// The checks run in order and the first failure returns: aggregator not seeded or no bar
    /// closed yet, then band unusable, then against the trend, then beyond the band. Each failure
    /// sets Decision, Reason and LastStatus, and time is used only in the success status.
    /// </summary>
    public SignalResult Evaluate(TradeSetup setup, DateTime time)
    {
        SignalResult result = new SignalResult();
        result.Close = Aggregator.LastClose;
        result.Ema9 = Aggregator.Ema9;
        result.BarTime = Aggregator.LastClosedTime;
        Evaluations++;
        int direction = setup.Rank;
        if (!Aggregator.Ready || Aggregator.LastClosedTime == DateTime.MinValue)
        {
            NotReady++;
            result.Decision = StringResources.bRV();
            result.Reason = StringResources.bRv();
            LastStatus = result.Decision;
            return result;
        }
        // A deviation of zero or less would collapse the band to a point, so it is treated as not
        // ready.
        if (!Aggregator.BandValid || double.IsNaN(Aggregator.BandDeviation) || Aggregator.BandDeviation <= 0d)
        {
            NotReady++;
            result.Decision = StringResources.bRW();
            result.Reason = StringResources.bRw();
            LastStatus = result.Decision;
            return result;
        }
        // With VWAP 100, deviation 1 and multiplier 2.7, the band runs from 97.3 to 102.7.
        result.BandUpper = Aggregator.Vwap + BandMultiplier * Aggregator.BandDeviation;
        result.BandLower = Aggregator.Vwap - BandMultiplier * Aggregator.BandDeviation;
        // A long needs the last close strictly above EMA9 and a short strictly below; equality is
        // rejected.
        bool withTrend = direction > 0 ? Aggregator.LastClose > Aggregator.Ema9 : Aggregator.LastClose < Aggregator.Ema9;
        if (!withTrend)
        {
            RejectedByTrend++;
            result.Decision = StringResources.bRX();
            result.Reason = StringResources.bRx() + Aggregator.LastClosedTime.ToString(StringResources.IF(), Formatting.Culture) + StringResources.bRY() + Formatting.FormatPrice(Aggregator.LastClose) + (direction > 0 ? StringResources.bRy() : StringResources.aFw()) + StringResources.bRZ() + Formatting.FormatPrice(Aggregator.Ema9);
            LastStatus = result.Decision;
            return result;
        }
        // Only the band in the trade's direction matters. With the example band, a long closing at
        // 102 over an EMA of 101.5 passes, while a close at 103 is rejected.
        bool outsideBand = direction > 0 ? Aggregator.LastClose > result.BandUpper : Aggregator.LastClose < result.BandLower;
        if (outsideBand)
        {
            RejectedByBand++;
            result.Decision = StringResources.Fh();
            result.Reason = StringResources.bRx() + Aggregator.LastClosedTime.ToString(StringResources.IF(), Formatting.Culture) + StringResources.bRY() + Formatting.FormatPrice(Aggregator.LastClose) + StringResources.bRz() + (direction > 0 ? StringResources.HK() : StringResources.Hj()) + BandMultiplier.ToString(StringResources.BX(), Formatting.Culture) + StringResources.brA() + Formatting.FormatPrice(direction > 0 ? result.BandUpper : result.BandLower);
            LastStatus = result.Decision;
            return result;
        }
        Entries++;
        result.Triggered = true;
        result.Decision = StringResources.bra();
        result.Reason = StringResources.brB() + Formatting.FormatPrice(Aggregator.Ema9) + StringResources.BAn() + Formatting.FormatPrice(Aggregator.LastClose) + StringResources.aM() + Aggregator.LastClosedTime.ToString(StringResources.IF(), Formatting.Culture) + StringResources.brb() + Formatting.FormatPrice(result.BandLower) + StringResources.dr() + Formatting.FormatPrice(result.BandUpper);
        // The order is always built with the default mode code, the same one CodeFor returns for
        // unlisted modes, whatever mode the caller runs.
        result.Order = BuildOrder(setup, StringResources.aPg(), result.Reason);
        LastStatus = StringResources.brC() + time.ToString(StringResources.IF(), Formatting.Culture);
        return result;
    }

    /// <summary>
    /// Returns null unless the latest Update closed a five-minute bar after entryTime. An EMA9
    /// cross against the position is checked first; only if there is none is the band checked, and
    /// only when it is valid with positive deviation.
    /// </summary>
    public string ExitAlert(int direction, DateTime entryTime)
    {
        if (!BarCompleted || !Aggregator.Ready || Aggregator.LastClosedTime <= entryTime)
            return null;
        double close = Aggregator.LastClose;
        double ema = Aggregator.Ema9;
        if (direction > 0 && close < ema)
            return StringResources.brc() + Formatting.FormatPrice(close) + StringResources.brD() + Formatting.FormatPrice(ema);
        if (direction < 0 && close > ema)
            return StringResources.brc() + Formatting.FormatPrice(close) + StringResources.brd() + Formatting.FormatPrice(ema);
        if (Aggregator.BandValid && Aggregator.BandDeviation > 0d)
        {
            double upper = Aggregator.Vwap + BandMultiplier * Aggregator.BandDeviation;
            double lower = Aggregator.Vwap - BandMultiplier * Aggregator.BandDeviation;
            if (direction > 0 && close > upper)
                return StringResources.brE() + Formatting.FormatPrice(close) + StringResources.bre() + BandMultiplier.ToString(StringResources.BX(), Formatting.Culture) + StringResources.brA() + Formatting.FormatPrice(upper);
            if (direction < 0 && close < lower)
                return StringResources.brE() + Formatting.FormatPrice(close) + StringResources.brF() + BandMultiplier.ToString(StringResources.BX(), Formatting.Culture) + StringResources.brA() + Formatting.FormatPrice(lower);
        }
        return null;
    }

    /// <summary>
    /// Follows CsvHeader order. Without a setup, one separator stands in for entrada and
    /// stop_original so later columns stay aligned; without a result, a single resource replaces
    /// the five bar columns and detalle.
    /// </summary>
    public string FormatCsvRow(DateTime time, string mode, TradeSetup setup, SignalResult result, string decision, string reason, string account, string instrument)
    {
        return Formatting.FormatDate(time) + StringResources.Bp() + mode + StringResources.Bp()
            + (result != null ? result.Decision : StringResources.B()) + StringResources.Bp()
            + (setup != null ? (setup.Rank > 0 ? StringResources.bD() : StringResources.bc()) : StringResources.B()) + StringResources.Bp()
            + (setup != null ? Formatting.Sanitize(setup.Headline) : StringResources.B()) + StringResources.Bp()
            + (setup != null ? Formatting.FormatPrice(setup.Entry) + StringResources.Bp() + Formatting.FormatPrice(setup.Risk) : StringResources.Bp()) + StringResources.Bp()
            + (result != null
                ? Formatting.FormatPrice(result.Close) + StringResources.Bp() + (result.BarTime == DateTime.MinValue ? StringResources.B() : result.BarTime.ToString(StringResources.IF(), Formatting.Culture)) + StringResources.Bp() + Formatting.FormatPrice(result.Ema9) + StringResources.Bp() + Formatting.FormatPrice(result.BandLower) + StringResources.Bp() + Formatting.FormatPrice(result.BandUpper) + StringResources.Bp() + Formatting.Sanitize(result.Reason)
                : StringResources.brf())
            + StringResources.Bp() + Formatting.Sanitize(decision) + StringResources.Bp() + Formatting.Sanitize(reason) + StringResources.Bp() + Formatting.Sanitize(account) + StringResources.Bp() + Formatting.Sanitize(instrument) + StringResources.BAE();
    }

    /// <summary>
    /// The value 2.7 matches the _27 suffix of the band columns in CsvHeader.
    /// </summary>
    public double BandMultiplier = 2.7;
    public double ScaleFactor = 1d;
    public readonly BarAggregator Aggregator = new BarAggregator();
    public string LastStatus = StringResources.brG();
}

/// <summary>
/// Maps a label to a score: one resource gives 1, another gives 3, two share 2, and any other
/// label, including null, gives 0.
/// </summary>
public static class SignalScore
{
    public const string FavorLabel = "A FAVOR";
    public const string AgainstLabel = "EN CONTRA";
    public const string MixedLabel = "MIXTO";
    public const string WarningLabel = "ADVERTENCIA";
    public const string NeutralLabel = "NEUTRAL";
    public const string NotEvaluableLabel = "NO EVALUABLE";

    public static int ScoreOf(string label)
    {
        if (label == StringResources.BBa())
            return 1;
        if (label == StringResources.BBB())
            return 3;
        if (label == StringResources.StringAt6095() || label == StringResources.brg())
            return 2;
        return 0;
    }
}

/// <summary>
/// Value starts as NaN to mark that no reading has been taken, like the price fields elsewhere in
/// this code.
/// </summary>
public sealed class MarketSnapshot
{
    public DateTime Time;
    public double Level;
    public bool Flagged;
    public DateTime UpdatedAt;
    public double Value = double.NaN;
    public string Note = StringResources.B();
}
}
