/*
 * Drives the live forward test: it turns forward-test events into chart labels, log lines and CSV
 * rows, and it can place one real order per qualifying trade. FtEvent runs a chain of checks for
 * each candidate trade. When all of them pass, it fills the shared ftReal* fields and sends the
 * entry with its stop. FtOrderUpdate and FtExecution recognise that trade's orders by ftRealName.
 * They add up its PnL over partial exits and clear the shared state once the position is flat. The
 * file helpers write per account and instrument files under the user data folder, only in
 * Realtime, and swallow any I/O error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using App.Trading.Zones;
using Trading3;
using Resources;
using Analysis;

namespace NinjaTrader.NinjaScript.Strategies
{
    public partial class VelneFenAuto : Strategy
    {
        // --------------------------------------- FORWARD EN VIVO (manejadores)

        // leyenda/trazo/registro de cada evento del forward
        private void FtEvent(ReportGroup e)
        {
            ReportRow lt = e.Report;
            if (e.Title == StringResources.aIW())
            {
                Log(StringResources.aUy(), e.Label);
                // ftPhase holds a time stamp plus the label of the latest event.
                ftPhase = ToEtNowHm() + StringResources.Bs() + e.Label;
                bool risk = e.Label.Contains(StringResources.aUZ())
                            || e.Label.Contains(StringResources.aUz()) || e.Label.Contains(StringResources.auA())
                            || e.Label.Contains(StringResources.Tp());
                // slot cycles 0, 1, 2, so the offset is 14, 30 or 46 pixels. Its sign flips with
                // the sign of TradeCount. The tag uses the incremented counter, so each label gets
                // its own tag and earlier ones are not redrawn.
                int slot = ftFaseSeq % 3; ftFaseSeq++;      // escalona las etiquetas para que no se solapen
                FtDraw(StringResources.aua() + lt.Exchange + StringResources.Bb() + ftFaseSeq,
                       StringResources.auB() + e.Label.Replace(StringResources.aIf(), StringResources.aub()), lt.StartTime, lt.SpreadValue,
                       risk ? System.Windows.Media.Brushes.IndianRed : System.Windows.Media.Brushes.LightSkyBlue,
                       (lt.TradeCount > 0 ? -1 : 1) * (14 + 16 * slot));
                return;
            }
            if (e.Title == StringResources.aIV())
            {
                ftPhase = ToEtNowHm() + StringResources.Bs() + e.Label;
                Log(StringResources.auC(), e.Label);
                FtDraw(StringResources.auc() + lt.Exchange, StringResources.auD() + e.Label.Replace(StringResources.aIf(), StringResources.aub()), lt.StartTime, lt.SpreadValue, System.Windows.Media.Brushes.Silver, lt.TradeCount > 0 ? -14 : 14);
                return;
            }
            if (e.Title == StringResources.UK())
            {
                Log(StringResources.aud(), lt.Symbol + StringResources.a() + lt.Exchange + StringResources.a() + e.Label);
                // The arrow sits two ticks below the low of series 1 when TradeCount is positive,
                // and two ticks above the high otherwise.
                double arrowY = lt.TradeCount > 0 ? Lows[1][0] - 2 * TickSize : Highs[1][0] + 2 * TickSize;
                FtArrow(StringResources.auE() + lt.RowNumber, lt.TradeCount, lt.StartTime, arrowY);
                // Risk is the distance from an estimated entry (the series-1 close moved by
                // TradeCount ticks) to lt.NetProfit, which this code uses as the stop price. The
                // label then tests risk times 20, and then risk times 6, against SmallMoveLimit.
                double aRiesgo = Math.Abs(Closes[1][0] + lt.TradeCount * TickSize - lt.NetProfit);
                string aEtiq = StringResources.HF() + FormatPrice(aRiesgo)
                    + StringResources.aue() + (aRiesgo * 20.0).ToString(StringResources.BR(), CultureInfo.InvariantCulture)
                    + StringResources.Ls() + ((aRiesgo * 20.0) <= ForwardTest2.SmallMoveLimit
                    ? StringResources.asG()
                    : (StringResources.auF() + ForwardTest2.SmallMoveLimit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.auf() + (aRiesgo * 6.0).ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ls() + ((aRiesgo * 6.0) <= ForwardTest2.SmallMoveLimit ? StringResources.asG() : StringResources.auG())));
                ftPhase = ToEtNowHm() + StringResources.aug() + lt.Symbol + StringResources.Bs() + (lt.TradeCount > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.auH() + FormatPrice(Closes[1][0] + lt.TradeCount * TickSize) + StringResources.MQ() + FormatPrice(lt.NetProfit) + StringResources.a() + aEtiq;
                FtDraw(StringResources.auh() + lt.RowNumber,
                       StringResources.auI() + lt.Symbol + StringResources.Bs() + (lt.TradeCount > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.auH() + FormatPrice(Closes[1][0] + lt.TradeCount * TickSize) + StringResources.MQ() + FormatPrice(lt.NetProfit) + StringResources.a() + aEtiq,
                       lt.StartTime, arrowY, System.Windows.Media.Brushes.DodgerBlue, lt.TradeCount > 0 ? 18 : -18);

                bool esSim = IsSimAccount();
                // Same value as aRiesgo, computed again for the decision checks below. Each check
                // that fails records a decision with its reason through FtDecision and returns, so
                // the order of the checks sets which reason is reported.
                double stopRiesgo = Math.Abs(Closes[1][0] + lt.TradeCount * TickSize - lt.NetProfit);
                if (lt.Remarks.Length > 0)
                {
                    FtDecision(lt, stopRiesgo, StringResources.aui(), lt.Remarks);
                    return;
                }
                // Trades whose IsLong is false are left out when the scope is SoloTresPrincipales.
                if (!lt.IsLong && FtSimAlcance == VelneFenLib.Auto.MpFtAlcance.SoloTresPrincipales)
                {
                    FtDecision(lt, stopRiesgo, StringResources.auJ(), StringResources.auj());
                    return;
                }
                if (!ForwardOrdenesSim)
                {
                    FtDecision(lt, stopRiesgo, StringResources.auJ(), StringResources.auK());
                    return;
                }
                // FtRealWhyNot returns text when real orders are not allowed for this account
                // (esSim is passed in). An empty result lets the trade through.
                string whyNot = FtRealWhyNot(esSim);
                if (whyNot.Length > 0)
                {
                    FtDecision(lt, stopRiesgo, StringResources.sK(), whyNot);
                    return;
                }
                if (State != State.Realtime)
                {
                    FtDecision(lt, stopRiesgo, StringResources.sK(),
                        StringResources.auk()); return;
                }
                // Only one real trade can be open at a time. ftRealT is cleared only by
                // FtExecution, or by FtOrderUpdate on a rejected or cancelled entry with no fills.
                if (ftRealT != null)
                {
                    FtDecision(lt, stopRiesgo, StringResources.sK(),
                        StringResources.auL() + ftRealT.Symbol + StringResources.aN()); return;
                }
                // no abrir si hay posiciones propias vivas o una entrada pendiente
                if (live.Count > 0 || (auto != null && auto.PendingEntry != null))
                {
                    FtDecision(lt, stopRiesgo, StringResources.sK(),
                        StringResources.aul()); return;
                }
                // precio ya del lado equivocado del stop: no se persigue
                if ((Closes[1][0] - lt.NetProfit) * lt.TradeCount <= 0)
                {
                    FtDecision(lt, stopRiesgo, StringResources.sK(),
                        StringResources.auM()); return;
                }
                // techo de pérdida del día del forward
                double piso = FtSimDayPnlNow();
                // FtSimDayPnlNow is compared with the negated limit. With FtPerdidaMaxDiaSim at
                // 300, a day total of -320 blocks the trade and -250 lets it through.
                if (piso <= -FtPerdidaMaxDiaSim)
                {
                    FtDecision(lt, stopRiesgo, StringResources.sK(),
                        StringResources.aum() + piso.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.auN()
                        + FtPerdidaMaxDiaSim.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Lc());
                    return;
                }
                // Picks the series. Example with SmallMoveLimit at 100: a 4-point risk gives 80,
                // so series 1 with 1 contract. A 10-point risk gives 200 and then 60, so
                // mnqPositionIndex with 3 contracts, if that index is above 0. A 20-point risk
                // gives 120 at the second test, so -1 and the trade is refused below.
                int pruebaBip = stopRiesgo * 20.0 <= ForwardTest2.SmallMoveLimit ? 1
                    : (stopRiesgo * 6.0 <= ForwardTest2.SmallMoveLimit && mnqPositionIndex > 0 ? mnqPositionIndex : -1);
                int pruebaQty = pruebaBip == 1 ? 1 : 3;
                string pruebaNote = StringResources.B();
                if (pruebaBip < 0)
                {
                    FtDecision(lt, stopRiesgo, StringResources.sK(),
                        stopRiesgo * 6.0 <= ForwardTest2.SmallMoveLimit
                            ? StringResources.auO() + ftMnqName + StringResources.aN()
                            : StringResources.aun() + ForwardTest2.SmallMoveLimit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.aRQ() + FormatPrice(stopRiesgo) + StringResources.aIk());
                    return;
                }
                // With FtPrueba Mnq set, the first trade that would go to series 1 is sent once to
                // the mnqPositionIndex series with 3 contracts instead. ftForcedDone keeps this
                // from happening again. If no such series exists, the trade stays on series 1 and
                // only the note changes.
                if (pruebaBip == 1 && FtPruebaMnq && !ftForcedDone)
                {
                    if (mnqPositionIndex > 0)
                    {
                        pruebaBip = mnqPositionIndex;
                        pruebaQty = 3;
                        ftForcedDone = true;
                        pruebaNote = StringResources.auo();
                    }
                    else
                    {
                        pruebaNote = StringResources.auP() + ftMnqName + StringResources.aN();
                    }
                }
                string foreignNq = ForeignNqText();
                if (foreignNq != null)
                {
                    FtDecision(lt, stopRiesgo, StringResources.sK(), foreignNq);
                    return;
                }
                // Positions is indexed by the chosen series, so the account position on that
                // series must be flat before a new entry goes out.
                if (Positions[pruebaBip].MarketPosition != MarketPosition.Flat)
                {
                    FtDecision(lt, stopRiesgo, StringResources.sK(),
                        StringResources.aup() + (pruebaBip == 1 ? StringResources.CF() : StringResources.PY())
                        + (pruebaBip == 1 && live.Count > 0 ? StringResources.auQ() : StringResources.B())
                        + StringResources.auq());
                    return;
                }
                // The shared state is set before the order goes out, because FtOrderUpdate and
                // FtExecution can fire during EnterLong or EnterShort and match orders by
                // ftRealName. ftRealLeft stays 0 until the entry fill arrives.
                ftRealT = lt;
                ftRealName = StringResources.aUT() + lt.RowNumber;
                ftRealBip = pruebaBip;
                ftRealQty = pruebaQty;
                ftRealLeft = 0; ftRealFill = 0; ftRealPnl = 0; ftRealExit = StringResources.B();
                // The stop is registered under the entry signal name before the entry, so it is
                // attached to that entry when it fills.
                SetStopLoss(ftRealName, CalculationMode.Price, lt.NetProfit, false);
                if (lt.TradeCount > 0) EnterLong(pruebaBip, pruebaQty, ftRealName);
                else EnterShort(pruebaBip, pruebaQty, ftRealName);
                FtDecision(lt, stopRiesgo,
                    StringResources.auR() + pruebaQty + StringResources.Bs() + (pruebaBip == 1 ? StringResources.CF() : StringResources.PY()),
                    pruebaNote);
                FtDraw(StringResources.aUn() + lt.RowNumber,
                    StringResources.aur() + pruebaQty + StringResources.Bs()
                    + (pruebaBip == 1 ? StringResources.CF() : StringResources.PY())
                    + (pruebaBip == 1 ? StringResources.B() : StringResources.auS() + ForwardTest2.SmallMoveLimit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Lc())
                    + StringResources.MQ() + FormatPrice(lt.NetProfit) + StringResources.aM() + FormatPrice(stopRiesgo) + StringResources.aIk(),
                    lt.StartTime, lt.TradeCount > 0 ? Lows[1][0] : Highs[1][0], System.Windows.Media.Brushes.Gold, lt.TradeCount > 0 ? 34 : -34);
                // FtStopLine draws the stop level on the chart. FtStopLineOff removes it when the
                // trade closes.
                FtStopLine(lt.NetProfit, StringResources.aus() + FormatPrice(lt.NetProfit) + StringResources.a() + pruebaQty + StringResources.Bs()
                    + (pruebaBip == 1 ? StringResources.CF() : StringResources.PY()));
                Log(StringResources.auT(), StringResources.aut() + (lt.TradeCount > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Bs() + pruebaQty + StringResources.Bs() + (pruebaBip == 1 ? StringResources.CF() : StringResources.PY()) + StringResources.a() + lt.Symbol + StringResources.a() + lt.Exchange + StringResources.MQ() + FormatPrice(lt.NetProfit)
                    + (pruebaNote.Length > 0 ? StringResources.a() + pruebaNote : StringResources.B()));
                return;
            }
            // Draws a label at the event's EndTime, using GrossProfit as both price and text.
            if (e.Title == StringResources.adP())
            {
                Log(StringResources.auU(), e.Label);
                FtDraw(StringResources.auu() + lt.RowNumber, StringResources.auV() + FormatPrice(lt.GrossProfit) + StringResources.a() + lt.Comment, lt.EndTime, lt.GrossProfit, System.Windows.Media.Brushes.SlateGray, lt.TradeCount > 0 ? 50 : -50);
                return;
            }
            if (e.Title == StringResources.aIL())
            {
                // Each exported line is appended as it is. Field 13, parsed as an invariant
                // number, is passed to RecordOutcome together with field 9. Lines with 13 or fewer
                // fields, or with a field 13 that does not parse, are written but not recorded.
                foreach (string fl in ForwardTest2.ExportTrade(lt))
                {
                    FtWrite(StringResources.aqp(), PositionManager.Separator(), fl);
                    string[] f2 = fl.Split(';');
                    if (f2.Length > 13 && double.TryParse(f2[13], NumberStyles.Float, CultureInfo.InvariantCulture, out double fResid))
                        ForwardTest2.RecordOutcome(lt.Symbol, f2[9], fResid);
                }
                return;
            }
            if (e.Title == StringResources.Pw())
            {
                // e.Weight carries the new stop price. e.Label may be null, so it is replaced
                // before it is joined into text.
                Log(StringResources.auv(), lt.Symbol + StringResources.auW() + FormatPrice(e.Weight) + StringResources.a() + (e.Label ?? StringResources.B()));
                // sólo la operación con orden real mueve su stop
                ftPhase = ToEtNowHm() + StringResources.auw() + lt.Symbol + StringResources.auW() + FormatPrice(e.Weight) + StringResources.a() + (e.Label ?? StringResources.B());
                // ReferenceEquals checks that this is the same object as the real trade. The check
                // on ftRealLeft skips the stop move before the entry fills and after the position
                // is flat.
                if (ReferenceEquals(lt, ftRealT) && ftRealLeft > 0) { SetStopLoss(ftRealName, CalculationMode.Price, e.Weight, false); FtStopLine(e.Weight, StringResources.aus() + FormatPrice(e.Weight) + StringResources.a() + (e.Label ?? StringResources.B())); }
                return;
            }
            if (e.Title == StringResources.aEr())
            {
                // Each closed trade is appended as a CSV row with lt.Header() as the header.
                FtWrite(StringResources.aqP(), lt.Header(), lt.ToCsvLine());
                Log(StringResources.auU(), e.Label);
                ftPhase = ToEtNowHm() + StringResources.Bs() + e.Label;
                string clDur = StringResources.auX() + lt.RowNumber;
                string clDet = StringResources.aux() + lt.Symbol + StringResources.a() + lt.Description + StringResources.a() + lt.BestValue.ToString(StringResources.ahS(), CultureInfo.InvariantCulture) + StringResources.aIY() + lt.AverageValue.ToString(StringResources.aIy(), CultureInfo.InvariantCulture) + StringResources.aRQ() + lt.Comment + StringResources.aN();
                FtDraw(clDur, clDet, lt.ClosedTime, lt.Exposure, lt.BestValue >= 0 ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.IndianRed, lt.TradeCount > 0 ? -18 : 18);
                // liquidar el residuo sólo si es la operación con orden real
                if (ReferenceEquals(lt, ftRealT) && ftRealLeft > 0)
                {
                    // Setting ftRealExit here keeps this description as the exit label, because
                    // FtExecution only fills ftRealExit while it is still empty.
                    ftRealExit = lt.Description;
                    // Closes the remaining ftRealLeft contracts on the real trade's series under a
                    // name that includes the row number. The fills are then settled in
                    // FtExecution.
                    if (lt.TradeCount > 0) ExitLong(ftRealBip, ftRealLeft, StringResources.aUt() + lt.RowNumber, ftRealName);
                    else ExitShort(ftRealBip, ftRealLeft, StringResources.aUt() + lt.RowNumber, ftRealName);
                }
            }
        }

        // estado de la orden de la operación real (identificada por nombre)
        private void FtOrderUpdate(NinjaTrader.Cbi.Order order, NinjaTrader.Cbi.OrderState st, string nativeError)
        {
            // A rejected order named StringResources.arF() while contracts remain leads to a
            // forced exit of the remainder. A rejected entry with nothing filled clears ftRealT,
            // so the next trade can open.
            if (st == NinjaTrader.Cbi.OrderState.Rejected)
            {
                // The rejection and the broker's native error text are logged first, whatever the
                // order's name.
                Log(StringResources.auT(), StringResources.aSk() + order.Name + StringResources.arj() + nativeError);
                if (order.Name == StringResources.arF() && ftRealLeft > 0 && ftRealT != null)
                {
                    ftRealExit = StringResources.arH();
                    if (ftRealT.TradeCount > 0) ExitLong(ftRealBip, ftRealLeft, StringResources.aUt() + ftRealT.RowNumber, ftRealName);
                    else ExitShort(ftRealBip, ftRealLeft, StringResources.aUt() + ftRealT.RowNumber, ftRealName);
                }
                else if (order.Name == ftRealName && ftRealLeft == 0) ftRealT = null;
            }
            // entrada cancelada sin fills — no dejar la operación real trabada
            if (order.Name == ftRealName && st == NinjaTrader.Cbi.OrderState.Cancelled && order.Filled == 0)
            {
                ftRealT = null;
            }
        }

        // fill de la entrada y de cada tramo de salida — liquida el PnL y lo anota
        private void FtExecution(NinjaTrader.Cbi.Order o, double price, int qty, DateTime time)
        {
            // Executions are ignored when no real trade is being tracked.
            if (ftRealT == null) return;
            double pv = ftRealBip == 1 ? PointValue() : 2.0;       // forward MES normal / MNQ prueba
            if (o.Name == ftRealName)                              // fill de la ENTRADA
            {
                // o.Filled is the order's total fill so far, so repeated entry callbacks overwrite
                // ftRealLeft instead of adding to it.
                ftRealFill = o.AverageFillPrice; ftRealLeft = o.Filled; ftRealInLocal = time;
                Log(StringResources.auT(), StringResources.auY() + ftRealQty + StringResources.Bs() + (ftRealBip == 1 ? StringResources.CF() : StringResources.PY()) + StringResources.dF() + FormatPrice(ftRealFill) + StringResources.a() + ftRealT.Symbol);
                return;
            }
            // Exits are matched to the trade by the entry signal name they were sent from.
            if (o.FromEntrySignal != ftRealName) return;           // otra operación
            ftRealLeft -= qty;
            // Example with TradeCount 1, a fill at 100.00 and pv 2.0: exiting 2 contracts at 102
            // adds 8, leaving 1. Exiting the last one at 101 adds 2, for a gross total of 10.
            ftRealPnl += (price - ftRealFill) * ftRealT.TradeCount * qty * pv;
            // Only the first exit sets the label. An exit from the order named arF() is labelled
            // with the Pw() text, and any other exit uses its order name.
            if (ftRealExit.Length == 0) ftRealExit = o.Name == StringResources.arF() ? StringResources.Pw() : o.Name;
            if (ftRealLeft > 0) return;                            // tramo parcial — esperar el último
            // Series 1 pays BaseCost once per trade. The other series pays TrailCost for each
            // contract: at 3 contracts, the cost is three times TrailCost.
            double comisionFt = ftRealBip == 1 ? ForwardTest2.BaseCost : ForwardTest2.TrailCost * ftRealQty;
            // The day total is keyed by the exit time converted by ToEt.
            FtSimDayAdd(ToEt(time), ftRealPnl - comisionFt);        // la foto del día es NETA
            var inv = CultureInfo.InvariantCulture;
            // One row per closed real trade. The exit label has the field separator replaced so it
            // cannot split the row.
            FtWrite(StringResources.aUS(), StringResources.auy(),
                string.Join(StringResources.Bp(), new[] {
                ftRealT.Symbol, ftRealT.Exchange, ftRealT.TradeCount > 0 ? StringResources.bD() : StringResources.bc(),
                ftRealBip == 1 ? StringResources.CF() : StringResources.PY(), ftRealQty.ToString(inv), FormatPrice(ftRealFill),
                FormatPrice(ftRealT.NetProfit), FormatPrice(price), ftRealExit.Replace(StringResources.Bp(), StringResources.BS()),
                ftRealPnl.ToString(StringResources.Eo(), inv), (ftRealPnl - comisionFt).ToString(StringResources.Eo(), inv), time.ToString(StringResources.BQ(), inv) }));
            Log(StringResources.auT(), StringResources.auZ() + ftRealT.Symbol + StringResources.a() + ftRealExit + StringResources.a() + ftRealPnl.ToString(StringResources.aIy(), inv) + StringResources.auz());
            FtDraw(StringResources.aVA() + ftRealT.RowNumber,
                   StringResources.aVa() + ftRealQty + StringResources.Bs() + (ftRealBip == 1 ? StringResources.CF() : StringResources.PY()) + StringResources.a() + ftRealExit + StringResources.a() + ftRealPnl.ToString(StringResources.aqN(), inv) + StringResources.aVB(),
                   ToEt(time), price, ftRealPnl >= 0 ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.IndianRed, ftRealT.TradeCount > 0 ? -32 : 32);
            try   // cierre anotado en la lista del panel y en el archivo de cierres
            {
                // Builds the closed-trade record from the fill, the last exit price and the
                // initial stop. Points is signed by TradeCount in the same way as the PnL.
                var c = new Closed { InLocal = ftRealInLocal, OutLocal = time,
                    Setup = StringResources.aVb() + ftRealT.Symbol + StringResources.aM() + ftRealQty + StringResources.Bs() + (ftRealBip == 1 ? StringResources.CF() : StringResources.PY()) + StringResources.aN(),
                    EventId = ftRealT.Exchange, Exit = ftRealExit, Dir = ftRealT.TradeCount, Qty = ftRealQty,
                    Tranches = 1, Entry = ftRealFill, ExitPx = price, InitStop = ftRealT.NetProfit,
                    Pnl = ftRealPnl, Points = (price - ftRealFill) * ftRealT.TradeCount };
                if (ftRealT.Portfolio != null)
                {
                    foreach (string s in ftRealT.Portfolio.Journal)
                    {
                        // Takes the first five characters of a journal line as a time tag, and the
                        // text after '→' up to the first space as the price.
                        string tt = s.Length >= 5 ? s.Substring(0, 5) : StringResources.B(); int ar = s.IndexOf('→');
                        string px = ar > 0 ? s.Substring(ar + 1).Trim() : StringResources.B(); int spc = px.IndexOf(' '); if (spc > 0) px = px.Substring(0, spc);
                        // Be and Lock are filled only while they still hold the It() value, so the
                        // first matching line wins. Trail is overwritten on every match, so the
                        // last matching line wins.
                        if (s.Contains(StringResources.lA()) && c.Be == StringResources.It()) c.Be = StringResources.atn() + tt + StringResources.Ee() + px;
                        else if (s.Contains(StringResources.la()) && c.Lock == StringResources.It()) c.Lock = StringResources.atn() + tt + StringResources.Ee() + px;
                        else if (s.Contains(StringResources.lB()) || s.Contains(StringResources.atO())) c.Trail = StringResources.ato() + tt + StringResources.Ee() + px;
                    }
                }
                // The list is updated under a lock on itself and keeps at most 400 entries,
                // dropping the oldest first.
                lock (closedList) { closedList.Add(c); if (closedList.Count > 400) closedList.RemoveAt(0); }
                // ClosedFile can return null, and then no line is appended.
                string cpath = ClosedFile(); if (cpath != null) File.AppendAllText(cpath, c.ToLine() + Environment.NewLine, Encoding.UTF8);
                // refrescar marcas/resumen al cerrar
                if (ChartControl != null) ChartControl.Dispatcher.InvokeAsync(() => { try { ChartControl.InvalidateVisual(); } catch { } });
            }
            catch { }
            // soltar todo vínculo de la operación cerrada
            ftRealT = null; ftRealName = StringResources.B(); ftRealBip = -1;
            FtStopLineOff();                                       // quitar la línea del stop al cerrar
        }

        // CSV propio del forward en vivo, uno por cuenta + contrato
        private string FtPath(string kind)
        {
            string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.afH(), StringResources.ux());
            Directory.CreateDirectory(dir);
            var sb = new System.Text.StringBuilder();
            string raw = (Account != null ? Account.Name : StringResources.Ce()) + StringResources.Bb() + (MainInst != null ? MainInst.FullName : StringResources.Ce());
            foreach (char cx in raw) sb.Append(char.IsLetterOrDigit(cx) || cx == '-' || cx == '_' ? cx : '_');
            return Path.Combine(dir, kind + StringResources.Bb() + sb + StringResources.aVC());
        }

        /// <summary>
        /// Returns null, not an empty sequence, when the file does not exist, so callers must check
        /// for null.
        /// </summary>
        private IEnumerable<string> FtRead(string kind) { string path = FtPath(kind); return File.Exists(path) ? File.ReadAllLines(path) : null; }

        /// <summary>
        /// Uses the same naming as FtPath but in a different folder, and after each line it also
        /// sends the row through Notifier.Send. Any failure, including a failure in Notifier.Send,
        /// is swallowed.
        /// </summary>
        private void AutoWrite(string kind, string header, string line)
        {
            if (State != State.Realtime) return;                    // sólo en vivo
            try
            {
                string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.afH(), StringResources.abU());
                Directory.CreateDirectory(dir);
                var sb = new System.Text.StringBuilder();
                string raw = (Account != null ? Account.Name : StringResources.Ce()) + StringResources.Bb() + (MainInst != null ? MainInst.FullName : StringResources.Ce());
                foreach (char c in raw) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
                string path = Path.Combine(dir, kind + StringResources.Bb() + sb + StringResources.aVC());
                Utf8FileHelper.AppendLine(path, header, line);
                Notifier.Send(kind, header, line, Account != null ? Account.Name : StringResources.B(), MainInst != null ? MainInst.FullName : StringResources.B());
            }
            catch { }
        }
        /// <summary>
        /// Builds the same path as FtPath(kind). Utf8FileHelper gets both the header and the line
        /// for every row.
        /// </summary>
        private void FtWrite(string kind, string header, string line)
        {
            if (State != State.Realtime) return;                    // nunca desde el histórico
            try
            {
                string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.afH(), StringResources.ux());
                Directory.CreateDirectory(dir);
                var sb = new System.Text.StringBuilder();
                string raw = (Account != null ? Account.Name : StringResources.Ce()) + StringResources.Bb() + (MainInst != null ? MainInst.FullName : StringResources.Ce());
                foreach (char c in raw)
                    sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
                string path = Path.Combine(dir, kind + StringResources.Bb() + sb + StringResources.aVC());
                Utf8FileHelper.AppendLine(path, header, line);   // header fijo + linea, sólo Append
            }
            catch { }   // el log es apoyo — nunca detener la estrategia
        }
        // archivo de la tabla de setups, por cuenta + contrato
        string RiskFile()
        {
            if (IsBacktestAccount()) return null;
            string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.afH(), StringResources.aRk());
            Directory.CreateDirectory(dir);
            var sb = new System.Text.StringBuilder();
            string raw = (Account != null ? Account.Name : StringResources.Ce()) + StringResources.Bb() + (MainInst != null ? MainInst.FullName : StringResources.Ce());
            foreach (char c in raw) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return Path.Combine(dir, StringResources.aVc() + sb + StringResources.wU());
        }
        private void SaveRisk()
        {
            try
            {
                // riskSaved is updated only after a successful write. If the write fails, the same
                // content is tried again on the next call.
                string ser = auto.SetupCooldown.Serialize();
                if (ser == riskSaved) return;           // nada cambió
                string path = RiskFile(); if (path == null) return;
                File.WriteAllText(path, ser); riskSaved = ser;
            }
            catch { }
        }

        // el estado se guarda como mucho cada 20 s
        private void WriteStatus(SessionContext o)
        {
            // lastStatus is set before the try, so a failed write still waits 20 seconds before
            // the next attempt.
            if ((DateTime.Now - lastStatus).TotalSeconds < 20) return;   // no saturar el disco
            lastStatus = DateTime.Now;
            try
            {
                string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), StringResources.sz(), StringResources.afH(), StringResources.aVD());
                Directory.CreateDirectory(dir);
                string inst = MainInst != null ? MainInst.FullName : StringResources.Ce();   // archivo distinto por contrato/cuenta
                string acc = Account != null ? Account.Name : StringResources.Ce();
                var cs = new System.Text.StringBuilder();
                // The suffix puts the instrument before the account, which is the reverse of the
                // other file names in this file.
                foreach (char c in inst + StringResources.Bb() + acc) cs.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
                string sufijo = cs.ToString();
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(StringResources.aQO() + inst + StringResources.aQP() + acc + StringResources.aVd() + DateTime.Now.ToString(StringResources.uk(), CultureInfo.InvariantCulture) + StringResources.aVE() + o.CurrentTime.ToString(StringResources.BQ(), CultureInfo.InvariantCulture));
                sb.AppendLine(StringResources.aDg() + panelHead + StringResources.a() + panelResult);
                sb.AppendLine(StringResources.aVe() + panelMotive);
                if (auto.LastBlockReason.Length > 0) sb.AppendLine(StringResources.aVF() + auto.LastBlockReason);
                if (auto.LastBlockLine.Length > 0) sb.AppendLine(StringResources.aVf() + auto.LastBlockLine);
                sb.AppendLine(StringResources.aVG() + RiesgoUsd.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.aVg() + MaxContratos
                    + StringResources.aVH() + PerdidaMaxDia.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.aVh() + MaxOperacionesDia
                    + StringResources.aTA() + MaxPerdidasSeguidas + StringResources.aVI() + auto.LastRiskUsd + StringResources.aVi() + auto.TimeWindow.DescribeSchedule() + StringResources.aVJ()
                    + FiltroNoticias + StringResources.aVj() + (auto.AllowWithOpenCount ? StringResources.aVK() : StringResources.dQ()));
                sb.AppendLine(StringResources.aVk());
                foreach (var r in rows) sb.AppendLine(r.L + StringResources.LP() + r.V);
                sb.AppendLine(StringResources.aVL());
                foreach (SetupDescriptor p in auto.SetupBook.setupsByKind.Values)
                {
                    // Skips setups whose description equals MM(), and setups with phase 0 and no
                    // description.
                    if (p.Description == StringResources.MM()) continue;
                    if (p.Phase == 0 && p.Description.Length == 0) continue;
                    sb.AppendLine(SetupDescriptor.KindToText(p.Kind) + StringResources.a() + SetupDescriptor.PhaseToText(p.Phase) + (p.Rank != 0 ? (p.Rank > 0 ? StringResources.PL() : StringResources.Pk()) : StringResources.B()) + (p.Description.Length > 0 ? StringResources.a() + p.Description : StringResources.B()) + (p.Caption.Length > 0 ? StringResources.MO() + p.Caption : StringResources.B()));
                }
                sb.AppendLine(StringResources.aVl());
                // últimas 15 líneas del registro de bloqueos
                int skip = Math.Max(0, auto.BlockLog.Count - 15);
                for (int i = skip; i < auto.BlockLog.Count; i++) sb.AppendLine(auto.BlockLog[i]);
                string file = Path.Combine(dir, StringResources.aVM() + sufijo + StringResources.wU());
                // escritura atómica: temporal + reemplazo
                string tmp = file + StringResources.Bl();
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }
            catch { }
        }
    }
}
