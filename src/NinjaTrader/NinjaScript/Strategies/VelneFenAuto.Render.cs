/*
 * Draws the strategy's on-chart layers with Direct2D and handles dragging of its control panel.
 * OnRender runs each frame in a fixed order: skin background, the visual layer of zones, lines,
 * markers, side list and cards, the Radiografo targets, the closed-trade marks, and last the
 * control panel, so the panel sits on top. Brushes, fonts and stroke styles used by the visual
 * layer are cached in dxBrushes, dxFonts, dxDash and dxDot and are released by DisposeDx whenever
 * the render target changes. The panel builds its own brushes and fonts each frame and disposes
 * them before returning. The button rectangles it computes are stored in fields so that other
 * handlers can hit-test them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using VelneFenLib;
using VelneFenLib.Auto;
using App.Protection;
using App.Trading.Zones;
using Resources;

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        /// <summary>Logical px -> DirectX device px (chart DPI).</summary>
        private float ToDeviceX(System.Windows.Point p)
        {
            // Defaults to 1.0 so the point passes through unscaled when the chart has no
            // presentation source yet.
            double dpi = 1.0;
            System.Windows.PresentationSource src = System.Windows.PresentationSource.FromVisual(ChartControl);
            // M11 is the horizontal logical-to-device scale; at 150% Windows scaling it is 1.5, so
            // p.X = 200 becomes 300 device px, the units RenderTarget draws in.
            if (src != null && src.CompositionTarget != null) dpi = src.CompositionTarget.TransformToDevice.M11;
            return (float)(p.X * dpi);
        }

        private float ToDeviceY(System.Windows.Point p)
        {
            double dpi = 1.0;
            System.Windows.PresentationSource src = System.Windows.PresentationSource.FromVisual(ChartControl);
            // M22 is the vertical scale factor, applied the same way as in ToDeviceX.
            if (src != null && src.CompositionTarget != null) dpi = src.CompositionTarget.TransformToDevice.M22;
            return (float)(p.Y * dpi);
        }

        private void OnChartMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            try
            {
                // Moves are ignored unless a panel drag is in progress, so ordinary mouse movement
                // on the chart is left to the platform.
                if (!dragging) return;
                if (ChartControl == null) return;
                System.Windows.Point p = e.GetPosition(ChartControl);
                // The new offset is the offset held when the drag began (dragOX/dragOY) plus the
                // pointer's travel in device px since dragSX/dragSY. Both sides are in device
                // units, so the panel tracks the cursor at any DPI.
                panOffX = dragOX + (ToDeviceX(p) - dragSX);
                panOffY = dragOY + (ToDeviceY(p) - dragSY);
                // Marking the event handled keeps the chart from also panning or scrolling under
                // the drag.
                e.Handled = true;
                ChartControl.InvalidateVisual();   // re-pinta el panel arrastrado
            }
            catch { }
        }
        private void OnChartMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Ends the drag, frees the mouse capture taken for it and saves the final offset
                // through SavePanelPos. Releases that arrive with no drag active are left
                // unhandled.
                if (dragging) { dragging = false; ChartControl.ReleaseMouseCapture(); SavePanelPos(); e.Handled = true; }
            }
            catch { }
        }

        // ===================== RENDER =====================
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
        {
            // Direct2D drawing needs both a live RenderTarget and the panel bounds, so the method
            // bails out before any layer if either is missing.
            base.OnRender(chartControl, chartScale);
            if (RenderTarget == null || ChartPanel == null) return;

            // fondo y animacion del skin, debajo del resto
            SkinRender(chartControl, chartScale);

            // capa visual (zonas, lineas, marcas, listas y fichas), solo si el chart no esta oculto
            if (!ProtectionState.IsHiddenFor(chartControl))
            {
                // Each layer has its own catch, so an exception in one layer does not stop the
                // later layers or the panel from drawing.
                try { RenderVisual(chartControl, chartScale); } catch { }
            }
            // objetivos del Radiografo
            if (!ProtectionState.IsHiddenFor(chartControl))
            {
                try { RadRender(chartControl, chartScale); } catch { }
            }

            // Marcas $: operaciones cerradas con resultado en dolares
            if (MarcasDolar && VisOn(StringResources.uT())) { try { RenderClosedMarks(chartControl, chartScale); } catch { } }

            // The panel is drawn only when MostrarPanel is on and SuitePanelFull agrees for this
            // chart. Both checks come after the other layers, so those layers still draw when the
            // panel is hidden.
            if (!MostrarPanel || !SuitePanelFull(chartControl)) return;

            // ===================== PANEL EN DirectX 2D =====================
            float sc = PanelEscala / 100f;
            // Width is PanelAncho scaled by PanelEscala percent, capped at the chart width minus
            // 20 px so it never overflows a narrow chart.
            float pw = Math.Min(PanelAncho * sc, ChartPanel.W - 20);
            // The default position is right-aligned with a 6*sc margin, then shifted by the user's
            // drag offset.
            float px = ChartPanel.X + ChartPanel.W - pw - 6 * sc + panOffX;
            float py = ChartPanel.Y + 6 * sc + panOffY;
            // Clamps the dragged panel inside the chart. Vertically, at least 40*sc stays above
            // the bottom edge so the header remains reachable for dragging back.
            px = Math.Max(ChartPanel.X, Math.Min(px, ChartPanel.X + ChartPanel.W - pw));
            py = Math.Max(ChartPanel.Y, Math.Min(py, ChartPanel.Y + ChartPanel.H - 40 * sc));
            // The row array is read once into r so the whole frame uses one snapshot. rh is the
            // row height, m the inner margin and lw the label column width, all scaled by sc.
            Row[] r = rows; float rh = 16.5f * sc, m = 8f * sc, lw = 118f * sc;
            // Brushes y fuentes creados para este cuadro => se disponen siempre al terminar.
            List<System.IDisposable> made = new List<System.IDisposable>();
            try
            {
                // Every brush made through B is recorded in made so the finally block can dispose
                // it, including the one-off brushes passed inline to fills and text.
                Func<float, float, float, float, SharpDX.Direct2D1.SolidColorBrush> B = delegate(float rr, float gg, float bb, float aa)
                {
                    var c = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(rr, gg, bb, aa));
                    made.Add(c); return c;
                };
                // F works like B for text formats. Several are created per frame, one per row
                // included, and all are disposed in finally.
                Func<float, bool, SharpDX.DirectWrite.TextFormat> F = delegate(float sz, bool bold)
                {
                    var tf = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, StringResources.atf(), bold ? SharpDX.DirectWrite.FontWeight.Bold : SharpDX.DirectWrite.FontWeight.Normal, SharpDX.DirectWrite.FontStyle.Normal, sz);
                    // Sin ajuste de linea por defecto.
                    tf.WordWrapping = SharpDX.DirectWrite.WordWrapping.NoWrap;
                    made.Add(tf); return tf;
                };
                SharpDX.DirectWrite.TextFormat labelF = F(9.5f * sc, false), boldF = F(10f * sc, true), tagF = F(10f * sc, true);
                // Labels wrap inside their column, while boldF and tagF keep NoWrap.
                labelF.WordWrapping = SharpDX.DirectWrite.WordWrapping.Wrap;
                SharpDX.Direct2D1.SolidColorBrush cVerde = B(0.35f, 0.85f, 0.5f, 1f), cAmbar = B(0.98f, 0.76f, 0.25f, 1f), cRojo = B(0.97f, 0.42f, 0.42f, 1f),
                    cTexto = B(0.86f, 0.88f, 0.91f, 1f), cLink = B(0.45f, 0.75f, 1f, 1f), cMuted = B(0.58f, 0.61f, 0.66f, 1f);
                // A collapsed panel draws no data rows; its height shrinks accordingly.
                int nrows = collapsed ? 0 : r.Length;
                string updText = updVersion;
                // The update row appears only when updVersion is non-empty, and it adds 28*sc to
                // the height.
                bool updShown = updText.Length > 0;
                float tokH = 34f * sc;   // bloque de motivo bajo el resultado
                // Height is the sum of the sections drawn below: margin, 30 header, 6 gap, 24
                // buttons, 6 gap, optional 28 update row, 20 result line, tokH motive block, the
                // rows and a bottom margin. With sc = 1, no update and 0 rows: 8+30+6+24+6+20+34+8
                // = 136; with 10 rows, 136 + 165 = 301.
                float ph = m + 30f * sc + 6f * sc + 24f * sc + 6f * sc + (updShown ? 28f * sc : 0f) + 20f * sc + tokH + nrows * rh + m;
                // fondo + borde
                RenderTarget.FillRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle { Rect = new SharpDX.RectangleF(px, py, pw, ph), RadiusX = 10f * sc, RadiusY = 10f * sc }, B(0.06f, 0.07f, 0.09f, 0.93f));
                // The 1 px border is drawn after the fill so it stays visible over the background.
                RenderTarget.DrawRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle { Rect = new SharpDX.RectangleF(px, py, pw, ph), RadiusX = 10f * sc, RadiusY = 10f * sc }, B(0.25f, 0.27f, 0.32f, 1f), 1f);
                // cabecera con color de estado
                int pcol = panelColor;
                // Header colour follows panelColor: positive is green, -9 is grey, any other
                // negative value (including -8) is red, and 0 is amber.
                SharpDX.Direct2D1.SolidColorBrush hBrush = pcol > 0 ? B(0.16f, 0.62f, 0.36f, 0.95f) : (pcol == -8 ? B(0.8f, 0.25f, 0.25f, 0.95f) : (pcol < 0 && pcol != -9 ? B(0.8f, 0.25f, 0.25f, 0.95f) : (pcol == -9 ? B(0.35f, 0.36f, 0.4f, 0.95f) : B(0.85f, 0.65f, 0.15f, 0.95f))));
                float cy = py + m;
                RenderTarget.FillRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle { Rect = new SharpDX.RectangleF(px + m, cy, pw - 2 * m, 30f * sc), RadiusX = 7f * sc, RadiusY = 7f * sc }, hBrush);
                // Text is clipped to the header, leaving 44*sc on the right free for the reset
                // button.
                RenderTarget.DrawText(StringResources.atb() + ShortVer + StringResources.a() + panelHead, F(12.5f * sc, true), new SharpDX.RectangleF(px + m + 8 * sc, cy + 6 * sc, pw - 2 * m - 44 * sc, 22 * sc), B(1f, 1f, 1f, 1f), SharpDX.Direct2D1.DrawTextOptions.Clip);
                // la cabecera es el area de arrastre; el boton de reinicio queda a su derecha
                headRect = new SharpDX.RectangleF(px + m, cy, pw - 2 * m - 30 * sc, 30f * sc);
                btnReset = new SharpDX.RectangleF(px + pw - m - 26 * sc, cy + 4 * sc, 22f * sc, 22f * sc);
                Button(btnReset, StringResources.atC(), B(0.12f, 0.12f, 0.14f, 0.55f), tagF, B, sc);
                cy += 36 * sc;
                // --- botones en UNA fila: AUTO · cerrar · confirmar · detalles · pliegue ---
                float bw = (pw - 2 * m - 12 * sc) / 4f, bh = 24 * sc;
                btnAuto = new SharpDX.RectangleF(px + m, cy, bw * 1.25f, bh);
                btnClose = new SharpDX.RectangleF(btnAuto.Right + 4 * sc, cy, bw * 1.1f, bh);
                btnConfirm = new SharpDX.RectangleF(btnClose.Right + 4 * sc, cy, bw * 0.95f, bh);
                btnDet = new SharpDX.RectangleF(btnConfirm.Right + 4 * sc, cy, bw * 0.4f, bh);
                // The fold button takes whatever width is left up to the right margin, so the row
                // always ends flush with the panel edge.
                btnFold = new SharpDX.RectangleF(btnDet.Right + 4 * sc, cy, px + pw - m - btnDet.Right - 4 * sc, bh);
                // The AUTO button shows its on state only when an auto engine exists and AutoShown
                // reports it.
                bool onA = auto != null && AutoShown();
                Button(btnAuto, onA ? StringResources.Tl() : StringResources.TM(), onA ? B(0.13f, 0.5f, 0.3f, 1f) : B(0.55f, 0.18f, 0.18f, 1f), tagF, B, sc);
                Button(btnClose, StringResources.atc(), B(0.3f, 0.2f, 0.2f, 1f), tagF, B, sc);
                bool onSetup = auto != null && auto.ConfirmationOrder != null;
                // In confirmation mode the confirm button lights up while the auto engine holds a
                // pending ConfirmationOrder.
                if (Modo == MpAutoModo.ConConfirmacion)
                    Button(btnConfirm, StringResources.atD(), onSetup ? B(0.15f, 0.45f, 0.75f, 1f) : B(0.18f, 0.19f, 0.22f, 1f), tagF, B, sc);
                else
                {
                    Button(btnConfirm, StringResources.atd(), B(0.12f, 0.35f, 0.25f, 1f), tagF, B, sc);
                    // Outside confirmation mode the button is drawn with another label, and
                    // btnConfirm is then set to an empty rectangle that covers no area.
                    btnConfirm = new SharpDX.RectangleF(0, 0, 0, 0);
                }
                Button(btnDet, StringResources.atE(), DetallesPanel ? B(0.25f, 0.3f, 0.45f, 1f) : B(0.18f, 0.19f, 0.22f, 1f), tagF, B, sc);
                Button(btnFold, collapsed ? StringResources.HK() : StringResources.dr(), B(0.18f, 0.19f, 0.22f, 1f), tagF, B, sc);
                // Signals that the button rectangles now hold this frame's layout.
                btnValid = true;
                cy += bh + 6 * sc;
                // aviso de nueva version (fila tras los botones)
                if (updShown)
                {
                    btnUpd = new SharpDX.RectangleF(px + m, cy, pw - 2 * m, 22f * sc);
                    Button(btnUpd, StringResources.ate() + updText, B(0.16f, 0.42f, 0.85f, 1f), tagF, B, sc);
                    cy += 28 * sc;
                }
                else btnUpd = new SharpDX.RectangleF(0, 0, 0, 0);
                // A null panelResult falls back to a resource string. The result line is red only
                // for panelColor -8 and amber otherwise.
                RenderTarget.DrawText(panelResult ?? StringResources.B(), F(11f * sc, true), new SharpDX.RectangleF(px + m, cy, pw - 2 * m, 20 * sc), panelColor == -8 ? cRojo : cAmbar);
                cy += 20 * sc;
                // The motive text gets a fixed tokH-high block, so long motives are cut off rather
                // than pushing the rows down.
                RenderTarget.DrawText(panelMotive ?? StringResources.B(), F(9.5f * sc, false), new SharpDX.RectangleF(px + m, cy, pw - 2 * m, tokH), cTexto);
                cy += tokH;
                for (int i = 0; i < nrows; i++)
                {
                    Row qq = r[i];
                    RenderTarget.DrawText(qq.L, labelF, new SharpDX.RectangleF(px + m, cy + 1 * sc, lw - 4 * sc, rh), cMuted, SharpDX.Direct2D1.DrawTextOptions.Clip);
                    // Value colour code per row: 1 green, 2 amber, 3 red, 4 link blue, anything
                    // else default text.
                    SharpDX.Direct2D1.SolidColorBrush vb = qq.C == 1 ? cVerde : (qq.C == 2 ? cAmbar : (qq.C == 3 ? cRojo : (qq.C == 4 ? cLink : cTexto)));
                    SharpDX.DirectWrite.TextFormat af = F(9.5f * sc, true);
                    af.WordWrapping = SharpDX.DirectWrite.WordWrapping.Wrap;
                    af.TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading;
                    // The value starts after the label column and takes the rest of the inner
                    // width, clipped to one row height.
                    RenderTarget.DrawText(qq.V, af, new SharpDX.RectangleF(px + m + lw, cy, pw - 2 * m - lw, rh), vb, SharpDX.Direct2D1.DrawTextOptions.Clip);
                    cy += rh;
                }
            }
            catch { }
            finally { foreach (System.IDisposable d in made) d.Dispose(); }
        }

        // al cambiar el RenderTarget se liberan los recursos DirectX cacheados (se recrean bajo demanda)
        public override void OnRenderTargetChanged() { DisposeDx(); }

        /// <summary>
        /// Each cached resource is disposed and its cache emptied, so the next DxBrush, DxFont or
        /// DxStroke call creates a new one on the current render target.
        /// </summary>
        private void DisposeDx()
        {
            try
            {
                foreach (KeyValuePair<long, SharpDX.Direct2D1.SolidColorBrush> kv in dxBrushes) kv.Value.Dispose();
                dxBrushes.Clear();
                foreach (KeyValuePair<int, SharpDX.DirectWrite.TextFormat> kv in dxFonts) kv.Value.Dispose();
                dxFonts.Clear();
                if (dxDash != null) dxDash.Dispose();
                if (dxDot != null) dxDot.Dispose();
                // Nulling the stroke fields lets DxStroke's lazy checks rebuild them.
                dxDash = dxDot = null;
            }
            catch { }
        }

        // estilo de presentacion -> brush
        private Brush StyleBrush(string st)
        {
            // Maps a style name to a configured colour by comparison with resource strings.
            // Unknown names fall back to ColVigilado, the same colour as the first case.
            if (st == StringResources.amt()) return ColVigilado;
            if (st == StringResources.amT()) return ColFormando;
            if (st == StringResources.bD()) return ColLong;
            if (st == StringResources.bc()) return ColShort;
            if (st == StringResources.alJ()) return ColConsumido;
            if (st == StringResources.QF()) return ColInvalidado;
            if (st == StringResources.amU()) return ColOR;
            if (st == StringResources.amu()) return ColFvgAlcista;
            if (st == StringResources.amV()) return ColFvgBajista;
            if (st == StringResources.amv()) return ColZonaA;
            if (st == StringResources.amW()) return ColZonaB;
            if (st == StringResources.amw()) return ColZonaC;
            if (st == StringResources.amX()) return ColAnalisis;
            if (st == StringResources.amf()) return ColEntrada;
            if (st == StringResources.Pw()) return ColStop;
            if (st == StringResources.amx()) return ColTarget;
            if (st == StringResources.atF()) return ColLr1Nivel;
            return ColVigilado;
        }

        // brush WPF -> brush DirectX 2D (cache; alfa por uso)
        private SharpDX.Direct2D1.SolidColorBrush DxBrush(System.Windows.Media.Brush b, float alpha)
        {
            // A brush that is not a SolidColorBrush keeps RecLockMs as its value for all three
            // colour channels.
            byte r = RecLockMs, g = RecLockMs, bl = RecLockMs;
            System.Windows.Media.SolidColorBrush sb = b as System.Windows.Media.SolidColorBrush;
            if (sb != null)
            {
                r = sb.Color.R; g = sb.Color.G; bl = sb.Color.B;
            }
            // Alpha is clamped to 0..1 before scaling, so 1.5 gives 255 and 0.62 gives
            // round(158.1) = 158.
            int a = (int)Math.Round(Math.Max(0f, Math.Min(1f, alpha)) * 255f);
            // The cache key packs alpha, red, green and blue into one long, one byte each, so the
            // same colour at a different alpha gets its own cached brush.
            long key = ((long)a << 24) | ((long)r << 16) | ((long)g << 8) | bl;
            SharpDX.Direct2D1.SolidColorBrush dxb;
            if (dxBrushes.TryGetValue(key, out dxb)) return dxb;
            dxb = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(r / 255f, g / 255f, bl / 255f, a / 255f));
            dxBrushes[key] = dxb;
            return dxb;
        }

        // fuente (cache por tamaño+negrita)
        private SharpDX.DirectWrite.TextFormat DxFont(float size, bool bold)
        {
            // Sizes are keyed to one decimal place, doubled, with the low bit for bold: 9.5
            // regular gives 190 and 9.5 bold gives 191. Sizes within 0.05 of each other share a
            // format.
            int k = (int)Math.Round(size * 10f) * 2 + (bold ? 1 : 0);
            SharpDX.DirectWrite.TextFormat tf;
            if (dxFonts.TryGetValue(k, out tf)) return tf;
            tf = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, StringResources.atf(), bold ? SharpDX.DirectWrite.FontWeight.Bold : SharpDX.DirectWrite.FontWeight.Normal, SharpDX.DirectWrite.FontStyle.Normal, size);
            // Cached formats wrap by default. Callers that mutate a cached format change it for
            // every later user of the same key.
            tf.WordWrapping = SharpDX.DirectWrite.WordWrapping.Wrap;
            dxFonts[k] = tf;
            return tf;
        }

        // trazo (Blanco = sin trazo especial), cache por tipo
        private SharpDX.Direct2D1.StrokeStyle DxStroke(MpVisDash d)
        {
            // Null tells Direct2D to draw a solid line.
            if (d == MpVisDash.Blanco) return null;
            if (d == MpVisDash.Discontinua)
            {
                if (dxDash == null) dxDash = new SharpDX.Direct2D1.StrokeStyle(RenderTarget.Factory, new SharpDX.Direct2D1.StrokeStyleProperties { DashStyle = SharpDX.Direct2D1.DashStyle.Dash });
                return dxDash;
            }
            // Any style other than Blanco or Discontinua ends up here and is drawn dotted.
            if (dxDot == null) dxDot = new SharpDX.Direct2D1.StrokeStyle(RenderTarget.Factory, new SharpDX.Direct2D1.StrokeStyleProperties { DashStyle = SharpDX.Direct2D1.DashStyle.Dot });
            return dxDot;
        }

        // hora ET -> hora local de la plataforma
        private System.DateTime LocalOfEt(System.DateTime et)
        {
            // The Kind is forced to Unspecified because ConvertTime throws when a Local or Utc
            // Kind does not match the source zone. Any conversion failure returns the input time
            // unchanged.
            try { return System.TimeZoneInfo.ConvertTime(System.DateTime.SpecifyKind(et, System.DateTimeKind.Unspecified), etTimeZone, NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo); }
            catch { return et; }
        }

        // capa visual: zonas, lineas y marcas ancladas por fecha (X) y precio (Y); lo que queda
        // fuera de la vision o del panel se omite. Despues, lista lateral y fichas.
        private void RenderVisual(ChartControl cc, ChartScale cs)
        {
            TradeLog vis = visFrame;
            if (vis == null || !VisMostrar || ChartBars == null) return;
            // Counts frames in which the visual layer actually reached the drawing stage.
            VisRenderCount++;
            float tp = VisTextoPct / 100f;
            float gw = Math.Max(1, VisGrosor);
            // Zone fill opacity is held between 0.02 and 0.9, so a zone never disappears
            // completely or fully hides the bars.
            float op = Math.Max(0.02f, Math.Min(0.9f, VisOpacidadZonas / 100f));
            bool tags = VisEtiquetas && VisOn(StringResources.up());
            float xl = ChartPanel.X, xr = ChartPanel.X + ChartPanel.W;
            float yt = ChartPanel.Y, yb = ChartPanel.Y + ChartPanel.H;
            // The first and last visible bar times bound which items are drawn and where each item
            // is cut off horizontally.
            DateTime t0 = ChartBars.GetTimeByBarIdx(cc, ChartBars.FromIndex), t1 = ChartBars.GetTimeByBarIdx(cc, ChartBars.ToIndex);
            SharpDX.DirectWrite.TextFormat lf = DxFont(9f * tp, false), bf = DxFont(9.5f * tp, true);
            var tagBg = DxBrush(Brushes.Black, 0.62f);
            // Items draw in three passes by Weight 0, 1, 2, so higher weights paint over lower
            // ones. An item with any other Weight is never drawn.
            for (int pass = 0; pass <= 2; pass++)
            {
                foreach (TrackedLevel o in vis.Trades)
                {
                    if (o.Weight != pass) continue;
                    if (!VisOn(o.Visibility == MpVisKind.RectZone ? StringResources.uM() : (o.Visibility == MpVisKind.Line ? StringResources.un() : StringResources.uo()))) continue;
                    // DateTime.MaxValue in ExpiresAt means open-ended and is kept as is rather
                    // than converted.
                    DateTime ft = LocalOfEt(o.CreatedAt), tt = o.ExpiresAt == DateTime.MaxValue ? DateTime.MaxValue : LocalOfEt(o.ExpiresAt);
                    if (tt != DateTime.MaxValue && tt < t0) continue;                 // muerto antes de la vision
                    // The one-minute grace keeps items created during the current bar from being
                    // dropped.
                    if (ft > t1.AddMinutes(1)) continue;                              // naciendo tras la barra vigente
                    float xa = ft < t0 ? xl : cc.GetXByTime(ft);
                    float xb = tt == DateTime.MaxValue || tt > t1 ? xr : cc.GetXByTime(tt);
                    // Items are clipped to the panel horizontally and kept at least 2 px wide, so
                    // a level with equal start and end times still shows.
                    xa = Math.Max(xl, xa); xb = Math.Min(xr, Math.Max(xa + 2, xb));
                    Brush brd = StyleBrush(o.Title);
                    if (o.Visibility == MpVisKind.RectZone)
                    {
                        // Bounds may arrive in either order, so top and bottom are taken as min
                        // and max of the two Y values.
                        float fy = cs.GetYByValue(o.LowerBound), ty = cs.GetYByValue(o.UpperBound);
                        float top = Math.Min(fy, ty), bot = Math.Max(fy, ty);
                        if (bot < yt || top > yb) continue;
                        SharpDX.RectangleF rr = new SharpDX.RectangleF(xa, top, xb - xa, Math.Max(1, bot - top));
                        // Zones with the consumed style are filled at half the configured opacity.
                        RenderTarget.FillRectangle(rr, DxBrush(brd, op * (o.Title == StringResources.alJ() ? 0.5f : 1f)));
                        // Locked zones get a border 1 px thicker. Only invalidated zones use the
                        // configured invalidated dash; every other zone border is solid.
                        RenderTarget.DrawRectangle(rr, DxBrush(brd, 0.85f), o.IsLocked ? gw + 1 : gw, o.Title == StringResources.QF() ? DxStroke(VisLineaInvalidado) : null);
                        if (tags && o.Note.Length > 0) RenderTarget.DrawText(o.Note, lf, new SharpDX.RectangleF(xa + 3, top + 1, Math.Max(40, xb - xa - 6), 14 * tp), DxBrush(brd, 1f), SharpDX.Direct2D1.DrawTextOptions.Clip);
                    }
                    else if (o.Visibility == MpVisKind.Line)
                    {
                        float y = cs.GetYByValue(o.LowerBound);
                        if (y < yt || y > yb) continue;
                        // Invalidated lines use their own dash. An active level whose configured
                        // style is Blanco is drawn dashed instead, so it still stands out from
                        // inactive levels.
                        MpVisDash st = (o.Title == StringResources.QF() ? VisLineaInvalidado : (o.IsActive ? (VisLineaNiveles == MpVisDash.Blanco ? MpVisDash.Discontinua : VisLineaNiveles) : VisLineaNiveles));
                        RenderTarget.DrawLine(new SharpDX.Vector2(xa, y), new SharpDX.Vector2(xb, y), DxBrush(brd, 0.9f), gw, DxStroke(st));
                        // The line's note sits just above the line at its right end, limited to
                        // 258*tp wide and starting no further left than the line's start.
                        if (tags && o.Note.Length > 0) RenderTarget.DrawText(o.Note, lf, new SharpDX.RectangleF(Math.Max(xa, xb - 260f * tp), y - 13 * tp, 258 * tp, 12 * tp), DxBrush(brd, 1f), SharpDX.Direct2D1.DrawTextOptions.Clip);
                    }
                    else
                    {
                        float y = cs.GetYByValue(o.LowerBound);
                        if (y < yt || y > yb) continue;
                        if (o.Visibility == MpVisKind.Marker) RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(xa, y), 3.5f * tp, 3.5f * tp), DxBrush(brd, 1f));
                        if (tags)
                        {
                            // Tag width is estimated at 5.4*tp per character plus 7, capped at
                            // 300*tp. A marker with negative Sequence gets its tag below the
                            // point; other markers and plain items get it above.
                            float aw = Math.Min(300f * tp, 7 + o.Note.Length * 5.4f * tp), ay = o.Visibility == MpVisKind.Marker ? y + (o.Sequence < 0 ? 4 * tp : -16 * tp) : y - 16 * tp;
                            SharpDX.RectangleF r = new SharpDX.RectangleF(xa + 4, ay, aw, 13 * tp);
                            RenderTarget.FillRectangle(r, tagBg);
                            RenderTarget.DrawText(o.Note, lf, new SharpDX.RectangleF(r.X + 3, r.Y, r.Width - 3, r.Height), DxBrush(brd, 1f), SharpDX.Direct2D1.DrawTextOptions.Clip);
                        }
                    }
                }
            }
            // lista lateral en orden estados/selector/análisis + fichas
            float ax = xl + 8, ay0 = yt + 8 + ChartRegistry.GetLevel(ChartControl), cw = 360 * tp, rh = 13.5f * tp;
            int k = 0;
            List<KeyValuePair<string, Brush>> rows = new List<KeyValuePair<string, Brush>>();
            bool vyA = !(suitePanelMode == ScPanelMode.Ninguno), vyAng = VisOn(StringResources.uq());
            // The three lists appear only when the suite panel mode is not Ninguno and their
            // shared visibility switch is on; each list also has its own toggle.
            if (VisEstados && vyA && vyAng) foreach (SetupRecord s in vis.Alerts) rows.Add(new KeyValuePair<string, Brush>(s.Category, StyleBrush(s.Text)));
            if (VisSelector && vyA && vyAng) foreach (string s in vis.Errors) rows.Add(new KeyValuePair<string, Brush>(s, ColFormando));
            if (VisAnalisis && vyA && vyAng) foreach (string s in vis.Warnings) rows.Add(new KeyValuePair<string, Brush>(s, ColAnalisis));
            if (rows.Count > 0)
            {
                RenderTarget.FillRectangle(new SharpDX.RectangleF(ax - 4, ay0 - 3, cw + 8, rows.Count * rh + 6), tagBg);
                foreach (var kv in rows)
                {
                    // Rows whose index is below vis.Alerts.Count use the bold format.
                    RenderTarget.DrawText(kv.Key, k < vis.Alerts.Count ? bf : lf, new SharpDX.RectangleF(ax, ay0 + k * rh, cw, rh), DxBrush(kv.Value, 1f), SharpDX.Direct2D1.DrawTextOptions.Clip);
                    k++;
                }
                // Leaves a 10 px gap so the cards start below the list.
                ay0 += rows.Count * rh + 10;
            }
            if (VisFichas && vyA && VisOn(StringResources.uS())) foreach (DetailBag sg in vis.Notes)
            {
                // Each card is tall enough for its pairs plus 0.4 of a row and 6 px of padding.
                // Drawing stops at the first card that would cross the chart bottom, and any
                // remaining cards are dropped.
                float bh = (sg.Pairs.Count + 0.4f) * rh + 6;
                if (ay0 + bh > yb) break;
                Brush b2 = StyleBrush(sg.Footer);
                SharpDX.RectangleF rr = new SharpDX.RectangleF(ax - 4, ay0, cw + 8, bh);
                RenderTarget.FillRectangle(rr, tagBg);
                RenderTarget.DrawRectangle(rr, DxBrush(b2, 0.9f), 1f);
                float y = ay0 + 3;
                foreach (KeyValuePair<string, string> q in sg.Pairs)
                {
                    // The key column is 108*tp wide and the value starts at 110*tp, leaving a 2*tp
                    // gap.
                    RenderTarget.DrawText(q.Key, lf, new SharpDX.RectangleF(ax, y, 108 * tp, rh), DxBrush(ColAnalisis, 1f), SharpDX.Direct2D1.DrawTextOptions.Clip);
                    RenderTarget.DrawText(q.Value, bf, new SharpDX.RectangleF(ax + 110 * tp, y, cw - 110 * tp, rh), DxBrush(b2, 1f), SharpDX.Direct2D1.DrawTextOptions.Clip);
                    y += rh;
                }
                ay0 += bh + 6;
            }
        }

        // botón redondeado con texto centrado (DirectX 2D)
        private void Button(SharpDX.RectangleF r, string t, SharpDX.Direct2D1.SolidColorBrush fill, SharpDX.DirectWrite.TextFormat f, System.Func<float, float, float, float, SharpDX.Direct2D1.SolidColorBrush> br, float s)
        {
            RenderTarget.FillRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle { Rect = r, RadiusX = 5f * s, RadiusY = 5f * s }, fill);
            // Alignment is set on the passed format itself, so a shared format such as tagF stays
            // centred after the call.
            f.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
            f.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
            // Button text is always white. Through the panel's B, that brush is also freed at the
            // end of the frame.
            RenderTarget.DrawText(t, f, r, br(1f, 1f, 1f, 1f));
        }

        // ruta del fichero de operaciones cerradas por cuenta e instrumento (null en backtest)
        private string ClosedFile()
        {
            // Backtest accounts get no file, and callers receive null.
            if (IsBacktestAccount()) return null;
            string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.afH(), StringResources.abx());
            // Creates the folder tree when it is missing and does nothing when it already exists.
            Directory.CreateDirectory(dir);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Any character in the account and instrument names other than a letter, digit, '-' or
            // '_' becomes '_', so the result is usable as a file name. A missing account or
            // instrument is replaced by a resource default.
            foreach (char ch in ((Account != null ? Account.Name : StringResources.Ce()) + StringResources.Bb() + (MainInst != null ? MainInst.FullName : StringResources.Ce())))
                sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            return Path.Combine(dir, StringResources.atG() + sb + StringResources.atg());
        }

    }
}
