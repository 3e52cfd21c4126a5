/*
 * Turns a sweep engine's trade setups into chart output appended to a TradeLog: one summary alert,
 * lines for the armed liquidity levels nearest the current price, and per-setup lines, markers,
 * zones, labels and detail rows. AddPullbackVisuals is the entry point. It picks which setups to
 * draw and hands each one to AddTradeVisuals, which builds items through CreateItem and can add a
 * DetailBag from BuildReportRows. No state is kept between calls, and all output goes into the
 * lists of the TradeLog passed in. Prices are formatted with the invariant culture, so the text
 * does not depend on the machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Trading.Zones;
using Resources;
using VelneFenLib.Auto;

namespace App.Guard
{
    public static class PullbackVisualizer
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// NaN marks a price that is not known yet, so it gets a fixed placeholder text instead of
        /// what double.ToString would print.
        /// </summary>
        private static string FormatPrice(double v)
        {
            return !double.IsNaN(v) ? v.ToString(StringResources.Bq(), Inv) : StringResources.It();
        }

        /// <summary>
        /// Positional parameters map onto differently named fields: token to Title, version to
        /// Sequence (callers pass the setup direction), extend to IsActive and layer to Weight. p2
        /// is a real second price only for zones and is NaN for lines, markers and labels.
        /// </summary>
        private static TrackedLevel CreateItem(MpVisKind type, string token, DateTime startTime, DateTime endTime, double p1, double p2, string label, int version, bool extend, int layer)
        {
            TrackedLevel item = new TrackedLevel();
            item.Visibility = type;
            item.Symbol = StringResources.Un();
            item.Title = token;
            item.CreatedAt = startTime;
            item.ExpiresAt = endTime;
            item.LowerBound = p1;
            item.UpperBound = p2;
            item.Note = label;
            item.Sequence = version;
            item.IsActive = extend;
            item.Weight = layer;
            return item;
        }

        /// <summary>
        /// A null engine adds nothing. Otherwise exactly one summary alert is always added, and the
        /// per-level and per-setup items follow only when showOnlyLatest is set and displacement is
        /// enabled in the engine config.
        /// </summary>
        public static void AddPullbackVisuals(TradeLog result, DateTime lastBar, SweepEngine scResult, bool showOnlyLatest, int historicalVisibleCount, ChartReportBuilder reportBuilder)
        {
            if (scResult == null)
                return;
            // The engine summary is appended to the alert category only when displacement is on.
            string scRecOutputName = StringResources.BLO() + (scResult.Config.UseDisplacement ? scResult.GetSummary() : StringResources.MM());
            List<TradeSetup> catCandidate = scResult.activeTrades;
            TradeSetup run;
            {
                // Of the in-progress setups, the one with the highest numeric state is the
                // furthest advanced, and it drives the alert. Rank takes its direction, or 0 when
                // no setup is in progress. The text covers three cases: no run, a state of 11 or
                // above (split by direction sign), or any lower state.
                run = catCandidate.Where(delegate (TradeSetup r) { return r.InProgress; }).OrderByDescending(delegate (TradeSetup r) { return (int)r.State; }).FirstOrDefault();
                result.Alerts.Add(new SetupRecord
                {
                    Code = StringResources.Un(),
                    Category = scRecOutputName,
                    Rank = run != null ? run.Direction : 0,
                    Text = run == null ? StringResources.amt() : (int)run.State >= 11 ? run.Direction > 0 ? StringResources.bD() : StringResources.bc() : StringResources.amT(),
                });
            }
            if (!showOnlyLatest || !scResult.Config.UseDisplacement)
                return;
            // Distances are measured from the log's last price, falling back to the engine's last
            // close when that price is NaN.
            double referencePrice = !double.IsNaN(result.LastPrice) ? result.LastPrice : scResult.lastClose;
            List<TradeSetup> activeFvgs = scResult.activeTrades;
            {
                // Only LIQUIDITY_ARMED setups are drawn here, nearest to referencePrice first and
                // capped at historicalVisibleCount. A negative count is clamped to 0, so Take
                // yields nothing. For example, with a reference of 100, armed levels at 97, 101.5
                // and 105, and a count of 2, lines are drawn at 101.5 and 97. These lines end at
                // DateTime.MaxValue, so they stay open to the right.
                foreach (TradeSetup setup in activeFvgs.Where(delegate (TradeSetup r) { return r.State == MpLr1State.LIQUIDITY_ARMED; }).OrderBy(
                    delegate (TradeSetup r) { return Math.Abs(r.Level.Price - referencePrice); }).Take(Math.Max(0, historicalVisibleCount)))
                {
                    result.Trades.Add(CreateItem(MpVisKind.Line, StringResources.atF(), setup.Level.EntryTime, DateTime.MaxValue, setup.Level.Price, double.NaN, StringResources.BLo() + setup.Level.Label, setup.Direction, true, 1));
                }
            }
            {
                // Full visuals go to every in-progress active setup, and to closed setups that
                // reached a sweep (SweepBarIndex >= 0) with a StateTime at most 30 minutes before
                // lastBar. A StateTime after lastBar gives negative minutes and also passes.
                // ToList builds the whole sequence before any visual is added.
                foreach (TradeSetup setup in activeFvgs.Where(delegate (TradeSetup r) { return r.InProgress; })
                    .Concat(scResult.closedTrades.Where(delegate (TradeSetup r) { return r.SweepBarIndex >= 0 && (lastBar - r.StateTime).TotalMinutes <= 30.0; })).ToList())
                    AddTradeVisuals(result, lastBar, setup, scResult, reportBuilder);
            }
        }

        /// <summary>
        /// Item layers are 0 for the zone, 1 for lines and 2 for markers and labels.
        /// </summary>
        private static void AddTradeVisuals(TradeLog result, DateTime lastBar, TradeSetup run, SweepEngine ctx, ChartReportBuilder reportBuilder)
        {
            int dir = run.Direction;
            string sideColor = dir > 0 ? StringResources.bD() : StringResources.bc();
            bool invalidated = run.State == MpLr1State.INVALIDATED;
            // Invalidated setups get their own color, states of 11 or above take the side color,
            // and lower states a neutral one.
            string color = invalidated ? StringResources.QF() : (int)run.State >= 11 ? sideColor : StringResources.amT();
            // A finished setup with a recorded StateTime ends its lines there. Otherwise the lines
            // run open-ended to DateTime.MaxValue.
            DateTime endTime = run.Finished && run.StateTime != DateTime.MinValue ? run.StateTime : DateTime.MaxValue;
            result.Trades.Add(CreateItem(MpVisKind.Line, invalidated ? StringResources.QF() : StringResources.atF(), run.Level.EntryTime, endTime, run.Level.Price, double.NaN, StringResources.BLo() + run.Level.Label, dir, true, 1));
            // The sweep marker is always drawn, at the initial extreme, with the relative depth in
            // its label.
            result.Trades.Add(CreateItem(MpVisKind.Marker, StringResources.amT(), run.SweepTime, run.SweepTime, run.InitialExtreme, double.NaN, StringResources.BLP() + run.RelativeDepth.ToString(StringResources.BR(), Inv) + StringResources.BLp(), dir, false, 2));
            // An index of -1 means the step has not happened, so each optional marker below needs
            // a non-negative index.
            if (run.ReclaimBarIndex >= 0)
                result.Trades.Add(CreateItem(MpVisKind.Marker, StringResources.amT(), run.ReclaimTime, run.ReclaimTime, run.ReclaimClose, double.NaN, StringResources.BLQ(), dir, false, 2));
            // The retest line is drawn only after the secondary level was hit, and it spans from
            // RetestTime to RetestBrokenTime.
            if (run.SecondaryLevelHit)
                result.Trades.Add(CreateItem(MpVisKind.Line, sideColor, run.RetestTime, run.RetestBrokenTime, run.RetestLevel, double.NaN, run.SetupTag + StringResources.BLq() + FormatPrice(run.RetestLevel), dir, true, 1));
            // Zone bounds are sorted with Max/Min, so ZoneHigh and ZoneLow may come in either
            // order. The zone is closed at StateTime once the state reaches 11 or the setup has
            // finished, or at lastBar when StateTime was never set. Otherwise it stays open.
            if (!double.IsNaN(run.ZoneHigh))
                result.Trades.Add(CreateItem(MpVisKind.Zone, dir > 0 ? StringResources.amu() : StringResources.amV(), run.ZoneStartTime, (int)run.State >= 11 || run.Finished ? run.StateTime != DateTime.MinValue ? run.StateTime : lastBar : DateTime.MaxValue, Math.Max(run.ZoneHigh, run.ZoneLow), Math.Min(run.ZoneHigh, run.ZoneLow), StringResources.BLR() + FormatPrice(Math.Min(run.ZoneHigh, run.ZoneLow)) + StringResources.dr() + FormatPrice(Math.Max(run.ZoneHigh, run.ZoneLow)), dir, false, 0));
            if (run.FirstPullbackIndex >= 0)
                result.Trades.Add(CreateItem(MpVisKind.Marker, StringResources.amT(), run.FirstPullbackTime, run.FirstPullbackTime, run.RunningExtreme, double.NaN, StringResources.BLr(), dir, false, 2));
            // Long setups mark the reaction at ReactionLow and short setups at ReactionHigh.
            if (run.ReactionBarIndex >= 0)
                result.Trades.Add(CreateItem(MpVisKind.Marker, StringResources.amT(), run.ReactionTime, run.ReactionTime, dir > 0 ? run.ReactionLow : run.ReactionHigh, double.NaN, StringResources.aKN(), dir, false, 2));
            // Label text by case: invalidated with its last event, the three named
            // pullback/reaction states, any state of 11 or above with the side text, and otherwise
            // the enum name. REACTION shows the opposite reaction extreme.
            string text = invalidated ? StringResources.BLT() + run.LastEvent : run.State == MpLr1State.WAITING_FIRST_PULLBACK ? StringResources.BLs() : run.State == MpLr1State.FIRST_PULLBACK_ACTIVE ? StringResources.BLr() : run.State == MpLr1State.REACTION ? StringResources.BLS() + FormatPrice(dir > 0 ? run.ReactionHigh : run.ReactionLow) + StringResources.aN() : (int)run.State >= 11 ? StringResources.BKV() + (dir > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.asG() : run.State.ToString();
            result.Trades.Add(CreateItem(MpVisKind.Label, color, run.SweepTime, run.SweepTime, run.Level.Price, double.NaN, StringResources.BLt() + text, dir, false, 2));
            // Entry and stop lines need both a confirm bar and a known stop. The forecast line
            // also needs a numeric ExternalForecast, and its label carries the risk ratio or the
            // placeholder.
            if (run.ConfirmBarIndex >= 0 && !double.IsNaN(run.StopPrice))
            {
                DateTime tradeMarkerTime = run.ConfirmTime;
                string text2 = double.IsNaN(run.RiskRatio) ? StringResources.It() : StringResources.IY() + run.RiskRatio.ToString(StringResources.Bq(), Inv);
                result.Trades.Add(CreateItem(MpVisKind.Line, StringResources.amf(), tradeMarkerTime, endTime, run.SignalClose, double.NaN, StringResources.BLU() + FormatPrice(run.SignalClose) + StringResources.BLu(), dir, false, 1));
                result.Trades.Add(CreateItem(MpVisKind.Line, StringResources.Pw(), tradeMarkerTime, endTime, run.StopPrice, double.NaN, StringResources.BLV() + FormatPrice(run.StopPrice), dir, false, 1));
                if (!double.IsNaN(run.ExternalForecast))
                {
                    result.Trades.Add(CreateItem(MpVisKind.Line, StringResources.amx(), tradeMarkerTime, endTime, run.ExternalForecast, double.NaN, StringResources.BLv() + FormatPrice(run.ExternalForecast) + StringResources.BLW() + text2, dir, false, 1));
                }
            }
            // Unfinished setups and executed ones get detail rows. Setups that finished in any
            // other state, such as INVALIDATED, get none.
            if (!run.Finished || run.State == MpLr1State.EXECUTED)
                result.Notes.Add(BuildReportRows(run, ctx, reportBuilder, color));
        }

        /// <summary>
        /// Builds a fixed, ordered list of caption/value rows, with the placeholder wherever a
        /// value is NaN or empty. RowCount holds the direction. ColumnCount grows with the state
        /// through integer division: state 11 gives 3 + 9/2 = 7, and states 0 to 3 all give 3.
        /// </summary>
        public static DetailBag BuildReportRows(TradeSetup run, SweepEngine ctx, ChartReportBuilder reportBuilder, string footerText)
        {
            int dir = run.Direction;
            DetailBag item;
            DetailBag newItem = new DetailBag();
            newItem.Caption = StringResources.Un();
            newItem.Footer = footerText;
            newItem.RowCount = dir;
            newItem.ColumnCount = 3 + Math.Max(0, (int)run.State - 2) / 2;
            item = newItem;
            item.AddDetail(StringResources.Od(), StringResources.BLw());
            item.AddDetail(StringResources.aaT(), dir > 0 ? StringResources.bD() : StringResources.bc());
            item.AddDetail(StringResources.BLX(), run.Level.Label + StringResources.a() + run.Level.Timeframe);
            item.AddDetail(StringResources.BLx(), double.IsNaN(run.RelativeDepth) ? StringResources.It() : run.RelativeDepth.ToString(StringResources.BR(), Inv) + StringResources.aM() + FormatPrice(run.InitialExtreme) + StringResources.aN());
            // A reclaimed setup shows its close and bar count. Otherwise the row shows the
            // configured MaxPullbackBars limit.
            item.AddDetail(StringResources.BLY(), run.ReclaimBarIndex >= 0 ? StringResources.yi() + FormatPrice(run.ReclaimClose) + StringResources.a() + run.BarsToReclaim + StringResources.BLZ() : StringResources.BLy() + ctx.Config.MaxPullbackBars + StringResources.bB());
            // ExtensionRatio is scaled by 100 for display, so 0.25 shows as 25 followed by a
            // suffix.
            item.AddDetail(StringResources.BLz(), double.IsNaN(run.ExcursionRatio) ? StringResources.It() : run.ExcursionRatio.ToString(StringResources.Bq(), Inv) + StringResources.aM() + FormatPrice(run.MaxExcursion) + StringResources.BlA() + (double.IsNaN(run.ExtensionRatio) ? StringResources.It() : (run.ExtensionRatio * 100d).ToString(StringResources.BR(), Inv) + StringResources.aWJ()) + StringResources.aN());
            item.AddDetail(StringResources.Qy(), run.SecondaryLevelHit ? run.SetupTag + StringResources.BLq() + FormatPrice(run.RetestLevel) : double.IsNaN(run.RetestLevel) ? StringResources.It() : StringResources.Bla() + FormatPrice(run.RetestLevel));
            item.AddDetail(StringResources.BlB(), double.IsNaN(run.ZoneHigh) ? StringResources.It() : FormatPrice(Math.Min(run.ZoneHigh, run.ZoneLow)) + StringResources.iw() + FormatPrice(Math.Max(run.ZoneHigh, run.ZoneLow)) + StringResources.aM() + run.ZoneSummary + StringResources.aN());
            item.AddDetail(StringResources.Blb(), run.FirstPullbackIndex >= 0 ? run.ZoneText + StringResources.a() + FormatPrice(run.RunningExtreme) + StringResources.a() + (double.IsNaN(run.ReactionPercent) ? StringResources.It() : run.ReactionPercent.ToString(StringResources.BR(), Inv) + StringResources.aWJ()) : run.State == MpLr1State.WAITING_FIRST_PULLBACK ? StringResources.BlC() : StringResources.It());
            item.AddDetail(StringResources.cW(), run.ChannelNote.Length > 0 ? run.ChannelNote : StringResources.It());
            item.AddDetail(StringResources.Blc(), double.IsNaN(run.ExtensionVolatility) ? StringResources.It() : run.ExtensionVolatility.ToString(StringResources.Bq(), Inv) + StringResources.BlD());
            item.AddDetail(StringResources.Bld(), run.ChannelLabel.Length > 0 ? run.ChannelLabel : StringResources.It());
            item.AddDetail(StringResources.aaY(), double.IsNaN(run.SignalClose) ? StringResources.It() : FormatPrice(run.SignalClose) + StringResources.BlE());
            item.AddDetail(StringResources.aaZ(), FormatPrice(run.StopPrice));
            item.AddDetail(StringResources.aaz(), double.IsNaN(run.ExternalForecast) ? StringResources.It() : FormatPrice(run.ExternalForecast) + StringResources.aM() + run.RiskNote + StringResources.aN());
            // The risk distance is |SignalClose − StopPrice|, for example |101.25 − 100.00| =
            // 1.25. When a reportBuilder is given, its own formatting of that distance is
            // appended.
            item.AddDetail(StringResources.Ble(), double.IsNaN(run.StopPrice) ? StringResources.It() : FormatPrice(Math.Abs(run.SignalClose - run.StopPrice)) + (reportBuilder != null ? StringResources.a() + reportBuilder.FormatDistance(Math.Abs(run.SignalClose - run.StopPrice)) : StringResources.B()));
            // The setup's risk ratio is shown next to the configured RiskRewardMin for comparison.
            item.AddDetail(StringResources.BlF(), double.IsNaN(run.RiskRatio) ? StringResources.It() : StringResources.IY() + run.RiskRatio.ToString(StringResources.Bq(), Inv) + StringResources.Blf() + ctx.Config.RiskRewardMin.ToString(StringResources.BX(), Inv) + StringResources.aN());
            item.AddDetail(StringResources.BlG(), run.State.ToString() + (run.LastEvent.Length > 0 ? StringResources.a() + run.LastEvent : StringResources.B()));
            return item;
        }
    }
}
