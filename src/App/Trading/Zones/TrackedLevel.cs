/*
 * Holds one tracked price level: a band from LowerBound to UpperBound (NaN until set), its symbol,
 * title, note, weight, sequence, active and locked flags, and creation and expiry times, with
 * expiry defaulting to DateTime.MaxValue.
 */
namespace App.Trading.Zones
{
    using Resources;

    public sealed class TrackedLevel
    {
        public VelneFenLib.Auto.MpVisKind Visibility;
        public int Sequence;
        public int Weight;
        public bool IsActive;
        public bool IsLocked;
        public System.DateTime CreatedAt;
        public string Symbol = StringResources.B();
        public string Title = StringResources.B();
        public string Note = StringResources.B();
        public System.DateTime ExpiresAt = System.DateTime.MaxValue;
        public double LowerBound = double.NaN;
        public double UpperBound = double.NaN;
    }
}
