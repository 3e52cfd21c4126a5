/*
 * A plain record of one zone's rank, start time, price range, width and slope. Every field starts
 * at zero, false or DateTime.MinValue.
 */
using System;

namespace App.Trading.Zones
{
    public sealed class ZoneMetrics
    {
        public int Rank;
        public DateTime StartTime;
        public double Span;
        public double MinPrice;
        public double MaxPrice;
        public double MidPrice;
        public double Width;
        public double Slope;
        public bool IsValid;
    }
}
