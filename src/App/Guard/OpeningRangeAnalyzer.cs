/*
 * Turns a stream of price bars into a per-bar market snapshot. Each call to Process updates
 * rolling histories, session and opening-range tracking, signal follow-through, order-flow delta
 * statistics, a keyed set of price levels with touch and cross states, trend-structure metrics and
 * a long/short/range/wait decision. Finish must be called after Process to cluster and score the
 * open levels and rank the fast series' zones. Finish does that work once per Process call. All of
 * this runs on the shared Context, which supplies the slow, mid and fast swing series and the
 * session tracker. When no Context is passed in, the analyzer creates one and feeds it each bar
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Str = Resources.StringResources;

namespace App.Guard {
	
	/// <summary>
	/// Not thread-safe by construction: every method reads and writes the instance fields below, so
	/// calls for one instrument must be made in bar order from one thread.
	/// </summary>
	public sealed class OpeningRangeAnalyzer {
	public const string EngineVersion = "RAD 2.0.0";
		
		/// <summary>
		/// Copied into primarySeries only in the constructor, so later changes affect only the
		/// proximity floor in ScoreLevels.
		/// </summary>
		public double MinZoneWidth = 0.25;
		/// <summary>
		/// A bar belongs to the opening range when its time minus one minute falls in [RangeStart,
		/// RangeStart + RangeMinutes).
		/// </summary>
		public int RangeMinutes = 5;
		public TimeSpan RangeStart = new TimeSpan(9, 30, 0);
		/// <summary>
		/// ZoneWidthRatio and ProximityScale set the clustering distance and the distance falloff
		/// in ScoreLevels.
		/// </summary>
		public double ZoneWidthRatio = 0.15;
		public double ProximityScale = 3.0;
		/// <summary>
		/// Caps how many fast-series zone summaries stay flagged after ranking in RankZones.
		/// </summary>
		public int MaxOpenSignals = 3;
		public readonly MarketReporter Context;
		/// <summary>
		/// True only when the parameterless constructor built Context, in which case Process
		/// records every bar into it.
		/// </summary>
		readonly bool ownsContext;
		/// <summary>
		/// Fed every bar in Process; its LastSignal drives the follow-through state machine.
		/// </summary>
		public readonly SwingAnalyzer primarySeries = new SwingAnalyzer(3);
		public Snapshot currentSnapshot = new Snapshot();
		/// <summary>
		/// Keyed by composed strings (source plus date, price, period or pivot ticks), so re-adding
		/// the same source on later bars reuses the entry instead of creating a new one.
		/// </summary>
		public readonly Dictionary<string, PriceZone> levels = new Dictionary<string, PriceZone>();
		/// <summary>
		/// bars, vwapHistory, volumeHistory, deltaHistory and cumulativeDeltaHistory each get one
		/// entry per Process call and are all trimmed from 401 to 301 by dropping the oldest 100.
		/// This keeps them index-aligned from the end, which ComputeStructure and UpdateOrderFlow
		/// rely on.
		/// </summary>
		readonly List<Bar> bars = new List<Bar>();
		readonly List<double> vwapHistory = new List<double>();
		readonly List<double> cumulativeDeltaHistory = new List<double>();
		readonly List<double> deltaHistory = new List<double>();
		readonly List<double> volumeHistory = new List<double>();
		/// <summary>
		/// Time-stamped event texts searched by prefix in CountEvents; capped at 300 by dropping
		/// the oldest 100.
		/// </summary>
		readonly List<KeyValuePair<DateTime, string>> events = new List<KeyValuePair<DateTime, string>>();
		/// <summary>
		/// One summary per fast-series zone id, written once on the bar the zone appears and reused
		/// by every later RankZones call.
		/// </summary>
		readonly Dictionary<long, ZoneSummary> zoneScores = new Dictionary<long, ZoneSummary>();
		int barCount;
		string currentSession = Str.DefaultText();
		bool rangeComplete;
		double orHigh = double.NaN;
		double orLow = double.NaN;
		double sessionHigh = double.NaN;
		double sessionLow = double.NaN;
		/// <summary>
		/// Holds the last completed high/low per session name; each time a session ends its entry
		/// is overwritten.
		/// </summary>
		readonly Dictionary<string, double[]> sessionRanges = new Dictionary<string, double[]>();
		int rangeBarCount;
		int barsAbove;
		int barsBelow;
		/// <summary>
		/// -1 means no pending break; otherwise the number of bars since the first close beyond the
		/// range edge on that side.
		/// </summary>
		int upBreakBars = -1;
		int downBreakBars = -1;
		bool brokeUp;
		bool brokeDown;
		bool failedUp;
		bool failedDown;
		double upExtreme = double.NaN;
		double downExtreme = double.NaN;
		bool retestUp;
		bool retestDown;
		/// <summary>
		/// Starts at -1 so the first signal seen is always treated as new.
		/// </summary>
		long lastSignalId = -1L;
		int barsSinceSignal;
		string signalState = Str.NoneText();
		int confirmCount;
		int signalDirection;
		double signalEntry;
		DateTime rangeDate = DateTime.MinValue;
		double vwapPriceVolume;
		double vwapVolume;
		double lastRange = double.NaN;
		double lastAtr = double.NaN;
		/// <summary>
		/// Starts true so Finish before any Process just returns the empty snapshot.
		/// </summary>
		bool finished = true;
		int validDeltaCount;
		/// <summary>
		/// Sliding window of the last 30 bars' delta validity; validDeltaCount counts the true
		/// entries in it.
		/// </summary>
		readonly Queue<bool> deltaValidity = new Queue<bool>();
		double cumulativeDelta;
		DateTime vwapDate = DateTime.MinValue;
		DateTime deltaDate = DateTime.MinValue;
		
		public OpeningRangeAnalyzer() : this(null) {
		}
		
		/// <summary>
		/// Any Context passed in is shared and is never fed bars here; the caller must keep it
		/// current.
		/// </summary>
		public OpeningRangeAnalyzer(MarketReporter context) {
		Context = context ?? new MarketReporter();
		ownsContext = context == null;
		primarySeries.MinZoneAbs = MinZoneWidth;
		}

		/// <summary>
		/// The minute is subtracted so a bar stamped on a boundary counts toward the period before
		/// it: 09:30 maps to 09:29 and is early, 09:31 is day, 18:00 maps to 17:59 and is closed,
		/// and 18:01 is overnight.
		/// </summary>
		public static string GetSession(DateTime time) {
			TimeSpan clock = time.AddMinutes(-1).TimeOfDay;
			if (clock >= new TimeSpan(18, 0, 0) || clock < new TimeSpan(3, 0, 0)) return Str.OvernightSession();
			if (clock < new TimeSpan(9, 30, 0)) return Str.EarlySession();
			if (clock < new TimeSpan(17, 0, 0)) return Str.DaySession();
			return Str.ClosedSession();
		}

		/// <summary>
		/// Two independent resets happen here: a session-name change stores the finished session's
		/// high/low, and a trading-date change clears the opening range and its breakout state.
		/// </summary>
		void UpdateSessions(Bar bar) {
			string session = GetSession(bar.Time);
			if (session != currentSession) {
				// The high/low stored is the one built up by the previous session's bars, before
				// the fields are reseeded from this bar.
				if (currentSession.Length > 0 && !double.IsNaN(sessionHigh)) sessionRanges[currentSession] = new[] { sessionHigh, sessionLow };
				currentSession = session;
				sessionHigh = bar.High;
				sessionLow = bar.Low;
			} else {
				sessionHigh = Math.Max(sessionHigh, bar.High);
				sessionLow = Math.Min(sessionLow, bar.Low);
			}

			DateTime day = DailySessionTracker.TradingDate(bar.Time);
			TimeSpan clock = bar.Time.AddMinutes(-1).TimeOfDay;
			if (day != rangeDate) {
				rangeDate = day;
				orHigh = double.NaN;
				orLow = double.NaN;
				rangeComplete = false;
				rangeBarCount = 0;
				ResetOpeningRange();
			}
			// With RangeStart 09:30 and RangeMinutes 5, bars stamped 09:31 to 09:35 (clocks 09:30
			// to 09:34) build the range, and the bar whose clock is 09:34 completes it.
			if (clock >= RangeStart && clock < RangeStart.Add(TimeSpan.FromMinutes(RangeMinutes))) {
				orHigh = double.IsNaN(orHigh) ? bar.High : Math.Max(orHigh, bar.High);
				orLow = double.IsNaN(orLow) ? bar.Low : Math.Min(orLow, bar.Low);
				rangeBarCount++;
				if (clock >= RangeStart.Add(TimeSpan.FromMinutes(RangeMinutes - 1))) rangeComplete = true;
			} else if (!rangeComplete && clock >= RangeStart.Add(TimeSpan.FromMinutes(RangeMinutes)) && !double.IsNaN(orHigh)) {
				rangeComplete = true;
			}
		}

		/// <summary>
		/// The status and owner are written to currentSnapshot because Process copies them into
		/// each new snapshot, so they persist on bars where UpdateOpeningRange returns early.
		/// </summary>
		void ResetOpeningRange() {
			barsAbove = barsBelow = 0;
			upBreakBars = downBreakBars = -1;
			brokeUp = brokeDown = failedUp = failedDown = false;
			upExtreme = downExtreme = double.NaN;
			retestUp = retestDown = false;
			currentSnapshot.Status = Str.StringAt6178();
			currentSnapshot.Owner = Str.NoneText();
		}

		/// <summary>
		/// Tracks breaks of the completed opening range and writes the result to snapshot.Status
		/// and snapshot.Owner. It runs only for day-session bars after the range window.
		/// </summary>
		void UpdateOpeningRange(Bar bar, double atr, Snapshot snapshot) {
			if (!rangeComplete || double.IsNaN(orHigh)) {
				snapshot.Status = double.IsNaN(orHigh) ? Str.StringAt6178() : Str.RangeBuildingStatus();
				return;
			}
			// Outside the day session the carried-over status is left as is; inside it, but before
			// the window ends, a fixed status is set.
			if (bar.Time.AddMinutes(-1).TimeOfDay < RangeStart.Add(TimeSpan.FromMinutes(RangeMinutes)) || GetSession(bar.Time) != Str.DaySession()) {
				snapshot.Status = GetSession(bar.Time) == Str.DaySession() ? Str.StringAt6179() : snapshot.Status;
				return;
			}

			// Tolerance for wicks and retests: with atr 4 the buffer is 0.4 price units beyond
			// each edge.
			double buffer = 0.1 * atr;
			string status = Str.StringAt6179();
			string stage = snapshot.Owner;
			bool closedAbove = bar.Close > orHigh;
			bool closedBelow = bar.Close < orLow;
			// Captured before this bar updates the counters, so the wick test further down only
			// sees breaks that were already pending.
			bool upPending = upBreakBars >= 0 && !brokeUp;
			bool downPending = downBreakBars >= 0 && !brokeDown;
			// A break is confirmed by three consecutive closes beyond the edge; any close back
			// inside while a break is pending marks it failed and resets the streak.
			if (closedAbove) {
				barsAbove++;
				if (upBreakBars < 0) upBreakBars = 0;
			} else {
				if (upBreakBars >= 0 && !brokeUp && bar.Close <= orHigh) {
					failedUp = true;
					stage = brokeDown ? Str.StringAt6181() : Str.StringAt6180();
				}
				barsAbove = 0;
			}
			// The bar that opens a pending break also increments it, so the first close outside
			// leaves upBreakBars at 1.
			if (upBreakBars >= 0) upBreakBars++;
			if (barsAbove >= 3 && !brokeUp) {
				brokeUp = true;
				stage = failedDown ? Str.StringAt6181() : Str.StringAt6182();
				upExtreme = bar.High;
			}
			if (closedBelow) {
				barsBelow++;
				if (downBreakBars < 0) downBreakBars = 0;
			} else {
				if (downBreakBars >= 0 && !brokeDown && bar.Close >= orLow) {
					failedDown = true;
					stage = brokeUp ? Str.StringAt6181() : Str.StringAt6180();
				}
				barsBelow = 0;
			}
			if (downBreakBars >= 0) downBreakBars++;
			if (barsBelow >= 3 && !brokeDown) {
				brokeDown = true;
				stage = failedUp ? Str.StringAt6181() : Str.StringAt6182();
				downExtreme = bar.Low;
			}
			// A pending break that has not confirmed after more than five bars is dropped, so
			// later closes outside start a fresh count.
			if (upBreakBars > 5 && !brokeUp) upBreakBars = -1;
			if (downBreakBars > 5 && !brokeDown) downBreakBars = -1;
			// A wick beyond the buffer that closes back inside, with no break pending on that
			// side, sets its own stage.
			if (!closedAbove && !closedBelow && !upPending && bar.High > orHigh + buffer && bar.Close <= orHigh) stage = Str.StringAt6183();
			if (!closedAbove && !closedBelow && !downPending && bar.Low < orLow - buffer && bar.Close >= orLow) stage = Str.StringAt6183();
			// After a confirmed break, a bar that dips to within the buffer of the edge while
			// closing beyond it arms a retest. A later bar making a new extreme then sets the
			// retest stage. The extreme is raised only after the check, so the comparison uses
			// earlier bars' highs.
			if (brokeUp) {
				if (bar.Low <= orHigh + buffer && bar.Close > orHigh) retestUp = true;
				if (retestUp && bar.High > upExtreme) {
					stage = Str.StringAt6184();
					retestUp = false;
				}
				upExtreme = Math.Max(upExtreme, bar.High);
			}
			if (brokeDown) {
				if (bar.High >= orLow - buffer && bar.Close < orLow) retestDown = true;
				if (retestDown && bar.Low < downExtreme) {
					stage = Str.StringAt6184();
					retestDown = false;
				}
				downExtreme = Math.Min(downExtreme, bar.Low);
			}

			// Priority of status: holding beyond a broken edge, then back inside after a failure,
			// then near an edge. The extremes already include this bar, so the high/low test is
			// true exactly when this bar set the extreme.
			if (brokeUp && bar.Close > orHigh) status = bar.High > upExtreme - 1e-9 && stage == Str.StringAt6184() ? Str.StringAt6186() : Str.StringAt6185();
			else if (brokeDown && bar.Close < orLow) status = bar.Low < downExtreme + 1e-9 && stage == Str.StringAt6184() ? Str.StringAt6186() : Str.StringAt6185();
			else if ((failedUp || failedDown) && bar.Close <= orHigh && bar.Close >= orLow) status = Str.StringAt6187();
			else if (bar.High >= orHigh - buffer || bar.Low <= orLow + buffer) status = bar.Close <= orHigh && bar.Close >= orLow ? Str.InsideRangeStatus() : Str.StringAt6188();

			snapshot.Status = status;
			snapshot.Owner = stage;
		}

		/// <summary>
		/// Follows the latest primary-series signal bar by bar. A new signal id resets the state
		/// and returns without judging the current bar, and a null fed bar only allows that reset.
		/// A close is in favor when (close − entry) × direction is positive.
		/// </summary>
		void UpdateSignalFollowThrough(Bar bar) {
			Signal signal = primarySeries.LastSignal;
			if (signal == null) return;
			if (signal.Id != lastSignalId) {
				lastSignalId = signal.Id;
				barsSinceSignal = 0;
				confirmCount = 1;
				signalState = Str.StringAt6188();
				signalDirection = signal.Direction;
				signalEntry = signal.Entry;
				return;
			}
			if (bar == null) return;
			barsSinceSignal++;
			double averageRange = double.IsNaN(primarySeries.AverageRange) ? 0.0 : primarySeries.AverageRange;
			bool inFavor = (bar.Close - signalEntry) * signalDirection > 0.0;
			// From the initial state, an adverse close within three bars moves to one state.
			// Otherwise, because confirmCount starts at 1, a single favourable close reaches the
			// confirmed state.
			if (signalState == Str.StringAt6188()) {
				if (!inFavor && barsSinceSignal <= 3) {
					signalState = Str.StringAt6189();
					return;
				}
				if (inFavor) confirmCount++;
				if (confirmCount >= 2) signalState = Str.StringAt6185();
				else if (barsSinceSignal >= 3) signalState = Str.StringAt6190();
			} else if (signalState == Str.StringAt6189()) {
				// Recovery into the favourable direction counts only within six bars of the
				// signal.
				if (inFavor && barsSinceSignal <= 6) {
					signalState = Str.StringAt6191();
					return;
				}
			} else if (signalState == Str.StringAt6185()) {
				// From the confirmed state, a bar coming back to within 0.1 average ranges of the
				// entry while still closing in favor moves on; an adverse close drops back.
				bool retested = signalDirection > 0 ? bar.Low <= signalEntry + 0.1 * averageRange : bar.High >= signalEntry - 0.1 * averageRange;
				if (retested && inFavor) signalState = Str.StringAt6192();
				else if (!inFavor) signalState = Str.StringAt6189();
			}
		}
		
		/// <summary>
		/// Main per-bar entry point. It returns a new Snapshot and also stores it as
		/// currentSnapshot; the level and zone rankings are added only by a following Finish call.
		/// </summary>
		public Snapshot Process(DateTime time, double open, double high, double low, double close, double volume, IndicatorSnapshot indicators, double delta, bool standAside) {
			// Recording happens before indicators is defaulted, so an owned Context receives the
			// caller's original value.
			if (ownsContext) Context.RecordBar(time, open, high, low, close, volume, indicators);
			indicators = indicators ?? new IndicatorSnapshot();
			barCount++;
			Bar bar = new Bar { Time = time, Open = open, High = high, Low = low, Close = close, Volume = volume };
			// primarySeries gets its own Bar instance with the same values, separate from the one
			// stored in bars.
			Bar fed = primarySeries.Feed(new Bar { Time = time, Open = open, High = high, Low = low, Close = close, Volume = volume });
			primarySeries.UpdateZones(bar);
			bars.Add(bar);
			if (bars.Count > 400) bars.RemoveRange(0, 100);
			// A non-NaN indicators.Minimum is used as VWAP in place of the internally accumulated
			// one.
			double vwap = !double.IsNaN(indicators.Minimum) ? indicators.Minimum : UpdateVwap(bar);
			vwapHistory.Add(vwap);
			if (vwapHistory.Count > 400) vwapHistory.RemoveRange(0, 100);
			// Must run before the snapshot is built because ResetOpeningRange on a new trading
			// date rewrites currentSnapshot's status and owner.
			UpdateSessions(bar);
			// Status and Owner start from the previous snapshot so opening-range state survives
			// bars where UpdateOpeningRange returns early.
			Snapshot snapshot = new Snapshot { Time = time, Mid = close, Status = currentSnapshot.Status, Owner = currentSnapshot.Owner };
			// A positive indicators.Median overrides the fast series' average range as the ATR.
			double atr = !double.IsNaN(indicators.Median) && indicators.Median > 0 ? indicators.Median : Context.fastAverage.AverageRange;
			double slowRange = Context.slowAverage.AverageRange;
			double midRange = Context.midAverage.AverageRange;
			snapshot.MidValue = atr;
			snapshot.Bid = midRange;
			snapshot.BidValue = slowRange;
			// Reference range falls back to four ATRs: with slowRange NaN and atr 2.5, range is
			// 10. With both unknown, level and scoring steps below are skipped.
			double range = !double.IsNaN(slowRange) && slowRange > 0 ? slowRange : !double.IsNaN(atr) ? 4 * atr : double.NaN;
			UpdateSignalFollowThrough(fed);
			snapshot.Group = signalState;
			snapshot.Kind = signalDirection;
			if (!double.IsNaN(atr)) UpdateOpeningRange(bar, atr, snapshot);
			UpdateOrderFlow(bar, delta, atr, snapshot.Config);
			// The snapshot counts as ready only with a known range and ATR, at least 30
			// slow-series bars and at least two tracked days; ComputeDecision stands aside
			// otherwise.
			snapshot.IsUpdated = !double.IsNaN(range) && !double.IsNaN(atr) && Context.slowAverage.Bars.Count >= 30 && !(Context.sessionLevels.DayCount < 2);
			if (!double.IsNaN(range)) {
				RefreshLevels(bar, indicators, vwap, range);
				UpdateLevelStates(bar, range);
			}
			// ComputeStructure must precede ComputeDecision, which reads the efficiency, move,
			// VWAP slope and cross count it writes.
			ComputeStructure(snapshot, range);
			ComputeDecision(snapshot, standAside);
			currentSnapshot = snapshot;
			lastRange = range;
			lastAtr = atr;
			// Marks the new snapshot as not yet finished so the next Finish call scores it.
			finished = false;
			if (!double.IsNaN(range)) ScoreNewZones(snapshot, range, atr);
			return snapshot;
		}

		/// <summary>
		/// ScoreLevels sets the primary and secondary clusters that RankZones uses for room to
		/// target, so the two must run in this order. Repeated calls after one Process return the
		/// same snapshot without rescoring.
		/// </summary>
		public Snapshot Finish() {
			if (!finished) {
				finished = true;
				if (!double.IsNaN(lastRange)) {
					ScoreLevels(currentSnapshot, lastRange);
					RankZones(currentSnapshot, lastRange, lastAtr);
				}
			}
			return currentSnapshot;
		}

		/// <summary>
		/// Volume-weighted typical price accumulated per trading date. For bars (H11 L9 C10 V100)
		/// and (H13 L11 C12 V300), the typical prices are 10 and 12 and VWAP is (1000 + 3600) / 400
		/// = 11.5. With zero volume so far, the bar's typical price is returned.
		/// </summary>
		double UpdateVwap(Bar bar) {
			DateTime day = DailySessionTracker.TradingDate(bar.Time);
			if (day != vwapDate) {
				vwapDate = day;
				vwapPriceVolume = 0;
				vwapVolume = 0;
			}
			double typical = (bar.High + bar.Low + bar.Close) / 3d;
			vwapPriceVolume += typical * bar.Volume;
			vwapVolume += bar.Volume;
			return vwapVolume > 0 ? vwapPriceVolume / vwapVolume : typical;
		}

		/// <summary>
		/// Fills the order-flow reading from the bar's delta. A NaN or infinite delta is invalid:
		/// it lowers coverage and is stored as NaN so later windows skip it.
		/// </summary>
		void UpdateOrderFlow(Bar bar, double delta, double atr, IndicatorReading reading) {
			bool valid = !double.IsNaN(delta) && !double.IsInfinity(delta);
			deltaValidity.Enqueue(valid);
			if (valid) validDeltaCount++;
			while (deltaValidity.Count > 30) if (deltaValidity.Dequeue()) validDeltaCount--;
			DateTime day = DailySessionTracker.TradingDate(bar.Time);
			if (day != deltaDate) {
				deltaDate = day;
				cumulativeDelta = 0;
			}

			volumeHistory.Add(bar.Volume);
			if (volumeHistory.Count > 400) volumeHistory.RemoveRange(0, 100);

			// Relative volume against the 20 bars before this one, excluding the current bar: an
			// average of 500 with current volume 1000 gives 2.0 in reading.Rsi.
			if (volumeHistory.Count >= 21) {
				double averageVolume = 0;
				for (int index = volumeHistory.Count - 21; index < volumeHistory.Count - 1; index++) averageVolume += volumeHistory[index];
				averageVolume /= 20d;
				reading.Rsi = averageVolume > 0 ? bar.Volume / averageVolume : double.NaN;
			}

			double coverage = deltaValidity.Count == 0 ? 0 : validDeltaCount / (double)deltaValidity.Count;
			if (valid) {
				cumulativeDelta += delta;
				deltaHistory.Add(delta);
				cumulativeDeltaHistory.Add(cumulativeDelta);
			} else {
				deltaHistory.Add(double.NaN);
				cumulativeDeltaHistory.Add(double.NaN);
			}
			if (deltaHistory.Count > 400) {
				deltaHistory.RemoveRange(0, 100);
				cumulativeDeltaHistory.RemoveRange(0, 100);
			}

			// Needs at least 10 bars in the window: 95% valid deltas gives the ready status, 50%
			// the middle one, anything less the last.
			reading.Status = deltaValidity.Count >= 10 && coverage >= 0.95 ? Str.ReadyStatus() : deltaValidity.Count >= 10 && coverage >= 0.5 ? Str.StringAt6175() : Str.StringAt6176();
			reading.Regime = Str.StringAt6176();
			reading.Session = Str.StringAt6176();
			// Only a valid delta with reading.Available true goes on to the statistics below.
			if (!valid || !reading.Available) {
				reading.Bias = Str.StringAt6176();
				return;
			}

			reading.Open = delta;
			reading.Low = cumulativeDelta;

			var recentDeltas = new List<double>();
			// Uses up to 30 earlier valid deltas, excluding the current one.
			for (int index = Math.Max(0, deltaHistory.Count - 31); index < deltaHistory.Count - 1; index++) {
				if (double.IsNaN(deltaHistory[index])) continue;
				recentDeltas.Add(deltaHistory[index]);
			}
			if (recentDeltas.Count >= 10) {
				double mean = recentDeltas.Average();
				double deviation = Math.Sqrt(recentDeltas.Sum(value => (value - mean) * (value - mean)) / recentDeltas.Count);
				// Z-score of this delta with population deviation: mean 100, deviation 50 and
				// delta 200 give 2.0.
				reading.High = deviation > 0 ? (delta - mean) / deviation : 0;
				double averageSize = recentDeltas.Average(value => Math.Abs(value));
				int cumulativeCount = cumulativeDeltaHistory.Count;
				if (cumulativeCount > 10 && !double.IsNaN(cumulativeDeltaHistory[cumulativeCount - 11]) && averageSize > 0) {
					// Change in cumulative delta over the last 10 bars, scaled by ten average
					// absolute deltas: a rise of 600 with average size 30 gives 2.0.
					reading.Close = (cumulativeDelta - cumulativeDeltaHistory[cumulativeCount - 11]) / (10d * averageSize);
				}
			}

			int barTotal = bars.Count;
			reading.Phase = Str.NoneText();
			// Compares this bar with the 20 bars before it; any NaN cumulative delta in that span
			// cancels the check. A new 20-bar high with cumulative delta below its prior maximum
			// sets one phase, and the mirror case on lows sets the other; the gap becomes
			// reading.Volume.
			if (barTotal > 21 && cumulativeDeltaHistory.Count > 21) {
				double highest = double.MinValue, lowest = double.MaxValue, maxDelta = double.MinValue, minDelta = double.MaxValue;
				bool complete = true;
				for (int offset = 2; offset <= 21; offset++) {
					Bar prior = bars[barTotal - offset];
					highest = Math.Max(highest, prior.High);
					lowest = Math.Min(lowest, prior.Low);
					double priorDelta = cumulativeDeltaHistory[cumulativeDeltaHistory.Count - offset];
					if (double.IsNaN(priorDelta)) {
						complete = false;
						break;
					}
					maxDelta = Math.Max(maxDelta, priorDelta);
					minDelta = Math.Min(minDelta, priorDelta);
				}
				if (complete && bar.High > highest && cumulativeDelta < maxDelta) {
					reading.Phase = Str.StringAt6193();
					reading.Volume = Magnitude(maxDelta - cumulativeDelta);
				} else if (complete && bar.Low < lowest && cumulativeDelta > minDelta) {
					reading.Phase = Str.StringAt6194();
					reading.Volume = Magnitude(cumulativeDelta - minDelta);
				}
			}

			reading.Trend = Str.NoneText();
			// Needs a delta z-score of at least 1.5 on a bar no wider than 0.6 ATR, with the close
			// in the half of the bar opposite to the delta's sign; the absolute z-score is kept in
			// reading.Vwap.
			if (!double.IsNaN(reading.High) && Math.Abs(reading.High) >= 1.5 && !double.IsNaN(atr) && bar.High - bar.Low <= 0.6 * atr) {
				double closePosition = bar.High > bar.Low ? (bar.Close - bar.Low) / (bar.High - bar.Low) : 0.5;
				if (delta < 0 && closePosition >= 0.5) {
					reading.Trend = Str.StringAt6195();
					reading.Vwap = Math.Abs(reading.High);
				}
				if (delta > 0 && closePosition <= 0.5) {
					reading.Trend = Str.StringAt6196();
					reading.Vwap = Math.Abs(reading.High);
				}
			}

			reading.Momentum = Str.NoneText();
			// Three deltas shrinking toward zero from one side, on falling volume, with the
			// current bar at a 20-bar extreme on that side.
			if (barTotal >= 4 && deltaHistory.Count >= 4) {
				double earlier = deltaHistory[deltaHistory.Count - 3], previous = deltaHistory[deltaHistory.Count - 2], latest = delta;
				bool volumeFalling = bars[barTotal - 3].Volume > bars[barTotal - 2].Volume && bars[barTotal - 2].Volume > bar.Volume;
				if (!double.IsNaN(earlier) && !double.IsNaN(previous) && volumeFalling && earlier > previous && previous > latest && earlier > 0 && IsExtremeBar(bar, 1)) reading.Momentum = Str.StringAt6197();
				if (!double.IsNaN(earlier) && !double.IsNaN(previous) && volumeFalling && earlier < previous && previous < latest && earlier < 0 && IsExtremeBar(bar, -1)) reading.Momentum = Str.StringAt6198();
			}

			// Each agreeing signal adds 25 to its side. A bias needs at least 50 and a 25-point
			// lead: bull 50 and bear 25 is bullish with score 50, while 50 and 50 is neutral.
			double bullScore = 0;
			double bearScore = 0;
			if (!double.IsNaN(reading.High)) {
				if (reading.High >= 0.5) bullScore += 25;
				if (reading.High <= -0.5) bearScore += 25;
			}
			if (!double.IsNaN(reading.Close)) {
				if (reading.Close > 0.2) bullScore += 25;
				if (reading.Close < -0.2) bearScore += 25;
			}
			if (reading.Phase == Str.StringAt6194()) bullScore += 25;
			if (reading.Phase == Str.StringAt6193()) bearScore += 25;
			if (reading.Trend == Str.StringAt6195() || reading.Momentum == Str.StringAt6198()) bullScore += 25;
			if (reading.Trend == Str.StringAt6196() || reading.Momentum == Str.StringAt6197()) bearScore += 25;

			if (bullScore >= 50 && bullScore >= bearScore + 25) {
				reading.Bias = Str.BullishText();
				reading.Atr = bullScore;
			} else if (bearScore >= 50 && bearScore >= bullScore + 25) {
				reading.Bias = Str.BearishText();
				reading.Atr = bearScore;
			} else {
				reading.Bias = Str.NeutralText();
				reading.Atr = Math.Max(bullScore, bearScore);
			}
			// A reading built on only partial delta coverage has its score halved.
			if (reading.Status == Str.StringAt6175()) reading.Atr = Math.Round(reading.Atr * 0.5);
		}

		static double Magnitude(double value) {
			return Math.Abs(value);
		}

		/// <summary>
		/// True when none of the 20 bars before the current one exceeds its high (direction &gt; 0)
		/// or low; ties still count, and fewer than 21 bars give false.
		/// </summary>
		bool IsExtremeBar(Bar bar, int direction) {
			int count = bars.Count;
			if (count < 21) return false;
			for (int offset = 2; offset <= 21; offset++) {
				Bar prior = bars[count - offset];
				if (direction > 0 ? prior.High > bar.High : prior.Low < bar.Low) return false;
			}
			return true;
		}

		/// <summary>
		/// An existing key keeps its original prices and creation data. Each call only stamps
		/// statusCode with the current bar count, which UpdateLevelStates uses to find levels that
		/// were not refreshed this bar.
		/// </summary>
		void AddLevel(string key, string description, string label, int period, double low, double high, Bar bar) {
			if (double.IsNaN(low) || double.IsNaN(high)) return;
			PriceZone level;
			if (!levels.TryGetValue(key, out level)) {
				PriceZone created = new PriceZone { Summary = key, Description = description, Label = label, createdBarIndex = period, lowPrice = low, highPrice = high };
				created.createdAt = bar.Time;
				// Initial side: +1 when the close is above the level, -1 below, 0 inside, which is
				// then assigned on a later bar.
				created.sweepCount = bar.Close > high ? 1 : bar.Close < low ? -1 : 0;
				level = created;
				levels[key] = level;
			}
			level.statusCode = barCount;
		}

		static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
		static string FormatPrice(double value) {
			return value.ToString(Str.PriceFormat(), Invariant);
		}

		/// <summary>
		/// Re-adds every level source each bar so current ones stay stamped. Keys embed the date,
		/// price or pivot ticks, so a changed value creates a new level and the old key lapses.
		/// </summary>
		void RefreshLevels(Bar bar, IndicatorSnapshot indicators, double vwap, double range) {
			DailySessionTracker tracker = Context.sessionLevels;
			string dateKey = tracker.currentDate.ToString(Str.DateKeyFormat(), Invariant);
			if (tracker.HasPrev) {
				AddLevel(Str.StringAt6199() + dateKey, Str.PrevHighLabel(), Str.PrevHighLabel(), 1440, tracker.PrevDayHigh, tracker.PrevDayHigh, bar);
				AddLevel(Str.StringAt6200() + dateKey, Str.PrevLowLabel(), Str.PrevLowLabel(), 1440, tracker.PrevDayLow, tracker.PrevDayLow, bar);
			}
			if (tracker.IsRegularHours(bar.Time)) {
				AddLevel(Str.StringAt6201() + dateKey, Str.StringAt6088(), Str.StringAt6088(), 1440, tracker.SessionHigh, tracker.SessionHigh, bar);
				AddLevel(Str.StringAt6202() + dateKey, Str.StringAt6089(), Str.StringAt6089(), 1440, tracker.SessionLow, tracker.SessionLow, bar);
			}
			foreach (KeyValuePair<string, double[]> sessionRange in sessionRanges) {
				// Only the overnight, early and day sessions produce levels; any other stored
				// session name is skipped.
				string name = sessionRange.Key == Str.OvernightSession() ? Str.OvernightSession() : sessionRange.Key == Str.EarlySession() ? Str.EarlySession() : sessionRange.Key == Str.DaySession() ? Str.DaySession() : null;
				if (name == null) continue;
				AddLevel(name + Str.HighKeyPart() + FormatPrice(sessionRange.Value[0]), name + Str.StringAt6203(), Str.StringAt6204(), 60, sessionRange.Value[0], sessionRange.Value[0], bar);
				AddLevel(name + Str.StringAt6205() + FormatPrice(sessionRange.Value[1]), name + Str.StringAt6206(), Str.StringAt6204(), 60, sessionRange.Value[1], sessionRange.Value[1], bar);
			}
			if (rangeComplete && !double.IsNaN(orHigh) && GetSession(bar.Time) == Str.DaySession()) {
				AddLevel(Str.StringAt6207() + dateKey, Str.StringAt6208(), Str.OpeningRangeKind(), 5, orHigh, orHigh, bar);
				AddLevel(Str.StringAt6209() + dateKey, Str.StringAt6210(), Str.OpeningRangeKind(), 5, orLow, orLow, bar);
			}

			foreach (SwingAnalyzer series in new[] { Context.slowAverage, Context.midAverage }) {
				int highCount = 0;
				int lowCount = 0;
				string label = series.Period == 15 ? Str.SlowSwingLabel() : Str.StringAt6211();
				// Walks pivots newest first, collecting up to three unbroken highs and three
				// unbroken lows.
				for (int index = series.Pivots.Count - 1; index >= 0 && (highCount < 3 || lowCount < 3); index--) {
					Pivot pivot = series.Pivots[index];
					if (pivot.IsBroken) continue;
					if (pivot.IsHigh && highCount < 3) {
						highCount++;
						AddLevel(Str.StringAt6212() + series.Period + Str.HighKeyPart() + pivot.Time.Ticks, label + Str.StringAt6203(), Str.StringAt6213(), series.Period, pivot.Price, pivot.Price, bar);
					}
					if (!pivot.IsHigh && lowCount < 3) {
						lowCount++;
						AddLevel(Str.StringAt6212() + series.Period + Str.StringAt6205() + pivot.Time.Ticks, label + Str.StringAt6206(), Str.StringAt6213(), series.Period, pivot.Price, pivot.Price, bar);
					}
				}

				// Tolerance is 10% of the series' average range, or range / 30 when that is NaN:
				// an average range of 6 lets pivots within 0.6 pair up.
				double tolerance = (double.IsNaN(series.AverageRange) ? range / 3d : series.AverageRange) * 0.1;
				// Only the latest six unbroken highs and lows of the series are used.
				List<Pivot> highPivots = series.Pivots.Where(pivot => !pivot.IsBroken && pivot.IsHigh).Skip(Math.Max(0, series.Pivots.Count(pivot => !pivot.IsBroken && pivot.IsHigh) - 6)).ToList();
				List<Pivot> lowPivots = series.Pivots.Where(pivot => !pivot.IsBroken && !pivot.IsHigh).Skip(Math.Max(0, series.Pivots.Count(pivot => !pivot.IsBroken && !pivot.IsHigh) - 6)).ToList();
				// Each pivot is compared with up to two pivots before it; pairs within tolerance
				// form a level at the higher high or the lower low.
				for (int later = 1; later < highPivots.Count; later++) {
					for (int earlier = later - 1; earlier >= Math.Max(0, later - 2); earlier--) {
						if (Math.Abs(highPivots[later].Price - highPivots[earlier].Price) > tolerance) continue;
						double top = Math.Max(highPivots[later].Price, highPivots[earlier].Price);
						AddLevel(Str.StringAt6214() + series.Period + Str.KeySeparator() + highPivots[earlier].Time.Ticks + Str.KeySeparator() + highPivots[later].Time.Ticks, Str.StringAt6215() + series.Period + Str.LabelSuffix(), Str.StringAt6216(), series.Period, top, top, bar);
					}
				}
				for (int later = 1; later < lowPivots.Count; later++) {
					for (int earlier = later - 1; earlier >= Math.Max(0, later - 2); earlier--) {
						if (Math.Abs(lowPivots[later].Price - lowPivots[earlier].Price) > tolerance) continue;
						double bottom = Math.Min(lowPivots[later].Price, lowPivots[earlier].Price);
						AddLevel(Str.StringAt6217() + series.Period + Str.KeySeparator() + lowPivots[earlier].Time.Ticks + Str.KeySeparator() + lowPivots[later].Time.Ticks, Str.StringAt6218() + series.Period + Str.LabelSuffix(), Str.StringAt6216(), series.Period, bottom, bottom, bar);
					}
				}

				int bullZones = 0;
				int bearZones = 0;
				// Walks zones newest first and adds up to four per direction, skipping those with
				// the excluded status.
				for (int index = series.Zones.Count - 1; index >= 0 && (bullZones < 4 || bearZones < 4); index--) {
					Zone2 zone = series.Zones[index];
					if (zone.Status == Str.StringAt6077()) continue;
					if (zone.Direction > 0 ? bullZones++ >= 4 : bearZones++ >= 4) continue;
					AddLevel(Str.ZoneKeyPrefix() + series.Period + Str.KeySeparator() + zone.Id, Str.ZoneLabelPrefix() + series.Period + Str.ZoneLabelSeparator() + (zone.Direction > 0 ? Str.UpText() : Str.DownText()), Str.StringAt6219(), series.Period, zone.Bottom, zone.Top, bar);
				}
			}

			// VWAP lives under one fixed key whose prices are overwritten each bar, so it moves
			// with VWAP instead of creating new levels; the external level below works the same
			// way.
			if (!double.IsNaN(vwap)) {
				string vwapKey = Str.VwapKind();
				PriceZone vwapLevel;
				if (!levels.TryGetValue(vwapKey, out vwapLevel)) {
					AddLevel(vwapKey, Str.VwapKind(), Str.VwapKind(), 1, vwap, vwap, bar);
				} else {
					vwapLevel.lowPrice = vwapLevel.highPrice = vwap;
					vwapLevel.statusCode = barCount;
				}
			}
			if (!double.IsNaN(indicators.Maximum)) {
				string externalKey = Str.ExternalLevelKind();
				PriceZone externalLevel;
				if (!levels.TryGetValue(externalKey, out externalLevel)) {
					AddLevel(externalKey, Str.ExternalLevelKind(), Str.ExternalLevelKind(), 1, indicators.Maximum, indicators.Maximum, bar);
				} else {
					externalLevel.lowPrice = externalLevel.highPrice = indicators.Maximum;
					externalLevel.statusCode = barCount;
				}
			}
		}

		void AddEvent(DateTime time, string text) {
			events.Add(new KeyValuePair<DateTime, string>(time, text));
			if (events.Count > 300) events.RemoveRange(0, 100);
		}

		/// <summary>
		/// reclaimCount counts bars since the level's last state change (SetKind resets it). Levels
		/// are removed only after the loop because the dictionary cannot change while being
		/// enumerated.
		/// </summary>
		void UpdateLevelStates(Bar bar, double range) {
			List<string> expired = new List<string>();
			foreach (PriceZone level in levels.Values) {
				level.reclaimCount++;
				// An open level not stamped this bar by RefreshLevels leaves the open states, and
				// its counter restarts.
				if (level.statusCode != barCount && LevelStates.IsOpenStatus(level.Kind)) {
					level.Kind = level.Label == Str.StringAt6219() ? Str.ExpiredState() : Str.RetiredState();
					level.reclaimCount = 0;
				}
				if (!LevelStates.IsOpenStatus(level.Kind)) {
					// Closed levels are removed after 120 bars; VWAP and external levels are
					// removed at once because RefreshLevels recreates them under the same key.
					if (level.reclaimCount > 120 || level.Label == Str.VwapKind() || level.Label == Str.ExternalLevelKind()) expired.Add(level.Summary);
				} else if (level.Label == Str.VwapKind() || level.Label == Str.ExternalLevelKind()) {
					level.sweepCount = bar.Close > level.highPrice ? 1 : bar.Close < level.lowPrice ? -1 : level.sweepCount;
				} else if (level.sweepCount == 0) {
					// A level created with the price inside it takes its side from the first close
					// outside.
					level.sweepCount = bar.Close > level.highPrice ? 1 : bar.Close < level.lowPrice ? -1 : 0;
				} else {
					// side > 0 means price was above the level. The margin is 2% of range, so with
					// range 20 a bar within 0.4 counts as touching.
					int side = level.sweepCount;
					double margin = 0.02 * range;
					bool touching = bar.Low <= level.highPrice + margin && bar.High >= level.lowPrice - margin;
					bool crossed = side > 0 ? bar.Close < level.lowPrice : bar.Close > level.highPrice;
					bool pierced = side > 0 ? bar.Low < level.lowPrice - margin : bar.High > level.highPrice + margin;
					int direction = side > 0 ? -1 : 1;
					// A close on the far side raises acceptCount, and three in a row flip the
					// level's side and log an event. Priority is 0 after the first crossing close
					// and rises each bar, so it stays non-negative only while crossing closes
					// continue.
					if (crossed) {
						level.acceptCount++;
						if (level.Priority < 0) level.Priority = 0;
						if (level.acceptCount >= 3) {
							SetKind(level, Str.StringAt6220(), bar.Time);
							AddEvent(bar.Time, Str.StringAt6221() + (direction > 0 ? Str.StringAt6223() : Str.StringAt6222()));
							level.sweepCount = -side;
							level.acceptCount = 0;
							level.Priority = -1;
						}
					} else {
						// A non-crossing close right after crossing closes that did not reach
						// three sets this state and counts as both a touch and a test.
						if (level.Priority >= 0 && level.Priority <= 5) {
							SetKind(level, Str.StringAt6191(), bar.Time);
							level.touchCount++;
							level.testCount++;
							AddEvent(bar.Time, Str.StringAt6224() + (direction > 0 ? Str.StringAt6223() : Str.StringAt6222()));
						} else if (touching && pierced) {
							SetKind(level, Str.StringAt6225(), bar.Time);
							level.touchCount++;
							level.testCount++;
							AddEvent(bar.Time, Str.StringAt6092() + (direction > 0 ? Str.StringAt6223() : Str.StringAt6222()));
						} else if (touching && level.Kind != Str.StringAt6225() && level.Kind != Str.StringAt6191()) {
							// Repeated touches in the same state count again only after more than
							// three bars, so one approach over several bars counts once.
							if (level.Kind != Str.StringAt6226() || level.reclaimCount > 3) {
								level.touchCount++;
								if ((bar.Close - level.Mid) * side > 0d) level.testCount++;
							}
							SetKind(level, Str.StringAt6226(), bar.Time);
						}
						level.acceptCount = 0;
						level.Priority = -1;
					}
					if (level.Priority >= 0) level.Priority++;
					// Levels retire after 30 bars in one state, 60 in another, or once they reach
					// four touches.
					if (level.Kind == Str.StringAt6220() && level.reclaimCount > 30) SetKind(level, Str.RetiredState(), bar.Time);
					else if (level.Kind == Str.StringAt6225() && level.reclaimCount > 60) SetKind(level, Str.RetiredState(), bar.Time);
					else if (level.touchCount >= 4) SetKind(level, Str.RetiredState(), bar.Time);
				}
			}
			foreach (string key in expired) levels.Remove(key);
		}

		/// <summary>
		/// Only a real state change restarts reclaimCount; lastTouchedAt is refreshed on every
		/// call.
		/// </summary>
		static void SetKind(PriceZone level, string kind, DateTime time) {
			if (level.Kind != kind) {
				level.Kind = kind;
				level.reclaimCount = 0;
			}
			level.lastTouchedAt = time;
		}

		/// <summary>
		/// Compares the two most recent highs and the two most recent lows: higher high and higher
		/// low give 1, lower both give -1. Mixed cases, or fewer than two of each, give 0.
		/// </summary>
		public int SwingBias(SwingAnalyzer series) {
			Pivot lastHigh = null;
			Pivot priorHigh = null;
			Pivot lastLow = null;
			Pivot priorLow = null;
			for (int index = series.Pivots.Count - 1; index >= 0; index--) {
				Pivot pivot = series.Pivots[index];
				if (pivot.IsHigh) {
					if (lastHigh == null) lastHigh = pivot;
					else if (priorHigh == null) priorHigh = pivot;
				} else if (lastLow == null) {
					lastLow = pivot;
				} else if (priorLow == null) {
					priorLow = pivot;
				}
				if (priorHigh != null && priorLow != null) break;
			}
			if (priorHigh == null || priorLow == null) return 0;
			if (lastHigh.Price > priorHigh.Price && lastLow.Price > priorLow.Price) return 1;
			if (lastHigh.Price < priorHigh.Price && lastLow.Price < priorLow.Price) return -1;
			return 0;
		}

		/// <summary>
		/// Counts events whose text starts with the prefix (ordinal comparison) and whose time is
		/// at most the given number of minutes before time.
		/// </summary>
		public int CountEvents(DateTime time, int minutes, string prefix) {
			int count = 0;
			foreach (KeyValuePair<DateTime, string> entry in events) {
				if ((time - entry.Key).TotalMinutes <= minutes && entry.Value.StartsWith(prefix, StringComparison.Ordinal)) count++;
			}
			return count;
		}

		/// <summary>
		/// Needs at least 32 bars. It writes trend metrics over the last 30 bars into the snapshot,
		/// then the swing direction summaries and the position within the latest slow swing.
		/// </summary>
		void ComputeStructure(Snapshot snapshot, double range) {
			int count = bars.Count;
			if (double.IsNaN(range) || count < 32) return;
			double path = 0d;
			for (int index = count - 30; index < count; index++) path += Math.Abs(bars[index].Close - bars[index - 1].Close);
			// Efficiency: net 30-bar close change over the summed bar-to-bar changes; a net 6 over
			// a path of 20 gives 0.3.
			snapshot.LowValue = path > 0d ? Math.Abs(bars[count - 1].Close - bars[count - 31].Close) / path : 0d;
			snapshot.Close = (bars[count - 1].Close - bars[count - 31].Close) / range;
			if (vwapHistory.Count > 16) snapshot.Low = (vwapHistory[vwapHistory.Count - 1] - vwapHistory[vwapHistory.Count - 16]) / range;
			int crosses = 0;
			for (int index = count - 30; index < count; index++) {
				// Maps each bar to its VWAP entry by distance from the end, since both lists grow
				// and trim together; a close exactly on VWAP breaks no cross.
				int vwapIndex = vwapHistory.Count - (count - index);
				if (vwapIndex < 1) continue;
				int before = Math.Sign(bars[index - 1].Close - vwapHistory[vwapIndex - 1]);
				int after = Math.Sign(bars[index].Close - vwapHistory[vwapIndex]);
				if (before != 0 && after != 0 && before != after) crosses++;
			}
			snapshot.Index = crosses;
			if (count >= 61) {
				double recentRange = 0d;
				double longerRange = 0d;
				for (int index = count - 15; index < count; index++) recentRange += bars[index].High - bars[index].Low;
				for (int index = count - 60; index < count; index++) longerRange += bars[index].High - bars[index].Low;
				// Average bar range of the last 15 bars relative to the last 60; above 1 means
				// recent bars are wider.
				snapshot.CloseValue = longerRange > 0d ? recentRange / 15d / (longerRange / 60d) : double.NaN;
			}
			if (!double.IsNaN(snapshot.MidValue) && !double.IsNaN(snapshot.BidValue) && snapshot.BidValue > 0d) {
				snapshot.Volume = snapshot.MidValue * Math.Sqrt(15d) / snapshot.BidValue;
			}
			int slowDirection = Context.slowAverage.LastDirection;
			int midDirection = Context.midAverage.LastDirection;
			int slowBias = SwingBias(Context.slowAverage);
			int midBias = SwingBias(Context.midAverage);
			snapshot.Source = slowDirection > 0 && slowBias >= 0 ? Str.BullishText() : slowDirection < 0 && slowBias <= 0 ? Str.BearishText() : Str.NeutralText();
			snapshot.Target = midDirection > 0 && midBias >= 0 ? Str.BullishText() : midDirection < 0 && midBias <= 0 ? Str.BearishText() : Str.NeutralText();
			snapshot.Region = Str.StringAt6227() + DescribeSignal(Context.slowAverage) + (slowBias > 0 ? Str.StringAt6229() : slowBias < 0 ? Str.StringAt6228() : Str.DefaultText())
				+ Str.StringAt6230() + DescribeSignal(Context.midAverage) + (midBias > 0 ? Str.StringAt6229() : midBias < 0 ? Str.StringAt6228() : Str.DefaultText())
				+ Str.StringAt6231() + DescribeSignal(Context.fastAverage);
			Pivot swingHigh = Context.slowAverage.LatestPivot(true);
			Pivot swingLow = Context.slowAverage.LatestPivot(false);
			if (swingHigh != null && swingLow != null && swingHigh.Price > swingLow.Price) {
				// 0 at the latest slow swing low and 1 at its high, going outside that range when
				// price is beyond either pivot.
				snapshot.VolumeValue = (snapshot.Mid - swingLow.Price) / (swingHigh.Price - swingLow.Price);
			}
		}

		/// <summary>
		/// NaN maps to 0, so a missing input adds nothing to any score.
		/// </summary>
		static double Clamp01(double value) {
			return double.IsNaN(value) ? 0d : Math.Max(0d, Math.Min(1d, value));
		}

		/// <summary>
		/// Writes bull, bear and range scores (each at most 100) and then picks a decision, with a
		/// confidence in snapshot.Open.
		/// </summary>
		void ComputeDecision(Snapshot snapshot, bool standAside) {
			if (!snapshot.IsUpdated || double.IsNaN(snapshot.LowValue)) {
				snapshot.Label = Str.StandAsideDecision();
				snapshot.Code = Str.StringAt6177();
				snapshot.Open = 100d;
				return;
			}
			int slowDirection = Context.slowAverage.LastDirection;
			int midDirection = Context.midAverage.LastDirection;
			int slowBias = SwingBias(Context.slowAverage);
			double efficiency = snapshot.LowValue;
			double move = snapshot.Close;
			double vwapSlope = double.IsNaN(snapshot.Low) ? 0d : snapshot.Low;
			int crosses = Math.Max(0, snapshot.Index);
			bool breakout = snapshot.Status == Str.StringAt6185() || snapshot.Status == Str.StringAt6186();
			bool brokeAbove = breakout && snapshot.Mid > orHigh;
			bool brokeBelow = breakout && snapshot.Mid < orLow;
			brokeAbove |= CountEvents(snapshot.Time, 60, Str.StringAt6232()) > 0;
			brokeBelow |= CountEvents(snapshot.Time, 60, Str.StringAt6233()) > 0;
			// Weights sum to 100: 20 slow direction, 10 mid direction, 15 swing bias, 20
			// efficiency in the move's direction (full at 0.4), 15 VWAP slope (full at 0.3
			// ranges), 10 for at most one VWAP cross, and 10 for an upside break.
			double bullScore = 20 * (slowDirection > 0 ? 1 : 0) + 10 * (midDirection > 0 ? 1 : 0) + 15 * (slowBias > 0 ? 1 : 0)
				+ 20d * Clamp01(efficiency / 0.4) * (move > 0d ? 1 : 0) + 15d * Clamp01(vwapSlope / 0.3)
				+ 10 * (crosses > 1 ? 0 : 1) + 10 * (brokeAbove ? 1 : 0);
			double bearScore = 20 * (slowDirection < 0 ? 1 : 0) + 10 * (midDirection < 0 ? 1 : 0) + 15 * (slowBias < 0 ? 1 : 0)
				+ 20d * Clamp01(efficiency / 0.4) * (move < 0d ? 1 : 0) + 15d * Clamp01(-vwapSlope / 0.3)
				+ 10 * (crosses > 1 ? 0 : 1) + 10 * (brokeBelow ? 1 : 0);
			bool twoSided = CountEvents(snapshot.Time, 60, Str.StringAt6234()) + CountEvents(snapshot.Time, 60, Str.StringAt6235()) > 0
				&& CountEvents(snapshot.Time, 60, Str.StringAt6236()) + CountEvents(snapshot.Time, 60, Str.StringAt6237()) > 0;
			int retests = CountEvents(snapshot.Time, 60, Str.StringAt6224());
			// Range score rewards frequent VWAP crosses, low efficiency, recent events of both
			// kinds, retests, a flat VWAP and disagreement between the slow and mid directions.
			double rangeScore = 20d * Clamp01(crosses / 4d) + 20d * (1d - Clamp01(efficiency / 0.35)) + 15 * (twoSided ? 1 : 0)
				+ 15d * Clamp01(retests / 2d) + 15d * (1d - Clamp01(Math.Abs(vwapSlope) / 0.3))
				+ 15 * (slowDirection != 0 && midDirection == slowDirection ? 0 : 1);
			snapshot.OpenValue = Math.Round(bullScore, 1);
			snapshot.High = Math.Round(bearScore, 1);
			snapshot.HighValue = Math.Round(rangeScore, 1);
			if (standAside) {
				snapshot.Label = Str.StandAsideDecision();
				snapshot.Code = Str.StringAt6238();
				snapshot.Open = 100d;
				return;
			}
			// Both trend sides scoring 60 or more is treated as conflicting, and the result is
			// stand aside.
			if (bullScore >= 60d && bearScore >= 60d) {
				snapshot.Label = Str.StandAsideDecision();
				snapshot.Code = Str.StringAt6239();
				snapshot.Open = 100d;
				return;
			}
			double trendScore = Math.Max(bullScore, bearScore);
			string trendDecision = bullScore >= bearScore ? Str.LongDecision() : Str.ShortDecision();
			double best = Math.Max(trendScore, rangeScore);
			// When trend wins, the runner-up is the larger of the range score and the weaker trend
			// side, so a close bull/bear contest also lowers confidence.
			double second = trendScore >= rangeScore ? Math.Max(rangeScore, Math.Min(bullScore, bearScore)) : trendScore;
			Signal midSignal = Context.midAverage.LastSignal;
			int side = bullScore >= bearScore ? 1 : -1;
			bool counterSignal = midSignal != null && midSignal.Label == Str.CounterSignalLabel() && midSignal.Direction == -side && (snapshot.Time - midSignal.Time).TotalMinutes <= 30d;
			// Weak setups wait with confidence 100 − 2 × best: best 30 gives 40.
			if (best < 35d) {
				snapshot.Label = Str.WaitDecision();
				snapshot.Code = Str.StringAt6240();
				snapshot.Open = Math.Round(Math.Max(0d, 100d - 2d * best));
				return;
			}
			// A trend and range within 10 points also wait: a gap of 6 gives confidence 70.
			if (Math.Abs(trendScore - rangeScore) <= 10d) {
				snapshot.Label = Str.WaitDecision();
				snapshot.Code = Str.StringAt6241();
				snapshot.Open = Math.Round(Math.Max(0d, 100d - 5d * Math.Abs(trendScore - rangeScore)));
				return;
			}
			if (trendScore > rangeScore && counterSignal) {
				snapshot.Label = Str.WaitDecision();
				snapshot.Code = Str.StringAt6242();
				snapshot.Open = 60d;
				return;
			}
			snapshot.Label = trendScore > rangeScore ? trendDecision : Str.RangeDecision();
			snapshot.Code = Str.ScoredCode();
			// Confidence is 0.7 × best plus 0.6 × the lead: best 70 over second 40 gives 49 + 18 =
			// 67, clamped to 0–100.
			snapshot.Open = Math.Round(Math.Max(0d, Math.Min(100d, best * 0.7 + (best - second) * 0.6)));
		}

		static double BaseScore(PriceZone level) {
			string label = level.Label;
			if (label == null) return 10d;
			if (label == Str.PrevHighLabel() || label == Str.PrevLowLabel()) return 25d;
			if (label == Str.StringAt6088() || label == Str.StringAt6089()) return 23d;
			if (label == Str.OpeningRangeKind()) return 22d;
			// createdBarIndex holds the source period here, so levels from the 15-period series
			// score higher.
			if (label == Str.StringAt6213()) return level.createdBarIndex == 15 ? 22 : 16;
			if (label == Str.StringAt6219()) return level.createdBarIndex == 15 ? 22 : 15;
			if (label == Str.StringAt6204()) return 18d;
			if (label == Str.StringAt6216()) return level.createdBarIndex == 15 ? 18 : 15;
			return 10d;
		}

		static double StateScore(PriceZone level) {
			string kind = level.Kind;
			if (kind == null) return 0d;
			if (kind == Str.FreshState()) return 20d;
			if (kind == Str.StringAt6191()) return 14d;
			// Touch decay: one touch 14, two 10, three 6, and four or more 4.
			if (kind == Str.StringAt6226()) return Math.Max(4, 14 - 4 * (level.touchCount - 1));
			if (kind == Str.StringAt6225()) return 6d;
			return 0d;
		}

		/// <summary>
		/// Retired levels stay candidates for five bars so they still count as neighbours, though
		/// only open levels get a score.
		/// </summary>
		static bool IsCandidate(PriceZone level) {
			return LevelStates.IsOpenStatus(level.Kind) || level.Kind == Str.RetiredState() && !(level.reclaimCount > 5);
		}

		static string DescribeSignal(SwingAnalyzer series) {
			if (series.LastSignal == null) return Str.NoneText();
			return series.LastSignal.Label + (series.LastSignal.Direction > 0 ? Str.StringAt6093() : Str.StringAt6094());
		}

		/// <summary>
		/// Runs from Finish. It scores each candidate level, groups open levels into clusters by
		/// price, and fills the snapshot's above and below lists and its nearest strong cluster on
		/// each side.
		/// </summary>
		void ScoreLevels(Snapshot snapshot, double range) {
			double price = snapshot.Mid;
			int trend = TrendStates.ToDirection(snapshot.Label);
			List<PriceZone> candidates = levels.Values.Where(IsCandidate).OrderBy(level => level.Mid).ToList();
			// Clustering distance: with range 20 and the defaults this is max(1.0, 3.0) = 3.0
			// price units.
			double proximity = Math.Max(4d * MinZoneWidth, ZoneWidthRatio * range);
			foreach (PriceZone level in candidates) {
				int neighbors = candidates.Count(other => !ReferenceEquals(other, level)
					&& Math.Abs(other.Mid - level.Mid) <= proximity + (other.highPrice - other.lowPrice) / 2d + (level.highPrice - level.lowPrice) / 2d);
				level.troughExcursion = BaseScore(level);
				level.meanExcursion = StateScore(level);
				// Each nearby candidate adds 7, capped at 20.
				level.zoneStrength = Math.Min(20, 7 * neighbors);
				double distance = Math.Abs(level.DistanceFromZone(price)) / range;
				// Proximity term: a level 0.75 ranges away scores 15 × (1 − 0.75 / 3) = 11.25, and
				// one ProximityScale ranges or more away scores 0.
				level.ageMinutes = 15d * Math.Max(0d, 1d - distance / ProximityScale);
				level.strengthScore = Math.Min(10, 5 * level.testCount);
				bool above = level.Mid > price;
				// Levels on the side the decision points to weigh 10, the other side 2, and 5 with
				// no direction.
				level.volumeWeight = trend == 0 ? 5 : above == (trend > 0) ? 10 : 2;
				level.peakExcursion = LevelStates.IsOpenStatus(level.Kind)
					? Math.Round(level.troughExcursion + level.meanExcursion + level.zoneStrength + level.ageMinutes + level.strengthScore + level.volumeWeight, 1)
					: 0d;
			}

			List<ZoneCollection> clusters = new List<ZoneCollection>();
			ZoneCollection cluster = null;
			foreach (PriceZone level in candidates.Where(level => LevelStates.IsOpenStatus(level.Kind))) {
				// Levels are visited in ascending Mid; a new cluster starts when a level is more
				// than the proximity from the cluster's first level.
				if (cluster == null || Math.Abs(level.Mid - cluster.referencePrice) > proximity) {
					cluster = new ZoneCollection { referencePrice = level.Mid };
					clusters.Add(cluster);
				}
				cluster.Zones.Add(level);
			}
			foreach (ZoneCollection item in clusters) {
				item.Zones.Sort((left, right) => right.peakExcursion.CompareTo(left.peakExcursion));
				item.referencePrice = item.Top.Mid;
				// Cluster score is its best member plus 5 per extra member, capped at 100; the
				// reference price moves to that best member.
				item.Tolerance = Math.Min(100d, item.Top.peakExcursion + 5 * (item.Zones.Count - 1));
				item.Text = string.Join(Str.ListSeparator(), item.Zones.Select(level => level.Description).Distinct().ToArray());
			}
			foreach (ZoneCollection item in clusters.OrderByDescending(c => c.Tolerance).ThenBy(c => Math.Abs(c.referencePrice - price))) {
				// Clusters exactly at the current price go into neither list.
				if (item.referencePrice > price) snapshot.Positions.Add(item);
				else if (item.referencePrice < price) snapshot.Orders.Add(item);
			}
			// Primary and Secondary are the nearest clusters above and below scoring at least 40,
			// or null when none qualifies.
			snapshot.Primary = clusters.Where(c => c.referencePrice > price && c.Tolerance >= 40d).OrderBy(c => c.referencePrice - price).FirstOrDefault();
			snapshot.Secondary = clusters.Where(c => c.referencePrice < price && c.Tolerance >= 40d).OrderBy(c => price - c.referencePrice).FirstOrDefault();
		}

		/// <summary>
		/// True when any slow or mid zone of that direction, not in the excluded status, overlaps
		/// [low, high].
		/// </summary>
		public bool HasSignal(int direction, double low, double high) {
			foreach (SwingAnalyzer series in new[] { Context.slowAverage, Context.midAverage }) {
				foreach (Zone2 zone in series.Zones) {
					if (zone.Direction == direction && zone.Status != Str.StringAt6077() && low <= zone.Top && high >= zone.Bottom) return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Scores only fast-series zones created on this bar and not seen before, so each zone's
		/// components reflect conditions at its birth.
		/// </summary>
		void ScoreNewZones(Snapshot snapshot, double range, double atr) {
			DateTime time = snapshot.Time;
			SwingAnalyzer fast = Context.fastAverage;
			foreach (Zone2 zone in fast.Zones) {
				if (zoneScores.ContainsKey(zone.Id) || zone.Time != time) continue;
				ZoneSummary summary = new ZoneSummary { Zone = zone, zoneRank = 1 };
				int count = fast.Bars.Count;
				Bar previous = count >= 2 ? fast.Bars[count - 2] : null;
				if (previous != null && !double.IsNaN(atr) && atr > 0d) {
					double body = (previous.Close - previous.Open) * zone.Direction;
					// A previous impulse bar gives 20; otherwise the body in the zone's direction
					// scales it: a body of 0.6 ATR gives 20 × 0.5 × 0.6 = 6.
					summary.entryLevel = fast.IsImpulse(previous, zone.Direction) ? 20d : body > 0d ? 20d * Clamp01(body / atr / 1.2) * 0.6 : 0d;
				}
				Signal signal = fast.LastSignal;
				summary.stopLevel = signal != null && signal.Direction == zone.Direction && fast.LastIdx - signal.BarIndex <= 3 ? 15 : 0;
				summary.targetLevel = CountEvents(time, 15, zone.Direction > 0 ? Str.StringAt6236() : Str.StringAt6234())
					+ CountEvents(time, 15, zone.Direction > 0 ? Str.StringAt6237() : Str.StringAt6235()) > 0 ? 15 : 0;
				// Adds 15 when a slow or mid zone of the same direction lies within a quarter
				// range of this zone.
				summary.riskLevel = HasSignal(zone.Direction, zone.Bottom - 0.25 * range, zone.Top + 0.25 * range) ? 15 : 0;
				summary.isActive = snapshot.Config.Available;
				if (summary.isActive) {
					// Order-flow agreement adds up to 15, scaled by its score; a neutral reading
					// adds 5.
					summary.ratio = snapshot.Config.Bias == (zone.Direction > 0 ? Str.BullishText() : Str.BearishText())
						? 15d * snapshot.Config.Atr / 100d
						: snapshot.Config.Bias == Str.NeutralText() ? 5 : 0;
				}
				zoneScores[zone.Id] = summary;
			}
		}

		/// <summary>
		/// 75 and above, 60, 45, and below 45 map to the four grades.
		/// </summary>
		static string Grade(double score) {
			return score >= 75d ? Str.StringAt6243() : score >= 60d ? Str.GradeB() : score >= 45d ? Str.GradeC() : Str.GradeD();
		}

		/// <summary>
		/// Zero when the price is inside the zone.
		/// </summary>
		static double DistanceOutside(double price, Zone2 zone) {
			return price > zone.Top ? price - zone.Top : price < zone.Bottom ? zone.Bottom - price : 0d;
		}

		/// <summary>
		/// Runs from Finish. It totals each live fast zone's stored scores with room and freshness
		/// terms, grades it, explains why it is not flagged, and keeps at most MaxOpenSignals
		/// flagged. Slow and mid zones are then added with their own simpler score.
		/// </summary>
		void RankZones(Snapshot snapshot, double range, double atr) {
			double price = snapshot.Mid;
			SwingAnalyzer fast = Context.fastAverage;
			// Past 600 entries, summaries for zones no longer in the fast series are discarded.
			if (zoneScores.Count > 600) {
				HashSet<long> live = new HashSet<long>(fast.Zones.Select(zone => zone.Id));
				foreach (long id in zoneScores.Keys.ToList()) {
					if (!live.Contains(id)) zoneScores.Remove(id);
				}
			}

			List<ZoneSummary> ranked = new List<ZoneSummary>();
			foreach (Zone2 zone in fast.Zones) {
				ZoneSummary summary;
				if (zone.Status == Str.StringAt6077() || !zoneScores.TryGetValue(zone.Id, out summary)) continue;
				ZoneCollection target = zone.Direction > 0 ? snapshot.Primary : snapshot.Secondary;
				// Room to the next strong cluster in the zone's direction; with no such cluster it
				// counts as two ranges, which earns the full 10. Half a range of room gives 5.
				double room = target != null ? Math.Abs(target.referencePrice - (zone.Direction > 0 ? zone.Top : zone.Bottom)) : 2d * range;
				summary.tradeSize = 10d * Clamp01(room / range);
				summary.rewardLevel = zone.TouchCount == 0 ? 10 : zone.TouchCount == 1 ? 6 : zone.TouchCount == 2 ? 3 : 0;
				if (zone.Status == Str.StringAt6078()) summary.rewardLevel = 0d;
				double total = summary.entryLevel + summary.stopLevel + summary.targetLevel + summary.riskLevel + summary.rewardLevel + summary.tradeSize
					+ (summary.isActive && !double.IsNaN(summary.ratio) ? summary.ratio : 0d);
				// All components sum to at most 100 with order-flow data and 85 without, so
				// confidence is normalized: a total of 51 without it gives 60, grade B.
				double maximum = summary.isActive ? 100 : 85;
				summary.touchDistance = Math.Round(total, 1);
				summary.confidence = Math.Round(100d * total / maximum, 1);
				summary.sideLabel = Grade(summary.confidence);
				double distance = Math.Abs(DistanceOutside(price, zone)) / range;
				bool againstTrend = zone.Direction > 0 && snapshot.Source == Str.BearishText() && snapshot.Label == Str.ShortDecision()
					|| zone.Direction < 0 && snapshot.Source == Str.BullishText() && snapshot.Label == Str.LongDecision();
				summary.isFlagged = false;
				summary.stateLabel = Str.DefaultText();
				// The first matching reason wins; a zone is flagged only when no reason applies.
				if (summary.sideLabel == Str.GradeD()) summary.stateLabel = summary.entryLevel < 10d ? Str.StringAt6245() : Str.StringAt6244();
				else if (zone.TouchCount >= 2 || zone.Status == Str.StringAt6078()) summary.stateLabel = Str.ZoneUsedReason();
				else if (againstTrend && summary.targetLevel == 0d) summary.stateLabel = Str.StringAt6246();
				else if (summary.sideLabel == Str.GradeC()) summary.stateLabel = Str.StringAt6247();
				else if (summary.sideLabel == Str.GradeB() && distance > 1.5) summary.stateLabel = Str.StringAt6248();
				else if (summary.riskLevel == 0d && summary.stopLevel == 0d && summary.targetLevel == 0d) summary.stateLabel = Str.StringAt6249();
				else summary.isFlagged = true;
				ranked.Add(summary);
			}

			int flagged = 0;
			// Top-grade summaries come first, then by confidence, so extra flags are removed from
			// the weakest.
			foreach (ZoneSummary summary in ranked.OrderByDescending(s => s.sideLabel == Str.StringAt6243() ? 1 : 0).ThenByDescending(s => s.confidence)) {
				if (!summary.isFlagged) continue;
				if (flagged >= MaxOpenSignals) {
					summary.isFlagged = false;
					summary.stateLabel = Str.StringAt6250();
				} else {
					flagged++;
				}
			}
			snapshot.Trades.AddRange(ranked);

			foreach (SwingAnalyzer series in new[] { Context.slowAverage, Context.midAverage }) {
				foreach (Zone2 zone in series.Zones) {
					if (zone.Status == Str.StringAt6077()) continue;
					double distance = Math.Abs(DistanceOutside(price, zone)) / range;
					double freshness = zone.TouchCount == 0 ? 30 : zone.TouchCount == 1 ? 20 : zone.Status == Str.StringAt6078() ? 5 : 10;
					// Width term: a zone 0.8 average ranges wide or more earns the full 30.
					double width = series.AverageRange > 0d ? 30d * Clamp01((zone.Top - zone.Bottom) / series.AverageRange / 0.8) : 0d;
					ZoneSummary summary = new ZoneSummary { Zone = zone, zoneRank = series.Period };
					// Base of 40 for the 15-period series and 30 otherwise, plus freshness and
					// width; a fresh, wide slow zone reaches 100.
					summary.touchDistance = Math.Round((series.Period == 15 ? 40 : 30) + freshness + width, 1);
					summary.confidence = summary.touchDistance;
					summary.sideLabel = Grade(summary.touchDistance);
					if (series.Period == 15) {
						summary.isFlagged = zone.Status != Str.StringAt6078() || distance <= 1d;
						if (!summary.isFlagged) summary.stateLabel = Str.StringAt6251();
					} else {
						summary.isFlagged = (zone.Status == Str.FreshStatus() || zone.Status == Str.ActiveStatus()) && distance <= 2d || distance <= 0.5;
						if (!summary.isFlagged) summary.stateLabel = zone.Status == Str.StringAt6078() ? Str.ZoneUsedReason() : Str.StringAt6248();
					}
					snapshot.Trades.Add(summary);
				}
			}
		}

		/// <summary>
		/// Checks event prefixes in a fixed priority order over the last 15 or 30 minutes, then
		/// impulse bars among the last five fast bars.
		/// </summary>
		public string GetStatus(int direction, DateTime time) {
			if (CountEvents(time, 15, direction > 0 ? Str.StringAt6237() : Str.StringAt6235()) > 0) return Str.StringAt6252();
			if (CountEvents(time, 15, direction > 0 ? Str.StringAt6236() : Str.StringAt6234()) > 0) return Str.BreakoutStatus();
			if (CountEvents(time, 30, direction > 0 ? Str.StringAt6232() : Str.StringAt6233()) > 0) return Str.StringAt6185();
			if (CountEvents(time, 15, direction > 0 ? Str.StringAt6235() : Str.StringAt6237()) > 0) return Str.StringAt6253();
			int count = Context.fastAverage.Bars.Count;
			for (int index = Math.Max(0, count - 5); index < count; index++) {
				if (Context.fastAverage.IsImpulse(Context.fastAverage.Bars[index], direction)) return Str.ImpulseStatus();
			}
			return Str.NoneText();
		}

		/// <summary>
		/// True on a same-direction signal within 30 minutes on any series, recent events, or an
		/// impulse bar among the last five fast or six mid bars.
		/// </summary>
		public bool HasRecentSignal(int direction, DateTime time) {
			foreach (SwingAnalyzer series in new[] { Context.fastAverage, Context.midAverage, Context.slowAverage }) {
				Signal signal = series.LastSignal;
				if (signal != null && signal.Direction == direction && (time - signal.Time).TotalMinutes <= 30d) return true;
			}
			if (CountEvents(time, 30, direction > 0 ? Str.StringAt6236() : Str.StringAt6234())
				+ CountEvents(time, 30, direction > 0 ? Str.StringAt6237() : Str.StringAt6235()) > 0) return true;
			int count = Context.fastAverage.Bars.Count;
			for (int index = Math.Max(0, count - 5); index < count; index++) {
				if (Context.fastAverage.IsImpulse(Context.fastAverage.Bars[index], direction)) return true;
			}
			count = Context.midAverage.Bars.Count;
			for (int index = Math.Max(0, count - 6); index < count; index++) {
				if (Context.midAverage.IsImpulse(Context.midAverage.Bars[index], direction)) return true;
			}
			return false;
		}

		/// <summary>
		/// peakExcursion is set only by ScoreLevels, so the choice reflects the last Finish. Levels
		/// of the zone label must also carry the direction word in their description.
		/// </summary>
		public PriceZone FindNearestLevel(double price, int direction, double range) {
			PriceZone best = null;
			if (double.IsNaN(range) || range <= 0d) return null;
			foreach (PriceZone level in levels.Values) {
				if (!LevelStates.IsOpenStatus(level.Kind) || level.Label == Str.VwapKind() || Math.Abs(level.DistanceFromZone(price)) > 0.5 * range) continue;
				if (level.Label == Str.StringAt6219() && !level.Description.Contains(direction > 0 ? Str.UpText() : Str.DownText())) continue;
				if (best == null || level.peakExcursion > best.peakExcursion) best = level;
			}
			return best;
		}

		/// <summary>
		/// Returns the texts of the newest count events, oldest first.
		/// </summary>
		public string JoinEvents(int count) {
			return string.Join(Str.LineSeparator(), events.Skip(Math.Max(0, events.Count - count)).Select(entry => entry.Value).ToArray());
		}

		/// <summary>
		/// NaN until the first opening-range bar of the current trading date.
		/// </summary>
		public double OrHigh {
			get { return orHigh; }
		}

		public double OrLow {
			get { return orLow; }
		}

		public bool OrDone {
			get { return rangeComplete; }
		}
	}
}
