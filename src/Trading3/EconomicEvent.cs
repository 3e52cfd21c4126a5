/*
 * Holds one calendar event: its time, labels, and the minutes blocked before and after it, which
 * default to 15 and 30.
 */
using System;
using Resources;

namespace Trading3
{
    public sealed class EconomicEvent
    {
        public DateTime EventTime;
        public string Title = StringResources.B();
        public string Country = StringResources.kA();
        public int MinutesBefore = 15;
        public int MinutesAfter = 30;
        public string Currency = StringResources.ka();
    }
}
