/*
 * Holds one day's start, end and review times with its open, high, low, close and pivot prices as
 * plain public fields; Version starts at 1.
 */
using System;


namespace App.Protection
{
    public sealed class DaySnapshot
    {
        public DateTime StartTime;
        public DateTime EndTime;
        public DateTime ReviewTime;
        public double OpenPrice;
        public double HighPrice;
        public double LowPrice;
        public double ClosePrice;
        public double PivotPrice;
        public int Version = 1;
    }
}
