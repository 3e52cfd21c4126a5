/*
 * Builds one semicolon-separated text row per zone event, pairing a header constant with a ToRow
 * method. ToRow writes the record's own fields, then values read from its attached ZoneSnapshot,
 * then the risk metadata. Callers fill the public fields and assign Zone before calling ToRow.
 * Three private Format overloads turn unset numbers and times into empty cells and booleans into 1
 * or 0. All formatting uses the invariant culture, so the text does not depend on the machine's
 * locale.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;

#region Zone record (InstitutionalZone + Risk20)
namespace App.Trading.Zones
{
    /// <summary>
    /// Holds one row's worth of values as public fields; nothing is checked when they are set, so
    /// ToRow writes whatever the caller assigned.
    /// </summary>
    public sealed class ZoneRecord
    {
        public ZoneRecord() { }

        /// <summary>
        /// Shared by every Format overload and the integer conversions so decimal points and date
        /// text stay the same on any machine.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        // ==================== CSV HEADER ====================
        public const string ColumnNames = "Time;Type;Step;" +
            "InstitutionalZoneId;Direction;ZoneState;IZEventType;IZBlockedReason;" +
            "IZCandidateTime;IZConfirmationTime;Entry;Stop;RiskPts;Target;TargetType;" +
            "RoomToTargetR;ChaseDistanceATR;" +
            // 1M Execution Metrics
            "LocalSweep1M;SweepLevel1M;SweepExt1M;ReactionExt1M;Displacement1MATR;MSS1M;MSSLevel1M;MicroFVG1M;MicroFVGSizeATR1M;ATR1M;" +
            "TimeframeSource;ZoneHigh;ZoneLow;OriginTime;OriginType;CreatedTime;ActiveTime;HasLiquiditySweep;SweepLevel15M;" +
            "DisplacementATR;DisplacementBars;BodyATR;BodyRangeRatio;HasBOS;StructureBreak;BOSDistanceATR;BOSLevel;" +
            "HasFVG;FVGSizeATR;FVG_A;ZoneWidthATR;ATR15M;ZoneAgeSessions;ZoneFresh;TouchCount;TouchBucket;" +
            "TouchesBeforeEntry;FirstTouchTime;LastTouchTime;MitigationPercent;PremiumDiscountLocation;PDPos;PDAligned;" +
            "DisplacementVolumeRatio;VolumeConfirmation;ZoneQuality;ZoneScore;ZoneEntries;OpportunityId;" +
            // Risk20 fields
            "PositionId;LegId;RiskCategory;Instrument;RiskFullUSD;RiskMicroUSD";

        /// <summary>
        /// Time has no initializer, so an unset value is DateTime.MinValue, which Format(DateTime)
        /// writes as an empty cell.
        /// </summary>
        public DateTime Time;
        public string Type = string.Empty;
        public string Step = string.Empty;
        public string InstitutionalZoneId = string.Empty;

        /// <summary>
        /// MinValue is the not-set marker for these times; it serializes to an empty cell rather
        /// than a date.
        /// </summary>
        public DateTime CandidateTime = DateTime.MinValue;
        public DateTime ConfirmationTime = DateTime.MinValue;

        public string ZoneState = string.Empty;
        public string IZEventType = string.Empty;

        public string IZBlockedReason = string.Empty;
        public string TouchBucket = string.Empty;

        /// <summary>
        /// Only the sign reaches the output: ToRow writes the word InstitutionalZone when this is
        /// positive and Signal for zero or any negative value.
        /// </summary>
        public int Direction = 0;
        public int TouchCount;

        /// <summary>
        /// NaN marks a price or metric that was never computed; Format(double) turns it into an
        /// empty cell, so a blank column means not set rather than zero.
        /// </summary>
        public double EntryPrice = double.NaN;
        public double StopPrice = double.NaN;
        public double RiskPoints = double.NaN;
        public double TargetPrice = double.NaN;
        public string TargetType = string.Empty;
        public double RoomToTargetR = double.NaN;
        public double ChaseDistanceAtr = double.NaN;
        public double MssLevel1M = double.NaN;
        public double MicroFvgSizeAtr1M = double.NaN;
        public double Displacement1MAtr = double.NaN;
        public double SweepLevel1M = double.NaN;
        public double SweepExt1M = double.NaN;
        public double ReactionExt1M = double.NaN;
        public double Atr1M = double.NaN;

        public double ZoneScore = double.NaN;
        public bool HasBOS = false;
        public bool ZoneFresh = false;

        public bool IsVolumeConfirmed = false;
        public bool HasLiquiditySweep = false;
        public bool HasFVG = false;

        public int ResultIndex = -1;
        public int ChaseCount = 0;

        /// <summary>
        /// Must be assigned before ToRow, which reads its members for the middle block of columns.
        /// </summary>
        public ZoneSnapshot Zone;

        // Risk Metadata
        public string OpportunityId = string.Empty;
        public string LegId = string.Empty;
        public string RiskCategory = string.Empty;
        public string Instrument = string.Empty;
        /// <summary>
        /// Kept as text and written into the row unchanged, unlike RiskMicroUSD, which goes through
        /// Format(double).
        /// </summary>
        public string RiskFullUSD = string.Empty;
        public double RiskMicroUSD = double.NaN;
        public double Entry = double.NaN;

        /// <summary>
        /// Rounds to at most four decimals and drops trailing zeros, so 1.234567 becomes 1.2346 and
        /// 2.5000 becomes 2.5.
        /// </summary>
        private static string Format(double value)
        {
            return double.IsNaN(value) ? string.Empty : value.ToString("0.####", Invariant);
        }
 
        /// <summary>
        /// The "o" pattern keeps full tick precision and the Kind marker, so the written text
        /// parses back to the same DateTime.
        /// </summary>
        private static string Format(DateTime value)
        {
            return value == DateTime.MinValue ? string.Empty : value.ToString("o", Invariant);
        }

        /// <summary>
        /// Booleans become 1 or 0 rather than True or False, so the output is the same under any
        /// culture.
        /// </summary>
        private static string Format(bool value)
        {
            return value ? "1" : "0";
        }

        /// <summary>
        /// Joins every value with semicolons in one fixed order; text fields are inserted as they
        /// are, so a semicolon inside Type, Step, a zone tag or any other string would shift the
        /// columns after it.
        /// </summary>
        public string ToRow()
        {
            ZoneSnapshot zone = Zone;
            // Integer members are converted with the invariant culture as well, so their text
            // follows the same rules as the formatted numbers around them.
            return string.Join(";", new string[] { Format(Time), Type, Step,
                InstitutionalZoneId,
                Direction > 0 ? "InstitutionalZone" : "Signal",
                ZoneState,
                IZEventType,
                IZBlockedReason,
                Format(CandidateTime),
                Format(ConfirmationTime),
                Format(EntryPrice), Format(StopPrice), Format(RiskPoints),
                Format(TargetPrice),
                TargetType,
                Format(RoomToTargetR),
                Format(ChaseDistanceAtr), Format(HasLiquiditySweep), Format(SweepLevel1M), Format(SweepExt1M), Format(ReactionExt1M), Format(Displacement1MAtr),
                Format(HasBOS), Format(MssLevel1M), Format(ZoneFresh), Format(MicroFvgSizeAtr1M), Format(Atr1M),

                zone.Code,
                Format(zone.Upper), Format(zone.Lower),
                Format(zone.StartedAt),
                zone.Tag,
                Format(zone.FirstTouchAt), Format(zone.ConfirmedAt), Format(zone.IsBull), Format(zone.TopOffset), Format(zone.MidLevel),
                zone.BosCount.ToString(Invariant), 
                Format(zone.Gap), Format(zone.Swing), Format(zone.IsBear),
                zone.Header,
                Format(zone.DepthRatio), Format(zone.BottomOffset), Format(zone.HasFvg),
                Format(zone.FvgRatio), Format(zone.HasStrongFvg),
                Format(zone.Pressure), Format(zone.SlopeValue), zone.MssCount.ToString(Invariant),
                Format(IsVolumeConfirmed), zone.Age.ToString(Invariant),
                TouchBucket, TouchCount.ToString(Invariant),
                Format(zone.ExpiredAt), Format(zone.LastTouchAt), Format(zone.Momentum), zone.Reason, Format(zone.Atr), Format(zone.PDAligned), Format(zone.VolumeRatioValue), Format(zone.VolumeConfirmation), zone.Quality, Format(ZoneScore), zone.Bars.ToString(Invariant),
                OpportunityId, LegId, RiskCategory, Instrument, RiskFullUSD, Format(RiskMicroUSD), Format(Entry) });
        }
    }
}
#endregion
