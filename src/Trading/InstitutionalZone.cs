/*
 * Stores one institutional zone: its price range and midpoint, formation and touch times, scores,
 * direction flags, first and last rejection, sweep, current stage and reject code.
 */
using System;

using VelneFenLib.MCEPro;

using Resources;

namespace Trading
{
    public sealed class InstitutionalZone
    {
        public int Index, TouchCount;
        public System.DateTime FormedTime, LastTouchTime;
        public double Top, Bottom, ZoneMid;
        public string Label = StringResources.B(), Direction = StringResources.B(), Status = StringResources.B(),
            Comment = StringResources.B();
        /// <summary>
        /// These three start as NaN, unlike the other doubles, which start at zero.
        /// </summary>
        public double Score = double.NaN, Risk = double.NaN, Target = double.NaN;
        public double ZoneWidth, BodyFraction, WickFraction, Fvg, Mitigation, Displacement, Volume;
        public bool IsBullish;
        public bool IsFresh, HasSweep, HasBos;
        public RejectInfo FirstReject, LastReject;
        public SweepInfo Sweep;
        public string StartTag = StringResources.ajR(), EndTag = StringResources.ajR();
        public bool IsValid, IsExpired;
        public MpIzeStage CurrentStage;
        public MpIzeReject RejectCode;
    }
}
