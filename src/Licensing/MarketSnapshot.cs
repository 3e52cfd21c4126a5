/*
 * Plain data record of one bar's readings for a series; IndicatorEngine.BuildSnapshot fills most
 * fields, with price-derived values in ATR units, and leaves Sequence, IsFlagged,
 * ConfirmationState, Generation and Comment at their defaults.
 */
using System;
using Resources;
using VelneFenLib;

namespace Licensing {
    public class MarketSnapshot {
        public string SeriesName;
        public bool HasEnoughHistory;
        public bool IsFlagged;
        public int Sequence;
        public int BarCount;
        public DateTime BarTime;
        public double ClosePrice;
        public double SmoothedMean;
        public double Atr;
        public double DeviationFromMean;
        public double DeviationPercent;
        public double MeanSlope;
        public double ChangeOneBar;
        public double ChangeThreeBars;
        public double ChangeFiveBars;
        public double AccelerationValue;
        public double VolumeRatio;
        public double MomentumValue;
        public double StdDev;
        public double SlopeChange;
        public double ChangeTenBars;
        public bool IsTrendActive;
        public bool LongBreakout;
        public bool ShortBreakout;
        public bool RecentLongBreakout;
        public bool RecentShortBreakout;
        /// <summary>
        /// MeanState, PivotSignal and MomentumSignal each take -1, 0 or 1; CompositeScore ranges
        /// from -2 to 2.
        /// </summary>
        public int MeanState;
        public int CompositeScore;
        public int PivotSignal;
        public int MomentumSignal;
        public McMom MomentumState;
        public McAccel AccelerationState;
        public McConfirm ConfirmationState;
        public int Generation;
        public string Comment = StringResources.B();

        /// <summary>
        /// MemberwiseClone copies every field by value, so reassigning fields on the copy leaves
        /// the original untouched.
        /// </summary>
        public MarketSnapshot Clone() {
            return (MarketSnapshot)MemberwiseClone();
        }
    }
}
