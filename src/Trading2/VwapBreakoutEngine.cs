/*
 * Turns a stream of bar snapshots, fed one per call, into one scan state per bar for a session
 * VWAP and opening-range breakout setup. Process is the entry point: it keeps a rolling bar
 * window, ages queued export rows, updates swing pivots, resets the session accumulators when a
 * session starts, builds a volume-weighted average and its spread, records the opening range and
 * steps one breakout tracker per side. Evaluate then scores both sides, and Decide turns the
 * scores into a setup, a watch or no trade. An accepted setup stays as the active side until
 * something cancels it, and it is queued as an export row. UpdatePending follows each row for a
 * fixed number of bars before passing it to the caller, and FlushPending hands over whatever rows
 * are left.
 */
using System;
using System.Collections.Generic;
using Resources;
using VelneFenLib;
using VelneFenLib.NQ;

namespace Trading2
{
	public sealed class VwapBreakoutEngine
	{
		/// <summary>
		/// Size of the rolling bar window; Process trims the oldest bar once the list grows past
		/// this size.
		/// </summary>
		private const int MaxBars = 600;

		/// <summary>
		/// Every length, weight and cut-off used below comes from these settings, which are read on
		/// each bar.
		/// </summary>
		private readonly ScanThresholds thresholds;
		private bool sessionActive;
		/// <summary>
		/// Running session sums of weight, price times weight and squared price times weight;
		/// together they give the VWAP and its variance.
		/// </summary>
		private double volumeSum;
		private double priceVolumeSum;
		private double squaredPriceVolumeSum;
		/// <summary>
		/// Sum of ClosePrice over session bars flagged IsLong; deltaComplete turns false at the
		/// first bar without the flag and stays false until the next session start.
		/// </summary>
		private double cumulativeDelta;
		private bool deltaComplete;
		private int sessionBars;
		/// <summary>
		/// Time at which the opening range stops growing, set at session start from ClosedAt plus
		/// MinSwingBars minutes.
		/// </summary>
		private DateTime rangeEnd;
		private bool rangeComplete;
		/// <summary>
		/// Swing direction of highs and lows: 1 rising, -1 falling, 0 unknown. CurrentTrend reads
		/// the pair.
		/// </summary>
		private int highPivotDirection;
		private int lowPivotDirection;
		/// <summary>
		/// Active setup: activeSide is 0 when none is active, otherwise the side plus the bar,
		/// entry, invalidation level and note recorded when Decide accepted it.
		/// </summary>
		private int activeSide;
		private string activeNote;
		/// <summary>
		/// Direction of the last watch state, so IsBearish is raised only when the watch side
		/// changes.
		/// </summary>
		private int lastWatchSide;
		/// <summary>
		/// Rolling window of recent bars; it is not cleared at session start, so pivot and volume
		/// averages can reach back into earlier sessions.
		/// </summary>
		private readonly List<PositionSnapshot> bars = new List<PositionSnapshot>();
		/// <summary>
		/// Per-session VWAP values and the side of HighPrice against each one: 1 above, -1 below, 0
		/// equal.
		/// </summary>
		private readonly List<double> vwapHistory = new List<double>();
		private readonly List<int> vwapSides = new List<int>();
		private double rangeHigh = double.NaN;
		private double rangeLow = double.NaN;
		/// <summary>
		/// One breakout state machine per side, both reset at session start.
		/// </summary>
		private readonly BreakoutTracker longTracker = new BreakoutTracker();
		private readonly BreakoutTracker shortTracker = new BreakoutTracker();
		/// <summary>
		/// The two most recent accepted swing highs and lows; NaN until the first one is found.
		/// </summary>
		private double lastPivotHigh = double.NaN;
		private double previousPivotHigh = double.NaN;
		private double lastPivotLow = double.NaN;
		private double previousPivotLow = double.NaN;
		private int activeBar = -1;
		private double activeEntry = double.NaN;
		private double activeInvalidation = double.NaN;
		/// <summary>
		/// Zero-based count of every bar passed to Process, in or out of session; all tracker and
		/// setup bar indexes are measured against it.
		/// </summary>
		private int barIndex = -1;
		/// <summary>
		/// Export rows for accepted setups that are still being followed bar by bar.
		/// </summary>
		private readonly List<ExportRow> pendingRows = new List<ExportRow>();

		/// <summary>
		/// Copied into the Symbol of each export row.
		/// </summary>
		public string SymbolName = StringResources.CF();
		/// <summary>
		/// Copied into the IsClosed field of each export row.
		/// </summary>
		public bool ExportFlag = true;

		public VwapBreakoutEngine(ScanThresholds settings)
		{
			thresholds = settings;
		}

		public ScanState Process(PositionSnapshot bar, List<ExportRow> finished)
		{
			// The counter advances before any other step, so every index recorded on this call
			// refers to this bar.
			barIndex++;

			bars.Add(bar);
			// Keeps the window at no more than 600 bars by dropping the oldest one.
			if (bars.Count > 600)
				bars.RemoveAt(0);

			// Queued rows are updated before any new row can be added on this bar, so a row is
			// first measured on the bar after its setup.
			UpdatePending(bar, finished);
			UpdatePivots();

			ScanState state = new ScanState
			{
				StateTime = bar.Timestamp,
				HighWater = bar.HighPrice,
				RetestIndex = barIndex,
				Flow = bar.Flow
			};

			// A filled bar starts a new session when it is flagged IsClosed or when no session is
			// running; the start clears the accumulators before this bar is added to them.
			if (bar.IsFilled && (bar.IsClosed || !sessionActive))
				StartSession(bar);

			// An unfilled bar, or a bar with no session, ends the session. The state gets a
			// blocking reason and goes to Decide with signal 0 and inSession false, which drops
			// any active setup and forces no trade.
			if (!bar.IsFilled || !sessionActive)
			{
				if (sessionActive)
					EndSession();
				state.Lows.Add(StringResources.bNw());
				FillBasics(state, bar);
				return Decide(state, bar, 0, false);
			}

			// The average of StopPrice, TargetPrice and HighPrice is weighted by LowPrice.
			// Example: averages 10 and 12 with weights 1 and 3 give vwap (10+36)/4 = 11.5, mean
			// square (100+432)/4 = 133, variance 133-132.25 = 0.75.
			double typical = (bar.StopPrice + bar.TargetPrice + bar.HighPrice) / 3.0;
			volumeSum += bar.LowPrice;
			priceVolumeSum += typical * bar.LowPrice;
			squaredPriceVolumeSum += typical * typical * bar.LowPrice;
			sessionBars++;
			// With zero total weight the VWAP falls back to HighPrice and the variance to 0.
			double vwap = volumeSum > 0.0 ? priceVolumeSum / volumeSum : bar.HighPrice;
			double variance = volumeSum > 0.0 ? (squaredPriceVolumeSum / volumeSum) - (vwap * vwap) : 0.0;
			vwapHistory.Add(vwap);
			vwapSides.Add(bar.HighPrice > vwap ? 1 : bar.HighPrice < vwap ? -1 : 0);
			if (bar.IsLong)
				cumulativeDelta += bar.ClosePrice;
			else
				deltaComplete = false;

			state.LowWater = vwap;
			// Standard deviation around the VWAP; negative variance from rounding is clamped to 0
			// before the square root.
			state.PivotHigh = Math.Sqrt(Math.Max(0.0, variance));
			state.IsVwapAbove = volumeSum > 0.0;

			// Relative volume is taken before this bar is used for anything else, and it excludes
			// this bar from its own average.
			double relativeVolume = RelativeVolume(bar);
			UpdateOpeningRange(bar);

			int signal = 0;
			// Trackers run only after the opening range is complete and its end time has passed.
			// If both return true, the short side wins because it is assigned last.
			if (rangeComplete && bar.Timestamp > rangeEnd)
			{
				if (AdvanceTracker(longTracker, 1, bar, vwap, relativeVolume))
					signal = 1;
				if (AdvanceTracker(shortTracker, -1, bar, vwap, relativeVolume))
					signal = -1;
			}

			FillBasics(state, bar);
			Evaluate(state, bar, signal);
			return Decide(state, bar, signal, true);
		}

		/// <summary>
		/// Hands every queued row to the target list marked IsPartial, because those rows have not
		/// yet been followed for the full window, and then empties the queue.
		/// </summary>
		public void FlushPending(List<ExportRow> target)
		{
			foreach (ExportRow row in pendingRows)
			{
				row.IsPartial = true;
				target.Add(row);
			}
			pendingRows.Clear();
		}

		/// <summary>
		/// Resets all per-session accumulators, the opening range, both trackers, the active setup
		/// and the watch side. The bar window and the pivots are kept.
		/// </summary>
		private void StartSession(PositionSnapshot bar)
		{
			sessionActive = true;
			volumeSum = priceVolumeSum = squaredPriceVolumeSum = 0.0;
			vwapHistory.Clear();
			vwapSides.Clear();
			cumulativeDelta = 0.0;
			deltaComplete = true;
			sessionBars = 0;
			rangeEnd = bar.ClosedAt.AddMinutes(thresholds.MinSwingBars);
			rangeHigh = rangeLow = double.NaN;
			rangeComplete = false;
			longTracker.Reset();
			shortTracker.Reset();
			ClearActive();
			lastWatchSide = 0;
		}

		private void EndSession()
		{
			sessionActive = false;
			ClearActive();
		}

		private void ClearActive()
		{
			activeSide = 0;
			activeBar = -1;
			activeEntry = activeInvalidation = double.NaN;
			activeNote = null;
		}

		/// <summary>
		/// The range widens with each bar up to rangeEnd and is closed by the first bar at or after
		/// rangeEnd, but only if at least one bar fell inside. If none did, rangeHigh stays NaN and
		/// the range never completes this session.
		/// </summary>
		private void UpdateOpeningRange(PositionSnapshot bar)
		{
			if (rangeComplete)
				return;

			if (bar.Timestamp <= rangeEnd)
			{
				rangeHigh = double.IsNaN(rangeHigh) ? bar.StopPrice : Math.Max(rangeHigh, bar.StopPrice);
				rangeLow = double.IsNaN(rangeLow) ? bar.TargetPrice : Math.Min(rangeLow, bar.TargetPrice);
			}

			if (bar.Timestamp >= rangeEnd && !double.IsNaN(rangeHigh))
				rangeComplete = true;
		}

		/// <summary>
		/// Advances one side's breakout state machine by a bar and returns true when this bar
		/// should count as that side's entry signal. Offsets are multiples of RetraceRatio; with a
		/// level of 100, a ratio of 0.25 and RiskMultiple 4, a clear long break needs HighPrice
		/// above 101.
		/// </summary>
		private bool AdvanceTracker(BreakoutTracker tracker, int side, PositionSnapshot bar, double vwap, double relativeVolume)
		{
			double unit = thresholds.RetraceRatio;
			double level = side > 0 ? rangeHigh : rangeLow;
			bool volumeOk = !double.IsNaN(relativeVolume) && relativeVolume >= thresholds.ExtensionFactor;
			bool vwapOk = side > 0 ? bar.HighPrice > vwap : bar.HighPrice < vwap;
			bool clearBreak = side > 0 ? bar.HighPrice > level + (thresholds.RiskMultiple * unit) : bar.HighPrice < level - (thresholds.RiskMultiple * unit);
			// Pierced uses the bar's extreme field, while backInside and holding use HighPrice. So
			// a bar can pierce the level and still close back inside it.
			bool pierced = side > 0 ? bar.StopPrice > level : bar.TargetPrice < level;
			bool backInside = side > 0 ? bar.HighPrice < level : bar.HighPrice > level;
			bool touching = side > 0 ? bar.TargetPrice <= level + (thresholds.MaxStopPoints * unit) : bar.StopPrice >= level - (thresholds.MaxStopPoints * unit);
			bool holding = side > 0 ? bar.HighPrice >= level : bar.HighPrice <= level;

			switch (tracker.Stage)
			{
				case ScBoStage.None:
				case ScBoStage.Failed:
					// A failed tracker stays silent until barIndex passes the cooldown set by
					// FailTracker.
					if (tracker.Stage == ScBoStage.Failed && barIndex <= tracker.FourthIndex)
						return false;
					if (clearBreak && volumeOk && vwapOk)
					{
						tracker.Stage = ScBoStage.Confirmed;
						tracker.FirstIndex = barIndex;
						// With the flow filter off, confirmation is itself the signal. With it on,
						// the signal waits for a confirmed retest.
						return !thresholds.UseFlowFilter;
					}
					// A break that is not yet clear, or lacks volume or VWAP support, only marks
					// the level as detected. A failed tracker whose cooldown is over and which
					// sees no break goes back to None.
					if (pierced || (side > 0 ? bar.HighPrice > level : bar.HighPrice < level))
						tracker.Stage = ScBoStage.Detected;
					else if (tracker.Stage == ScBoStage.Failed)
						tracker.Stage = ScBoStage.None;
					return false;
				case ScBoStage.Detected:
					if (clearBreak && volumeOk && vwapOk)
					{
						tracker.Stage = ScBoStage.Confirmed;
						tracker.FirstIndex = barIndex;
						return !thresholds.UseFlowFilter;
					}
					if (backInside)
					{
						tracker.Stage = ScBoStage.None;
						// Dropping back inside after a detection resets the tracker and sets
						// FifthIndex ExpansionBars ahead; Evaluate reports a blocking reason while
						// that index has not passed.
						tracker.FifthIndex = barIndex + thresholds.ExpansionBars;
					}
					return false;
				case ScBoStage.Confirmed:
					if (backInside)
					{
						FailTracker(tracker);
						return false;
					}
					// Without the flow filter the signal repeats on the bar right after
					// confirmation if the break is still clear.
					if (!thresholds.UseFlowFilter && barIndex - tracker.FirstIndex <= 1 && clearBreak)
						return true;
					// A retest needs a later bar that comes back near the level while still
					// holding it. Level1 starts at that bar's extreme toward the level, and Level2
					// and Level3 save that bar's StopPrice and TargetPrice as the levels to clear.
					if (barIndex > tracker.FirstIndex && touching && holding)
					{
						tracker.Stage = ScBoStage.Retest;
						tracker.SecondIndex = barIndex;
						tracker.Level1 = side > 0 ? bar.TargetPrice : bar.StopPrice;
						tracker.Level2 = bar.StopPrice;
						tracker.Level3 = bar.TargetPrice;
					}
					return false;
				case ScBoStage.Retest:
					if (backInside)
					{
						FailTracker(tracker);
						return false;
					}
					// Level1 keeps the deepest point reached during the retest, which
					// InvalidationLevel can use.
					tracker.Level1 = side > 0 ? Math.Min(tracker.Level1, bar.TargetPrice) : Math.Max(tracker.Level1, bar.StopPrice);
					bool resumed = side > 0 ? bar.HighPrice > tracker.Level2 : bar.HighPrice < tracker.Level3;
					if (resumed)
					{
						tracker.Stage = ScBoStage.RetestConfirmed;
						tracker.ThirdIndex = barIndex;
						return thresholds.UseFlowFilter;
					}
					// Another touch moves the retest onto this bar. After more than MinVolumeBars
					// bars without a touch, the tracker returns to Confirmed and can look for a
					// new retest.
					if (touching)
					{
						tracker.SecondIndex = barIndex;
						tracker.Level2 = bar.StopPrice;
						tracker.Level3 = bar.TargetPrice;
					}
					else if (barIndex - tracker.SecondIndex > thresholds.MinVolumeBars)
						tracker.Stage = ScBoStage.Confirmed;
					return false;
				case ScBoStage.RetestConfirmed:
					if (backInside)
					{
						FailTracker(tracker);
						return false;
					}
					// With the flow filter on, the signal repeats only on the bar right after the
					// retest confirmation, and only if price is still past the saved retest bar.
					return thresholds.UseFlowFilter && barIndex - tracker.ThirdIndex == 1 && (side > 0 ? bar.HighPrice > tracker.Level2 : bar.HighPrice < tracker.Level3);
				default:
					return false;
			}
		}

		private void FailTracker(BreakoutTracker tracker)
		{
			tracker.Stage = ScBoStage.Failed;
			// Sets the cooldown end TrendLookback bars ahead; AdvanceTracker, Evaluate and Score
			// all check this index.
			tracker.FourthIndex = barIndex + thresholds.TrendLookback;
		}

		/// <summary>
		/// Fractal pivot test on the bar MinTouches bars back from the newest. A high must be
		/// strictly above every earlier neighbour and at least equal to every later one; lows
		/// mirror this. Example with depth 2: the bar is tested once five bars are in the window,
		/// two bars after it arrived.
		/// </summary>
		private void UpdatePivots()
		{
			int depth = thresholds.MinTouches;
			int count = bars.Count;
			if (count < (2 * depth) + 1)
				return;

			int center = count - 1 - depth;
			PositionSnapshot pivot = bars[center];
			bool isHigh = true;
			bool isLow = true;
			for (int offset = 1; offset <= depth; offset++)
			{
				if (!(pivot.StopPrice > bars[center - offset].StopPrice) || !(pivot.StopPrice >= bars[center + offset].StopPrice))
					isHigh = false;
				if (!(pivot.TargetPrice < bars[center - offset].TargetPrice) || !(pivot.TargetPrice <= bars[center + offset].TargetPrice))
					isLow = false;
			}

			double minDistance = thresholds.TrailDistance * thresholds.RetraceRatio;
			PositionSnapshot last = bars[count - 1];
			// A price move more than minDistance beyond the last pivot sets the matching direction
			// before any new pivot is found.
			if (!double.IsNaN(lastPivotHigh) && last.HighPrice > lastPivotHigh + minDistance)
				highPivotDirection = 1;
			if (!double.IsNaN(lastPivotLow) && last.HighPrice < lastPivotLow - minDistance)
				lowPivotDirection = -1;

			// A new pivot is accepted only if it differs from the previous one by at least
			// minDistance. Its direction compares it with the previous pivot, and the first pivot
			// gets 0.
			if (isHigh && (double.IsNaN(lastPivotHigh) || Math.Abs(pivot.StopPrice - lastPivotHigh) >= minDistance))
			{
				previousPivotHigh = lastPivotHigh;
				lastPivotHigh = pivot.StopPrice;
				highPivotDirection = double.IsNaN(previousPivotHigh) ? 0 : lastPivotHigh > previousPivotHigh ? 1 : -1;
			}
			if (isLow && (double.IsNaN(lastPivotLow) || Math.Abs(pivot.TargetPrice - lastPivotLow) >= minDistance))
			{
				previousPivotLow = lastPivotLow;
				lastPivotLow = pivot.TargetPrice;
				lowPivotDirection = double.IsNaN(previousPivotLow) ? 0 : lastPivotLow > previousPivotLow ? 1 : -1;
			}
		}

		private ScTrend CurrentTrend()
		{
			if (highPivotDirection == 1 && lowPivotDirection == 1)
				return ScTrend.Bull;
			if (highPivotDirection == -1 && lowPivotDirection == -1)
				return ScTrend.Bear;
			return ScTrend.Range;
		}

		/// <summary>
		/// Mean LowPrice over MaxBarsBack bars that end skip bars before the newest; NaN when the
		/// window is too short.
		/// </summary>
		private double AverageVolume(int skip)
		{
			int length = thresholds.MaxBarsBack;
			int count = bars.Count;
			if (count < length + skip)
				return double.NaN;
			double sum = 0.0;
			for (int i = count - skip - length; i < count - skip; i++)
				sum += bars[i].LowPrice;
			return sum / length;
		}

		/// <summary>
		/// Example: MaxBarsBack 3 and earlier weights 100, 200 and 300 give an average of 200, so a
		/// current 300 is 1.5. A NaN or non-positive average gives NaN.
		/// </summary>
		private double RelativeVolume(PositionSnapshot bar)
		{
			double average = AverageVolume(1);
			return average <= 0.0 ? double.NaN : bar.LowPrice / average;
		}

		/// <summary>
		/// Mean of StopPrice minus TargetPrice over length bars that end skip bars before the
		/// newest; NaN for a non-positive length or a short window.
		/// </summary>
		private double AverageRange(int skip, int length)
		{
			int count = bars.Count;
			if (length <= 0 || count < length + skip)
				return double.NaN;
			double sum = 0.0;
			for (int i = count - skip - length; i < count - skip; i++)
				sum += bars[i].StopPrice - bars[i].TargetPrice;
			return sum / length;
		}

		/// <summary>
		/// Copies volume, flow, opening-range and tracker values into the state. This runs on every
		/// bar, including bars outside a session.
		/// </summary>
		private void FillBasics(ScanState state, PositionSnapshot bar)
		{
			state.AvgVolume = bar.LowPrice;
			state.VolumeRatio = AverageVolume(1);
			state.EntryLevel = RelativeVolume(bar);
			// Classes are tested from highest to lowest. With StopAtrMultiple 3, ExtensionFactor
			// 1.5 and VolumeThreshold 0.7, a ratio of 2 is High, 0.5 is Low and 1 is Normal.
			state.VolumeClass = double.IsNaN(state.EntryLevel)
				? ScVolClass.Unknown
				: state.EntryLevel >= thresholds.StopAtrMultiple ? ScVolClass.VeryHigh
				: state.EntryLevel >= thresholds.ExtensionFactor ? ScVolClass.High
				: state.EntryLevel < thresholds.VolumeThreshold ? ScVolClass.Low
				: ScVolClass.Normal;
			state.IsVwapBelow = thresholds.UseVwapFilter && bar.IsLong;
			state.StopLevel = bar.ClosePrice;
			// VolumeRank is set only when the filter is on, the bar is flagged IsLong and its
			// weight is positive. Example: ClosePrice 30 on weight 100 is 30 percent, so a
			// ProfitTarget of 20 ranks it 1.
			if (state.IsVwapBelow && bar.LowPrice > 0.0)
			{
				double deltaPercent = 100.0 * bar.ClosePrice / bar.LowPrice;
				state.VolumeRank = deltaPercent >= thresholds.ProfitTarget ? 1 : deltaPercent <= -thresholds.ProfitTarget ? -1 : 0;
			}
			if (!thresholds.UseVwapFilter)
				state.Flow = ScFlow.Unavailable;
			state.TargetLevel = cumulativeDelta;
			state.IsSqueezed = deltaComplete && thresholds.UseVwapFilter && sessionActive;
			state.Trend = CurrentTrend();
			state.TrailLevel = rangeHigh;
			state.Support = rangeLow;
			state.IsExpanding = rangeComplete;
			state.BoStage = sessionActive ? longTracker.Stage : ScBoStage.None;
			state.PriorBoStage = sessionActive ? shortTracker.Stage : ScBoStage.None;
			// Gives 1 above the range, -1 below it and 0 inside it or while the range is
			// incomplete.
			state.BreakIndex = !rangeComplete ? 0 : bar.HighPrice > rangeHigh ? 1 : bar.HighPrice < rangeLow ? -1 : 0;
			state.Resistance = double.NaN;
			state.Momentum = double.NaN;
			state.Invalidated = !bar.IsProtected;
		}

		/// <summary>
		/// Builds the votes, the scores for both sides, the chosen direction and the reason lists.
		/// Highs gets supporting reasons, Volumes gets opposing factors, Lows gets blockers and
		/// Closes gets confirmations that are missing. Decide reads all four lists.
		/// </summary>
		private void Evaluate(ScanState state, PositionSnapshot bar, int signal)
		{
			double unit = thresholds.RetraceRatio;
			// Distance from the VWAP, expressed in RetraceRatio units.
			state.PivotLow = (bar.HighPrice - state.LowWater) / unit;
			int slopeBars = thresholds.SwingLookback;
			if (vwapHistory.Count > slopeBars)
			{
				// VWAP change over SwingLookback bars, in units. Slope is left unset until the
				// session has more than that many VWAP values.
				state.Volatility = (vwapHistory[vwapHistory.Count - 1] - vwapHistory[vwapHistory.Count - 1 - slopeBars]) / unit;
				state.Slope = state.Volatility >= thresholds.TrendStrengthMin ? ScSlope.Up : state.Volatility <= -thresholds.TrendStrengthMin ? ScSlope.Down : ScSlope.Flat;
			}

			bool hasRelativeVolume = !double.IsNaN(state.EntryLevel);
			state.HasRetest = hasRelativeVolume && sessionBars >= 2 && bars.Count > (2 * thresholds.MinTouches) + 1;

			int sideCount = vwapSides.Count;
			int crosses = 0;
			// Counts side changes over the last CooldownBars transitions. Bars exactly at the VWAP
			// are skipped, so they neither count as a cross nor break one.
			for (int i = Math.Max(1, sideCount - thresholds.CooldownBars); i < sideCount; i++)
			{
				if (vwapSides[i] != 0 && vwapSides[i - 1] != 0 && vwapSides[i] != vwapSides[i - 1])
					crosses++;
			}
			bool steady = sideCount >= 3 && vwapSides[sideCount - 1] != 0 && vwapSides[sideCount - 1] == vwapSides[sideCount - 2] && vwapSides[sideCount - 2] == vwapSides[sideCount - 3];
			// Many crosses mean trapped, unless the last three sides match and are non-zero.
			bool trapped = crosses >= thresholds.RetestWindow && !steady;
			state.VwapEvent = trapped ? ScVwapEvent.Trapped : DetectVwapEvent(bar, state.LowWater);

			int vwapVote = bar.HighPrice > state.LowWater ? 1 : bar.HighPrice < state.LowWater ? -1 : 0;
			int slopeVote = state.Slope == ScSlope.Up ? 1 : state.Slope == ScSlope.Down ? -1 : 0;
			int trendVote = state.Trend == ScTrend.Bull ? 1 : state.Trend == ScTrend.Bear ? -1 : 0;
			int breakoutVote = IsActiveStage(longTracker.Stage) ? 1 : IsActiveStage(shortTracker.Stage) ? -1 : 0;
			int retestVote = longTracker.Stage == ScBoStage.RetestConfirmed ? 1 : shortTracker.Stage == ScBoStage.RetestConfirmed ? -1 : 0;
			int candleVote = bar.HighPrice > bar.EntryPrice ? 1 : bar.HighPrice < bar.EntryPrice ? -1 : 0;
			bool strongVolume = hasRelativeVolume && state.EntryLevel >= thresholds.ExtensionFactor;
			int eventVote = state.VwapEvent == ScVwapEvent.Reclaim || state.VwapEvent == ScVwapEvent.BullRejection ? 1
				: state.VwapEvent == ScVwapEvent.Loss || state.VwapEvent == ScVwapEvent.BearRejection ? -1 : 0;

			state.PatternCounts[StringResources.cW()] = vwapVote;
			state.PatternCounts[StringResources.bNX()] = slopeVote;
			state.PatternCounts[StringResources.bNx()] = trendVote;
			state.PatternCounts[StringResources.amU()] = breakoutVote;
			state.PatternCounts[StringResources.bNY()] = state.VolumeRank;
			state.PatternCounts[StringResources.bNy()] = strongVolume ? candleVote : 0;

			double recentVolume = 0.0;
			int recentCount = 0;
			// Takes the weights of the last three bars. Unlike RelativeVolume, the baseline here
			// includes the current bar, so drying compares a three-bar average against a window
			// that contains those bars.
			for (int i = bars.Count - 1; i >= 0 && recentCount < 3; i--, recentCount++)
				recentVolume += bars[i].LowPrice;
			double baseVolume = AverageVolume(0);
			bool drying = recentCount == 3 && !double.IsNaN(baseVolume) && baseVolume > 0.0 && ((recentVolume / 3.0) / baseVolume) < thresholds.VolumeThreshold;

			state.ZoneStartIndex = Score(1, vwapVote, slopeVote, trendVote, breakoutVote, retestVote, state.VolumeRank, candleVote, strongVolume, state.Slope, trapped, drying, state.IsVwapBelow);
			state.ZoneEndIndex = Score(-1, vwapVote, slopeVote, trendVote, breakoutVote, retestVote, state.VolumeRank, candleVote, strongVolume, state.Slope, trapped, drying, state.IsVwapBelow);
			int direction = state.ZoneStartIndex > state.ZoneEndIndex ? 1 : state.ZoneEndIndex > state.ZoneStartIndex ? -1 : 0;
			// While a setup is active its side overrides the scores, so the reason lists and the
			// invalidation level stay on that side.
			if (activeSide != 0)
				direction = activeSide;
			state.BarCount = direction;
			// On a tie the direction is 0 and the higher of the two equal scores is reported.
			state.SwingIndex = direction > 0 ? state.ZoneStartIndex : direction < 0 ? state.ZoneEndIndex : Math.Max(state.ZoneStartIndex, state.ZoneEndIndex);

			if (direction != 0)
			{
				if (vwapVote == -direction) state.Volumes.Add(StringResources.cW());
				if (slopeVote == -direction) state.Volumes.Add(StringResources.bNX());
				if (trendVote == -direction) state.Volumes.Add(StringResources.bNx());
				if (state.VolumeRank == -direction) state.Volumes.Add(StringResources.bNY());
				if (breakoutVote == -direction) state.Volumes.Add(StringResources.amU());

				if (vwapVote == direction) state.Highs.Add(direction > 0 ? StringResources.bNz() : StringResources.bNZ());
				if (slopeVote == direction) state.Highs.Add(direction > 0 ? StringResources.bna() : StringResources.bnA());
				if (trendVote == direction) state.Highs.Add(direction > 0 ? StringResources.bnb() : StringResources.bnB());
				if (breakoutVote == direction) state.Highs.Add(direction > 0 ? StringResources.bnc() : StringResources.bnC());
				if (retestVote == direction) state.Highs.Add(StringResources.bnD());
				if (strongVolume && candleVote == direction) state.Highs.Add(StringResources.cM() + state.EntryLevel.ToString(StringResources.BX(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.cm());
				if (state.VolumeRank == direction) state.Highs.Add(direction > 0 ? StringResources.bnE() : StringResources.bnd());
				if (eventVote == direction) state.Highs.Add(direction > 0 ? StringResources.bnF() : StringResources.bne());
			}

			BreakoutTracker tracker = direction > 0 ? longTracker : direction < 0 ? shortTracker : null;
			if (direction != 0)
			{
				state.Resistance = bar.HighPrice;
				state.Momentum = InvalidationLevel(direction, tracker);
			}

			if (!state.HasRetest) state.Lows.Add(StringResources.bnf());
			if (!rangeComplete) state.Lows.Add(StringResources.bnG());
			if (trapped) state.Lows.Add(StringResources.bng() + crosses + StringResources.bnH());
			if (state.Slope == ScSlope.Flat && vwapHistory.Count > slopeBars && breakoutVote == 0) state.Lows.Add(StringResources.Em());
			if (drying) state.Lows.Add(StringResources.bnh());
			// Raises a blocker when MinPivotDistance or more factors oppose the chosen direction;
			// Decide uses the same count to cancel an active setup.
			if (state.Volumes.Count >= thresholds.MinPivotDistance) state.Lows.Add(state.Volumes.Count + StringResources.bnI() + string.Join(StringResources.Bt(), state.Volumes.ToArray()));

			if (direction != 0)
			{
				if (tracker != null && tracker.Stage == ScBoStage.Failed && barIndex <= tracker.FourthIndex) state.Lows.Add(StringResources.bni());
				if (tracker != null && tracker.FifthIndex >= barIndex && tracker.Stage == ScBoStage.None) state.Lows.Add(StringResources.bnJ());
				if (state.Trend == ScTrend.Range && breakoutVote != direction) state.Lows.Add(StringResources.bnj());
				// The three checks below mark the bar as over-extended: too far from the VWAP (the
				// larger of a multiple of the deviation and a fixed number of units), too far from
				// the invalidation level, or a range bar too wide against the session's earlier
				// bars.
				if (Math.Abs(bar.HighPrice - state.LowWater) > Math.Max(thresholds.GapMultiple * state.PivotHigh, thresholds.SessionMinutes * unit))
				{
					state.Confirmed = true;
					state.Lows.Add(StringResources.bnK());
				}
				if (!double.IsNaN(state.Momentum) && Math.Abs(bar.HighPrice - state.Momentum) / unit > thresholds.MaxSpread)
				{
					state.Confirmed = true;
					state.Lows.Add(StringResources.bnk());
				}
				// Uses up to the 20 earlier session bars, and only after more than five session
				// bars.
				double averageRange = sessionBars > 5 ? AverageRange(1, Math.Min(20, sessionBars - 1)) : double.NaN;
				if (!double.IsNaN(averageRange) && averageRange > 0.0 && (bar.StopPrice - bar.TargetPrice) >= thresholds.VolatilityMultiple * averageRange)
				{
					state.Confirmed = true;
					state.Lows.Add(StringResources.bnL());
				}
			}

			if (direction != 0)
			{
				if (vwapVote != direction && eventVote != direction) state.Closes.Add(direction > 0 ? StringResources.bnM() : StringResources.bnl());
				if (slopeVote != direction && eventVote != direction) state.Closes.Add(StringResources.bnm());
				if (trendVote != direction && breakoutVote != direction) state.Closes.Add(StringResources.bnN());
				if (!strongVolume || candleVote != direction) state.Closes.Add(StringResources.bnn());
				if (state.VolumeRank == -direction) state.Closes.Add(StringResources.bnO());
				// The required confirmation depends on the flow filter: a confirmed retest when it
				// is on, an active breakout stage when it is off.
				if ((thresholds.UseFlowFilter ? retestVote : breakoutVote) != direction) state.Closes.Add(thresholds.UseFlowFilter ? StringResources.bnP() : StringResources.bno());
				if (signal != direction) state.Closes.Add(StringResources.bnp());
			}
		}

		private static bool IsActiveStage(ScBoStage stage)
		{
			return stage == ScBoStage.Confirmed || stage == ScBoStage.Retest || stage == ScBoStage.RetestConfirmed;
		}

		/// <summary>
		/// Reclaim or loss needs the last two sides to agree and the ConfirmBars sides before them
		/// all to be on the other side. Otherwise it checks for a rejection: a bar that opens
		/// beyond the VWAP, dips into a band of BreakoutMultiple units and finishes beyond the band
		/// in the open's direction.
		/// </summary>
		private ScVwapEvent DetectVwapEvent(PositionSnapshot bar, double vwap)
		{
			int count = vwapSides.Count;
			int lookback = thresholds.ConfirmBars;
			if (count >= lookback + 2)
			{
				bool twoAbove = vwapSides[count - 1] == 1 && vwapSides[count - 2] == 1;
				bool twoBelow = vwapSides[count - 1] == -1 && vwapSides[count - 2] == -1;
				bool wasBelow = true;
				bool wasAbove = true;
				for (int i = count - 2 - lookback; i < count - 2; i++)
				{
					if (vwapSides[i] != -1)
						wasBelow = false;
					if (vwapSides[i] != 1)
						wasAbove = false;
				}
				if (twoAbove && wasBelow)
					return ScVwapEvent.Reclaim;
				if (twoBelow && wasAbove)
					return ScVwapEvent.Loss;
			}

			double band = thresholds.BreakoutMultiple * thresholds.RetraceRatio;
			if (bar.EntryPrice > vwap && bar.TargetPrice <= vwap + band && bar.HighPrice > vwap + band && bar.HighPrice > bar.EntryPrice)
				return ScVwapEvent.BullRejection;
			if (bar.EntryPrice < vwap && bar.StopPrice >= vwap - band && bar.HighPrice < vwap - band && bar.HighPrice < bar.EntryPrice)
				return ScVwapEvent.BearRejection;
			return ScVwapEvent.None;
		}

		/// <summary>
		/// Puts a buffer of ProximityPoints units beyond the level chosen by InvalidationMode. It
		/// returns NaN when that level is not known or the mode has no case here.
		/// </summary>
		private double InvalidationLevel(int direction, BreakoutTracker tracker)
		{
			double buffer = thresholds.ProximityPoints * thresholds.RetraceRatio;
			double level = direction > 0 ? rangeHigh : rangeLow;
			switch (thresholds.InvalidationMode)
			{
				case ScInvalidationMode.RetestExtremo:
					// During a retest, the deepest retest point is used; otherwise the
					// opening-range level.
					if (tracker != null && !double.IsNaN(tracker.Level1) && (tracker.Stage == ScBoStage.Retest || tracker.Stage == ScBoStage.RetestConfirmed))
						return direction > 0 ? tracker.Level1 - buffer : tracker.Level1 + buffer;
					if (!double.IsNaN(level))
						return direction > 0 ? level - buffer : level + buffer;
					break;
				case ScInvalidationMode.NivelOR:
					if (!double.IsNaN(level))
						return direction > 0 ? level - buffer : level + buffer;
					break;
				case ScInvalidationMode.UltimoPivot:
					if (direction > 0 && !double.IsNaN(lastPivotLow))
						return lastPivotLow - buffer;
					if (direction < 0 && !double.IsNaN(lastPivotHigh))
						return lastPivotHigh + buffer;
					break;
			}
			return double.NaN;
		}

		/// <summary>
		/// Weighted sum of votes for one side. Without flow data a positive score is scaled up to
		/// make up for the missing flow weight; for example, a maximum of 100 with RangeBars 20
		/// lifts 40 to 50. Penalties follow, and the result is clamped to 0..100.
		/// </summary>
		private int Score(int side, int vwapVote, int slopeVote, int trendVote, int breakoutVote, int retestVote, int flowVote, int candleVote, bool strongVolume, ScSlope slope, bool trapped, bool drying, bool hasFlow)
		{
			int score = 0;
			score += vwapVote * side * thresholds.EntryBuffer;
			score += slopeVote * side * thresholds.SwingDepth;
			score += trendVote * side * thresholds.ScanInterval;
			score += breakoutVote * side * thresholds.WarmupBars;
			if (strongVolume && candleVote == side) score += thresholds.SlopeBars;
			score += flowVote * side * thresholds.RangeBars;
			if (retestVote == side) score += thresholds.PullbackBars;

			int maximum = thresholds.EntryBuffer + thresholds.SwingDepth + thresholds.ScanInterval + thresholds.WarmupBars + thresholds.SlopeBars + thresholds.RangeBars + thresholds.PullbackBars;
			if (!hasFlow && score > 0 && (maximum - thresholds.RangeBars) > 0)
				score = (int)Math.Round(score * (double)maximum / (maximum - thresholds.RangeBars));
			if (slope == ScSlope.Flat) score -= thresholds.PullbackWindow;
			if (trapped) score -= thresholds.TrendWindow;
			if (drying) score -= thresholds.ExitBars;
			BreakoutTracker tracker = side > 0 ? longTracker : shortTracker;
			if (tracker.Stage == ScBoStage.Failed && barIndex <= tracker.FourthIndex) score -= thresholds.ContextWindow;

			// The penalty applies only when exactly one of the three key votes opposes the side,
			// not two or three.
			int opposed = (vwapVote == -side ? 1 : 0) + (trendVote == -side ? 1 : 0) + (flowVote == -side ? 1 : 0);
			if (opposed == 1) score -= thresholds.OpenRangeBars;

			return Math.Max(0, Math.Min(100, score));
		}

		private ScanState Decide(ScanState state, PositionSnapshot bar, int signal, bool inSession)
		{
			// An active setup ends outside a session, when HighPrice crosses its invalidation
			// level, when its tracker fails, on a trapped VWAP, on too many opposing factors, or
			// after ReversalBars bars.
			if (activeSide != 0)
			{
				bool invalidated = !double.IsNaN(activeInvalidation) && ((activeSide > 0 && bar.HighPrice < activeInvalidation) || (activeSide < 0 && bar.HighPrice > activeInvalidation));
				BreakoutTracker tracker = activeSide > 0 ? longTracker : shortTracker;
				bool failed = tracker.Stage == ScBoStage.Failed;
				bool trapped = state.VwapEvent == ScVwapEvent.Trapped;
				bool conflicted = state.Volumes.Count >= thresholds.MinPivotDistance;
				bool expired = barIndex - activeBar >= thresholds.ReversalBars;
				if (!inSession || invalidated || failed || trapped || conflicted || expired) ClearActive();
			}

			// A setup that is still active is reported again with its stored entry, invalidation
			// and note, and its blocker and missing lists are cleared.
			if (activeSide != 0)
			{
				state.State = activeSide > 0 ? ScState.LongSetup : ScState.ShortSetup;
				state.HasBreakout = true;
				state.BarCount = activeSide;
				state.Resistance = activeEntry;
				state.Momentum = activeInvalidation;
				state.LastPivotIndex = activeBar;
				state.StateNote = activeNote;
				state.Lows.Clear();
				state.Closes.Clear();
				return state;
			}

			int direction = state.BarCount;
			bool blocked = state.Lows.Count > 0 || direction == 0;
			bool clean = direction != 0 && state.Closes.Count == 0;
			// When AllowShorts is set, a new setup on either side needs the bar to be flagged
			// IsProtected.
			bool allowed = !thresholds.AllowShorts || bar.IsProtected;
			// A new setup needs no blockers, no missing confirmations, a score of at least
			// UpperRsi, the IsProtected check, and a tracker signal on this bar in the same
			// direction.
			if (!blocked && clean && state.SwingIndex >= thresholds.UpperRsi && allowed && signal == direction)
			{
				state.State = direction > 0 ? ScState.LongSetup : ScState.ShortSetup;
				state.IsBullish = true;
				state.HasBreakout = true;
				state.StateNote = thresholds.UseFlowFilter ? StringResources.bnq() : StringResources.bnQ();
				activeSide = direction;
				activeBar = barIndex;
				activeEntry = state.Resistance;
				activeInvalidation = state.Momentum;
				activeNote = state.StateNote;
				state.LastPivotIndex = barIndex;
				// Queues a row holding the setup's prices, volume figures and reasons. Score
				// stores RetraceRatio, which UpdatePending later divides by to express moves in
				// units.
				pendingRows.Add(new ExportRow
				{
					Date = bar.Timestamp,
					Symbol = SymbolName,
					Side = direction,
					Timeframe = direction > 0 ? StringResources.bnr() : StringResources.bnR(),
					Label = state.StateNote,
					Quantity = state.SwingIndex,
					EntryPrice = bar.HighPrice,
					StopPrice = state.Resistance,
					Equity = state.Momentum,
					TargetPrice = state.LowWater,
					Risk = state.PivotLow,
					Reward = bar.LowPrice,
					RewardRatio = state.EntryLevel,
					EntryDelta = state.StopLevel,
					StopDelta = state.TargetLevel,
					IsFilled = state.IsVwapBelow,
					TargetDelta = state.TrailLevel,
					TargetRatio = state.Support,
					EntryNote = StageText(direction > 0 ? state.BoStage : state.PriorBoStage),
					ExitNote = TrendText(state.Trend),
					Comment = string.Join(StringResources.DI(), state.Highs.ToArray()),
					IsClosed = ExportFlag,
					Score = thresholds.RetraceRatio
				});
				lastWatchSide = direction;
				return state;
			}

			// Without a signal, a score of at least LowerRsi with no blockers is a watch state.
			// IsBearish marks only the first bar of a new watch direction.
			if (!blocked && state.SwingIndex >= thresholds.LowerRsi)
			{
				state.State = direction > 0 ? ScState.WatchLong : ScState.WatchShort;
				// Notes when only the IsProtected check kept a complete signal from becoming a
				// setup.
				if (!allowed && clean && signal == direction)
					state.Lows.Add(StringResources.bnS());
				if (lastWatchSide != direction)
				{
					state.IsBearish = true;
					lastWatchSide = direction;
				}
			}
			else
			{
				state.State = ScState.NoTrade;
				lastWatchSide = 0;
			}
			return state;
		}

		/// <summary>
		/// Follows each queued row for one more bar. The loop walks backwards so that RemoveAt does
		/// not skip rows.
		/// </summary>
		private void UpdatePending(PositionSnapshot bar, List<ExportRow> finished)
		{
			for (int i = pendingRows.Count - 1; i >= 0; i--)
			{
				ExportRow row = pendingRows[i];
				row.Rank++;
				// Moves are measured from the row's StopPrice, which holds the entry reference, in
				// RetraceRatio units. Example: a long row at 100 with a unit of 0.25 and a bar
				// StopPrice of 101 scores 4 favourable units.
				double favorable = row.Side > 0 ? bar.StopPrice - row.StopPrice : row.StopPrice - bar.TargetPrice;
				double adverse = row.Side > 0 ? row.StopPrice - bar.TargetPrice : bar.StopPrice - row.StopPrice;
				row.Weight = Math.Max(row.Weight, favorable / row.Score);
				row.Margin = Math.Max(row.Margin, adverse / row.Score);
				row.Exposure = (bar.HighPrice - row.StopPrice) * row.Side / row.Score;
				// Once a bar reaches the row's invalidation level, IsLong is set and stays set.
				if (!double.IsNaN(row.Equity) && ((row.Side > 0 && bar.TargetPrice <= row.Equity) || (row.Side < 0 && bar.StopPrice >= row.Equity)))
					row.IsLong = true;
				// After SignalWindow bars the row goes to the caller's list, if one is given, and
				// leaves the queue.
				if (row.Rank >= thresholds.SignalWindow)
				{
					if (finished != null) finished.Add(row);
					pendingRows.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// The text helpers below map each enum value to a resource string; any value without its
		/// own case gets the default string.
		/// </summary>
		public static string TrendText(ScTrend trend)
		{
			switch (trend)
			{
				case ScTrend.Bear:
					return StringResources.bns();
				case ScTrend.Bull:
					return StringResources.bnT();
				default:
					return StringResources.awq();
			}
		}

		public static string StageText(ScBoStage stage)
		{
			switch (stage)
			{
				case ScBoStage.Detected:
					return StringResources.bnt();
				case ScBoStage.Confirmed:
					return StringResources.alI();
				case ScBoStage.Retest:
					return StringResources.bnU();
				case ScBoStage.RetestConfirmed:
					return StringResources.bnu();
				case ScBoStage.Failed:
					return StringResources.bnV();
				default:
					return StringResources.Ba();
			}
		}

		public static string StateText(ScState state)
		{
			switch (state)
			{
				case ScState.LongSetup:
					return StringResources.bnr();
				case ScState.ShortSetup:
					return StringResources.bnR();
				case ScState.WatchLong:
					return StringResources.bnv();
				case ScState.WatchShort:
					return StringResources.bnW();
				default:
					return StringResources.amr();
			}
		}

		public static string VwapEventText(ScVwapEvent vwapEvent)
		{
			switch (vwapEvent)
			{
				case ScVwapEvent.Reclaim:
					return StringResources.BLI();
				case ScVwapEvent.Loss:
					return StringResources.bnw();
				case ScVwapEvent.BullRejection:
					return StringResources.bnX();
				case ScVwapEvent.BearRejection:
					return StringResources.bnx();
				case ScVwapEvent.Trapped:
					return StringResources.bnY();
				default:
					return StringResources.Ba();
			}
		}

		public static string VolumeClassText(ScVolClass volumeClass)
		{
			switch (volumeClass)
			{
				case ScVolClass.Low:
					return StringResources.aOI();
				case ScVolClass.Normal:
					return StringResources.Fd();
				case ScVolClass.High:
					return StringResources.aOh();
				case ScVolClass.VeryHigh:
					return StringResources.bny();
				default:
					return StringResources.bnZ();
			}
		}

		public static string FlowText(ScFlow flow)
		{
			return flow == ScFlow.Full ? StringResources.bOA() : flow == ScFlow.Partial ? StringResources.BmP() : StringResources.bnz();
		}
	}
}
