/*
 * Holds one mutable record of prices, paired values, text fields and zone lists, whose defaults
 * mark which figures are still unset.
 */
namespace App.Guard
{
    public sealed class Snapshot 
    {
        /// <summary>
        /// Open and High, with their values, start at 0, unlike the NaN-initialized prices below.
        /// </summary>
        public System.DateTime Time;
        public double Open;
        public double OpenValue;
        public double High;
        public double HighValue;
        public int Kind;
        public ZoneCollection Primary;
        public ZoneCollection Secondary;
        public bool IsUpdated;
        /// <summary>
        /// NaN separates an unset price from a real zero; test it with double.IsNaN, since NaN
        /// never equals itself.
        /// </summary>
        public double Mid = double.NaN;
        public double MidValue = double.NaN;
        public double Bid = double.NaN;
        public double BidValue = double.NaN;
        /// <summary>
        /// Source and Target share one resource default, as do Owner and Group.
        /// </summary>
        public string Label = Resources.StringResources.GetDefaultLabel();
        public string Code = Resources.StringResources.StringAt6177();
        public string Source = Resources.StringResources.GetDefaultEndpointText();
        public string Target = Resources.StringResources.GetDefaultEndpointText();
        public string Region = Resources.StringResources.GetDefaultRegionText();
        public string Status = Resources.StringResources.StringAt6178();
        public string Owner = Resources.StringResources.GetDefaultOwnerText();
        public string Group = Resources.StringResources.GetDefaultOwnerText();
        public double Low = double.NaN;
        public double LowValue = double.NaN;
        public double Close = double.NaN;
        public double CloseValue = double.NaN;
        public double Volume = double.NaN;
        public double VolumeValue = double.NaN;
        /// <summary>
        /// -1 lies outside any list position, so it marks an unset index.
        /// </summary>
        public int Index = -1;
        /// <summary>
        /// readonly fixes only the reference; items can still change, and each instance gets its
        /// own list.
        /// </summary>
        public readonly System.Collections.Generic.List<ZoneCollection> Positions = new System.Collections.Generic.List<ZoneCollection>();
        public readonly System.Collections.Generic.List<ZoneCollection> Orders = new System.Collections.Generic.List<ZoneCollection>();
        public readonly System.Collections.Generic.List<ZoneSummary> Trades = new System.Collections.Generic.List<ZoneSummary>();
        public IndicatorReading Config = new IndicatorReading();
    }
}
