using System;
using Licensing;
using Resources;
using VelneFenLib;

namespace Trading3
{
    /// <summary>
    /// The MCE decision on each closed bar. The direction comes from the timeframe confluence and
    /// is read against the multi-market engine's result (pocket.Execution): with UseVolumeFilter
    /// (market confluence) its stand-aside gives NoOperar, with UseSpreadFilter a market decision
    /// or a companion market against the direction gives NoOperar too, and a confirmation needs
    /// MinBarsInRange confirming companions. An unblocked direction is prepared over a box of its
    /// bars; a close beyond the box once it has held for Threshold bars confirms, with the entry
    /// at the close and the invalidation ExitMultiplier ticks beyond the box's far side. It is
    /// held back while the 3m structure opposes it (UseSessionFilter) or the RSI, or with
    /// UseTimeFilter the distance to the EMA, is stretched that way. A confirmation lasts
    /// CooldownMinutes bars unless a close crosses the invalidation. IsSent marks a new mode.
    /// </summary>
    public sealed class SignalEngine
    {
        private readonly DetectorSettings settings;
        private int side;
        private int heldBars;
        private int confirmedBars;
        private double boxHigh, boxLow, level = double.NaN, entry = double.NaN, stop = double.NaN;
        private MpExec lastMode;

        /// <summary>
        /// The colour class of a zone on the chart: 1 demand, -1 supply, 2 order block, 3 high
        /// volume, 4 rejection, 0 any other kind.
        /// </summary>
        public static int ZoneRank(ZoneRecord zone)
        {
            switch (zone.Kind)
            {
                case ScZoneType.Demanda: return 1;
                case ScZoneType.Oferta: return -1;
                case ScZoneType.ObAlcista:
                case ScZoneType.ObBajista: return 2;
                case ScZoneType.AltoVolumen: return 3;
                case ScZoneType.Rechazo: return 4;
            }
            return 0;
        }

        public SignalEngine(DetectorSettings settings)
        {
            this.settings = settings ?? new DetectorSettings();
        }

        public ExecutionInfo Evaluate(PocketState pocket)
        {
            ExecutionInfo info = new ExecutionInfo();
            SlopeWindow bar = pocket.CurrentBar;
            double close = bar.Quaternary;
            ConfluenceResult range = pocket.Range;
            SignalState markets = pocket.Execution;
            int direction = range != null ? range.Direction : 0;
            int marketSide = markets == null ? 0 : markets.Decision == McDecision.Comprar ? 1 : markets.Decision == McDecision.Vender ? -1 : 0;
            TrendState trend = range != null && range.SecondaryAnalysis != null ? range.SecondaryAnalysis.TrendSnapshot : null;
            info.Account = range != null ? range.Summary : StringResources.B();
            info.StatusMessage = pocket.Context != null ? pocket.Context.Summary : StringResources.B();
            info.TargetText = pocket.Note;
            info.FillCount = direction;
            info.ClientId = TrendSignalEngine.DirectionText(direction);
            info.Priority = direction;
            info.Symbol = TrendEngine.Describe(trend);
            info.Currency = trend == null || trend.BarIndex == 0 ? StringResources.B() : trend.Phase == ScTrendPhase.CambioConfirmado ? StringResources.DX() : trend.Phase == ScTrendPhase.Debilitandose ? StringResources.Dw() : StringResources.cI();
            if (markets != null)
            {
                info.Broker = markets.Notes;
                info.OrderId = TrendSignalEngine.DecisionText(markets.Decision);
                info.TicksSlipped = marketSide;
                info.Counter = markets.Bars;
                info.Warnings.AddRange(markets.Warnings);
                // Companion markets with data that confirm (RetryCount) or contradict (MaxRetries)
                // the direction.
                for (int i = 1; i < 4 && direction != 0; i++)
                {
                    MarketSnapshot s = markets.Snapshots[i];
                    if (s == null || !s.HasEnoughHistory || s.IsFlagged) { continue; }
                    if (s.CompositeScore * direction >= 1) { info.RetryCount++; } else if (s.CompositeScore * direction <= -1) { info.MaxRetries++; }
                }
            }
            bool marketsOut = settings.UseVolumeFilter && markets != null && markets.Decision == McDecision.NoOperar;
            bool contradicted = settings.UseVolumeFilter && settings.UseSpreadFilter && direction != 0 && (marketSide == -direction || info.MaxRetries > 0);
            bool idle = range == null || marketsOut || contradicted || direction == 0;
            // A new direction starts a new preparation box from this bar.
            if (idle || direction != side) { side = idle ? 0 : direction; heldBars = 0; entry = double.NaN; boxHigh = bar.Secondary; boxLow = bar.Tertiary; }
            double margin = settings.ExitMultiplier * settings.RangeRatio;
            if (idle) { info.Mode = range == null ? MpExec.Ninguna : marketsOut || contradicted ? MpExec.NoOperar : MpExec.Vigilar; }
            else
            {
                heldBars++;
                info.OrderCount = direction;
                bool structureOk = !settings.UseSessionFilter || pocket.Context == null || pocket.Context.IsActiveFor(direction);
                double rsi = pocket.Breakout != null ? pocket.Breakout.RsiValue : 50.0;
                bool notStretched = (direction > 0 ? rsi < settings.MaxLimit : rsi > settings.MinLimit)
                    && !(settings.UseTimeFilter && pocket.Breakout != null && pocket.Breakout.DistanceBand >= 2 && pocket.Breakout.DistanceSign == direction);
                bool agreed = !settings.UseVolumeFilter || info.RetryCount >= settings.MinBarsInRange;
                bool held = heldBars >= settings.Threshold;
                info.Flags[0] = true;
                info.Flags[1] = structureOk;
                info.Flags[2] = !contradicted;
                info.Flags[3] = notStretched;
                info.Flags[4] = agreed;
                info.Flags[5] = held;
                if (!double.IsNaN(entry))
                {
                    confirmedBars++;
                    info.Mode = (close - stop) * direction < 0 ? MpExec.Invalidado : confirmedBars > settings.CooldownMinutes ? MpExec.Vigilar
                        : direction > 0 ? MpExec.LongConfirmado : MpExec.ShortConfirmado;
                }
                else
                {
                    level = direction > 0 ? boxHigh : boxLow;
                    bool broke = (close - level) * direction > 0;
                    if (!structureOk || (held && broke && !agreed)) { info.Mode = MpExec.EsperarConfirmacion; }
                    else if (!notStretched) { info.Mode = MpExec.EsperarRetroceso; }
                    else if (held && broke)
                    {
                        info.Mode = direction > 0 ? MpExec.LongConfirmado : MpExec.ShortConfirmado;
                        entry = close;
                        stop = (direction > 0 ? boxLow : boxHigh) - direction * margin;
                        confirmedBars = 0;
                    }
                    else { info.Mode = direction > 0 ? MpExec.PrepararLong : MpExec.PrepararShort; }
                    if (double.IsNaN(entry))
                    {
                        boxHigh = Math.Max(boxHigh, bar.Secondary);
                        boxLow = Math.Min(boxLow, bar.Tertiary);
                        level = direction > 0 ? boxHigh : boxLow;
                        info.LastBar = direction;
                        info.Bid = boxLow;
                        info.Ask = boxHigh;
                    }
                }
                bool confirmed = info.Mode == MpExec.LongConfirmado || info.Mode == MpExec.ShortConfirmado;
                if (info.Mode != MpExec.Vigilar)
                {
                    // The confirmation level, the invalidation, the entry once confirmed, and the
                    // scenario: the stop as HighPrice with its risk in EntryPrice, the targets at
                    // StopMultiplier and (with two targets) TargetMultiplier times the risk as
                    // LowPrice and ClosePrice, their distances in StopPrice and TargetPrice and
                    // their risk/reward in TrailPrice and RiskAmount.
                    double from = double.IsNaN(entry) ? level : entry;
                    double invalidation = double.IsNaN(entry) ? (direction > 0 ? boxLow : boxHigh) - direction * margin : stop;
                    double risk = Math.Abs(from - invalidation);
                    info.Notional = level;
                    info.Commission = invalidation;
                    if (!double.IsNaN(entry)) { info.NetPnl = entry; }
                    info.Projection = new ProjectionData
                    {
                        Index = direction,
                        Projection = confirmed ? MpProj.Confirmada : info.Mode == MpExec.Invalidado ? MpProj.Invalidada : MpProj.Proyeccion,
                        OpenPrice = from,
                        HighPrice = invalidation,
                        EntryPrice = risk,
                        LowPrice = from + direction * settings.StopMultiplier * risk,
                        StopPrice = settings.StopMultiplier * risk,
                        TrailPrice = settings.StopMultiplier,
                        ClosePrice = settings.ConfirmBars > 1 ? from + direction * settings.TargetMultiplier * risk : double.NaN,
                        TargetPrice = settings.TargetMultiplier * risk,
                        RiskAmount = settings.TargetMultiplier,
                        IsLocked = !double.IsNaN(entry),
                        Timestamp = pocket.EntryTime
                    };
                }
                // An invalidated or expired confirmation starts over on the next bar.
                if (info.Mode == MpExec.Invalidado || info.Mode == MpExec.Vigilar) { side = 0; }
                // The route to the session VWAP when it lies ahead: blocked by an opposite zone in
                // between.
                MarketSnapshot nq = markets != null ? markets.Snapshots[0] : null;
                if (nq != null && nq.IsTrendActive && (nq.SmoothedMean - close) * direction > 0)
                    info.GroupName = pocket.Quote != null && pocket.Quote.Zones.Exists(z => z.Direction == -direction && ((z.Low + z.High) / 2 - close) * direction > 0 && (nq.SmoothedMean - (z.Low + z.High) / 2) * direction > 0)
                        ? StringResources.beD() : StringResources.Hw();
            }
            // The chart mark: the entry texts, invalidated, wait, or the preparing state's name.
            info.ErrorText = info.Mode == MpExec.LongConfirmado ? StringResources.Fy() : info.Mode == MpExec.ShortConfirmado ? StringResources.FZ()
                : info.Mode == MpExec.Invalidado ? StringResources.HV() : info.Mode == MpExec.EsperarRetroceso || info.Mode == MpExec.EsperarConfirmacion ? StringResources.Ht()
                : info.Mode == MpExec.PrepararLong ? ZoneSignalEngine.StateText(VelneFenLib.Legacy.McExec.PrepararLong)
                : info.Mode == MpExec.PrepararShort ? ZoneSignalEngine.StateText(VelneFenLib.Legacy.McExec.PrepararShort) : StringResources.B();
            info.IsSent = info.Mode != lastMode;
            lastMode = info.Mode;
            return info;
        }
    }
}
