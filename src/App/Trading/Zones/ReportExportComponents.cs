/*
 * Data classes for a trading report export. ReturnTracker keeps dated returns and judges them fit
 * by count, mean against a target, and the longest streak of losing months; Estado turns that
 * verdict into a status text. ReportRow carries one trade's figures and flattens them into one
 * delimited line via ToCsvLine. Snapshot entries hang off a row's list, and ReportGroup pairs a
 * row with a title, label and weight.
 */
using System;
using VelneFenLib;
using Resources;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Trading3;

namespace App.Trading.Zones
{
    public sealed class ReturnTracker
    {
        /// <summary>
        /// Apto needs at least this many entries, and Estado reports the shortfall before any other
        /// check.
        /// </summary>
        public const int MinObservations = 30;
        /// <summary>
        /// Apto accepts a mean down to TargetReturn minus this value, so a target of 1.0 accepts a
        /// mean of 0.7 or more, as long as it is also above zero.
        /// </summary>
        public const double Tolerance = 0.3;
        /// <summary>
        /// Apto fails once more than this many negative months occur in a row.
        /// </summary>
        public const int MaxNegativeRun = 2;
        public VelneFenLib.MpSetupKind SetupKind;
        public string Caption = StringResources.B();
        public bool IsLive;
        public bool IsPaused;
        public double TargetReturn;
        public readonly List<KeyValuePair<DateTime, double>> Returns = new List<KeyValuePair<DateTime, double>>();
        public int Count
        {
            get
            {
                return Returns.Count;
            }
        }
        public double MeanReturn
        {
            get
            {
                // An empty list yields 0 rather than letting Average throw on an empty sequence.
                if (Returns.Count <= 0)
                {
                    return 0.0;
                }
                return Returns.Average(entry => entry.Value);
            }
        }
        public int NegRun
        {
            get
            {
                var run = 0;
                var longest = 0;
                var returns = Returns;
                // The key Year*100+Month sorts in time order and keeps the same month of different
                // years apart.
                var byMonth = returns.GroupBy(entry => entry.Key.Year * 100 + entry.Key.Month);
                var ordered = byMonth.OrderBy(group => group.Key);
                var monthlyTotals = ordered.Select(group => group.Sum(entry => entry.Value)).ToList();
                foreach (double total in monthlyTotals)
                {
                    // A total of zero or more resets the streak. Monthly totals -1, -2, 3, -1 give
                    // runs 1, 2, 0, 1, so the result is 2. Months with no entries are absent from
                    // the list, so a gap does not break a streak.
                    run = total < 0.0 ? run + 1 : 0;
                    longest = Math.Max(longest, run);
                }
                return longest;
            }
        }
        public bool Apto
        {
            get
            {
                // Each read redoes the averaging and the monthly grouping, and MeanReturn is
                // computed twice here.
                return Count >= MinObservations && MeanReturn > 0.0 && MeanReturn >= TargetReturn - Tolerance && NegRun <= MaxNegativeRun;
            }
        }
        public string Estado
        {
            get
            {
                // The count check runs first, so a short history reports the shortfall instead of
                // the mean, target and run figures.
                if (Count < MinObservations)
                {
                    return StringResources.ahR() + Count + StringResources.bi() + MinObservations + StringResources.Pi();
                }
                if (!Apto)
                {
                    // Mean and target use the same format pattern with the invariant culture, so
                    // the text does not change with the machine locale.
                    return StringResources.ahr() + MeanReturn.ToString(StringResources.ahS(), CultureInfo.InvariantCulture) + StringResources.ahs() + TargetReturn.ToString(StringResources.ahS(), CultureInfo.InvariantCulture) + StringResources.ahT() + NegRun + StringResources.aN();
                }
                return StringResources.aht();
            }
        }
    }
    public sealed class Snapshot
    {
        public TradePosition Owner;
        public double Weight;
        public double Opening;
        public double Peak;
        public double Trough;
        public double Ending;
        public bool IsClosed;
        public DateTime OpenedOn;
        public string Title = StringResources.B();
        public string Memo = StringResources.B();
    }
    public sealed class ReportRow
    {
        public int RowNumber;
        public int TradeCount;
        public bool IsLong;
        public bool IsShort;
        public bool IsHedged;
        public double GrossProfit;
        /// <summary>
        /// NaN marks a value that was never set, and ToCsvLine writes it as the B() text instead of
        /// a number.
        /// </summary>
        public double FirstValue = double.NaN;
        public double NetProfit;
        public double Margin;
        public double Units;
        public double Commission;
        public double Slippage;
        public string Symbol = StringResources.B();
        public string Strategy = StringResources.B();
        public string Header()
        {
            return StringResources.ahU();
        }
        public string Market = StringResources.B();
        public string Exchange = StringResources.B();
        public string Currency = StringResources.B();
        public string Comment = StringResources.B();
        public string Description = StringResources.B();
        public string Tags = StringResources.B();
        public string Remarks = StringResources.B();
        public double TotalBuy;
        public double TotalSell;
        public double Exposure;
        public double BestValue;
        public double WorstValue;
        public double AverageValue;
        public double MedianValue;
        public double SpreadValue;
        public DateTime StartTime;
        public DateTime EndTime;
        public DateTime ClosedTime;
        public TradePosition Portfolio;
        public double LastValue = double.NaN;
        public int Rank;
        public readonly List<Snapshot> Snapshots = new List<Snapshot>();
        public bool IsValid;
        public string ToCsvLine()
        {
            var culture = CultureInfo.InvariantCulture;
            // NaN becomes the B() text and every other value uses one fixed pattern with the
            // invariant culture.
            Func<double, string> format = value =>
            {
                return double.IsNaN(value) ? StringResources.B() : value.ToString(StringResources.Eo(), culture);
            };
            // Column order is fixed by this array. The free-text fields Comment, Tags, Description
            // and Remarks have the separator replaced so they cannot add columns. The minutes
            // column is truncated to an int. The two per-unit columns fall back to 0 when Units is
            // zero or negative, which avoids dividing by zero.
            return string.Join(StringResources.Bp(), new string[]
                {
                    Symbol,
                    IsLong ? StringResources.Br() : StringResources.BR(),
                    Market,
                    Strategy,
                    Exchange,
                    TradeCount > 0 ? StringResources.bD() : StringResources.bc(),
                    MarketSchedule.SessionNameAt(EndTime),
                    StartTime.ToString(StringResources.BQ(), culture),
                    EndTime.ToString(StringResources.BQ(), culture),
                    ClosedTime.ToString(StringResources.BQ(), culture),
                    ((int) (ClosedTime - EndTime).TotalMinutes).ToString
                        (culture),
                    format(GrossProfit),
                    format(NetProfit),
					format(Units),
					format(Commission),
					format(Slippage),
					Currency,
					Comment.Replace(StringResources.Bp(), StringResources.BS()),
					format(LastValue),
					format(BestValue),
					format(WorstValue),
					format(MedianValue),
					format(AverageValue),
					format(TotalBuy),
					format(TotalSell),
					format(Units > 0.0 ? TotalBuy / Units : 0.0),
					format(Units > 0.0 ? TotalSell / Units : 0.0),
					Tags.Replace(StringResources.Bp(), StringResources.BS()),
					Description.Replace(StringResources.Bp(), StringResources.BS()),
					IsHedged ? StringResources.Br() : StringResources.BR(),
					Remarks.Replace(StringResources.Bp(), StringResources.BS())
				});
		}
	}
	/// <summary>
	/// Pairs one ReportRow with a title, a label and a weight.
	/// </summary>
	public sealed class ReportGroup
	{
		public string Title = StringResources.B();
		public string Label = StringResources.B();
		public ReportRow Report;
		public double Weight;
	}
}
