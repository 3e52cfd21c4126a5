/*
 * Holds one alert record: when it fired, the trade setup behind it, and its display text.
 */
using System;
using Resources;

namespace App.Guard
{
    public sealed class AlertInfo
    {
        public DateTime Time;
        public TradeSetup Source;
        public string Title = StringResources.B(), Message = StringResources.B(), Symbol = StringResources.B();
        public string Detail = StringResources.B();
    }
}
