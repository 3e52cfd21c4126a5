/*
 * Turns a stream of per-bar records into a trend state. Each Evaluate call appends the bar to a
 * bounded history, finds confirmed swing pivots, and scores four votes: structure, band position,
 * slope, and flow or momentum, with structure counted double for at most 5 points. It then steps a
 * state machine through no trend, active, weakening and confirmed change. A reversal first passes
 * through a pending stage and must collect confirming bars past the broken swing level before the
 * trend flips. All state persists in private fields between calls, so one instance needs its
 * records in bar order, and each result is stored in LastSignal with reason and summary texts.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using Licensing;

#endregion
namespace Licensing {
	public sealed class TrendDetector {
		private readonly SignalParameters parameters;
		/// <summary>
		/// Holds at most 800 records, and the oldest are dropped at the front, so every index below
		/// is relative to the trimmed list.
		/// </summary>
		private readonly List<SlopeRecord> history = new List<SlopeRecord>();
		/// <summary>
		/// Swing levels stay NaN until the first pivot is confirmed, and the breakout and exit
		/// checks skip them while they are NaN.
		/// </summary>
		private double swingHigh = double.NaN;
		private int trend;
		private int previousTrend;
		private int weakBars;
		private int barCount;
		private VelneFenLib.Legacy.ScTrendPhase phase;
		private double swingLow = double.NaN;
		private double previousSwingHigh = double.NaN;
		private double previousSwingLow = double.NaN;
		/// <summary>
		/// Starts far in the past so that barCount minus lastChangeBar is large and no cooldown
		/// applies before the first confirmed change.
		/// </summary>
		private int lastChangeBar = -100000;
		private double pendingLevel = double.NaN;
		/// <summary>
		/// Zero means no reversal is pending; otherwise it holds the sign of the candidate trend,
		/// and pendingLevel holds the swing level that was broken.
		/// </summary>
		private int pendingDirection;
		private int confirmCount;
		private bool wasWeakening;
		public EngineState LastSignal;
		public TrendDetector(SignalParameters settings) {
			parameters = settings;
		}
		public EngineState Evaluate(SlopeRecord record) {
			history.Add(record);
			barCount++;
			if (history.Count > 800) {
				history.RemoveRange(0, history.Count - 800);
			}
			// Every threshold scales by SlopeThreshold, and buffer pads the swing levels so that a
			// move within the buffer does not count as a break.
			double unit = parameters.SlopeThreshold;
			double buffer = parameters.ScaleFactor * unit;
			int count = history.Count;
			// On the first bar previous equals the current value, so no crossing can be detected.
			double previous = count > 1 ? history[count - 2].Quaternary : record.Quaternary;
			int span = parameters.ConfirmBarCount;
			// The pivot sits span bars back so it has span settled bars on each side; with span 2
			// and 5 bars, the pivot is index 2 and indices 0 to 4 are compared.
			int pivot = count - 1 - span;
			if (pivot >= span) {
				bool isHigh = true;
				bool isLow = true;
				for (int k = pivot - span; k <= pivot + span; k++) {
					if (k != pivot) {
						// Ties disqualify: a neighbour equal to the pivot's high, or to its low,
						// cancels that pivot.
						if (history[k].Secondary >= history[pivot].Secondary) {
							isHigh = false;
						}
						if (history[k].Tertiary <= history[pivot].Tertiary) {
							isLow = false;
						}
					}
				}
				if (isHigh) {
					previousSwingHigh = swingHigh;
					swingHigh = history[pivot].Secondary;
				}
				if (isLow) {
					previousSwingLow = swingLow;
					swingLow = history[pivot].Tertiary;
				}
			}
			// A break counts only on the bar that crosses the padded level, because the previous
			// value must still be on the near side.
			bool brokeHigh = (!double.IsNaN(swingHigh) && record.Quaternary > swingHigh + buffer && previous <= swingHigh + buffer);
			bool brokeLow = (!double.IsNaN(swingLow) && record.Quaternary < swingLow - buffer && previous >= swingLow - buffer);
			double highAtBar = swingHigh;
			double lowAtBar = swingLow;
			int momentum = 0;
			EngineState signal = new EngineState();
			// Structure is +1 for a higher high and higher low and -1 for lower both; a value
			// beyond either padded swing overrides this, and the low check runs last so it wins.
			int structure = 0;
			if (!double.IsNaN(previousSwingHigh) && !double.IsNaN(previousSwingLow)) {
				if (swingHigh > previousSwingHigh && swingLow > previousSwingLow) {
					structure = 1;
				} else if (swingHigh < previousSwingHigh && swingLow < previousSwingLow) {
					structure = -1;
				}
			}
			if (!double.IsNaN(swingHigh) && record.Quaternary > swingHigh + buffer) {
				structure = 1;
			}
			if (!double.IsNaN(swingLow) && record.Quaternary < swingLow - buffer) {
				structure = -1;
			}
			signal.Streak = structure;
			// Inactive records vote zero for both band position and slope.
			signal.Score = (record.IsActive ? (record.Quaternary > record.Weight + parameters.LowerBand * unit ? 1 : (record.Quaternary < record.Weight - parameters.LowerBand * unit ? -1 : 0)) : 0);
			signal.Duration = (record.IsActive ? (record.Slope == VelneFenLib.Legacy.ScSlope.Up ? 1 : (record.Slope == VelneFenLib.Legacy.ScSlope.Down ? -1 : 0))
				 : 0);
			// Momentum compares against the bar MinBarsBetween back and needs more history than
			// that lag; for example, a change of 3.0 with UpperBand*unit at 2.5 gives +1.
			if (count > parameters.MinBarsBetween) {
				double change = record.Quaternary - history[count - 1 - parameters.MinBarsBetween].Quaternary;
				momentum = (change >= parameters.UpperBand * unit ? 1 : (change <= -parameters.UpperBand * unit ? -1 : 0));
			}
			double flowSum = 0.0;
			double flowTotal = 0.0;
			bool allFlagged = true;
			for (int idx = Math.Max(0, count - 3); idx < count; idx++) {
				if (!history[idx].IsFlagged) {
					allFlagged = false;
				}
				flowSum += history[idx].Senary;
				flowTotal += history[idx].Quinary;
			}
			// Flow replaces momentum only when every bar in the last (up to) three is flagged and
			// net flow is at least 8% of total flow; for example, total 1000 and net -90 gives
			// Sequence -1 with IsReported set.
			if (allFlagged && flowTotal > 0.0 && Math.Abs(flowSum) >= 0.08 * flowTotal) {
				signal.Sequence = Math.Sign(flowSum);
				signal.IsReported = true;
			}
			else {
				signal.Sequence = momentum;
			}
			// Counts the points for direction d, where structure gives 2 and each other vote gives
			// 1; scoreAgainst scores the opposite direction.
			System.Func<int, int> scoreFor = (d) =>
{
				return (structure == d ? 2 : 0) + (signal.Score == d ? 1 : 0) + (signal.Duration == d ? 1 : 0) + (signal.Sequence == d ? 1 : 0);
			};
			System.Func<int, int> score = scoreFor;
			System.Func<int, int> scoreAgainst = (d) =>
{
				return score(-d);
			};
			// A trend starts only with structure in its direction, at least 4 points and no
			// opposing vote, and up is tried first; for example, structure +1, Score +1 and
			// Duration +1 give 4.
			if (trend == 0) {
				for (int dir = 1; dir >= -1; dir -= 2) {
					if (structure == dir && score(dir) >= 4 && scoreAgainst(dir) == 0) {
						trend = dir;
						phase = VelneFenLib.Legacy.ScTrendPhase.Activa;
						weakBars = 0;
						break;
					}
				}
			}
			else {
				int current = trend;
				bool reversalBreak = (current > 0 ? brokeLow : brokeHigh);
				// A break of the opposite swing opens a candidate only when none is open. Counting
				// starts on the next bar, because this branch skips the confirmation block.
				if (reversalBreak && pendingDirection == 0) {
					pendingDirection = -current;
					pendingLevel = (current > 0 ? lowAtBar : highAtBar);
					confirmCount = 0;
					wasWeakening = (phase == VelneFenLib.Legacy.ScTrendPhase.Debilitandose);
					phase = VelneFenLib.Legacy.ScTrendPhase.Debilitandose;
				}
				else if (pendingDirection != 0) {
					bool beyondLevel = (pendingDirection > 0 ? record.Quaternary > pendingLevel : record.Quaternary < pendingLevel);
					// Moving back past the level by more than buffer cancels the candidate.
					// confirmCount is not cleared here; it is reset when the next candidate opens.
					bool invalidated = (pendingDirection > 0 ? record.Quaternary < pendingLevel - buffer : record.Quaternary > pendingLevel + buffer);
					bool confirming = (signal.Score == pendingDirection || signal.Duration == pendingDirection);
					if (invalidated) {
						pendingDirection = 0;
						pendingLevel = double.NaN;
					}
					else if (beyondLevel) {
						if (confirming) {
							confirmCount++;
						}
					}
					// The trend flips on the bar where the count reaches ReversalBars. Setting
					// signal.IsActive keeps the phase update below from running on that bar.
					if (pendingDirection != 0 && confirmCount >= parameters.ReversalBars) {
						previousTrend = current;
						trend = pendingDirection;
						phase = VelneFenLib.Legacy.ScTrendPhase.CambioConfirmado;
						lastChangeBar = barCount;
						signal.IsActive = true;
						pendingDirection = 0;
						pendingLevel = double.NaN;
						weakBars = 0;
					}
				}
				if (!signal.IsActive && pendingDirection == 0) {
					current = trend;
					// For MaxHoldBars bars after a confirmed change, the phase stays frozen and
					// weakBars does not grow.
					bool inCooldown = (phase == VelneFenLib.Legacy.ScTrendPhase.CambioConfirmado && barCount - lastChangeBar < parameters.MaxHoldBars);
					// A weakening trend flips directly, with no pending stage, once all 5 points
					// oppose it and it has weakened for ReversalBars bars.
					if (phase == VelneFenLib.Legacy.ScTrendPhase.Debilitandose && score(-current) >= 5 && weakBars >= parameters.ReversalBars) {
						previousTrend = current;
						trend = -current;
						phase = VelneFenLib.Legacy.ScTrendPhase.CambioConfirmado;
						lastChangeBar = barCount;
						signal.IsActive = true;
						weakBars = 0;
					}
					else if (!inCooldown) {
						// One of these two branches always runs, because the second condition is
						// exactly the negation of the first.
						if (score(current) >= 3 && scoreAgainst(current) <= 1) {
							phase = VelneFenLib.Legacy.ScTrendPhase.Activa;
							weakBars = 0;
						}
						else if (scoreAgainst(current) >= 2 || score(current) <= 2) {
							phase = VelneFenLib.Legacy.ScTrendPhase.Debilitandose;
							weakBars++;
						}
						// A trend that has been weakening for WindowMinutes bars while structure
						// is neutral drops to no trend.
						if (phase == VelneFenLib.Legacy.ScTrendPhase.Debilitandose && weakBars >= parameters.WindowMinutes && structure == 0) {
							trend = 0;
							phase = VelneFenLib.Legacy.ScTrendPhase.SinTendencia;
							weakBars = 0;
						}
					}
				}
				else if (pendingDirection != 0) {
					weakBars++;
				}
			}
			signal.Rank = trend;
			signal.Phase = phase;
			// Direction reports the trend before the last confirmed change, not the current one.
			signal.Direction = previousTrend;
			signal.IsFresh = pendingDirection != 0;
			signal.EntryLevel = pendingLevel;
			// The exit sits beyond the opposing swing by buffer; with no trend, ExitLevel is left
			// as EngineState initializes it.
			if (trend > 0 && !double.IsNaN(swingLow)) {
				signal.ExitLevel = swingLow - buffer;
			}
			if (trend < 0 && !double.IsNaN(swingHigh)) {
				signal.ExitLevel = swingHigh + buffer;
			}
			BuildTexts(signal);
			LastSignal = signal;
			return signal;
		}
		/// <summary>
		/// Uses the invariant culture so that the decimal separator does not depend on the machine
		/// locale.
		/// </summary>
		private static string FormatPrice(double value) {
			return value.ToString(Resources.StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Picks the reason text by priority: no trend, confirmed change, pending reversal, active,
		/// then a weakening cause. Rank 0 returns early, so no summary level is written in that
		/// case.
		/// </summary>
		private void BuildTexts(EngineState state) {
			string bullishText = Resources.StringResources.CH();
			string bearishText = Resources.StringResources.Ch();
			string trendText = (state.Rank > 0 ? bullishText : bearishText);
			if (state.Rank == 0) {
				state.ReasonText = Resources.StringResources.CI();
				state.SummaryText = Resources.StringResources.Ci();
				return;
			}
			if (state.Phase == VelneFenLib.Legacy.ScTrendPhase.CambioConfirmado) {
				state.ReasonText = Resources.StringResources.CJ() + ((state.Direction > 0 ? Resources.StringResources.Cb() : Resources.StringResources.CB()) + Resources.StringResources.Cj() + (state.Rank > 0 ? Resources.StringResources.Cb() : Resources.StringResources.CB())) + Resources.StringResources.CK();
			}
			else if (state.IsFresh) {
				state.ReasonText = (Resources.StringResources.Ck() + ((state.Rank > 0 ? Resources.StringResources.Cl() : Resources.StringResources.CL()) + Resources.StringResources.CM() + FormatPrice(state.EntryLevel) + Resources.StringResources.Cm()));
			}
			else if (state.Phase == VelneFenLib.Legacy.ScTrendPhase.Activa) {
				string detail = ((state.Streak == state.Rank) ? (Resources.StringResources.CO() + ((state.Rank > 0 ? Resources.StringResources.CP() : Resources.StringResources.Co())) + (state.Score == state.Rank ? (state.Rank > 0 ? Resources.StringResources.CQ() : Resources.StringResources.Cp())
					 : "")) : (Resources.StringResources.CN() + trendText + Resources.StringResources.Cn()));
				state.ReasonText = Resources.StringResources.Cq() + trendText + Resources.StringResources.CR() + detail + Resources.StringResources.F();
			}
			else {
				string reason;
				// Weakening causes are checked in order: band position against the trend,
				// structure not with it, slope flat or opposite, then flow or momentum against it,
				// where IsReported chooses between the flow and momentum wording.
				if (state.Score == -state.Rank) {
					reason = (state.Rank > 0 ? Resources.StringResources.CS() : Resources.StringResources.Cr());
				}
				else if (state.Streak != state.Rank) {
					reason = Resources.StringResources.Cs() + (state.Rank > 0 ? Resources.StringResources.CP() : Resources.StringResources.Co());
				}
				else if (state.Duration != state.Rank) {
					reason = (state.Duration == 0 ? Resources.StringResources.Ct() : Resources.StringResources.CT());
				}
				else if (state.Sequence == -state.Rank) {
					reason = (state.IsReported ? Resources.StringResources.Cu() : Resources.StringResources.CU());
				}
				else {
					reason = Resources.StringResources.CV();
				}
				state.ReasonText = Resources.StringResources.Cv() + reason + Resources.StringResources.F();
			}
			// The summary quotes the pending entry level while a reversal is pending and the exit
			// level otherwise, together with the opposite direction's text and the ReversalBars
			// count. If neither level is available, SummaryText is left unchanged.
			if (!double.IsNaN(state.ExitLevel) || state.IsFresh) {
				double level = (state.IsFresh ? state.EntryLevel : state.ExitLevel);
				state.SummaryText = string.Concat(new object[]{ Resources.StringResources.CW(), (state.Rank > 0 ? bearishText : bullishText), Resources.StringResources.Cw(), (state.Rank > 0 ? Resources.StringResources.Cx() : Resources.StringResources.CX()), FormatPrice(level),
					 Resources.StringResources.CY(), (state.Rank > 0 ? Resources.StringResources.CZ() : Resources.StringResources.Cy()), Resources.StringResources.Cz(), parameters.ReversalBars, Resources.StringResources.cA() });
			}
		}
	}
}
