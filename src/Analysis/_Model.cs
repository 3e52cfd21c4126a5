/*
 * Plain data holders with public fields and no behaviour, filled and read elsewhere. Numeric
 * fields start as NaN to mark an unset value, text fields start from StringResources values, and
 * collections are readonly and created with the object, so only their contents change.
 * CatalogState gathers the other types together with funding lookups and per-key series.
 */
using System;
using System.Collections.Generic;
using App.Protection;
using Resources;
using VelneFenLib;

namespace Analysis
{
    public sealed class MarketSnapshot
    {
        public bool IsStale;
        public string Symbol = StringResources.B();
        public string Name = StringResources.B();
        /// <summary>
        /// Enabled unless a caller clears it.
        /// </summary>
        public bool IsEnabled = true;
        public double OpenPrice = double.NaN;
        public double ClosePrice = double.NaN;
        public double HighPrice = double.NaN;
        public double LowPrice = double.NaN;
        public double TargetPrice = double.NaN;
        public double StopPrice = double.NaN;
    }

    public sealed class ProductRecord
    {
        public int Priority;
        public bool IsPinned;
        public string Title = StringResources.B();
        public string Description = StringResources.B();
        public double MinValue = double.NaN;
        public double MaxValue = double.NaN;
        public double Weight = double.NaN;
        public double Rate = double.NaN;
        public readonly List<string> Tags = new List<string>();
    }

    public sealed class CatalogItem
    {
        public string Code = StringResources.B();
        public string Label = StringResources.B();
        public string Family = StringResources.acG();
        public string Notes = StringResources.B();
        /// <summary>
        /// Starts at 1 so an unset multiplier leaves values unchanged when applied.
        /// </summary>
        public double Multiplier = 1d;
    }

    public sealed class CatalogGroup
    {
        public bool IsDefault;
        public string GroupName = StringResources.B();
        public string Title = StringResources.B();
        public string Category = StringResources.B();
        public string Summary = StringResources.B();
        public readonly List<CatalogItem> Items = new List<CatalogItem>();
    }

    public sealed class CatalogState
    {
        /// <summary>
        /// Unlike the collections below, both lookups stay null until assigned, so readers must
        /// check for null.
        /// </summary>
        public Dictionary<string, FundingState> ZonesByKey;
        public Dictionary<string, ScFundedSource> FundingByKey;
        public readonly List<MarketSnapshot> Markets = new List<MarketSnapshot>();
        public readonly List<ProductRecord> Products = new List<ProductRecord>();
        public readonly List<ScanSession> Offers = new List<ScanSession>();
        public readonly List<SourceEntry> Rules = new List<SourceEntry>();
        public CatalogGroup Catalog = new CatalogGroup();
        /// <summary>
        /// Series keys are matched ignoring case.
        /// </summary>
        public readonly Dictionary<string, double[]> Series = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        public string SelectedFamily = StringResources.Yd();
        /// <summary>
        /// DateTime.MinValue means the state has never been updated.
        /// </summary>
        public DateTime LastUpdated = DateTime.MinValue;
    }

    public sealed class TradeSettings
    {
        public int MinLots;
        public int MaxLots;
        public int StepCount;
        public int RetryCount;
        public bool IsEnabled;
        public LimitResult Mode;
        public int StartHour;
        public int EndHour;
        public bool UseCache;
        public string Code = StringResources.B();
        public string Description = StringResources.B();
        public string Region = StringResources.B();
        /// <summary>
        /// Starts from Ky rather than B, unlike the other text fields.
        /// </summary>
        public string Currency = StringResources.Ky();
        public string Broker = StringResources.B();
        public string Account = StringResources.B();
        public string Portfolio = StringResources.B();
        /// <summary>
        /// The price and limit fields stay NaN until set, so arithmetic on them yields NaN rather
        /// than a misleading zero.
        /// </summary>
        public double Threshold = double.NaN;
        public double StopLoss = double.NaN;
        public double TakeProfit = double.NaN;
        public string Platform = StringResources.B();
        public string Template = StringResources.B();
        public double EntryPrice = double.NaN;
        public double ExitPrice = double.NaN;
        public double Spread = double.NaN;
    }
}
