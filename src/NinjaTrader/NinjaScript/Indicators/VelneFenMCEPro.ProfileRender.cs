/*
 * Draws the chart overlays for the latest SignalReport held in view with Direct2D: a horizontal
 * profile histogram anchored to the panel's right edge, with optional hot and secondary zones,
 * flow strips and labels, then price reference lines with a diamond marker, and separately a
 * sloped band for the active train plus a dashed provisional outline from provTrain. RenderHeat
 * always ends by calling RenderPoc, while RenderTrain is a separate entry point. Every brush and
 * text format made by the helpers is added to the caller's B or F list. Text, Box and Dot draw
 * only while drawPass is set, and Hit records hover regions next to most drawn items.
 */
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using Resources;
using Trading2;
using Trading3;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        /// <summary>
        /// Exits when unlicensed, inactive, with no report or with capaAnalisis off. The scale s is
        /// at least 0.9, and wmax is the widest bar allowed: with W=1000, PerfilAncho=20 and s=1,
        /// wmax=max(60,200)=200.
        /// </summary>
        private void RenderHeat(ChartControl cc, ChartScale cs, System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush> B, System.Collections.Generic.List<SharpDX.DirectWrite.TextFormat> F)
        {
            SignalReport v = view;
            if (!lastLicensed || !Activar || v == null || !capaAnalisis) return;
            float s = System.Math.Max(0.9f, uiScale);
            float x0 = ChartPanel.X, x1 = ChartPanel.X + ChartPanel.W, right = x1 - 2f * s;
            float wmax = System.Math.Max(60f * s, ChartPanel.W * PerfilAncho / 100f);
            bool hotOn = MostrarZonaCaliente && VisOn(StringResources.Vu());
            bool heatOn = MostrarHeatmap && VisOn(StringResources.VT());
            // The hot zone is colored inside the profile layer only when its shape is not Franja.
            // The separate base band is drawn when the shape enum is nonzero or the heatmap is
            // off.
            bool hotEnCapa = hotOn && ZonaCalienteForma != VelneFenLib.MCEPro.MpZonaCalienteForma.Franja;
            bool dibujoZonaBase = hotOn && ((int)ZonaCalienteForma != 0 || !heatOn);
            if (dibujoZonaBase && !double.IsNaN(v.Price) && !double.IsNaN(v.PriceAlt))
            {
                // Both prices are mapped to pixels, and the rectangle takes the smaller y as its
                // top, so the order of Price and PriceAlt does not matter; its height is at least
                // 1 px.
                float yh = cs.GetYByValue(v.PriceAlt), yl = cs.GetYByValue(v.Price);
                RenderTarget.FillRectangle(new SharpDX.RectangleF(x0, System.Math.Min(yh, yl), right - x0, System.Math.Max(1f, System.Math.Abs(yl - yh))), BrK(B, ZonaCalienteColor, 1f, 0.62f, 0.15f, 0.10f * Pct(ZonaCalienteOpacidad)));
                SharpDX.Direct2D1.SolidColorBrush bz = BrK(B, ZonaCalienteBordeColor, 1f, 0.55f, 0.15f, 0.9f * Pct(ZonaCalienteBordeOpacidad));
                LineS(new SharpDX.Vector2(x0, yh), new SharpDX.Vector2(right, yh), bz, (float)ZonaCalienteGrosor, ZonaCalienteEstilo);
                LineS(new SharpDX.Vector2(x0, yl), new SharpDX.Vector2(right, yl), bz, (float)ZonaCalienteGrosor, ZonaCalienteEstilo);
            }

            // Falls back to 0.25 when TickSize is not positive, so bucketing never divides by
            // zero.
            double tk = TickSize > 0 ? TickSize : 0.25;
            bool conVisible = heatOn && v.Levels != null && v.Levels.Count > 0;
            // The visible price span is at least 8 ticks. cerca accepts a price within 20% of that
            // span of Metric4 and is false whenever Metric4 is NaN.
            double vis = System.Math.Max(tk * 8, cs.MaxValue - cs.MinValue);
            System.Func<double, bool> cerca = pz => !double.IsNaN(v.Metric4) && System.Math.Abs(pz - v.Metric4) <= 0.2 * vis;
            if (conVisible)
            {
                // rowPx is the pixel height of one tick at the first level. agg merges ticks so
                // that each row is about 3 px or more: rowPx=1.2 gives ceil(3/1.2)=3 ticks per
                // row. The 0.05 floor caps agg at 60.
                float rowPx = System.Math.Abs(cs.GetYByValue(v.Levels[0].Open) - cs.GetYByValue(v.Levels[0].Open + tk));
                int agg = System.Math.Max(1, (int)System.Math.Ceiling(3.0 / System.Math.Max(0.05, (double)rowPx)));
                var rows = new System.Collections.Generic.SortedDictionary<long, double[]>();
                foreach (var c in v.Levels)
                {
                    // Bucket key: Open=100.5 with tk=0.25 is 402 ticks, and with agg=3 that is
                    // floor(134)=134.
                    long kk = (long)System.Math.Floor(System.Math.Round(c.Open / tk) / agg);
                    double[] r;
                    if (!rows.TryGetValue(kk, out r)) { r = new double[] { 0, 0, 0, 0 }; rows[kk] = r; }
                    // Per bucket, r[0] keeps the largest High, while r[1], r[2] and r[3] sum Low,
                    // Close and High. The sorted keys keep rows in ascending price order, which
                    // the outline below relies on.
                    r[0] = System.Math.Max(r[0], c.High); r[1] += c.Low; r[2] += c.Close; r[3] += c.High;
                }
                double mv = 0;
                foreach (var kv in rows) mv = System.Math.Max(mv, kv.Value[0]);
                // When every bucket maximum is zero nothing is drawn, which also keeps the r[0]/mv
                // division below from dividing by zero.
                if (mv > 0)
                {
                    var ks = new System.Collections.Generic.List<long>(rows.Keys);
                    float topY = float.MaxValue, botY = float.MinValue, filaHairbase = float.NaN, maxW = 0f, filaHairdlvl = float.NaN, maxV = 0f;
                    var prev = new System.Collections.Generic.List<SharpDX.Vector2>();
                    var prevH = new System.Collections.Generic.List<bool>();
                    foreach (long kk in ks)
                    {
                        double[] r = rows[kk];
                        // Bucket 134 with agg=3 and tk=0.25 spans 100.375 to 101.125, starting
                        // half a tick below its first tick. pHi maps to the smaller y, the top of
                        // the row.
                        double pLo = kk * agg * tk - tk / 2, pHi = (kk + 1) * agg * tk - tk / 2;
                        float y = cs.GetYByValue(pHi), y2 = cs.GetYByValue(pLo);
                        // A 1 px gap separates rows, except when each row is a single tick under 3
                        // px tall.
                        float h = System.Math.Max(1f, y2 - y - ((agg <= 1 && rowPx < 3f) ? 0 : 1));
                        // Rows fully outside the panel are skipped, so they add no contour point
                        // and do not affect label anchors.
                        if (y2 >= ChartPanel.Y && y <= ChartPanel.Y + ChartPanel.H)
                        {
                            if (y < topY) topY = y;
                            if (y2 > botY) botY = y2;
                            // Bar width scales linearly with r[0] relative to the largest bucket,
                            // and bars grow leftward from the right edge.
                            float w = (float)(r[0] / mv) * wmax;
                            // dentroZona means the row overlaps [Price, PriceAlt]. dentroEnergia
                            // needs overlap with [Level1, Level2] and no hot-zone overlap, so a
                            // row is never in both.
                            bool dentroZona = !double.IsNaN(v.Price) && pHi >= v.Price && pLo <= v.PriceAlt;
                            bool dentroEnergia = !dentroZona && !double.IsNaN(v.Level1) && pHi >= v.Level1 && pLo <= v.Level2;
                            SharpDX.Direct2D1.SolidColorBrush fill;
                            if (dentroZona && hotEnCapa) fill = HotFill(B, w / wmax);
                            else if (dentroEnergia && hotEnCapa && MostrarZonaSecundaria) fill = BrK(B, ZonaSecundariaColor, 1f, 0.72f, 0.3f, (0.16f + 0.3f * (w / wmax)) * Pct(ZonaCalienteOpacidad));
                            else fill = BrK(B, PerfilColor, 0.55f, 0.63f, 0.74f, (0.08f + 0.3f * (w / wmax)) * Pct(PerfilOpacidad));
                            RenderTarget.FillRectangle(new SharpDX.RectangleF(right - w, y, w, h), fill);
                            // The flow strip needs a ready report, r[1]+r[2] above half of r[3],
                            // and a bar wider than 6*s. With r[1]=6 and r[2]=4, dr=0.6 is 0.58 or
                            // more and takes FlujoCompraColor. A value of 0.42 or below takes
                            // FlujoVentaColor, and anything between is grey.
                            double tot = r[1] + r[2];
                            if (MostrarFlujoPerfil && v.IsReady && tot > 0.5 * r[3] && w > 6f * s)
                            {
                                double dr = r[1] / tot;
                                SharpDX.Direct2D1.SolidColorBrush fc = dr >= 0.58 ? BrK(B, FlujoCompraColor, 0.16f, 0.78f, 0.44f, 0.85f) : dr <= 0.42 ? BrK(B, FlujoVentaColor, 0.93f, 0.3f, 0.3f, 0.85f) : Br(B, 0.75f, 0.75f, 0.78f, 0.6f);
                                RenderTarget.FillRectangle(new SharpDX.RectangleF(right - w, y, 3f * s, h), fc);
                            }
                            // Stores the midpoint of each visible bar's left edge for the outline,
                            // with a matching zone flag at the same index.
                            prev.Add(new SharpDX.Vector2(right - w, (y + y2) / 2)); prevH.Add(dentroZona);
                            if (dentroZona)
                            {
                                // Tracks the topmost y and the widest bar among hot-zone rows,
                                // which anchor the zone label.
                                if (float.IsNaN(filaHairbase) || y < filaHairbase) filaHairbase = y;
                                if (w > maxW) maxW = w;
                            }
                            if (dentroEnergia)
                            {
                                if (float.IsNaN(filaHairdlvl) || y < filaHairdlvl) filaHairdlvl = y;
                                if (w > maxV) maxV = w;
                            }
                        }
                    }
                    SharpDX.Direct2D1.SolidColorBrush gris = BrK(B, PerfilContornoColor, 0.7f, 0.76f, 0.85f, 0.35f);
                    SharpDX.Direct2D1.SolidColorBrush alto = BrK(B, ZonaCalienteBordeColor, 1f, 0.55f, 0.15f, 0.9f * Pct(ZonaCalienteBordeOpacidad));
                    for (int i = 1; i < prev.Count; i++)
                    {
                        // A segment uses the hot-zone style only when both of its rows are in the
                        // zone and the zone is drawn in the layer; all other segments are dashed
                        // and grey.
                        bool ambas = prevH[i] && prevH[i - 1], a = ambas && hotEnCapa;
                        LineS(prev[i - 1], prev[i], a ? alto : gris, a ? (float)ZonaCalienteGrosor : (float)PerfilContornoGrosor, a ? ZonaCalienteEstilo : DashStyleHelper.Dash);
                    }

                    // tw never drops below 1, so a text percentage under 100 shrinks the font but
                    // not the label box offsets.
                    float tw = System.Math.Max(1f, Pct(ZonaCalienteTextoPct));
                    if (hotOn && ZonaCalienteEtiqueta && capaEtiquetas && !float.IsNaN(filaHairbase))
                    {
                        string rel = v.Offset == 1 ? StringResources.bFF() : v.Offset == -1 ? StringResources.bFe() : v.Offset == 0 ? StringResources.bFE() : StringResources.B();
                        // The label sits 210*s*tw left of the widest zone bar, clamped to 10 px
                        // inside the panel's left edge.
                        float tx = right - maxW - 210 * s * tw;
                        if (tx < x0 + 10) tx = x0 + 10;
                        RenderTarget.DrawText(StringResources.bFf() + rel, Tf(F, 9.5f * s * Pct(ZonaCalienteTextoPct), true), new SharpDX.RectangleF(tx, filaHairbase - 16 * s * tw, 205 * s * tw, 15 * s * tw), BrK(B, ZonaCalienteTextoColor, 1f, 0.6f, 0.2f, 0.95f));
                        Hit(tx, filaHairbase - 16 * s * tw, 205 * s * tw, 16 * s * tw, StringResources.bFG());
                    }
                    // The secondary label also needs the midpoint of Level1 and Level2 to pass
                    // cerca.
                    if (hotOn && MostrarZonaSecundaria && ZonaCalienteEtiqueta && ZonaSecundariaEtiqueta && capaEtiquetas && !float.IsNaN(filaHairdlvl) && cerca((v.Level1 + v.Level2) / 2))
                    {
                        float tx2 = right - maxV - 170 * s * tw;
                        if (tx2 < x0 + 10) tx2 = x0 + 10;
                        RenderTarget.DrawText(StringResources.bFg(), Tf(F, 8.5f * s * Pct(ZonaCalienteTextoPct), false), new SharpDX.RectangleF(tx2, filaHairdlvl - 14 * s * tw, 165 * s * tw, 13 * s * tw), BrP(B, ZonaSecundariaColor, 1f, 0.72f, 0.3f, 1f, 0.75f, 0.4f, 0.75f));
                    }
                    // Looks for a thin row, at most 15% of mv, between rows reaching at least 50%
                    // of mv within 6 rows on each side. The first and last rows are never tested.
                    // Only the first such row that is near Metric4 and on screen is labeled,
                    // because of the break.
                    for (int i = 1; i + 1 < ks.Count && MostrarLvn && capaEtiquetas; i++)
                    {
                        if (rows[ks[i]][0] > 0.15 * mv) continue;
                        double pm = 0, pp = 0;
                        for (int j = System.Math.Max(0, i - 6); j < i; j++) pm = System.Math.Max(pm, rows[ks[j]][0]);
                        for (int j = i + 1; j < System.Math.Min(ks.Count, i + 7); j++) pp = System.Math.Max(pp, rows[ks[j]][0]);
                        if (pm < 0.5 * mv || pp < 0.5 * mv) continue;
                        // Uses the bucket center without the half-tick shift used for pLo and pHi,
                        // and it scans all buckets, including off-screen ones.
                        double pr = (ks[i] + 0.5) * agg * tk;
                        if (!cerca(pr)) continue;
                        float yr = cs.GetYByValue(pr);
                        if (yr < ChartPanel.Y || yr > ChartPanel.Y + ChartPanel.H) continue;
                        RenderTarget.DrawText(StringResources.bFH(), Tf(F, 8 * s * Pct(PerfilTextoPct), false), new SharpDX.RectangleF(right - 46 * s, yr - 7 * s, 44 * s, 14 * s), Br(B, 0.75f, 0.77f, 0.8f, 0.8f));
                        Hit(right - 46 * s, yr - 7 * s, 44 * s, 14 * s, StringResources.bFh());
                        break;
                    }
                    if (MostrarLeyendaPerfil && capaEtiquetas) RenderTarget.DrawText(v.IsReady ? StringResources.bFi() : StringResources.bFI(), Tf(F, 8.5f * s * Pct(PerfilTextoPct), false), new SharpDX.RectangleF(right - wmax, ChartPanel.Y + ChartPanel.H - 50f * s, wmax, 26f * s), Br(B, 0.7f, 0.72f, 0.76f, 0.9f));
                    // The hover region covers the vertical span of the visible bars; it is skipped
                    // when no row was visible, because topY then stays at float.MaxValue.
                    if (topY < botY) Hit(right - wmax, topY, wmax, botY - topY, StringResources.bFJ() + v.Epilogue.ToLowerInvariant() + StringResources.bFj() + (v.IsReady ? StringResources.bFk() : StringResources.bFK()));
                }
            }
            // Runs whenever the early guard passed, even if the heatmap was off or empty.
            RenderPoc(cc, cs, B, F, v, s, x0, x1, right, wmax);
        }

        private void RenderPoc(ChartControl cc, ChartScale cs, System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush> B, System.Collections.Generic.List<SharpDX.DirectWrite.TextFormat> F, SignalReport v, float s, float x0, float x1, float right, float wmax)
        {
            if (!MostrarPoc || !VisOn(StringResources.Vv()) || v == null) return;
            System.Globalization.CultureInfo I = System.Globalization.CultureInfo.InvariantCulture;
            if (!v.HasPoc)
            {
                // With no POC, only a message near the bottom of the panel is shown, and nothing
                // else is drawn.
                if (capaEtiquetas && MostrarEtiquetaPoc) RenderTarget.DrawText(StringResources.bFL(), Tf(F, 9f * s * Pct(PocTextoPct), true), new SharpDX.RectangleF(right - wmax, ChartPanel.Y + ChartPanel.H - 72f * s, 240 * s, 15 * s), Br(B, 0.6f, 0.62f, 0.66f, 0.9f));
                return;
            }
            // The band between Metric2 and Metric3 spans wmax, its lines span the panel, and each
            // line label appears only within 20% of the visible span from Metric4.
            if (MostrarVaVal && v.IsAlert)
            {
                float yv1 = cs.GetYByValue(v.Metric2), yv2 = cs.GetYByValue(v.Metric3);
                SharpDX.Direct2D1.SolidColorBrush vac = BrK(B, VaColor, 0.62f, 0.70f, 0.85f, 0.35f);
                RenderTarget.FillRectangle(new SharpDX.RectangleF(right - wmax, System.Math.Min(yv1, yv2), wmax, System.Math.Abs(yv2 - yv1)), BrP(B, VaColor, 0.62f, 0.70f, 0.85f, 0.55f, 0.65f, 0.85f, 0.05f * Pct(VaRellenoOpacidad)));
                LineS(new SharpDX.Vector2(x0, yv1), new SharpDX.Vector2(right, yv1), vac, (float)VaGrosor, VaEstilo);
                LineS(new SharpDX.Vector2(x0, yv2), new SharpDX.Vector2(right, yv2), vac, (float)VaGrosor, VaEstilo);
                string vSym = v.IsUp ? StringResources.B() : StringResources.IO();
                SharpDX.DirectWrite.TextFormat vtf = Tf(F, 8f * s * Pct(PocTextoPct), false);
                // Unlike RenderHeat, this uses TickSize directly, without the 0.25 fallback.
                double vis = System.Math.Max(TickSize * 8, cs.MaxValue - cs.MinValue);
                if (capaEtiquetas && !double.IsNaN(v.Metric4) && System.Math.Abs(v.Metric2 - v.Metric4) <= 0.2 * vis) RenderTarget.DrawText(StringResources.bFl() + vSym, vtf, new SharpDX.RectangleF(right - wmax - 60 * s, yv1 - 12 * s, 58 * s, 12 * s), vac);
                if (capaEtiquetas && !double.IsNaN(v.Metric4) && System.Math.Abs(v.Metric3 - v.Metric4) <= 0.2 * vis) RenderTarget.DrawText(StringResources.bFM() + vSym, vtf, new SharpDX.RectangleF(right - wmax - 60 * s, yv2 + 1 * s, 58 * s, 12 * s), vac);
                // The hover area covers both lines plus 12 px above and 14 px below.
                Hit(right - wmax - 60 * s, System.Math.Min(yv1, yv2) - 12 * s, 58 * s, System.Math.Abs(yv2 - yv1) + 26 * s, StringResources.bFm() + (v.IsUp ? StringResources.B() : StringResources.bFN()));
            }

            if (!double.IsNaN(v.Metric5))
            {
                // A dashed line at Metric5 with a temporary stroke style that is disposed after
                // drawing; the label text is v.Lede.
                float y2 = cs.GetYByValue(v.Metric5);
                using (var s2 = new SharpDX.Direct2D1.StrokeStyle(NinjaTrader.Core.Globals.D2DFactory, new SharpDX.Direct2D1.StrokeStyleProperties { DashStyle = SharpDX.Direct2D1.DashStyle.Dash }))
                    RenderTarget.DrawLine(new SharpDX.Vector2(x0, y2), new SharpDX.Vector2(right, y2), BrK(B, Poc2Color, 0.4f, 0.85f, 0.98f, 0.3f), 1f, s2);
                if (capaEtiquetas) RenderTarget.DrawText(v.Lede, Tf(F, 8f * s * Pct(PocTextoPct), false), new SharpDX.RectangleF(right - wmax - 80 * s, y2 - 12 * s, 78 * s, 12 * s), BrK(B, Poc2Color, 0.4f, 0.85f, 0.98f, 0.5f));
            }

            float py = cs.GetYByValue(v.Coefficient);
            // The Coefficient line and marker are skipped when off the panel, after the band and
            // Metric5 line have already been drawn.
            if (py < ChartPanel.Y || py > ChartPanel.Y + ChartPanel.H) return;
            SharpDX.Direct2D1.SolidColorBrush pc = v.IsUp ? BrK(B, PocColor, 0.10f, 0.85f, 1f, 0.95f) : BrK(B, PocAproxColor, 0.55f, 0.78f, 0.88f, 0.85f);
            LineS(new SharpDX.Vector2(x0, py), new SharpDX.Vector2(right, py), pc, (float)PocGrosor, v.IsUp ? PocEstilo : PocAproxEstilo);
            float factx = right - wmax - 170f * s;
            // The marker moves to the x of the last visible bar when possible. Any exception keeps
            // the default position left of the profile.
            try { if (ChartBars != null) factx = cc.GetXByBarIndex(ChartBars, ChartBars.ToIndex); } catch { }
            float d = 5f * s;
            // A diamond with a half-diagonal of d, drawn top, right, bottom, left.
            Quad(factx, py - d, factx + d, py, factx, py + d, factx - d, py, pc);
            if (!MostrarEtiquetaPoc || !capaEtiquetas) return;
            string pl = (v.IsUp ? StringResources.In() : StringResources.bFn()) + v.Coefficient.ToString(StringResources.Bq(), I);
            SharpDX.DirectWrite.TextFormat ptf = Tf(F, 10f * s * Pct(PocTextoPct), true);
            float ptw = 170 * s;
            float ptx = factx + 10 * s;
            // The label goes right of the marker unless it would pass right-4*s. With right=1000,
            // factx=900 and s=1, 910+170 exceeds 996, so ptx=max(x0+4, 720).
            if (ptx + ptw > right - 4 * s) ptx = System.Math.Max(x0 + 4, factx - ptw - 10 * s);
            // The dark rounded backdrop is filled before the text so the text draws on top of it.
            RenderTarget.FillRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle { Rect = new SharpDX.RectangleF(ptx - 3 * s, py - 17 * s, ptw, 15 * s), RadiusX = 3 * s, RadiusY = 3 * s }, Br(B, 0.05f, 0.07f, 0.10f, 0.7f));
            RenderTarget.DrawText(pl, ptf, new SharpDX.RectangleF(ptx, py - 17 * s, ptw, 15 * s), pc);
            Hit(ptx - 3 * s, py - 17 * s, ptw, 18 * s, StringResources.bFO() + v.Epilogue.ToLowerInvariant() + StringResources.bFo() + (v.IsUp ? StringResources.B() : StringResources.bFP()));
        }

        private void RenderTrain(ChartControl cc, ChartScale cs, System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush> B, System.Collections.Generic.List<SharpDX.DirectWrite.TextFormat> F)
        {
            SignalReport v = view;
            // Needs an active train whose Upper is a number. Exits if the end time maps left of or
            // onto the start.
            if (!MostrarTren || !capaAnalisis || !lastLicensed || !Activar || v == null || v.Train == null || !v.Train.Active || double.IsNaN(v.Train.Upper)) return;
            TrainInfo t = v.Train;

            float x1 = cc.GetXByTime(t.StartedAt);
            float x2 = cc.GetXByTime(t.EndedAt);
            if (x2 <= x1) return;

            // The quad corners are (x1,Width), (x2,Upper), (x2,Lower) and (x1,Depth), giving edges
            // that can slope between start and end.
            float y1 = cs.GetYByValue(t.Width);
            float y2 = cs.GetYByValue(t.Depth);
            float b1 = cs.GetYByValue(t.Upper);
            float b2 = cs.GetYByValue(t.Lower);
            // With Sequence 0, each edge becomes horizontal at the mean of its two ends: y1=100
            // and b1=140 both become 120.
            if (t.Sequence == 0)
            {
                float mid1 = (y1 + b1) / 2f;
                float mid2 = (y2 + b2) / 2f;
                y1 = b1 = mid1;
                y2 = b2 = mid2;
            }

            float op = TrenOpacidad / 100f;
            // The Compresion state takes precedence over direction for the fill, while the edge
            // color depends only on the sign of Sequence.
            SharpDX.Direct2D1.SolidColorBrush fill = t.TrainState == VelneFenLib.MpTrainState.Compresion ? BrK(B, TrenCompresionColor, 0.97f, 0.77f, 0.20f, op) : t.Sequence > 0 ? BrK(B, TrenAlcistaColor, 0.16f, 0.78f, 0.44f, op) : t.Sequence < 0 ? BrK(B, TrenBajistaColor, 0.93f, 0.30f, 0.30f, op) : BrK(B, TrenLateralColor, 0.6f, 0.6f, 0.6f, op);
            SharpDX.Direct2D1.SolidColorBrush edge = t.Sequence > 0 ? BrK(B, TrenAlcistaColor, 0.16f, 0.78f, 0.44f, 0.55f) : t.Sequence < 0 ? BrK(B, TrenBajistaColor, 0.93f, 0.30f, 0.30f, 0.55f) : BrP(B, TrenLateralColor, 0.6f, 0.6f, 0.6f, 0.8f, 0.8f, 0.8f, 0.5f);

            Quad(x1, y1, x2, b1, x2, b2, x1, y2, fill);
            LineS(new SharpDX.Vector2(x1, y1), new SharpDX.Vector2(x2, b1), edge, (float)TrenBordeGrosor, TrenBordeEstilo);
            LineS(new SharpDX.Vector2(x1, y2), new SharpDX.Vector2(x2, b2), edge, (float)TrenBordeGrosor, TrenBordeEstilo);
            // The hover box is at least 6 px tall, so a flat band can still be hovered.
            Hit(x1, System.Math.Min(y1, b1), x2 - x1, System.Math.Max(System.Math.Max(y2, b2) - System.Math.Min(y1, b1), 6f), StringResources.bFp());

            TrainInfo pv = provTrain;
            // The provisional outline is drawn only when the warning is on, the train is retested,
            // Upper is a number and the width is positive.
            if (AvisoProvisional && pv != null && pv.IsRetested && !double.IsNaN(pv.Upper))
            {
                float px1 = cc.GetXByTime(pv.StartedAt);
                float px2 = cc.GetXByTime(pv.EndedAt);
                if (px2 > px1)
                {
                    float py1 = cs.GetYByValue(pv.Width);
                    float py2 = cs.GetYByValue(pv.Depth);
                    float pb1 = cs.GetYByValue(pv.Upper);
                    float pb2 = cs.GetYByValue(pv.Lower);
                    SharpDX.Direct2D1.SolidColorBrush pe = BrK(B, TrenProvisionalColor, 0.25f, 0.6f, 0.98f, 0.8f);
                    using (var s3 = new SharpDX.Direct2D1.StrokeStyle(NinjaTrader.Core.Globals.D2DFactory, new SharpDX.Direct2D1.StrokeStyleProperties { DashStyle = SharpDX.Direct2D1.DashStyle.Dash }))
                    {
                        RenderTarget.DrawLine(new SharpDX.Vector2(px1, py1), new SharpDX.Vector2(px2, pb1), pe, 1.2f, s3);
                        RenderTarget.DrawLine(new SharpDX.Vector2(px1, py2), new SharpDX.Vector2(px2, pb2), pe, 1.2f, s3);
                    }
                    float s = System.Math.Max(0.9f, uiScale);
                    // Uses pv.Detail when it contains the bFQ text, otherwise a fixed label. The
                    // hover box is 220*s wide against the 260*s text box.
                    string lab = pv.Detail.Contains(StringResources.bFQ()) ? pv.Detail : StringResources.bFq();
                    if (capaEtiquetas && MostrarEtiquetasTren) RenderTarget.DrawText(lab, Tf(F, 8.5f * s * Pct(EtiquetasTextoPct), true), new SharpDX.RectangleF(px2 + 6 * s, pb1 - 16 * s, 260 * s, 14 * s), pe);
                    Hit(px2 + 6 * s, pb1 - 16 * s, 220 * s, 16 * s, StringResources.bFR());
                }
            }
        }

        // 4pt path fill (Direct2D)
        private void Quad(float ax, float ay, float bx, float by, float cx, float cy, float dx, float dy, SharpDX.Direct2D1.Brush fill)
        {
            // The geometry and its sink are created and disposed on each call, and the figure is
            // closed back to the first point.
            using (var g = new SharpDX.Direct2D1.PathGeometry(NinjaTrader.Core.Globals.D2DFactory))
            {
                using (var sink = g.Open())
                {
                    sink.BeginFigure(new SharpDX.Vector2(ax, ay), SharpDX.Direct2D1.FigureBegin.Filled);
                    sink.AddLine(new SharpDX.Vector2(bx, by));
                    sink.AddLine(new SharpDX.Vector2(cx, cy));
                    sink.AddLine(new SharpDX.Vector2(dx, dy));
                    sink.EndFigure(SharpDX.Direct2D1.FigureEnd.Closed);
                    sink.Close();
                }
                RenderTarget.FillGeometry(g, fill);
            }
        }

        /// <summary>
        /// Each call creates a new brush and adds it to l before returning it.
        /// </summary>
        private SharpDX.Direct2D1.SolidColorBrush Br(System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush> l, float r, float g, float b, float a) { SharpDX.Direct2D1.SolidColorBrush x = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color4(r, g, b, a)); l.Add(x); return x; }
        /// <summary>
        /// When the resolved alpha c[3] is exactly 1, a is used unchanged; otherwise they multiply:
        /// a=0.5 with c[3]=0.4 gives 0.2.
        /// </summary>
        private SharpDX.Direct2D1.SolidColorBrush BrP(System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush> l, System.Windows.Media.Brush p, float dr, float dg, float db, float ur, float ug, float ub, float a) { float[] c = ColorUtil.ToColorArray(p, dr, dg, db, ur, ug, ub); return Br(l, c[0], c[1], c[2], c[3] == 1f ? a : a * c[3]); }
        /// <summary>
        /// Passes the same default triple as both default arguments of ColorUtil.ToColorArray.
        /// </summary>
        private SharpDX.Direct2D1.SolidColorBrush BrK(System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush> l, System.Windows.Media.Brush p, float r, float g, float b, float a) { return BrP(l, p, r, g, b, r, g, b, a); }
        /// <summary>
        /// kk is the bar's share of wmax, from 0 to 1. For the default orange, green falls from
        /// 0.62 to 0.32 and alpha rises from 0.28 to 0.75 times op: kk=0.5 gives green 0.47 and
        /// alpha 0.515*op.
        /// </summary>
        private SharpDX.Direct2D1.SolidColorBrush HotFill(System.Collections.Generic.List<SharpDX.Direct2D1.SolidColorBrush> l, float kk)
        {
            float op = Pct(ZonaCalienteOpacidad);
            if (ColorUtil.IsColorMatch(ZonaCalienteColor, 1f, 0.62f, 0.15f)) return Br(l, 1f, 0.62f - 0.3f * kk, 0.15f, (0.28f + 0.47f * kk) * op);
            float[] c = ColorUtil.ToColorArray(ZonaCalienteColor, 1f, 0.62f, 0.15f, 1f, 0.62f, 0.15f);
            return Br(l, c[0], c[1], c[2], (0.28f + 0.47f * kk) * op * c[3]);
        }
        /// <summary>
        /// Integer percent to a fraction: 100 gives 1, 35 gives 0.35.
        /// </summary>
        private static float Pct(int p) { return p / 100f; }
        private void LineS(SharpDX.Vector2 a, SharpDX.Vector2 b, SharpDX.Direct2D1.Brush br, float w, DashStyleHelper d)
        {
            SharpDX.Direct2D1.DashStyle ds;
            // When the dash name is not recognized, a solid line is drawn; otherwise a temporary
            // stroke style is made and disposed.
            if (!ColorUtil.TryParseDash(d.ToString(), out ds)) { RenderTarget.DrawLine(a, b, br, w); return; }
            using (var s = new SharpDX.Direct2D1.StrokeStyle(NinjaTrader.Core.Globals.D2DFactory, new SharpDX.Direct2D1.StrokeStyleProperties { DashStyle = ds })) RenderTarget.DrawLine(a, b, br, w, s);
        }
        private SharpDX.DirectWrite.TextFormat Tf(System.Collections.Generic.List<SharpDX.DirectWrite.TextFormat> l, float size, bool bold)
        {
            // A new text format is built on every call with word wrapping on, and it is recorded
            // in l.
            SharpDX.DirectWrite.TextFormat x = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, StringResources.atf(), bold ? SharpDX.DirectWrite.FontWeight.Bold : SharpDX.DirectWrite.FontWeight.Normal, SharpDX.DirectWrite.FontStyle.Normal, size);
            x.WordWrapping = SharpDX.DirectWrite.WordWrapping.Wrap;
            l.Add(x);
            return x;
        }
        private void Txt(string t, float x, float y, float w, float h, SharpDX.DirectWrite.TextFormat f, SharpDX.Direct2D1.Brush b) { if (drawPass && !string.IsNullOrEmpty(t)) RenderTarget.DrawText(t, f, new SharpDX.RectangleF(x, y, w, h), b); }
        /// <summary>
        /// Measures wrapped text height with a width of at least 10 and a height limit of 2000;
        /// empty or null text gives 0.
        /// </summary>
        private float TxtH(string t, SharpDX.DirectWrite.TextFormat f, float w) { if (string.IsNullOrEmpty(t)) return 0f; using (SharpDX.DirectWrite.TextLayout x = new SharpDX.DirectWrite.TextLayout(NinjaTrader.Core.Globals.DirectWriteFactory, t, f, System.Math.Max(10f, w), 2000f)) return x.Metrics.Height; }
        /// <summary>
        /// Box and Dot, like Txt, draw nothing outside the draw pass.
        /// </summary>
        private void Box(float x, float y, float w, float h, float r, SharpDX.Direct2D1.Brush b) { if (drawPass) RenderTarget.FillRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle { Rect = new SharpDX.RectangleF(x, y, w, h), RadiusX = r, RadiusY = r }, b); }
        private void Dot(float cx, float cy, float r, SharpDX.Direct2D1.Brush b) { if (drawPass) RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(cx, cy), r, r), b); }
    }
}
