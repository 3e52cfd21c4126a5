#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using NinjaTrader.Data;
using App.Protection;
using App.Trading.Zones;
using Licensing;
using Resources;
using Trading3;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        // =========================================================================
        // BARES Y TICKS
        // =========================================================================
        protected override void OnBarUpdate()
        {
            SkinOnBar();
            if (auto == null || engine == null || brain == null) return;
            int bip = BarsInProgress;
            // Series 0 is the chart itself and the MNQ series only carries orders: neither has a
            // market slot, so neither feeds the engines.
            if (bip >= bipToMarket.Length) return;
            int m = bipToMarket[bip];
            if (m < 0 || CurrentBars[bip] < 1) return;

            DateTime tLocal = Times[bip][0];
            TimeSample b = new TimeSample
            {
                Timestamp = ToEt(tLocal), Primary = Opens[bip][0], Secondary = Highs[bip][0],
                Tertiary = Lows[bip][0], Quaternary = Closes[bip][0], Quinary = Volumes[bip][0]
            };
            if (m == 0)
            {
                // Local chart time of each ET bar stamp, read back by EtToLocal when drawing.
                nqLocalByEt[b.Timestamp] = tLocal;
                if (nqLocalByEt.Count > 6000) nqLocalByEt.Clear();
                SessionUpdate(tLocal);
                if (izeRec != null) IzeBar(b);
            }
            if (m == 1) Cand23EsBar(b);

            // The licence is read again only when the suite's licence sequence moved.
            SuiteLicWake();
            List<SignalState> events = engine.ProcessTick(m, b, finishedMc);
            finishedMc.Clear();
            foreach (SignalState ev in events)
                AutoBar(ev, EtToLocal(ev.EntryDate));

            if (m == 0) RecBar();
        }

        /// <summary>
        /// One evaluated NQ bar: the context is built, the side engines queue their signals, the
        /// auto trader turns them into commands, the commands are sent, and the after-handlers,
        /// logs and chart output follow in that order.
        /// </summary>
        private void AutoBar(SignalState ev, DateTime tl)
        {
            bool rt = State == State.Realtime;
            // Replayed history writes nothing, unless history recording is on.
            bool virt = !rt && !RegistrarHistorico;
            double delta;
            bool hasDelta = BarFlow(tl, ev.PositionSize, out delta);
            SessionContext o = brain.Evaluate(ev, tl, SessionPhase(ev.EntryDate), delta, hasDelta);
            last = o;
            levels.Update(o.CurrentTime, o.CurrentTime, ev.ExitPrice, ev.StopPrice, ev.TargetPrice, ev.EntryPrice, ev.PositionSize, o);
            if (rt) FetchCalendar(false);

            if (ForwardTest2 != null)
                foreach (ReportGroup g in ForwardTest2.EvaluateTick(o, ForwardTestSchedule, true))
                    FtEvent(g);
            MieBar(ev, o);
            RadBar(ev, o, hasDelta ? delta : double.NaN, rt ? DateTime.UtcNow : ToUtcFromEt(ev.EntryDate));
            InjectIze(o);
            UsrBar(o);
            Lr1Bar(o, tl);
            Trading3.TradeSetup o5 = O5Bar(o);
            Cand23Bar(o, tl);

            string block = SuiteBlock(o.CurrentTime) ?? RecBlock();
            List<TradeCommand> cmds = auto.Process(o, o.CurrentTime, true, licensed, block == null);
            if (block != null) auto.LastBlockReason = block;
            foreach (TradeCommand c in cmds)
                Execute(c);

            UsrAfter(cmds, virt);
            Lr1After(o, cmds, virt);
            O5After(o5, cmds);
            Ctx2After(o, cmds, virt);
            RadFlush(virt);
            // This cycle's candidate decisions go to the decision ledger and its signal rows to
            // the market reporter; both queues are emptied like the step log.
            if (!virt) foreach (string row in auto.ExtendedLog) AutoWrite("decision-ledger.csv", AutoTrader.ExecutionLogHeader, row);
            auto.ExtendedLog.Clear();
            foreach (string row in auto.TradeLog) MieRoute(row);
            auto.TradeLog.Clear();
            DrainShadow();
            BuildVisual(o);
            DrawLevels(o);
            if (rt || CurrentBars[1] >= BarsArray[1].Count - 3)
                UpdatePanel(o, IsSimAccount());
        }

        /// <summary>
        /// The opening-5 rebreak engine sees each NQ bar with the 1-minute ATR and whether its own
        /// trade is open; a setup it arms joins the selector's queue, and its log feeds the panel.
        /// </summary>
        private Trading3.TradeSetup O5Bar(SessionContext o)
        {
            if (ChartLevelState == null || o == null || o.CurrentBar.Quaternary <= 0) return null;
            Trading3.TradeSetup s = ChartLevelState.EvaluateBar(o.CurrentTime, o.CurrentBar.Primary, o.CurrentBar.Secondary, o.CurrentBar.Tertiary,
                o.CurrentBar.Quaternary, o.Spread, auto.OpenTrades.Exists(IsTradeOfKind), levels);
            foreach (SessionRecord r in ChartLevelState.LogEntries) lastO5 = r.Note;
            if (s != null) auto.PendingSignals.Add(s);
            return s;
        }

        /// <summary>
        /// On the bar its setup was armed, tells the engine whether the setup left as an entry,
        /// matched by the headline the command carries; otherwise the block reason is its note.
        /// </summary>
        private void O5After(Trading3.TradeSetup s, List<TradeCommand> cmds)
        {
            if (s == null || ChartLevelState == null) return;
            bool sent = cmds.Exists(c => IsEnterCommand(c) && c.Reason == s.Headline);
            ChartLevelState.ApplyConfirmation(s.Headline, sent, auto.LastBlockReason);
        }

        protected override void OnMarketData(MarketDataEventArgs e)
        {
            if (e == null) return;
            if (ccInfo != null) CommandTracker.MarkResponded(ccInfo.Id);
            // Ticks of the ES context series feed only the context monitor.
            if (BarsInProgress != 0 && BarsInProgress == ctx2EsBip) { Ctx2EsTick(e); return; }
            if (BarsInProgress != 0) return;
            if (e.MarketDataType == MarketDataType.Last)
            {
                // Aggressor side: at or above the ask buys, at or below the bid sells; without a
                // usable quote the tick rule decides and an unchanged price keeps the last side.
                int side = e.Ask > 0 && e.Price >= e.Ask ? 1 : e.Bid > 0 && e.Price <= e.Bid ? -1
                    : e.Price > lastTradePrice ? 1 : e.Price < lastTradePrice ? -1 : lastTradeSide;
                lastTradePrice = e.Price; lastTradeSide = side;
                DateTime end = new DateTime(e.Time.Year, e.Time.Month, e.Time.Day, e.Time.Hour, e.Time.Minute, 0, e.Time.Kind);
                if (e.Time > end) end = end.AddMinutes(1);
                lock (flowLock)
                {
                    double[] slot;
                    if (!flowBars.TryGetValue(end, out slot)) { slot = new double[2]; flowBars[end] = slot; }
                    slot[0] += side * e.Volume;
                    slot[1] += e.Volume;
                }
                if (brain != null && State == State.Realtime) brain.UpdateState(ToEt(e.Time), e.Price, e.Volume, side);
                Cand23Tick(e);
                SuiteLiveProfit(e.Price);
            }
            RecTickPump();
            SuiteFundedTick();
        }

        /// <summary>
        /// Signed flow of the 1-minute bar that closes at barLocal, trusted only when the ticks seen
        /// cover at least 95% of the bar volume; buckets older than ten minutes are dropped.
        /// </summary>
        private bool BarFlow(DateTime barLocal, double volume, out double delta)
        {
            delta = double.NaN;
            bool ok = false;
            lock (flowLock)
            {
                double[] slot;
                if (flowBars.TryGetValue(barLocal, out slot) && volume > 0 && slot[1] >= 0.95 * volume) { delta = slot[0]; ok = true; }
                List<DateTime> stale = new List<DateTime>();
                foreach (DateTime k in flowBars.Keys) if (k < barLocal.AddMinutes(-10)) stale.Add(k);
                foreach (DateTime k in stale) flowBars.Remove(k);
            }
            return ok;
        }

        /// <summary>
        /// Session weight slot for the context: 0 regular NY, 1 Europe, 2 Asia/overnight, 3 the
        /// 17:00 hour.
        /// </summary>
        private static int SessionPhase(DateTime et)
        {
            string s = MarketSchedule.SessionNameAt(et);
            return s == StringResources.kN() ? 0 : s == StringResources.kn() ? 1 : s == StringResources.km() ? 2 : 3;
        }

        /// <summary>
        /// Feeds the trading-hours session of the 1-minute series into the schedules, so the break
        /// and pre-close warnings see the real session end and the next open.
        /// </summary>
        private void SessionUpdate(DateTime tLocal)
        {
            if (sessIt == null || sessItNext == null) return;
            try
            {
                if (tLocal > sessEndLocal)
                {
                    sessIt.GetNextSession(tLocal, true);
                    sessItNext.GetNextSession(sessIt.ActualSessionEnd, false);
                    sessEndLocal = sessIt.ActualSessionEnd;
                }
                bool inSession = sessIt.IsInSession(tLocal, true, true);
                foreach (MarketSchedule s in new[] { auto.TimeWindow, ForwardTestSchedule })
                {
                    if (s == null) continue;
                    s.InSession = inSession;
                    s.SessionOpen = ToEt(sessIt.ActualSessionBegin);
                    s.BreakStart = ToEt(sessIt.ActualSessionEnd);
                    s.BreakEnd = ToEt(sessItNext.ActualSessionBegin);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs once when the strategy turns real-time: licence, the saved engine cooldown, the
        /// forward-test day, the parameter catalogue and the news calendar.
        /// </summary>
        private void GoLive()
        {
            if (auto == null) return;
            SuiteLicRead();
            try
            {
                string path = RiskFile();
                if (path != null && File.Exists(path) && auto.SetupCooldown.TryRestore(File.ReadAllText(path), NowEt()))
                    riskSaved = auto.SetupCooldown.Serialize();
            }
            catch { }
            if (FtMode()) FtSimDayLoad();
            RadParamLog();
            FetchCalendar(true);
            if (last != null) UpdatePanel(last, IsSimAccount());
        }

        // ---- calendario de noticias ----
        private void ApplyNewsSettings(EventCalendar cal)
        {
            if (cal != null)
            {
                // -1 keeps the calendar's own window per event.
                cal.FixedBefore = MinutosAntesNoticia;
                cal.FixedAfter = MinutosDespuesNoticia;
                cal.UseImportanceFilter = FiltroNoticias == VelneFenLib.MpNewsModo.SoloGrandes;
            }
            if (auto != null) auto.NewsFilter = cal;
        }

        /// <summary>
        /// Re-applies the calendar at most once an hour unless forced; calMsg keeps what was
        /// loaded.
        /// </summary>
        private void FetchCalendar(bool force)
        {
            DateTime now = DateTime.UtcNow;
            if (!force && now < nextCalFetchUtc) return;
            nextCalFetchUtc = now.AddHours(1);
            calMsg = histCal == null ? StringResources.It() : histCal.IsLoaded ? histCal.Events.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : histCal.ErrorMessage;
            ApplyNewsSettings(histCal);
        }
    }
}
