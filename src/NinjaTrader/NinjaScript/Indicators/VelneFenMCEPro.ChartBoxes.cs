/*
 * Builds the chart-side overlay for the indicator: hover descriptions of order and scale-in
 * commands, the view state handed to the painter, and direct Direct2D drawing of fair value gaps,
 * zones and stacked boxes. RenderB7Chart and RenderB7Boxes run per frame; they first reset their
 * counters or hit list, then draw through cached brushes, text formats and stroke styles. The
 * brush cache belongs to the current RenderTarget and is dropped when the target changes, or after
 * it grows past 400 entries. Order-plan state is read under model.SyncRoot and gap/zone data under
 * b7Lock, and B7DisposeCache releases every cache under b7DxLock.
 */
using System;
using NinjaTrader.Gui;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        #region B7 — panels boxed, directly on chart

        /// <summary>True when the UI would actually call that command — hover
        /// paint shows what the button does.</summary>
        private bool WouldSend(string cmd, out string what)
        {
            // what is set before any branch, so the out parameter has a value on every return
            // path, including the false ones.
            what = Resources.StringResources.B();
            // CurrentPlan, ScaleOrder and ScaleInPrice are read under the model lock, so the text
            // and the true/false result describe one consistent snapshot.
            lock (model.SyncRoot)
            {
                // These two commands share the order-plan branch; every other command falls
                // through to the scale-in handling after this block.
                if (cmd == Resources.StringResources.bAk() || cmd == Resources.StringResources.bAf())
                {
                    Overlays.OrderRequest od = model.CurrentPlan;
                    // For bAf there is nothing to send unless AutoTrade holds a pending entry or a
                    // pending scale-in.
                    if (cmd == Resources.StringResources.bAf() && !Controller.AutoTrade.HasPendingEntry
                        && !Controller.AutoTrade.HasPendingScaleIn) return false;
                    // For bAf, a pending scale-in wins over describing the plan; when ScaleOrder
                    // is null only the prefix is shown, without quantity or symbol.
                    if (Controller.AutoTrade.HasPendingScaleIn && cmd == Resources.StringResources.bAf())
                    {
                        Trading.ScaleState sc = model.ScaleOrder;
                        what = Resources.StringResources.bgy() + (sc != null
                            ? Resources.StringResources.Bue() + sc.Quantity + Resources.StringResources.Bs() + sc.OrderSymbol : Resources.StringResources.B());
                        return true;
                    }
                    // Reached by bAk with no plan, or by bAf with only a pending entry and no
                    // plan.
                    if (od == null) return false;
                    // Prices are rounded to the tick size of the leg matching the plan label, with
                    // the primary leg as fallback.
                    Trading.ContractSpec k2 = core.Orders.ResolveLeg(od.Label) ?? core.Orders.PrimaryLeg;
                    // The prefix depends on the sign of Priority: values above zero get one
                    // string, zero or below the other. Type, quantity, alias, limit and stop
                    // follow, and both prices are rounded to the leg's tick.
                    what = (od.Priority > 0 ? Resources.StringResources.BwX() : Resources.StringResources.Bww())
                        + Overlays.ValueFormatter.OrderTypeLabel(od.OrderType) + Resources.StringResources.Bs() + od.Quantity + Resources.StringResources.Bs()
                        + Controller.ResolveAlias(od.Label) + Resources.StringResources.BEp()
                        + Trading.NumberFormat.FormatToTick(od.LimitPrice, k2.TickSize) + Resources.StringResources.MQ() + Trading.NumberFormat.FormatToTick(od.StopPrice, k2.TickSize);
                    return true;
                }
                // Every command other than the two above describes the scale-in.
                Trading.ScaleState p = model.ScaleOrder;
                // A pending auto-trade scale-in reports only the prefix, whether or not ScaleOrder
                // is set.
                if (Controller.AutoTrade.HasPendingScaleIn) { what = Resources.StringResources.bgy(); return true; }
                // No scale order, a locked one, or a NaN scale-in price means the command would
                // not be sent.
                if (p == null || p.Locked || double.IsNaN(model.ScaleInPrice)) return false;
                // The price is rounded to the open position's tick size, or to 0.25 when there is
                // no position.
                what = Resources.StringResources.bgZ() + p.Quantity + Resources.StringResources.Bs() + p.OrderSymbol
                    + Resources.StringResources.BEp() + Trading.NumberFormat.FormatToTick(model.ScaleInPrice, core.Position != null ? core.Position.TickSize : 0.25);
                return true;
            }
        }

        /// <summary>One line of protection-plan direction blockage for Order
        /// Entry, or null when there is no pending order to check.</summary>
        private string PlanSideBlock()
        {
            // Takes the model lock itself, so callers do not need to hold it.
            lock (model.SyncRoot)
            {
                Overlays.OrderRequest od = model.CurrentPlan;
                // Only resting orders are checked: a missing plan, a market order or a pending
                // auto-trade entry yields null.
                if (od == null || od.OrderType == VelneFenLib.MCEPro.MpOrderType.Market || Controller.AutoTrade.HasPendingEntry) return null;
                Trading.ContractSpec k2 = core.Orders.ResolveLeg(od.Label) ?? core.Orders.PrimaryLeg;
                // The alert combines the plan's priority, type and limit price with the
                // controller's long/short limits and last price, rounded to the leg's tick size.
                return Trading2.OrderAlerts.BuildOrderAlert(od.Priority, od.OrderType, od.LimitPrice, Controller.LongLimit, Controller.ShortLimit, Controller.LastPrice,
                    k2.TickSize);
            }
        }

        /// <summary>
        /// Runs a box command, then persists the change and repaints.
        /// </summary>
        private void B7Box(string arg)
        {
            // Ticket entry must not lose what was typed.
            B9BeforeBox(arg);
            // B9BeforeBox runs even when the command is rejected; a false result skips B9AfterBox,
            // saving, logging and the repaint.
            if (!prefs.Boxes.ApplyCommand(arg)) return;
            B9AfterBox();
            SavePrefs();   // box geometry + state are preferences
            Print(Resources.StringResources.bgz() + arg.Replace(Resources.StringResources.LA(), Resources.StringResources.Ee()));
            // A failing ForceRefresh is swallowed so Repaint still runs.
            try { ForceRefresh(); } catch { }
            Repaint(true);
        }

        /// <summary>Visibility states → the painter's view shape.</summary>
        private void B7View(Overlays.OverlayLabels v)
        {
            // Each known box adds one name to mgm and one state label to mgn at the same index, so
            // the two lists stay aligned.
            foreach (string t in Trading2.BoxStateStore.KnownBoxes)
            {
                // Two boxes take their state from the in-memory visibility flags instead of the
                // stored preferences.
                VelneFenLib.MCEPro.MpBoxState s =
                    t == Resources.StringResources.YL() ? (detallesVisibles
                        ? VelneFenLib.MCEPro.MpBoxState.Abierto
                        : VelneFenLib.MCEPro.MpBoxState.Cerrado)
                    : t == Resources.StringResources.bAu() ? (porQueVisible
                        ? VelneFenLib.MCEPro.MpBoxState.Abierto
                        : VelneFenLib.MCEPro.MpBoxState.Cerrado)
                    : prefs.Boxes.GetState(t);
                v.mgm.Add(t);
                v.mgn.Add(Trading2.BoxStateStore.StateLabel(s));
            }
            // Ticket text is copied only when non-empty.
            if (panel != null && panel.TicketText.Length > 0) v.aP = panel.TicketText;
            // Without core, the account list, confirmation prompt, order kind and plan blockage
            // are not filled in.
            if (core == null) return;
            // Each account adds one entry to each of five parallel lists, so index i describes the
            // same account in all of them.
            foreach (Trading2.AccountRow aco in AccountDirectory())
            {
                v.mgg.Add(aco.AccountId);
                v.mgh.Add(aco.Label);
                v.mgi.Add(Trading2.AccountClassifier.ClassCode(aco.AccountClass));
                v.mgk.Add(aco.IsRestricted);
                v.mgj.Add(aco.StatusText);
            }
            VelneFenLib.MCEPro.MpAcctClass tf = b7AcctClass;
            // The class code comes from b7AcctClass but is shown only once an account is selected.
            v.al = acct != null ? Trading2.AccountClassifier.ClassCode(tf) : Resources.StringResources.B();
            DateTime now = DateTime.UtcNow;
            // Expiry observed at render time.
            if (realConfirm.ExpectedCode.Length > 0 && !realConfirm.IsWithinWindow(now))
            {
                // An expired pending code is reset, and the status message, colour and audit entry
                // are written under the model lock like other Controller status changes.
                realConfirm.Reset();
                lock (model.SyncRoot)
                {
                    Controller.StatusMessage = Resources.StringResources.bHA();
                    Controller.StatusColor = VelneFenLib.MCEPro.MpOverlayColor.NearLimit;
                    AuditReal(Resources.StringResources.bHa(), Resources.StringResources.B());
                }
                v.r = Resources.StringResources.bHA();
            }
            // The confirmation fields are filled only while the window is open and the code was
            // issued for the currently selected account name.
            if (realConfirm.IsWithinWindow(now) && realConfirm.ExpectedAccount == acctName)
            {
                v.mgl = true;
                v.aN = realConfirm.ExpectedCode;
                v.aM = Resources.StringResources.bHB() + Trading2.AccountClassifier.ClassCode(realConfirm.issuedClass) + Resources.StringResources.Bs() + Overlays.SymbolRules.Normalize(acctName) + Resources.StringResources.bHb();
                // Seconds remaining use the same now value as the window check, so the countdown
                // matches the decision to show it.
                v.am = realConfirm.ExpectedTag + Resources.StringResources.bHC() + realConfirm.SecondsRemaining(now) + Resources.StringResources.bHc();
                v.an = Resources.StringResources.bHD() + Overlays.SymbolRules.Normalize(acctName);
            }
            lock (model.SyncRoot)
            {
                Overlays.OrderRequest od = model.CurrentPlan;
                // The order kind comes from the current plan when there is one, otherwise from the
                // orderKind field.
                v.aO = Trading2.OrderAlerts.OrderKindLabel(od != null ? Trading2.OrderAlerts.ToOrderKind(od.OrderType) : orderKind);
            }
            // Called outside the lock above because PlanSideBlock takes model.SyncRoot itself.
            string pc = PlanSideBlock();
            // A blockage line sets ao and clears mdw; with no blockage both keep their previous
            // values.
            if (pc != null) { v.ao = pc; v.mdw = false; }
        }
        #endregion

        // ------------------------------------------------------------------
        // B7 — boxes drawn directly on the chart
        // ------------------------------------------------------------------

        private void B7DisposeCache()
        {
            // b7DxLock serialises teardown against draws that use these caches.
            lock (b7DxLock)
            {
                b7Gone = true;   // draws racing the detach bail before Dictionary.Clear
                // Brushes, text formats and stroke styles are released in turn; each Dispose is
                // wrapped so that one failure does not stop the rest from being disposed or the
                // dictionaries from being cleared.
                B7DisposeBrushes();
                foreach (SharpDX.DirectWrite.TextFormat f in b7Formats.Values)
                    try { f.Dispose(); } catch { }
                b7Formats.Clear();
                foreach (SharpDX.Direct2D1.StrokeStyle s in b7Strokes.Values)
                    try { s.Dispose(); } catch { }
                b7Strokes.Clear();
            }
        }

        /// <summary>
        /// Takes no lock of its own; B7DisposeCache calls it under b7DxLock, and B7FrameStart calls
        /// it directly.
        /// </summary>
        private void B7DisposeBrushes()
        {
            foreach (SharpDX.Direct2D1.SolidColorBrush br in b7Brushes.Values)
                try { br.Dispose(); } catch { }
            b7Brushes.Clear();
        }

        // ---------------------------------------------------------------
        // B7 draw helpers (DirectWrite/Direct2D cache): brushes are wiped
        // when the render target changes and evicted past the brush cap.
        // ---------------------------------------------------------------

        private void B7FrameStart()
        {
            // Brushes belong to the render target that created them, so a new target drops them
            // all, records the new target and clears any pending eviction, since the cache is
            // already empty.
            if (!ReferenceEquals(RenderTarget, b7Rt)) { B7DisposeBrushes(); b7Rt = RenderTarget; b7Evict = false; return; }
            // On the same target, an eviction flagged by GetSolidBrush empties the whole brush
            // cache at once.
            if (b7Evict) { B7DisposeBrushes(); b7Evict = false; }
        }

        /// <summary>
        /// Brushes are cached per colour and final alpha and reused across frames on the same
        /// target.
        /// </summary>
        private SharpDX.Direct2D1.SolidColorBrush GetSolidBrush(float[] c, float alpha)
        {
            // Safety net: ReferenceEquals — never ==.
            if (!ReferenceEquals(RenderTarget, b7Rt)) B7FrameStart();
            // The final alpha is the colour's own alpha times the multiplier, clamped to [0,1];
            // for example c[3]=1 and alpha 0.55 give 0.55.
            float a = Math.Max(0f, Math.Min(1f, c[3] * alpha));
            // R, G, B and the final alpha are packed into one byte each, so the same colour at two
            // opacities gets two separate cached brushes.
            uint key = ((uint)Trading2.ColorUtil.ToByte(c[0]) << 24) | ((uint)Trading2.ColorUtil.ToByte(c[1]) << 16) | ((uint)Trading2.ColorUtil.ToByte(c[2]) << 8) | Trading2.ColorUtil.ToByte(a);
            SharpDX.Direct2D1.SolidColorBrush b;
            if (!b7Brushes.TryGetValue(key, out b))
            {
                // Past 400 entries the new brush is still created and cached; the whole cache is
                // cleared at the next B7FrameStart rather than one entry at a time.
                if (b7Brushes.Count > 400) b7Evict = true;
                b = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(c[0], c[1], c[2], a));
                b7Brushes[key] = b;
            }
            return b;
        }

        /// <summary>
        /// The colour is made opaque, so a alone becomes the brush alpha.
        /// </summary>
        private SharpDX.Direct2D1.SolidColorBrush GetSolidBrush(float r, float g, float b, float a)
        {
            return GetSolidBrush(new float[] { r, g, b, 1f }, a);
        }

        private SharpDX.DirectWrite.TextFormat GetTextFormat(float size, bool bold)
        {
            // Keyed by 0.1px size quantization and weight.
            int k = (int)Math.Round(size * 10f) * 2 + (bold ? 1 : 0);
            SharpDX.DirectWrite.TextFormat f;
            // For example, 8.5 px gives 85*2 = 170 for normal and 171 for bold, so the weight bit
            // never collides with a neighbouring size.
            if (!b7Formats.TryGetValue(k, out f))
            {
                f = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory,
                    Resources.StringResources.atf(), bold ? SharpDX.DirectWrite.FontWeight.Bold : SharpDX.DirectWrite.FontWeight.Normal,
                    SharpDX.DirectWrite.FontStyle.Normal, size);
                // Text stays on a single line; text longer than the layout box is not wrapped onto
                // a second line.
                f.WordWrapping = SharpDX.DirectWrite.WordWrapping.NoWrap;
                b7Formats[k] = f;
            }
            // Alignment is reset on every fetch because callers change it on the shared cached
            // object (Trailing for FVG labels, Center for the panel button); without the reset
            // later text would inherit it.
            f.TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading;
            f.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Near;
            return f;
        }

        private void B7Line(float x0, float y0, float x1, float y1, SharpDX.Direct2D1.Brush b, float w, NinjaTrader.Gui.DashStyleHelper d)
        {
            SharpDX.Direct2D1.DashStyle ds;
            // If the dash style cannot be parsed, a plain line is drawn with no stroke style.
            if (!Trading2.ColorUtil.TryParseDash(d.ToString(), out ds)) { RenderTarget.DrawLine(new SharpDX.Vector2(x0, y0), new SharpDX.Vector2(x1, y1), b, w); return; }
            SharpDX.Direct2D1.StrokeStyle s;
            // Stroke styles are cached by dash value and shared with B7Rect; they come from the
            // D2D factory, not the render target, so target changes do not drop them.
            var key = (int)ds;
            if (!b7Strokes.TryGetValue(key, out s)) { s = new SharpDX.Direct2D1.StrokeStyle(NinjaTrader.Core.Globals.D2DFactory, new SharpDX.Direct2D1.StrokeStyleProperties { DashStyle = ds }); b7Strokes[key] = s; }
            RenderTarget.DrawLine(new SharpDX.Vector2(x0, y0), new SharpDX.Vector2(x1, y1), b, w, s);
        }

        private void B7Rect(float x, float y, float w, float h, SharpDX.Direct2D1.Brush b, float bw, NinjaTrader.Gui.DashStyleHelper d)
        {
            // A border width of zero or less draws nothing.
            if (bw <= 0) return;
            SharpDX.Direct2D1.DashStyle ds;
            if (!Trading2.ColorUtil.TryParseDash(d.ToString(), out ds)) { RenderTarget.DrawRectangle(new SharpDX.RectangleF(x, y, w, h), b, bw); return; }
            SharpDX.Direct2D1.StrokeStyle s;
            var key = (int)ds;
            if (!b7Strokes.TryGetValue(key, out s)) { s = new SharpDX.Direct2D1.StrokeStyle(NinjaTrader.Core.Globals.D2DFactory, new SharpDX.Direct2D1.StrokeStyleProperties { DashStyle = ds }); b7Strokes[key] = s; }
            RenderTarget.DrawRectangle(new SharpDX.RectangleF(x, y, w, h), b, bw, s);
        }

        private void B7Text(string t, float x, float y, float w, float h, SharpDX.DirectWrite.TextFormat f, SharpDX.Direct2D1.Brush b)
        {
            // Null or empty text is skipped before DrawText.
            if (string.IsNullOrEmpty(t)) return;
            RenderTarget.DrawText(t, f, new SharpDX.RectangleF(x, y, w, h), b);
        }

        private void B7Fill(float x, float y, float w, float h, float r, SharpDX.Direct2D1.Brush b)
        {
            // The same radius is used on both axes.
            RenderTarget.FillRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle { Rect = new SharpDX.RectangleF(x, y, w, h), RadiusX = r, RadiusY = r }, b);
        }

        private void B7Hit2(float x, float y, float w, float h, string cmd)
        {
            // Records a clickable rectangle and its command; b7Hits is replaced with a new list at
            // the start of RenderB7Boxes.
            b7Hits.Add(new B7Hit { Bounds = new SharpDX.RectangleF(x, y, w, h), Cmd = cmd });
        }

        // ---------------------------------------------------------------
        // B7.5 FVG rendering on native chart
        // ---------------------------------------------------------------
        private int ChartMinutes()
        {
            // Minute bars return their period with a floor of 1; any other bar type, or an
            // exception, returns 1.
            try { if (BarsPeriod != null && BarsPeriod.BarsPeriodType == NinjaTrader.Data.BarsPeriodType.Minute) return Math.Max(1, BarsPeriod.Value); }
            catch { }
            return 1;
        }

        /// <summary>
        /// 5 maps to Fvg5M, 1 to Fvg1M and any other value to Fvg15M, and the timeframe must be at
        /// least the chart's minutes; on a 5-minute chart, 1-minute gaps are hidden.
        /// </summary>
        private bool TfOn(int tf) { return (tf == 5 ? Fvg5M : tf == 1 ? Fvg1M : Fvg15M) && tf >= ChartMinutes(); }

        private float B7RightEdge(float s)
        {
            float xr = ChartPanel.X + ChartPanel.W;
            // The strip width is max(60*s, W*PerfilAncho/100) + 6*s; with s=1, W=1000 and
            // PerfilAncho=10 that is 106, leaving the edge at X+894.
            if (layers.Flag1 && MostrarHeatmap && view != null)   // heatmap reserves the right strip
                xr -= Math.Max(s * 60f, ChartPanel.W * PerfilAncho / 100f) + 6f * s;
            return xr;
        }

        private void RenderB7Chart(NinjaTrader.Gui.Chart.ChartControl cc, NinjaTrader.Gui.Chart.ChartScale cs)
        {
            // Reset regardless of visibility.
            T_FvgDrawn = 0; T_ZonesDrawn = 0;
            // The counters above are already zero when any of these early returns is taken.
            if (RenderTarget == null || ChartPanel == null || fvgBook == null || !layers.Flag1) return;
            if (!lastLicensed || !Activar) return;
            // Nothing is drawn when both the gap layer and the zone layer are off.
            if (!(FvgVisible && VisOn(Resources.StringResources.Vm())) && !(ZonasVisibles && VisOn(Resources.StringResources.uM()))) return;
            // Antialiasing is switched to aliased for the drawing and restored in finally,
            // including after an exception or the early return below.
            SharpDX.Direct2D1.AntialiasMode prevAA = RenderTarget.AntialiasMode;
            try
            {
                RenderTarget.AntialiasMode = SharpDX.Direct2D1.AntialiasMode.Aliased;
                // Drawing scale has a floor of 0.9.
                float s = Math.Max(0.9f, uiScale);
                float x0 = ChartPanel.X, xr = B7RightEdge(s), yTop = ChartPanel.Y, yBot = ChartPanel.Y + ChartPanel.H;
                lock (b7Lock)
                {
                    // In nearest-only mode B7DrawNearest replaces both loops below.
                    if (App.Protection.ProtectionState.NearestOnly) { B7DrawNearest(cc, cs, s, x0, xr, yTop, yBot); return; }
                    // The minimum grade maps A and B directly and anything else to C; at least one
                    // zone is requested.
                    if (ZonasVisibles && VisOn(Resources.StringResources.uM()))
                        foreach (var z in fvgBook.SelectZones(ZonasNotaMinima == VelneFenLib.MCEPro.MpZonaNota.A ? 'A' : (ZonasNotaMinima == VelneFenLib.MCEPro.MpZonaNota.B ? 'B' : 'C'), Math.Max(1, ZonasMax)))
                        {
                            // Example: on a 5-minute chart a 1-minute zone is skipped, while 5-
                            // and 15-minute zones are drawn.
                            if (z.Sequence >= ChartMinutes() || z.Sequence >= 15)   // le 15m s'affiche toujours ; le 1m est pollu a 5m
                            DrawZone(cc, cs, z, s, x0, xr, yTop, yBot);
                        }
                    // Timeframes run 1, 5, 15, so higher timeframes are painted over lower ones.
                    if (FvgVisible && VisOn(Resources.StringResources.Vm()))
                        foreach (int tf in new int[] { 1, 5, 15 })
                            if (TfOn(tf))
                                foreach (App.Protection.FairValueGap f in fvgBook.SelectGaps(tf, FvgSoloRelevantes, FvgRelevantesAtr, Math.Max(1, FvgMaxPorTf)))
                                    if (f.Extending || FvgVerConsumidos) DrawFvg(cc, cs, f, s, x0, xr, yTop, yBot);
                }
            }
            catch (Exception ex)
            {
                if (!b7RenderErrLogged) { b7RenderErrLogged = true; Print(Resources.StringResources.bHd() + ex.Message + Resources.StringResources.cR()); }   // catch mandatory (logged once)
            }
            finally { RenderTarget.AntialiasMode = prevAA; }
        }

        /// <summary>Zone classes colour: A = highest-conviction tint, C = faintest.</summary>
        private void DrawZone(NinjaTrader.Gui.Chart.ChartControl cc, NinjaTrader.Gui.Chart.ChartScale cs, App.Protection.OrderBlock z, float s, float x0, float xr, float yTop, float yBot)
        {
            // Screen y grows downward, so yHi (from Top) is the smaller value; a zone entirely
            // above or below the panel is skipped.
            float yHi = cs.GetYByValue(z.Top), yLo = cs.GetYByValue(z.Bottom);
            if (yLo < yTop || yHi > yBot) return;
            float xa = cc.GetXByTime(z.CreatedAt);
            // A mitigated zone with a known StartTime ends there; every other zone runs to the
            // right edge.
            float xb = z.State == VelneFenLib.MpZoneState.Mitigada && z.StartTime != DateTime.MinValue ? cc.GetXByTime(z.StartTime) : xr;
            if (xb < x0 || xa > xr) return;
            // The span is clamped to the visible area with a minimum width of 3 px.
            xa = Math.Max(xa, x0); xb = Math.Min(xb, xr); if (xb - xa < 3) xb = xa + 3;
            float[] c = z.Direction > 0 ? Rgb4(ZonaLongColor, 0.25f, 0.55f, 1f, 1f) : Rgb4(ZonaShortColor, 0.85f, 0.35f, 0.95f, 1f);
            // Opacity and border width are chosen per grade, with opacity given in percent.
            float op = (z.Grade == 'A' ? ZonaAOpacidad : z.Grade == 'B' ? ZonaBOpacidad : ZonaCOpacidad) / 100f;
            float gr = (float)(z.Grade == 'A' ? ZonaAGrosor : z.Grade == 'B' ? ZonaBGrosor : ZonaCGrosor) * s;
            // Mitigated zones are faded to half opacity and 70% border width.
            if (z.State == VelneFenLib.MpZoneState.Mitigada) { op *= 0.5f; gr *= 0.7f; }
            float h = Math.Max(2f, yLo - yHi);
            RenderTarget.FillRectangle(new SharpDX.RectangleF(xa, yHi, xb - xa, h), GetSolidBrush(c, op));
            // Grade A gets a dashed border at 0.95 alpha; other grades use ZonaEstilo at 0.65.
            B7Rect(xa, yHi, xb - xa, h, GetSolidBrush(c, z.Grade == 'A' ? 0.95f : 0.65f), gr, z.Grade == 'A' ? DashStyleHelper.Dash : ZonaEstilo);
            if (ZonasEtiquetas && VisOn(Resources.StringResources.Vq()) && h > 9 * s && xb - xa > 90 * s)   // text co-scales with the UI, gated by its own %
            {
                var tf = GetTextFormat((z.Grade == 'A' ? 10f : 8.5f) * s * ZonaTextoPct / 100f, z.Grade == 'A');
                // Only grade A labels append the priority.
                string t = Resources.StringResources.bHE() + z.Grade + Resources.StringResources.a() + App.Protection.FvgDetector.FormatTimeframe(z.Sequence) + (z.Direction > 0 ? Resources.StringResources.bHF() : Resources.StringResources.bHe()) + (z.Grade == 'A' ? Resources.StringResources.a() + z.Priority : Resources.StringResources.B());
                B7Text(t, xa + 4f * s, yHi + 1f * s, xb - xa - 8f * s, 14f * s * ZonaTextoPct / 100f, tf, GetSolidBrush(c, z.Grade == 'A' ? 1f : 0.8f));
            }
            T_ZonesDrawn++;
        }

        private static string EvLetter(string k)
        {
            // Maps an event key to its chart letter.
            if (k == Resources.StringResources.sF()) return Resources.StringResources.bHf();
            if (k == Resources.StringResources.sI()) return Resources.StringResources.NV();
            if (k == Resources.StringResources.rP()) return Resources.StringResources.Ll();
            if (k == Resources.StringResources.si()) return Resources.StringResources.afy();
            if (k == Resources.StringResources.Qy()) return Resources.StringResources.Qy();
            if (k == Resources.StringResources.sd()) return Resources.StringResources.sd();
            if (k == Resources.StringResources.sJ()) return Resources.StringResources.bfS();
            return Resources.StringResources.B();   // anything else is not lettered on chart
        }

        /// <summary>Draws one FVG with its badge, label and structural events
        /// at their own level along a time path.</summary>
        private void DrawFvg(NinjaTrader.Gui.Chart.ChartControl cc, NinjaTrader.Gui.Chart.ChartScale cs, App.Protection.FairValueGap f, float s, float x0, float xr, float yTop, float yBot)
        {
            float yHi = cs.GetYByValue(f.Top), yLo = cs.GetYByValue(f.Bottom);
            if (yLo < yTop || yHi > yBot) return;
            float xa = cc.GetXByTime(f.CreatedAt);
            // An extending gap runs to the right edge; otherwise it ends at StartTime, or at
            // TouchedAt when StartTime is unset.
            float xb = f.Extending ? xr : cc.GetXByTime(f.StartTime != DateTime.MinValue ? f.StartTime : f.TouchedAt);
            if (xb < x0 || xa > xr) return;
            xa = Math.Max(xa, x0); xb = Math.Min(xb, xr); if (xb - xa < 3) xb = xa + 3;
            float[] c = f.Direction > 0 ? Rgb4(FvgAlcistaColor, 0.2f, 0.78f, 0.62f, 1f) : Rgb4(FvgBajistaColor, 0.95f, 0.42f, 0.38f, 1f);
            // BarIndex is used as the timeframe here: 15 and above weigh 1.3, 5 to 14 weigh 1.0,
            // lower values 0.8.
            float k = f.BarIndex >= 15 ? 1.3f : (f.BarIndex >= 5 ? 1.0f : 0.8f);
            // Extending gaps use FvgOpacidad percent (x0.85 at Touch1); mitigated gaps use half of
            // it; other ended gaps use FvgConsumidoOpacidad.
            float op = f.Extending ? (FvgOpacidad / 100f) * (f.State == VelneFenLib.MpFvgState.Touch1 ? 0.85f : 1f)
                : f.State == VelneFenLib.MpFvgState.Mitigado ? (FvgOpacidad / 200f) : (FvgConsumidoOpacidad / 100f);
            float h = Math.Max(2f, yLo - yHi);
            // Fill alpha is capped at 0.9; for example FvgOpacidad 80 on a 15-minute gap gives
            // 0.8*1.3 = 1.04, which is drawn at 0.9.
            RenderTarget.FillRectangle(new SharpDX.RectangleF(xa, yHi, xb - xa, h), GetSolidBrush(c, Math.Min(0.9f, op * k)));
            // Border width adds FvgEnfasis15 for 15-minute and higher gaps and 1.5 for stale ones,
            // then scales by s.
            float er = (float)(FvgBordeGrosor + (f.BarIndex >= 15 ? FvgEnfasis15 : 0) + (f.IsStale ? 1.5 : 0)) * s;
            float ea = f.Extending ? 0.95f : (f.State == VelneFenLib.MpFvgState.Mitigado ? 0.55f : 0.3f);
            // Gaps that are no longer extending get a DashDot border regardless of FvgBordeEstilo.
            B7Rect(xa, yHi, xb - xa, h, GetSolidBrush(c, ea), er, f.Extending ? FvgBordeEstilo : DashStyleHelper.DashDot);
            if (FvgLineaMedia && f.Alive && h > 6f)   // mid-line only on live FVGs
            {
                float ym = cs.GetYByValue(f.Mid);
                B7Line(xa, ym, xb, ym, GetSolidBrush(c, f.Extending ? 0.7f : 0.35f), Math.Max(1f, 0.8f * s), FvgLineaMediaEstilo);
            }
            // A+ badge (gold).
            var gold = GetSolidBrush(1f, 0.8f, 0.2f, 1f);
            if (f.IsStale && ZonaAPlusVisible)
            {
                B7Fill(xa + 2 * s, yHi + 1 * s, 24 * s, 13 * s, 3 * s, gold);
                var tf = GetTextFormat(9f * s, true);
                B7Text(Resources.StringResources.StringAt6243(), xa + 5 * s, yHi + 1 * s, 22 * s, 13 * s, tf, GetSolidBrush(0.07f, 0.07f, 0.08f, 1f));
            }
            // Label (TF + state).
            if (FvgEtiquetas && VisOn(Resources.StringResources.VP()) && xb - xa > 70 * s)
            {
                float fs = (f.BarIndex >= 15 ? 10f : 8.5f) * s * FvgTextoPct / 100f;   // gated by own %
                var tf = GetTextFormat(fs, f.BarIndex >= 15 || f.IsStale);
                string t = Resources.StringResources.aok() + App.Protection.FvgDetector.FormatTimeframe(f.BarIndex) + (f.Direction > 0 ? Resources.StringResources.bHg() : Resources.StringResources.bHG()) + f.StateName + (f.IsStale ? Resources.StringResources.bHH() : Resources.StringResources.B());
                // Width is estimated at 0.56 x font size per character plus 6*s; 20 characters at
                // 8.5 px give about 95 px plus padding.
                float ew = t.Length * fs * 0.56f + 6 * s;
                // This changes the shared cached format; the next GetTextFormat call resets it to
                // Leading.
                tf.TextAlignment = SharpDX.DirectWrite.TextAlignment.Trailing;
                float ty = h >= fs * 1.4f ? yHi + 1 : yHi - fs * 1.35f;   // zone thinner than the label: draw above it
                // The label is right-aligned to the gap's end and never starts left of xa.
                B7Text(t, Math.Max(xa, xb - ew - 4 * s), ty, Math.Min(ew, xb - xa - 4 * s), fs * 1.4f, tf, GetSolidBrush(c, f.Extending ? 1f : 0.55f));
            }
            // Structural events: own level, time path.
            if (FvgEventos && VisOn(Resources.StringResources.VO()) && f.References.Count > 0 && f.Alive)
            {
                var tf = GetTextFormat(8f * s, true);
                // NaN marks that there is no previous visible point to connect from.
                float px = float.NaN, py = float.NaN;
                var epaleta = GetSolidBrush(c, 0.55f);
                foreach (var n in f.References)
                {
                    string lt = EvLetter(n.Label);
                    if (lt.Length == 0) continue;
                    float ex = cc.GetXByTime(n.Until), ey = cs.GetYByValue(n.Price);
                    // An off-screen event breaks the path, so the next visible event does not
                    // connect across the gap.
                    if (ex < x0 || ex > xr || ey < yTop || ey > yBot) { px = float.NaN; continue; }
                    if (!float.IsNaN(px)) B7Line(px, py, ex, ey, epaleta, Math.Max(1, 0.9f * s), DashStyleHelper.Solid);   // time path — deliberately faint
                    else if (n.Label == Resources.StringResources.sF()) B7Line(ex, ey, ex, cs.GetYByValue(f.Mid), epaleta, Math.Max(1, 0.9f * s), DashStyleHelper.Solid);   // first of the path: trace to the FVG's mid line, also faint
                    float rr = 5.5f * s;
                    // Events with the sJ key get a gold dot; all others use the gap's colour.
                    RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(ex, ey), rr, rr), n.Label == Resources.StringResources.sJ() ? gold : GetSolidBrush(c, 0.95f));
                    B7Text(lt, ex - 14 * s, ey - 18 * s, 40 * s, 11 * s, tf, GetSolidBrush(0.95f, 0.96f, 0.97f, 1f));
                    px = ex; py = ey;
                }
            }
            T_FvgDrawn++;
        }

        private void RenderB7Boxes(NinjaTrader.Gui.Chart.ChartControl cc, NinjaTrader.Gui.Chart.ChartScale cs)
        {
            // The hit list and rects are reset before any early return, so stale click targets
            // never outlive the frame.
            b7Hits = new System.Collections.Generic.List<B7Hit>();
            b7Rects.Clear();
            if (RenderTarget == null || ChartPanel == null || fvgBook == null || !layers.Flag1) return;
            try
            {
                // Box scale has a floor of 0.85, and sX also applies the box-text percentage.
                float s = Math.Max(0.85f, uiScale);
                float sX = s * CuadrosTextoPct / 100f;
                // Shown regardless of licence state.
                if (floatRect.Width > 0 && !panelFijo && MostrarPanel)   // one click is enough to bring the whole panel back
                {
                    // The button sits 76*s left of the floating panel's right edge.
                    float mx = floatRect.X + floatRect.Width - 2 * 38 * s, my = floatRect.Y + 5 * s;
                    B7Fill(mx, my, 20 * s, 18 * s, 4 * s, GetSolidBrush(0.22f, 0.23f, 0.27f, 1f));
                    var tf = GetTextFormat(11 * s, true);
                    tf.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
                    B7Text(Resources.StringResources.kJ(), mx, my, 20 * s, 18 * s, tf, GetSolidBrush(0.62f, 0.65f, 0.7f, 1f));
                    B7Hit2(mx, my, 20 * s, 18 * s, Resources.StringResources.bHh());
                }
                RenderB9X();   // order entry is drawn regardless of licence state
                if (!lastLicensed || !Activar) return;
                // Each box on its own column, stacked. The floating panel's geometry
                // takes precedence over the chart fallback.
                float wC = floatRect.Width > 0 ? floatRect.Width : 300 * sX;
                float wF = floatRect.Width > 0 ? floatRect.X : ChartPanel.X + 10 * sX;
                float yBase = floatRect.Width > 0 ? floatRect.Y : ChartPanel.Y + 10 * sX;
                float x = wF, y = yBase + (floatRect.Width > 0 ? floatRect.Height + 6 * sX : 0);
                // Boxes must end 6*sX above the chart bottom.
                float limit = ChartPanel.Y + ChartPanel.H - 6 * sX;
                var boxes = new System.Collections.Generic.List<string>();
                // Cartera is stacked first, then the IZE box.
                if (CarteraVisible) boxes.Add(Resources.StringResources.asS());
                if (IzeFvgVisible) boxes.Add(Resources.StringResources.bAU());
                foreach (string boxId in boxes)
                {
                    var bst = prefs.Boxes.GetState(boxId);
                    if (bst == VelneFenLib.MCEPro.MpBoxState.Cerrado) continue;
                    System.Collections.Generic.List<B7Row> rows;
                    // Row lists are built under b7Lock, the same lock that guards the gap and zone
                    // drawing.
                    lock (b7Lock) rows = boxId == Resources.StringResources.asS() ? CarteraRows() : IzeRows();
                    float bRow = 15 * sX, bPad = 22 * sX;
                    // Height is the padding plus, unless minimised, rows*15*sX + 6*sX; with sX=1
                    // and 4 rows that is 22+60+6 = 88.
                    float bH = bPad + (bst == VelneFenLib.MCEPro.MpBoxState.Minimizado ? 0 : rows.Count * bRow + 6 * sX);
                    if (y + bH > limit && floatRect.Width > 0) { x += wC + 6 * sX; y = yBase; }   // wrap to the next column before giving up
                    // Once a column would pass the chart's right edge, the loop stops and any
                    // remaining boxes are not drawn.
                    if (x + wC > ChartPanel.X + ChartPanel.W) break;
                    DrawBlock(boxId, rows, bst, x, y, wC, bH, bPad, bRow, sX);
                    y += bH + 6 * sX;
                }
            }
            catch (Exception ex)
            { if (!b7RenderErrLogged) { b7RenderErrLogged = true; Print(Resources.StringResources.bHI() + ex.Message + Resources.StringResources.cR()); } }   // mandatory catch
        }

        // ---------------------------------------------------------------
        // B7.4 — Cartera (Trader's Portfolio)
        // ---------------------------------------------------------------
        static B7Row Row(string l, float[] lc, string r, float[] rc, bool bold)
        { return new B7Row { LeftText = l ?? Resources.StringResources.B(), LeftColors = lc, RightText = r ?? Resources.StringResources.B(), RightColors = rc, Bold = bold }; }

        /// <summary>
        /// Maps each cart state to its colour; unlisted states are gray.
        /// </summary>
        static float[] StateCol(VelneFenLib.MpCartState s)
        {
            switch (s)
            {
                case VelneFenLib.MpCartState.Confirmada: return CGreen;
                case VelneFenLib.MpCartState.Formandose: return CYellow;
                case VelneFenLib.MpCartState.Finalizada: return CMuted;
                case VelneFenLib.MpCartState.Bloqueada: return CRed;
                case VelneFenLib.MpCartState.Vigilando: return CBlue;
                default: return CGray;
            }
        }

        /// <summary>
        /// Each cart adds one bold title row and, when it has a comment, a muted comment row; one
        /// gray footer row ends the list.
        /// </summary>
        private System.Collections.Generic.List<B7Row> CarteraRows()
        {
            var L = new System.Collections.Generic.List<B7Row>();
            foreach (var x in cartera.Carts)
            {
                // The direction name is appended only for Confirmada, Formandose or Finalizada
                // carts with a nonzero Direction.
                string st = App.Protection.CartDescriptor.DescribeCartState(x.CurrentState) + (x.Direction != 0 && (x.CurrentState == VelneFenLib.MpCartState.Confirmada || x.CurrentState == VelneFenLib.MpCartState.Formandose || x.CurrentState == VelneFenLib.MpCartState.Finalizada)
                    ? Resources.StringResources.a() + x.DirName : Resources.StringResources.B());
                L.Add(Row(x.Subtitle, CWhite, st, StateCol(x.CurrentState), true));
                // Comment rows have empty right text and null right colours.
                if (x.Comment.Length > 0) L.Add(Row(Resources.StringResources.bHi() + x.Comment, CMuted, Resources.StringResources.B(), null, false));
            }
            L.Add(Row(Resources.StringResources.bHJ(), CGray, Resources.StringResources.B(), null, false));
            return L;
        }

        private static string FormatNumber(double v)
        {
            // NaN prints the It resource; other values use the Bq format with invariant culture,
            // so no locale-specific separators appear.
            return double.IsNaN(v) ? Resources.StringResources.It() : v.ToString(Resources.StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
