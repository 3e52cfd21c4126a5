/*
 * Paints the summary cards and their header buttons on the chart with SharpDX and dispatches
 * clicks on them. DrawBlock draws one card with a title, two header buttons and, unless the card
 * is minimized, its B7Row rows. RenderB7Summary draws a similar button pair beside
 * overlay.LastPanelBounds, or a lone restorer button when the box is minimized and a position or
 * plan exists. Buttons are registered through B7Hit2 under command strings, and B7Down hit-tests
 * b7Hits to pass the matching command to B7Box.
 */
#region Using declarations

using System;
using System.Collections.Generic;
using System.Windows.Controls;

using NinjaTrader.Cbi;
using SharpDX;
using SharpDX.DirectWrite;
using VelneFenLib.MCEPro;
using Overlays;
using Trading2;
using Resources;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro
    {
        private void DrawBlock(string id, List<B7Row> rows, MpBoxState st, float x, float y, float W, float h, float head, float rowH, float s)
        {
            // Background alpha is CuadrosOpacidad / 100 with a floor of 0.3. For example, 30 %
            // gives 0.3 and 85 % gives 0.85.
            float alpha = Math.Max(0.3f, CuadrosOpacidad / 100f);
            B7Fill(x, y, W, h, 8 * s, GetSolidBrush(0.07f, 0.08f, 0.10f, alpha));
            var ft = GetTextFormat(10f * s, true);
            B7Text(BoxStateStore.Localize(id), x + 10 * s, y + 4 * s, W - 70 * s, 16 * s, ft, GetSolidBrush(CMuted, 1f));
            // The buttons start 50·s in from the right edge, each 20·s wide and 24·s apart, so the
            // second one ends 6·s before the card edge. With s = 1 and W = 300 they span
            // x+250..270 and x+274..294.
            float bxx = x + W - 50 * s, byy = y + 3 * s;
            var bg = GetSolidBrush(0.22f, 0.23f, 0.27f, 1f);
            var fb = GetTextFormat(11f * s, true); fb.TextAlignment = TextAlignment.Center;
            B7Fill(bxx, byy, 20 * s, 16 * s, 4 * s, bg);
            B7Text(st == MpBoxState.Minimizado ? StringResources.HK() : StringResources.dr(), bxx, byy - 1 * s, 20 * s, 16 * s, fb, GetSolidBrush(CMuted, 1f));
            B7Hit2(bxx, byy, 20 * s, 16 * s, id + StringResources.bHV());
            fb = GetTextFormat(11f * s, true); fb.TextAlignment = TextAlignment.Center;
            B7Fill(bxx + 24 * s, byy, 20 * s, 16 * s, 4 * s, bg);
            B7Text(StringResources.kJ(), bxx + 24 * s, byy - 1 * s, 20 * s, 16 * s, fb, GetSolidBrush(CMuted, 1f));
            B7Hit2(bxx + 24 * s, byy, 20 * s, 16 * s, id + StringResources.bHv());
            // The card rectangle goes into b7Rects before the minimized return, so a minimized
            // card still records its full height h.
            b7Rects.Add(new WeightedRect(x, y, W, h));
            if (st == MpBoxState.Minimizado) return;

            float cy = y + head;
            foreach (var row in rows)
            {
                if (row.Head)
                    RenderTarget.DrawLine(new Vector2(x + 8 * s, cy + 1), new Vector2(x + W - 8 * s, cy + 1), GetSolidBrush(CGray, 0.5f), 1f);
                var fl = GetTextFormat((row.Head ? 9.5f : 9f) * s, row.Bold);
                B7Text(row.LeftText, x + 10 * s, cy + 1 * s, W - 20 * s, rowH, fl, GetSolidBrush(row.LeftColors ?? CWhite, 1f));
                if (row.RightText.Length > 0)
                {
                    var fr = GetTextFormat(9f * s, row.Bold); fr.TextAlignment = TextAlignment.Trailing;
                    B7Text(row.RightText, x + 10 * s, cy + 1 * s, W - 20 * s, rowH, fr, GetSolidBrush(row.RightColors ?? CWhite, 1f));
                }
                cy += rowH;
            }
        }

        private void RenderB7Summary()
        {
            if (overlay == null || RenderTarget == null || ChartPanel == null || !MostrarResumen || !layers.Flag0) return;
            // The UI scale is EscalaUI floored at 0.90; for example, 0.75 draws at 0.90.
            float s6 = (float)Math.Max(0.90, EscalaUI);
            var st = prefs.Boxes.GetState(StringResources.Tz());
            var lr = overlay.LastPanelBounds;
            if (st != MpBoxState.Abierto || lr.Width <= 0)
            {
                if (st == MpBoxState.Minimizado)              // no live block: explicit restorer
                {
                    bool any = false;
                    // any is true only when core exists and either holds a position or the model
                    // has a current plan, read under model.SyncRoot. Any exception leaves it
                    // false, and then no restorer is drawn.
                    try { lock (model.SyncRoot) any = core != null && (core.Position != null || model.CurrentPlan != null); }
                    catch { }
                    if (any)
                    {
                        float bw = 92 * s6, bh = 18 * s6;
                        // The restorer right-aligns with the last open card saved in b7LastCard.
                        // Until one has been seen, it sits 120·s6 in from the panel's right edge
                        // and 40·s6 below its top.
                        float bx = b7LastCard.Width > 0 ? b7LastCard.X + b7LastCard.Width - bw : ChartPanel.X + ChartPanel.W - bw - 120 * s6;
                        float by = b7LastCard.Width > 0 ? b7LastCard.Y : ChartPanel.Y + 40 * s6;
                        B7Fill(bx, by, bw, bh, 4 * s6, GetSolidBrush(0.08f, 0.09f, 0.11f, 0.92f));
                        var f = GetTextFormat(9.5f * s6, true); f.TextAlignment = TextAlignment.Center;
                        B7Text(StringResources.bHX(), bx, by + 1 * s6, bw, bh, f, GetSolidBrush(CYellow, 1f));
                        B7Hit2(bx, by, bw, bh, StringResources.bHx());
                    }
                }
                return;
            }
            b7LastCard = lr;
            // The pair ends 2·s6 short of the card's right edge (46 in, 20 wide, 24 apart) and
            // normally sits 17·s6 above the card.
            float bxx = lr.X + lr.Width - 46 * s6, byy = lr.Y - 17 * s6;
            if (byy < ChartPanel.Y) byy = lr.Y + lr.Height + 2 * s6;   // no room above: just below their anchor card
            var bg = GetSolidBrush(0.22f, 0.23f, 0.27f, 0.95f);
            var fs = GetTextFormat(10.5f * s6, true);
            fs.TextAlignment = TextAlignment.Center;
            B7Fill(bxx, byy, 20 * s6, 15 * s6, 3 * s6, bg); B7Text(StringResources.dr(), bxx, byy - 1 * s6, 20 * s6, 15 * s6, fs, GetSolidBrush(CMuted, 1f)); B7Hit2(bxx, byy, 20 * s6, 15 * s6, StringResources.bHW());
            fs = GetTextFormat(10.5f * s6, true); fs.TextAlignment = TextAlignment.Center;
            B7Fill(bxx + 24 * s6, byy, 20 * s6, 15 * s6, 3 * s6, bg);
            B7Text(StringResources.kJ(), bxx + 24 * s6, byy - 1 * s6, 20 * s6, 15 * s6, fs, GetSolidBrush(CMuted, 1f));
            B7Hit2(bxx + 24 * s6, byy, 20 * s6, 15 * s6, StringResources.bHw());
        }

        /// <summary>
        /// Scans b7Hits from the end, so a later-registered hit wins where areas overlap, and edges
        /// count as inside. Only the first match is dispatched. False means nothing was hit or
        /// b7Hits is null.
        /// </summary>
        private bool B7Down(float x, float y)
        {
            var hs = b7Hits; if (hs == null) return false;
            for (int i = hs.Count - 1; i >= 0; i--)
            {
                var r = hs[i].Bounds;
                if (x >= r.X && x <= r.X + r.Width && y >= r.Y && y <= r.Y + r.Height)
                {
                    B7Box(hs[i].Cmd);
                    return true;
                }
            }
            return false;
        }
    }
}
