/*
 * Holds a trade candidate for one setup profile and turns it into a Trading3.TradeSetup for
 * display. ToRecord maps fields one to one and builds a detail text that either shows the
 * profile's zone timeout or this record's target price.
 */
using System;
using System.Globalization;
using Resources;
using VelneFenLib;

namespace Indicators
{
    /// <summary>
    /// A recorded trade candidate for a setup profile, convertible to a trade setup for display.
    /// </summary>
    public sealed class TradeRecord
    {
        public SetupProfile Instrument;
        public int Side;
        public DateTime Timestamp;
        public double Quantity;
        public double EntryPrice;
        public double ExitPrice;

        public string Variant
        {
            get
            {
                // Instrument must be set before this property or ToRecord is read.
                return StringResources.aoY() + Instrument.Code;
            }
        }

        public Trading3.TradeSetup ToRecord()
        {
            // When the profile's mode and zone both match fixed values, the setup carries the zone
            // timeout and the take-profit price is left empty.
            bool zoneWindowed = Instrument.Mode == StringResources.BbT() && Instrument.Zone == StringResources.Ll();
            Trading3.TradeSetup signal = new Trading3.TradeSetup();
            signal.SetupKind = VelneFenLib.MpSetupKind.Motor;
            signal.Timeframe = Variant;
            signal.Rank = Side;
            // Quantity goes into Entry and the entry price into Risk, so readers of the setup must
            // follow this mapping.
            signal.Entry = Quantity;
            signal.Risk = EntryPrice;
            signal.TakeProfit = zoneWindowed ? double.NaN : TargetPrice;
            // Zero means no timeout for setups outside the windowed case.
            signal.Target = zoneWindowed ? Instrument.ZoneTimeout : 0.0;
            signal.IsValid = Instrument.DeviceEnabled;
            signal.Comment = StringResources.byx() + Instrument.Mode;
            signal.Headline = Notes;
            // Quantity and entry price share one invariant-culture format. A NaN TargetPrice
            // outside the windowed case adds nothing, and the profile hash always closes the text.
            signal.Detail = Instrument.Label + StringResources.Bbo() + Instrument.Owner + StringResources.a() + (Side > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.MQ() + Quantity.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.bV() + EntryPrice.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + (zoneWindowed ? StringResources.Mq() + Instrument.ZoneTimeout.ToString(StringResources.Eo(), CultureInfo.InvariantCulture) + StringResources.Ll() : !double.IsNaN(TargetPrice) ? StringResources.Mq() + TargetPrice.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) : StringResources.B()) + StringResources.BbP() + Instrument.ComputeHash();
            return signal;
        }

        public double TargetPrice = double.NaN;
        public string Notes = StringResources.B();
        public string Reference = StringResources.B();
        public string Memo = StringResources.B();

        public TradeRecord() {
        }
    }
}
