/*
 * Collects one zone's evaluated state: touch counts and times, price range and measures, setup
 * flags, the stage reached and the reject reason, plus labels.
 */
using System;
using Resources;
using VelneFenLib.Auto;

namespace App.Trading.Zones
{
    public sealed class ZoneEvaluation
    {
        public int Index;
        public int Touches;
        public DateTime FirstTouchTime;
        public DateTime LastTouchTime;
        public double LowPrice;
        public double HighPrice;
        public double Width;
        public double Depth;
        public double Slope;
        public double Volume;
        public double Drift;
        public double Pressure;
        public double PdPosition;
        public double VolumeRatio;
        public bool IsBull;
        public bool HasFvg;
        public bool HasSweep;
        public bool HasDisplacement;
        /// <summary>
        /// FirstCheck, LastCheck and Inval15M have no initializer, so they are null until assigned.
        /// </summary>
        public StageOutcome FirstCheck;
        public StageOutcome LastCheck;
        public TouchOutcome Inval15M;
        public bool IsFresh;
        public bool IsMitigated;
        public MpIzeStage Stage;
        public MpIzeReject Reject;
        public string Label = StringResources.B();
        public string Source = StringResources.B();
        public string Detail = StringResources.B();
        public string Tag = StringResources.B();
        /// <summary>
        /// Top, Bottom and Mid start as NaN, so an unset level cannot pass for a real price,
        /// whereas LowPrice and HighPrice above start at zero.
        /// </summary>
        public double Top = double.NaN;
        public double Bottom = double.NaN;
        public double Mid = double.NaN;
        public string QualityLabel = StringResources.ajR();
        public string AlignmentLabel = StringResources.ajR();
    }
}
