/*
 * Mutable data holders for price zones. A PriceZone carries bounds, counters, times and labels,
 * and a ZoneCollection groups zones around a reference price.
 */
using System;
using System.Collections.Generic;
using Resources;

namespace App.Guard
{
    public sealed class PriceZone
    {
        public int createdBarIndex;
        public double lowPrice;
        public double highPrice;
        public int touchCount;
        public int testCount;
        public int sweepCount;
        public int acceptCount;
        public int reclaimCount;
        public DateTime createdAt;
        public DateTime lastTouchedAt;
        public double peakExcursion;
        public double troughExcursion;
        public double meanExcursion;
        public double zoneStrength;
        public double ageMinutes;
        public double strengthScore;
        public double volumeWeight;
        public int statusCode;
        public string Summary = StringResources.B();
        public string Description = StringResources.B();
        public string Label = StringResources.B();
        public string Kind = StringResources.alg();
        public int Priority = -1;

        /// <summary>
        /// True only when the band is wider than 1e-9, so a zone with equal bounds reads false.
        /// </summary>
        public bool Zone { get { return highPrice - lowPrice > 1e-09; } }
        public double Mid { get { return (lowPrice + highPrice) / 2.0; } }

        /// <summary>
        /// Signed result: positive above highPrice, negative below lowPrice, 0 inside. Example: low
        /// 100, high 102 and price 98.5 give -1.5.
        /// </summary>
        public double DistanceFromZone(double price)
        {
            if (price > highPrice)
            {
                return price - highPrice;
            }

            return price < lowPrice ? price - lowPrice : 0.0;
        }
    }

    public sealed class ZoneCollection
    {
        public readonly List<PriceZone> Zones = new List<PriceZone>();
        /// <summary>
        /// Throws when Zones is empty, as the list indexer does.
        /// </summary>
        public PriceZone Top { get { return Zones[0]; } }
        public double referencePrice;
        public double Tolerance;
        public string Text = StringResources.B();

        public double NormalizedDistance(double price, double range)
        {
            // Positive when referencePrice is above price; NaN for a zero or negative range.
            return range > 0.0 ? (referencePrice - price) / range : double.NaN;
        }
    }
}
