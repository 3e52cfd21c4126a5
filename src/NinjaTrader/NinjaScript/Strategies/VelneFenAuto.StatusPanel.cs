/*
 * Turns one SessionContext snapshot into the strategy's status panel and its chart level lines.
 * UpdatePanel builds an ordered list of label, value and color-code rows through a local helper,
 * then publishes them into the rows field and sets the panel header, color, result and motive
 * fields. Reconciliation and foreign-position states are applied last, so they override the header
 * chosen from the automation state. Realtime passes also log foreign-position text, write status,
 * save risk and force a redraw. DrawLevels draws or removes horizontal lines under fixed tags, so
 * each call replaces the previous lines.
 */
#region Using declarations
using System;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript.DrawingTools;
using VelneFenLib;
using Licensing;
using App.Protection;
using App.Trading.Zones;
using Trading3;
using Resources;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
	public partial class VelneFenAuto : Strategy
	{
		/// <summary>
		/// Rebuilds every panel row on each call and keeps no rows from earlier calls; sim only
		/// changes the account row's label and color.
		/// </summary>
		private void UpdatePanel(SessionContext o, bool sim)
		{
			// foreignText is recomputed only in Realtime, so in other states it keeps whatever
			// value it last had, and the rows and overrides below use that value.
			if (State == State.Realtime)
			{
				// Looks for foreign position text only when there are no live entries, no open
				// automated trades and RecOwnsFamily() is false; in every other case the text is
				// cleared to null.
				foreignText = (live.Count == 0 && auto.OpenTrades.Count == 0 && !RecOwnsFamily()) ? ForeignNqText() : null;
				// foreignLogged lets the message be logged once each time it appears; clearing the
				// flag when the text goes away lets a later reappearance log again.
				if (foreignText != null && !foreignLogged) { foreignLogged = true; Log(StringResources.aEQ(), foreignText); }
				else if (foreignText == null) foreignLogged = false;
			}
			System.Collections.Generic.List<Row> rs = new System.Collections.Generic.List<Row>();
			// Replaces a null value with StringResources.B() so no row carries a null, and returns
			// the created Row so a caller can keep a reference to it, as the profit row does
			// further down.
			Func<string,string,int,Row> add = (l,v,c) => { Row r = new Row { L = l, V = v ?? StringResources.B(), C = c }; rs.Add(r); return r; };
			// The session name is computed once and reused by the schedule row and the trade-count
			// row.
			string nq = MarketSchedule.SessionNameAt(o.CurrentTime);
			add(StringResources.tA(), StringResources.UR(), 0);
			if (LicenseReporter.GetLicenseKind(LicenseInfo) == ScLicenseKind.Expired) add(StringResources.XO(), LicenseReporter.DescribeLicenseNow(LicenseInfo) + StringResources.aSD(), 3);
			// With a valid license the edition is copied into updVersion and the owner is appended
			// only when it is non-empty; updPrinted limits the console print to the first valid
			// pass.
			if (LicenseManager.IsLicenseValid(LicenseInfo)) { updVersion = LicenseInfo.Edition; string ntfTxt = LicenseManager.GetRegisteredOwner(LicenseInfo.Edition); add(StringResources.aSd(), StringResources.aSE() + LicenseInfo.Edition + StringResources.aSe() + (ntfTxt.Length > 0 ? StringResources.a() + ntfTxt : StringResources.B()), 4); if (!updPrinted) { updPrinted = true; Print(StringResources.aSF() + LicenseInfo.Edition + StringResources.aSf()); } }
			else { updVersion = StringResources.B(); if (licensed) add(StringResources.aSd(), StringResources.xM(), 1); }
			if (updMsg.Length > 0) add(StringResources.aSG(), updMsg, 2);
			// In forward-test mode the row shows the armed state, otherwise the automation on/off
			// state; the color depends on AutoShown() either way.
			add(StringResources.tE(), FtMode() ? (ftArmed ? StringResources.aSI() : StringResources.aSh()) : (auto.AutoOn ? StringResources.aSH() : StringResources.aSg()), AutoShown() ? 1 : 3);
			add(StringResources.tC(), (sim ? StringResources.aSJ() : StringResources.aSi()) + (Account != null ? Account.Name : StringResources.B()), sim ? 0 : 2);
			// The invariant culture keeps the time text the same on any machine locale.
			add(StringResources.aSj(), o.CurrentTime.ToString(StringResources.IF(), System.Globalization.CultureInfo.InvariantCulture), 0);
			// Picks the value by precedence: the info note if present (color 2), then the
			// structure summary (color 3), then a fallback text (color 1).
			string owner=TradeEngine.SummarizeStructures(o); add(StringResources.tO(), auto.InfoNote.Length>0?auto.InfoNote:(owner.Length>0?StringResources.aSk()+owner:StringResources.aSK()), auto.InfoNote.Length>0?2:(owner.Length>0?3:1));
			// Color 1 means GetNotTradingMessage returned null for the current time; any message
			// gives color 2.
			add(StringResources.nt(), nq + StringResources.aSL() + auto.TimeWindow.DescribeSchedule(), auto.TimeWindow.GetNotTradingMessage(o.CurrentTime) == null ? 1 : 2);
			add(StringResources.Iz(), Direccion == MpDireccion.Any ? StringResources.aSm() : (Direccion == MpDireccion.SoloLargos ? StringResources.aSM() : StringResources.aSl()), 0);
			// All forward-test rows appear only when ForwardTest2 is set.
			if (ForwardTest2 != null)
			{
				add(StringResources.aSN(), StringResources.aSn() + (FtRealPossible(sim) ? StringResources.aSo() + FtAlcTxt() + StringResources.aSP() : ForwardOrdenesSim ? StringResources.aSO() + FtRealWhyNot(sim) : StringResources.B()), 4);
				add(StringResources.aSp(), ForwardTest2.LastStatus.Length > 0 ? ForwardTest2.LastStatus : StringResources.aSQ(), 0);
				string run = TemplateName();
				// A template is treated as foreign when its upper-cased name contains the resource
				// token; such a row shows the name with color 3.
				bool foreign = run.ToUpperInvariant().Contains(StringResources.alk());
				// For a non-foreign template the row chains the diff count, the simulated day P&L
				// against FtPerdidaMaxDiaSim, and the forced-test state, each part present only
				// when its condition holds.
				add(StringResources.aSq(), (foreign ? StringResources.aSU() + run + StringResources.aSu() : StringResources.aSR() + (ftDiffs.Count > 0 ? StringResources.a() + ftDiffs.Count + StringResources.aSr() : StringResources.B()) + (ForwardOrdenesSim ? StringResources.aSS() + FtSimDayPnlNow().ToString(StringResources.aqN(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.aSs() + FtPerdidaMaxDiaSim.ToString(StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.Ls() : StringResources.B()) + (FtPruebaMnq ? (ftForcedDone ? StringResources.aSt() : StringResources.aST()) : StringResources.B())), foreign ? 3 : 1);
				add(StringResources.aSV(), FtSesText(), 0);
				add(StringResources.aSv(), ForwardTest2.BuildSummary(), 0);
				add(StringResources.aSW(), ForwardTest2.Scanner.Describe(), 0);
				// The real forward position row is detailed only while ftRealT exists and
				// ftRealLeft is above zero; otherwise a shorter row follows.
				if (ftRealT != null && ftRealLeft > 0)
				{
					// Bar series index 1 uses the instrument's PointValue(); any other index uses
					// a fixed 2 per point.
					double pv = ftRealBip == 1 ? PointValue() : 2d;
					// Unrealized P&L is (last - fill) * TradeCount * qty * pv, with TradeCount
					// giving the sign; e.g. last 18010, fill 18000, TradeCount 1, qty 2, pv 2
					// gives 40, and TradeCount -1 gives -40.
					double last = Closes[ftRealBip][0], un = (last - ftRealFill) * ftRealT.TradeCount * ftRealQty * pv;
					add(StringResources.aSw(), StringResources.aSX() + ftRealT.Symbol + StringResources.Bs() + (ftRealT.TradeCount > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.a() + ftRealQty + StringResources.Bs() + (ftRealBip == 1 ? StringResources.CF() : StringResources.PY()) + StringResources.su() + FormatPrice(ftRealFill) + StringResources.MQ() + FormatPrice(ftRealT.NetProfit) + StringResources.a() + un.ToString(StringResources.aqN(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.@or() + ftRealT.Description, un >= 0 ? 1 : 3);
				}
				else add(StringResources.aSw(), ftRealT != null ? StringResources.aSY() + ftRealT.Symbol + StringResources.aN() : StringResources.aSx(), 0);
				// The idle text is shown only when there is no real trade, the tester is idle and
				// it has no open trades; the current phase is appended when it is non-empty.
				add(StringResources.aSy(), ftRealT == null && ForwardTest2.Idle && ForwardTest2.OpenTrades.Count == 0 ? StringResources.aSz() + (ftPhase.Length > 0 ? StringResources.asA() + ftPhase : StringResources.B()) : (ftPhase.Length > 0 ? ftPhase : StringResources.aSZ()), 0);
				add(StringResources.asa(), string.Concat(new object[] { ForwardTest2.TotalTradesOpened, StringResources.asB(), ForwardTest2.OpenTrades.Count, StringResources.asb(), ForwardTest2.ProtectedStopCount, StringResources.asC(), ftRealT != null ? StringResources.asc() + ftRealT.Exchange + StringResources.aN() : StringResources.B() }), 0);
				add(StringResources.asD(), ForwardTest2.DescribeSetups(), 0);
				add(StringResources.asd(), StringResources.asE() + ForwardTest2.SetupNames(), 0);
				bool any = false;
				// Adds one row with color 4 for each setup whose Apto flag is set.
				foreach (ReturnTracker r in ForwardTest2.Setups) if (r.Apto) { any = true; add(StringResources.ase(), ForwardTest2.SetupReport(r), 4); }
				// A single placeholder row stands in when no setup qualified.
				if (!any) add(StringResources.ase(), StringResources.asF(), 0);
			}
			add(StringResources.cW(), o.IsActive ? FormatPrice(o.Poc) + StringResources.asG() + (o.Note.Contains(StringResources.asg()) ? StringResources.ash() : StringResources.asH()) : StringResources.asf(), o.IsActive ? 1 : 2);
			add(StringResources.hv(), o.IsClosing ? FormatPrice(o.Ask) + (o.IsPaused ? StringResources.asG() : StringResources.KX()) + (o.Comment.Length > 0 ? StringResources.a() + o.Comment.ToLowerInvariant() : StringResources.B()) : StringResources.asf(), o.IsClosing ? 1 : 2);
			// A NaN Mid yields the placeholder text with color 0; otherwise Mid and Last are shown
			// with color 1.
			add(StringResources.mN(), (!double.IsNaN(o.Mid) ? FormatPrice(o.Mid) + StringResources.dr() + FormatPrice(o.Last) + StringResources.asG() : StringResources.asf()), double.IsNaN(o.Mid) ? 0 : 1);
			add(StringResources.asI(), (o.Context != null ? (o.Context.Direction > 0 ? StringResources.asJ() : o.Context.Direction < 0 ? StringResources.asi() : StringResources.B()) + o.Context.Summary : StringResources.It()), o.Context == null || o.Context.Direction == 0 ? 0 : 1);
			// Floor values above 0.15 or below -0.15 pick a directional text with color 1; e.g.
			// 0.2 is directional, while 0.1 and exactly 0.15 fall to the neutral text with color
			// 0.
			add(StringResources.tX(), (o.Floor > 0.15 ? StringResources.ask() : o.Floor < -0.15 ? StringResources.asK() : StringResources.asj()), (o.Floor > 0.15 || o.Floor < -0.15) ? 1 : 0);
			// Unlike the other rows, the ratio is formatted with a named culture taken from a
			// resource; color 3 when the filter blocks at the current time.
			add(StringResources.ns(), auto.VolatilityFilter.GetStatus(o.CurrentTime) + StringResources.asL() + auto.VolatilityFilter.CurrentRatio.ToString(StringResources.BX(), System.Globalization.CultureInfo.GetCultureInfo(StringResources.Iy())) + StringResources.asl(), auto.VolatilityFilter.IsBlocked(o.CurrentTime) ? 3 : 0);
			add(StringResources.asM(), auto.VolatilityMode == MpVolMode.StrategyFilter ? StringResources.asn() + (auto.StrategyFilterSetups.Count > 0 ? StringResources.asO() + auto.StrategyFilterSetups.Count + StringResources.aso() : StringResources.B()) : (auto.VolatilityMode == MpVolMode.External ? StringResources.asN() : StringResources.asm()), 0);
			// The news filter works in UTC, so the current time is converted first; ev stays null
			// when no filter exists.
			EconomicEvent ev = auto.NewsFilter != null ? auto.NewsFilter.NextEvent(ToUtcFromEt(o.CurrentTime)) : null;
			string newsTxt;
			// The event time is converted back with EtOf for display, and a suffix marks the
			// large-events-only mode.
			if (FiltroNoticias != MpNewsModo.Desactivado) newsTxt = (ev == null ? StringResources.asP() : ev.Title + StringResources.Bs() + EtOf(ev.EventTime).ToString(StringResources.aQs(), System.Globalization.CultureInfo.InvariantCulture)) + (FiltroNoticias == MpNewsModo.SoloGrandes ? StringResources.asp() : StringResources.B());
			else newsTxt = StringResources.asQ();
			add(StringResources.tM(), newsTxt, FiltroNoticias == MpNewsModo.Desactivado ? 3 : 0);
			// Gives these two setup kinds their own rows; the active-state row further down leaves
			// out their descriptions.
			foreach (MpSetupKind k in new MpSetupKind[] { MpSetupKind.ORMNew, MpSetupKind.Apertura5 })
			{
				SetupDescriptor sd = auto.SetupBook.setupsByKind[k];
				// A descriptor whose Description equals the resource sentinel is skipped;
				// confirmed or executing gives color 4, preparing 2, invalidated 3, anything else
				// 0.
				if (sd.Description != StringResources.MM()) add(k == MpSetupKind.ORMNew ? StringResources.asR() : StringResources.asq(), sd.Description + (sd.Caption.Length > 0 ? StringResources.MO() + sd.Caption : StringResources.B()), sd.Phase == MpSetupPhase.Confirmado || sd.Phase == MpSetupPhase.Ejecutando ? 4 : (sd.Phase == MpSetupPhase.Preparando ? 2 : (sd.Phase == MpSetupPhase.Invalidado ? 3 : 0)));
			}
			StatusReport kept = KeptPattern(o);
			string sel = kept == null ? StringResources.asr() : kept.Body + (kept.Side > 0 ? StringResources.PL() : kept.Side < 0 ? StringResources.Pk() : StringResources.B()) + StringResources.hE() + kept.Footer + (kept.Suffix.Length > 0 ? StringResources.MO() + kept.Suffix : StringResources.B());
			// Uses the same phase-to-color mapping as the setup rows, except that the executing
			// phase is not given color 4 here.
			add(StringResources.UD(), sel, kept == null ? 0 : (kept.SetupPhase == MpSetupPhase.Confirmado ? 4 : (kept.SetupPhase == MpSetupPhase.Preparando ? 2 : (kept.SetupPhase == MpSetupPhase.Invalidado ? 3 : 0))));
			add(StringResources.asS(), portfolio.Summarize() + StringResources.ass(), 0);
			if (acctBlocked) add(StringResources.asT(), StringResources.aQM(), 3);
			// Each of the following candidate rows is added only when its builder reports content,
			// and it takes the color the builder returns through its out parameter.
			string lr1Row; int lr1Col;
			if (Lr1PanelRow(out lr1Row, out lr1Col)) add(StringResources.aNW(), lr1Row, lr1Col);
			int cCol;
			string cRow = Cand23OsvRow(out cCol);
			if (cRow.Length > 0) add(StringResources.ast(), cRow, cCol);
			string c23 = Cand23P5Row();
			if (c23.Length > 0) add(StringResources.UM(), c23, 0);
			c23 = Cand23CtxRow(out cCol);
			if (c23.Length > 0) add(StringResources.asU(), c23, cCol);
			c23 = Cand23CtxSetupRow(out cCol);
			if (c23.Length > 0) add(StringResources.asu(), c23, cCol);
			c23 = Cand23RpcRow(out cCol);
			if (c23.Length > 0) add(StringResources.asV(), c23, cCol);
			// Color follows the ChartLevelState.State thresholds: 3 or more gives 4, 1 or 2 gives
			// 2, and below 1 gives 0.
			if (ChartLevelState != null) add(StringResources.aNv(), (portfolio.IncludeOptionFive ? StringResources.B() : StringResources.asv()) + ChartLevelState.BuildStatus() + (lastO5.Length > 0 ? StringResources.asA() + lastO5 : StringResources.B()), ChartLevelState.State >= 3 ? 4 : (ChartLevelState.State >= 1 ? 2 : 0));
			if (lastSel.Length > 0) add(StringResources.nx(), lastSel, 0);
			// Color 0 when the summary equals the resource default text; any other summary is
			// colored 2.
			add(StringResources.asW(), auto.SummaryText, auto.SummaryText == StringResources.kp() ? 0 : 2);
			add(StringResources.asw(), auto.SummaryLongText, auto.SummaryLongText == StringResources.kp() ? 0 : 2);
			add(StringResources.asX(), auto.LastSignalKey.Length > 0 ? auto.LastSignalKey : StringResources.asx(), auto.LastSignalKey.Length > 0 ? 4 : 0);
			if (auto.TopReasons.Count > 0) add(StringResources.asY(), string.Join(StringResources.a(), auto.TopReasons.ToArray()), 0);
			if (auto.OverlapText.Length > 0) add(StringResources.aCG(), auto.OverlapText, 0);
			SetupDescriptor hd = auto.SetupBook.GetBestState();
			add(StringResources.asy(), auto.ActiveSetupName + (hd != null && hd.Rank != 0 ? (hd.Rank > 0 ? StringResources.pc() : StringResources.pC()) : StringResources.B()), 0);
			// Appends the best descriptor's description except for the two kinds that already have
			// their own rows.
			add(StringResources.aIW(), auto.ActiveSetupPhase + (hd != null && hd.Description.Length > 0 && hd.Kind != MpSetupKind.ORMNew && hd.Kind != MpSetupKind.Apertura5 ? StringResources.a() + hd.Description : StringResources.B()), auto.ActiveSetupPhase == StringResources.ls() || auto.ActiveSetupPhase == StringResources.lT() ? 4 : (auto.ActiveSetupPhase == StringResources.lS() ? 2 : 0));
			// The prefix test is checked first, so a reason starting with that token is colored 3
			// even if it would match a later comparison.
			add(StringResources.asZ(), auto.ReasonText, auto.ReasonText.StartsWith(StringResources.Oe()) ? 3 : (auto.ReasonText == StringResources.oe() || auto.ReasonText == StringResources.Oj() ? 2 : (auto.ReasonText == StringResources.oc() ? 4 : 0)));
			// With per-session tracking, session trades, the limit, losses and the loss limit come
			// first; a MaxTrades of 0 or less shows a placeholder instead of a number, e.g. 2,
			// placeholder.
			add(StringResources.tI(), string.Concat(new object[] { auto.SetupCooldown.TrackPerSession ? string.Concat(new object[] { auto.SetupCooldown.GetTradeCount(o.CurrentTime), StringResources.dL(), auto.SetupCooldown.MaxTrades > 0 ? auto.SetupCooldown.MaxTrades.ToString(System.Globalization.CultureInfo.InvariantCulture) : StringResources.asz(), StringResources.aDC(), nq.ToLowerInvariant(), StringResources.aTA(), auto.SetupCooldown.GetLossCount(o.CurrentTime), StringResources.bi(), auto.SetupCooldown.MaxConsecutiveLosses, StringResources.aTa() }) : StringResources.B(), auto.SetupCooldown.TradeCount, StringResources.dL(), auto.SetupCooldown.MaxTrades > 0 ? auto.SetupCooldown.MaxTrades.ToString(System.Globalization.CultureInfo.InvariantCulture) : StringResources.asz(), StringResources.aTB(), auto.SetupCooldown.GetTradeCount(o.CurrentTime), StringResources.aDC(), nq.ToLowerInvariant() }), 0);
			string diaTxt=SuiteDayText(o.CurrentTime); if(diaTxt.Length>0) add(StringResources.aTb(), diaTxt, SuiteDayColor(o.CurrentTime));
			// Math.Max keeps the shown limit at least 1; MaxSimultaneas 0 displays as count/1.
			add(StringResources.aTC(), auto.OpenTrades.Count + StringResources.dL() + Math.Max(1, MaxSimultaneas), 0);
			if (OneShotE3A) add(StringResources.aTc(), auto.SetupBook.OsScanner.LegThreeStatus.Length > 0 ? auto.SetupBook.OsScanner.LegThreeStatus : StringResources.aTD(), 0);
			// Shows risk in points for each contract type, with Math.Max(1e-9, …) avoiding
			// division by zero; contracts are capped at 3. E.g. RiesgoUsd 600 and PointValue 20
			// give 30 points, and an alternate value of 2 with 3 contracts gives 100.
			if (auto.ContractsMode == MpContratosModo.NqOMnq)
				add(StringResources.aTd(), StringResources.aTE() + (RiesgoUsd / Math.Max(1e-9, PointValue())).ToString(StringResources.LL(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.aTe() + (auto.MaxContractsNq>0?Math.Min(3,auto.MaxContractsNq):3) + StringResources.aTF() + (RiesgoUsd / Math.Max(1e-9, auto.AlternatePointValue * (auto.MaxContractsNq>0?Math.Min(3,auto.MaxContractsNq):3))).ToString(StringResources.LL(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.Hf() + (auto.MaxContractsNq>0 ? StringResources.aTG() : StringResources.aTf()) + (auto.AllowScaling ? StringResources.B() : StringResources.aTg()) + (auto.SizingDetail.Length > 0 ? StringResources.aOX() + auto.SizingDetail : StringResources.B()), auto.AllowScaling ? 0 : 3);
			// Trade rows describe only the first open automated trade.
			if (auto.OpenTrades.Count > 0)
			{
				TradePosition t = auto.OpenTrades[0];
				// The loop does not stop at a match, so td ends as the last descriptor whose kind
				// text equals the entry tag, or null.
				SetupDescriptor td = null; foreach (SetupDescriptor e in auto.SetupBook.setupsByKind.Values) if (SetupDescriptor.KindToText(e.Kind)==t.EntryTag) td=e;
				add(StringResources.tF(), string.Concat(new object[] { t.Side>0 ? StringResources.bD() : StringResources.bc(), StringResources.ara(), t.Quantity, t.IsAutoManaged ? StringResources.aTH() : StringResources.Bs() + ChartRoot(), t.OpeningTag.Length > 0 ? StringResources.a() + t.OpeningTag : StringResources.B(), StringResources.dF(), FormatPrice(t.EntryPrice), StringResources.a(), t.EntryTag }), 4);
				add(StringResources.aTh(), FormatPrice(t.StopPrice) + StringResources.aTI() + TradePosition.PhaseLabel(t.Phase) + (t.Journal.Count > 0 ? StringResources.asA() + t.Journal[t.Journal.Count-1] : StringResources.B()), t.Phase==MpTradePhase.Inicial?2:1);
				// Keeps the row and its trade in profitRow and profitTm for later use; color 1
				// when (price - entry) * side >= 0, e.g. a short at 100 with price 98 gives 2,
				// which is color 1.
				profitRow = add(StringResources.aTi(), ProfitText(t, LivePx(o.Ceiling)), (LivePx(o.Ceiling)-t.EntryPrice)*t.Side>=0?1:3);
				profitTm = t;
				add(StringResources.aTJ(), StringResources.aTj() + TrailModo.ToString().ToLowerInvariant() + (t.Phase==MpTradePhase.Trailing || t.Phase==MpTradePhase.ProfitLock ? StringResources.aTK() : StringResources.B()), 0);
				// While no trailing stop is set (NaN), shows the TrailInicioR threshold at which
				// trailing starts instead.
				add(StringResources.aTk(), double.IsNaN(t.TrailStopPrice) ? StringResources.aTL() + TrailInicioR.ToString(StringResources.LL(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.LU() : FormatPrice(t.TrailStopPrice), 0);
				add(StringResources.aTl(), td != null ? SetupDescriptor.PhaseToText(td.Phase) + (td.Description.Length > 0 ? StringResources.a() + td.Description : StringResources.B()) : t.EntryTag, 0);
				add(StringResources.aTM(), t.StatusText.Length > 0 ? t.StatusText : StringResources.It(), 2);
			}
			// The scaling row appears when scaling is enabled or when the first open trade already
			// has more than one fill.
			if (Escalado || (auto.OpenTrades.Count > 0 && auto.OpenTrades[0].Fills.Count > 1))
			{
				TradePosition t = auto.OpenTrades.Count > 0 ? auto.OpenTrades[0] : null;
				// With no trade only the MaxTramos limit is shown; otherwise floating P&L uses
				// AverageRange when positive and PointValue() otherwise.
				string esc = t==null ? StringResources.aTN() + MaxTramos + StringResources.aTn()
					: string.Concat(new object[] { Math.Max(1,t.Fills.Count), StringResources.bi(), MaxTramos, StringResources.aTm(), t.Quantity, StringResources.PK(), FormatPrice(t.EntryPrice), StringResources.MQ(), FormatPrice(t.StopPrice), StringResources.aqg(), t.FloatingPnl(t.AverageRange>0?t.AverageRange:PointValue()).ToString(StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture), StringResources.Ls(), auto.SizingNote.Length > 0 ? StringResources.a() + auto.SizingNote : StringResources.B() });
				add(StringResources.aTO(), esc, t != null && t.Fills.Count > 1 ? 4 : 0);
			}
			if (foreignText != null) add(StringResources.aTo(), foreignText, 3);
			string recTxt = RecPanelText(out int recCol); if (recTxt != null) add(StringResources.IS(), recTxt, recCol);
			if (izeRec != null) add(StringResources.aNV(), (izeRec.UseExtendedReason ? StringResources.aTp() : StringResources.aTP()) + StringResources.aTQ() + (lastIzeRoute.Length > 0 ? StringResources.aOX() + lastIzeRoute : izeRec.LastLine.Length > 0 ? StringResources.a() + izeRec.LastLine : StringResources.aTq()) + StringResources.a() + izeRec.GetSummary(), izeRec.UseExtendedReason ? 4 : 0);
			// The chain is colored 4 when it contains the first token, checked before the second
			// token, which gives 3.
			add(StringResources.aTR(), lastChain.Length > 0 ? lastChain : StringResources.aTr(), lastChain.Contains(StringResources.zD()) ? 4 : (lastChain.Contains(StringResources.aEp()) ? 3 : 0));
			// Detail rows are added only when the panel is not collapsed and DetallesPanel is on.
			if (!collapsed && DetallesPanel)
			{
				add(StringResources.aTS(), auto.LastBlockReason.Length>0 ? auto.LastBlockReason : StringResources.aTs(), auto.LastBlockReason.Length>0?2:1);
				add(StringResources.aTT(), auto.LastBlockLine, 0);
				foreach (MpSetupKind s in System.Enum.GetValues(typeof(MpSetupKind)))
				{
					// Iterates every setup kind except ORMNew and shows each one whose description
					// is not the sentinel.
					if (s==MpSetupKind.ORMNew) continue; SetupDescriptor fg = auto.SetupBook.setupsByKind[s];
					if (fg.Description!=StringResources.MM()) add(StringResources.aTt()+ShortName(s), SetupDescriptor.PhaseToText(fg.Phase)+(fg.Description.Length>0?StringResources.a()+fg.Description:StringResources.B()), fg.Phase==MpSetupPhase.Preparando?2:(fg.Phase==MpSetupPhase.Confirmado?4:0));
				}
			}
			// Publishes the finished rows as a new array in a single assignment.
			rows = rs.ToArray();
			// While in a trade the header follows the trade phase (trailing, profit lock,
			// protected) and otherwise its side; other automation states each map to their own
			// text.
			panelHead = auto.AutoState == MpAutoEstado.EnOperacion
				? (auto.Trade.Phase==MpTradePhase.Trailing ? StringResources.aTV() : (auto.Trade.Phase==MpTradePhase.ProfitLock ? StringResources.aTu() : (auto.Trade.Phase==MpTradePhase.Protegida ? StringResources.aTU() : (auto.Trade.Side>0 ? StringResources.Sl() : StringResources.SL()))))
				: (auto.AutoState == MpAutoEstado.PendienteEntrada ? StringResources.aTv()
				: (auto.AutoState == MpAutoEstado.PendienteConfirmacion ? StringResources.aTW() : ((auto.AutoState == MpAutoEstado.Bloqueado)?StringResources.aTw():((auto.AutoState == MpAutoEstado.Detenido)?StringResources.aTX():((auto.AutoState == MpAutoEstado.SinLicencia)?StringResources.adF():StringResources.aTx())))));
			// panelColor carries the trade side while in a trade, -8 when blocked, -9 when stopped
			// or unlicensed, and 0 otherwise.
			panelColor = auto.AutoState == MpAutoEstado.EnOperacion ? auto.Trade.Side : (auto.AutoState == MpAutoEstado.Bloqueado ? -8 : ((auto.AutoState == MpAutoEstado.Detenido || auto.AutoState == MpAutoEstado.SinLicencia)?-9:0));
			panelResult = auto.DecisionText; panelMotive = auto.StatusText;
			// Runs after the head, color, result and motive fields are set, and before the
			// overrides below change them.
			SkinAutoStatus();
			string rb = RecBlock();
			// The reconciliation override applies only when RecBlock returned text, no reconciled
			// trade or live entry exists, and either the state is not NONE or a critical item is
			// set.
			if (rb != null && recT == null && live.Count == 0 && (recState != VelneFenLib.Auto.ScRecState.NONE || recCritical != null)) { panelHead = recState == VelneFenLib.Auto.ScRecState.EXTERNAL_OR_UNKNOWN ? StringResources.aTy() : StringResources.aTY(); panelColor = -8; panelResult = rb; }
			// Applied after the reconciliation override, so when both conditions hold the foreign
			// text wins and also replaces the motive.
			if (foreignText != null && auto.OpenTrades.Count == 0 && live.Count == 0) { panelHead = StringResources.aTy(); panelColor = -8; panelResult = StringResources.aTZ();
				panelMotive = foreignText; }
			if (State == State.Realtime) WriteStatus(o);
			if (State == State.Realtime) SaveRisk();
			// Any exception from ForceRefresh is caught and ignored, so a failed redraw does not
			// abort the update.
			if (State == State.Realtime) { try { ForceRefresh(); } catch { } }
			// Publishing runs in every state, not only Realtime.
			SuiteCcPublish(false);
		}
		/// <summary>
		/// Draws or removes the trade and signal price lines for this snapshot.
		/// </summary>
		private void DrawLevels(SessionContext o)
		{
			// Only the first open trade gets lines; without one, all three trade tags are removed.
			TradePosition t = auto.OpenTrades.Count > 0 ? auto.OpenTrades[0] : null;
			if (t != null)
			{
				Draw.HorizontalLine(this, StringResources.uV(), t.StopPrice, System.Windows.Media.Brushes.OrangeRed);
				Draw.HorizontalLine(this, StringResources.uv(), t.EntryPrice, System.Windows.Media.Brushes.Gray);
				// The pending-stop line is drawn while PendingStop is a number and removed once it
				// is NaN.
				if (!double.IsNaN(t.PendingStop)) Draw.HorizontalLine(this, StringResources.uW(), t.PendingStop, System.Windows.Media.Brushes.MediumSeaGreen);
					else RemoveDrawObject(StringResources.uW());
			}
			else { RemoveDrawObject(StringResources.uV()); RemoveDrawObject(StringResources.uv()); RemoveDrawObject(StringResources.uW()); }
			// The current signal range needs an active signal with a non-NaN HighPrice; LowPrice
			// is drawn without its own NaN check.
			if (o.Signal != null && o.Signal.Active && !double.IsNaN(o.Signal.HighPrice)) { Draw.HorizontalLine(this, StringResources.aTz(), o.Signal.HighPrice, System.Windows.Media.Brushes.DeepSkyBlue); Draw.HorizontalLine(this, StringResources.atA(), o.Signal.LowPrice, System.Windows.Media.Brushes.DeepSkyBlue); }
			else { RemoveDrawObject(StringResources.aTz()); RemoveDrawObject(StringResources.atA()); }
			// The previous range is also required to be closed before it is drawn.
			if (o.PreviousSignal != null && o.PreviousSignal.Active && o.PreviousSignal.IsClosed && !double.IsNaN(o.PreviousSignal.HighPrice)) { Draw.HorizontalLine(this, StringResources.ata(), o.PreviousSignal.HighPrice, System.Windows.Media.Brushes.SlateBlue); Draw.HorizontalLine(this, StringResources.atB(), o.PreviousSignal.LowPrice, System.Windows.Media.Brushes.SlateBlue); }
			else { RemoveDrawObject(StringResources.ata()); RemoveDrawObject(StringResources.atB()); }
			if (State == State.Realtime)
			{
				// Redraws visibility on the first Realtime pass, then only while some item is
				// hidden, because suiteVisRt stays true after it is set.
				if (suiteVis.AnyHidden || !suiteVisRt) { suiteVisRt = true; SuiteVisDraw(); }
			}
		}
	}
}
