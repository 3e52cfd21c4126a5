/*
 * Turns one opening-range analysis result into a chart snapshot made of two parts: price-level
 * lines with ranges, colors and labels, and a block of summary text lines. Build calls Finish on
 * the analyzer once and takes an ATR value and a mid price from the result. These two values
 * express every level's distance from price in ATR units. Debug mode raises how many items are
 * taken from each list and adds extra detail to the labels. The AutoTrader and SignalDetector
 * arguments are optional, and their sections are skipped when they are null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using App.Guard;
using App.Trading.Zones;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using Resources;

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto
    {
        public sealed class RadView
        {
            /// <summary>
            /// One drawable level. Side is +1 for levels built from Positions, -1 for Orders and 0
            /// for zones, and Lo and Hi give the range drawn around Price. Red, Green and Blue are
            /// color channels between 0 and 1, and Dim marks a secondary line.
            /// </summary>
            public sealed class LevelLine
            {
                public string Tag = StringResources.DefaultText();
                public double Price;
                public double Lo;
                public double Hi;
                public int Side;
                public bool Zone;
                public bool Edge;
                public bool Dim;
                public float Red;
                public float Green;
                public float Blue;
                public string Text = StringResources.DefaultText();
                public DateTime LocalTime;
            }

            /// <summary>
            /// Numbers are formatted with the invariant culture so decimal separators do not change
            /// with the machine's locale.
            /// </summary>
            private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

            /// <summary>
            /// Build fills Lines in a fixed order: levels above, then levels below, then zones.
            /// </summary>
            public readonly List<LevelLine> Lines = new List<LevelLine>();
            public readonly List<string> Block = new List<string>();
            public string Regime = StringResources.DefaultText();
            public DateTime Time;

            /// <summary>
            /// toLocal converts the result's timestamps into display time for each line. au and s7
            /// may be null.
            /// </summary>
            public static RadView Build(OpeningRangeAnalyzer r, VelneFenLib.Market.ScGraficoModo mode, Func<DateTime, DateTime> toLocal,
                AutoTrader au, SignalDetector s7)
            {
                var o = new RadView();
                var g = r.Finish();
                o.Time = g.Time; o.Regime = g.Label;
                // atr becomes NaN when BidValue is zero or negative, so each ATR-distance text
                // below is left out instead of dividing by a non-positive value.
                double atr = g.BidValue > 0 ? g.BidValue : double.NaN, px = g.Mid;
                bool dbg = mode == VelneFenLib.Market.ScGraficoModo.DEBUG;

                // Builds a line for a nearby level; the caller passes the side. The color depends
                // only on the label of the level's Top entry. A line is dimmed when that entry's
                // Kind differs from the active kind.
                Func<ZoneCollection, int, RadView.LevelLine> mk = (z, side) =>
                {
                    // This is a signed distance in ATR units. For example, a level at 105 with mid
                    // 100 and atr 2.5 gives (105 - 100) / 2.5 = +2.0, and a level below price
                    // gives a negative value.
                    double dA = !double.IsNaN(atr) ? (z.referencePrice - px) / atr : double.NaN;
                    var pr = z.Top;
                    // The red channel is 0.95 for four highlight labels, 0.55 and 0.35 for two
                    // specific labels, and 0.75 for any other label.
                    float rL = pr.Label == StringResources.HighlightKindA() || pr.Label == StringResources.HighlightKindB() || pr.Label == StringResources.StringAt6088() || pr.Label == StringResources.StringAt6089() ? 0.95f : (pr.Label == StringResources.StringAt6219() ? 0.55f : (pr.Label == StringResources.MutedKind() ? 0.35f : 0.75f));
                    float gL = (pr.Label == StringResources.StringAt6219() || pr.Label == StringResources.MutedKind()) ? 0.75f : 0.75f;
                    float bL = (pr.Label == StringResources.StringAt6219()) ? 0.95f : ((pr.Label == StringResources.MutedKind()) ? 1.00f : 0.45f);
                    return new RadView.LevelLine
                    {
                        Tag = StringResources.GetCachedText312() + z.referencePrice.ToString(StringResources.PriceFormat(), Invariant), Price = z.referencePrice,
                        Lo = pr.lowPrice, Hi = pr.highPrice, Zone = pr.Zone, Side = side,
                        Red = rL, Green = gL, Blue = bL, LocalTime = toLocal(pr.createdAt),
                        Dim = pr.Kind != StringResources.ActiveKind(),
                        Text = (side > 0 ? StringResources.AbovePrefix() : StringResources.BelowPrefix()) + z.Text + StringResources.Separator() + z.referencePrice.ToString(StringResources.PriceFormat(), Invariant) +
                               (double.IsNaN(dA) ? StringResources.DefaultText() : StringResources.Separator() + dA.ToString(StringResources.DistanceFormat(), Invariant) + StringResources.AtrUnit()) +
                               (dbg ? StringResources.GetCachedText313() + z.Tolerance.ToString(StringResources.ScoreFormat(), Invariant) + StringResources.Delimiter() + pr.Kind + StringResources.TouchLabel() + pr.touchCount : StringResources.DefaultText())
                    };
                };
                // Up to 3 levels per side are taken, or 12 in debug mode, in the order the result
                // lists them.
                foreach (var z in g.Positions.Take(dbg ? 12 : 3)) o.Lines.Add(mk(z, 1));
                foreach (var z in g.Orders.Take(dbg ? 12 : 3)) o.Lines.Add(mk(z, -1));
                // Outside debug mode only flagged zones are kept. Zones are sorted by rank, then
                // by confidence, both descending, and capped at 10, or 30 in debug mode. Unflagged
                // zones therefore appear only in debug mode, and they are dimmed.
                foreach (var dz in g.Trades.Where(z => z.isFlagged || dbg).OrderByDescending(z => z.zoneRank).ThenByDescending(z => z.confidence).Take(dbg ? 30 : 10))
                {
                    // Zones with a positive direction are drawn green (0.20, 0.80, 0.45). All
                    // other zones are drawn red (0.90, 0.30, 0.30).
                    bool isB = dz.Zone.Direction > 0;
                    o.Lines.Add(new RadView.LevelLine
                    {
                        Tag = StringResources.ZoneTagPrefix() + dz.zoneRank + StringResources.ZoneTagSeparator() + dz.Zone.Id,
                        Price = dz.Zone.Mid, Lo = dz.Zone.Bottom, Hi = dz.Zone.Top, Side = 0, Zone = true,
                        Red = isB ? 0.20f : 0.90f, Green = isB ? 0.80f : 0.30f, Blue = isB ? 0.45f : 0.30f,
                        LocalTime = toLocal(dz.Zone.Time),
                        Dim = !dz.isFlagged,
                        Text = StringResources.ZoneTextPrefix() + dz.zoneRank + StringResources.ZoneTextSeparator() + dz.sideLabel + (dbg ? StringResources.ConfidenceLabel() + dz.confidence.ToString(StringResources.ScoreFormat(), Invariant) + (dz.isFlagged ? StringResources.DefaultText() : StringResources.Separator() + dz.stateLabel) : StringResources.DefaultText())
                    });
                }
                var cur = g.Config; var zu = g.Primary; var zd = g.Secondary;
                o.Block.Add(StringResources.RegimeLabel() + g.Label + StringResources.Delimiter() + g.Open.ToString(StringResources.ScoreFormat(), Invariant) + (dbg ? StringResources.DebugOpen() + g.Code + StringResources.OpenValueLabel() + g.OpenValue.ToString(StringResources.ScoreFormat(), Invariant) + StringResources.HighLabel() + g.High.ToString(StringResources.ScoreFormat(), Invariant) + StringResources.HighValueLabel() + g.HighValue.ToString(StringResources.ScoreFormat(), Invariant) + StringResources.DebugClose() : StringResources.DefaultText()));
                o.Block.Add(StringResources.SourceLabel() + g.Source + StringResources.TargetLabel() + g.Target + StringResources.StatusLabel() + g.Status + StringResources.OwnerLabel() + g.Owner + StringResources.GroupLabel() + g.Group);
                // The upper distance is computed as reference minus mid and the lower as mid minus
                // reference. Both read positive when the upper level is above price and the lower
                // level is below it. A null level shows the missing-value text.
                o.Block.Add(StringResources.UpperLabel() + (zu != null ? zu.Text + StringResources.Delimiter() + (!double.IsNaN(atr) ? ((zu.referencePrice - px) / atr).ToString(StringResources.PriceFormat(), Invariant) + StringResources.AtrUnit() : StringResources.DefaultText()) : StringResources.MissingValue()) + StringResources.LowerLabel() + (zd != null ? zd.Text + StringResources.Delimiter() + (!double.IsNaN(atr) ? ((px - zd.referencePrice) / atr).ToString(StringResources.PriceFormat(), Invariant) + StringResources.AtrUnit() : StringResources.DefaultText()) : StringResources.MissingValue()));
                // When the indicator is unavailable, this line shows a single placeholder. A NaN
                // High or Close is shown as the missing-value text.
                o.Block.Add(StringResources.IndicatorLabel() + (cur.Available ? cur.Bias + StringResources.Delimiter() + cur.Atr.ToString(StringResources.ScoreFormat(), Invariant) + StringResources.IndicatorHighLabel() + (double.IsNaN(cur.High) ? StringResources.MissingValue() : cur.High.ToString(StringResources.RatioFormat(), Invariant)) + StringResources.IndicatorCloseLabel() + (double.IsNaN(cur.Close) ? StringResources.MissingValue() : cur.Close.ToString(StringResources.CloseFormat(), Invariant)) + StringResources.Separator() + cur.Status : StringResources.IndicatorUnavailable()));
                // Candidates are listed only when the trader's last evaluation time equals this
                // result's time, which keeps candidates from another evaluation off the display.
                if (au != null && au.CandidateBuffer.Count > 0 && au.LastEvaluationTime == g.Time)
                {
                    // The cap of 2 (6 in debug mode) is applied before the null-score check. A
                    // candidate without a score still uses up a slot.
                    foreach (var t in au.CandidateBuffer.Take(dbg ? 6 : 2))
                    {
                        if (t.Score != null)
                            o.Block.Add(StringResources.CandidateLabel() + t.DisplayName + StringResources.Delimiter() + (t.Setup.Rank > 0 ? StringResources.LongText() : StringResources.ShortText()) + StringResources.ScoreLabel() + t.Score.Score.ToString(StringResources.ScoreFormat(), Invariant) + StringResources.Delimiter() + t.Score.Grade + StringResources.Separator() + (t.Score.PassesAll ? StringResources.PassText() : StringResources.FailLabel() + t.Score.Reasons) + (dbg ? StringResources.Separator() + t.Reason : StringResources.DefaultText()));
                    }
                }
                if (s7 != null)
                {
                    // The zone detector is queried with +1 for the buy side and -1 for the sell
                    // side.
                    o.Block.Add(StringResources.BuySideLabel() + s7.DescribeZone(1));
                    o.Block.Add(StringResources.SellSideLabel() + s7.DescribeZone(-1));
                }

                // Only the first open trade is summarized. Its ratio is maximum favorable
                // excursion over risk per unit: for example, 3.0 / 1.5 shows 2.0. The ratio shows
                // missing when risk is not positive, and the stop text is left out when the stop
                // is NaN.
                if (au != null && au.OpenTrades.Count > 0)
                { var v = au.OpenTrades[0]; double dd = au.GetTradeStop(v.DefaultNote); o.Block.Add(StringResources.OpenTradeLabel() + (v.RiskPerUnit > 0 ? (v.MaxFavorable / v.RiskPerUnit).ToString(StringResources.RatioFormat(), Invariant) : StringResources.MissingValue()) + StringResources.TradeStateLabel() + au.GetTradeState(v.DefaultNote) + (double.IsNaN(dd) ? StringResources.DefaultText() : StringResources.StopLabel() + dd.ToString(StringResources.RatioFormat(), Invariant) + StringResources.StopSuffix()) + StringResources.Separator() + v.PhaseText); }
                // In debug mode, the analyzer's events are appended, joined with an argument of 6.
                if (dbg) o.Block.Add(StringResources.EventsLabel() + r.JoinEvents(6));
                return o;
            }
        }
    }
}

