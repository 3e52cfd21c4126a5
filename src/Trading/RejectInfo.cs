/*
 * Records one rejection: whether it fired and is valid, its reason, bar span and price range.
 */
using Resources;

namespace Trading
{
    public sealed class RejectInfo
    {
        public bool Triggered, Valid;
        public VelneFenLib.MCEPro.MpIzeReject Reason;
        public int StartBar, EndBar;
        public double Low = double.NaN, High = double.NaN;
        public string Text = StringResources.B();
    }
}
