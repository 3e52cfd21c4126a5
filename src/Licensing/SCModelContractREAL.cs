/*
 * Defines two plain data holders: a mutable record of one open position's state, and a report row
 * that writes itself out as one delimited line in invariant culture.
 */
using System;
using Resources;
using VelneFenLib.Legacy;

namespace Licensing
{
    /// <summary>
    /// All fields are public and mutable. The notes start from StringResources.B(), and both water
    /// marks start as NaN until something sets them.
    /// </summary>
    public sealed class PositionState
    {
        public McExec Executor;
        public bool IsActive; public int EntryBar; public int ExitBar;
        public int Quantity; public double EntryPrice; public double StopPrice; public int MaxHoldBars;
        public int ScaleOutCount; public int RetryCount; public Zone2 ActiveZone; public bool IsClosing;
        public string EntryNote=StringResources.B(); public string ExitNote=StringResources.B();
        public double HighWaterMark=Double.NaN; public double LowWaterMark=Double.NaN;
    }

    public sealed class ReportRow
    {
        public static string GetHeader() { return StringResources.cQ(); }
        public DateTime day; public string Symbol; public string Comment;
        public string Direction; public string Pattern; public string Remarks;
        public double Entry; public double Target;
        public int TradeCount; public int ExecutionCount; public double Profit; public double MaxDrawdown; public double MaxFavorable;
        public bool IsWin; public bool IsLong;
        /// <summary>
        /// Joins 14 fields with the Bp() separator. Any Bp() inside Comment or Remarks is replaced
        /// by BS() so a field cannot split the line, and null text becomes B().
        /// </summary>
        public string ToCsvLine()
        {
            System.Globalization.CultureInfo ci=System.Globalization.CultureInfo.InvariantCulture;
            // When TradeCount is zero, the four execution statistics are written as B() instead of
            // numbers. A NaN Target is written the same way.
            bool has=TradeCount!=0;
            return String.Join(StringResources.Bp(),new string[]{
                day.ToString(StringResources.BQ(),ci),Symbol,
                (Comment??StringResources.B()).Replace(StringResources.Bp(),StringResources.BS()),
                Entry.ToString(StringResources.Bq(),ci),
                Double.IsNaN(Target)?StringResources.B():Target.ToString(StringResources.Bq(),ci),
                Direction,Pattern,(Remarks??StringResources.B()).Replace(StringResources.Bp(),StringResources.BS()),
                has?ExecutionCount.ToString(ci):StringResources.B(),
                has?Profit.ToString(StringResources.BR(),ci):StringResources.B(),
                has?MaxDrawdown.ToString(StringResources.BR(),ci):StringResources.B(),
                has?MaxFavorable.ToString(StringResources.BR(),ci):StringResources.B(),
                IsWin?StringResources.Br():StringResources.BR(),
                IsLong?StringResources.Br():StringResources.BR()});
        }
    }
}
