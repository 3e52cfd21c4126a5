/*
 * Plain data record for one price bar: its position, timestamp, open, high, low and close prices,
 * and volume.
 */
using System;

namespace App.Guard
{
    public sealed class Candle
    {
        public int Index;
        public DateTime Time;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public double Volume;
    }
}
