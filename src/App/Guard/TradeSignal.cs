/*
 * Output record for one detected entry, filled by ScanForSignals with entry price, stop level,
 * zone bounds, counts and a unique key.
 */
using System;
using Resources;

namespace App.Guard
{
    public sealed class TradeSignal
    {
        public DateTime Time;
        public int Direction;
        public double Price;
        public double Level;
        public double ZoneLow;
        public double ZoneHigh;
        public double Depth;
        public double Distance;
        public double Ratio;
        public int KindId;
        public int Touches;
        public int Bounces;
        public bool IsRetry;
        /// <summary>
        /// Stays NaN when no level lies beyond the entry price in the trade direction.
        /// </summary>
        public double Target = double.NaN;
        public string Kind = StringResources.B();
        public string Note = StringResources.B();
        public string Key = StringResources.B();
        public string Summary = StringResources.B();
    }
}
