/*
 * Tunable parameters passed into IndicatorEngine; periods, windows and lookbacks count bars.
 */
using System;

namespace Licensing {
    public class StrategySettings {
        public bool ReverseSignals;
        public double PullbackRatio = 0.25;
        public TimeSpan SessionStart = new TimeSpan(9, 30, 0);
        public TimeSpan SessionEnd = new TimeSpan(16, 0, 0);
        public bool UseVolumeFilter = true;
        public int MaxSignalsPerDay = 10;
        public int MinSignalsPerDay = 5;
        /// <summary>
        /// Snapshots report enough history only once this many bars exist and ATR is positive.
        /// </summary>
        public int AtrWarmup = 30;
        public int TrendConfirmBars = 3;
        /// <summary>
        /// AtrPeriod divides the Wilder update, so 0 yields a non-finite ATR.
        /// </summary>
        public int AtrPeriod = 14;
        public int EmaPeriod = 20;
        public int VolumeLookback = 20;
        public int MomentumPeriod = 15;
        /// <summary>
        /// SlopeThreshold, MeanBandRatio, MomentumThreshold and AccelerationThreshold are compared
        /// with ATR-scaled values, so 0.25 means a quarter of one ATR.
        /// </summary>
        public double SlopeThreshold = 0.10;
        public double MeanBandRatio = 0.25;
        public double MomentumThreshold = 0.50;
        public double ScaleFactor = 1.50;
        public double AccelerationThreshold = 0.50;
        /// <summary>
        /// Pivots need 2 × SwingWindow + 1 bars and are confirmed SwingWindow bars late.
        /// </summary>
        public int SwingWindow = 3;
        public int BreakoutLookback = 20;
        /// <summary>
        /// Recent-breakout flags cover FlagWindow + 1 bars including the current one.
        /// </summary>
        public int FlagWindow = 3;
        public double ExtensionFactor = 1.50;
        public int RetraceBars = 2;
        public int ExitBars = 4;
        public int EntryDelayBars = 1;
        public int CooldownBars = 2;
        public int HistoryLimit = 60;
        public double StopMultiplier = 1.0;
        public double TargetRatio = 0.25;
        public int RsiPeriod = 15;
        public int MinSignalCount = 3;
        public double RiskFactor = 1.0;
        public int StopBars = 3;
        public int TargetBars = 20;
        public double CapMultiplier = 4.0;
        public int ChannelLength = 20;
        public int ChannelShortLength = 15;
        public int PivotSpan = 10;
        public int PivotShortSpan = 10;
        public int GapLookback = 15;
        public int GapShortLookback = 15;
        public int OpenRangeBars = 15;
        public int OpenRangeShort = 15;
        public int OverlapBars = 35;
        public int OverlapShortBars = 30;
    }
}
