using System;
using Licensing;
using Resources;
using VelneFenLib;

namespace Trading3
{
    /// <summary>
    /// The MCE decision on each closed bar. The direction comes from the timeframe confluence; it
    /// is held back while the structure opposes it (UseTrendFilter), the timeframes conflict
    /// (UseSpreadFilter), the RSI is stretched beyond MaxLimit/MinLimit in that direction, or the
    /// bar is before SessionStart (UseTimeFilter). An unblocked direction is prepared until it has
    /// held for Threshold bars, then confirmed; IsSent marks the one bar that emits the signal, and
    /// a new one needs CooldownMinutes. OrderCount carries the direction, NetPnl the entry (the
    /// close) and Projection.HighPrice the stop, StopMultiplier ATRs away.
    /// </summary>
    public sealed class SignalEngine
    {
        private readonly DetectorSettings settings;
        private int lastDirection;
        private int heldBars;
        private DateTime lastSent = DateTime.MinValue;
        private int sentDirection;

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
            DateTime time = pocket.EntryTime;
            ConfluenceResult range = pocket.Range;
            int direction = range != null ? range.Direction : 0;
            info.NetPnl = close;
            info.Account = range != null ? range.Summary : StringResources.B();
            info.StatusMessage = pocket.Context != null ? pocket.Context.Summary : StringResources.B();
            if (range != null)
            {
                foreach (BarAnalysis analysis in new[] { range.PrimaryAnalysis, range.SecondaryAnalysis, range.TertiaryAnalysis })
                {
                    if (analysis == null || !analysis.IsReady || analysis.Bias == 0 || direction == 0) { continue; }
                    if (analysis.Bias == direction) { info.RetryCount++; } else { info.MaxRetries++; }
                }
            }
            info.FillCount = direction;
            if (direction == 0)
            {
                lastDirection = 0;
                heldBars = 0;
                info.Mode = range == null ? MpExec.Ninguna : MpExec.Vigilar;
                return info;
            }
            heldBars = direction == lastDirection ? heldBars + 1 : 1;
            lastDirection = direction;
            info.OrderCount = direction;

            bool structureOk = !settings.UseTrendFilter || pocket.Context == null || pocket.Context.IsActiveFor(direction);
            bool aligned = !settings.UseSpreadFilter || !range.IsConflicting;
            double rsi = pocket.Breakout != null ? pocket.Breakout.RsiValue : 50.0;
            bool notStretched = direction > 0 ? rsi < settings.MaxLimit : rsi > settings.MinLimit;
            bool inSession = !settings.UseTimeFilter || time.TimeOfDay >= settings.SessionStart;
            bool held = heldBars >= settings.Threshold;
            bool cooled = sentDirection != direction || lastSent == DateTime.MinValue || (time - lastSent).TotalMinutes >= settings.CooldownMinutes;
            info.Flags[0] = true;
            info.Flags[1] = structureOk;
            info.Flags[2] = aligned;
            info.Flags[3] = notStretched;
            info.Flags[4] = inSession;
            info.Flags[5] = held;

            double atr = pocket.StopLoss > 0 ? pocket.StopLoss : settings.RangeRatio * 4;
            double stop = close - direction * settings.StopMultiplier * atr;
            info.Projection = new ProjectionData
            {
                OpenPrice = bar.Primary,
                HighPrice = stop,
                LowPrice = close + direction * settings.TargetMultiplier * Math.Abs(close - stop),
                ClosePrice = close,
                EntryPrice = close,
                StopPrice = stop,
                TargetPrice = close + direction * settings.TargetMultiplier * Math.Abs(close - stop),
                RiskAmount = Math.Abs(close - stop) * settings.MinRangeWidth,
                Timestamp = time
            };

            if (!inSession || !aligned) { info.Mode = MpExec.NoOperar; return info; }
            if (!structureOk) { info.Mode = MpExec.EsperarConfirmacion; return info; }
            if (!notStretched) { info.Mode = MpExec.EsperarRetroceso; return info; }
            if (!held) { info.Mode = direction > 0 ? MpExec.PrepararLong : MpExec.PrepararShort; return info; }
            info.Mode = direction > 0 ? MpExec.LongConfirmado : MpExec.ShortConfirmado;
            if (cooled)
            {
                info.IsSent = true;
                lastSent = time;
                sentDirection = direction;
            }
            return info;
        }
    }
}
