/*
 * Value type recording one position's prices, direction, flow, and fill, close and protection
 * flags at a timestamp; each copy is independent.
 */
using System;

namespace Trading2
{
    public struct PositionSnapshot
    {
        public DateTime Timestamp;
        public double EntryPrice;
        public double StopPrice;
        public double TargetPrice;
        public double HighPrice;
        public double LowPrice;
        public double ClosePrice;
        public bool IsLong;
        public VelneFenLib.NQ.ScFlow Flow;
        public bool IsFilled;
        public bool IsClosed;
        public DateTime ClosedAt;
        public bool IsProtected;
    }
}
