/*
 * Turns trade commands into NinjaTrader orders and follows them through order and fill events
 * until each trade closes. Execute checks a command against blocking rules, then submits entries,
 * cancels, stop moves, partial exits or full exits. OnOrderUpdate keeps entryOrders current and
 * handles rejected stops. OnExecutionUpdate builds a Live record when an entry fully fills, then
 * adds exit P&L and commission to the group's record. CloseLive runs once every leg of a group has
 * no quantity left: it writes the ledger, reports the result and removes the group from live and
 * entryOrders. The Suite helpers turn LossTracker's daily figures into block reasons and panel
 * text.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using App.Guard;
using App.Trading.Zones;
using Trading3;
#endregion

namespace NinjaTrader.NinjaScript.Strategies
{
	public partial class VelneFenAuto : Strategy
	{
		/// <summary>
		/// Returns a block reason, or null to allow trading. suiteInstBlock wins in every state.
		/// Outside realtime, or with no suite account, nothing is blocked.
		/// </summary>
		private string SuiteBlock(DateTime nowEt)
		{
			if (suiteInstBlock != null) return suiteInstBlock;
			if (State != State.Realtime || suiteAcct == null) return null;
			// Cand23RpcBlock runs only when SuiteFundedBlock returns null. Either result is used
			// only if the daily loss limit check returns null, so the loss limit reason takes
			// precedence.
			string funded = SuiteFundedBlock(nowEt) ?? Cand23RpcBlock(nowEt);
			return LossTracker.CheckLimit(suiteAcct, nowEt, PerdidaMaxDia) ?? funded;
		}
		/// <summary>
		/// The key joins account, trade name, entry ticks and entry price in round-trip "R" format,
		/// so the same entry always gives the same key. Unknown commission is passed as NaN, and
		/// tracker exceptions are swallowed so closing goes on.
		/// </summary>
		private void SuiteReportClosed(string name, Live lv, DateTime time)
		{
			if (suiteAcct == null || State != State.Realtime || lv == null) return;
			try { LossTracker.RecordTrade(suiteAcct, ToEt(time), suiteAcct + "|" + name + "|" + lv.EntryTime.Ticks + "|" + lv.Entry.ToString("R", CultureInfo.InvariantCulture), lv.Pnl, lv.CommissionKnown ? lv.Commission : double.NaN); } catch { }
		}
		/// <summary>
		/// When commission is known it shows net P&amp;L, e.g. Pnl 125 and Commission 4.5 give
		/// "120.50 (comisiones 4.50)". Otherwise it shows gross P&amp;L marked as unknown cost. A
		/// null record gives "".
		/// </summary>
		private static string SuiteMoney(Live lv)
		{
			if (lv == null) return "";
			return lv.CommissionKnown
				? (lv.Pnl - lv.Commission).ToString("F2", CultureInfo.InvariantCulture) + " (comisiones " + lv.Commission.ToString("F2", CultureInfo.InvariantCulture) + ")"
				: lv.Pnl.ToString("F2", CultureInfo.InvariantCulture) + " (coste desconocido)";
		}
		private string SuiteDayText(DateTime nowEt)
		{
			return suiteAcct == null ? "" : "diario " + LossTracker.Describe(LossTracker.GetStats(suiteAcct, nowEt), PerdidaMaxDia);
		}
		/// <summary>
		/// Returns colour code 3 once headroom is at or below 1e-9, which means the limit is used
		/// up; the tolerance absorbs floating-point rounding. It returns 2 for a negative day net
		/// and 0 otherwise, including when there is no account.
		/// </summary>
		private int SuiteDayColor(DateTime nowEt)
		{
			if (suiteAcct == null) return 0;
			var e = LossTracker.GetStats(suiteAcct, nowEt);
			return LossTracker.GetHeadroom(e, PerdidaMaxDia) <= 1e-9 ? 3 : (e.NetTotal < 0 ? 2 : 0);
		}
		/// <summary>
		/// In realtime with a positive last trade price, that price is used; otherwise it falls
		/// back to the bar close.
		/// </summary>
		private double LivePx(double close) { return State == State.Realtime && lastTradePrice > 0 ? lastTradePrice : close; }
		/// <summary>
		/// The R multiple is the move divided by RiskPerUnit. For example, long (Side 1) at entry
		/// 100 with px 102 and RiskPerUnit 4 gives 0.5R. Dollars are move × quantity × point value.
		/// The locked part uses the stop instead of px; a negative value is shown as the amount
		/// still at risk.
		/// </summary>
		private string ProfitText(TradePosition tm, double px)
		{
			double pv = tm.AverageRange > 0 ? tm.AverageRange : PointValue(), per = tm.RiskPerUnit > 0 ? (px - tm.EntryPrice) * tm.Side / tm.RiskPerUnit : 0;
			double ars = (px - tm.EntryPrice) * tm.Side * tm.Quantity * pv, locked = (tm.StopPrice - tm.EntryPrice) * tm.Side * tm.Quantity * pv;
			return "profit " + ars.ToString("0.##", CultureInfo.InvariantCulture) + "$ (" + per.ToString("0.##", CultureInfo.InvariantCulture) + "R)"
				+ "  |  bloqueado " + (locked >= 0 ? locked.ToString("0.##", CultureInfo.InvariantCulture) + "$ (+" + tm.LockedR.ToString("0.##", CultureInfo.InvariantCulture) + "R)" : "-" + (-locked).ToString("0.##", CultureInfo.InvariantCulture) + "$ (. aun arriesgado)");
		}
		/// <summary>
		/// Updates only while the panel row belongs to the first open trade, so a stale row is
		/// never written. Code 1 marks a profitable or flat trade, code 3 a losing one.
		/// </summary>
		private void SuiteLiveProfit(double price)
		{
			Row rw = profitRow; TradePosition tm = profitTm;
			if (rw == null || tm == null || State != State.Realtime || auto == null || auto.OpenTrades.Count == 0 || !ReferenceEquals(auto.OpenTrades[0], tm)) return;
			// Throttles redraws to at most one every 400 ms of wall-clock time.
			var now = DateTime.UtcNow; if ((now - profitRefreshUtc).TotalMilliseconds < 400) return; profitRefreshUtc = now;
			rw.V = ProfitText(tm, price); rw.C = (price - tm.EntryPrice) * tm.Side >= 0 ? 1 : 3;
			try { ForceRefresh(); } catch { }
			SuiteCcPublish(false);
		}

		// --- Ejecucion de órdenes ------------------------------------
		private bool AnyEntryWorking()
		{ foreach (var kv in entryOrders) { Order o = kv.Value; if (o != null && (o.OrderState == OrderState.Working || o.OrderState == OrderState.Accepted || o.OrderState == OrderState.PartFilled || o.OrderState == OrderState.Submitted)) return true; } return false; }

		/// <summary>
		/// Commands tagged with recT's DefaultNote are routed to RecExecute and skip the normal
		/// handling below.
		/// </summary>
		private void Execute(TradeCommand c)
		{
			if (c == null) return;
			if (recT != null && c.Tag == recT.DefaultNote) { RecExecute(c); return; }
			switch (c.Kind)
			{
				case VelneFenLib.MpCmdKind.Enter:
				{
					// A command with a Source is a pair leg. It may enter only while its Source
					// leg is live, and it skips the foreign-position checks.
					bool parPair = !string.IsNullOrEmpty(c.Source);
					// Hedge-flagged commands go to the MNQ series when it exists. Everything else
					// trades series 1.
					int instIdx = (c.IsHedge && mnqPositionIndex > 0 ? mnqPositionIndex : 1);
					// Used only as a prefix for log text.
					string tag = (parPair ? "[pair " + c.Repeat + "] " : "") + c.Detail + " " + (c.Index > 0 ? "long" : "short") + " qty " + c.Remark;
					string block = null;
					// The checks run in priority order and the first reason found wins. An account
					// block or a working entry stops every other check.
					if (acctBlocked || (Account != null && AccountGuard.IsBlockedAccount(Account.Name))) block = "ACCOUNT_BLOCKED";
					else if (AnyEntryWorking()) block = "WORKING_ENTRY";
					else
					{
						// Applies only to a non-pair entry with no live trades; the assignment
						// inside the condition also stores the text in foreignText.
						if (!parPair && live.Count == 0 && (foreignText = ForeignNqText()) != null) block = foreignText;
						// Single-position bot: another instrument already in the market blocks a new entry.
						else if (ftRealT != null && Positions[ftRealBip].MarketPosition != MarketPosition.Flat)
							block = "INSTR_POSITION:" + InstName(ftRealBip) + " (" + ftRealT.Symbol + ")";
						else if (c.IsHedge && mnqPositionIndex <= 0)
							block = "MNQ_INSTR_MISSING";
						else if ((Positions[instIdx].MarketPosition == MarketPosition.Long && c.Index < 0)
							  || (Positions[instIdx].MarketPosition == MarketPosition.Short && c.Index > 0))
							block = "MAIN_POSITION";
						else if (!parPair && live.Count == 0 && (Positions[1].MarketPosition != MarketPosition.Flat
							  || (mnqPositionIndex > 0 && Positions[mnqPositionIndex].MarketPosition != MarketPosition.Flat)))
							block = "FOREIGN_POSITION";
						else if (parPair && !live.ContainsKey(c.Source)) block = "PAIR_LEG_MISSING";
						else if (live.ContainsKey(c.Tag)) block = "DUPLICATE_SIGNAL";
						else
						{
							// Close of series 1. A long is invalid once the close is at or below
							// its stop, e.g. stop 100 and close 99.75. A short is invalid once the
							// close is at or above its stop.
							double close0 = Closes[1][0];
							if (c.Index > 0 ? close0 <= c.MovedStop : close0 >= c.MovedStop)
								block = "SIGNAL_INVALIDATED (close " + FormatPrice(close0) + " already crossed stop " + FormatPrice(c.MovedStop) + ")";
						}
					}
					// Cand23RpcReserve is consulted only after every local check passes. A
					// non-null result blocks the entry like the others.
					if (block == null) block = Cand23RpcReserve(c);
					// A blocked entry submits no order. The pending entry is cleared and the
					// reason goes to lastChain and the log.
					if (block != null)
					{
						auto.ClearPendingEntry();
						lastChain = Now() + " | Precheck | " + block;
						Log("PreCheck", tag + " | " + block);
						break;
					}

					// The stop is set before the entry order so it is in place for this signal
					// name when the entry fills.
					SetStopLoss(c.Tag, CalculationMode.Price, c.MovedStop, false);
					// A NaN LimitPrice means the trade has no target.
					if (!double.IsNaN(c.LimitPrice))
					{
						SetProfitTarget(c.Tag, CalculationMode.Price, c.LimitPrice);
						targetNames.Add(c.Tag);
					}
					else if (targetNames.Contains(c.Tag))
					{
						// The strategy re-submits existing targets on every modification:
						// without this branch an infinite-target trade kept the old cap.
						double far = c.Index > 0 ? Closes[1][0] * 1.5 : Closes[1][0] * 0.5;
						// The far target is 1.5× the close for longs and 0.5× for shorts, e.g.
						// 20000 becomes 30000 for a long, rounded to the tick.
						SetProfitTarget(c.Tag, CalculationMode.Price, MainInst.MasterInstrument.RoundToTickSize(far));
					}
					// A final command enters at market. Otherwise it places a limit at StopLevel
					// that stays live until cancelled.
					Order ent = null;
					if (c.IsFinal) ent = (c.Index > 0 ? EnterLong(instIdx, c.Lots, c.Tag) : EnterShort(instIdx, c.Lots, c.Tag));
					else ent = (c.Index > 0 ? EnterLongLimit(instIdx, true, c.Lots, c.StopLevel, c.Tag) : EnterShortLimit(instIdx, true, c.Lots, c.StopLevel, c.Tag));
					// A null order in realtime aborts the trade. Outside realtime a null is
					// tolerated, and entryOrders is simply not updated.
					if (ent == null && State == State.Realtime)
					{
						auto.ClearPendingEntry();
						lastChain = Now() + " | ERROR | " + tag;
						Log("Error", tag + " | entry order REFUSED by NinjaTrader (the tracking error swallows later SetStop/SetTarget refusals)");
						break;
					}
					if (ent != null) entryOrders[c.Tag] = ent;
					RecOnEnter(c, ent, instIdx);
					lastChain = Now() + (parPair ? " | Par [" + c.Repeat + "] " : " | ORDEN ") + (c.Index > 0 ? "long" : "short") + " " + c.Lots + " " + InstName(instIdx)
						+ (c.IsFinal ? "@MARKET" : "@" + FormatPrice(c.StopLevel)) + " -> " + FormatPrice(c.MovedStop) + " | " + c.Detail;
					Log(parPair ? "EnterPair" : "Enter", tag + " | qty " + c.Lots + " " + InstName(instIdx)
						+ (c.Alias.Length > 0 ? " (" + c.Alias + " p=" + c.TargetPrice.ToString("F2", CultureInfo.InvariantCulture) + " " + c.Summary + ")" : "")
						+ (c.IsFinal ? " | MARKET (" + FormatPrice(c.StopLevel) + ")" : " | @" + FormatPrice(c.StopLevel)) + " -> " + FormatPrice(c.MovedStop)
						+ (double.IsNaN(c.LimitPrice) ? "" : " T" + FormatPrice(c.LimitPrice))
						+ " | account " + (Account != null ? Account.Name : "?") + " | " + c.Message);
					break;
				}
				// Cancels only an entry still in an active state. The message is logged either
				// way.
				case VelneFenLib.MpCmdKind.CancelEntry:
				{
					if (entryOrders.TryGetValue(c.Tag, out Order o) && o != null
						&& (o.OrderState == OrderState.Working || o.OrderState == OrderState.Accepted
							|| o.OrderState == OrderState.Submitted || o.OrderState == OrderState.PartFilled))
						CancelOrder(o);
					Log("CancelEntry", c.Message);
					break;
				}
				// Applies the new stop to every live leg of the group. n is 0 when the group has
				// nothing live, and then nothing is logged.
				case VelneFenLib.MpCmdKind.MoveStop:
				{
					int n = 0;
					foreach (string o in GroupNames(c.Tag))
					{
						SetStopLoss(o, CalculationMode.Price, c.MovedStop, false);
						n++;
					}
					if (n > 0) Log("StopMove", c.Tag + (n > 1 ? " (x" + n + ")" : "") + " -> " + FormatPrice(c.MovedStop) + " | " + c.Message);
					break;
				}
				// The quantity is capped at what is left. The "ParcialTP_" exit name keeps these
				// fills from setting the trade's exit reason in OnExecutionUpdate.
				case VelneFenLib.MpCmdKind.Partial:
				{
					if (live.TryGetValue(c.Tag, out Live lv))
					{
						int q = Math.Min(c.Lots, lv.Left);
						if (q > 0)
						{
							if (lv.Dir > 0) ExitLong(lv.Bip, q, "ParcialTP_" + c.Tag, c.Tag);
							else ExitShort(lv.Bip, q, "ParcialTP_" + c.Tag, c.Tag);
						}
						Log("PartialTP", c.Message);
					}
					break;
				}
				// Stores the reason on the tagged record, then flattens each group leg that still
				// has quantity, under "MPExit_" names.
				case VelneFenLib.MpCmdKind.Exit:
				{
					if (live.TryGetValue(c.Tag, out Live lv))
					{
						lv.Exit = c.Message;
						foreach (string o in GroupNames(c.Tag))
						{
							Live ll = live[o];
							if (ll.Left > 0)
							{
								if (ll.Dir > 0) ExitLong(ll.Bip, ll.Left, "MPExit_" + o, o);
								else ExitShort(ll.Bip, ll.Left, "MPExit_" + o, o);
							}
						}
						Log("Exit", c.Tag + " | " + c.Message);
					}
					break;
				}
			}
		}

		// --- Eventos NinjaTrader -------------------------------------
		protected override void OnOrderUpdate(Order order, double limitPrice, double stopPrice, int quantity, int filled, double averageFillPrice, OrderState orderState, DateTime time, ErrorCode error, string nativeError)
		{
			// Every order update is registered before routing, including ones for Ft orders.
			KeyRegistry.Register(order, order != null ? order.OrderId : null);
			// Ft orders take their own path and are never tracked in entryOrders or live.
			if (IsFtOrder(order)) { FtOrderUpdate(order, orderState, nativeError); return; }
			RecOnOrder(order, orderState, stopPrice, limitPrice);
			// Names starting with "E_" are entries. The newest Order object is stored so later
			// cancels and working-state checks see its current state.
			bool isE = order.Name != null && order.Name.StartsWith("E_", StringComparison.Ordinal);
			if (isE) entryOrders[order.Name] = order;
			// Handles a rejected order whose name matches the stop name that OnExecutionUpdate
			// labels as an SL exit, for a known entry signal.
			if (orderState == OrderState.Rejected && order.Name == Resources.StringResources.arF() && !string.IsNullOrEmpty(order.FromEntrySignal))
			{
				string sig = order.FromEntrySignal;
				// stopRetries counts rejections per signal; ci is the count before this rejection.
				stopRetries.TryGetValue(sig, out int ci); stopRetries[sig] = ci + 1;
				TradePosition tm = auto.OpenTrades.Find(x => x.DefaultNote == GroupOf(sig));
				live.TryGetValue(sig, out Live lv);
				// On the first rejection the stop moves to at least 4 ticks past the close, e.g.
				// long stop 100, close 99.5, tick 0.25 → min(100, 98.5) = 98.5. Later rejections
				// exit whatever quantity is left.
				if (ci == 0 && tm != null)
				{
					// Sticky retry: readjust to the valid side and retry once.
					double close = Closes[1][0], tick = MainInst.MasterInstrument.TickSize;
					double adj = tm.Side > 0 ? Math.Min(tm.StopPrice, close - 4 * tick) : Math.Max(tm.StopPrice, close + 4 * tick);
					Log("SlAdjust", sig + " " + FormatPrice(stopPrice) + " (" + nativeError + ") -> " + FormatPrice(adj));
					SetStopLoss(sig, CalculationMode.Price, adj, false);
				}
				else if (lv != null && lv.Left > 0)
				{
					Log("SlAdjust", sig + " rejected (" + nativeError + ") again -> EMERGENCY EXIT");
					lv.Exit = "EmergencyExit:StopRejected";
					if (lv.Dir > 0) ExitLong(lv.Bip, lv.Left, "MPExit_" + sig, sig);
					else ExitShort(lv.Bip, lv.Left, "MPExit_" + sig, sig);
				}
				// The panel reason is set and the method returns even when neither branch acted.
				panelMotive = "la parada del trade fue rechazada " + (ci == 0 ? "\u2192 reajustada y reintentada" : "otra vez \u2192 salida de emergencia");
				return;
			}
			// Any other rejection switches auto trading off and shows the reason on the panel.
			if (orderState == OrderState.Rejected)
			{
				auto.AutoDisabled = true;
				panelMotive = "orden rechazada por NinjaTrader (" + nativeError + ") y cerrada por seguridad. El sistema sigue operando y puede abrir una oportunidad nueva.";
				Log("Error", order.Name + " rejected: " + nativeError);
			}
			// The pending entry is cleared only if it is this same entry and it ended with no
			// fill.
			if (isE && (orderState == OrderState.Cancelled || orderState == OrderState.Rejected)
				&& filled == 0 && auto.PendingEntry != null && auto.PendingEntry.Tag == order.Name)
				auto.ClearPendingEntry();
			// An unfilled cancelled or rejected entry is dropped from entryOrders.
			if (isE && (orderState == OrderState.Cancelled || orderState == OrderState.Rejected) && filled == 0)
				entryOrders.Remove(order.Name);
		}

		protected override void OnExecutionUpdate(Execution execution, string executionId, double price, int quantity, MarketPosition marketPosition, string orderId, DateTime time)
		{
			Order order = execution.Order;
			if (order == null) return;
			KeyRegistry.Register(order, order.OrderId);
			// Commission may throw on some account/instrument combos; never let it
			// break the fill accounting, just count it as unknown.
			double ecom = 0;
			// The commission is read before routing, so Ft fills also go through the guard.
			try { ecom = execution.Commission; } catch { ecom = 0; }
			if (IsFtOrder(order)) { FtExecution(order, price, quantity, time); return; }
			bool isE = order.Name != null && order.Name.StartsWith("E_", StringComparison.Ordinal);

			if (isE)
			{
				// Entry commission builds up by order name until the Live record exists.
				entryComm.TryGetValue(order.Name, out double ec); entryComm[order.Name] = ec + ecom;
				if (order.OrderState == OrderState.PartFilled) RecOnEntryFill(order, executionId, time);
				// A Live record is created only once the order is fully filled and not yet
				// tracked; partial fills only notify Rec.
				if (order.OrderState == OrderState.Filled && !live.ContainsKey(order.Name))
				{
					int dir = order.OrderAction == OrderAction.Buy ? 1 : -1;
					string grp = GroupOf(order.Name);
					live[order.Name] = new Live { Dir = dir, Qty = order.Filled, Left = order.Filled, Entry = order.AverageFillPrice,
						Group = grp, Bip = BipOf(order.Instrument), Pv = PvOf(order.Instrument), EntryTime = time };
					if (entryComm.TryGetValue(order.Name, out double ef))
					{
						// Commission goes onto the group's record when one exists, or onto this
						// record for the group entry itself.
						if (!live.TryGetValue(grp, out Live gl)) gl = live[order.Name];
						gl.Commission += ef; if (ef > 0) gl.CommissionKnown = true;
						entryComm.Remove(order.Name);
					}
					auto.OnExecutionFill(order.Name, order.AverageFillPrice, order.Filled, time, ToEt(time));
					TradePosition tm = auto.OpenTrades.Find(x => x.DefaultNote == grp);
					RecOnEntryFill(order, executionId, time);
					// A rung, whose name differs from its group, is logged. If it filled at or
					// beyond the plan stop, it is exited at once.
					if (grp != order.Name)
					{
						lastChain = Now() + " " + auto.LastFillNote
							+ (tm != null ? " -> " + FormatPrice(tm.StopPrice) + " (eje " + tm.FloatingPnl(tm.AverageRange > 0 ? tm.AverageRange : PointValue()).ToString("F2", CultureInfo.InvariantCulture) + ")" : "");
						Log("FillRung", order.Name + " " + (dir > 0 ? "long" : "short") + " " + order.Filled + " @" + FormatPrice(order.AverageFillPrice)
							+ (tm != null ? " plan " + tm.Quantity + " @" + FormatPrice(tm.EntryPrice) + " -> " + FormatPrice(tm.StopPrice)
								+ " (eje " + tm.FloatingPnl(tm.AverageRange > 0 ? tm.AverageRange : PointValue()).ToString("F2", CultureInfo.InvariantCulture) + ") "
								+ (tm.Fills.Count > 0 ? tm.Fills[tm.Fills.Count - 1].Tag : "") : ""));
						if (tm != null && (dir > 0 ? order.AverageFillPrice <= tm.StopPrice : order.AverageFillPrice >= tm.StopPrice))
						{
							Live lr = live[order.Name];
							if (dir > 0) ExitLong(lr.Bip, lr.Left, "MPExit_" + order.Name, order.Name);
							else ExitShort(lr.Bip, lr.Left, "MPExit_" + order.Name, order.Name);
						}
					}
					else
					{
						// Scale the target to the measured risk after the slippage.
						if (tm != null && tm.UseSessionWindow && tm.EntryBuffer > 0)
						{
							double r = Math.Abs(order.AverageFillPrice - tm.InitialStop);
							double tgt = MainInst.MasterInstrument.RoundToTickSize(order.AverageFillPrice + dir * tm.EntryBuffer * r);
							if (r > 0)
							{
								SetProfitTarget(order.Name, CalculationMode.Price, tgt);
								targetNames.Add(order.Name);
								tm.PendingStop = tgt;
								Log("TargetScale", order.Name + " " + tm.EntryTag + " R multiple " + tm.EntryBuffer.ToString("F3", CultureInfo.InvariantCulture) + " real R "
									+ FormatPrice(tgt) + " over entry " + FormatPrice(order.AverageFillPrice) + " persisted " + tm.ClosingTag);
							}
						}
						// Builds the break-even and trailing summary shown in lastChain and the
						// panel log.
						string plan = (BreakEven ? "be " + (BreakEvenEnTicks ? BeTicks + "t" : BeR.ToString("F1", CultureInfo.InvariantCulture) + "R") : "be none")
							+ (Trailing ? " trail " + TrailInicioR.ToString("F1", CultureInfo.InvariantCulture) + "R" : "")
							+ (tm != null && !double.IsNaN(tm.PendingStop) ? " T" + FormatPrice(tm.PendingStop) : "");
						lastChain = Now() + " | FILL " + (dir > 0 ? "long" : "short") + " " + order.Filled + " @" + FormatPrice(order.AverageFillPrice)
							+ " -> " + (tm != null ? FormatPrice(tm.StopPrice) : "?") + " | " + plan;
						Log("Panel", order.Name + " " + (tm != null ? tm.EntryTag + " | " + tm.FirstFillTag + (tm.OpeningTag.Length > 0 ? " | " + tm.OpeningTag : "") : "")
							+ " " + (dir > 0 ? "long" : "short") + " " + order.Filled + " " + InstName(BipOf(order.Instrument)) + " @" + FormatPrice(order.AverageFillPrice) + " SL " + (tm != null ? FormatPrice(tm.StopPrice) : "?")
							+ " | " + plan);
						// A fill at or beyond the stop is closed at once; tagging it
						// "FillBeyondStop" labels the close.
						if (tm != null && (dir > 0 ? order.AverageFillPrice <= tm.StopPrice : order.AverageFillPrice >= tm.StopPrice))
						{
							// Price already crossed the stop at the fill: the stop can never trigger,
							// so the position is exited immediately.
							Live lv = live[order.Name];
							lv.Exit = "FillBeyondStop";
							if (dir > 0) ExitLong(lv.Bip, lv.Left, "MPExit_" + order.Name, order.Name);
							else ExitShort(lv.Bip, lv.Left, "MPExit_" + order.Name, order.Name);
						}
					}
				}
				// Entry executions end here; the code below handles only exits.
				return;
			}

			// Exit fills are matched to a live entry through FromEntrySignal. Only the opposite
			// action counts: Sell for a long, BuyToCover for a short.
			string from = order.FromEntrySignal;
			if (string.IsNullOrEmpty(from) || !live.TryGetValue(from, out Live l)) return;
			bool opposite = l.Dir > 0 ? order.OrderAction == OrderAction.Sell : order.OrderAction == OrderAction.BuyToCover;
			if (!opposite) return;
			// Left drops on the leg, while P&L and commission collect on the group record. For
			// example, long entry 100, exit at 101, quantity 2 and pv 2 add +4.
			l.Left -= quantity;
			if (!live.TryGetValue(l.Group ?? from, out Live gg)) gg = l;
			gg.Pnl += (price - l.Entry) * l.Dir * quantity * l.Pv;
			from = l.Group ?? from;
			gg.Commission += ecom;
			if (ecom > 0) gg.CommissionKnown = true;
			// The first exit to set a reason keeps it, except that a manual close always overrides
			// it. A stop fill is labelled by the trade's phase.
			if (order.Name == Resources.StringResources.arF() && gg.Exit.Length == 0)
				{ TradePosition tm3 = auto.OpenTrades.Find(x => x.DefaultNote == from);
				  gg.Exit = tm3 != null && tm3.Phase == VelneFenLib.MpTradePhase.Trailing ? "Trailing_SL"
					: tm3 != null && tm3.Phase == VelneFenLib.MpTradePhase.ProfitLock ? "EnProfitLock_SL_cubierto"
					: tm3 != null && tm3.Phase == VelneFenLib.MpTradePhase.Protegida ? "SL_Protegida" : "SL"; }
			else if (order.Name == Resources.StringResources.arS() && gg.Exit.Length == 0)
				gg.Exit = "MPTarget";
			else if (order.Name.StartsWith("ManualClose_", StringComparison.Ordinal))
				{ gg.Exit = "ManualClose"; gg.Manual = true; }
			else if (gg.Exit.Length == 0 && !order.Name.StartsWith("ParcialTP_", StringComparison.Ordinal))
				gg.Exit = order.Name;

			// Closes the group only when every leg has no quantity left.
			bool all = true;
			foreach (string o in GroupNames(from)) if (live[o].Left > 0) all = false;
			if (all) CloseLive(from, gg, time);
		}

		// --- Cierres, panel, persistencia ----------------------------
		private static string GroupOf(string name)
		{ int i = name.IndexOf('T', 3); return i > 3 ? name.Substring(0, i) : name; }
		/// <summary>
		/// Returns keys in live's enumeration order. The result is empty when nothing matches.
		/// </summary>
		private List<string> GroupNames(string grp) // grp entry + its member rungs
		{
			var r = new List<string>();
			foreach (var kv in live) if ((kv.Value.Group ?? kv.Key) == grp) r.Add(kv.Key);
			return r;
		}
		/// <summary>
		/// Runs once per group: it writes the ledger, notifies the other trackers, then removes
		/// every leg from live and entryOrders.
		/// </summary>
		private void CloseLive(string name, Live lv, DateTime time)
		{
			TradePosition tm = auto.OpenTrades.Find(x => x.DefaultNote == name);
			string sg = tm != null ? tm.EntryTag : "";
			double R = tm != null ? tm.MaxFavorable : 0, r = tm != null ? tm.MaxAdverse : 0;
			// Decision ledger: append one execution row for this closed trade.
			if (tm != null) try
			{
				// Falls back to PointValue() for the point value and to the filled quantity,
				// minimum 1, when the plan quantity is 0.
				double pvC = lv.Pv > 0 ? lv.Pv : PointValue();
				int qC = tm.Quantity > 0 ? tm.Quantity : Math.Max(1, lv.Qty);
				// Gives points per unit, since the two dir factors cancel. For example, Pnl 40, qC
				// 2 and pvC 2 give 10, so the exit price is entry + dir × 10.
				double tksC = pvC > 0 && qC > 0 ? lv.Pnl / (lv.Dir * qC * pvC) * lv.Dir : 0;
				// One row per closed trade. The R values are NaN when RiskPerUnit is 0, and the
				// planned target fields are NaN when PendingStop is NaN.
				AutoWrite("decision-ledger.csv", AutoTrader.ExecutionLogHeader,
					AutoTrader.BuildExecutionRow(ToEt(time), TradeShort(tm), tm.StatusNote, tm.Side,
						tm.StatusNote == "PropFm" ? AttemptOfKey(tm.ExitTag) : 0,
						"Auto", tm.OpeningTag, tm.FirstFillTag, tm.EntryPrice, tm.InitialStop, tm.PendingStop,
						tm.RiskPerUnit > 0 && !double.IsNaN(tm.PendingStop) ? Math.Abs(tm.PendingStop - tm.EntryPrice) / tm.RiskPerUnit : double.NaN,
						!double.IsNaN(tm.PendingStop) ? Math.Abs(tm.PendingStop - tm.EntryPrice) * qC * pvC : double.NaN,
						tm.RiskPerUnit * qC * pvC, qC, tm.IsAutoManaged ? "MNQ" : ChartRoot(),
						true, true, "", false,
						"", "", "",
						tm.RiskPerUnit > 0 ? tm.MaxFavorable / tm.RiskPerUnit : double.NaN, tm.RiskPerUnit > 0 ? tm.MaxAdverse / tm.RiskPerUnit : double.NaN, tm.EntryPrice + lv.Dir * tksC, NormExit(tm, lv), tm.RiskPerUnit > 0 ? tksC / tm.RiskPerUnit : double.NaN, lv.Pnl));
				// Lr1Closed and Cand23Closed get the same derived exit price and R. An exception
				// anywhere in this block skips the rest of it, but the close still goes on.
				Lr1Closed(tm, ToEt(time), tm.EntryPrice + lv.Dir * tksC, NormExit(tm, lv), tm.RiskPerUnit > 0 ? tksC / tm.RiskPerUnit : double.NaN, lv.Pnl, qC, pvC);
				Cand23Closed(tm, ToEt(time), tm.EntryPrice + lv.Dir * tksC, NormExit(tm, lv), tm.RiskPerUnit > 0 ? tksC / tm.RiskPerUnit : double.NaN, lv.Pnl, qC);
			} catch { }
			// The trade is closed in auto with the gross P&L of the group record.
			auto.CloseTrade(name, ToEt(time), lv.Pnl, lv.Manual);
			SaveRisk();
			RecOnClosed(name, lv.Exit);
			SuiteReportClosed(name, lv, time);
			try { RecordClosed(tm, lv, time); } catch { }
			// Removes every group leg and its entry order, then the name itself in case no leg
			// matched.
			foreach (string o in GroupNames(name)) { live.Remove(o); entryOrders.Remove(o); }
			live.Remove(name);
			entryOrders.Remove(name);
			lastChain = Now() + " | CLOSE " + lv.Exit + " | " + SuiteMoney(lv);
			Log("Close", name + " " + sg + (tm != null ? " | " + tm.FirstFillTag + (tm.Fills.Count > 1 ? " | " + tm.Fills.Count + " amounts qty " + tm.Quantity + " ledger R " + FormatPrice(tm.EntryPrice) : "") : "")
				+ " " + (lv.Dir > 0 ? "long" : "short") + " | " + lv.Exit + " economic " + SuiteMoney(lv) + " USD R " + FormatPrice(R) + " economic R-safe " + FormatPrice(r));
		}

		/// <summary>
		/// The panel position file sits under NinjaTrader's user data folder.
		/// </summary>
		private string PanelPosFile() { return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "PridaNex", "VelneFen", "panel-pos.txt"); }
		/// <summary>
		/// Saves the panel offsets truncated to integers as "x;y", creating the folder first. Write
		/// errors are ignored.
		/// </summary>
		private void SavePanelPos() { try { Directory.CreateDirectory(Path.GetDirectoryName(PanelPosFile())); File.WriteAllText(PanelPosFile(), ((int)panOffX).ToString(CultureInfo.InvariantCulture) + ";" + ((int)panOffY).ToString(CultureInfo.InvariantCulture)); } catch { } }

	}
}
