/*
 * Groups numeric defaults as public mutable fields, such as a tick size of 0.25 and a pivot radius
 * of 2, with no behavior of its own.
 */
namespace Licensing
{
    public sealed class ZoneThresholds
    {
        public double TickSize=0.25;
        public double ImpulseRangeFactor=2.0;
        public double ImpulseBodyFactor=3.0;
        public double HighVolumeRatio=4.0;
        public double RejectionWickRatio=6.0;
        public double MinRangeFactor=0.6;
        public int LookbackBars=10;
        public int StaleLevelBars=15;
        public int PivotRadius=2;
        public double RejectionVolumeRatio=2.0;
        public int ZoneExpiryBars=30;
    }
}
