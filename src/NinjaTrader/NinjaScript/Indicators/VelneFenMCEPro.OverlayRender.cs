/*
 * Draws the indicator's chart layers on each render pass and keeps the trading overlay in step
 * with user settings and commands. OnRenderCore draws the skin, then the map, chart, analysis and
 * boxes, and only then fills the overlay's LeftBounds list and reserved margins before calling
 * overlay.Render. RenderAnalysis clears floatRect and mapRect, and AvoidZones reads them later in
 * the same pass, so the analysis layers have to be drawn before the overlay. Layer flags are
 * loaded from and saved to a text file under the user data folder, and style properties reach the
 * overlay through a color callback and one layout per line kind. Command sends each UI command
 * string to the download, a layer toggle, other handlers, an account switch, or the controller
 * while holding the model lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using MCE = VelneFenLib.MCEPro;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using App.Protection;
using Overlays;
using Resources;
using Trading2;
using Trading3;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        /// <summary>
        /// Call order matters: each layer draws over the ones before it, and the analysis step has
        /// to finish before AvoidZones reads the rectangles it sets.
        /// </summary>
        private void OnRenderCore(ChartControl chartControl, ChartScale chartScale)
        {
            base.OnRender(chartControl, chartScale);
            SkinRender(chartControl, chartScale);
            // The map, chart, analysis and box layers are drawn only when
            // ProtectionState.IsHiddenFor returns false for this chart. The overlay and the suite
            // strip below are drawn in either case.
            if (!ProtectionState.IsHiddenFor(chartControl))
            {
                if (VisOn(StringResources.Vw())) RenderCtx2Map(chartControl, chartScale);
                RenderB7Chart(chartControl, chartScale);
                RenderAnalysis(chartControl, chartScale);
                if (SuiteShowBoxes && VisOn(StringResources.vo())) RenderB7Boxes(chartControl, chartScale);
            }
            if (overlay != null && layers.Flag0)
            {
                // Groups are shown only when all three hold: MostrarResumen is on, the box under
                // this key is not closed, and the panel mode is not Ninguno.
                overlay.ShowGroups = MostrarResumen && prefs.Boxes.IsNotClosed(StringResources.Tz())
                    && suitePanelMode != VelneFenLib.ScPanelMode.Ninguno;
                // The overlay's last panel bounds are set to an empty rect on every pass, before
                // the avoid zones are built and the overlay draws.
                overlay.LastPanelBounds = new WeightedRect(0f, 0f, 0f, 0f);
                AvoidZones(chartControl, chartScale);
                overlay.Render(chartControl, chartScale, ChartPanel, RenderTarget);
                // The summary and the suite strip are never both drawn. The summary needs a
                // non-default panel mode plus a live overlay with Flag0 set, and the strip needs
                // the default mode.
                if (suitePanelMode != default(VelneFenLib.ScPanelMode)) RenderB7Summary();
            }
            if (suitePanelMode == default(VelneFenLib.ScPanelMode)) RenderSuiteStrip();
        }
        /// <summary>
        /// Rebuilds the avoid rectangles and reserved margins from scratch on each pass. Clearing
        /// them first means nothing from an earlier frame carries over. If ChartPanel is null, the
        /// method returns with everything empty.
        /// </summary>
        private void AvoidZones(ChartControl cc, ChartScale cs)
        {
            overlay.LeftBounds.Clear();
            overlay.ReservedTop = 0f;
            overlay.ReservedBottom = 0f;
            overlay.ReservedRight = 0f;
            if (ChartPanel == null) return;
            float x0 = ChartPanel.X, y0 = ChartPanel.Y, W = ChartPanel.W, H = ChartPanel.H;
            // The scale has a floor of 0.9, so a uiScale of zero or anything below 0.9 still gives
            // paddings at 90% of their base size.
            float s = Math.Max(0.9f, uiScale);
            if (layers.Flag1 && MostrarHeatmap && view != null)
            {
                // Width is PerfilAncho percent of the panel, at least 60 scaled px, plus a 6 px
                // margin. Example: W=1000, PerfilAncho=15, s=1 gives max(60,150)+6=156, and the
                // rect starts at x0+844. The same width is stored in ReservedTop.
                float profW = Math.Max(60f * s, W * PerfilAncho / 100f) + 6f * s;
                overlay.ReservedTop = profW;
                overlay.LeftBounds.Add(new WeightedRect(x0 + W - profW, y0, profW, H));
            }
            try
            {
                // Builds one box around the most recent bars. Example: ToIndex=500 with 20 recent
                // bars gives from=481, clamped so it never goes below the first visible bar.
                if (ChartBars != null && recentBars.Count > 0)
                {
                    int to = ChartBars.ToIndex;
                    int from = Math.Max(ChartBars.FromIndex, to - recentBars.Count + 1);
                    float left = cc.GetXByBarIndex(ChartBars, from) - 8f * s;
                    float right = cc.GetXByBarIndex(ChartBars, to) + 14f * s;
                    double hi = double.MinValue, lo = double.MaxValue;
                    // Element 0 of each stored bar is treated as the high and element 1 as the
                    // low. The loop finds the extremes across all recent bars.
                    foreach (double[] bar in recentBars)
                    {
                        hi = Math.Max(hi, bar[0]);
                        lo = Math.Min(lo, bar[1]);
                    }
                    if (!double.IsNaN(lastPx))
                    {
                        hi = Math.Max(hi, lastPx);
                        lo = Math.Min(lo, lastPx);
                    }
                    // Screen Y grows downward, so the high maps to the top edge. The box is padded
                    // 22 px above and below, 8 px on the left and 14 px on the right, and is never
                    // smaller than 10 px on a side.
                    float top = cs.GetYByValue(hi) - 22f * s;
                    float bottom = cs.GetYByValue(lo) + 22f * s;
                    overlay.LeftBounds.Add(new WeightedRect(left, top, Math.Max(10f, right - left), Math.Max(10f, bottom - top)));
                    // Adds a 28 px tall strip centred on the last price, running from the bars'
                    // left edge to the right edge of the panel.
                    if (!double.IsNaN(lastPx))
                    {
                        float py = cs.GetYByValue(lastPx);
                        overlay.LeftBounds.Add(new WeightedRect(left, py - 14f * s, Math.Max(10f, x0 + W - left), 28f * s));
                    }
                }
            }
            catch { }
            // The view is read into a local once, so every check and read below uses the same
            // report.
            SignalReport v = view;
            if (layers.Flag1 && v != null)
            {
                // Adds a full-width rect, 2×half tall and weighted 0.2, centred on the price. It
                // is skipped when the price is NaN or lies more than half beyond the panel's top
                // or bottom.
                Action<double, float> band = (px, half) =>
                {
                    if (double.IsNaN(px)) return;
                    float y = cs.GetYByValue(px);
                    if (y >= y0 - half && y <= y0 + H + half)
                        overlay.LeftBounds.Add(new WeightedRect(x0, y - half, W, 2f * half, 0.2f));
                };
                // The POC band reaches 16 px each side of its price, and the note band reaches 10
                // px.
                if (MostrarPoc && v.HasPoc) band(v.Coefficient, 16f * s);
                if (MostrarVwapNq && v.HasNote) band(v.Score, 10f * s);
                // Reserves the right 55% of the panel from 18 px above PriceAlt to 4 px below
                // Price, at least 8 px tall. It is added only when that span overlaps the panel
                // vertically.
                if (MostrarZonaCaliente && !double.IsNaN(v.Price) && !double.IsNaN(v.PriceAlt))
                {
                    float zoneTop = cs.GetYByValue(v.PriceAlt) - 18f * s;
                    float zoneBottom = cs.GetYByValue(v.Price) + 4f * s;
                    if (zoneBottom > y0 && zoneTop < y0 + H)
                        overlay.LeftBounds.Add(new WeightedRect(x0 + W * 0.45f, zoneTop, W * 0.55f, Math.Max(8f, zoneBottom - zoneTop), 0.2f));
                }
            }
            // A zero width means no floating panel was drawn this pass. If the panel sits in the
            // left half, ReservedRight becomes its bottom Y. Example: Y=40 and Height=200 give
            // 240.
            if (floatRect.Width > 0f)
            {
                overlay.LeftBounds.Add(new WeightedRect(floatRect.X, floatRect.Y, floatRect.Width, floatRect.Height));
                if (floatRect.X < x0 + W / 2f) overlay.ReservedRight = floatRect.Y + floatRect.Height;
            }
            // If the map's top lies in the lower half, ReservedBottom is the distance from the map
            // top to the panel bottom. Example: y0=0, H=800 and map Y=600 give 200.
            if (mapRect.Width > 0f)
            {
                overlay.LeftBounds.Add(new WeightedRect(mapRect.X, mapRect.Y, mapRect.Width, mapRect.Height));
                if (mapRect.Y > y0 + H / 2f) overlay.ReservedBottom = y0 + H - mapRect.Y;
            }
            foreach (WeightedRect r in b7Rects) overlay.LeftBounds.Add(r);
            WeightedRect box;
            if (PanelBox(cc, out box)) overlay.LeftBounds.Add(box);
        }
        /// <summary>
        /// Returns false with an all-zero box when the panel is missing, docked, hidden, has no
        /// placement yet (Left is NaN), or any step throws. Otherwise it translates the placement's
        /// top-left into chart coordinates and converts position and size to device pixels.
        /// </summary>
        private bool PanelBox(ChartControl cc, out WeightedRect box)
        {
            box = new WeightedRect(0f, 0f, 0f, 0f);
            try
            {
                if (panel == null || panel.IsDocked) return false;
                if (panel.Frame == null || panel.Host == null || panel.Host.Visibility != System.Windows.Visibility.Visible) return false;
                OverlayPlacement place = panelLayout;
                if (double.IsNaN(place.Left)) return false;
                System.Windows.Point pt = panel.Host.TranslatePoint(new System.Windows.Point(place.Left, place.Top), cc);
                // Width and height are both multiplied by the placement scale. Example: Width 300
                // at Scale 1.5 gives 450 units. If the frame has not been measured yet
                // (ActualHeight 0), a height of 400 is used.
                double w = place.Width * place.Scale;
                double h = (panel.Frame.ActualHeight > 0d ? panel.Frame.ActualHeight : 400d) * place.Scale;
                box = new WeightedRect(
                    (float)ChartingExtensions.ConvertToHorizontalPixels(pt.X, cc.PresentationSource),
                    (float)ChartingExtensions.ConvertToVerticalPixels(pt.Y, cc.PresentationSource),
                    (float)ChartingExtensions.ConvertToHorizontalPixels(w, cc.PresentationSource),
                    (float)ChartingExtensions.ConvertToVerticalPixels(h, cc.PresentationSource));
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Clears floatRect, mapRect, sideDrawn and the B9 rects on every pass, so only what gets
        /// drawn now sets them. AvoidZones reads them afterwards.
        /// </summary>
        private void RenderAnalysis(ChartControl cc, ChartScale cs)
        {
            if (RenderTarget == null || ChartPanel == null) return;
            floatRect = new RectangleF(0f, 0f, 0f, 0f);
            mapRect = floatRect;
            sideDrawn = false;
            B9ResetRects();
            // && binds tighter than ||, so the header and button hit rects are cleared when the
            // panel is on with its context closed, or when analysis is off.
            if (MostrarPanel && !B7ContextOpen() || !SuiteShowAnalysis)
                headRect = btnMinR = btnResetR = btnUpdR = new RectangleF(0f, 0f, 0f, 0f);
            // While the context is open, Ana_OnRender draws everything. If it did not draw the
            // side panel (sideDrawn is still false) and the map conditions hold, RenderMapOnly
            // draws the map alone. Either way the method returns before the heat and train path.
            if (MostrarPanel && B7ContextOpen() && SuiteShowAnalysis)
            {
                Ana_OnRender(cc, cs);
                if (!sideDrawn && MapaFuturos && VisOn(StringResources.vn()) && layers.Flag1 && lastLicensed && Activar && view != null)
                    RenderMapOnly();
                return;
            }
            // Every brush and text format goes into these lists, so the finally block disposes all
            // of them and restores the antialias mode even after an exception.
            var brushes = new List<SharpDX.Direct2D1.SolidColorBrush>();
            var formats = new List<TextFormat>();
            AntialiasMode oldMode = RenderTarget.AntialiasMode;
            // Hit areas are collected in a fresh list. They replace hits only after heat, train
            // and the side panel all succeed, so a failure partway through leaves the previous
            // hits in place.
            hitsBuild = new List<HitArea>();
            try
            {
                RenderTarget.AntialiasMode = AntialiasMode.PerPrimitive;
                RenderHeat(cc, cs, brushes, formats);
                RenderTrain(cc, cs, brushes, formats);
                SignalReport v = view;
                if (MapaFuturos && lastLicensed && Activar && v != null && SuiteShowAnalysis)
                {
                    float s = Math.Max(0.9f, uiScale);
                    // Background alpha runs from 0.55 to 0.95 as PanelOpacidad goes from 0 to 100.
                    // Example: 50 gives 0.75.
                    var back = Br(brushes, 0.07f, 0.08f, 0.1f, 0.55f + 0.4f * PanelOpacidad / 100f);
                    var text = Br(brushes, 0.95f, 0.96f, 0.97f, 1f);
                    var dim = Br(brushes, 0.62f, 0.65f, 0.7f, 1f);
                    var green = Br(brushes, 0.16f, 0.78f, 0.44f, 1f);
                    var red = Br(brushes, 0.93f, 0.3f, 0.3f, 1f);
                    var yellow = Br(brushes, 0.97f, 0.77f, 0.2f, 1f);
                    var muted = Br(brushes, 0.45f, 0.47f, 0.52f, 1f);
                    var line = Br(brushes, 0.24f, 0.25f, 0.29f, 1f);
                    // A positive direction maps to green, a negative one to red, and zero to
                    // yellow.
                    Func<int, SharpDX.Direct2D1.SolidColorBrush> dirBrush = d => d > 0 ? green : d < 0 ? red : yellow;
                    RenderSide(v, brushes, formats, s, back, text, dim, green, red, yellow, muted, line, dirBrush);
                }
                hits = hitsBuild;
                RenderTooltip(brushes, formats);
            }
            catch (Exception ex)
            {
                // Only the first exception is printed. The flag is never cleared here, so later
                // failures on this instance stay silent.
                if (!analysisRenderErrorLogged)
                {
                    analysisRenderErrorLogged = true;
                    Print(StringResources.bgC() + ex.Message + StringResources.cR());
                }
            }
            finally
            {
                RenderTarget.AntialiasMode = oldMode;
                foreach (var b in brushes) b.Dispose();
                foreach (var f in formats) f.Dispose();
            }
        }
        /// <summary>
        /// Draws only the side map, with detallesVisibles forced to false. The inner finally
        /// restores it even if RenderSide throws, and all errors are swallowed. Brushes and formats
        /// are disposed in every case. The caller checks that view is non-null first.
        /// </summary>
        private void RenderMapOnly()
        {
            var brushes = new List<SharpDX.Direct2D1.SolidColorBrush>();
            var formats = new List<TextFormat>();
            try
            {
                float s = Math.Max(0.9f, uiScale);
                bool details = detallesVisibles;
                detallesVisibles = false;
                var back = Br(brushes, 0.07f, 0.08f, 0.1f, 0.55f + 0.4f * PanelOpacidad / 100f);
                var text = Br(brushes, 0.95f, 0.96f, 0.97f, 1f);
                var dim = Br(brushes, 0.62f, 0.65f, 0.7f, 1f);
                var green = Br(brushes, 0.16f, 0.78f, 0.44f, 1f);
                var red = Br(brushes, 0.93f, 0.3f, 0.3f, 1f);
                var yellow = Br(brushes, 0.97f, 0.77f, 0.2f, 1f);
                var muted = Br(brushes, 0.45f, 0.47f, 0.52f, 1f);
                var line = Br(brushes, 0.24f, 0.25f, 0.29f, 1f);
                try
                {
                    RenderSide(view, brushes, formats, s, back, text, dim, green, red, yellow, muted, line,
                        d => d > 0 ? green : d < 0 ? red : yellow);
                }
                finally { detallesVisibles = details; }
            }
            catch { }
            finally
            {
                foreach (var b in brushes) b.Dispose();
                foreach (var f in formats) f.Dispose();
            }
        }
        /// <summary>
        /// Maps the four layer properties to flags in a fixed order: operative, analysis, labels,
        /// pinned. The result is the default when loading and the key set when saving.
        /// </summary>
        private FlagSet LayerProps()
        {
            return new FlagSet
            {
                Flag0 = CapaOperativa, Flag1 = CapaAnalisis, Flag2 = CapaEtiquetas, Flag3 = FijarPanel
            };
        }
        private void LoadLayers()
        {
            // If the file is missing or cannot be read, text stays null and ParseConfigLine gets
            // the property-based defaults. Flags 1 to 3 are then pushed to the analysis layers.
            layersFile = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.beZ(), StringResources.bgc());
            string text = null;
            try { if (File.Exists(layersFile)) text = File.ReadAllText(layersFile); }
            catch { }
            layers = FlagSet.ParseConfigLine(text, LayerProps());
            SetAnalysisLayers(layers.Flag1, layers.Flag2, layers.Flag3);
        }
        /// <summary>
        /// Does nothing when Toggle reports no change. Otherwise it applies the flags to the
        /// analysis layers and the overlay, saves them, and prints the new state. The directory is
        /// created first so the write can succeed on a first run. Save errors are ignored, so the
        /// toggle still takes effect in memory.
        /// </summary>
        private void ToggleLayer(string what)
        {
            if (!layers.Toggle(what)) return;
            SetAnalysisLayers(layers.Flag1, layers.Flag2, layers.Flag3);
            if (overlay != null) overlay.Enabled = layers.Flag0;
            try { Directory.CreateDirectory(Path.GetDirectoryName(layersFile)); File.WriteAllText(layersFile, FlagSet.BuildConfigLine(LayerProps(), layers)); }
            catch { }
            Print("MO-C · Operativa " + (layers.Flag0 ? "✓" : "✕") + "   ·   Análisis " + (layers.Flag1 ? "✓" : "✕")
                + "   ·   Etiquetas " + (layers.Flag2 ? "✓" : "✕") + "   ·   " + (layers.Flag3 ? "Fijado" : "Movible"));
        }
        /// <summary>
        /// The fallback r,g,b is passed twice. The final alpha is a times the brush's own alpha.
        /// Example: the box background uses 0.88 × 1 = 0.88.
        /// </summary>
        private static float[] Rgb4(System.Windows.Media.Brush p, float r, float g, float b, float a)
        {
            var v = ColorUtil.ToColorArray(p, r, g, b, r, g, b); return new[] { v[0], v[1], v[2], a * v[3] };
        }
        /// <summary>
        /// The colour properties are copied into locals that the callback captures. Assigning a new
        /// brush to a property later has no effect until this method runs again.
        /// </summary>
        private void ApplyOverlayStyle()
        {
            if (overlay == null) return;
            overlay.Enabled = layers.Flag0;
            var oe = EntradaLineaColor; var os = StopLineaColor; var ot = TargetLineaColor;
            var op = PromediarLineaColor; var oa = PrecioMedioLineaColor; var ob = ResumenFondoColor;
            var ox = ResumenTextoColor;
            var opp = PromediarPreviewColor; var obe = BeLineaColor;
            overlay.OverlayColorProvider = c =>
            {
                switch (c)
                {
                    case MCE.MpOverlayColor.Entry: return Rgb4(oe, 0.20f, 0.50f, 1.00f,1);
                    case MCE.MpOverlayColor.Stop: return Rgb4(os, 0.95f, 0.22f, 0.22f,1);
                    case MCE.MpOverlayColor.Target: return Rgb4(ot, 0.15f, 0.80f, 0.35f,1);
                    case MCE.MpOverlayColor.ScaleIn: return Rgb4(op, 1.00f, 0.55f, 0.05f,1);
                    case MCE.MpOverlayColor.ScaleInPreview: return Rgb4(opp, 1.00f, 0.55f, 0.05f,1);
                    case MCE.MpOverlayColor.BreakEven: return Rgb4(obe, 0.75f, 0.55f, 1.00f,1);
                    case MCE.MpOverlayColor.Avg: return Rgb4(oa, 0.00f, 0.85f, 0.95f,1);
                    case MCE.MpOverlayColor.BoxBack: return Rgb4(ob, 0.08f, 0.09f, 0.11f, 0.88f);
                    case MCE.MpOverlayColor.Text: return Rgb4(ox, 0.95f, 0.96f, 0.97f,1);
                }
                // Colour kinds without a case return null.
                return null;
            };
            // Each line kind gets its visibility, width and dash code, plus ZoomFactor set to text
            // percent / 100 (100 gives 1.0). Only ScaleIn also fills the preview fields.
            overlay.StyleByKind[MCE.MpLineKind.Entry] = new PreviewLayout
            {
                Enabled = EntradaLineaVisible, BaseWidth = (float)EntradaLineaGrosor, Columns = ColorUtil.DashToCode(EntradaLineaEstilo.ToString()), ZoomFactor = EntradaLineaTextoPct / 100f
            };
            overlay.StyleByKind[MCE.MpLineKind.Stop] = new PreviewLayout
            {
                Enabled = StopLineaVisible, BaseWidth = (float)StopLineaGrosor, Columns = ColorUtil.DashToCode(StopLineaEstilo.ToString()), ZoomFactor = StopLineaTextoPct / 100f
            };
            overlay.StyleByKind[MCE.MpLineKind.Target] = new PreviewLayout
            {
                Enabled = TargetLineaVisible, BaseWidth = (float)TargetLineaGrosor, Columns = ColorUtil.DashToCode(TargetLineaEstilo.ToString()), ZoomFactor = TargetLineaTextoPct / 100f
            };
            overlay.StyleByKind[MCE.MpLineKind.ScaleIn] = new PreviewLayout
            {
                Enabled = PromediarLineaVisible, BaseWidth = (float)PromediarLineaGrosor, Columns = ColorUtil.DashToCode(PromediarLineaEstilo.ToString()), ZoomFactor = PromediarLineaTextoPct / 100f,
                AutoSize = PromediarPreviewVisible, WidthOverride = (float)PromediarPreviewGrosor, Spacing = ColorUtil.DashToCode(PromediarPreviewEstilo.ToString())
            };
            overlay.StyleByKind[MCE.MpLineKind.BreakEven] = new PreviewLayout
            {
                Enabled = BeLineaVisible, BaseWidth = (float)BeLineaGrosor, Columns = ColorUtil.DashToCode(BeLineaEstilo.ToString()), ZoomFactor = BeLineaTextoPct / 100f
            };
            overlay.StyleByKind[MCE.MpLineKind.Avg] = new PreviewLayout
            {
                Enabled = PrecioMedioLineaVisible, BaseWidth = (float)PrecioMedioLineaGrosor, Columns = ColorUtil.DashToCode(PrecioMedioLineaEstilo.ToString()), ZoomFactor = PrecioMedioLineaTextoPct / 100f
            };
            overlay.PreviewAlphaScale = PildorasTextoPct / 100f;
            overlay.GroupScale = ResumenTextoPct / 100f;
            overlay.RightAlignLabels = PildorasDerecha;
            // The position maps to 0 to 4, in the order listed. Any other value maps to 4.
            overlay.LabelPlacement = ResumenPosicion == MCE.MpResumenPosicion.Automatica ? 0 :
                                 ResumenPosicion == MCE.MpResumenPosicion.ArribaDerecha ? 1 :
                                 ResumenPosicion == MCE.MpResumenPosicion.ArribaIzquierda ? 2 :
                                 ResumenPosicion == MCE.MpResumenPosicion.AbajoDerecha ? 3 : 4;
        }
        /// <summary>
        /// These defaults use the same RGB values as the fallbacks in ApplyOverlayStyle, so a brush
        /// that cannot be read looks like the default.
        /// </summary>
        private void OperativeStyleDefaults()
        {
            EntradaLineaColor = ColorUtil.MakeBrush(0.20f, 0.50f, 1.00f);
            StopLineaColor = ColorUtil.MakeBrush(0.95f, 0.22f, 0.22f);
            TargetLineaColor = ColorUtil.MakeBrush(0.15f, 0.80f, 0.35f);
            PromediarLineaColor = ColorUtil.MakeBrush(1.00f, 0.55f, 0.05f);
            PrecioMedioLineaColor = ColorUtil.MakeBrush(0.00f, 0.85f, 0.95f);
            EntradaLineaGrosor = StopLineaGrosor = TargetLineaGrosor = PromediarLineaGrosor = PrecioMedioLineaGrosor = 1.6;
            EntradaLineaEstilo = StopLineaEstilo = TargetLineaEstilo = PromediarLineaEstilo = PrecioMedioLineaEstilo = NinjaTrader.Gui.DashStyleHelper.DashDot;
            EntradaLineaVisible = StopLineaVisible = TargetLineaVisible = PromediarLineaVisible = PrecioMedioLineaVisible = true;
            EntradaLineaTextoPct = StopLineaTextoPct = TargetLineaTextoPct = PromediarLineaTextoPct = PrecioMedioLineaTextoPct = 100;
            PromediarPreviewColor = ColorUtil.MakeBrush(1.00f, 0.55f, 0.05f);
            PromediarPreviewGrosor = 1.3;
            PromediarPreviewEstilo = NinjaTrader.Gui.DashStyleHelper.Solid;
            PromediarPreviewVisible = true;
            BeLineaColor = ColorUtil.MakeBrush(0.75f, 0.55f, 1.00f);
            BeLineaGrosor = 1.2;
            BeLineaEstilo = NinjaTrader.Gui.DashStyleHelper.DashDotDot;
            BeLineaVisible = true;
            BeLineaTextoPct = 100;
            ResumenFondoColor = ColorUtil.MakeBrush(0.08f, 0.09f, 0.11f);
            ResumenTextoColor = ColorUtil.MakeBrush(0.95f, 0.96f, 0.97f);
            ResumenTextoPct = 100;
            PildorasTextoPct = 100;
            PildorasDerecha = false;
            ResumenPosicion = MCE.MpResumenPosicion.Automatica;
        }
        private void Command(string cmd)
        {
            Command(cmd, "");
        }
        /// <summary>
        /// Downloads and layer toggles are handled before B7Command and before the Operativa/core
        /// check, so they work while trading is off. B7Command may rewrite cmd through ref.
        /// </summary>
        private void Command(string cmd, string source)
        {
            if (cmd == "DOWNLOAD_CORESUITE_SC")
            {
                updMsg = "Descargando…";
                Action<string> fb = m => { updMsg = m; try { Print("VelneFen · " + m); } catch { } };
                SuiteOpenDownload(fb);
                return;
            }
            if (cmd.StartsWith("LAYER_", StringComparison.Ordinal))
            {
                // The text after "LAYER_" names the layer. Example: "LAYER_X" toggles "X".
                ToggleLayer(cmd.Substring(6));
                Repaint(true);
                return;
            }
            if (B7Command(ref cmd, source)) return;
            if (!Operativa || core == null) return;
            if (cmd.StartsWith(StringResources.bgG(), StringComparison.Ordinal))
            {
                SwitchAccount(cmd.Substring(8).Trim());
                return;
            }
            // MODE_DEMO is renamed before Mce2BeforeSend, so both that call and the controller see
            // only MODE_SANDBOX.
            if (cmd == "MODE_DEMO") cmd = "MODE_SANDBOX";
            Mce2BeforeSend(cmd);
            bool taken = false;
            try
            {
                // The ref taken flag makes the finally block release the lock only if it was
                // acquired. Pending events are dispatched before and after the command, and the
                // source is set just for this one command.
                Monitor.Enter(model.SyncRoot, ref taken);
                adapter.DispatchEvents();
                Controller.DefaultSource = source;
                Controller.RunCommand(cmd);
                Controller.DefaultSource = "";
                adapter.DispatchEvents();
            }
            finally { if (taken) Monitor.Exit(model.SyncRoot); }
            // The repaint happens after the lock is released.
            Repaint(true);
        }
    }
}
