/*
 * Carries one touch evaluation's validity, count and label, plus target, stop and entry prices
 * that stay NaN until assigned.
 */
using Resources;

namespace App.Trading.Zones
{
    public sealed class TouchOutcome
    {
        public bool IsValid;
        public int Count;
        public string Label = StringResources.B();
        public double Target = double.NaN;
        public double Stop = double.NaN;
        public double Entry = double.NaN;
    }
}
