/*
 * Holds one zone event row for a semicolon-separated log and turns it into text that lines up with
 * a fixed header row. Values are set straight on public fields, and most of the middle columns are
 * read from the Metrics object at write time. ToCsvLine joins the values position by position in
 * header order. Unset doubles and dates print as "NA" through the Format overloads, so a blank
 * field is easy to tell apart from a real zero.
 */
using System;
using System.Globalization;

namespace Trading
{
    /// <summary>
    /// Each instance is one output row; callers fill in the fields and then call ToCsvLine. The
    /// class does no checks between fields.
    /// </summary>
    public sealed class ZoneRecord
    {
        /// <summary>
        /// Header row for the lines from ToCsvLine, joined with ';'. A column added here needs a
        /// value at the same position in ToCsvLine's array, or every later column shifts.
        /// </summary>
        public const string ColumnHeaders =
            "Time;Type;Step;InstitutionalZoneId;Direction;ZoneState;IZEventType;IZBlockedReason;" +
            "IZCandidateTime;IZConfirmationTime;Entry;Stop;RiskPts;Target;TargetType;RoomToTargetR;ChaseDistanceATR;" +
            "LocalSweep1M;SweepLevel1M;SweepExt1M;ReactionExt1M;Displacement1MATR;MSS1M;MSSLevel1M;MicroFVG1M;MicroFVGSizeATR1M;" +
            "ATR1M;TimeframeSource;ZoneHigh;ZoneLow;OriginTime;OriginType;CreatedTime;ActiveTime;" +
            "HasLiquiditySweep;SweepLevel15M;DisplacementATR;DisplacementBars;BodyATR;BodyRangeRatio;" +
            "HasBOS;StructureBreak;BOSDistanceATR;BOSLevel;HasFVG;FVGSizeATR;FVG_A;ZoneWidthATR;ATR15M;" +
            "ZoneAgeSessions;ZoneFresh;TouchCount;TouchBucket;TouchesBeforeEntry;FirstTouchTime;LastTouchTime;MitigationPercent;" +
            "PremiumDiscountLocation;PDPos;PDAligned;DisplacementVolumeRatio;VolumeConfirmation;" +
            "ZoneQuality;ZoneScore;ZoneEntries;OpportunityId;PositionId;LegId;RiskCategory;Instrument;RiskFullUSD;RiskMicroUSD";

        /// <summary>
        /// Every number and date goes through this culture, so decimal points and date separators
        /// do not change with the machine's locale.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// DateTime.MinValue marks "not set" and prints as "NA", so a real event time must never be
        /// that value.
        /// </summary>
        public DateTime Time = DateTime.MinValue;
        public DateTime IZCandidateTime = DateTime.MinValue;
        public DateTime IZConfirmationTime = DateTime.MinValue;
        public string RecordType = "NA";
        public string Step = "NA";
        public string InstitutionalZoneId = "NA";
        /// <summary>
        /// Only the sign matters in the output. Any value above zero prints "Long", and zero (the
        /// default) or any negative value prints "Short".
        /// </summary>
        public int Direction;
        public string ZoneState = "NA";
        public string IZEventType = "NA";
        public string IZBlockedReason = "NA";
        /// <summary>
        /// NaN marks a missing price or measure and prints as "NA". A real 0 prints as "0.0000".
        /// </summary>
        public double Entry = double.NaN;
        public double Stop = double.NaN;
        public double RiskPts = double.NaN;
        public double Target = double.NaN;
        public string TargetType = "NA";
        public double RoomToTargetR = double.NaN;
        public double ChaseDistanceATR = double.NaN;
        /// <summary>
        /// Bools have no missing state. A flag left unset prints "N", the same as an explicit
        /// false.
        /// </summary>
        public bool LocalSweep1M;
        public double SweepLevel1M = double.NaN;
        public double SweepExt1M = double.NaN;
        public double ReactionExt1M = double.NaN;
        public double Displacement1MATR = double.NaN;
        public bool MSS1M;
        public double MSSLevel1M = double.NaN;
        public bool MicroFVG1M;
        public double MicroFVGSizeATR1M = double.NaN;
        public double ATR1M = double.NaN;
        public bool ZoneFresh;
        public string TouchBucket = "NA";
        public int TouchesBeforeEntry;
        public double ZoneScore;
        /// <summary>
        /// IsPendingReview, SortOrder and Revision are not written by ToCsvLine, so changing them
        /// does not change the line.
        /// </summary>
        public bool IsPendingReview;
        public int SortOrder = -1;
        public int Revision;
        /// <summary>
        /// ToCsvLine reads this object once and takes many of its middle columns from it, so it
        /// must be filled in before a line is written.
        /// </summary>
        public Candidate2 Metrics;

        // Opportunity and later position-management columns
        public string OpportunityId = "NA";
        public string PositionId = "NA";
        public string LegId = "NA";
        public string RiskCategory = "NA";
        public string Instrument = "NA";
        public double RiskFullUSD = double.NaN;
        public double RiskMicroUSD = double.NaN;

        /// <summary>
        /// Rounds to four decimals with invariant formatting. For example, 1.23456 becomes "1.2346"
        /// and NaN becomes "NA".
        /// </summary>
        private static string Format(double v) => double.IsNaN(v) ? "NA" : v.ToString("F4", Invariant);
        /// <summary>
        /// Writes seconds-precision timestamps such as "2000-01-02 03:04:05". Milliseconds are
        /// dropped.
        /// </summary>
        private static string Format(DateTime v) => v == DateTime.MinValue ? "NA" : v.ToString("yyyy-MM-dd HH:mm:ss", Invariant);
        private static string Format(bool v) => v ? "Y" : "N";

        /// <summary>
        /// Builds the row by formatting each field into a fixed-order array and joining with ';'.
        /// There is no trailing separator or newline.
        /// </summary>
        public string ToCsvLine()
        {
            var m = Metrics;

            // String fields go in as they stand, without quoting. A value that holds ';' would
            // split into extra columns.
            return string.Join(";", new string[]
            {
                Format(Time),
                RecordType,
                Step,
                InstitutionalZoneId,
                Direction > 0 ? "Long" : "Short",
                ZoneState,
                IZEventType,
                IZBlockedReason,
                Format(IZCandidateTime),
                Format(IZConfirmationTime),
                Format(Entry),
                Format(Stop),
                Format(RiskPts),
                Format(Target),
                TargetType,
                Format(RoomToTargetR),
                Format(ChaseDistanceATR),
                Format(LocalSweep1M),
                Format(SweepLevel1M),
                Format(SweepExt1M),
                Format(ReactionExt1M),
                Format(Displacement1MATR),
                Format(MSS1M),
                Format(MSSLevel1M),
                Format(MicroFVG1M),
                Format(MicroFVGSizeATR1M),
                Format(ATR1M),
                m.Key,
                Format(m.EntryPrice2),
                Format(m.StopPrice2),
                Format(m.SweepTime),
                m.StatusText,
                Format(m.DisplacementTime),
                Format(m.BosTime),
                Format(m.IsLong2),
                Format(m.MidPrice),
                Format(m.TargetPrice2),
                m.TouchTotal.ToString(Invariant),
                Format(m.RiskPoints2),
                Format(m.RewardPoints2),
                Format(m.HasDisplacement),
                m.CommentText,
                Format(m.RiskReward2),
                Format(m.MaxDrawdown),
                Format(m.HasFvg),
                Format(m.FvgSize),
                Format(m.HasLargeFvg),
                Format(m.DisplacementSize),
                Format(m.SweepDepth),
                m.Bars.ToString(Invariant),
                Format(ZoneFresh),
                m.StageNo.ToString(Invariant),
                TouchBucket,
                TouchesBeforeEntry.ToString(Invariant),
                Format(m.ConfirmTime),
                Format(m.EntryTime),
                Format(m.ZoneWidth2),
                m.ReasonText,
                Format(m.Slope),
                Format(m.PDAligned),
                Format(m.VolumeRatio),
                Format(m.VolumeConfirmation),
                m.Quality,
                Format(ZoneScore),
                m.RetryCount.ToString(Invariant),
                OpportunityId,
                PositionId,
                LegId,
                RiskCategory,
                Instrument,
                Format(RiskFullUSD),
                Format(RiskMicroUSD)
            });
        }
    }
}
