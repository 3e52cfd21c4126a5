/*
 * Draws the indicator's dashboard panel on the chart for each render pass. Panel width and a scale
 * factor come from the chart panel size and the panel settings. Depending on state, it draws a
 * minimized header, a status card, or the full panel. The full panel is measured by LayoutPanel
 * with drawing off, up to three times while the scale shrinks to fit the chart height, then drawn
 * once, followed by the update area and the side panel. Every branch records uiScale, panelRight
 * and floatRect.
 */
#region Usings
using System;
using System.Collections.Generic;
using SharpDX;
using System.Windows.Threading;
using System.Windows;
using System.Xml.Serialization;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.DrawingTools;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using System.ComponentModel.DataAnnotations;
using NinjaTrader.Data;
using App.Protection;
using Resources;
using Trading3;
#endregion
#pragma warning disable CS0162
namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        #region Render (Dashboard)
        private void RenderDashboard(List<SolidColorBrush> B, List<TextFormat> F)
        {
            float alfa = PanelOpacidad / 100f;
            // Width is PanelAncho percent of the chart width, capped at 60% of the chart and
            // floored at 300; e.g. W 1000 and PanelAncho 25 give 250, which the floor raises to
            // 300.
            float panelW0 = Math.Max(300f, Math.Min(ChartPanel.W * 0.6f, ChartPanel.W * PanelAncho / 100f));
            // Scale is relative to a 340-wide layout and a PanelEscala of 90; e.g. width 300 with
            // scale 90 gives ks ≈ 0.88.
            float ks = panelW0 / 340f * PanelEscala / 90f;
            // With width 340 and PanelEscala 180, ks would be 2, so it is cut to 1.25.
            if (ks * 340f > panelW0 * 1.25f) ks = panelW0 * 1.25f / 340f;     // tope: el contenido no se hace mas grande que el panel
            // Background alpha rises with opacity, from 0.55 at 0% to 0.95 at 100%.
            SolidColorBrush cBg = (SolidColorBrush)BrK(B, PanelFondoColor, 0.07f, 0.08f, 0.10f, 0.55f + 0.40f * alfa);
            SolidColorBrush cCard = (SolidColorBrush)BrK(B, PanelTarjetaColor, 0.13f, 0.14f, 0.17f, 0.94f);
            SolidColorBrush cText = (SolidColorBrush)BrK(B, PanelTextoColor, 0.95f, 0.96f, 0.97f, 1f);
            SolidColorBrush cTextSec = (SolidColorBrush)BrK(B, PanelTextoSecundarioColor, 0.62f, 0.65f, 0.70f, 1f);
            SolidColorBrush cBorder = Br(B, 0.06f, 0.06f, 0.07f, 1f);
            SolidColorBrush cBull = (SolidColorBrush)BrK(B, PanelAlcistaColor, 0.16f, 0.78f, 0.44f, 1f);
            SolidColorBrush cBear = (SolidColorBrush)BrK(B, PanelBajistaColor, 0.93f, 0.30f, 0.30f, 1f);
            SolidColorBrush cWait = (SolidColorBrush)BrK(B, PanelEsperarColor, 0.97f, 0.77f, 0.20f, 1f);
            SolidColorBrush cOrange = (SolidColorBrush)BrK(B, PanelNaranjaColor, 0.98f, 0.55f, 0.18f, 1f);
            SolidColorBrush cAccent = (SolidColorBrush)BrK(B, PanelAcentoColor, 0.25f, 0.60f, 0.98f, 1f);
            SolidColorBrush cDim = Br(B, 0.45f, 0.47f, 0.52f, 1f);
            SolidColorBrush cTrackBg = Br(B, 0.24f, 0.25f, 0.29f, 1f);
            SolidColorBrush cPhase = Br(B, 0.65f, 0.45f, 0.95f, 1f);
            // Picks a color from the sign of a direction value: positive bullish, negative
            // bearish, zero the wait color.
            Func<int, SolidColorBrush> trendBrush = (d) => { if (d > 0) return cBull; if (d < 0) return cBear; return cWait; };
            // Every branch below reads this one report reference.
            SignalReport v = view;
            float left = ChartPanel.X + 10f * ks + panOffX;
            // The vertical start also adds the level that ChartRegistry returns for this chart
            // control.
            float top = ChartPanel.Y + 10f * ks + panOffY + ChartRegistry.GetLevel(ChartControl);
            // Clamping keeps at least 80·ks of width and 40·ks of height inside the chart panel,
            // so pan offsets cannot push the panel off screen.
            left = Math.Max((float)ChartPanel.X, Math.Min(left, ChartPanel.X + ChartPanel.W - 80f * ks));
            top = Math.Max((float)ChartPanel.Y, Math.Min(top, ChartPanel.Y + ChartPanel.H - 40f * ks));
            // The minimized header needs a report, a license and the indicator active; otherwise
            // the status card below handles the case.
            if (panelMin && v != null && lastLicensed && Activar)
            {
                uiScale = ks; drawPass = true; panelRight = left + panelW0;
                TextFormat fTiny3 = Tf(F, 11f * ks, true);
                VelneFenLib.MpExec eMinExec = v.ExecState;
                // The header glows only on a confirmed long or short; ExecDepth's sign picks
                // bullish or bearish.
                bool eMinGlow = eMinExec == VelneFenLib.MpExec.LongConfirmado || eMinExec == VelneFenLib.MpExec.ShortConfirmado;
                Box(left, top, panelW0, 30f * ks, 10f * ks, eMinGlow ? (v.ExecDepth > 0 ? cBull : cBear) : cBg);
                Txt((versionEnPanelOperativa ? StringResources.NZ() : PanelHead()) + ((string)"    ") + (eMinGlow ? (v.ExecDepth > 0 ? (string)"▲ EXEC LONG" : (string)"▼ EXEC SHORT") : (string)"▸ OPERATIVO") + v.Caption, left + 10f * ks, top + 7f * ks, panelW0 - 70f * ks, 18f * ks, fTiny3, cText);
                PanelButtons(left, top, panelW0, ks, F, B, cTextSec);
                DrawUpdate(left, top + 34f * ks, panelW0, ks, F, B);
                // The hit rectangle adds the update button's height only when that button has a
                // width.
                floatRect = new SharpDX.RectangleF(left, top, panelW0, 30f * ks + (btnUpdR.Width > 0 ? btnUpdR.Height + 4f * ks : 0f)); return;
            }
            if (!lastLicensed || !Activar || v == null)
            {
                uiScale = ks; panelRight = left + panelW0; drawPass = true;
                // The license message wins over the disabled message, and loading shows only when
                // the report is still null.
                string msg = !lastLicensed ? LicensePanelText() : !Activar ? ((string)"🔴 DESACTIVADO") : ((string)"⏳ CARGANDO...");
                TextFormat fTiny2 = Tf(F, 10f * ks, true);
                TextFormat fSmall3 = Tf(F, 11f * ks, true);
                Box(left, top, panelW0, 64f * ks, 10f * ks, cBg);
                Txt((string)"JaldaRel para Trading Pro", left + 12f * ks, top + 8f * ks, panelW0 - 24f * ks, 16f * ks, fTiny2, cTextSec);
                Txt(msg, left + 12f * ks, top + 26f * ks, panelW0 - 24f * ks, 30f * ks, fSmall3, !lastLicensed ? cBear : cText);
                DrawUpdate(left, top + 68f * ks, panelW0, ks, F, B);
                floatRect = new SharpDX.RectangleF(left, top, panelW0, 64f * ks + (btnUpdR.Width > 0 ? btnUpdR.Height + 4f * ks : 0f)); return;
            }
            // Auto-fit: medir a tamano natural y, si excede el limite, reducir y remedir
            for (int km = 0; km < 3; km++)
            {
                float hl = LayoutPanel(v, B, F, ks, panelW0, left, top, false, cBg, cCard, cText, cTextSec, cBorder,
                    cBull, cBear, cWait, cOrange, cAccent, cDim, cTrackBg, cPhase, trendBrush);
                float kaux = ChartPanel.H - 60f * ks;  // tope = altura del panel
                // The fit limit itself shrinks with ks; e.g. hl 900, limit 600 and ks 1 give 0.67,
                // which is raised to the 0.70 floor, ending the loop.
                if (hl <= kaux || ks <= 0.70f) break;
                ks = Math.Max(0.70f, ks * kaux / hl);
            }
            uiScale = ks; panelRight = left + panelW0;
            // This second call passes true to draw with the final scale.
            LayoutPanel(v, B, F, ks, panelW0, left, top, true, cBg, cCard, cText, cTextSec, cBorder,
                cBull, cBear, cWait, cOrange, cAccent, cDim, cTrackBg, cPhase, trendBrush);
            DrawUpdate(left, top + panelH + 4f * ks, panelW0, ks, F, B);
            floatRect = new SharpDX.RectangleF(left, top, panelW0, panelH + (btnUpdR.Width > 0 ? btnUpdR.Height + 4f * ks : 0f));
            // The side panel is drawn last, with the same final scale as the main panel.
            RenderSide(v, B, F, ks, cBg, cText, cTextSec, cBull, cBear, cWait, cDim, cTrackBg, trendBrush);
        }
        #endregion
    }
}
#pragma warning restore CS0162
