/*
 * Stores one zone's full mutable state: counts, price levels, timestamps, flags and labels,
 * several of them internal to the assembly. Unset prices start as NaN and unset bar indexes as -1.
 * The computed properties derive flags and a quality label from these fields without changing
 * them. The Inval15M properties compare the stored invalidation time with the check time, and
 * Snapshot returns a shallow copy that stays fixed while the original keeps changing.
 */
using System;
using Resources;
using VelneFenLib.Auto;

namespace App.Trading.Zones
{
    public sealed class ZoneSnapshot
    {
        public int Touches;
        public int BosCount;
        public int MssCount;
        public int Age;
        public int Bars;
        public int Grade;
        public double Upper;
        public double Lower;
        public double MidLevel;
        public double Gap;
        public double Swing;
        public double DepthRatio;
        public double FvgRatio;
        public double Pressure;
        public double SlopeValue;
        public double Momentum;
        public double Extent;
        public bool IsBull;
        public bool IsBear;
        public bool HasFvg;
        public bool HasSweep;
        public bool HasDisplacement;
        public DateTime StartedAt;
        public DateTime FirstTouchAt;
        public DateTime ConfirmedAt;
        public DateTime ExpiredAt;
        public DateTime LastTouchAt;
        public DateTime ReactionAt;
        public DateTime ClosedAt;
        internal int Phase;
        internal int Rank;
        internal int Step;
        internal int Mode;
        internal int Level;
        internal int Window;
        internal int Limit;
        internal DateTime Anchor;
        internal DateTime Reference;
        public bool IsDisplaced;
        public bool IsSwept;
        internal MpIzeStage Stage;
        internal bool IsRetested;
        internal bool IsLocked;
        /// <summary>
        /// This field holds a reference, so every Snapshot copy shares the same ZoneEvaluation
        /// object with its source.
        /// </summary>
        internal ZoneEvaluation Parent;
        internal bool IsPending;
        public int Count;
        public int Cycle;
        public DateTime LastRefresh;
        internal bool IsCoherent;
        internal bool IsLate;
        internal int Offset;
        internal DateTime ResetAt;
        public DateTime Inval15MTime;
        public DateTime Inval15MCheckTime;

        public string Note = StringResources.B();
        public string Code = StringResources.ajr();
        public string Tag = StringResources.B();
        public string Header = StringResources.B();
        public string Reason = StringResources.B();
        public string Summary = StringResources.B();
        public double TopOffset = double.NaN;
        public double BottomOffset = double.NaN;
        public double Atr = double.NaN;
        public double VolumeRatioValue = double.NaN;
        internal int AnchorBar = -1;
        internal int ReferenceBar = -1;
        internal double OpenPrice = double.NaN;
        internal double ClosePrice = double.NaN;
        internal double BasePrice = double.NaN;
        internal double PeakPrice = double.NaN;
        internal double FloorPrice = double.NaN;
        public string Label = StringResources.B();
        public string Detail = StringResources.B();
        public string Hint = StringResources.B();
        public string Marker = StringResources.B();
        public string Tail = StringResources.B();
        public double Pivot = double.NaN;
        internal int ZoneIndex = -1;
        public string Comment = StringResources.B();

        public bool Inval15MWouldDiffer
        {
            get
            {
                // True when an invalidation time is set and the stored check time differs from the
                // bucket ZoneEngine.QuarterHourBucket computes for that time. An unset
                // invalidation time always gives false.
                return Inval15MTime != DateTime.MinValue
                    && Inval15MCheckTime != ZoneEngine.QuarterHourBucket(Inval15MTime);
            }
        }

        public double Inval15MDelayMin
        {
            get
            {
                // Returns the minutes from invalidation to check, negative if the check came
                // first. For example, a check 8 minutes after gives 8.0, and the result is NaN if
                // either time is still DateTime.MinValue.
                if (Inval15MTime != DateTime.MinValue && Inval15MCheckTime != DateTime.MinValue)
                {
                    return (Inval15MCheckTime - Inval15MTime).TotalMinutes;
                }
                return double.NaN;
            }
        }

        public bool HasStrongFvg
        {
            get
            {
                // For example, with HasFvg set, an FvgRatio of 0.08 counts as strong and 0.079
                // does not. Without HasFvg the ratio is ignored.
                return HasFvg && FvgRatio >= 0.08;
            }
        }

        public bool PDAligned
        {
            get
            {
                // A NaN Atr gives false. With no touches the value must exceed 0.5, and with one
                // or more touches it must be below 0.5, so exactly 0.5 never counts as aligned.
                if (!double.IsNaN(Atr))
                {
                    if (Touches <= 0)
                    {
                        return Atr > 0.5;
                    }
                    return Atr < 0.5;
                }
                return false;
            }
        }

        public bool VolumeConfirmation
        {
            get
            {
                // NaN means there is no reading and gives false. For example, 1.2 passes and 1.19
                // fails.
                return !double.IsNaN(VolumeRatioValue) && VolumeRatioValue >= 1.2;
            }
        }

        public string Quality
        {
            get
            {
                // There are three outcomes: IsBull with a strong FVG, IsBull false without one,
                // and either mixed case. IsBear is not consulted.
                if (IsBull && HasStrongFvg)
                {
                    return StringResources.wr();
                }
                if (!IsBull && !HasStrongFvg)
                {
                    return StringResources.wS();
                }
                return StringResources.Tv();
            }
        }

        public bool Dead
        {
            get
            {
                // The range is inclusive: grades 7, 8 and 9 are dead, while 6 and 10 are not.
                return Grade >= 7 && Grade <= 9;
            }
        }

        public ZoneSnapshot Snapshot()
        {
            // MemberwiseClone copies every field, internal ones included. Value types and strings
            // are independent afterwards, but Parent still refers to the same object.
            return (ZoneSnapshot)MemberwiseClone();
        }
    }
}
