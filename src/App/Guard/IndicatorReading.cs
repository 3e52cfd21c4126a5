/*
 * Holds one set of indicator readings as labels and prices. Text fields all start from the same
 * resource string and numeric fields start as NaN, so an untouched value is never mistaken for
 * zero.
 */
using Resources;

namespace App.Guard
{
    public sealed class IndicatorReading
    {
        public const string NotAvailable = "NOT_AVAILABLE";
        /// <summary>
        /// True only when Status equals one of two resource strings; no other field affects it.
        /// </summary>
        public bool Available { get { return Status == StringResources.aqX() || Status == StringResources.StringAt6175(); } }
        public string Status = StringResources.StringAt6176();
        public string Bias = StringResources.StringAt6176();
        public string Phase = StringResources.StringAt6176();
        public string Trend = StringResources.StringAt6176();
        public string Momentum = StringResources.StringAt6176();
        public string Regime = StringResources.StringAt6176();
        public string Session = StringResources.StringAt6176();
        public double Open = double.NaN;
        public double High = double.NaN;
        public double Low = double.NaN;
        public double Close = double.NaN;
        public double Volume = double.NaN;
        public double Vwap = double.NaN;
        public double Atr = double.NaN;
        public double Rsi = double.NaN;
    }
}
