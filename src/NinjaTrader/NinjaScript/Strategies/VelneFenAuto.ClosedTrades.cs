/*
 * Keeps a history of closed trades and shows it on the chart. RecordClosed turns a closing trade
 * and its live snapshot into a Closed record, writes a text row through AutoWrite, adds the record
 * to closedList (capped at 400) and appends it to the file named by ClosedFile; LoadClosed reads
 * that file back and keeps only the last 45 days. RenderClosedMarks draws a dollar mark at each
 * visible exit and fills markHits with their hit boxes. ClosedMarkClick tests clicks against those
 * boxes to select cardTrade, and DrawCard draws that trade's card on the next render. closedList
 * is locked on every read and write, so recording and drawing see a whole list.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using VelneFenLib;
using Trading3;
using App.Guard;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;

#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        /// <summary>
        /// Replaces closedList with the file's trades whose exit falls within the last 45 days by
        /// local clock, skipping lines Closed.Parse returns null for. Exceptions are swallowed. One
        /// thrown after the Clear leaves the list empty or partly filled.
        /// </summary>
        private void LoadClosed()
        {
            try
            {
                string path = ClosedFile();
                // With no file yet there is nothing to load, and closedList keeps what it already
                // holds.
                if (path == null || !File.Exists(path)) return;
                DateTime minOut = DateTime.Now.AddDays(-45);
                // The lock covers both the clear and the refill, so a render snapshot never sees a
                // half-loaded list.
                lock (closedList)
                {
                    closedList.Clear();
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        Closed c = Closed.Parse(line);
                        if (c != null && c.OutLocal >= minOut) closedList.Add(c);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps the upper-cased exit text and the trade phase to a short exit category. Tests run
        /// in order and the first match wins; for example, "STOP MANUAL" gives "Manual" because the
        /// manual test comes first. A null exit text becomes empty and yields "?" unless lv.Manual
        /// is set.
        /// </summary>
        private static string NormExit(TradePosition t, Live lv)
        {
            string s = (lv.Exit ?? "").ToUpperInvariant();
            if (lv.Manual || s.Contains("MANUAL")) return "Manual";
            if (s.Contains("OVERRIDE") || s.Contains(">>>")) return "Override";
            // STOP covers text starting with STOP, protector exits that mention BUFFER, FALLBACK
            // or SEGURO, and any text with REJECTED. It runs before the SEGURO/CIERRE test below,
            // so a protector SEGURO exit counts as STOP.
            if (s.StartsWith("STOP") || (s.Contains("PROTECTOR") && (s.Contains("BUFFER") || s.Contains("FALLBACK") || s.Contains("SEGURO")) || s.Contains("REJECTED"))) return "STOP";
            if (s.StartsWith("LIQUIDEZ"))
            {
                // Without a trade object there is no phase to inspect, so the raw category is
                // kept.
                if (t == null) return "LIQUIDEZ";
                // Only the latest journal entry is checked. An empty journal gives an empty
                // string, which cannot match.
                string lastEv = t.Journal.Count > 0 ? t.Journal[t.Journal.Count - 1].ToUpperInvariant() : "";
                if (t.ClosingTag == "Neutral" && lastEv.Contains("TP1-FALLIDO")) return "Neutral";
                if (t.Phase == MpTradePhase.Trailing) return "TRAILING";
                if (t.Phase == MpTradePhase.ProfitLock) return "ProfitLock";
                if (t.Phase == MpTradePhase.Protegida) return "BE";
                return "LIQUIDEZ";                              // cerrada antes de llegar a BE/TP1
            }
            if (s.Contains("SEGURO") || s.Contains("CIERRE")) return "Cierre seguro";
            if (s.Contains("FINAL")) return "Cierre final";
            if (s.Length <= 0) return "?";
            return "Otro";
        }

        // fila de texto del trade (punto decimal, separador ~~~)
        private string TradeRow(TradePosition t, Live lv, DateTime outLocal, double pv, int qty)
        {
            var ic = CultureInfo.InvariantCulture;
            // A risk per unit of zero or less is treated as unknown, so every R-multiple column
            // below is left empty instead of dividing by it.
            double r = t.RiskPerUnit > 0 ? t.RiskPerUnit : 0;
            // Converts dollar P&L into points per contract as Pnl / (Dir·qty·pv)·Dir; the two Dir
            // factors cancel for ±1. Example: Pnl 100, qty 2 and pv 50 give 1.00 point for either
            // side. A zero point value or quantity gives 0.
            double pts = pv > 0 && qty > 0 ? lv.Pnl / (lv.Dir * qty * pv) * lv.Dir : 0;
            // Rebuilds the exit price by moving the entry by pts in the trade direction. A short
            // entered at 5000.00 with 1.00 point of profit gives 4999.00.
            double tpPrice = t.EntryPrice + lv.Dir * pts;
            // NaN prices become empty fields. Numbers use two decimals and the invariant culture,
            // so the row always has a decimal point.
            Func<double, string> F = v => double.IsNaN(v) ? "" : v.ToString("0.00", ic);
            string setup = t.EntryTag ?? "";
            // The event type is the part of the entry tag before the first " · ". When the
            // separator is absent or sits at position 0, the whole tag is used.
            int sp = setup.IndexOf(" · ", StringComparison.Ordinal);
            string evType = sp > 0 ? setup.Substring(0, sp) : setup;
            // This field order is the row layout in the output file: exit time via ToEt, event
            // type, status, first-fill tag, opening tag, side, SIM or chart root, quantity,
            // closing tag, entry time, prices, MFE and MAE with their R-multiples, exit price,
            // exit category, raw exit text, R result and P&L. Runs of ~~~ in the raw exit text are
            // shortened to ~~.
            return string.Join("~~~", new string[] {
                ToEt(outLocal).ToString("yyyy-MM-dd HH:mm:ss", ic),
                evType, t.StatusNote, t.FirstFillTag, t.OpeningTag,
                lv.Dir > 0 ? "LONG" : "SHORT", t.IsAutoManaged ? "SIM" : ChartRoot(), qty.ToString(ic), t.ClosingTag,
                ToEt(t.EntryTime).ToString("yyyy-MM-dd HH:mm:ss", ic),
                F(t.EntryPrice), F(t.LastPriceCache), F(t.InitialStop), F(t.StopPrice), F(t.PendingStop),
                F(t.MaxFavorable), r > 0 ? (t.MaxFavorable / r).ToString("0.00", ic) : "",
                F(t.MaxAdverse), r > 0 ? (t.MaxAdverse / r).ToString("0.00", ic) : "",
                F(tpPrice), NormExit(t, lv), (lv.Exit ?? "").Replace("~~~", "~~"),
                r > 0 ? (pts / r).ToString("0.00", ic) : "", lv.Pnl.ToString("0.00", ic)});
        }

        /// <summary>
        /// Takes the trade (which may be null) and its live snapshot at close. Fields fall back to
        /// lv when t is null, and pv falls back to PointValue() when lv has none. Steps, in order:
        /// build the record, scan the journal for stage times, write the text row, report the R
        /// result, add to memory, append to the file, request a redraw. The text row, file append
        /// and redraw each swallow their own exceptions.
        /// </summary>
        private void RecordClosed(TradePosition t, Live lv, DateTime outLocal)
        {
            double pv = lv.Pv > 0 ? lv.Pv : PointValue();
            // Uses the trade's own positive quantity if there is one; otherwise the snapshot
            // quantity with a floor of 1, so the points formula never divides by a zero quantity.
            int qty = t != null && t.Quantity > 0 ? t.Quantity : Math.Max(1, lv.Qty);
            double entry = t != null ? t.EntryPrice : lv.Entry;
            int dir = lv.Dir;
            // Uses the same points formula as TradeRow, which receives this pv and qty, so the
            // card and the text row agree on points and exit price.
            double pts = pv > 0 && qty > 0 ? lv.Pnl / (dir * qty * pv) * dir : 0;
            // Tranches counts fills with a minimum of 1. Without a trade object, InLocal falls
            // back to the exit time and InitStop to NaN, which the card shows as —.
            var c = new Closed
            {
                InLocal = t != null ? t.EntryTime : outLocal,
                OutLocal = outLocal,
                Setup = t != null ? t.EntryTag : "",
                EventId = t != null ? t.FirstFillTag : "",
                Exit = lv.Exit,
                Dir = dir,
                Qty = qty,
                Tranches = t != null ? Math.Max(1, t.Fills.Count) : 1,
                Entry = entry,
                ExitPx = entry + dir * pts,
                InitStop = t != null ? t.InitialStop : double.NaN,
                Pnl = lv.Pnl,
                Points = pts
            };
            if (t != null)
            {
                // Takes the first five characters of each entry as its time and the first word
                // after the → arrow as its target. For example, "10:32 BREAK-EVEN → 5001.25 x"
                // gives "10:32→5001.25". Be and Lock are set only while still "—", so the first
                // match wins. Trail is overwritten on every match and keeps the last activation.
                foreach (string ev in t.Journal)
                {
                    string hhmm = ev.Length >= 5 ? ev.Substring(0, 5) : "";
                    // ai > 0 needs the arrow after the first character; an entry without one gives
                    // an empty target.
                    int ai = ev.IndexOf('→');
                    string to = ai > 0 ? ev.Substring(ai + 1).Trim() : "";
                    int safeSp = to.IndexOf(' ');                      // poda el sufijo tras el primer espacio
                    if (safeSp > 0) to = to.Substring(0, safeSp);
                    if (ev.Contains("BREAK-EVEN") && c.Be == "—") c.Be = hhmm + "→" + to;
                    else if (ev.Contains("PROFIT LOCK") && c.Lock == "—") c.Lock = hhmm + "→" + to;
                    else if (ev.Contains("TRAILING") || ev.Contains("TRAILING-ON"))
                        c.Trail = hhmm + "→" + to;                     // reinicia al reactivarse
                }
            }
            // The text row is written only when a trade object exists, because TradeRow reads its
            // fields directly.
            try { if (t != null) AutoWrite("MPNT", "mpnt_trades.txt", TradeRow(t, lv, outLocal, pv, qty)); }
            catch { }
            // The R result is points divided by risk per unit, or NaN when there is no trade or no
            // positive risk.
            RadTradeClosed(t, t != null && t.RiskPerUnit > 0 ? pts / t.RiskPerUnit : double.NaN);
            // Memory keeps at most 400 trades and drops the oldest first. The file keeps every
            // line, and only LoadClosed filters by age.
            lock (closedList) { closedList.Add(c); if (closedList.Count > 400) closedList.RemoveAt(0); }
            try
            {
                string path = ClosedFile();
                // Writes one line per trade in Closed.ToLine format, which Closed.Parse reads back
                // in LoadClosed.
                if (path != null) File.AppendAllText(path, c.ToLine() + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
            // InvalidateVisual must run on the chart's UI thread, so it is queued through its
            // dispatcher rather than called directly.
            try { if (ChartControl != null) ChartControl.Dispatcher.InvokeAsync((Action)(() => { try { ChartControl.InvalidateVisual(); } catch { } })); }
            catch { }
        }

        // marcas de lo cerrado: círculo en el precio de salida + ficha verde/roja con el detalle
        private void RenderClosedMarks(NinjaTrader.Gui.Chart.ChartControl cc, NinjaTrader.Gui.Chart.ChartScale cs)
        {
            // markHits is rebuilt on every render, so clicks only hit marks drawn in the latest
            // frame.
            markHits.Clear();
            // The list is copied under the lock so drawing does not hold closedList while trades
            // are being recorded.
            Closed[] list; lock (closedList) list = closedList.ToArray();
            if (list.Length == 0 || ChartBars == null) return;
            // The visible bar time range filters the marks, with one extra minute allowed past the
            // last bar.
            DateTime first = ChartBars.GetTimeByBarIdx(cc, ChartBars.FromIndex);
            DateTime last = ChartBars.GetTimeByBarIdx(cc, ChartBars.ToIndex);
            // PanelEscala is a percentage: 100 draws at base size, and 150 gives a mark radius of
            // 11.25 pixels.
            float k = PanelEscala / 100f;
            float rad = 7.5f * k;
            // Every brush and text format made here, including those DrawCard gets through mk,
            // goes into alloc and is disposed in the finally block.
            var alloc = new List<IDisposable>();
            try
            {
                Func<float, float, float, float, SolidColorBrush> mk = (rr, g, b, a) =>
                {
                    var x = new SolidColorBrush(RenderTarget, new Color4(rr, g, b, a)); alloc.Add(x); return x;
                };
                var fmt = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, 10.5f * k);
                alloc.Add(fmt); fmt.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center; fmt.ParagraphAlignment = ParagraphAlignment.Center;
                var amber = mk(1f, 0.8f, 0.15f, 1f);
                var dot = mk(0.05f, 0.06f, 0.08f, 0.85f);
                foreach (Closed c in list)
                {
                    if (c.OutLocal < first || c.OutLocal > last.AddMinutes(1)) continue;
                    if (double.IsNaN(c.ExitPx)) continue;
                    float x = cc.GetXByTime(c.OutLocal) + 9f * k;   // centro del cuerpo de la vela
                    float y = cs.GetYByValue(c.ExitPx);
                    // Exits whose price lies above or below the panel get no mark, and so no hit
                    // box.
                    if (y < ChartPanel.Y || y > ChartPanel.Y + ChartPanel.H) continue;
                    var ell = new SharpDX.Direct2D1.Ellipse(new Vector2(x, y), rad, rad);
                    RenderTarget.FillEllipse(ell, dot);
                    // The selected trade gets a white ring and the others amber. The white brush
                    // is made per draw and freed with the rest.
                    RenderTarget.DrawEllipse(ell, c == cardTrade ? mk(1f, 1f, 1f, 1f) : amber, 1.3f * k);
                    RenderTarget.DrawText("$", fmt, new RectangleF(x - rad, y - rad - 0.5f * k, 2 * rad, 2 * rad), amber);
                    // The hit box is the mark's square bounds grown by 2 pixels on each side.
                    markHits.Add(new KeyValuePair<RectangleF, Closed>(
                        new RectangleF(x - rad - 2, y - rad - 2, 2 * rad + 4, 2 * rad + 4), c));
                    // The card is drawn inside the loop so its brushes land in the same alloc
                    // list.
                    if (c == cardTrade) DrawCard(c, x, y, k, mk);
                }
                // If the selected trade drew no mark this frame (off-screen, off-panel or dropped
                // from the list), the selection is cleared.
                if (cardTrade != null && !markHits.Exists(kv => kv.Value == cardTrade))
                    cardTrade = null;       // trade ya no visible
            }
            finally { foreach (IDisposable d in alloc) d.Dispose(); }
        }

        // ficha del trade: setup/señal/entrada/salida/SL + P&L en color
        private void DrawCard(Closed c, float mx, float my, float s, Func<float, float, float, float, SolidColorBrush> br)
        {
            var ic = CultureInfo.InvariantCulture;
            // Falls back to a 0.25 tick size when MainInst is null. The P&L row divides points by
            // this value to get ticks.
            double tick = MainInst != null ? MainInst.MasterInstrument.TickSize : 0.25;
            var rows = new List<KeyValuePair<string, string>>();
            rows.Add(new KeyValuePair<string, string>("Setup", c.Setup.Length > 0 ? c.Setup : "—"));
            rows.Add(new KeyValuePair<string, string>("Señal", (c.Dir > 0 ? "LONG" : "SHORT") + (c.EventId.Length > 0 ? " · " + c.EventId : "")));
            rows.Add(new KeyValuePair<string, string>("Entrada", P(c.Entry) + " · " + c.InLocal.ToString("MM-dd HH:mm", ic)));
            rows.Add(new KeyValuePair<string, string>("Salida", P(c.ExitPx) + " · " + c.OutLocal.ToString("MM-dd HH:mm", ic)));
            // A single fill shows a ✕. Several fills show the tranche count at the trade's overall
            // entry price.
            rows.Add(new KeyValuePair<string, string>("Tamaño", c.Qty + " · " + c.Tranches + (c.Tranches == 1 ? " ✕" : " tramos @ " + P(c.Entry))));
            // The initial stop distance is an absolute difference, so it is positive for both
            // longs and shorts.
            rows.Add(new KeyValuePair<string, string>("SL inicial", (double.IsNaN(c.InitStop) ? "—" : P(c.InitStop) + " · " + Math.Abs(c.Entry - c.InitStop).ToString("0.00", ic) + " pts")));
            rows.Add(new KeyValuePair<string, string>("BREAK-EVEN", c.Be));
            rows.Add(new KeyValuePair<string, string>("PROFIT LOCK", c.Lock));
            rows.Add(new KeyValuePair<string, string>("TRAILING", c.Trail));
            // Example: 2.50 points with a 0.25 tick shows "2.50 pts · 10t · " followed by the
            // dollar P&L.
            rows.Add(new KeyValuePair<string, string>("P&L", c.Points.ToString("0.00", ic) + " pts · "
                + (tick > 0 ? (c.Points / tick).ToString("0", ic) + "t · " : "") + c.Pnl.ToString("0.00", ic) + "$"));
            rows.Add(new KeyValuePair<string, string>("Cierre", !string.IsNullOrEmpty(c.Exit) ? c.Exit : "—"));

            // Sizes scale with s. The height is padding plus an 18-unit header plus one row per
            // entry: 11 rows at s=1 give 16+18+165 = 199 pixels.
            float W = 300f * s, rowH = 15f * s, pad = 8f * s;
            float H = pad * 2 + 18f * s + rows.Count * rowH;
            // The card sits left of the mark, centred on it vertically.
            float x0 = mx - W - 14f * s, y0 = my - H / 2f;
            // If that would cross the panel's left edge, the card moves to the right of the mark
            // instead.
            if (x0 < ChartPanel.X + 4) x0 = mx + 14f * s;
            // Then it is clamped to stay 4 pixels inside the panel. If the card is taller than the
            // panel, the top edge wins.
            y0 = Math.Max(ChartPanel.Y + 4, Math.Min(y0, ChartPanel.Y + ChartPanel.H - H - 4f));
            // cardRect is kept so ClosedMarkClick can tell whether a click landed inside the card.
            cardRect = new RectangleF(x0, y0, W, H);
            // Only the text formats go in this local list. Brushes from br belong to, and are
            // freed by, the caller's list.
            var alloc = new List<IDisposable>();
            try
            {
                RenderTarget.FillRoundedRectangle(new RoundedRectangle { Rect = cardRect, RadiusX = 8f * s, RadiusY = 8f * s }, br(0.06f, 0.07f, 0.09f, 0.96f));
                RenderTarget.DrawRoundedRectangle(new RoundedRectangle { Rect = cardRect, RadiusX = 8f * s, RadiusY = 8f * s }, br(1f, 0.8f, 0.15f, 1f), 1f);
                var hdr = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, 11f * s); alloc.Add(hdr);
                var lab = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", SharpDX.DirectWrite.FontWeight.Normal, SharpDX.DirectWrite.FontStyle.Normal, 9.5f * s); alloc.Add(lab); lab.WordWrapping = WordWrapping.NoWrap;
                var val = new TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Consolas", SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, 9.5f * s); alloc.Add(val); val.WordWrapping = WordWrapping.NoWrap;
                // A P&L of zero gets the winning colour.
                var pnlBr = c.Pnl >= 0 ? br(0.35f, 0.85f, 0.5f, 1f) : br(0.97f, 0.42f, 0.42f, 1f);
                RenderTarget.DrawText("P&L  " + c.Pnl.ToString("0.00", CultureInfo.InvariantCulture) + "$",
                    hdr, new RectangleF(x0 + pad, y0 + pad - 2f * s, W - 2 * pad, 18f * s), pnlBr, DrawTextOptions.Clip);
                float y = y0 + pad + 18f * s;
                foreach (var row in rows)
                {
                    RenderTarget.DrawText(row.Key, lab, new RectangleF(x0 + pad, y, 92f * s, rowH), br(0.58f, 0.61f, 0.66f, 1f), DrawTextOptions.Clip);
                    // Labels take a fixed 92-unit column and values start 94 units in. The P&L
                    // value reuses the header colour.
                    RenderTarget.DrawText(row.Value, val, new RectangleF(x0 + pad + 94f * s, y, W - 2 * pad - 94f * s, rowH), row.Key == "P&L" ? pnlBr : br(0.88f, 0.9f, 0.93f, 1f), DrawTextOptions.Clip);
                    y += rowH;
                }
            }
            finally { foreach (IDisposable d in alloc) d.Dispose(); }
        }

        // clic sobre una marca: ficha del trade; click fuera la cierra
        private bool ClosedMarkClick(MouseButtonEventArgs e)
        {
            System.Windows.Point p = e.GetPosition(ChartControl);
            // The mouse position is converted to device pixels to match the rectangles stored
            // during rendering.
            float dx = ToDeviceX(p), dy = ToDeviceY(p);
            foreach (var kv in markHits)
            {
                RectangleF r = kv.Key;
                if (dx >= r.Left && dx <= r.Right && dy >= r.Top && dy <= r.Bottom)
                {
                    // Clicking the selected mark again closes its card; clicking another mark
                    // switches to it.
                    cardTrade = cardTrade == kv.Value ? null : kv.Value;
                    e.Handled = true;
                    ChartControl.InvalidateVisual();
                    return true;
                }
            }
            // A click that hits no mark closes any open card. Only a click inside the card is
            // consumed; others still reach the chart.
            if (cardTrade != null)
            {
                bool inside = dx >= cardRect.Left && dx <= cardRect.Right && dy >= cardRect.Top && dy <= cardRect.Bottom;
                cardTrade = null;
                ChartControl.InvalidateVisual();
                if (inside) { e.Handled = true; return true; }     // clic dentro de la ficha: no pasa al gráfico
            }
            return false;
        }

        // --- clic en el panel sin foco de ventana: hook WPF en el ChartControl ---
        private void OnChartMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (ChartControl == null) return;
                if (MarcasDolar && ClosedMarkClick(e)) return;   // antes del filtro de panel: las marcas valen con panel oculto
                // The remaining hit tests use panel button rectangles, so they run only while the
                // panel is shown and btnValid is true.
                if (!MostrarPanel || !btnValid) return;
                System.Windows.Point p = e.GetPosition(ChartControl);
                float mx = ToDeviceX(p), my = ToDeviceY(p);
                Func<RectangleF, bool> In = r => mx >= r.Left && mx <= r.Right && my >= r.Top && my <= r.Bottom;
                if (In(btnReset))
                { panOffX = 0; panOffY = 0; SavePanelPos(); e.Handled = true; ChartControl.InvalidateVisual(); }   // ↺
                else if (In(headRect))
                { dragging = true; dragSX = mx; dragSY = my; dragOX = panOffX; dragOY = panOffY; ChartControl.CaptureMouse(); e.Handled = true; }   // arrastre: válido en Sim y Live
                else if (In(btnUpd))
                {
                    // This placeholder shows until the license check callback replaces it with its
                    // message.
                    updMsg = "…";
                    string acc, test, sig; global::Licensing2.LicenseManager.GetActiveIdentity(out acc, out test, out sig);
                    global::Licensing.LicenseManager.CheckLicenseAsync(acc, test, m => { updMsg = m; try { Print("MPNT Update: " + m); } catch { } });
                    e.Handled = true;
                }
                else if (In(btnAuto)) { TriggerCustomEvent(o => ChartToggle(), null); e.Handled = true; }
                else if (In(btnClose)) { TriggerCustomEvent(o => ClientClose(), null); e.Handled = true; }
                else if (In(btnConfirm)) { TriggerCustomEvent(o => ClientConfirm(), null); e.Handled = true; }
                else if (In(btnFold)) { collapsed = !collapsed; e.Handled = true; ChartControl.InvalidateVisual(); }   // pliega
                else if (In(btnDet)) { DetallesPanel = !DetallesPanel; e.Handled = true; if (last != null) TriggerCustomEvent(o => UpdatePanel(last, IsSimAccount()), null); }
                else if (In(btnCc)) { SuiteCcOpenFromChart(); e.Handled = true; }
            }
            catch { }
        }

        /// <summary>
        /// The setup runs on the chart dispatcher because it touches WPF controls. bClose is
        /// checked both before and inside the dispatcher call, so overlapping calls do not add the
        /// buttons twice; mouseHooked does the same for the handlers.
        /// </summary>
        private void AddButtons()
        {
            try
            {
                if (ChartControl == null || bClose != null) return;
                ChartControl.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        if (!mouseHooked)
                        {
                            // Preview events reach these handlers before the chart's own handling,
                            // which lets OnChartMouseDown mark a click as handled.
                            ChartControl.PreviewMouseLeftButtonDown += OnChartMouseDown;
                            ChartControl.PreviewMouseMove += OnChartMouseMove;
                            ChartControl.PreviewMouseLeftButtonUp += OnChartMouseUp;
                            mouseHooked = true;
                        }
                        // Reserves right margin only while the panel has no drag offset: panel
                        // width scaled by PanelEscala plus 24, so width 320 at 100 gives 344.
                        if (ReservarMargenDerecho && MostrarPanel && panOffX == 0f && panOffY == 0f)
                            try { ChartControl.Properties.BarMarginRight = (int)(PanelAncho * PanelEscala / 100.0 + 24); } catch { }
                        win = Window.GetWindow(ChartControl.Parent) as NinjaTrader.Gui.Chart.Chart;
                        // Without a chart window no buttons are created, and bClose stays null so
                        // a later call can try again.
                        if (win == null || bClose != null) return;
                        bClose = new Button { Content = "⏻ Close", Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1), ToolTip = "Cerrar posición (MARKET flat, cancela órdenes suspendidas)" };
                        // The label shows auto's state at the moment the button is created.
                        bStop = new Button { Content = (auto != null && auto.AutoOn) ? "⏹ AMON" : "▶ AMOFF", Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1), ToolTip = "Alterna el traductor Auto ON/OFF (estilo toggle; sin 'flip')" };
                        bConfirm = new Button { Content = "✔ Confirm", Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1), ToolTip = "Ejecuta la señal pendiente (modo Con confirmación)" };
                        // Clicks go through TriggerCustomEvent, so the actions run in the
                        // strategy's event context instead of directly in the WPF handler.
                        bClose.Click += (s, e) => TriggerCustomEvent(o => ClientClose(), null);
                        bStop.Click += (s, e) => TriggerCustomEvent(o => ChartToggle(), null);
                        bConfirm.Click += (s, e) => TriggerCustomEvent(o => ClientConfirm(), null);
                        bRep = new Button { Content = "ReSet Panel", Margin = new Thickness(4, 0, 4, 0), Padding = new Thickness(6, 1, 6, 1), ToolTip = "Relee archivos y resetea el panel" };
                        bRep.Click += (s, e) =>
                        {
                            try { Action<string> lg = m => Print(m); SuiteLauncher.ErrorHandler = lg; SuiteLauncher.OpenSuite(); }
                            catch (Exception ex) { Print("MPNT ReSet: " + ex.Message); }
                        };
                        win.MainMenu.Add(bClose);
                        win.MainMenu.Add(bStop);
                        // The Confirm button is created in every mode but added to the menu only
                        // in ConConfirmacion mode.
                        if (Modo == VelneFenLib.MpAutoModo.ConConfirmacion) win.MainMenu.Add(bConfirm);
                        win.MainMenu.Add(bRep);
                        SuiteCcToolbarAdd(win);
                    }
                    catch (Exception q) { Print("MPNT btn: " + q.Message); }
                });
            }
            catch { }
        }
    }
}
