/*
 * Holds one setup's evaluation: the point components and total score, gate flags, grade and the
 * text shown in audit columns. Evaluate fills it and BuildRow reads it back without re-running the
 * maths. Flags start true, so a new instance counts as passing until Evaluate clears them.
 * IsBlocked combines the flags with the per-gate modes in ScoreSettings, while PassesAll ignores
 * the modes.
 */
using Resources;
using VelneFenLib.Market;

namespace App.Guard
{
    /// <summary>
    /// Score breakdown for one setup, so the audit table can show every
    /// column without re-running the evaluation.
    /// </summary>
    public sealed class SignalScore
    {
        /// <summary>
        /// Score is the rounded, clamped sum of the seven point fields; PenaltyPoints is zero or
        /// negative.
        /// </summary>
        public double Score;
        public double TrendPoints;
        public double LevelPoints;
        public double MomentumPoints;
        public double StructurePoints;
        public double StopPoints;
        public double DistancePoints;
        public double PenaltyPoints;
        public bool NeedsReview;
        public bool Unconfirmed;
        /// <summary>
        /// Evaluate never sets this. BuildRow shows it only when it is positive.
        /// </summary>
        public int Rank;

        public string Category   = StringResources.StringAt2();
        public string Instrument = StringResources.StringAt2();
        public string Decision   = StringResources.StringAt2();
        public bool StructureOk = true;
        public bool TrendOk     = true;
        public bool VolumeOk    = true;
        public bool MomentumOk  = true;
        public bool SpreadOk    = true;
        public bool TimingOk    = true;
        public string Grade      = StringResources.StringAt2();
        public string Reasons    = StringResources.StringAt2();
        public string Strength   = StringResources.StringAt2();
        public string TrendState = StringResources.StringAt2();
        public string Hint       = StringResources.StringAt2();
        public string Anchor     = StringResources.StringAt2();
        public string Age        = StringResources.StringAt2();
        public string Detail     = StringResources.StringAt2();
        public string Origin     = StringResources.StringAt2();
        /// <summary>
        /// Stays NaN unless a zone or a signal was found. A NaN value earns no LevelPoints and
        /// fails TrendOk for most categories.
        /// </summary>
        public double Proximity  = double.NaN;

        /// <summary>True when any gate set to ACTIVE has failed.</summary>
        public bool IsBlocked(ScoreSettings settings)
        {
            // Checks five mode and flag pairs; any pair with an ACTIVE mode and a false flag
            // blocks the setup.
            return (settings.StructureMode == RadMode.ACTIVE && !StructureOk)
                || (settings.VolumeMode == RadMode.ACTIVE && !TrendOk)
                || (settings.MomentumMode == RadMode.ACTIVE && !VolumeOk)
                || (settings.SpreadMode == RadMode.ACTIVE && !MomentumOk)
                || (settings.TimingMode == RadMode.ACTIVE && !TimingOk);
        }

        /// <summary>
        /// Unlike IsBlocked, this ignores the modes and requires all six flags, SpreadOk included.
        /// </summary>
        public bool PassesAll
        {
            get { return StructureOk && TrendOk && VolumeOk && MomentumOk && SpreadOk && TimingOk; }
        }
    }
}
