/*
 * Holds the tunable inputs SignalEvaluator reads: point weights, penalty cap, fit threshold and
 * downgrade switch. SignalScore.IsBlocked reads its per-gate modes. Copy gives callers an
 * independent instance to change without touching shared settings.
 */
using Resources;
using VelneFenLib.Market;

namespace App.Guard
{
    /// <summary>
    /// Tunable scoring parameters. Each gate has its own <see cref="RadMode"/>.
    /// </summary>
    public sealed class ScoreSettings
    {
        /// <summary>
        /// Every gate starts in SHADOW. SignalScore.IsBlocked only lets a failed flag block when
        /// the mode it checks is ACTIVE.
        /// </summary>
        public RadMode TrendMode     = RadMode.SHADOW;
        public RadMode StructureMode = RadMode.SHADOW;
        public RadMode VolumeMode    = RadMode.SHADOW;
        public RadMode MomentumMode  = RadMode.SHADOW;
        public RadMode SpreadMode    = RadMode.SHADOW;
        public RadMode TimingMode    = RadMode.SHADOW;

        public string GroupKey = StringResources.StringAt5044();

        // Score weights.
        public double PrimaryWeight   = 20;
        /// <summary>
        /// With the defaults, the six weights add up to 95. A score can therefore reach 95 before
        /// the penalty, and Evaluate clamps the total to 0–100.
        /// </summary>
        public double SecondaryWeight = 20;
        public double TertiaryWeight  = 15;
        public double StructureWeight = 20;
        public double StopWeight      = 10;
        public double DistanceWeight  = 10;

        /// <summary>
        /// Caps the summed raw penalty. Raw penalties can reach 20, so the default 15 limits the
        /// deduction to −15.
        /// </summary>
        public double MaxPenalty   = 15.0;
        /// <summary>
        /// Evaluate adds a 5-point penalty when the snapshot CloseValue is at or above this value.
        /// </summary>
        public double FitThreshold = 1.5;

        /// <summary>If true, the top grade is downgraded when the structure bias does not confirm the side.</summary>
        public bool DowngradeUnconfirmed = true;

        /// <summary>
        /// Joins labels and values into one line. Non-string values are turned to text by
        /// string.Concat, so numbers follow the current culture.
        /// </summary>
        public string Describe()
        {
            return string.Concat(new object[]
            {
                StringResources.StringAt6254(), TrendMode,
                StringResources.StringAt6255(), StructureMode,
                StringResources.StringAt6256(), VolumeMode,
                StringResources.StringAt6257(), MomentumMode,
                StringResources.StringAt6258(), SpreadMode,
                StringResources.StringAt6259(), TimingMode,
                StringResources.StringAt6260(), GroupKey,
                StringResources.StringAt6261(), PrimaryWeight,
                StringResources.StringAt173(), SecondaryWeight,
                StringResources.StringAt173(), TertiaryWeight,
                StringResources.StringAt173(), StructureWeight,
                StringResources.StringAt173(), StopWeight,
                StringResources.StringAt173(), DistanceWeight,
                StringResources.StringAt6262(), MaxPenalty
            });
        }

        /// <summary>
        /// This is a shallow clone. That is enough here, because every field is an enum, number,
        /// bool or immutable string.
        /// </summary>
        public ScoreSettings Copy()
        {
            return (ScoreSettings)MemberwiseClone();
        }
    }
}
