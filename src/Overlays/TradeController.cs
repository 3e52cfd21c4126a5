/*
 * Routes trade candidates from the registered bar feeds to monitoring, a confirmation card or
 * direct submission. TickEntries pushes raw bars into each feed. RunCycle first drops owned orders
 * whose position is gone, then expires or invalidates the single pending Assisted arm, then sends
 * each feed's new candidates through ScanCandidate. Assisted candidates become the one pending arm
 * held in PendingOpp and PendingSource, which SendPendingOrder or CancelPending later resolves.
 * Submitted entries are tracked in PendingOrders and PendingSourceIds by position strategy until
 * ReleaseClosedOrders drops them. Outcomes go through RecordOutcome to the source, the Core
 * journal and a capped History, and SaveState and LoadRecord persist dedupe keys, owned orders and
 * source labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using VelneFenLib.MCEPro;
using Trading;

namespace Overlays
{
	/// <summary>
	/// Source arbitration: collects candidates from the registered sources and, depending
	/// on the trade mode, only monitors them, presents them for confirmation, or submits them.
	/// </summary>
	public sealed class TradeController
	{
		/// <summary>
		/// Used for every number written to or parsed from the journal, so the decimal separator
		/// does not depend on the machine's culture.
		/// </summary>
		private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

		public readonly OrderPanel Host;
		/// <summary>
		/// Holds the scan order. AddEntry keeps it free of nulls and duplicates, and FindEntry
		/// searches it linearly.
		/// </summary>
		public readonly List<IBarFeed> Entries;

		/// <summary>
		/// Starts at the enum default until SetTradeMode runs. SetTradeMode copies each change into
		/// Core.TradeMode so both stay in step.
		/// </summary>
		public MpTradeMode TradeMode;
		/// <summary>
		/// When false, SetTradeMode turns a request for Auto into Assisted.
		/// </summary>
		public bool autoTradeEnabled;
		/// <summary>Set by the host at start-up: automatic arming, generation counter, prefixed account and replay connection.</summary>
		public bool AutoArm;
		public int Generation;
		public bool AccountPrefixed;
		public bool Replay;

		/// <summary>
		/// Together with StrictMode, this picks the block label that ScanCandidate applies to
		/// sources or symbols that ModeLabels reports as prefixed.
		/// </summary>
		public MpIzeMode ScalingMode;
		/// <summary>
		/// Auto entries must match this rule set on (source id, Name, Exchange), or they are
		/// recorded as BLOCKED.
		/// </summary>
		public readonly RuleSet EntryValidator;
		/// <summary>
		/// Auto scale-ins must match this rule set on (Name, Exchange, Region), and they also need
		/// a non-empty Region.
		/// </summary>
		public readonly RuleSet ScaleInValidator;
		/// <summary>
		/// Copied into the scale profile's MaxOrders on every Auto scale-in.
		/// </summary>
		public int MaxAttempts;
		public bool StrictMode;
		/// <summary>
		/// When false, every new candidate is recorded as MONITOR and nothing is armed or sent. Its
		/// key is still marked as seen.
		/// </summary>
		public bool ValidationEnabled;
		/// <summary>
		/// Converts the host time into the clock that candidate ExpiresAt values are compared
		/// against. The default returns its input unchanged.
		/// </summary>
		public Func<DateTime, DateTime> EtConverter;

		/// <summary>
		/// At most one Assisted arm exists at a time. This field and PendingSource are set together
		/// and cleared together by ClosePending.
		/// </summary>
		public Trading.OrderRecord PendingOpp;
		public IBarFeed PendingSource;
		/// <summary>
		/// Empty when the card opened cleanly; otherwise it holds the canonical name of the
		/// presenter's reason or block reason.
		/// </summary>
		public string StatusText;

		/// <summary>
		/// Maps a position's Strategy to the candidate that opened it. PendingSourceIds uses the
		/// same keys, and both entries are removed together in ReleaseClosedOrders.
		/// </summary>
		public readonly Dictionary<string, Trading.OrderRecord> PendingOrders;
		public readonly Dictionary<string, string> PendingSourceIds;
		/// <summary>
		/// The set gives fast duplicate checks. The list keeps insertion order, so the oldest key
		/// is evicted once more than 2000 are held.
		/// </summary>
		private readonly HashSet<string> seenKeys;
		private readonly List<string> seenKeyOrder;

		/// <summary>
		/// A rolling view of the last 50 outcomes; RecordOutcome removes the oldest entries beyond
		/// that.
		/// </summary>
		public readonly List<RequestContext> History;
		/// <summary>
		/// The status string of the most recent RecordOutcome call.
		/// </summary>
		public string LastReason;

		public TradeController(OrderPanel host)
		{
			Entries = new List<IBarFeed>();
			autoTradeEnabled = true;
			EntryValidator = new RuleSet();
			ScaleInValidator = new RuleSet();
			MaxAttempts = 3;
			StrictMode = true;
			ValidationEnabled = true;
			// Identity conversion, so NowEt equals NowUtc until the host supplies a real
			// converter.
			EtConverter = delegate(DateTime time)
			{
				return time;
			};
			StatusText = string.Empty;
			PendingOrders = new Dictionary<string, Trading.OrderRecord>();
			PendingSourceIds = new Dictionary<string, string>();
			seenKeys = new HashSet<string>();
			seenKeyOrder = new List<string>();
			History = new List<RequestContext>();
			LastReason = string.Empty;
			Host = host;
		}

		/// <summary>
		/// Shorthand for the host's position manager. Position, journal, clock and submission all
		/// go through it.
		/// </summary>
		private AccountBridge.PositionManager Core
		{
			get
			{
				return Host.Context;
			}
		}

		/// <summary>
		/// Shorthand for the host's order line, which owns the entry card (CurrentPlan) and the
		/// scale-in state.
		/// </summary>
		private OrderLine Model
		{
			get
			{
				return Host.Controller;
			}
		}

		private DateTime NowUtc
		{
			get
			{
				// Prefers the host's last update time. Core.Clock() is used only while LastUpdate
				// is still DateTime.MinValue.
				if (!(Host.LastUpdate != DateTime.MinValue))
				{
					return Core.Clock();
				}
				return Host.LastUpdate;
			}
		}

		private DateTime NowEt
		{
			get
			{
				// All expiry and validity checks in this class use this converted time, while
				// journal and order timestamps use NowUtc.
				return EtConverter(NowUtc);
			}
		}

		/// <summary>Registers a source; the order of registration is the scan order.</summary>
		public void AddEntry(IBarFeed source)
		{
			// A null source or one that is already registered is silently ignored, so registering
			// twice does not double-scan it.
			if (source != null && !Entries.Contains(source))
			{
				Entries.Add(source);
			}
		}

		/// <summary>The registered source with this id, or null.</summary>
		public IBarFeed FindEntry(string sourceId)
		{
			foreach (IBarFeed source in Entries)
			{
				if (source.SourceId == sourceId)
				{
					return source;
				}
			}
			return null;
		}

		public bool HasPendingEntry
		{
			get
			{
				return PendingOpp != null && PendingOpp.Kind == MpOppKind.Entry;
			}
		}

		public bool HasPendingScaleIn
		{
			get
			{
				return PendingOpp != null && PendingOpp.Kind == MpOppKind.ScaleIn;
			}
		}

		public bool HasRecentKey(string sourceId, string key)
		{
			// Builds the key the same way as ScanCandidate (source id, tab, description), so it
			// answers whether that candidate was already scanned and not yet evicted.
			return seenKeys.Contains(sourceId + "\t" + key);
		}

		/// <summary>Raw-quote entry point: passes the bar straight to every source.</summary>
		public void TickEntries(DateTime time, double open, double high, double low, double close, double volume)
		{
			// Each feed is fed independently: an exception from one is journaled and does not stop
			// the remaining feeds from receiving the bar.
			foreach (IBarFeed source in Entries)
			{
				try
				{
					source.AddBar(time, open, high, low, close, volume);
				}
				catch (Exception ex)
				{
					LogEvent("ARBITER_SOURCE_ERROR", source.SourceId + ": " + ex.Message);
				}
			}
		}

		/// <summary>
		/// One pass: release finished orders, expire or invalidate the pending arm, then
		/// scan every source in registration order.
		/// </summary>
		public void RunCycle()
		{
			// Captured once so the pending check and every candidate in this cycle are judged
			// against the same instant.
			DateTime now = NowEt;
			// Runs first so that ownership data is current before any scale-in checks IsExitValid
			// against it.
			ReleaseClosedOrders();
			if (PendingOpp != null)
			{
				bool valid = true;
				try
				{
					// A throwing validity check counts as invalid, so a broken feed cancels its
					// pending arm rather than leaving it open.
					valid = PendingSource.HasBarAt(PendingOpp, now);
				}
				catch
				{
					valid = false;
				}
				// Expiry is tested first in the status choice. A pending arm that is both expired
				// and invalid is reported as SCALE EXPIRED.
				if (now > PendingOpp.ExpiresAt || !valid)
				{
					// The locals keep the arm, because ClearPending nulls PendingOpp and
					// PendingSource before RecordOutcome needs them.
					Trading.OrderRecord pending = PendingOpp;
					IBarFeed pendingSource = PendingSource;
					ClearPending();
					RecordOutcome(pendingSource, pending, (now > pending.ExpiresAt) ? "SCALE EXPIRED" : "PRICE WENT INVALID", "", "", (now > pending.ExpiresAt) ? "Scale window ended before you acted — presented but NOT sent." : "Price went invalid while you were reviewing (disconnect / directional data broke) — NOT sent.");
				}
			}
			// Sources are scanned in registration order. Once an earlier candidate becomes the
			// Assisted arm, later ones in the same cycle get ANOTHER ARM IS PENDING.
			foreach (IBarFeed source in Entries)
			{
				List<Trading.OrderRecord> candidates = null;
				try
				{
					// A null result or an exception skips this source for the cycle; the exception
					// is journaled.
					candidates = source.GetBarsSince(now);
				}
				catch (Exception ex)
				{
					LogEvent("ARBITER_SOURCE_ERROR", source.SourceId + ": " + ex.Message);
				}
				if (candidates == null)
				{
					continue;
				}
				foreach (Trading.OrderRecord candidate in candidates)
				{
					ScanCandidate(source, candidate, now);
				}
			}
		}

		/// <summary>
		/// The switch MANUAL / ASSISTED / AUTO. Switching away from ASSISTED while a
		/// proposal is displayed cancels it.
		/// </summary>
		public void SetTradeMode(MpTradeMode mode, string reason)
		{
			if (mode == MpTradeMode.Auto && !autoTradeEnabled)
			{
				mode = MpTradeMode.Assisted;
				// The downgraded mode then goes through the normal switch, so the journal reason
				// carries the appended note.
				reason = (reason ?? string.Empty) + " (AUTO not permitted on this chart — stayed ASSISTED)";
			}
			// Re-selecting the current mode does nothing, so no MODE_SWITCH record is written.
			if (mode == TradeMode)
			{
				return;
			}
			MpTradeMode previous = TradeMode;
			TradeMode = mode;
			Core.TradeMode = mode;
			// Leaving Assisted for either Manual or Auto cancels the displayed arm and closes its
			// card before the switch is journaled.
			if (PendingOpp != null && mode != MpTradeMode.Assisted)
			{
				Trading.OrderRecord pending = PendingOpp;
				IBarFeed pendingSource = PendingSource;
				ClearPending();
				RecordOutcome(pendingSource, pending, "SWITCHED MODE", "", "", "Arbitration mode is now " + mode.ToString().ToUpperInvariant());
			}
			Dictionary<string, string> record = Core.CreateRecord("MODE_SWITCH", Core.Snapshot);
			record["mode"] = mode.ToString().ToUpperInvariant();
			// The reason has the form "PREVIOUS -> NEW" plus the caller's reason, for example
			// "MANUAL -> ASSISTED user".
			record["reason"] = previous.ToString().ToUpperInvariant() + " -> " + mode.ToString().ToUpperInvariant() + " " + (reason ?? string.Empty);
			Core.Journal.Record(record);
		}

		/// <summary>
		/// The single scan path: identity and duplicate check first, then monitor/mode
		/// gates, expiry and price validity; Assisted presents, Auto executes.
		/// </summary>
		private void ScanCandidate(IBarFeed source, Trading.OrderRecord opp, DateTime now)
		{
			if (opp == null)
			{
				return;
			}
			// A missing Symbol falls back to the source id, because later labels and the journal
			// use Symbol when no source is available.
			if (string.IsNullOrEmpty(opp.Symbol))
			{
				opp.Symbol = source.SourceId;
			}
			// Description is the candidate's identity. Without it the candidate cannot be
			// deduplicated, so it is rejected before any key is stored.
			if (string.IsNullOrEmpty(opp.Description))
			{
				RecordOutcome(source, opp, "ARBITER_REJECTED", "", "", "Candidate had no identifier.");
				return;
			}
			string key = source.SourceId + "\t" + opp.Description;
			// A repeat is only logged as ARBITER_DUPLICATE_ID. No outcome is recorded, so the
			// source gets no second callback.
			if (seenKeys.Contains(key))
			{
				LogEvent("ARBITER_DUPLICATE_ID", key);
				return;
			}
			seenKeys.Add(key);
			seenKeyOrder.Add(key);
			// With 2000 keys already held, adding one more evicts the oldest. A candidate with
			// that evicted key would then be treated as new again.
			while (seenKeyOrder.Count > 2000)
			{
				seenKeys.Remove(seenKeyOrder[0]);
				seenKeyOrder.RemoveAt(0);
			}
			// The key is marked before this gate, so turning validation on later does not
			// re-process candidates seen while monitoring.
			if (!ValidationEnabled)
			{
				RecordOutcome(source, opp, "MONITOR", "", "", "Monitor mode - evaluated only, nothing was armed or sent.");
				return;
			}
			// The prefix test covers both the source id and the candidate symbol. The block
			// applies only when GetModeLabel returns a non-null label.
			string modeBlock = (ModeLabels.IsPrefixed(source.SourceId) || ModeLabels.IsPrefixed(opp.Symbol)) ? ModeLabels.GetModeLabel(ScalingMode, StrictMode) : null;
			if (modeBlock != null)
			{
				RecordOutcome(source, opp, modeBlock, "", "", ModeLabels.GetModeTag(ScalingMode, StrictMode));
				return;
			}
			if (TradeMode == MpTradeMode.Manual)
			{
				RecordOutcome(source, opp, "MANUAL", "", "", "Manual mode - the chart is monitoring only; switch mode to arm anything.");
				return;
			}
			// The comparison is strictly later, so a candidate evaluated exactly at ExpiresAt
			// still passes.
			if (now > opp.ExpiresAt)
			{
				RecordOutcome(source, opp, "SCALE EXPIRED", "", "", "Window already ended at evaluation time - nothing was armed.");
				return;
			}
			bool valid;
			try
			{
				// The feed confirms the candidate's price is still usable at this instant; an
				// exception counts as invalid.
				valid = source.HasBarAt(opp, now);
			}
			catch
			{
				valid = false;
			}
			if (!valid)
			{
				RecordOutcome(source, opp, "PRICE WENT INVALID", "", "", "Price went invalid between source evaluation and arming - nothing was armed.");
				return;
			}
			if (TradeMode == MpTradeMode.Assisted)
			{
				PresentCandidate(source, opp);
				return;
			}
			// Only Auto mode reaches this point, because Manual returned earlier and Assisted
			// presents instead.
			ExecuteAuto(source, opp);
		}

		private void PresentCandidate(IBarFeed source, Trading.OrderRecord opp)
		{
			// A second candidate never replaces the open card. It is recorded with the pending
			// description and dropped.
			if (PendingOpp != null)
			{
				RecordOutcome(source, opp, "ANOTHER ARM IS PENDING", "", "", "Present one arm at a time - finish the pending card first (" + PendingOpp.Description + ")");
				return;
			}
			OrderRequest order;
			Rejection presented;
			if (opp.Kind == MpOppKind.Entry)
			{
				// An entry card needs a flat position and no open entry plan, which the code
				// treats as an emergency-stop page.
				if (Core.Position != null)
				{
					RecordOutcome(source, opp, "STATE_NOT_FLAT", "", "", "A position opened while this proposal was in evaluation - nothing was armed.");
				}
				else if (Model.CurrentPlan != null)
				{
					RecordOutcome(source, opp, "EMERGENCY STOP ACTIVE", "", "", "An emergency-stop page is still open - resolve it before arming another proposal.");
				}
				else
				{
					order = BuildOrder(source, opp, MpTradeMode.Assisted);
					if (order == null)
					{
						RecordOutcome(source, opp, "PRICE WENT INVALID", "", "", "No valid entry reference at arm time - nothing was sent.");
					}
					else
					{
						Model.EntryNote = "P2:" + ShortLabel(opp);
						// The arm becomes pending whether or not the presenter suppressed its
						// reason. StatusText shows the reason only when it was not suppressed.
						presented = Model.ApplyPlan(order);
						PendingOpp = opp;
						PendingSource = source;
						StatusText = (presented.IsSuppressed ? string.Empty : ValueFormatter.CanonicalName(presented.Reason));
						RecordOutcome(source, opp, "ENTRY CARD OPENED", "", "", (presented.IsSuppressed ? ("Use the focused Buy Now buttons " + ValueFormatter.FormatValue(presented.StopLevel) + "x" + presented.Qty + " on " + presented.Instrument) : ("The Buy Now presenter returned: " + presented.Reason)) + " / " + opp.Reference);
					}
				}
				return;
			}
			// Scale-ins reuse the same target check as confirmation and Auto, so a card never
			// opens for a different or closing position.
			string blocked = CheckScaleTarget(opp);
			if (blocked != null)
			{
				RecordOutcome(source, opp, blocked, "", "", "Buy Scale is focused for a different opportunity or a locked position.");
				return;
			}
			// A scale-in price that is set while no scale profile exists is treated as an open
			// emergency-stop page.
			if (!double.IsNaN(Model.ScaleInPrice) && Model.ScaleProfile == null)
			{
				RecordOutcome(source, opp, "EMERGENCY STOP ACTIVE", "", "", "An emergency-stop page is still open - resolve it before arming another proposal.");
				return;
			}
			// A candidate without its own price uses the host's last price as the scale-in level.
			double price = !double.IsNaN(opp.BidPrice) ? opp.BidPrice : Host.LastPrice;
			ScaleState state = Model.PlaceScaleInDetailed(price, BuildSignal(opp), source.SourceId, MpTradeMode.Assisted, "", "P2B-SCALE:" + opp.Description);
			// Market, untagged or unpriced scale-ins are armed right away, and the reported state
			// is read back from Model.ScaleOrder.
			if (opp.Tag == null || opp.Tag.ToUpperInvariant() == "MARKET" || double.IsNaN(opp.BidPrice))
			{
				Model.IsScaleInArmed = true;
				state = Model.ScaleOrder;
			}
			// The arm is kept pending even when the state is not Allowed, so the card shows the
			// block reason until it is confirmed or replaced.
			PendingOpp = opp;
			PendingSource = source;
			StatusText = ((state.State == MpScaleState.Allowed) ? string.Empty : ValueFormatter.CanonicalName(state.BlockReason));
			// Core.Position is non-null here because CheckScaleTarget returned null only for an
			// open position.
			RecordOutcome(source, opp, "SCALE ARMED", Core.Position.Strategy, "", ((state.State == MpScaleState.Allowed) ? ("Next offer " + state.Quantity + "x" + state.OrderSymbol + " at " + ValueFormatter.FormatValue((state.Preview != null) ? state.Preview.ExitShortfall : double.NaN)) : ("Scale window closed before review: " + state.BlockReason)) + " / " + opp.Reference);
		}

		/// <summary>
		/// Confirm the pending arm (the card's Place button). Returns the outcome, or a
		/// short reason why nothing was sent.
		/// </summary>
		public string SendPendingOrder()
		{
			Trading.OrderRecord pending;
			IBarFeed source;
			DateTime now;
			if (PendingOpp == null)
			{
				return "NO PENDING OPPORTUNITY";
			}
			pending = PendingOpp;
			source = PendingSource;
			// Expiry and price validity are checked again at confirmation, because time may have
			// passed since the card opened. Either failure clears the arm.
			now = NowEt;
			if (now > pending.ExpiresAt)
			{
				ClearPending();
				RecordOutcome(source, pending, "SCALE EXPIRED", "", "", "Confirmed after the scale window closed - nothing was sent.");
				return "SCALE WINDOW EXPIRED";
			}
			bool valid;
			try
			{
				valid = source.HasBarAt(pending, now);
			}
			catch
			{
				valid = false;
			}
			if (!valid)
			{
				ClearPending();
				RecordOutcome(source, pending, "PRICE WENT INVALID", "", "", "Confirmed after the price went invalid - nothing was sent.");
				return "PRICE INVALID";
			}
			// Unlike the other failures, this keeps the arm pending, so the user can confirm again
			// once sending is possible.
			if (!Host.CanSend)
			{
				return "CANNOT SEND - " + Host.SendWhyText + " (the arm stays pending; nothing was sent)";
			}
			if (pending.Kind == MpOppKind.Entry)
			{
				EngineState submitted = null;
				// The submission runs under a reason label naming the source, so any records it
				// produces can be traced to this confirmation.
				Core.RunWithReason("ARBITER_CONFIRM_" + source.SourceId, delegate
				{
					submitted = Host.SubmitClose();
				});
				if (submitted != null && submitted.IsPending)
				{
					// On success the arm is cleared without closing the card. The new position's
					// strategy then becomes the key for ownership tracking.
					ClosePending(false);
					PendingOrders[submitted.Position.Strategy] = pending;
					PendingSourceIds[submitted.Position.Strategy] = source.SourceId;
					RecordOutcome(source, pending, "ORDER SUBMITTED", submitted.Position.Strategy, "", submitted.Report.MaxContracts + "x" + submitted.Report.Contract.Symbol);
					return "ORDER SUBMITTED: " + submitted.Report.MaxContracts + "x" + submitted.Report.Contract.Symbol;
				}
				// With no submission result, the text is the open preview's reason when it has
				// one, otherwise a fixed message. With a result, it is the submitter's message or
				// a fixed fallback.
				string text = (submitted == null) ? ((Model.CurrentPreview != null && !Model.CurrentPreview.IsSuppressed) ? Model.CurrentPreview.Reason : "BUY PRESENTER DID NOT ACCEPT THE CANDIDATE") : ((submitted.Message.Length > 0) ? submitted.Message : "DIRECT SUBMITTER DID NOT ACCEPT THE ORDER");
				ClearPending();
				RecordOutcome(source, pending, text, "", "", "Confirmation rejected - nothing was sent, the P2 card is closed.");
				return "CONFIRMATION REJECTED: " + ValueFormatter.CanonicalName(text);
			}
			string reason = CheckScaleTarget(pending);
			// Exit validity is only tested when the target check passed, so the target reason
			// takes priority in the reported text.
			if (reason == null && !IsExitValid(Core.Position, now))
			{
				reason = "PRICE INVALID";
			}
			if (reason != null)
			{
				ClearPending();
				RecordOutcome(source, pending, reason, "", "", "Confirm rejected at send time - nothing was sent.");
				return "SCALE PRESENTER DID NOT ACCEPT: " + reason;
			}
			ScaleState result = null;
			Core.RunWithReason("ARBITER_CONFIRM_" + source.SourceId, delegate
			{
				result = Model.RefreshScaleIn();
			});
			string strategy = ((Core.Position != null) ? Core.Position.Strategy : "");
			// Success means the scale order is locked and not rejected or cancelled. Any other
			// state clears the arm with a mapped reason.
			if (result != null && result.Locked && result.State != MpScaleState.Rejected && result.State != MpScaleState.Cancelled)
			{
				ClosePending(false);
				RecordOutcome(source, pending, "ORDER SUBMITTED", strategy, result.Detail, "Next offer " + result.Quantity + "x" + result.OrderSymbol + " at " + result.Key);
				return "SCALE SUBMITTED: " + result.Quantity + "x" + result.OrderSymbol;
			}
			string text2 = (result != null) ? MapScaleReason(result.BlockReason) : "BUY SCALE REFUSED AT CONFIRMATION";
			ClearPending();
			RecordOutcome(source, pending, text2, strategy, "", ((result != null) ? result.BlockDetail : ""));
			return "SCALE PRESENTER DID NOT ACCEPT: " + ValueFormatter.CanonicalName(((result != null) ? result.BlockReason : text2));
		}

		/// <summary>The card's Replace button: log the replacement step, close the page without sending.</summary>
		public string CancelPending(string note)
		{
			if (PendingOpp == null)
			{
				return "NO PENDING OPPORTUNITY";
			}
			Trading.OrderRecord pending = PendingOpp;
			IBarFeed source = PendingSource;
			// Clears the arm and closes the card first, then records REPLACED with the caller's
			// note. Nothing is sent.
			ClearPending();
			RecordOutcome(source, pending, "REPLACED", "", "", (note ?? string.Empty));
			return "REPLACED - THE BLOCKED ACTION WAS NOT SENT";
		}

		/// <summary>Clear the pending Assisted arm and close whichever card it opened.</summary>
		private void ClearPending()
		{
			ClosePending(true);
		}

		/// <param name="closeCard">true = also close the card this arbiter opened.</param>
		private void ClosePending(bool closeCard)
		{
			// The fields are cleared before the card is handled, so the pending state is gone even
			// if closing the card fails.
			Trading.OrderRecord pending = PendingOpp;
			PendingOpp = null;
			PendingSource = null;
			StatusText = string.Empty;
			if (pending == null)
			{
				return;
			}
			if (pending.Kind == MpOppKind.Entry)
			{
				// The entry card is closed only when its comment equals this candidate's
				// description, which BuildOrder sets as Comment. A card opened by something else
				// stays open.
				if (closeCard && Model.CurrentPlan != null && Model.CurrentPlan.Comment == pending.Description)
				{
					Model.ClearPlan();
				}
				Model.EntryNote = string.Empty;
			}
			else if (closeCard && Model.ScaleProfile != null && Model.Comment == "P2B-SCALE:" + pending.Description && (Model.ScaleOrder == null || !Model.ScaleOrder.Locked))
			{
				Model.ResetScaleIn();
			}
		}

		private void ExecuteAuto(IBarFeed source, Trading.OrderRecord opp)
		{
			// Auto checks the host's send permission before anything else. It records BLOCKED with
			// the host's explanation and does not retry.
			if (!Host.CanSend)
			{
				RecordOutcome(source, opp, "BLOCKED", "", "", Host.SendWhyText);
				return;
			}
			if (opp.Kind == MpOppKind.Entry)
			{
				// The cap check comes before the flat check, so a capped candidate is reported as
				// BLOCKED even when a position is open.
				if (!EntryValidator.Matches(new string[] { source.SourceId, opp.Name, opp.Exchange }))
				{
					RecordOutcome(source, opp, "BLOCKED", "", "", "Entry cap reached for " + source.SourceId + "/" + opp.Name + "/" + opp.Exchange);
					return;
				}
				if (Core.Position != null)
				{
					RecordOutcome(source, opp, "STATE_NOT_FLAT", "", "", "A position opened while this proposal was in evaluation — nothing was sent.");
					return;
				}
				OrderRequest order = BuildOrder(source, opp, MpTradeMode.Auto);
				if (order == null)
				{
					RecordOutcome(source, opp, "PRICE WENT INVALID", "", "", "No valid entry reference at fire time — nothing was sent.");
					return;
				}
				EngineState submitted = null;
				Core.RunWithReason("ARBITER_AUTO_" + source.SourceId, delegate
				{
					submitted = Core.SubmitEntry(order);
				});
				// Only a pending submission is tracked as owned. Otherwise the outcome status is
				// the submitter's message or a fixed fallback.
				if (submitted.IsPending)
				{
					PendingOrders[submitted.Position.Strategy] = opp;
					PendingSourceIds[submitted.Position.Strategy] = source.SourceId;
					RecordOutcome(source, opp, "ORDER SUBMITTED", submitted.Position.Strategy, "", submitted.Report.MaxContracts + "x" + submitted.Report.Contract.Symbol + " via " + submitted.Report.Name);
				}
				else
				{
					RecordOutcome(source, opp, (submitted.Message.Length > 0) ? submitted.Message : "DIRECT SUBMITTER DID NOT ACCEPT THE ORDER", "", "", submitted.Detail);
				}
				return;
			}
			// Auto scale-ins need a Region and must pass the scale-in rules; the target check
			// alone is not enough.
			if (string.IsNullOrEmpty(opp.Region) || !ScaleInValidator.Matches(new string[] { opp.Name, opp.Exchange, opp.Region }))
			{
				RecordOutcome(source, opp, "BLOCKED", "", "", "Scale-in cap reached for " + opp.Name + "/" + opp.Exchange + "/" + opp.Region);
				return;
			}
			string text = CheckScaleTarget(opp);
			if (text != null)
			{
				RecordOutcome(source, opp, text, "", "", "Buy Scale is focused for a different opportunity or a locked position.");
				return;
			}
			Position2 position = Core.Position;
			DateTime now = NowEt;
			// A scale-in is sent only while the market is on the favourable side of the position's
			// last price; see IsExitValid.
			if (!IsExitValid(position, now))
			{
				RecordOutcome(source, opp, "PRICE INVALID", position.Strategy, "", "Position state or a valid exit reference is unavailable - nothing was sent.");
				return;
			}
			// The position's symbol keys the shared scale profile. An empty symbol uses a fixed
			// fallback key.
			string roundKey = (string.IsNullOrEmpty(position.Symbol) ? "P2B_UNKNOWN" : position.Symbol);
			TradeProfile profile;
			// The profile is created on first use. It is then overwritten on every Auto scale-in,
			// so MaxAttempts changes take effect at the next one.
			if (!Core.ScaleIns.profiles.TryGetValue(roundKey, out profile))
			{
				profile = new TradeProfile { Label = roundKey };
				Core.ScaleIns.profiles[roundKey] = profile;
			}
			profile.Enabled = true;
			profile.MaxOrders = MaxAttempts;
			profile.Sizer = new AccountBridge.AutoPairSizer();
			profile.Currency = "";
			profile.Venue = "Scale-in boundary was replaced";
			double price = (!double.IsNaN(opp.BidPrice) ? opp.BidPrice : Host.LastPrice);
			ScaleRequest request = new ScaleRequest
			{
				Mode = MpTradeMode.Auto,
				Strategy = source.SourceId,
				Account = "P2B-SCALE:" + opp.Description,
				Symbol = position.Instrument,
				Venue = roundKey,
				RequestedQty = opp.Revision,
				TargetPrice = price,
				Profile = BuildSignal(opp),
				Timestamp = NowUtc
			};
			ScaleState result = null;
			// The scale is added only when evaluation returns Allowed. Otherwise the evaluation
			// result itself is reported.
			Core.RunWithReason("ARBITER_AUTO_" + source.SourceId, delegate
			{
				result = Core.EvaluateScale(request);
				if (result.State == MpScaleState.Allowed)
				{
					result = Core.TryAddScale(result.Key);
				}
			});
			if (result.Locked && result.State != MpScaleState.Rejected && result.State != MpScaleState.Cancelled)
			{
				RecordOutcome(source, opp, "ORDER SUBMITTED", position.Strategy, result.Detail, "Next offer " + result.Quantity + "x" + result.OrderSymbol + " at " + result.Key + " / " + ValueFormatter.FormatValue((result.Preview != null) ? result.Preview.ExitShortfall : double.NaN));
				return;
			}
			string text3 = MapScaleReason(result.BlockReason);
			// An expired window is also journaled as its own record and added to Core.Messages, in
			// addition to the normal outcome.
			if (text3 == "SCALE WINDOW EXPIRED")
			{
				Dictionary<string, string> record = Core.CreateRecord("SCALE WINDOW EXPIRED", Core.Snapshot);
				record["scaleId"] = result.Key;
				record["scaleReason"] = "SCALE WINDOW EXPIRED";
				record["reason"] = result.BlockDetail;
				record["sourceId"] = source.SourceId;
				Core.Journal.Record(record);
				Core.Messages.Add("P2B_SCALE_" + result.BlockDetail);
			}
			RecordOutcome(source, opp, text3, position.Strategy, "", result.BlockDetail);
		}

		private static string MapScaleReason(string reason)
		{
			// Three reasons collapse to SCALE WINDOW EXPIRED, and an empty reason becomes an
			// incomplete marker. Others gain an EXECUTION_BLOCKED: prefix, with any leading
			// "BLOCKED:" (8 characters) replaced, so "BLOCKED:CAP" becomes "EXECUTION_BLOCKED:CAP"
			// and "CAP" also becomes "EXECUTION_BLOCKED:CAP".
			if (reason == "SCALE WINDOW EXPIRED" || reason == "BUY SCALE REFUSED AT CONFIRMATION" || reason == "PRICE INVALID")
			{
				return "SCALE WINDOW EXPIRED";
			}
			if (string.IsNullOrEmpty(reason))
			{
				return "SCALE CALCULATION/SUBMISSION INCOMPLETE";
			}
			if (!reason.StartsWith("BLOCKED:", StringComparison.Ordinal))
			{
				return "EXECUTION_BLOCKED:" + reason;
			}
			return "EXECUTION_BLOCKED:" + reason.Substring(8);
		}

		/// <summary>
		/// Null when a scale-in candidate matches the currently held position (key,
		/// instrument, direction and round); otherwise the reason why not.
		/// </summary>
		private string CheckScaleTarget(Trading.OrderRecord opp)
		{
			// The checks run in order and the first failure decides the reason. An empty Group, an
			// empty Currency or a Revision of 0 matches any position, but an empty Region always
			// fails.
			Position2 position = Core.Position;
			if (position == null || !position.IsOpen || position.TotalQty <= 0 || position.Status == MpPositionStatus.Closing)
			{
				return "STATE_NOT_FLAT";
			}
			if (!string.IsNullOrEmpty(opp.Group) && opp.Group != position.Strategy)
			{
				return "DIFFERENT OPPORTUNITY FOCUSED";
			}
			if (!string.IsNullOrEmpty(opp.Currency) && opp.Currency != position.Instrument)
			{
				return "DIFFERENT OPPORTUNITY FOCUSED";
			}
			if (opp.Revision != 0 && opp.Revision != position.Sign)
			{
				return "CANDIDATE DIRECTION DOES NOT MATCH OPEN POSITION";
			}
			if (string.IsNullOrEmpty(opp.Region))
			{
				return "HELD-POSITION IDENTITY UNAVAILABLE";
			}
			// Names are compared only when both are known and the position symbol is not
			// "UNKNOWN", so unknown rounds do not block a scale-in.
			if (!string.IsNullOrEmpty(position.Symbol) && position.Symbol != "UNKNOWN" && !string.IsNullOrEmpty(opp.Name) && opp.Name != position.Symbol)
			{
				return "SCALE ROUND DIFFERS FROM THE OPEN POSITION";
			}
			return null;
		}

		/// <summary>
		/// True when the held position is open, has a valid last price on the favourable
		/// side of the market, and any owning source is still registered.
		/// </summary>
		private bool IsExitValid(Position2 position, DateTime now)
		{
			if (position == null || !position.IsOpen || position.Status == MpPositionStatus.Closing || position.TotalQty <= 0 || double.IsNaN(position.LastPrice))
			{
				return false;
			}
			// The Sign gives the direction. With Sign +1 and a position LastPrice of 100, a host
			// price of 100.5 passes, while 100 or 99.5 fails. A NaN host price skips this check.
			if (!double.IsNaN(Host.LastPrice) && (Host.LastPrice - position.LastPrice) * position.Sign <= 0.0)
			{
				return false;
			}
			string sourceId;
			// An owned position whose source has since been unregistered is treated as invalid, so
			// no scale-in is added on its behalf.
			if (PendingOrders.ContainsKey(position.Strategy) && PendingSourceIds.TryGetValue(position.Strategy, out sourceId) && FindEntry(sourceId) == null)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Build the order for a candidate: its own price if valid, else the opposite
		/// side's limit, else the last price. Null when no valid reference exists.
		/// </summary>
		public OrderRequest BuildOrder(IBarFeed source, Trading.OrderRecord opp, MpTradeMode mode)
		{
			// A null tag means MARKET. Any tag other than LIMIT or STOP_MARKET also becomes a
			// market order.
			string kind = (opp.Tag == null) ? "MARKET" : opp.Tag.ToUpperInvariant();
			MpOrderType orderType = ((kind == "LIMIT") ? MpOrderType.Limit : ((kind == "STOP_MARKET") ? MpOrderType.Stop : MpOrderType.Market));
			double price = opp.BidPrice;
			// A market order or a missing price takes the host reference. Revision > 0 uses
			// ShortLimit, otherwise LongLimit, each falling back to LastPrice. For example,
			// Revision 1 with ShortLimit NaN and LastPrice 50 gives a market order at 50.
			if (orderType == MpOrderType.Market || double.IsNaN(price))
			{
				orderType = MpOrderType.Market;
				price = ((opp.Revision > 0) ? (double.IsNaN(Host.ShortLimit) ? Host.LastPrice : Host.ShortLimit) : (double.IsNaN(Host.LongLimit) ? Host.LastPrice : Host.LongLimit));
			}
			if (double.IsNaN(price))
			{
				return null;
			}
			// When the host is ready, enable, label and quantity come from its settings, with
			// quantity at least 1. Otherwise the order is enabled with quantity 1 and labelled
			// with the primary leg symbol.
			bool ready = Host.SendReady;
			return new OrderRequest
			{
				Priority = opp.Revision,
				OrderType = orderType,
				LimitPrice = price,
				StopPrice = opp.AskPrice,
				TriggerPrice = opp.LastPrice,
				IsEnabled = (ready ? (Host.Settings.Enabled && Host.ManualConfirmed) : true),
				Label = (ready ? Host.Settings.Note : Core.Orders.PrimaryLeg.Symbol),
				Quantity = (ready ? Math.Max(1, Host.Settings.Threshold) : 1),
				Account = ((opp.Currency.Length > 0) ? opp.Currency : source.SourceId + "\t" + opp.Description),
				Venue = opp.Name,
				Symbol = ((opp.Exchange.Length > 0) ? opp.Exchange : "DEFAULT"),
				Comment = opp.Description,
				Route = opp.Name,
				TradeMode = mode,
				ExecutionId = source.SourceId,
				Note = source.SourceId,
				IsUrgent = true,
				CreatedAt = NowUtc,
				Tag = opp.Exchange
			};
		}

		/// <summary>Structured decision evidence for a candidate.</summary>
		public static RiskProfile BuildSignal(Trading.OrderRecord opp)
		{
			// Always approved and confirmed with no expiry. The prices, side and identity are
			// copied from the candidate.
			return new RiskProfile
			{
				Approved = true,
				Confirmed = true,
				TargetPrice = opp.BidPrice,
				ReferencePrice = opp.AskPrice,
				MaxQty = opp.Revision,
				Code = opp.Reference,
				Account = opp.Currency,
				Symbol = opp.Description,
				Venue = opp.Name,
				Expiry = DateTime.MaxValue
			};
		}

		/// <summary>
		/// Prefers Exchange, then Name, then Symbol, for the card note and state text.
		/// </summary>
		private static string ShortLabel(Trading.OrderRecord opp)
		{
			if (opp.Exchange.Length <= 0)
			{
				if (opp.Name.Length <= 0)
				{
					return opp.Symbol;
				}
				return opp.Name;
			}
			return opp.Exchange;
		}

		/// <summary>Source callback, journal record and history line for a proposal's lifecycle.</summary>
		private void RecordOutcome(IBarFeed source, Trading.OrderRecord opp, string status, string orderId, string scaleId, string detail)
		{
			// LastReason is set before any callback, so it reflects this status even if the source
			// callback throws.
			LastReason = status;
			if (source != null)
			{
				try
				{
					source.WriteEntry(opp, status, orderId ?? string.Empty, scaleId ?? string.Empty);
				}
				catch (Exception ex)
				{
					LogEvent("ARBITER_SOURCE_ERROR", source.SourceId + ": lifecycle callback failed - " + ex.Message);
				}
			}
			Dictionary<string, string> record = Core.CreateRecord("ARBITER_" + status, Core.Snapshot);
			record["sourceId"] = ((source != null) ? source.SourceId : opp.Symbol);
			record["toolId"] = opp.Name;
			record["candidateKey"] = opp.Exchange;
			record["opportunityKey"] = opp.Currency;
			record["swingKey"] = opp.Description;
			// Revision's sign gives the side: positive is BUY, negative is SELL, and zero leaves
			// the field empty.
			record["sides"] = ((opp.Revision > 0) ? "BUY" : ((opp.Revision < 0) ? "SELL" : string.Empty));
			record["refPrice"] = NumberFormat.FormatDecimal(opp.BidPrice);
			record["exitRef"] = NumberFormat.FormatDecimal(opp.AskPrice);
			record["targetPrice"] = NumberFormat.FormatDecimal(opp.LastPrice);
			// The prefix follows the current trade mode when the outcome is recorded, not the mode
			// at the time the candidate was scanned.
			record["triggerState"] = ((TradeMode == MpTradeMode.Auto) ? "ARBITER_AUTO_" : ((TradeMode == MpTradeMode.Assisted) ? "ARBITER_CONFIRM_" : "MONITORING:")) + ((source != null) ? source.SourceId : opp.Symbol);
			if (!string.IsNullOrEmpty(orderId))
			{
				record["okId"] = orderId;
			}
			if (!string.IsNullOrEmpty(scaleId))
			{
				record["scaleId"] = scaleId;
			}
			if (status.StartsWith("EXECUTION_BLOCKED:", StringComparison.Ordinal))
			{
				record["scaleReason"] = status;
			}
			record["oms"] = ((status == "ORDER SUBMITTED") ? "NOT DONE - DIRECT ENGINE" : "NOT DONE - DIRECT ENGINE (ORDER NOT SENT)");
			// Tab-joined: kind, then Region if present, then detail, then Reference if present.
			// For example: "Entry\tSTATE_NOT_FLAT detail\tref1".
			record["reason"] = opp.Kind + "\t" + ((opp.Region.Length > 0) ? (opp.Region + "\t") : "") + ((detail ?? string.Empty)) + ((opp.Reference.Length > 0) ? ("\t" + opp.Reference) : "");
			Core.Journal.Record(record);
			History.Add(new RequestContext
			{
				primaryLabel = ((source != null) ? source.SourceId : opp.Symbol),
				secondaryLabel = opp.Description,
				tertiaryLabel = opp.Kind.ToString(),
				quaternaryLabel = status,
				quinaryLabel = ((detail ?? string.Empty)),
				senaryLabel = ((orderId ?? string.Empty)),
				Timestamp = NowUtc
			});
			// Keeps only the newest 50 history lines, removing from the front.
			while (History.Count > 50)
			{
				History.RemoveAt(0);
			}
		}

		private void LogEvent(string eventName, string detail)
		{
			Dictionary<string, string> record = Core.CreateRecord(eventName, Core.Snapshot);
			record["reason"] = detail;
			Core.Journal.Record(record);
		}

		/// <summary>Pending-arm summary: source, key, side or scale, reference, exit, target.</summary>
		public string DescribeState()
		{
			Trading.OrderRecord pending = PendingOpp;
			if (pending == null)
			{
				return string.Empty;
			}
			// All prices are rounded to the primary leg's tick size for display. An absent target
			// is omitted, and an absent entry price drops the "@" part.
			double tick = Core.Orders.PrimaryLeg.TickSize;
			string text = ((pending.Kind == MpOppKind.Entry) ? (((pending.Revision > 0) ? "BUY " : "SELL ") + (pending.Tag ?? "MARKET") + (double.IsNaN(pending.BidPrice) ? string.Empty : (" @ " + NumberFormat.FormatToTick(pending.BidPrice, tick)))) : ("BUY SCALE @ " + NumberFormat.FormatToTick(pending.BidPrice, tick) + " (current " + pending.Region + ")"));
			return ((PendingSource != null) ? PendingSource.SourceId : pending.Symbol) + " / " + ShortLabel(pending) + " / " + text + " / Exit " + NumberFormat.FormatToTick(pending.AskPrice, tick) + ((double.IsNaN(pending.LastPrice) ? string.Empty : (" Target " + NumberFormat.FormatToTick(pending.LastPrice, tick))));
		}

		/// <summary>Base64 packing for the journal.</summary>
		public static string EncodeBase64(string text)
		{
			// A null input is encoded as an empty string, which gives an empty result.
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty));
		}

		public static string DecodeBase64(string text)
		{
			try
			{
				// Malformed input yields an empty string instead of an exception, so LoadRecord
				// skips such records through its length checks.
				return Encoding.UTF8.GetString(Convert.FromBase64String(text ?? string.Empty));
			}
			catch
			{
				return string.Empty;
			}
		}

		private static string FormatNumber(double value)
		{
			if (!double.IsNaN(value))
			{
				// The "R" format round-trips the exact double. NaN is written as "X", which
				// ParseNumber fails to parse and so turns back into NaN.
				return value.ToString("R", Invariant);
			}
			return "X";
		}

		private static double ParseNumber(string text)
		{
			double result;
			if (!double.TryParse(text, NumberStyles.Float, Invariant, out result))
			{
				return double.NaN;
			}
			return result;
		}

		/// <summary>One opportunity line for the journal (fields joined by 0x1F).</summary>
		public static string Serialize(Trading.OrderRecord opp)
		{
			// The 16 fields are written in a fixed order that Deserialize reads back by index. A
			// null Tag is joined as an empty string.
			return string.Join("\u001F", new string[]
			{
				opp.Symbol, opp.Name, opp.Exchange, opp.Currency, opp.Description, ((int)opp.Kind).ToString(Invariant), opp.Revision.ToString(Invariant), opp.Tag, FormatNumber(opp.BidPrice), FormatNumber(opp.AskPrice),
				FormatNumber(opp.LastPrice), opp.Group, opp.Region, opp.Timestamp.Ticks.ToString(Invariant), opp.ExpiresAt.Ticks.ToString(Invariant), opp.Reference
			});
		}

		public static Trading.OrderRecord Deserialize(string line)
		{
			string[] fields = (line ?? string.Empty).Split(new char[]
			{
				'\u001f'
			});
			// Lines with fewer than 16 fields are rejected, and any fields beyond the sixteenth
			// are ignored.
			if (fields.Length < 16)
			{
				return null;
			}
			long timestampTicks;
			// A failed parse leaves 0. A Timestamp of 0 becomes DateTime.MinValue, and an
			// ExpiresAt of 0 or less becomes DateTime.MaxValue, so that candidate never expires.
			long.TryParse(fields[13], NumberStyles.Integer, Invariant, out timestampTicks);
			long expiresTicks;
			long.TryParse(fields[14], NumberStyles.Integer, Invariant, out expiresTicks);
			int kind;
			int.TryParse(fields[5], NumberStyles.Integer, Invariant, out kind);
			int revision;
			int.TryParse(fields[6], NumberStyles.Integer, Invariant, out revision);
			return new Trading.OrderRecord
			{
				Symbol = fields[0],
				Name = fields[1],
				Exchange = fields[2],
				Currency = fields[3],
				Description = fields[4],
				Kind = (MpOppKind)kind,
				Revision = revision,
				Tag = fields[7],
				BidPrice = ParseNumber(fields[8]),
				AskPrice = ParseNumber(fields[9]),
				LastPrice = ParseNumber(fields[10]),
				Group = fields[11],
				Region = fields[12],
				Timestamp = new DateTime(Math.Max(0L, timestampTicks)),
				ExpiresAt = ((expiresTicks > 0L) ? new DateTime(expiresTicks) : DateTime.MaxValue),
				Reference = fields[15]
			};
		}

		/// <summary>Journal section writer.</summary>
		public void SaveState(StringBuilder builder)
		{
			// The keys are written in eviction order, so the 2000-key trimming still removes the
			// oldest first after a reload.
			foreach (string key in seenKeyOrder)
			{
				builder.Append("P2S\t").Append(EncodeBase64(key)).Append('\n');
			}
			string sourceId;
			foreach (KeyValuePair<string, Trading.OrderRecord> keyValuePair in PendingOrders)
			{
				// An owned order with no recorded source id is saved with an empty source field.
				PendingSourceIds.TryGetValue(keyValuePair.Key, out sourceId);
				builder.Append("P2O\t").Append(EncodeBase64(keyValuePair.Key)).Append('\t').Append(EncodeBase64((sourceId ?? string.Empty))).Append('\t').Append(EncodeBase64(Serialize(keyValuePair.Value)))
					.Append('\n');
			}
			foreach (IBarFeed source in Entries)
			{
				string text = string.Empty;
				try
				{
					// A throwing or null label is saved as empty instead of aborting the save.
					text = source.GetSourceLabel() ?? string.Empty;
				}
				catch
				{
					text = string.Empty;
				}
				builder.Append("P2P\t").Append(EncodeBase64(source.SourceId)).Append('\t')
					.Append(EncodeBase64(text))
					.Append('\n');
			}
		}

		/// <summary>Journal section reader.</summary>
		public void LoadRecord(string[] parts)
		{
			string key;
			// The record type is read from parts[1] and the payload starts at parts[2]. Records
			// that are too short or of an unknown type are ignored.
			if (parts.Length >= 3 && parts[1] == "S")
			{
				key = DecodeBase64(parts[2]);
				// HashSet.Add returning false skips a duplicate, which keeps the order list
				// unique. An oversized set is trimmed at the next scan.
				if (key.Length > 0 && seenKeys.Add(key))
				{
					seenKeyOrder.Add(key);
				}
			}
			else if (parts.Length >= 5 && parts[1] == "O")
			{
				Trading.OrderRecord opp = Deserialize(DecodeBase64(parts[4]));
				key = DecodeBase64(parts[2]);
				// An order is restored only when both the candidate and its strategy key decode.
				// The source id may be empty.
				if (opp != null && key.Length > 0)
				{
					PendingOrders[key] = opp;
					PendingSourceIds[key] = DecodeBase64(parts[3]);
				}
			}
			else if (parts.Length >= 4 && parts[1] == "P")
			{
				// Labels are restored only to sources already registered, so sources must be added
				// before loading. Subscribe failures are ignored.
				IBarFeed source = FindEntry(DecodeBase64(parts[2]));
				if (source != null)
				{
					try
					{
						source.Subscribe(DecodeBase64(parts[3]));
					}
					catch
					{
					}
				}
			}
		}

		public void Refresh()
		{
			// Applies only the ownership cleanup, without scanning sources or touching the pending
			// arm.
			ReleaseClosedOrders();
		}

		/// <summary>
		/// Releases every owned order whose position is no longer the held one, reporting
		/// the outcome to its source.
		/// </summary>
		private void ReleaseClosedOrders()
		{
			Position2 position = Core.Position;
			// The keys are copied because entries are removed while iterating. Only the currently
			// held strategy keeps its entry.
			foreach (string key in new List<string>(PendingOrders.Keys))
			{
				if (position != null && position.Strategy == key)
				{
					continue;
				}
				Trading.OrderRecord opp = PendingOrders[key];
				string sourceId;
				PendingSourceIds.TryGetValue(key, out sourceId);
				IBarFeed source = FindEntry(sourceId ?? string.Empty);
				PendingOrders.Remove(key);
				PendingSourceIds.Remove(key);
				// The source is notified only if it is still registered, but EXECUTION_DIVERGED is
				// journaled for every released order.
				if (source != null)
				{
					try
					{
						source.WriteEntry(opp, "EXECUTION OUTCOME REPORTED", key, string.Empty);
					}
					catch (Exception ex)
					{
						LogEvent("ARBITER_SOURCE_ERROR", source.SourceId + ": lifecycle callback failed - " + ex.Message);
					}
				}
				LogEvent("EXECUTION_DIVERGED", key + "\t" + opp.Description);
			}
		}
	}
}
