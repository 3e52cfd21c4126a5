/*
 * Tracks progress of one touch sequence. LastIndex and PrevIndex start at -1, so an unset index
 * cannot be mistaken for bar 0.
 */
using System;
using Resources;

namespace App.Trading.Zones
{
    public sealed class TouchState
    {
        public int BarIndex;
        public int Phase;
        public DateTime LastSeen;
        public double Elapsed;
        public int LastIndex = -1;
        public int PrevIndex = -1;
        public string Note = StringResources.B();
    }
}
