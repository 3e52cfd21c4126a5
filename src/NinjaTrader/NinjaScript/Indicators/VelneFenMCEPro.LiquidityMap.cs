/*
 * Draws a liquidity map over the right side of the price chart and builds the context rows of the
 * MCE panel. RenderCtx2Map reads three snapshots (executed profile, depth events, zone signals)
 * together under m2Lock, then paints executed volume bars, resting depth bars and reference lines.
 * Mce2BeforeSend checks a manual order command with the decision engine and stores a note plus its
 * time in m2SendNote and m2SendUtc; Mce2VistaSections shows that note for five minutes.
 * Mce2VistaSections fills a ScanReportBuilder in a fixed order from the current view, the engine's
 * last snapshot and the nearest live zone. The properties at the end are the user settings for the
 * map and the session layer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Globalization;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using VelneFenLib;
using VelneFenLib.Auto;
using Analysis;
using AccountClassifier = global::Analysis.AccountClassifier;
using SessionRow = global::Indicators.SessionRow;
using App.Protection;
using App.Trading.Zones;
using Indicators;
using Licensing2;
using Overlays;
using Resources;
using Trading2;
using Trading3;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro : Indicator
    {
        #region Mapa sobre el precio
        /// <summary>
        /// The map is a column of width ancho whose right edge is B7RightEdge. A vertical axis at
        /// x0 + half splits it: buy bars grow left from the axis and sell bars grow right. Every
        /// size is multiplied by the scale factor f.
        /// </summary>
        private void RenderCtx2Map(NinjaTrader.Gui.Chart.ChartControl cc, NinjaTrader.Gui.Chart.ChartScale cs)
        {
            // Returns without drawing when the render target, the panel or the engine is missing,
            // or when Activar is off.
            if (RenderTarget == null || ChartPanel == null || liquidityEngine == null || !Activar) return;
            // With all three layers switched off there is nothing to draw.
            if (!ShowExecutedZones && !ShowRestingLiquidity && !ShowLiquidityRefs) return;
            ProfileSnapshot ex;
            List<DepthEvent> dp;
            List<ZoneSignal> zs;
            // The three references are read together under the lock so they form one consistent
            // set. Drawing then uses these locals outside the lock.
            lock (m2Lock) { ex = m2Exec; dp = m2Depth; zs = m2Zones; }
            try
            {
                // The scale factor has a floor of 0.9, so the map never drops below 90% of its
                // base size.
                float f = Math.Max(0.9f, uiScale);
                float rightX = B7RightEdge(f);
                float top = (float)ChartPanel.Y;
                float bot = top + (float)ChartPanel.H;
                // MapaAnchoPct is clamped to 4..30 percent of the panel width, with a floor of
                // 70*f pixels. Example: a 1000 px panel at f = 1 and 10% gives 100 px; 5% gives
                // 50, which is raised to 70 px.
                float ancho = Math.Max(70f * f, (float)ChartPanel.W * Math.Max(4, Math.Min(30, MapaAnchoPct)) / 100f);
                float x0 = rightX - ancho;
                float half = ancho / 2f;
                // These RGBA arrays are reused for every buy element (vv), sell element (cc2) and
                // neutral element (gris) below.
                float[] vv = { 0.30f, 0.72f, 0.80f, 1f };   // compra
                float[] cc2 = { 0.92f, 0.42f, 0.55f, 1f };  // venta
                float[] gris = { 0.75f, 0.75f, 0.78f, 1f };
                SharpDX.DirectWrite.TextFormat fTiny = GetTextFormat(8.5f * f, false);
                SharpDX.DirectWrite.TextFormat fVol = GetTextFormat(9f * f, true);
                // The header row starts 4*f below the panel top. Later checks skip anything drawn
                // above top + 16*f so it cannot cover the header.
                float y0 = top + 4f * f;

                // The summary starts empty. When executed zones are on, it either reports a
                // missing profile or names the slow and fast windows and appends the status only
                // when no profile is built yet.
                string resumen = StringResources.B();
                if (ShowExecutedZones)
                    resumen = ex == null ? StringResources.bkj()
                        : StringResources.bki() + liquidityEngine.Options.SlowWindow + StringResources.bkJ() + liquidityEngine.Options.FastWindow + StringResources.df()
                          + (ex.HasProfile ? StringResources.B() : StringResources.a() + ex.Status);
                // The resting-liquidity part gets a separator only when the summary already has
                // text, so the header never starts with a separator.
                if (ShowRestingLiquidity)
                    resumen += (resumen.Length > 0 ? StringResources.bkK() : StringResources.B())
                               + (dp.Count > 0
                                  ? StringResources.bkL() + liquidityEngine.ProfileState.Count + StringResources.bkl()
                                  : StringResources.bkk());
                // Dark translucent band behind the header text so it stays readable over price
                // bars.
                B7Fill(x0 - 2f * f, y0 - 1f * f, ancho + 2f * f, 13f * f, 3f * f, GetSolidBrush(0.08f, 0.09f, 0.11f, 0.75f));
                B7Text(resumen, x0, y0, ancho, 13f * f, fTiny, GetSolidBrush(gris, 0.9f));

                // Caras ejecutadas (sólo lo ya confirmado).
                if (ShowExecutedZones && ex != null && ex.Levels.Count > 0)
                {
                    // mx is the largest buy or sell volume over all levels. Bar widths are scaled
                    // against it, so the biggest bar fills half minus 4*f pixels.
                    double mx = 0;
                    foreach (DepthLevel z in ex.Levels) mx = Math.Max(mx, Math.Max(z.BuyVolume, z.SellVolume));
                    // If every volume is zero, the bars are skipped so the width formula never
                    // divides by zero.
                    if (mx > 0)
                    {
                        RenderTarget.DrawLine(new SharpDX.Vector2(x0 + half, top + 18f * f),
                                              new SharpDX.Vector2(x0 + half, bot), GetSolidBrush(gris, 0.25f), 1f);
                        foreach (DepthLevel z in ex.Levels)
                        {
                            // The top edge is PriceHigh plus one tick step so the bar covers the
                            // whole top price row. Chart Y grows downward, so yTop is above yBot.
                            // Example: a level from 100.00 to 100.50 with a 0.25 step spans 100.00
                            // up to 100.75.
                            float yTop = cs.GetYByValue(z.PriceHigh + liquidityEngine.TickGauge.Step);
                            float yBot = cs.GetYByValue(z.PriceLow);
                            // Skips levels that lie entirely below the panel or under the header
                            // band.
                            if (yBot < top + 16f * f || yTop > bot) continue;
                            // The bar is at least 1.5 px tall and leaves a 1 px gap so adjacent
                            // levels stay separate.
                            float hh = Math.Max(1.5f, yBot - yTop - 1f);
                            if (z.BuyVolume > 0)
                            {
                                // Example: BuyVolume 50, mx 200, half 50 and f 1 give w = 0.25 *
                                // 46 = 11.5 px, drawn to the left of the axis.
                                float w = (float)(z.BuyVolume / mx) * (half - 4f * f);
                                RenderTarget.FillRectangle(new SharpDX.RectangleF(x0 + half - w, yTop, w, hh),
                                    GetSolidBrush(vv, z.BuySignal ? 0.85f : 0.30f));
                                // The volume number appears only on signal levels at least 8*f
                                // tall, so text never spills over thin bars.
                                if (z.BuySignal && hh >= 8f * f)
                                    B7Text(z.BuyVolume.ToString(StringResources.BR(), CultureInfo.InvariantCulture), x0 + 2f * f, yTop - 1f, half, hh + 2f, fVol, GetSolidBrush(vv, 1f));
                            }
                            if (z.SellVolume > 0)
                            {
                                // The sell bar starts at the axis and extends right, using the
                                // same scale as the buy side.
                                float w = (float)(z.SellVolume / mx) * (half - 4f * f);
                                RenderTarget.FillRectangle(new SharpDX.RectangleF(x0 + half, yTop, w, hh),
                                    GetSolidBrush(cc2, z.SellSignal ? 0.85f : 0.30f));
                                if (z.SellSignal && hh >= 8f * f)
                                    B7Text(z.SellVolume.ToString(StringResources.BR(), CultureInfo.InvariantCulture), x0 + half + w + 2f * f, yTop - 1f, half, hh + 2f, fVol, GetSolidBrush(cc2, 1f));
                            }
                        }
                    }
                }

                // Liquidez pendiente (nivel 2): barra por nivel, ancho = tamaño actual.
                if (ShowRestingLiquidity && dp.Count > 0)
                {
                    // maxV starts at 1, so normalising never divides by zero even when every size
                    // is 0.
                    long maxV = 1;
                    foreach (DepthEvent p in dp) maxV = Math.Max(maxV, p.Size);
                    foreach (DepthEvent p in dp)
                    {
                        float y = cs.GetYByValue(p.Price);
                        if (y < top + 16f * f || y > bot) continue;
                        // Width is proportional to size, with a 4*f minimum so small resting
                        // orders stay visible. Example: size 10 against maxV 40 with half 50 at f
                        // 1 gives 11.5 px.
                        float w = Math.Max(4f * f, (float)p.Size / maxV * (half - 4f * f));
                        // This evaluates to 6*f for any positive f, so every depth bar has the
                        // same height, centred on its price.
                        float hgt = Math.Max(3f * f, 6f * f);
                        // Events with Side > 0 go left in the buy colour; every other side goes
                        // right in the sell colour.
                        float x = p.Side > 0 ? x0 + half - w : x0 + half;
                        // Large events get full opacity and a thicker dash-dot outline; the rest
                        // use opacity 0.70 and a 1 px outline.
                        B7Rect(x, y - hgt / 2f, w, hgt, GetSolidBrush(p.Side > 0 ? vv : cc2, p.IsLarge ? 1f : 0.70f),
                               p.IsLarge ? 1.6f * f : 1f, DashStyleHelper.DashDot);
                    }
                }

                // Referencias de liquidez en el precio (línea + etiqueta).
                if (ShowLiquidityRefs && zs != null)
                {
                    foreach (ZoneSignal z in zs)
                    {
                        // Only live zones whose Timeframe carries the reference prefix are drawn.
                        // They are placed at the midpoint of Bottom and Top.
                        if (!z.Timeframe.StartsWith(StringResources.Bbj()) || !z.Live) continue;
                        float y = cs.GetYByValue((z.Bottom + z.Top) / 2d);
                        if (y < top + 16f * f || y > bot) continue;
                        // The reference line runs from the panel's left edge to 4*f short of the
                        // map, so it never crosses the bars.
                        B7Line(ChartPanel.X, y, x0 - 4f * f, y, GetSolidBrush(gris, 0.35f), 1f, DashStyleHelper.Solid);
                        // The label is placed 190*f to the left of the map and sits just above its
                        // line.
                        B7Text(StringResources.bkM() + Mce2RefName(z.Timeframe), x0 - 190f * f, y - 12f * f, 186f * f,
                               11f * f, fTiny, GetSolidBrush(gris, 0.75f));
                    }
                }
            }
            catch (Exception ex2) { if (m2Errors < 3) Mce2Fail(StringResources.vn(), ex2); }
        }

        /// <summary>
        /// Four fixed origins map to fixed labels. Any other origin has the reference prefix
        /// removed and is lower-cased. Both the map labels and the nearest-liquidity row use this
        /// mapping.
        /// </summary>
        private static string Mce2RefName(string origin)
        {
            if (origin == StringResources.bkm()) return StringResources.bko();
            if (origin == StringResources.bkN()) return StringResources.bkP();
            if (origin == StringResources.bkn()) return StringResources.bkp();
            if (origin == StringResources.bkO()) return StringResources.bkQ();
            return origin.Replace(StringResources.Bbj(), StringResources.B()).ToLowerInvariant();
        }

        #endregion

        #region Ficha manual antes del envío

        /// <summary>
        /// Acts only on commands that start with one of two prefixes or equal one of three fixed
        /// values; all other commands return with no effect. Exceptions are caught and reported, so
        /// an error here never reaches the caller.
        /// </summary>
        private void Mce2BeforeSend(string cmd)
        {
            try
            {
                if (liquidityEngine == null || string.IsNullOrEmpty(cmd)) return;
                if (!cmd.StartsWith(StringResources.bkq(), StringComparison.Ordinal)
                    && cmd != StringResources.bAk() && cmd != StringResources.bAf()
                    && !cmd.StartsWith(StringResources.bkR(), StringComparison.Ordinal)
                    && cmd != StringResources.bAT()) return;
                // The view is read once into a local so every later step works on the same report.
                SignalReport v = view;
                // When there is no marker, an empty Rule stands in, so the later steps need no
                // null checks.
                Rule cd = v != null && v.Marker != null ? v.Marker : new Rule();
                // Two specific commands force the side to +1 or -1. Any other accepted command
                // takes its side from the marker's EntryMode, and a side of 0 ends the method.
                int side = (cmd == StringResources.bAi() ? +1 : (cmd == StringResources.bAJ() ? -1 : cd.EntryMode));
                if (side == 0) return;
                // The pattern id is used only when the marker has a pattern and its entry mode
                // matches the side; otherwise the default id applies.
                string id = (cd.Pattern.Length > 0 && cd.EntryMode == side) ? Mce2IdOfName(cd.Pattern) : StringResources.asZ();
                // The check uses the last price and NaN for the other two prices; a null result
                // ends the method without storing a note.
                DecisionRecord s = Mce2CheckBeforeSend(id, side, lastPx, double.NaN, double.NaN);
                if (s == null) return;
                EntryPolicy pol = Mce2RuleOf(id);
                // This timestamp starts the five-minute window in which Mce2VistaSections shows
                // the note.
                m2SendUtc = DateTime.UtcNow;
                m2SendNote = (side > 0 ? StringResources.wP() : StringResources.wo()) + StringResources.bkr() + id + StringResources.bkS()
                    + s.DecisionText
                    + (s.ReasonCodes.Count > 0 ? StringResources.aM() + s.TopReasons() + StringResources.aN() : StringResources.B())
                    + (pol.Filters ? StringResources.a() + pol.Describe() : StringResources.bks()) + StringResources.bkT();
                // The note is printed to the output only when the decision is not ENTRAR and
                // auto-entry is off.
                if (s.Decision != ScCtx2Dec.ENTRAR && !s.AutoEnter) Print(StringResources.bkt() + m2SendNote);
                // Bitácora forense (solo en tiempo real).
                if (State == State.Realtime)
                {
                    // CreateDirectory does nothing when the folder already exists, so this runs
                    // safely on every send.
                    string dir = Path.Combine(Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.beZ(), StringResources.BAL());
                    System.IO.Directory.CreateDirectory(dir);
                    StringBuilder nm = new StringBuilder();
                    string inst = Instrument != null ? Instrument.FullName : StringResources.CF();
                    // Any character other than a letter, digit, '-' or '_' becomes '_' so the
                    // instrument name works as a file name. Example: "AB C/1" becomes "AB_C_1".
                    foreach (char ch in inst) nm.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
                    // Appends one row per send: the decision row, the engine options, the raw
                    // command and the normalised account name, joined by one separator.
                    Utf8FileHelper.AppendLine(Path.Combine(dir, StringResources.bkU() + nm + StringResources.aVC()), StringResources.bku(),
                        s.ToRow() + StringResources.Bp() + liquidityEngine.Options.Describe() + StringResources.Bp() + cmd + StringResources.Bp() + SymbolRules.Normalize(acctName));
                }
            }
            catch (Exception ex) { Mce2Fail(StringResources.bkI(), ex); }
        }
        #endregion

        #region Sección CONTEXTO y warnings del panel del MCE
        /// <summary>
        /// Sections and rows are added in a fixed order. The third argument of each AddLine is an
        /// integer level chosen per row from the state it reports.
        /// </summary>
        private void Mce2VistaSections(ScanReportBuilder b, OverlayLabels v)
        {
            if (b == null || v == null) return;
            try
            {
                CultureInfo ci = CultureInfo.InvariantCulture;
                SignalReport u = view;
                // The snapshot is null when there is no engine; every row that reads it checks s
                // first.
                SessionRow s = liquidityEngine != null ? liquidityEngine.LastSnapshot : null;
                Rule cd = u != null && u.Marker != null ? u.Marker : new Rule();
                // The account counts as a test account when its name is empty or its code
                // classifies as a test code.
                bool isM = acctName.Length == 0 || AccountClassifier.IsTestCode(acctName);
                Instrument chartInst = MainInstr();
                // overOther is true only when OwnerText is non-empty and differs from both
                // sentinel values.
                bool overOther = v.OwnerText != StringResources.bac() && v.OwnerText != StringResources.Ba() && v.OwnerText.Length > 0;

                // Warnings propios
                string cWarn = StringResources.B();
                bool showWarn = false;
                // Without a snapshot, the warning is shown only when there is also no view.
                if (s == null)
                {
                    showWarn = u == null;
                    cWarn = u == null ? StringResources.bkV() : StringResources.B();
                }
                else
                {
                    // Both price sources are checked. Each unusable one appends its name, status
                    // and, if present, its detail to the warning.
                    DataSource[] bloqueantes = { s.NqPriceSource, s.EsPriceSource };
                    foreach (DataSource ca in bloqueantes)
                        if (!ca.Usable)
                            cWarn += (cWarn.Length > 0 ? StringResources.a() : StringResources.B())
                                + ca.Name + StringResources.LP() + ca.StatusText()
                                + (ca.Detail.Length > 0 ? StringResources.aM() + ca.Detail + StringResources.aN() : StringResources.B());
                }

                // Regla efectiva + fila "por qué"
                string id = cd.Pattern.Length > 0 ? Mce2IdOfName(cd.Pattern) : StringResources.asZ();
                EntryPolicy pol = Mce2RuleOf(id);
                DecisionRecord curP = null;
                // A decision is computed only when there is a snapshot and the marker has a
                // non-zero entry mode; the three price arguments are NaN.
                if (s != null && cd.EntryMode != 0) curP = DecisionEngine.Decide(pol, s, cd.EntryMode, StringResources.BGf(), double.NaN, double.NaN, double.NaN);
                // When the policy filters and the decision is to wait for data, its top reasons
                // replace the warning text and force the warning on.
                if (curP != null && pol.Filters && curP.Decision == ScCtx2Dec.ESPERAR_DATOS)
                { showWarn = true; cWarn = curP.TopReasons(); }

                // Construcción (orden fijo)
                b.AddSection(StringResources.bkv());
                // With no core, a fixed text is shown at level 0. Otherwise the account label, or
                // the normalised account name, is shown at level 4.
                b.AddLine(StringResources.tC(), core == null ? StringResources.bkW()
                    : (v.AccountLabel.Length > 0 ? v.AccountLabel : SymbolRules.Normalize(acctName)), core == null ? 0 : 4);
                b.AddLine(StringResources.bkw(), core == null ? StringResources.It() : (isM ? StringResources.BQG() : StringResources.aCN()), core == null ? 0 : (isM ? 4 : 3));
                b.AddLine(StringResources.BBC(), (chartInst != null ? chartInst.FullName : StringResources.Ce())
                    + (liquidityEngine != null ? StringResources.a() + m2EsName : StringResources.B()), 0);
                b.AddLine(StringResources.BoY(), (chartInst != null ? chartInst.FullName : StringResources.Ce())
                    + (otherFull.Length > 0 ? StringResources.bkX() + otherFull + StringResources.aN() : StringResources.B()), 0);
                b.AddLine(StringResources.aTJ(), (v.VersionText.Length > 0 ? v.VersionText : StringResources.Zw()) + StringResources.bkx()
                    + (core == null ? StringResources.bky() : StringResources.bkY()), 0);
                b.AddLine(StringResources.tF(), v.OwnerText + (overOther && v.OwnerDetail.Length > 0 && v.OwnerDetail != StringResources.Ba()
                    ? StringResources.a() + v.OwnerDetail : StringResources.B()), overOther ? 4 : 0);
                b.AddLine(StringResources.bkZ(), v.WarningFlag ? StringResources.bkz() : StringResources.kp(), v.WarningFlag ? 2 : 0);
                b.AddLine(StringResources.ayc(), overOther
                    ? StringResources.aYq() + v.OtherName
                      + (v.HasOtherDetail ? StringResources.Mq() + v.OtherDetail : StringResources.B())
                      + (v.OtherFlagA ? StringResources.bLA() : StringResources.B())
                      + (v.OtherFlagB ? StringResources.bLa() : StringResources.B())
                    : StringResources.It(),
                    overOther ? (v.OtherName == StringResources.Ba() ? 3 : 1) : 0);
                b.AddLine(StringResources.bLB(), (v.StatusText.Length > 0 ? v.StatusText : v.DefaultStatus) + (v.StatusDetail.Length > 0 ? StringResources.a() + v.StatusDetail : StringResources.B()), CcColor(v.StatusColor));
                // In real time, a snapshot older than 90 seconds while the engine is live gets the
                // stale label. Example: 120 s old is stale, 30 s is not. Outside real time a third
                // label is used.
                b.AddLine(StringResources.tO(), s != null
                    ? ((State == State.Realtime
                            ? (liquidityEngine.IsLive && (DateTime.UtcNow - s.TimestampUtc).TotalSeconds > 90
                                ? StringResources.bLc() : StringResources.bLC())
                            : StringResources.bLb())
                      + s.CutoffNy.ToString(StringResources.IF(), ci) + StringResources.ku() + (cWarn.Length > 0 ? StringResources.a() + cWarn : StringResources.B()))
                    : StringResources.bKM(), cWarn.Length > 0 ? 2 : 1);
                // row is the same object as mr, so the lines added through row below end up in
                // these options.
                ViewOptions mr = new ViewOptions();
                mr.includeAuto = core == null || (Controller != null && Controller.TradingEnabled);
                mr.includeMce = lastLicensed;
                mr.includeNq = Activar;
                mr.showLabels = core != null && v.IsLicensed;
                mr.showModules = overOther; mr.showNotes = v.HasHeader; mr.Header = v.HasHeader ? v.HeaderText : StringResources.B();
                mr.showWarnings = showWarn; mr.Footer = cWarn;
                // Totals are shown only when the marker says Enter and there is either no decision
                // or the decision is ENTRAR.
                mr.showTotals = cd.Enter && (curP == null || curP.Decision == ScCtx2Dec.ENTRAR);
                mr.Prefix = cd.Title + (cd.Pattern.Length > 0 ? StringResources.a() + cd.Pattern : StringResources.B());
                mr.Suffix = u != null ? u.Summary : StringResources.B();
                mr.Title = v.VersionText;
                mr.Separator = overOther ? StringResources.aYq() + v.OtherName : StringResources.B();
                ViewOptions row = mr;
                // Any non-entry decision under a filtering policy adds a reason line. DESCARTAR
                // also turns on the filter view with the reasons as its empty text.
                if (curP != null && pol.Filters && curP.Decision != ScCtx2Dec.ENTRAR)
                {
                    row.Lines.Add(StringResources.bLD() + curP.TopReasons());
                    if (curP.Decision == ScCtx2Dec.DESCARTAR) { row.showFilters = true; row.EmptyText = curP.TopReasons(); }
                }
                // The last send note shows for five minutes after Mce2BeforeSend set it. Example:
                // a note from 4 minutes ago is shown; one from 6 minutes ago is not.
                if (m2SendNote.Length > 0 && (DateTime.UtcNow - m2SendUtc).TotalMinutes < 5)
                    row.Lines.Add(StringResources.bLd() + m2SendNote);
                if (cd.Details.Length > 0) row.Lines.Add(StatusFactory.ReplaceTokens(cd.Details));
                if (u != null && u.Reason.Length > 0) row.Lines.Add(StatusFactory.ReplaceTokens(u.Reason));
                if (u != null && u.Checklist != null)
                    foreach (string w in u.Checklist) row.Lines.Add(StatusFactory.ReplaceTokens(w));
                // StatusFactory turns the options into a summary. Each count it returns becomes
                // the level of the matching row.
                ChartSummary r = StatusFactory.BuildStatus(row);
                b.AddSection(StringResources.bLE());
                b.AddLine(StringResources.bLe(), r.Label, r.chartCount);
                b.AddLine(StringResources.UK(), r.Code, r.moduleCount);
                b.AddLine(StringResources.tC(), r.Text, r.noteCount);
                b.AddLine(StringResources.Ty(), r.Detail, r.warningCount);
                if (r.Status.Length > 0) b.AddLine(StringResources.bLF(), r.Status, 3);
                // Items are numbered from 1 in the row captions.
                for (int rc = 0; rc < r.Items.Count; rc++) b.AddLine(StringResources.bLf() + (rc + 1).ToString(ci), r.Items[rc], 0);
                // The footer row is level 0 only when the footer equals one specific value;
                // otherwise it is level 2.
                b.AddLine(StringResources.anG(), StatusFactory.ReplaceTokens(r.Footer), r.Footer == StringResources.zg() ? 0 : 2);
                b.AddLine(StringResources.UD(), cd.Pattern.Length > 0 ? (StatusFactory.ReplaceTokens(cd.Pattern) + (u != null && u.Comment.Length > 0 ? StringResources.bLg() + StatusFactory.ReplaceTokens(u.Comment) : StringResources.B())) : StringResources.bLG(), 0);
                // Fila propia del MCE: motivo de no ejecución.
                b.AddLine(StringResources.bLH(), u != null && u.RawTitle.Length > 0 && u.RawTitle.IndexOf(StringResources.bLh(), StringComparison.OrdinalIgnoreCase) >= 0
                    ? u.RawTitle : StringResources.bLI(), 0);
                ScCtxCapa bnCap = Mce23CapaOf(id);
                // The rule counts as generic when its layer is not an evidence layer and the
                // matrix has no layer for the id. In that case the row names the layer at level 2
                // instead of describing the policy.
                bool generica = !SignalEngine2.IsEvidenceCapa(bnCap) && !Mce2MatrixCapa(id).HasValue;
                b.AddLine(StringResources.tb(), generica
                        ? StringResources.BBR() + (bnCap == ScCtxCapa.GENERICA ? StringResources.BbV() : bnCap.ToString()) + StringResources.bLi()
                        : pol.Describe() + StringResources.a() + pol.PolicyId,
                    generica || pol.Filters ? 2 : 0);
                if (curP != null) b.AddLine(StringResources.bLJ(), curP.ToSummary(), 0);
                // Ficha automática del contexto.
                b.AddSection(StringResources.bLj());
                if (s == null)
                    b.AddLine(StringResources.bLK(), StringResources.bKM(), 0);
                else
                {
                    // A direction of 9 marks an unavailable source and is shown at level 3 with
                    // the source detail. Positive, negative and zero each have their own label.
                    b.AddLine(StringResources.bLK(), s.DirEs == 9
                            ? StringResources.bLM() + (s.EsPriceSource.Detail.Length > 0 ? (StringResources.aM() + s.EsPriceSource.Detail + StringResources.aN()) : StringResources.B())
                            : (s.DirEs > 0 ? StringResources.bLl() : (s.DirEs < 0 ? StringResources.bLL() : StringResources.bLk())),
                        s.DirEs == 9 ? 3 : 0);
                    b.AddLine(StringResources.bLm(), s.DirNq == 9 ? StringResources.bLo() : (s.DirNq > 0 ? StringResources.bLO() : (s.DirNq < 0 ? StringResources.bLn() : StringResources.bLN())), 0);
                    b.AddLine(StringResources.tx(), s.FlowDirNq == 9 ? (StringResources.bLq() + (s.NqFlowSource.Detail.Length > 0 ? s.NqFlowSource.Detail : StringResources.bLR()) + StringResources.aN()) : (s.FlowDirNq > 0 ? StringResources.bLQ() : (s.FlowDirNq < 0 ? StringResources.bLp() : StringResources.bLP())), s.FlowDirNq == 9 ? 2 : 0);
                    string amb = (s.DivNq ? StringResources.bLt() : StringResources.B()) + (s.DivEs ? StringResources.bLU() : StringResources.B());
                    // Divergence flags win first. Then come non-zero opposite directions, then
                    // equal non-zero directions, then the default. Example: DirNq 1 and DirEs -1
                    // with no divergence take the second branch.
                    b.AddLine(StringResources.bLu(), (s.DivNq || s.DivEs) ? (StringResources.bLT() + amb)
                        : (s.DirNq != 9 && s.DirEs != 9 && s.DirNq != 0 && s.DirEs == -s.DirNq) ? StringResources.bLs()
                        : (s.DirNq != 9 && s.DirNq != 0 && s.DirNq == s.DirEs) ? StringResources.bLS() : StringResources.bLr(),
                        (s.DivNq || s.DivEs) ? 2 : 0);
                    // A depth-source state of 0 shows the source's error text; any other state
                    // shows a fixed label.
                    b.AddLine(StringResources.bLV(), s.DepthSource.State == 0 ? (StringResources.bLv() + s.DepthSource.Error + StringResources.aN()) : StringResources.aAT(), 0);
                }
                // Liquidez más cercana al precio.
                b.AddSection(StringResources.bLW());
                // Finds the live zone nearest to the last price, using distance to the nearest
                // edge.
                ZoneSignal lq = null;
                double lqBest = double.MaxValue;
                // When the last price is NaN the search is skipped, lq stays null, and the "none"
                // row is written.
                double lqP = lastPx;
                if (s != null && !double.IsNaN(lqP))
                    foreach (ZoneSignal z in s.Levels)
                    {
                        if (!z.Live) continue;
                        // The distance is 0 when the price lies inside the zone. Example: against
                        // zone 100..102, price 101 gives 0, and price 103 takes the first branch and
                        // gives 1. Strict ties keep the earlier zone.
                        double d = lqP > z.Top ? lqP - z.Top : (lqP < z.Bottom ? z.Bottom - lqP : 0);
                        if (d < lqBest) { lqBest = d; lq = z; }
                    }
                if (lq == null)
                    b.AddLine(StringResources.mN(), StringResources.biW(), 0);
                else
                {
                    // Two fixed timeframes get fixed names. A reference-prefixed timeframe is
                    // wrapped around Mce2RefName; any other timeframe is shown as it is.
                    string zn = lq.Timeframe == StringResources.bLw() ? StringResources.bLy()
                        : (lq.Timeframe == StringResources.bLX() ? StringResources.bLY()
                        : (lq.Timeframe.StartsWith(StringResources.Bbj()) ? (StringResources.bLx() + Mce2RefName(lq.Timeframe) + StringResources.aN()) : lq.Timeframe));
                    b.AddLine(StringResources.mN(), zn + StringResources.a() + lq.Bottom.ToString(StringResources.Bq(), ci) + StringResources.dr() + lq.Top.ToString(StringResources.Bq(), ci), 0);
                    // A best distance of 0 means the price is inside the zone, and a fixed label
                    // replaces the distance.
                    b.AddLine(StringResources.bfI(), lqBest <= 0 ? StringResources.blA()
                        : (StringResources.bLZ() + lqBest.ToString(StringResources.Bq(), ci) + StringResources.bLz()), 0);
                    // The zone state's enum name has one character replaced and is lower-cased.
                    // Symbol, version and creation time follow it.
                    b.AddLine(StringResources.bla(), lq.State.ToString().Replace(StringResources.Bb(), StringResources.Bs()).ToLowerInvariant() + StringResources.a() + lq.Symbol + StringResources.Bbo() + lq.Version + StringResources.blB() + lq.Created.ToString(StringResources.IF(), ci), 0);
                }
                b.AddSection(StringResources.blb());
                b.AddLine(StringResources.blC(), (v.Message.Length > 0 ? v.Message : (v.Code != StringResources.Ba() ? StringResources.blD() + v.Code : StringResources.blc())), 0);
                b.AddLine(StringResources.bld(), v.StatusText.Length > 0 ? v.StatusText : StringResources.It(), CcColor(v.StatusColor));
                // This row is added only when rpc exists. It is raised to level 3 when rpc carries
                // a label.
                if (rpc != null) b.AddLine(StringResources.aWB(), rpc.Describe() + (rpc.Label.Length > 0 ? StringResources.a() + rpc.Label : StringResources.B()), rpc.Label.Length > 0 ? 3 : 1);
            }
            catch (Exception ex) { Mce2Fail(StringResources.blE(), ex); }
        }

        /// <summary>
        /// Upper-cases the name, with null treated as empty, and runs the checks in order; the
        /// first match wins, so reordering changes the result. Numbered ids are tried from the
        /// highest number down. In the second family, the character after the number keeps 1 from
        /// matching inside 12. With no match, the default id is returned.
        /// </summary>
        private static string Mce2IdOfName(string name)
        {
            string n = (name ?? StringResources.B()).ToUpperInvariant();
            if (n.Contains(StringResources.UO()) && n.Contains(StringResources.ble())) return StringResources.aVv();
            if (n.Contains(StringResources.UO()) && n.Contains(StringResources.blF())) return StringResources.aVW();
            if (n.Contains(StringResources.blf()) || n.StartsWith(StringResources.Nz())) return StringResources.Nz();
            if (n.Contains(StringResources.UN())) return StringResources.UN();
            if (n.Contains(StringResources.Un())) return StringResources.Un();
            if (n.Contains(StringResources.Um())) return StringResources.Um();
            for (int i = 8; i >= 1; i--)
                if (n.StartsWith(StringResources.nB() + i) || n.Contains(StringResources.Qa() + i) || n.Contains(StringResources.blG() + i))
                    return StringResources.nB() + i;
            for (int i = 12; i >= 1; i--)
                if (n.StartsWith(StringResources.NV() + i + StringResources.Bs()) || n.StartsWith(StringResources.NV() + i + StringResources.It())
                    || n.Contains(StringResources.QB() + i + StringResources.Bs()) || n.Contains(StringResources.QB() + i + StringResources.It()))
                    return StringResources.NV() + i;
            return StringResources.asZ();
        }
        #endregion

        #region Propiedades de vista

        [Display(Name = "Plantilla de contexto (MCE)", Description = "ACTUAL = políticas del grupo 22 · MATRIZ_V12 = matriz por setup (la misma del Auto). En el MCE la política SOLO informa: la confirmación manual prevalece.",
            Order = 1, GroupName = "23. Contexto de mercado v1.2 y mapa sobre el precio")]
        public VelneFenLib.Auto.ScCtx2Plantilla CtxPlantillaMce { get; set; }

        [Display(Name = "Matriz por setup (MCE)",
            Order = 2, GroupName = "23. Contexto de mercado v1.2 y mapa sobre el precio")]
        public string CtxMatrizMce { get; set; }

        /// <summary>
        /// The Range attribute limits the threshold to 0.01..5.0.
        /// </summary>
        [Range(0.01, 5.0)]
        [Display(Name = "R5: umbral (ATR) (MCE)", Order = 3, GroupName = "23. Contexto de mercado v1.2 y mapa sobre el precio")]
        public double Ctx2UmbralR5Mce { get; set; }

        [Display(Name = "Leer profundidad (nivel 2) (MCE)", Order = 4, GroupName = "23. Contexto de mercado v1.2 y mapa sobre el precio")]
        public bool Ctx2LeerProfundidadMce { get; set; }

        [Display(Name = "Contrato ES de contexto (MCE)", Description = "Vacío = ES del mismo vencimiento (nunca MES).",
            Order = 5, GroupName = "23. Contexto de mercado v1.2 y mapa sobre el precio")]
        public string Ctx2ContratoESMce { get; set; }

        [Display(Name = "Mapa: compras y ventas ejecutadas", Order = 6, GroupName = "23. Contexto de mercado v1.2 y mapa sobre el precio")]
        public bool ShowExecutedZones { get; set; }

        [Display(Name = "Mapa: liquidez pendiente visible", Order = 7, GroupName = "23. Contexto de mercado v1.2 y mapa sobre el precio")]
        public bool ShowRestingLiquidity { get; set; }

        [Display(Name = "Mapa: referencias de posible liquidez", Order = 8, GroupName = "23. Contexto de mercado v1.2 y mapa sobre el precio")]
        public bool ShowLiquidityRefs { get; set; }

        [Display(Name = "Mostrar motivos", Order = 9, GroupName = "23. Contexto de mercado v1.2 y mapa sobre el precio")]
        public bool ShowReasons { get; set; }

        /// <summary>
        /// RenderCtx2Map clamps this value to 4..30 again, so an out-of-range stored value still
        /// yields a width within those bounds.
        /// </summary>
        [Display(Name = "Mapa: ancho (% del gráfico)", Order = 10, GroupName = "23. Contexto de mercado v1.2 y mapa sobre el precio")]
        [Range(4, 30)]
        public int MapaAnchoPct { get; set; }
        #endregion

        #region Capa visual
        [XmlIgnore]
        [Display(Name = "Color Asia", Description = "Fondo, nombre y niveles de la sesión de Asia (por defecto violeta).",
            Order = 1, GroupName = "45. Capa visual (gráfico limpio)")]
        public Brush CapaColorAsia { get; set; }
        /// <summary>
        /// The Brush itself is excluded from XML, so it is saved through this hidden string twin,
        /// which converts to and from text using the platform's serializer.
        /// </summary>
        [Browsable(false)] public string CapaColorAsiaSerializable { get => NinjaTrader.Gui.Serialize.BrushToString(CapaColorAsia); set => CapaColorAsia = NinjaTrader.Gui.Serialize.StringToBrush(value); }

        [XmlIgnore]
        [Display(Name = "Color Europa", Description = "Fondo, nombre y niveles de la sesión de Europa (por defecto azul).",
            Order = 2, GroupName = "45. Capa visual (gráfico limpio)")]
        public Brush CapaColorEuropa { get; set; }
        /// <summary>
        /// Same string twin as for the Asia colour, for the Europe brush.
        /// </summary>
        [Browsable(false)] public string CapaColorEuropaSerializable { get => NinjaTrader.Gui.Serialize.BrushToString(CapaColorEuropa); set => CapaColorEuropa = NinjaTrader.Gui.Serialize.StringToBrush(value); }

        [XmlIgnore]
        [Display(Name = "Color América", Description = "Fondo, nombre y niveles de la sesión de América (por defecto verde).",
            Order = 3, GroupName = "45. Capa visual (gráfico limpio)")]
        public Brush CapaColorAmerica { get; set; }
        /// <summary>
        /// Same string twin as for the Asia colour, for the America brush.
        /// </summary>
        [Browsable(false)] public string CapaColorAmericaSerializable { get => NinjaTrader.Gui.Serialize.BrushToString(CapaColorAmerica); set => CapaColorAmerica = NinjaTrader.Gui.Serialize.StringToBrush(value); }

        /// <summary>
        /// The Range attribute keeps the background intensity within 0..40 percent.
        /// </summary>
        [Range(0, 40)]
        [Display(Name = "Intensidad de los fondos (%)", Description = "0 = sin fondo · 8 = suave, transparente (por defecto) · 40 = muy marcado.",
            Order = 4, GroupName = "45. Capa visual (gráfico limpio)")]
        public int CapaOpacidadFondo { get; set; }

        [Display(Name = "Horario Asia (hora NY)", Description = "inicio-fin en hora de Nueva York. Por defecto 18:00-03:00.",
            Order = 5, GroupName = "45. Capa visual (gráfico limpio)")]
        public string CapaHorarioAsia { get; set; }

        [Display(Name = "Horario Europa (hora NY)", Description = "Por defecto 03:00-09:30.",
            Order = 6, GroupName = "45. Capa visual (gráfico limpio)")]
        public string CapaHorarioEuropa { get; set; }

        [Display(Name = "Horario América (hora NY)", Description = "Por defecto 09:30-16:00.",
            Order = 7, GroupName = "45. Capa visual (gráfico limpio)")]
        public string CapaHorarioAmerica { get; set; }

        /// <summary>
        /// The Range attribute keeps the level thickness within 1..4.
        /// </summary>
        [Range(1, 4)]
        [Display(Name = "Grosor de los niveles",
            Order = 8, GroupName = "45. Capa visual (gráfico limpio)")]
        public double CapaGrosorNiveles { get; set; }
        #endregion
    }
}
