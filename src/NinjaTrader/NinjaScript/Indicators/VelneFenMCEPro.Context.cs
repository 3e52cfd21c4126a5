/*
 * Draws a two-line status strip on the chart, adds and removes chart toolbar buttons, and runs a
 * per-bar context pipeline that feeds signal gating, pattern snapshots and a risk check.
 * Mce23Setup builds context, gate, p5 and osv from the settings. Mce23Tick and Mce23EsBar then
 * feed trade deltas and level data into context, and Mce23Bar drives each bar through context,
 * osv, gate and p5 in a fixed order before flushing decisions, re-running the risk check and
 * drawing. The methods share the fields m23Seen, m23RpcBlock, m23GuardUtc and core.BlockReason,
 * and write CSV files under the user data folder only in realtime. Most failures go to Mce23Fail,
 * which counts them and prints only the first three.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.DOM;
using NinjaTrader.Gui.SuperDom;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using Position2 = global::Trading.Position2;
using SignalEngine = global::Trading2.SignalEngine;
using SignalRecord = global::Trading2.SignalRecord;
using TradeSetup = global::Trading3.TradeSetup;
using SharpDX.Direct2D1;
using NinjaTrader.Core;
using SharpDX.DirectWrite;
using SharpDX;
using System.Xml.Serialization;
using Licensing;
using App.Protection;
using Trading;
using Trading2;
using Trading3;
using App.Trading.Zones;
using Resources;
using Indicators;
#endregion

//This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Indicators
{
	public partial class VelneFenMCEPro : Indicator
	{
        
        #region TALSATECCORE2A_NT_DELTA_BLOCK
        /// <summary>
        /// Returns exactly two strings. The first is a prefix plus, when the position text is
        /// non-empty, a separator and that text. The second is StringResources.B() when
        /// lastLicensed is true and a notice otherwise; RenderSuiteStrip sizes its panel from the
        /// second entry's length.
        /// </summary>
        internal string[] StripTexts()
        {
            // The same default is restored when reading the position throws, so a failure never
            // leaves a half-built text.
            string posText = StringResources.B();
            try
            {
                // When Controller is null the position is not read and posText keeps its default.
                if (Controller != null)
                {
                    // Reads core.Position under model.SyncRoot so the position is not read while the model
                    // is changing it.
                    lock (model.SyncRoot)
                    {
                        Position2 position = core != null ? core.Position : null;
                        // An open position gives a direction prefix chosen by Sign (positive
                        // versus anything else) followed by QtyText. A null or closed position
                        // gives a fixed flat text.
                        posText = position != null && position.IsOpen
                            ? (position.Sign > 0 ? StringResources.awu() : StringResources.awU()) + position.QtyText
                            : StringResources.avS();
                    }
                }
            }
            catch { posText = StringResources.B(); }
            return new string[]
            {
                StringResources.NZ() + (posText.Length > 0 ? StringResources.a() + posText : StringResources.B()),
                lastLicensed ? StringResources.B() : StringResources.aWe()
            };
        }
        /// <summary>
        /// Every brush and text format created here is added to d, so the finally block disposes
        /// all of them even when drawing throws. Drawing errors are swallowed so the chart render
        /// keeps going.
        /// </summary>
        private void RenderSuiteStrip()
        {
            if (RenderTarget == null || ChartPanel == null) return;
            List<IDisposable> d = new List<IDisposable>();
            try
            {
                string[] txt = StripTexts();
                // uiScale is floored at 0.9, so a uiScale of 0.5 still gives k = 0.9 and a 9-point
                // font.
                float k = Math.Max(0.9f, uiScale);
                // The brush factory registers each new brush in d before returning it, which is
                // what lets the finally block release it.
                Func<float, float, float, float, SharpDX.Direct2D1.SolidColorBrush> B = (r, g, b, a) =>
                {
                    SharpDX.Direct2D1.SolidColorBrush s = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new Color4(r, g, b, a));
                    d.Add(s); return s;
                };
                TextFormat f = new TextFormat(Core.Globals.DirectWriteFactory, StringResources.atf(), SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, 10f * k);
                f.WordWrapping = WordWrapping.NoWrap;
                d.Add(f);
                float x = ChartPanel.X + 8f * k, y = ChartPanel.Y + 6f * k;
                // The width is the smaller of 60% of the panel and 520 * k. For example, a
                // 600-wide panel with k = 1 gives min(360, 520) = 360.
                float w = Math.Min(ChartPanel.W * 0.6f, 520f * k);
                // The height is 34 * k when a second line exists and 19 * k otherwise, which
                // leaves room for the second line drawn 17 * k below the top.
                float hgt = (txt[1].Length > 0 ? 34 : 19) * k;
                RenderTarget.FillRoundedRectangle(new RoundedRectangle
                {
                    Rect = new RectangleF(x, y, w, hgt), RadiusX = 5f * k, RadiusY = 5f * k
                }, B(0.06f, 0.07f, 0.09f, 0.70f));
                RenderTarget.DrawText(txt[0], f, new RectangleF(x + 6f * k, y + 2f * k, w - 10f * k, 16f * k),
                    B(0.86f, 0.88f, 0.91f, 1f));
                // The second line is drawn in a reddish brush, and only when StripTexts returned a
                // non-empty notice.
                if (txt[1].Length > 0)
                    RenderTarget.DrawText(txt[1], f, new RectangleF(x + 6f * k, y + 17f * k, w - 10f * k, 16f * k),
                        B(0.97f, 0.42f, 0.42f, 1f));
            }
            catch { }
            finally { foreach (IDisposable r in d) r.Dispose(); }
        }
        /// <summary>
        /// Passes a resource code and the Id of ccInfo, or null when ccInfo is null, to
        /// CommandTracker.TryNotify. It runs from a button click, so any exception is swallowed.
        /// </summary>
        private void SuiteCcOpenFromChart()
        {
            try
            {
                ScanIdentity lic = ccInfo;
                CommandTracker.TryNotify(StringResources.NZ(), lic != null ? lic.Id : null);
            }
            catch { }
        }
        /// <summary>
        /// With add true, the buttons are built later on the chart's dispatcher thread. With add
        /// false, the fields are cleared at once and the buttons are removed from the menu
        /// asynchronously. Any exception is swallowed.
        /// </summary>
        private void SuiteCcToolbar(bool add)
        {
            try
            {
                if (ChartControl == null) return;
                if (add)
                {
                    // ccBtn is checked again inside setup because the action runs later, and an
                    // earlier queued setup may have created the button by then.
                    if (ccBtn != null) return;
                    Action setup = () =>
                    {
                        try
                        {
                            if (ccBtn != null) return;
                            // The chart window is found from the ChartControl parent. If it is not
                            // a Chart, no button is added and ccWin stays null.
                            ccWin = Window.GetWindow(ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
                            if (ccWin == null) return;
                            ccBtn = new Button
                            {
                                Content = StringResources.blN(),
                                Margin = new System.Windows.Thickness(4, 0, 4, 0),
                                Padding = new System.Windows.Thickness(6, 1, 6, 1),
                                ToolTip = StringResources.bln()
                            };
                            ccBtn.Click += (s, e) => { SuiteCcOpenFromChart(); };
                            ccWin.MainMenu.Add(ccBtn);
                            // The second button is added only in Ventana panel mode with a panel
                            // present. Its click opens the floating window and ignores errors.
                            if (PanelModo == VelneFenLib.MCEPro.MpPanelModo.Ventana && panel != null)
                            {
                                opBtn = new Button
                                {
                                    Content = StringResources.blO(),
                                    Margin = new System.Windows.Thickness(4, 0, 4, 0),
                                    Padding = new System.Windows.Thickness(6, 1, 6, 1),
                                    ToolTip = StringResources.blo()
                                };
                                opBtn.Click += (s, e) => { try { panel?.ShowFloatingWindow(); } catch { } };
                                ccWin.MainMenu.Add(opBtn);
                            }
                        }
                        catch { }
                    };
                    ChartControl.Dispatcher.InvokeAsync(setup);
                }
                else
                {
                    // The buttons and window are copied to locals before the fields are nulled, so
                    // the queued removal still holds them while a later add call can build fresh
                    // buttons.
                    Button b = ccBtn, ob = opBtn;
                    NinjaTrader.Gui.Chart.Chart w = ccWin;
                    ccBtn = null; opBtn = null; ccWin = null;
                    // Nothing is removed unless both the main button and the window were set, so
                    // opBtn is removed only together with ccBtn.
                    if (b != null && w != null)
                        ChartControl.Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                w.MainMenu.Remove(b);
                                if (ob != null) w.MainMenu.Remove(ob);
                            }
                            catch { }
                        });
                }
            }
            catch { }
        }
        #endregion
        #region TALSATECCORE2A_MCE23

        /// <summary>
        /// Sets default values for every context, risk and layer setting. Every per-code layer
        /// starts as REGISTRO, and the delta threshold of 10 percent becomes 0.10 in Mce23Setup.
        /// </summary>
        private void Mce23Defaults()
        {
            CtxModoMce = VelneFenLib.Auto.ScCtxModo.DISPLAY_AND_RECORD;
            P5ModoMce = VelneFenLib.Auto.MpP5Modo.VWAP_EMA9;
            OsvMce = true;
            CtxUmbralDn5PctMce = 10d;
            CtxEnGraficoMce = true;
            CtxEsperaVelasMce = 3;
            RpcActivoMce = false;
            RpcCapitalMce = 50000d;
            RpcDdMaxMce = 2000d;
            RpcDdModoMce = VelneFenLib.Auto.ScRpcDdModo.FIJO;
            RpcFuenteMce = VelneFenLib.Auto.ScRpcFuente.SUITE;
            RpcDdCalculoMce = VelneFenLib.Auto.ScRpcDdCalculo.INTRADIA;
            RpcPerdidaSesionMce = 1000d;
            RpcRiesgoOperacionMce = 500d;
            RpcRiesgoConjuntoMce = 500d;
            RpcMaxNqMce = 1;
            RpcMaxMnqMce = 10;
            RpcMargenMce = 100d;
            RpcReinicioSesionMce = true;
            CtxMce_OS1 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_P1 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_P2 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_P3 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_P4 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_P5 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_P6 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_P7 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_P8 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_S1 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_S2 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_S3 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_S4 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_S5 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_S6 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_S7 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_OSV_E1 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_OSV_E2 = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
            CtxMce_MOTOR = VelneFenLib.Auto.ScCtxCapa.REGISTRO;
        }

        /// <summary>
        /// Resolution order: a non-null layer from Mce2MatrixCapa wins first. Otherwise the value
        /// configured for the code is used, with GENERICA mapped to ES_CVD. An unknown code gets
        /// REGISTRO unless the matrix gives it a layer.
        /// </summary>
        private VelneFenLib.Auto.ScCtxCapa Mce23CapaOf(string id)
        {
            VelneFenLib.Auto.ScCtxCapa? capaMatriz = Mce2MatrixCapa(id);
            if (capaMatriz != null) return capaMatriz.Value;

            VelneFenLib.Auto.ScCtxCapa raw = Mce23CapaRaw(id);
            if (raw != VelneFenLib.Auto.ScCtxCapa.GENERICA) return raw;
            return VelneFenLib.Auto.ScCtxCapa.ES_CVD;
        }

        /// <summary>
        /// Compares id with each resource code in order and returns the first match. Three separate
        /// codes all map to CtxMce_MOTOR, and a null or unmatched id falls through to REGISTRO.
        /// </summary>
        private VelneFenLib.Auto.ScCtxCapa Mce23CapaRaw(string id)
        {
            if (id != null)
            {
                if (id == StringResources.Nz())
                    return CtxMce_OS1;
                if (id == StringResources.Uk())
                    return CtxMce_P1;
                if (id == StringResources.azC())
                    return CtxMce_P2;
                if (id == StringResources.azc())
                    return CtxMce_P3;
                if (id == StringResources.Ul())
                    return CtxMce_P4;
                if (id == StringResources.UM())
                    return CtxMce_P5;
                if (id == StringResources.azD())
                    return CtxMce_P6;
                if (id == StringResources.azd())
                    return CtxMce_P7;
                if (id == StringResources.azE())
                    return CtxMce_P8;
                if (id == StringResources.aze())
                    return CtxMce_S1;
                if (id == StringResources.azF())
                    return CtxMce_S2;
                if (id == StringResources.azf())
                    return CtxMce_S3;
                if (id == StringResources.UL())
                    return CtxMce_S4;
                if (id == StringResources.azG())
                    return CtxMce_S5;
                if (id == StringResources.azg())
                    return CtxMce_S6;
                if (id == StringResources.sN())
                    return CtxMce_S7;
                if (id == StringResources.aVv())
                    return CtxMce_OSV_E1;
                if (id == StringResources.aVW())
                    return CtxMce_OSV_E2;
                if (id == StringResources.asZ())
                    return CtxMce_MOTOR;
                if (id == StringResources.aAY() || id == StringResources.azb())
                    return CtxMce_MOTOR;
            }
            return VelneFenLib.Auto.ScCtxCapa.REGISTRO;
        }

        /// <summary>
        /// Builds a joined list of "code, separator, layer name" for each known code whose resolved
        /// layer is not NINGUNA. The Contains check keeps a repeated code and layer pair from being
        /// listed twice.
        /// </summary>
        private string Mce23Activos()
        {
            List<string> x = new List<string>();
            foreach (string id in ContextCodes.KnownCodes)
            {
                VelneFenLib.Auto.ScCtxCapa c = Mce23CapaOf(id);
                if (c != VelneFenLib.Auto.ScCtxCapa.NINGUNA && !x.Contains(id + StringResources.azk() + c))
                    x.Add(id + StringResources.azk() + c);
            }
            return string.Join(StringResources.Bt(), x.ToArray());
        }

        /// <summary>
        /// Every failure increments m23Errors and overwrites contextError with the latest message.
        /// Only the first three are printed, so a failure that repeats on every tick does not flood
        /// the output; nothing here resets the count.
        /// </summary>
        private void Mce23Fail(string w, Exception ex)
        {
            m23Errors++;
            contextError = w + StringResources.LP() + ex.Message;
            if (m23Errors <= 3)
                Print(StringResources.bJJ() + w + StringResources.iv() + ex.Message + StringResources.bJj());
        }

        /// <summary>
        /// OFF mode leaves context null, and gate is then null too because it depends on context.
        /// p5 and osv are built independently from their own settings, and any exception is
        /// reported through Mce23Fail.
        /// </summary>
        private void Mce23Setup(double tick)
        {
            try
            {
                context = CtxModoMce == VelneFenLib.Auto.ScCtxModo.OFF ? null : new SignalEngine
                {
                    DeltaThreshold = Math.Max(0d, CtxUmbralDn5PctMce) / 100d
                };
                if (context != null)
                {
                    // This reads seriesName[1], so the second name entry must exist.
                    context.Levels.StatusText = seriesName[1] ?? StringResources.B();
                    context.Cvd.StatusText = (Instrument != null ? Instrument.FullName : StringResources.Ce()) + StringResources.aZt() + (
                        Instrument != null && Instrument.MasterInstrument.Name == StringResources.CF()
                            ? StringResources.B()
                            : StringResources.aZU());
                }
                p5 = P5ModoMce == VelneFenLib.Auto.MpP5Modo.OFF ? null : new P5Session();
                osv = OsvMce ? new OsvSession { MinRiskFraction = tick } : null;
                // The gate resolves layers through Mce23CapaOf and never waits fewer than 0 bars.
                // BarProvider reads the context field when it is called, not when the gate is
                // built.
                gate = context == null ? null : new SignalEngine2
                {
                    CapaResolver = Mce23CapaOf,
                    MinWaitBars = Math.Max(0, CtxEsperaVelasMce),
                    QueueDeferred = true,
                    BarProvider = (t, d) => context.BuildRecord(t, d, StringResources.blP(), StringResources.B(), StringResources.bJL(),
                        VelneFenLib.Auto.ScCtxModo.DISPLAY_AND_RECORD, DateTime.UtcNow)
                };
            }
            catch (Exception ex) { Mce23Fail(StringResources.azB(), ex); }
        }

        /// <summary>
        /// The two try blocks are independent, so a risk-check failure does not stop delta
        /// accumulation.
        /// </summary>
        private void Mce23Tick(MarketDataEventArgs e)
        {
            try
            {
                // The risk check runs on ticks only in realtime, only when RpcActivoMce is set,
                // and at most about once a second, because Mce23Rpc stamps m23GuardUtc each time
                // it runs to completion.
                if (RpcActivoMce && State == State.Realtime
                        && (DateTime.UtcNow - m23GuardUtc).TotalMilliseconds >= 1000d)
                    Mce23Rpc(TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.FindSystemTimeZoneById(StringResources.acl())));
            }
            catch (Exception ex) { Mce23Fail(StringResources.azL(), ex); }
            try
            {
                // Only Last trades feed the cumulative delta; bid and ask updates are ignored.
                if (context != null && e.MarketDataType == MarketDataType.Last)
                    context.Cvd.AccumulateDelta(e.Time, e.Price, e.Volume, e.Bid, e.Ask, DateTime.UtcNow);
            }
            catch (Exception ex) { Mce23Fail(StringResources.bJK(), ex); }
        }

        /// <summary>
        /// Pushes the five values of a TimeSample into the context levels. It does nothing when
        /// context is disabled.
        /// </summary>
        private void Mce23EsBar(TimeSample b)
        {
            try
            {
                if (context != null)
                    context.Levels.Update(b.Timestamp, b.Primary, b.Secondary, b.Tertiary, b.Quaternary, b.Quinary);
            }
            catch (Exception ex) { Mce23Fail(StringResources.Cf(), ex); }
        }

        /// <summary>
        /// The order of steps matters. Context is processed first so BuildRecord sees this bar, and
        /// the gate resolves pending signals before its time and bounds move to this bar. The
        /// decision flush, risk check and drawing come last. One try wraps everything, so an
        /// exception skips the remaining steps for this bar only.
        /// </summary>
        private void Mce23Bar(SignalState ev, DateTime tl, SlopeWindow tz, ExecutionInfo exec)
        {
            try
            {
                DateTime utc = DateTime.UtcNow;
                if (context != null)
                {
                    // The delta check is enabled only in realtime; historical bars are processed
                    // without it.
                    context.IsDeltaCheckEnabled = State == State.Realtime;
                    context.Process(ev.EntryDate, tl, tz.Primary, tz.Secondary, tz.Tertiary, tz.Quaternary, tz.Quinary);
                    SkinDelta(ev.EntryDate, context.Cvd.HasDeltaData, context.Cvd.BarDelta, context.Cvd.CurrentVolume);
                    now = context.BuildRecord(ev.EntryDate, 1, StringResources.azM(), StringResources.B(), StringResources.B(),
                        VelneFenLib.Auto.ScCtxModo.DISPLAY_AND_RECORD, utc);
                }
                Mce2OnNq(ev.EntryDate, tl, tz);
                List<OsvPosition> o = osv == null
                    ? null
                    : osv.ProcessBar(ev.EntryDate, tz.Primary, tz.Secondary, tz.Tertiary, tz.Quaternary);
                if (gate != null)
                {
                    // Pending signals are resolved against this bar's values while CurrentTime and
                    // the bounds still hold the previous bar's values.
                    gate.ResolvePending(ev.EntryDate, tz.Secondary, tz.Tertiary, tz.Quaternary);
                    gate.CurrentTime = ev.EntryDate;
                    gate.InitialUpper = tz.Secondary;
                    gate.InitialLower = tz.Tertiary;
                }
                // Each position returned by osv is turned into an order and sent through the gate.
                if (gate != null && o != null)
                    foreach (OsvPosition f in o)
                        gate.EvaluateSignal(OsvSession.ToOrder(f));
                // When vwapNq is not valid, p5 receives NaN for the VWAP and its deviation
                // together with the false validity flag.
                if (p5 != null)
                    p5.Update(ev.EntryDate, tz.Primary, tz.Secondary, tz.Tertiary, tz.Quaternary, vwapNq.IsValid ? vwapNq.Vwap : double.NaN,
                        vwapNq.IsValid ? vwapNq.VwapStdDev : double.NaN, vwapNq.IsValid);
                // Pattern alerts are snapshotted and gated only while MostrarPatrones is on.
                if (patterns != null && MostrarPatrones)
                    foreach (TradeSetup x in patterns.Alerts)
                    {
                        string key = SetupDescriptor.KindToText(x.SetupKind);
                        // For a P5 alert, the base setup is kept in m23P5Base. In ORIGINAL mode
                        // m23P5Last is null and the key is a fixed code; otherwise p5 evaluates
                        // the alert and the key comes from P5Session.CodeFor.
                        if (x.SetupKind == VelneFenLib.MpSetupKind.P5 && p5 != null)
                        {
                            m23P5Base = x;
                            m23P5Last = P5ModoMce == VelneFenLib.Auto.MpP5Modo.ORIGINAL
                                ? null
                                : p5.Evaluate(x, ev.EntryDate);
                            key = P5ModoMce == VelneFenLib.Auto.MpP5Modo.ORIGINAL
                                ? StringResources.azu()
                                : P5Session.CodeFor(P5ModoMce);
                        }
                        Mce23Snap(ev.EntryDate, x.Rank, key, x.Headline, utc);
                        if (gate != null)
                            gate.EvaluateSignal(x);
                    }
                // Only sent executions in a confirmed long or short mode count, mapped to +1 or
                // -1. The gate receives a synthetic Motor setup with entry tz.Quaternary and NaN
                // risk.
                if (exec != null && exec.IsSent && (exec.Mode == VelneFenLib.MpExec.LongConfirmado ||
                        exec.Mode == VelneFenLib.MpExec.ShortConfirmado))
                {
                    Mce23Snap(ev.EntryDate, exec.Mode == VelneFenLib.MpExec.LongConfirmado ? 1 : -1,
                        StringResources.bAW() + exec.Account, StringResources.bJk() + ev.EntryDate.ToString(StringResources.mJ(), CultureInfo.InvariantCulture), utc);
                    if (gate != null)
                        gate.EvaluateSignal(new TradeSetup
                        {
                            SetupKind = VelneFenLib.MpSetupKind.Motor,
                            Rank = exec.Mode == VelneFenLib.MpExec.LongConfirmado ? 1 : -1,
                            Entry = tz.Quaternary,
                            Risk = double.NaN,
                            Headline = StringResources.bJk() + ev.EntryDate.ToString(StringResources.mJ(), CultureInfo.InvariantCulture),
                            Detail = StringResources.bAW() + exec.Account
                        });
                }
                Mce23FlushDec();
                Mce23Rpc(ev.EntryDate);
                Mce23Draw();
            }
            catch (Exception ex) { Mce23Fail(StringResources.aXS(), ex); }
        }

        /// <summary>
        /// Ignores calls when context is null or dir is 0, and records each key and direction pair
        /// only once. The seen map is cleared wholesale once it exceeds 500 entries, which bounds
        /// memory but lets ids already seen be recorded again. The record always becomes last, and
        /// a file row is written only in realtime.
        /// </summary>
        private void Mce23Snap(DateTime te, int dir, string setup, string key, DateTime nowUtc)
        {
            if (context == null || dir == 0)
                return;
            string id = key + StringResources.p() + dir;
            if (m23Seen.ContainsKey(id))
                return;
            SignalRecord s = context.BuildRecord(te, dir, setup, key, StringResources.bJL(),
                VelneFenLib.Auto.ScCtxModo.DISPLAY_AND_RECORD, nowUtc);
            s.Decision = StringResources.bJl();
            m23Seen[id] = s;
            if (m23Seen.Count > 500)
                m23Seen.Clear();
            last = s;
            if (State != State.Realtime)
                return; // historial: sin escribir
            try
            {
                string dir2 = System.IO.Path.Combine(Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(),
                    StringResources.beZ(), StringResources.BAL());
                System.IO.Directory.CreateDirectory(dir2);
                StringBuilder sb = new StringBuilder();
                string nm = Instrument != null ? Instrument.FullName : StringResources.CF();
                // Replaces every character other than a letter, digit, hyphen or underscore with
                // an underscore. For example, "ES 03-25" becomes "ES_03-25".
                foreach (char ch in nm)
                    sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
                string f = System.IO.Path.Combine(dir2, StringResources.bJM() + sb + StringResources.aVC());
                // Appends the record as one CSV row, passing a header resource along with it.
                Utf8FileHelper.AppendLine(f, StringResources.BAg(), s.ToCsvRow());
            }
            catch { }
        }

        /// <summary>
        /// Runs only when the check is active or the source is GUARDIAN, and only with an account,
        /// a core and the realtime state. Otherwise it clears core.BlockReason only if that is
        /// still the reason this method set, then resets m23RpcBlock and rpc.
        /// </summary>
        private void Mce23Rpc(DateTime nowEt)
        {
            try
            {
                if ((!RpcActivoMce && RpcFuenteMce != VelneFenLib.Auto.ScRpcFuente.GUARDIAN)
                        || acct == null || core == null || State != State.Realtime)
                {
                    if (m23RpcBlock != null && core != null && core.BlockReason == m23RpcBlock)
                        core.BlockReason = null;
                    m23RpcBlock = null;
                    rpc = null;
                    return;
                }
                // Copies each Rpc setting into a PositionSizing marked as having data.
                PositionSizing c = new PositionSizing
                {
                    HasData = true,
                    Target = RpcCapitalMce,
                    Stop = RpcDdMaxMce,
                    DrawdownMode = RpcDdModoMce,
                    DrawdownCalc = RpcDdCalculoMce,
                    MaxLoss = RpcPerdidaSesionMce,
                    MaxGain = RpcRiesgoOperacionMce,
                    Slippage = RpcRiesgoConjuntoMce,
                    MinQuantity = RpcMaxNqMce,
                    MaxQuantity = RpcMaxMnqMce,
                    Capital = RpcMargenMce,
                    UseCapital = RpcReinicioSesionMce
                };
                string rlk = null;
                bool rex = false;
                // With the GUARDIAN source, the bridge may adjust the sizing and set rex and rlk.
                // If it throws, rex stays false and rlk stays null.
                if (RpcFuenteMce == VelneFenLib.Auto.ScRpcFuente.GUARDIAN)
                {
                    try { GuardianBridge.ApplyGuardianSettings(c, acctName, out rex, out rlk, out _); } catch { }
                }
                double dpn = 0d;
                int cn = 0, cm = 0;
                // Uses the snapshot Shortfall only when the snapshot is valid; otherwise dpn stays
                // 0.
                ScenarioOutcome snp = core.Snapshot;
                if (snp != null && snp.IsValid)
                    dpn = snp.Shortfall;
                // Sums the positive lot quantities, split by symbol prefix, with a null symbol
                // treated as StringResources.B(). For example, a matching lot of 3 and a
                // non-matching lot of 1 give cm = 3 and cn = 1.
                if (core.Position != null)
                    foreach (PositionLot pp in core.Position.Lots)
                        if (pp.Quantity > 0)
                        {
                            if ((pp.Symbol ?? StringResources.B()).StartsWith(StringResources.PY(), StringComparison.OrdinalIgnoreCase))
                                cm += pp.Quantity;
                            else
                                cn += pp.Quantity;
                        }
                DateTime rnw = DateTime.UtcNow;
                // The storage path is set again on every call, before RecordCall uses it.
                CacheManager.StoragePath = System.IO.Path.Combine(Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(),
                    StringResources.ayv());
                CacheManager.RecordCall(acctName, StringResources.bJm() + lockOwner, c, dpn, cn, cm, rnw);
                double cb = double.NaN;
                // The cash value stays NaN if the account lookup throws.
                try { cb = acct.Get(AccountItem.CashValue, Currency.UsDollar); } catch { }
                string eqt = ProductInfo.RollToNextDayAfterCutoff(nowEt).ToString(StringResources.LB(), CultureInfo.InvariantCulture);
                // EvaluateQuote runs both before and after ProcessQuote, and only the later result
                // is kept in rpc.
                CacheManager.EvaluateQuote(acctName, cb, eqt, rnw, true);
                // The AccountReader is created once, on the first run that reaches this point, and
                // reused afterwards.
                if (m23RpcAcct == null) m23RpcAcct = new AccountReader(acct);
                m23GuardUtc = rnw;
                // When rex is true, ProcessQuote is skipped. A non-empty reason is stamped with
                // the local time into m23GuardTxt and printed.
                string why = rex ? StringResources.B()
                    : CacheManager.ProcessQuote(acctName, StringResources.bJm() + lockOwner, m23RpcAcct, eqt, rnw, true);
                if (why.Length > 0)
                {
                    m23GuardTxt = DateTime.Now.ToString(StringResources.adi(), CultureInfo.InvariantCulture)
                        + StringResources.Bs() + why;
                    Print(StringResources.bJN() + why);
                }
                rpc = CacheManager.EvaluateQuote(acctName, cb, eqt, rnw, true);
                // The per-trade stop limit is the smaller of the two user limits, tightened
                // further by rpc.High when that is not NaN. For example, limits of 500 and 1000 with
                // D = 300 give 300.
                double dl = Math.Min(RiesgoMaxOperacionUSD, PerdidaMaxDiariaUSD);
                core.Exposure.Capital = double.IsNaN(rpc.High) ? dl : Math.Min(dl, rpc.High);
                // A bridge lock reason takes priority over a non-empty rpc.Label. With neither,
                // mot is null.
                string mot = rlk != null
                    ? StringResources.BAW() + rlk
                    : (rpc.Label.Length > 0 ? StringResources.BAW() + rpc.Label : null);
                // This method overwrites core.BlockReason only when no reason is set or when the
                // current reason is its own previous one, so a block set elsewhere is left alone.
                // It clears only its own reason. m23RpcBlock remembers which reason this method
                // owns.
                if (mot != null)
                {
                    if (core.BlockReason == null || core.BlockReason == m23RpcBlock)
                        core.BlockReason = mot;
                }
                else if (m23RpcBlock != null && core.BlockReason == m23RpcBlock)
                    core.BlockReason = null;
                m23RpcBlock = mot;
            }
            catch (Exception ex) { Mce23Fail(StringResources.azm(), ex); }
        }

        /// <summary>
        /// Turns each gate log row into an explanation, stores it in the row's Effect and in
        /// m23DecTxt, and appends the row to a CSV file in realtime. m23DecTxt ends up holding only
        /// the last row's text. LogRows is then cleared, so each row is handled once even on
        /// historical bars, where nothing is written.
        /// </summary>
        private void Mce23FlushDec()
        {
            if (gate == null || gate.LogRows.Count == 0)
                return;
            foreach (LogRow d in gate.LogRows)
            {
                // Three decision codes get specific texts: the first includes WaitBars when it is
                // above 0, and the second includes gate.MinWaitBars. Any other code falls to a
                // default text.
                string why = d.Decision == StringResources.BaN()
                    ? (d.WaitBars > 0
                        ? StringResources.bJp() + d.WaitBars + StringResources.BLZ()
                        : StringResources.bJP())
                    : (d.Decision == StringResources.Ht()
                        ? StringResources.bJo() + gate.MinWaitBars + StringResources.bB()
                        : (d.Decision == StringResources.Ban() ? StringResources.bJO() : StringResources.bJn()));
                d.Effect = StringResources.bJQ() + why;
                // A direction above 0 gets one marker, and 0 or below gets the other.
                m23DecTxt = d.Time.ToString(StringResources.IF(), CultureInfo.InvariantCulture)
                    + StringResources.Bs() + d.SetupId + StringResources.Bs()
                    + (d.Direction > 0 ? StringResources.bD() : StringResources.bc())
                    + StringResources.a() + d.Decision
                    + StringResources.a() + d.Reason + StringResources.Ee() + why;
                if (State == State.Realtime)
                {
                    try
                    {
                        string dir = System.IO.Path.Combine(Core.Globals.UserDataDir, StringResources.afg(),
                            StringResources.sz(), StringResources.beZ(), StringResources.BAL());
                        System.IO.Directory.CreateDirectory(dir);
                        StringBuilder sb = new StringBuilder();
                        string nm = Instrument != null ? Instrument.FullName : StringResources.CF();
                        foreach (char ch in nm)
                            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
                        // Uses the same folder and sanitized instrument name as Mce23Snap, with a
                        // different file prefix and header.
                        string f = System.IO.Path.Combine(dir, StringResources.bJq() + sb + StringResources.aVC());
                        Utf8FileHelper.AppendLine(f, StringResources.bJR(), d.ToCsvRow());
                    }
                    catch { }
                }
            }
            // Clearing after the loop keeps rows from being explained or written again on the next
            // bar.
            gate.LogRows.Clear();
        }
        #endregion
    }
}
