/*
 * Handles chart and panel actions for the strategy: it removes the chart buttons and mouse hooks,
 * closes everything from the panel, switches automatic trading on or off, and confirms a pending
 * order. Toggle requests from both the chart and the client pass through SetAuto. SetAuto refuses
 * to switch on when the expiry check returns a message, ignores requests that match the state
 * already shown, and otherwise calls ClientToggleCore. In forward-test mode ClientToggleCore flips
 * ftArmed; otherwise it flips auto.AutoOn. The other helpers keep per-trading-day session counters
 * and SIM profit, log and write forward-test decisions to CSV, and draw text, arrows and a stop
 * line only in realtime.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using Brushes = System.Windows.Media.Brushes;
using VelneFenLib;
using VelneFenLib.Auto;
using Trading;
using Trading3;
using App.Trading.Zones;
using Resources;
using Runtime;

namespace NinjaTrader.NinjaScript.Strategies
{
    // TalsaTec Suite AUTO v3.
    public partial class VelneFenAuto : Strategy
    {
        /// <summary>
        /// Copies the window, the four buttons and the hook flag into locals before queueing work.
        /// The queued delegate then acts on those values, even though bClose and mouseHooked are
        /// reset straight after the call returns.
        /// </summary>
        private void RemoveButtons()
        {
            try
            {
                if (ChartControl == null)
                {
                    return;
                }
                Chart w0 = win;
                Button a = bClose;
                Button b = bStop;
                Button c = bConfirm;
                Button d = bRep;
                bool hooked = mouseHooked;
                // The queued delegate runs later on the chart's dispatcher thread, which owns the
                // WPF controls. Any exception inside it is swallowed, so a failed removal stops
                // the remaining steps without any report.
                ChartControl.Dispatcher.InvokeAsync(delegate {
                    try
                    {
                        // The three mouse handlers are detached only if the hook flag was set when
                        // RemoveButtons was called.
                        if (hooked)
                        {
                            ChartControl.PreviewMouseLeftButtonDown -= OnChartMouseDown;
                            ChartControl.PreviewMouseMove -= OnChartMouseMove;
                            ChartControl.PreviewMouseLeftButtonUp -= OnChartMouseUp;
                        }
                        if (w0 != null)
                        {
                            if (a != null)
                            {
                                w0.MainMenu.Remove(a);
                            }
                            if (b != null)
                            {
                                w0.MainMenu.Remove(b);
                            }
                            if (c != null)
                            {
                                w0.MainMenu.Remove(c);
                            }
                            if (d != null)
                            {
                                w0.MainMenu.Remove(d);
                            }
                        }
                        // This call runs whether or not w0 is null, so the toolbar routine does
                        // its own null handling.
                        SuiteCcToolbarRemove(w0);
                    }
                    catch
                    {
                    }
                });
                bClose = null;
                mouseHooked = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flattens everything from the panel. It cancels pending entry orders, begins the exit of
        /// the recT position, and submits an exit for each live position. If there was nothing to
        /// exit, it instead records a zero-valued trade at the current ET time in the setup
        /// cooldown.
        /// </summary>
        private void ClientClose()
        {
            if (auto == null)
            {
                return;
            }
            foreach (KeyValuePair<string, Order> kv in entryOrders)
            {
                Order o = kv.Value;
                // Only Working or Accepted orders are cancelled. Filled, cancelled or rejected
                // entries are left alone.
                if ((o != null) && ((o.OrderState == OrderState.Working) || (o.OrderState == OrderState.Accepted)))
                {
                    CancelOrder(o);
                }
            }
            bool did = false;
            if (recT != null)
            {
                did = true;
                RecBeginExit(StringResources.MercadoCerrar());
            }
            foreach (KeyValuePair<string, Live> kv in live)
            {
                Live l = kv.Value;
                // Marks the position as a manual exit and stores the exit reason on the Live
                // record before the exit order is sent.
                l.Manual = true;
                l.Exit = StringResources.MercadoCerrar();
                did = true;
                if (l.Dir > 0)
                {
                    // Exits the quantity still open (Left) on the position's own bar series. The
                    // signal name is a prefix plus the key, and the key is also the
                    // fromEntrySignal, so the exit is tied to the entry of the same name.
                    ExitLong(l.Bip, l.Left, StringResources.MercadoSesion() + kv.Key, kv.Key);
                }
                else
                {
                    ExitShort(l.Bip, l.Left, StringResources.MercadoSesion() + kv.Key, kv.Key);
                }
            }
            // did stays false only when recT is null and live holds no entries.
            if (!did)
            {
                auto.SetupCooldown.RecordTrade(NowEt(), 0, true);
            }
            Log(StringResources.AutoTituloAuto(), StringResources.AutoLabPanelCerrado());
        }

        /// <summary>
        /// Returns true only when a transition actually takes place. For example, on=true while
        /// AutoShown() is already true adds one to AutoIgnored and returns false, so
        /// ClientToggleCore, which only flips state, is never asked to flip it back off.
        /// </summary>
        private bool SetAuto(bool on, string source)
        {
            // SetAuto(false) debe funcionar aunque la licencia caduque mientras opera
            if (auto == null)
            {
                return false;
            }
            if (on)
            {
                // The expiry check applies only when switching on. A non-null message blocks
                // activation and is printed.
                string bloqueo = ExpiryCalculator.GetExpiredMessage();
                if (bloqueo != null)
                {
                    Print(StringResources.TrialPanelActivacion() + bloqueo);
                    return false;
                }
            }
            if (AutoShown() == on)
            {
                AutoIgnored++;
                return false;
            }
            AutoTransitions++;
            ClientToggleCore();
            return true;
        }

        private void ChartToggle()
        {
            // Debounce reintentos de la cola del dispatcher: a lo sumo uno por toque
            DateTime nowUtc = TimeSource.NowProvider();
            // Example: one tap is accepted at 0 ms. A queued retry at 400 ms is ignored because
            // 400 < 600, and a tap at 700 ms is accepted. The timestamp moves only when a tap is
            // accepted, so ignored taps do not extend the window.
            if ((nowUtc - lastChartToggleUtc).TotalMilliseconds < 600)
            {
                AutoIgnored++;
                return;
            }
            lastChartToggleUtc = nowUtc;
            SetAuto(!AutoShown(), StringResources.AutoWaChart());
        }

        /// <summary>
        /// Has no debounce, unlike ChartToggle. It asks for the opposite of the state currently
        /// shown.
        /// </summary>
        private void ClientToggle()
        {
            SetAuto(!AutoShown(), StringResources.AutoWaCliente());
        }

        /// <summary>
        /// Flips the state rather than setting it, so callers must check the current state first,
        /// as SetAuto does. Each branch cancels pending entry orders when switching off, logs the
        /// new state, queues an update of the stop-button label on the dispatcher, and refreshes
        /// the panel if a last verdict exists.
        /// </summary>
        private void ClientToggleCore()
        {
            if (auto == null)
            {
                return;
            }
            if (FtMode())
            {
                // In forward-test mode the armed flag is flipped, and auto.AutoOn is set to match
                // it.
                ftArmed = !ftArmed;
                auto.AutoOn = ftArmed;
                if (!auto.AutoOn)
                {
                    foreach (KeyValuePair<string, Order> kv in entryOrders)
                    {
                        Order o = kv.Value;
                        if ((o != null) && ((o.OrderState == OrderState.Working) || (o.OrderState == OrderState.Accepted)))
                        {
                            CancelOrder(o);
                        }
                    }
                }
                Log(StringResources.AutoTituloAuto(), ftArmed ? StringResources.AutoFtPanelOn() : StringResources.AutoFtPanelOff());
                try
                {
                    Button b0 = bStop;
                    if (b0 != null)
                    {
                        // The label is read from ftArmed when the queued delegate runs, not when
                        // it was queued.
                        ChartControl.Dispatcher.InvokeAsync(() => (object)(b0.Content = ftArmed ? StringResources.AutoFtBtnDetener() : StringResources.AutoFtBtnIniciar()));
                    }
                }
                catch
                {
                }
                if (last != null)
                {
                    UpdatePanel(last, IsSimAccount());
                }
                return;
            }
            // Outside forward-test mode only auto.AutoOn flips, and ftArmed is left unchanged.
            auto.AutoOn = !auto.AutoOn;
            if (!auto.AutoOn)
            {
                foreach (KeyValuePair<string, Order> kv in entryOrders)
                {
                    Order o = kv.Value;
                    if ((o != null) && ((o.OrderState == OrderState.Working) || (o.OrderState == OrderState.Accepted)))
                    {
                        CancelOrder(o);
                    }
                }
            }
            Log(StringResources.AutoTituloAuto(), auto.AutoOn ? StringResources.AutoLabPanelOn() : StringResources.AutoLabPanelOff());
            try
            {
                Button b = bStop;
                if (b != null)
                {
                    ChartControl.Dispatcher.InvokeAsync(() => (object)(b.Content = auto.AutoOn ? StringResources.AutoFtBtnDetener() : StringResources.AutoFtBtnIniciar()));
                }
            }
            catch
            {
            }
            if (last != null)
            {
                UpdatePanel(last, IsSimAccount());
            }
        }

        /// <summary>
        /// Needs both the engine and a last verdict. It takes the pending order stamped at that
        /// verdict's time and executes it only if one is returned.
        /// </summary>
        private void ClientConfirm()
        {
            if (auto == null || last == null)
            {
                return;
            }
            TradeCommand p = auto.TakePendingOrder(last.CurrentTime);
            if (p != null)
            {
                Execute(p);
                Log(StringResources.AutoTituloAuto(), StringResources.AutoLabConfirmado());
            }
        }

        /// <summary>
        /// Builds an opening-range tracker. Both variants use a 9:30 start, an 11:00 end, 5 opening
        /// bars, a first-candle stop and a 30-minute retest window. The first variant takes its
        /// level from the first candle, with strict continuation, an invalidation limit of 5 bars
        /// and no immediate continuation. The second variant takes its level from the range and
        /// checks that the range is forming, without strict continuation. Properties that are not
        /// set keep the tracker's own defaults.
        /// </summary>
        private OpeningRangeTracker LabOpening(double tick, bool second)
        {
            TimeSpan nyOpen = new TimeSpan(9, 30, 0);
            TimeSpan otOpenNy = new TimeSpan(11, 0, 0);
            if (!second)
            {
                return new OpeningRangeTracker
                {
                    MinTick = tick,
                    SessionStart = nyOpen,
                    Anticipation = MpAnticipacion.Normal,
                    OpeningBarCount = 5,
                    LevelMode = MpOpenLevel.PrimeraVela,
                    UseStrictContinuation = true,
                    InvalidationBarLimit = 5,
                    SessionEnd = otOpenNy,
                    AllowImmediateContinuation = false,
                    StopMode = MpOpenStop.PrimeraVela,
                    MaxRetestMinutes = 30
                };
            }
            return new OpeningRangeTracker
            {
                MinTick = tick,
                SessionStart = nyOpen,
                Anticipation = MpAnticipacion.Normal,
                OpeningBarCount = 5,
                LevelMode = MpOpenLevel.Rango,
                CheckRangeForming = true,
                UseStrictContinuation = false,
                SessionEnd = otOpenNy,
                StopMode = MpOpenStop.PrimeraVela,
                MaxRetestMinutes = 30
            };
        }

        // Parametros de la pestana Filtros que difieren de los valores de serie;
        // cada diferencia añade su texto a la lista.
        private System.Collections.Generic.List<string> FtFichaDiffs()
        {
            // f adds the text only when its condition is true, so the list keeps the order of the
            // checks. An empty list means every parameter matches the reference values.
            List<string> d = new List<string>();
            Action<bool, string> f = delegate (bool dif, string txt)
            {
                if (dif)
                {
                    d.Add(txt);
                }
            };
            // Both Globex and PorSesiones are accepted as standard. Any other schedule is
            // reported.
            f(Horario != MpHorario.Globex && Horario != MpHorario.PorSesiones, StringResources.AutoFtDifHorario() + Horario + StringResources.AutoFtDifHorarioSufijo());
            // The fallback passed to ParseTime equals the expected time, so an entry that falls
            // back compares equal and is not reported.
            f(ParseTime(AperturaHora, new TimeSpan(9, 30, 0)) != new TimeSpan(9, 30, 0), StringResources.AutoFtDifHoraInicio() + AperturaHora + StringResources.AutoFtDifHoraInicioSufijo());
            f(ParseTime(AperturaHasta, new TimeSpan(11, 0, 0)) != new TimeSpan(11, 0, 0), StringResources.AutoFtDifHoraFin() + AperturaHasta + StringResources.AutoFtDifHoraFinSufijo());
            f(Anticipacion != MpAnticipacion.Normal, StringResources.AutoFtDifAnticipacion() + Anticipacion + StringResources.AutoFtDifAnticipacionSufijo());
            f(AperturaVelas != 5, StringResources.AutoFtDifVelasApertura() + AperturaVelas + StringResources.AutoFtDifVelasAperturaSufijo());
            f(Setup1Modalidad != MpModalidadRuptura.Confirmacion || Setup1VelasRuptura != 5, StringResources.AutoFtDifModalidad());
            f(Setup2Modalidad != MpModalidadRuptura.Retest, StringResources.AutoFtDifReintento());
            // These are flags whose standard value is off, or on for FiltroEstructura3m, so the
            // opposite value counts as a difference.
            f(AperturaContinuacion, StringResources.AutoFtDifContinuacion());
            f(AperturaStop != MpOpenStop.PrimeraVela || AperturaRetestMin != 30, StringResources.AutoFtDifStop());
            f(AnclajeVwap != MpAnclajeVwap.Automatico, StringResources.IPVwap() + AnclajeVwap + StringResources.AutoFtDifVwapSufijo());
            f(!FiltroEstructura3m, StringResources.AutoFtDifFiltro());
            f(SetupV4Tf != 5, StringResources.AutoFtDifTfV4() + SetupV4Tf + StringResources.AutoFtDifTfV4Sufijo());
            f(ParseTime(Setup10Hasta, new TimeSpan(15, 30, 0)) != new TimeSpan(15, 30, 0), StringResources.AutoFtDifS10() + Setup10Hasta + StringResources.AutoFtDifS10Sufijo());
            f(ParseTime(PatronesNyHasta, new TimeSpan(12, 0, 0)) != new TimeSpan(12, 0, 0), StringResources.AutoFtDifPatrones() + PatronesNyHasta + StringResources.AutoFtDifPatronesSufijo());
            f(AperturaEuropa || AperturaAsia, StringResources.AutoFtDifExtras());
            return d;
        }

        // ---------- Contadores de sesion FT ----------
        // El dia de negociacion cambia a las 18:00 ET.
        private static DateTime TradingDay(DateTime et)
        {
            // Example: Monday 18:00 ET plus 6 hours is Tuesday 00:00, so it counts as Tuesday.
            // Monday 17:59 becomes Monday 23:59 and stays on Monday.
            return et.AddHours(6).Date;
        }

        /// <summary>
        /// Counts decisions per session for the current trading day. A new day clears every
        /// session. For each session, c[0] holds all decisions and c[1] holds only those that were
        /// sent.
        /// </summary>
        private void FtSesCount(DateTime et, string ses, bool sent)
        {
            DateTime day = TradingDay(et);
            if (day != ftDecDay)
            {
                ftDecDay = day;
                ftSes.Clear();
            }
            int[] c;
            // The counter pair is created the first time a session is seen.
            if (!ftSes.TryGetValue(ses, out c))
            {
                c = new int[2];
                ftSes[ses] = c;
            }
            c[0]++;
            if (sent)
            {
                c[1]++;
            }
        }

        /// <summary>
        /// Builds the panel text in a fixed order: London, Asia, then the opening session. A
        /// session with no counters shows the NoText resource instead of counts.
        /// </summary>
        private string FtSesText()
        {
            Func<string, string> cell = delegate (string k)
            {
                int[] c;
                if (!ftSes.TryGetValue(k, out c))
                {
                    return StringResources.NoText();
                }
                return c[0] + StringResources.AutoFtSesSimbolo() + c[1] + StringResources.AutoFtSesEnviada();
            };
            return StringResources.AutoFtSesPrefijo() + cell(StringResources.ClsLondon()) + StringResources.AutoFtSesPuntuacionEspaciada() + cell(StringResources.ClsAsia()) + StringResources.AutoFtSesSufijo() + cell(StringResources.ClsApertura());
        }

        /// <summary>
        /// Records one forward-test decision. It classifies the move size, updates the session
        /// counters, labels the chart when nothing was sent, logs a line, and appends a row to the
        /// decisions CSV. sim101 and motivo must be non-null, because their members are read
        /// directly.
        /// </summary>
        private void FtDecision(ReportRow t, double pts, string sim101, string motivo)
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            string ses = MarketSchedule.SessionNameAt(t.StartTime);
            // Size bands compare multiples of pts with SmallMoveLimit. With a limit of 10: pts 0.4
            // gives 8 ≤ 10, so the first text; pts 1 gives 20 > 10 but 6 ≤ 10, so the slippage
            // text; pts 2 gives 12 > 10, so the review text.
            string tam = (pts * 20) <= ForwardTest2.SmallMoveLimit ? StringResources.AutoFtDecOk() : ((pts * 6) <= ForwardTest2.SmallMoveLimit ? StringResources.MercadoSlippage() : StringResources.AutoFtDecRevisar());
            // A decision counts as sent when sim101 starts with the order-id prefix. The same test
            // decides below whether the not-executed label is drawn.
            FtSesCount(t.StartTime, ses, sim101.StartsWith(StringResources.AutoFtOrdenId(), StringComparison.Ordinal));
            if (!sim101.StartsWith(StringResources.AutoFtOrdenId(), StringComparison.Ordinal))
            {
                // Direction is taken from TradeCount > 0. The label sits at the low of series 1,
                // offset 34 px, for long, and at the high, offset -34 px, for short.
                FtDraw(StringResources.AutoFtMarcaSignal() + t.RowNumber, StringResources.AutoFtTxtNoExec() + sim101 + (motivo.Length > 0 ? StringResources.Prefijo37() + motivo : StringResources.txt()), t.StartTime, t.TradeCount > 0 ? Lows[1][0] : Highs[1][0], Brushes.Gray, t.TradeCount > 0 ? 34 : -34);
            }
            Log(StringResources.AutoFtSignalAvanzada(), StringResources.AutoFtRegFecha() + ses + StringResources.Prefijo37() + t.Symbol + StringResources.Espacio() + (t.TradeCount > 0 ? StringResources.AutoFtDirLong() : StringResources.AutoFtDirShort()) + StringResources.CompraVendaE() + FormatPrice(pts) + StringResources.AutoFtPtsTopado() + tam + StringResources.AutoFtS101Prefijo() + sim101 + (motivo.Length > 0 ? StringResources.AutoFtMotivo37Prefijo() + motivo : StringResources.txt()));
            // Separators inside motivo are replaced, so the reason cannot add columns to the row.
            FtWrite(StringResources.AutoFtDecisionesCsv(), StringResources.AutoFtCabeceraDecisiones(), string.Join(StringResources.AutoFtSepPuntoComa(), new string[]{t.StartTime.ToString(StringResources.AutoFtFmtFechaCsv(), inv), ses, t.Symbol, t.IsLong ? StringResources.YesText() : StringResources.NoText(), t.Exchange, t.TradeCount > 0 ? StringResources.AutoFtDirLong() : StringResources.AutoFtDirShort(), FormatPrice(t.NetProfit), FormatPrice(pts), tam, StringResources.AutoFtSim101(), sim101, motivo.Replace(StringResources.AutoFtSepPuntoComa(), StringResources.AutoFtSepComaEspec())}));
        }

        /// <summary>
        /// Resets the running total when the trading day changes, then adds the net result.
        /// </summary>
        private void FtSimDayAdd(DateTime et, double net)
        {
            DateTime day = TradingDay(et);
            if (day != ftSimDay)
            {
                ftSimDay = day;
                ftSimDayPnl = 0;
            }
            ftSimDayPnl += net;
        }

        /// <summary>
        /// Applies the same day check on read, so after the day rolls over with no trades the total
        /// reads 0.
        /// </summary>
        private double FtSimDayPnlNow()
        {
            DateTime day = TradingDay(NowEt());
            if (day != ftSimDay)
            {
                ftSimDay = day;
                ftSimDayPnl = 0;
            }
            return ftSimDayPnl;
        }

        // Recalcula el PnL SIM del dia de negociacion actual desde el registro de transacciones.
        private void FtSimDayLoad()
        {
            try
            {
                // A null result leaves the current day and total untouched. An exception partway
                // through keeps whatever has been summed so far.
                IEnumerable<string> lines = FtRead(StringResources.AutoFtTransaccionesCsv());
                if (lines == null)
                {
                    return;
                }
                DateTime cur = TradingDay(NowEt());
                ftSimDay = cur;
                ftSimDayPnl = 0;
                foreach (string ln in lines)
                {
                    string[] f = ln.Split(';');
                    // Rows with fewer than 12 fields, an unparseable time in field 11, or a
                    // trading day other than today are skipped. Field 10 is summed only when it
                    // parses as an invariant-culture number.
                    if (f.Length < 12)
                    {
                        continue;
                    }
                    DateTime et;
                    if (!DateTime.TryParseExact(f[11], StringResources.AutoFtFmtFechaCsv(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out et))
                    {
                        continue;
                    }
                    if (TradingDay(ToEt(et)) != cur)
                    {
                        continue;
                    }
                    double v;
                    if (double.TryParse(f[10], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v))
                    {
                        ftSimDayPnl += v;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only when the MNQ series index is above 0, both series have bars, and their latest
        /// bar times are within 15 minutes of each other. Example: series 1 at 10:05 and MNQ at
        /// 09:52 gives 13 minutes, so true; MNQ at 09:45 gives 20 minutes, so false. Any exception
        /// returns false.
        /// </summary>
        private bool MnqLive()
        {
            try
            {
                if (mnqPositionIndex <= 0 || CurrentBars[mnqPositionIndex] < 0 || CurrentBars[1] < 0)
                {
                    return false;
                }
                return Math.Abs((Times[1][0] - Times[mnqPositionIndex][0]).TotalMinutes) <= 15;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tests the strategy's Instrument, while ChartIsNq tests MainInst against the same master
        /// name.
        /// </summary>
        private bool IsNqRoot()
        {
            try
            {
                return Instrument != null && Instrument.MasterInstrument.Name == StringResources.AutoFtNqMae();
            }
            catch
            {
                return false;
            }
        }

        // Raiz con sufijo de vencimiento; si el contrato no tiene vencimiento queda la raiz suelta.
        private string AutoContractRoot(string root)
        {
            try
            {
                if (Instrument.Expiry == DateTime.MinValue)
                {
                    return root;
                }
                // The expiry is formatted with the resource pattern in invariant culture. Any
                // exception falls back to the bare root.
                return root + StringResources.Espacio() + Instrument.Expiry.ToString(StringResources.AutoFtFmtVenc(), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return root;
            }
        }

        /// <summary>
        /// True for a non-null order whose Name starts with either the FT tag or the real tag, or
        /// whose FromEntrySignal starts with the FT tag. All comparisons are ordinal.
        /// </summary>
        private static bool IsFtOrder(Order o)
        {
            return o != null && ((o.Name != null && (o.Name.StartsWith(StringResources.AutoFtEtiquetaFt(), StringComparison.Ordinal) || o.Name.StartsWith(StringResources.AutoFtEtiquetaReal(), StringComparison.Ordinal))) || (o.FromEntrySignal != null && o.FromEntrySignal.StartsWith(StringResources.AutoFtEtiquetaFt(), StringComparison.Ordinal)));
        }

        private bool ChartIsNq()
        {
            try
            {
                return MainInst.MasterInstrument.Name == StringResources.AutoFtNqMae();
            }
            catch
            {
                return false;
            }
        }

        // Texto de por que el ordenante avanzado no esta disparando ahora, para la
        // fila del panel; vacio si puede hacerlo.
        private string FtRealWhyNot(bool sim)
        {
            // The reasons are checked in a fixed order, and the first one that fails is returned.
            // For example, with orders enabled, a SIM account and the armed flag set, a non-NQ
            // chart returns the non-NQ text.
            if (!ForwardOrdenesSim)
            {
                return StringResources.AutoFtRealOff();
            }
            if (!sim)
            {
                return StringResources.AutoFtRealSimDesconocida();
            }
            if (!ftArmed)
            {
                return StringResources.AutoFtRealDesarmado();
            }
            if (!ChartIsNq())
            {
                return StringResources.AutoFtRealGraficoNoNq();
            }
            return StringResources.txt();
        }

        // Hora ET del ultimo veredicto en texto.
        private string ToEtNowHm()
        {
            // Falls back to the txt resource when there is no verdict yet.
            if (last == null)
            {
                return StringResources.txt();
            }
            return last.CurrentTime.ToString(StringResources.HhMmClassicInvariantNoColon(), System.Globalization.CultureInfo.InvariantCulture);
        }

        private bool FtMode()
        {
            // Forward-test mode needs both the ForwardTest2 object and the orders flag.
            return ForwardTest2 != null && ForwardOrdenesSim;
        }

        private bool AutoShown()
        {
            // In forward-test mode the shown state is ftArmed, not auto.AutoOn.
            if (FtMode())
            {
                return ftArmed;
            }
            return auto != null && auto.AutoOn;
        }

        // Convierte una hora ET a la zona de la plataforma; usa el mapa si ya la conoce.
        private DateTime EtToLocal(DateTime et)
        {
            DateTime v;
            // A time already in the nqLocalByEt map is returned without conversion.
            if (nqLocalByEt.TryGetValue(et, out v))
            {
                return v;
            }
            try
            {
                // ConvertTime throws when the value's Kind conflicts with the source zone. The
                // catch then returns the ET time unconverted.
                return TimeZoneInfo.ConvertTime(et, etTimeZone, Core.Globals.GeneralOptions.TimeZoneInfo);
            }
            catch
            {
                return et;
            }
        }

        private void FtDraw(string tag, string text, DateTime et, double y, System.Windows.Media.Brush col, int dy)
        {
            // Drawing happens only in realtime, so historical processing adds no labels. Reusing a
            // tag updates the existing object instead of adding a new one.
            if (State != NinjaScript.State.Realtime)
            {
                return;
            }
            try
            {
                // Arguments are no autoscale, pixel offset dy, black outline and area, and area
                // opacity 60.
                Draw.Text(this, tag, false, text, EtToLocal(et), y, dy, col, new SimpleFont(StringResources.AutoFtFuente(), 11){Bold = true}, System.Windows.TextAlignment.Left, Brushes.Black, Brushes.Black, 60);
            }
            catch
            {
            }
        }

        /// <summary>
        /// dir &gt; 0 draws an up arrow, and any other value draws a down arrow. Both are drawn at
        /// y, at the platform-local time.
        /// </summary>
        private void FtArrow(string tag, int dir, DateTime et, double y)
        {
            if (State != NinjaScript.State.Realtime)
            {
                return;
            }
            try
            {
                if (dir > 0)
                {
                    Draw.ArrowUp(this, tag, false, EtToLocal(et), y, Brushes.DodgerBlue);
                }
                else
                {
                    Draw.ArrowDown(this, tag, false, EtToLocal(et), y, Brushes.DodgerBlue);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses fixed tags, so only one stop line and one label exist; each call moves them. The
        /// label is placed at the current bar time, 10 px off the price.
        /// </summary>
        private void FtStopLine(double px, string label)
        {
            if (State != NinjaScript.State.Realtime)
            {
                return;
            }
            try
            {
                Draw.HorizontalLine(this, StringResources.AutoFtLineaTag(), px, Brushes.OrangeRed, DashStyleHelper.Dash, 2);
                Draw.Text(this, StringResources.AutoFtTextoTag(), false, label, Time[0], px, 10, Brushes.OrangeRed, new SimpleFont(StringResources.AutoFtFuente(), 11){Bold = true}, System.Windows.TextAlignment.Left, Brushes.Black, Brushes.Black, 60);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Is not restricted to realtime, so it also removes objects left from an earlier realtime
        /// phase.
        /// </summary>
        private void FtStopLineOff()
        {
            try
            {
                RemoveDrawObject(StringResources.AutoFtLineaTag());
                RemoveDrawObject(StringResources.AutoFtTextoTag());
            }
            catch
            {
            }
        }

        private string FtAlcTxt()
        {
            // Only SoloTresPrincipales selects the main-setups text. Every other value selects the
            // all-setups text.
            if (FtSimAlcance == MpFtAlcance.SoloTresPrincipales)
            {
                return StringResources.AutoFtAlcTextPrincipales();
            }
            return StringResources.AutoFtAlcTextTodas();
        }

        private bool FtRealPossible(bool sim)
        {
            // True only when the orders flag is on and FtRealWhyNot returns a zero-length text.
            return ForwardOrdenesSim && FtRealWhyNot(sim).Length == 0;
        }
    }
}
