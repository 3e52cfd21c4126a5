#region Using declarations
using System;
using System.Globalization;
using System.IO;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using App.Guard;
using App.Protection;
using App.Trading.Zones;
using Licensing2;
using Resources;
using Trading2;
using Trading3;
using VelneFenLib;
using Auto = VelneFenLib.Auto;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        private Button bCc;

        // ---- cuenta, instrumento y series ----
        private bool IsSimAccount() { return Account != null && Overlays.SymbolRules.IsPrefixed(Account.Name); }
        private bool IsBacktestAccount() { return Account != null && Account.Name == "Backtest"; }

        /// <summary>Root of the chart instrument ("NQ" from "NQ 06-27").</summary>
        private string ChartRoot()
        {
            try { return Instrument.MasterInstrument.Name ?? StringResources.CF(); }
            catch { return StringResources.CF(); }
        }

        private string TemplateName() { return PlantillaSetups.ToString(); }

        /// <summary>Series the Auto trades: the MNQ series for an MNQ trade, otherwise series 1.</summary>
        private int AutoBip()
        {
            return auto != null && auto.OpenTrades.Count > 0 && auto.OpenTrades[0].IsAutoManaged && mnqPositionIndex > 0 ? mnqPositionIndex : 1;
        }

        /// <summary>First added series (1 and up) that carries the instrument; -1 when none.</summary>
        private int BipOf(Instrument ins)
        {
            if (ins == null || BarsArray == null) return -1;
            for (int i = 1; i < BarsArray.Length; i++)
                if (BarsArray[i].Instrument != null && BarsArray[i].Instrument.FullName == ins.FullName) return i;
            return -1;
        }

        private double PvOf(Instrument ins)
        {
            try { return ins.MasterInstrument.PointValue; }
            catch { return PointValue(); }
        }

        private string InstName(int bip)
        {
            try { return BarsArray[bip].Instrument.FullName; }
            catch { return StringResources.Ce(); }
        }

        private static string P(double v) { return FormatPrice(v); }

        /// <summary>Extra opening range (Europe or Asia) built like the primary one, at its own hour.</summary>
        private OpeningRangeTracker ExtraOpening(double tick, TimeSpan open)
        {
            return new OpeningRangeTracker
            {
                MinTick = tick, SessionStart = open,
                Anticipation = Anticipacion,
                OpeningBarCount = AperturaVelas,
                LevelMode = MpOpenLevel.PrimeraVela,
                UseStrictContinuation = Setup1Modalidad == MpModalidadRuptura.Confirmacion,
                InvalidationBarLimit = Setup1VelasRuptura,
                SessionEnd = open.Add(TimeSpan.FromMinutes(Math.Max(1, AperturaOtrasMin))),
                AllowImmediateContinuation = AperturaContinuacion,
                StopMode = AperturaStop, MaxRetestMinutes = AperturaRetestMin
            };
        }

        // ---- suite: carpeta, cuenta y Control Center ----
        private static void SuiteRoot()
        {
            SuiteStorage.DefaultDirectory = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg());
        }

        /// <summary>
        /// Key of the single instance per account and instrument, the same the MCE Pro takes (NQ
        /// and MNQ share it).
        /// </summary>
        private string SuiteLockKey() { return Overlays.KeyRegistry.BuildKey(suiteAcct, ChartRoot()); }

        /// <summary>
        /// Takes the account for this instance. Only one instance per account and instrument holds
        /// the lock; the others keep running but send no entries and run no recovery.
        /// </summary>
        private void SuiteAccountSetup()
        {
            suiteAcct = null; suiteInstBlock = null; suiteLockHeld = false;
            if (Account == null || IsBacktestAccount()) return;
            suiteAcct = Account.Name;
            string other;
            suiteLockHeld = Overlays.KeyRegistry.TryRegister(SuiteLockKey(), suiteInst, out other);
            if (!suiteLockHeld)
            {
                suiteInstBlock = StringResources.InstanceBlockedPrefix() + Overlays.SymbolRules.Normalize(suiteAcct) + StringResources.InstanceBlockedSuffix();
                Print(suiteInstBlock);
            }
        }

        private void SuiteAccountRelease()
        {
            try { if (suiteLockHeld) Overlays.KeyRegistry.Unregister(SuiteLockKey(), suiteInst); } catch { }
            suiteLockHeld = false;
            suiteAcct = null;
        }

        /// <summary>
        /// Sends the panel to the Control Center. A full publish always goes out; the per-bar
        /// one from UpdatePanel at most once a second.
        /// </summary>
        private void SuiteCcPublish(bool full)
        {
            ScanIdentity inf = ccInfo;
            if (inf == null) return;
            try
            {
                DateTime now = DateTime.UtcNow;
                if (!full && (now - ccLastBuildUtc).TotalSeconds < 1) return;
                ccLastBuildUtc = now;
                ScanReportBuilder info = new ScanReportBuilder(inf.Id, ScSuiteModule.Auto)
                {
                    Owner = MainInst != null ? MainInst.FullName : StringResources.B(),
                    Location = inf.Variant,
                    IsArchived = State == State.Realtime,
                    IsApproved = AutoShown(),
                    Region = panelHead ?? StringResources.B(),
                    Level = CcColor(panelColor),
                    Notes = panelMotive ?? StringResources.B(),
                    Category = CcLicense(),
                    Tag = CcConnection(),
                    Destination = panelResult ?? StringResources.B()
                };
                info.AddSection(StringResources.Tz());
                foreach (Row r in rows) info.AddLine(r.L, r.V, r.C);
                int ac; string ar = AnaRow(out ac);
                info.AddLine(StringResources.Uj(), ar, ac);
                global::App.Trading.Zones.TradeLog vis = visFrame;
                if (vis != null)
                    foreach (SetupRecord s in vis.Alerts) info.AddLine(s.Code, s.Category, CcStyleColor(s.Text));
                RadCcRows(info);
                SuiteCcExtraSections(info);
                SuiteCcFundedRows(info);
                CommandTracker.ApplyHeartbeat(info.Build());
            }
            catch { }
        }

        private void SuiteCcOpenFromChart()
        {
            try { ScanIdentity inf = ccInfo; CommandTracker.TryNotify(ScSuiteModule.Auto.ToString(), inf != null ? inf.Id : null); }
            catch { }
        }

        /// <summary>Runs on the chart dispatcher, from AddButtons.</summary>
        private void SuiteCcToolbarAdd(Chart w)
        {
            if (w == null || bCc != null) return;
            bCc = new Button { Content = StringResources.blN(), Margin = new System.Windows.Thickness(4, 0, 4, 0), Padding = new System.Windows.Thickness(6, 1, 6, 1), ToolTip = StringResources.bln() };
            bCc.Click += (s, e) => SuiteCcOpenFromChart();
            w.MainMenu.Add(bCc);
        }

        /// <summary>Runs on the chart dispatcher, from RemoveButtons.</summary>
        private void SuiteCcToolbarRemove(Chart w)
        {
            Button b = bCc;
            bCc = null;
            if (w != null && b != null) w.MainMenu.Remove(b);
        }

        /// <summary>
        /// True when the full panel is to be drawn. In the other modes a one-line strip with the
        /// version, AUTO ON/OFF, the position, CLOSE and SUITE is drawn here instead; Compacto adds
        /// the profit and the day result.
        /// </summary>
        private bool SuitePanelFull(ChartControl chartControl)
        {
            if (suitePanelMode == ScPanelMode.Completo) return true;
            System.Collections.Generic.List<IDisposable> made = new System.Collections.Generic.List<IDisposable>();
            try
            {
                float sc = PanelEscala / 100f, m = 6f * sc, bh = 22f * sc, bw = 70f * sc;
                Func<float, float, float, float, SharpDX.Direct2D1.SolidColorBrush> B = (rr, gg, bb, aa) =>
                { var c = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(rr, gg, bb, aa)); made.Add(c); return c; };
                var tf = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, StringResources.atf(), SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, 10f * sc);
                tf.WordWrapping = SharpDX.DirectWrite.WordWrapping.NoWrap;
                made.Add(tf);
                string text = StringResources.atb() + ShortVer + StringResources.a() + panelHead;
                if (suitePanelMode == ScPanelMode.Compacto)
                {
                    Row pr = profitRow;
                    if (pr != null && auto != null && auto.OpenTrades.Count > 0) text += StringResources.a() + pr.V;
                    string day = SuiteDayText(NowEt());
                    if (day.Length > 0) text += StringResources.a() + day;
                }
                float pw = Math.Min(ChartPanel.W - 20, 3 * bw + 420f * sc);
                float px = ChartPanel.X + ChartPanel.W - pw - 6 * sc + panOffX, py = ChartPanel.Y + 6 * sc + panOffY;
                px = Math.Max(ChartPanel.X, Math.Min(px, ChartPanel.X + ChartPanel.W - pw));
                py = Math.Max(ChartPanel.Y, Math.Min(py, ChartPanel.Y + ChartPanel.H - bh - 2 * m));
                int pcol = panelColor;
                RenderTarget.FillRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle { Rect = new SharpDX.RectangleF(px, py, pw, bh + 2 * m), RadiusX = 7f * sc, RadiusY = 7f * sc },
                    pcol > 0 ? B(0.16f, 0.62f, 0.36f, 0.9f) : pcol == -9 ? B(0.35f, 0.36f, 0.4f, 0.9f) : pcol < 0 ? B(0.8f, 0.25f, 0.25f, 0.9f) : B(0.06f, 0.07f, 0.09f, 0.9f));
                headRect = new SharpDX.RectangleF(px + m, py + m, pw - 3 * bw - 5 * m, bh);
                RenderTarget.DrawText(text, tf, headRect, B(1f, 1f, 1f, 1f), SharpDX.Direct2D1.DrawTextOptions.Clip);
                btnAuto = new SharpDX.RectangleF(headRect.Right + m, py + m, bw, bh);
                btnClose = new SharpDX.RectangleF(btnAuto.Right + m, py + m, bw, bh);
                btnCc = new SharpDX.RectangleF(btnClose.Right + m, py + m, bw, bh);
                btnConfirm = btnDet = btnFold = btnReset = btnUpd = new SharpDX.RectangleF(0, 0, 0, 0);
                bool onA = auto != null && AutoShown();
                Button(btnAuto, onA ? StringResources.Tl() : StringResources.TM(), onA ? B(0.13f, 0.5f, 0.3f, 1f) : B(0.55f, 0.18f, 0.18f, 1f), tf, B, sc);
                Button(btnClose, StringResources.atc(), B(0.3f, 0.2f, 0.2f, 1f), tf, B, sc);
                Button(btnCc, StringResources.blN(), B(0.16f, 0.42f, 0.85f, 1f), tf, B, sc);
                btnValid = true;
            }
            catch { }
            finally { foreach (IDisposable d in made) d.Dispose(); }
            return false;
        }

        // ---- CANDIDATES v2.3: registro CSV ----
        private void C23Write(string kind, string name, string row)
        {
            if (string.IsNullOrEmpty(row) || (State != State.Realtime && !RegistrarHistorico)) return;
            try
            {
                string header = name == "OsvTeorica" ? OsvSession.CsvHeader : name == "P5v" ? P5Session.CsvHeader
                    : name == StringResources.BBw() ? global::Indicators.SessionRow.HeaderColumns
                    : name == StringResources.BbA() ? global::Indicators.DecisionRecord.HeaderColumns : StringResources.B();
                string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.afH(), kind);
                Directory.CreateDirectory(dir);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (char c in GetAccountName() + StringResources.Bb() + GetInstrumentName()) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
                Utf8FileHelper.AppendLine(Path.Combine(dir, name + StringResources.Bb() + sb + StringResources.aVC()), header, row);
            }
            catch (Exception e) { C23Fail("csv", e); }
        }

        /// <summary>Closed OSV/P5 trade: one row in the OSV log, keyed by the signal that sent it.</summary>
        private void Cand23Closed(TradePosition t, DateTime et, double exitPx, string why, double finalR, double pnl, int qty)
        {
            string code;
            if (t == null || t.ExitTag == null || !c23Pending.TryGetValue(t.ExitTag, out code)) return;
            c23Pending.Remove(t.ExitTag);
            string det = why + " @" + FormatPrice(exitPx) + (double.IsNaN(finalR) ? "" : " R " + finalR.ToString("0.0#", CultureInfo.InvariantCulture))
                + " qty " + qty + " pnl " + pnl.ToString("0.00", CultureInfo.InvariantCulture);
            C23Write("Log", "OsvTeorica", OsvSession.FormatCsvRow(et, code, "CERRADA", t.Side, null, det, "", "", GetAccountName(), GetInstrumentName()));
        }

        // ---- CANDIDATES v2.3: filas del panel ----
        private string Cand23OsvRow(out int color)
        {
            color = 0;
            if (OsvFeed == null) return "";
            if (IsOsvE1Enabled() || IsOsvE2Enabled()) color = 1;
            return "E1 " + osvE1Setup + " · E2 " + osvE2Setup + (lastOsvTxt.Length > 0 ? " · " + lastOsvTxt : "");
        }

        private string Cand23P5Row()
        {
            if (P5VwapFeed == null) return "";
            return P5Modo + (P5Opera ? "/op" : "/obs") + (lastP5vTxt.Length > 0 ? " · " + lastP5vTxt : "");
        }

        private string Cand23CtxRow(out int color)
        {
            color = 0;
            if (ctx == null || CtxModo == Auto.ScCtxModo.OFF) return "";
            SignalRecord n = ctxNow;
            if (n == null) return CtxModo + " · " + CtxGenerica;
            color = n.Provisional ? 2 : 1;
            return CtxModo + " · " + n.StateFlag + " · " + n.CvdState;
        }

        private string Cand23CtxSetupRow(out int color)
        {
            color = 0;
            SignalRecord v = ctxLast;
            if (v == null) return lastCtxDecTxt;
            color = v.Decision.Length > 0 ? 2 : 0;
            return v.Setup + " · " + v.Decision + (v.Reasons.Length > 0 ? " · " + v.Reasons : "");
        }

        private void Cand23CcSections(ScanReportBuilder b)
        {
            if (b == null) return;
            int col;
            string row = Cand23OsvRow(out col);
            if (row.Length > 0) b.AddLine(StringResources.ast(), row, col);
            row = Cand23P5Row();
            if (row.Length > 0) b.AddLine(StringResources.UM(), row, 0);
            row = Cand23CtxRow(out col);
            if (row.Length > 0) b.AddLine(StringResources.asU(), row, col);
            row = Cand23CtxSetupRow(out col);
            if (row.Length > 0) b.AddLine(StringResources.asu(), row, col);
            row = Cand23RpcRow(out col);
            if (row.Length > 0) b.AddLine(StringResources.asV(), row, col);
            Ctx2CcSections(b);
        }

        // ---- CANDIDATES v2.3: controlador de riesgo de la cuenta (RPC) ----
        private bool RpcOn() { return (RpcActivo || RpcFuente == Auto.ScRpcFuente.GUARDIAN) && suiteAcct != null; }

        /// <summary>
        /// Reports this instance's limits and open exposure to the account's risk controller (as
        /// the MCE Pro does) and returns its block text, or null while entries are allowed. Runs on
        /// each bar close and, at most once a second, on ticks.
        /// </summary>
        private string Cand23RpcBlock(DateTime nowEt)
        {
            if (!RpcOn() || State != State.Realtime) { rpcGuardTxt = ""; return null; }
            try
            {
                global::Trading2.PositionSizing c = new global::Trading2.PositionSizing
                {
                    HasData = true, Target = RpcCapital, Stop = RpcDdMax, DrawdownMode = RpcDdModo, DrawdownCalc = RpcDdCalculo,
                    MaxLoss = RpcPerdidaSesion, MaxGain = RpcRiesgoOperacion, Slippage = RpcRiesgoConjunto,
                    MinQuantity = RpcMaxNq, MaxQuantity = RpcMaxMnq, Capital = RpcMargen, UseCapital = RpcReinicioSesion
                };
                string rlk = null; bool rex = false;
                // The GUARDIAN source may replace the limits and bring its own block reason.
                if (RpcFuente == Auto.ScRpcFuente.GUARDIAN)
                    try { string motivo; global::Indicators.GuardianBridge.ApplyGuardianSettings(c, suiteAcct, out rex, out rlk, out motivo); } catch { }
                // Open risk in USD and open quantities, NQ and MNQ apart.
                double risk = 0; int cn = 0, cm = 0;
                foreach (TradePosition t in auto.OpenTrades)
                {
                    risk += Math.Max(0, t.RiskPerUnit) * t.Quantity * (t.AverageRange > 0 ? t.AverageRange : PointValue());
                    if (t.IsAutoManaged) cm += t.Quantity; else cn += t.Quantity;
                }
                DateTime rnw = DateTime.UtcNow;
                global::Indicators.CacheManager.StoragePath = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.ayv());
                global::Indicators.CacheManager.RecordCall(suiteAcct, suiteInst, c, risk, cn, cm, rnw);
                double cash = double.NaN;
                try { cash = Account.Get(AccountItem.CashValue, Currency.UsDollar); } catch { }
                string session = global::Licensing.ProductInfo.RollToNextDayAfterCutoff(nowEt).ToString(StringResources.LB(), CultureInfo.InvariantCulture);
                global::Indicators.Holding h = global::Indicators.CacheManager.EvaluateQuote(suiteAcct, cash, session, rnw, true);
                rpcGuardUtc = rpcAtUtc = rnw;
                rpcSrcNote = h.Notes;
                // A reason from the guardian wins over the controller's own.
                rpcGuardTxt = rlk ?? h.Label;
                return rpcGuardTxt.Length > 0 ? "RPC: " + rpcGuardTxt : null;
            }
            catch (Exception e) { C23Fail("rpc", e); return null; }
        }

        /// <summary>
        /// Reserves the entry's risk in the account budget; a refusal becomes the block text.
        /// </summary>
        private string Cand23RpcReserve(TradeCommand c)
        {
            if (!RpcOn() || c == null || State != State.Realtime) return null;
            double risk = Math.Abs(c.StopLevel - c.MovedStop) * c.Lots * (c.IsHedge && mnqPositionIndex > 0 ? PvOf(BarsArray[mnqPositionIndex].Instrument) : PointValue());
            string why;
            if (global::Indicators.CacheManager.TryAddReservation(suiteAcct, suiteInst, c.Tag, risk, DateTime.UtcNow, out why)) return null;
            return "RPC: " + why;
        }

        private string Cand23RpcRow(out int color)
        {
            color = 0;
            if (!RpcOn()) return "";
            if (rpcGuardTxt.Length > 0) { color = 3; return rpcGuardTxt; }
            string lead = global::Indicators.CacheManager.GetStatus(suiteAcct);
            return "RPC " + RpcDdModo + " " + RpcDdMax.ToString("0", CultureInfo.InvariantCulture) + (lead.Length > 0 ? " · " + lead : "") + (rpcSrcNote.Length > 0 ? " · " + rpcSrcNote : "");
        }

        /// <summary>
        /// LR1 target lookup handed to the sweep engine: the nearest chart level beyond the entry
        /// in the trade's direction, at least one tick away, from the strategy's level tracker.
        /// </summary>
        private sealed class LevelResolver
        {
            public double tick;
            public VelneFenAuto strategy;

            public double Resolve(int direction, double entry, out string source)
            {
                source = StringResources.B();
                if (strategy == null || strategy.levels == null) return double.NaN;
                return strategy.levels.FindNearestLevel(direction, entry, tick, out source);
            }
        }
    }
}
