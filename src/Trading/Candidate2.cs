/*
 * Holds the mutable state of one trade candidate: timestamps, bar numbers, prices, ratios, flags
 * and the zone it belongs to. Several doubles start as NaN, and the derived properties below test
 * for NaN so that an unmeasured value is never read as a zero. Clone gives a second copy whose
 * scalar fields can change on their own.
 */
using System;

using VelneFenLib.MCEPro;

using Resources;

namespace Trading
{
    public sealed class Candidate2
    {
        public string Label2 = StringResources.B();
        public int Side;
        public string StatusText = StringResources.B(), Key = StringResources.ajr();
        public int TouchTotal, Bars, StageNo;
        public string CommentText = StringResources.B(), ReasonText = StringResources.B(), DetailText = StringResources.B();
        public DateTime SweepTime, DisplacementTime, BosTime, ConfirmTime, EntryTime, StopTime, TargetTime;
        internal DateTime LastSeen, LastStage;
        public int RetryCount, StageIndex;
        public double EntryPrice2, StopPrice2, MidPrice = double.NaN;
        public double TargetPrice2, RiskPoints2, RewardPoints2;
        public double RiskReward2, FvgSize, DisplacementSize, SweepDepth, ZoneWidth2, BosDistance;
        public double MaxDrawdown = double.NaN, Slope = double.NaN, VolumeRatio = double.NaN;
        internal double FillPrice = double.NaN, ExitPrice = double.NaN, Mfe = double.NaN, Mae = double.NaN, Pnl = double.NaN;
        public double Atr = double.NaN;
        public string RejectNote = StringResources.B(), RejectDetail = StringResources.B();
        public bool IsArmed, IsFilled;
        internal MpIzeStage PendingStage;
        internal bool IsBlocked, IsWaiting;
        public string ZoneName = StringResources.B(), SessionName = StringResources.B(), Symbol = StringResources.B();
        public bool IsLong2, HasDisplacement, HasFvg, HasSweep2, HasBos2;
        internal int ConfirmBar, SweepBar, DisplacementBar, BosBar, EntryBar, StopBar, TargetBar;
        internal int EntryStage = -1, ExitStage = -1;
        internal InstitutionalZone Zone;
        internal int Rank2 = -1;
        internal bool IsMitigated;
        public int MaxTouches, Attempts;
        public DateTime ExpiresAt;
        internal bool ExpiredFlag, IsCancelled;
        internal int Priority;
        internal DateTime ReadyAt;
        public string Tag = StringResources.B();

        public DateTime Inval15MTime = DateTime.MinValue, Inval15MClose = DateTime.MinValue;

        /// <summary>
        /// True only when Inval15MTime is no longer DateTime.MinValue and Inval15MClose differs
        /// from the bucket that QuarterHourBucket returns for that time.
        /// </summary>
        public bool Inval15MWouldDiffer =>
            Inval15MTime != DateTime.MinValue && Inval15MClose != App.Trading.Zones.ZoneEngine.QuarterHourBucket(Inval15MTime);
        /// <summary>
        /// Minutes from Inval15MTime to Inval15MClose, or NaN while either one is still MinValue.
        /// For example, 10:07 and 10:15 give 8, and a close earlier than the time gives a negative
        /// value.
        /// </summary>
        public double Inval15MDelayMin =>
            (Inval15MTime == DateTime.MinValue || Inval15MClose == DateTime.MinValue) ? double.NaN
            : (Inval15MClose - Inval15MTime).TotalMinutes;

        /// <summary>
        /// The 0.08 bound is inclusive, so a size of exactly 0.08 counts as large; without HasFvg
        /// the size is ignored.
        /// </summary>
        public bool HasLargeFvg => HasFvg && FvgSize >= 0.08;
        /// <summary>
        /// A NaN slope is never aligned. A Side above zero needs Slope below 0.5, and a zero or
        /// negative Side needs it above 0.5, so a slope of exactly 0.5 fails for both.
        /// </summary>
        public bool PDAligned => !double.IsNaN(Slope) && (Side > 0 ? Slope < 0.5 : Slope > 0.5);
        /// <summary>
        /// A NaN ratio gives false; 1.2 itself passes.
        /// </summary>
        public bool VolumeConfirmation => !double.IsNaN(VolumeRatio) && VolumeRatio >= 1.2;
        /// <summary>
        /// Picks one of three texts: for both IsLong2 and HasLargeFvg, for exactly one of them, or
        /// for neither.
        /// </summary>
        public string Quality =>
            IsLong2 && HasLargeFvg ? StringResources.wr() : ((IsLong2 || HasLargeFvg) ? StringResources.Tv() : StringResources.wS());
        /// <summary>
        /// StageIndex values 7, 8 and 9 count as dead; 6 and 10 do not.
        /// </summary>
        public bool Dead => StageIndex >= 7 && StageIndex <= 9;

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the same Zone object with the source.
        /// </summary>
        public Candidate2 Clone() { return (Candidate2)MemberwiseClone(); }
    }
}
