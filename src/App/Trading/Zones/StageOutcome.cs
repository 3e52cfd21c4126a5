/*
 * Records the result of one stage check: whether it was rejected or armed, the reject reason,
 * counters, and entry and stop prices that stay NaN until set.
 */
using Resources;
using VelneFenLib.Auto;

namespace App.Trading.Zones
{
    public sealed class StageOutcome
    {
        public bool IsRejected;
        public bool IsArmed;
        public MpIzeReject Reject;
        public int Attempts;
        public int BarCount;
        public double EntryPrice = double.NaN;
        public double StopPrice = double.NaN;
        public string Note = StringResources.B();
    }
}
