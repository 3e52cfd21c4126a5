/*
 * Turns a stream of SlopeWindow bars into entry signals through three per-bar state machines, plus
 * a StatusReport record for display text. Each tracker's Update is meant to be called once per bar
 * in order. It returns +1 or -1 and sets the out stop when its setup triggers, and otherwise
 * returns 0 with stop as NaN. BreakoutTracker and SwingTracker latch IsDone and ignore bars until
 * Reset. FibonacciEntryTracker resets itself on failure or entry, and keeps consumed level keys in
 * UsedSignals until ResetAll. The caller's filter delegate can veto a side at arming
 * (BreakoutTracker) or at entry (the others).
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using VelneFenLib;
using Licensing;
using Resources;

namespace App.Protection
{
	public sealed class StatusReport
	{
		public int RetryCount;

		/// <summary>Direction: &gt;0 = long, &lt;0 = short</summary>
		public int Side;

		public string Header = StringResources.B();

		public string Body = StringResources.B();

		public string Footer = StringResources.B();

		public string Notes = StringResources.B();

		public string Suffix = StringResources.B();

		public double Ratio = double.NaN;

		public VelneFenLib.MpSetupPhase SetupPhase;

		public string Tail = StringResources.B();

		/// <summary>
		/// Joins Header, a side label chosen by the sign of Side (the B() resource when Side is 0),
		/// and Footer, which gets a separator in front only when it is non-empty.
		/// </summary>
		public string BuildSummary()
		{
			string s = Side > 0 ? StringResources.pc() : Side < 0 ? StringResources.pC() : StringResources.B();
			return Header + s + (Footer.Length > 0 ? StringResources.hE() + Footer : StringResources.B());
		}
	}
}

namespace App.Protection
{
	/// <summary>
	/// Breakout state machine: waits for a close beyond the range, then for a retest
	/// of the broken level and a close back in the breakout direction.
	/// </summary>
	internal sealed class BreakoutTracker
	{
		public int ArmedSide;
		private int barsSinceArm;
		private bool touchedLevel;
		public bool IsDone;
		private double retestExtreme;
		public double Anchor = double.NaN;
		public string Status = StringResources.B();

		public void Reset()
		{
			ArmedSide = 0; Anchor = double.NaN; barsSinceArm = 0; touchedLevel = false; IsDone = false;
			Status = StringResources.B();
		}

		/// <summary>
		/// The unarmed phase waits for a breakout bar, and the armed phase waits up to maxBars bars
		/// for a retest and reclaim; stop is set only on the triggering bar.
		/// </summary>
		public int Update(SlopeWindow bar, double rangeHigh, double rangeLow, bool enabled, Func<int, bool> filter,
			double tolerance, double breakBuffer, int maxBars, out double stop, double stopBuffer)
		{
			stop = double.NaN;
			// Once IsDone is latched by failure, timeout or entry, every call returns 0 and leaves
			// Status unchanged until Reset.
			if (IsDone) return 0;

			if (ArmedSide == 0)
			{
				if (!enabled || double.IsNaN(rangeHigh) || double.IsNaN(rangeLow))
				{
					Status = StringResources.B();
					return 0;
				}

				// Quaternary must clear the range by breakBuffer: with rangeHigh 100 and
				// breakBuffer 0.5, a Quaternary of 100.6 arms long while 100.4 does not.
				int side = bar.Quaternary > rangeHigh + breakBuffer ? 1
					: bar.Quaternary < rangeLow - breakBuffer ? -1 : 0;
				if (side != 0)
				{
					// A vetoed side does not latch IsDone, so a later breakout bar can still arm.
					if (!filter(side))
					{
						Status = StringResources.pD();
						return 0;
					}

					ArmedSide = side;
					// The broken edge of the range becomes Anchor; the arming bar returns 0, so
					// retest checks start on the next bar.
					Anchor = side > 0 ? rangeHigh : rangeLow;
					barsSinceArm = 0;
					touchedLevel = false;
					Status = StringResources.pd();
				}
				else
				{
					Status = bar.Secondary > rangeHigh || bar.Tertiary < rangeLow ? StringResources.pE() : StringResources.fa();
				}
				return 0;
			}

			barsSinceArm++;
			// Failure is tested before the timeout and the retest: long with Anchor 100 and
			// tolerance 0.3, a Quaternary of 99.6 (below 99.7) ends the setup.
			bool failed = ArmedSide > 0 ? bar.Quaternary < Anchor - tolerance : bar.Quaternary > Anchor + tolerance;
			if (failed)
			{
				IsDone = true;
				Status = StringResources.pe();
				return 0;
			}
			// barsSinceArm is incremented before this test, so with maxBars 5 the sixth bar after
			// arming ends the setup without a chance to trigger.
			if (barsSinceArm > maxBars)
			{
				IsDone = true;
				Status = StringResources.MV();
				return 0;
			}

			bool retesting = ArmedSide > 0 ? bar.Tertiary <= Anchor + tolerance : bar.Secondary >= Anchor - tolerance;
			if (retesting)
			{
				// The first touch seeds retestExtreme from this bar, so a value left from an
				// earlier arm is not reused; later touches keep the furthest Tertiary (long) or
				// Secondary (short).
				if (!touchedLevel) retestExtreme = ArmedSide > 0 ? bar.Tertiary : bar.Secondary;
				touchedLevel = true;
				retestExtreme = ArmedSide > 0 ? System.Math.Min(retestExtreme, bar.Tertiary) : System.Math.Max(retestExtreme, bar.Secondary);
			}

			// Entry needs the retest and a Quaternary strictly beyond Anchor on the same bar;
			// tolerance is not applied here.
			if (retesting && (ArmedSide > 0 ? bar.Quaternary > Anchor : bar.Quaternary < Anchor))
			{
				IsDone = true;
				Status = StringResources.pF();
				// Stop sits beyond the further of retestExtreme and Anchor: long with Anchor 100,
				// retestExtreme 99.6 and stopBuffer 0.2 gives 99.4, while a retest that stayed
				// above 100 gives 99.8.
				stop = ArmedSide > 0 ? System.Math.Min(retestExtreme, Anchor) - stopBuffer : System.Math.Max(retestExtreme, Anchor) + stopBuffer;
				return ArmedSide;
			}

			Status = touchedLevel ? StringResources.pf() : StringResources.pd();
			return 0;
		}
	}

	/// <summary>
	/// Level tap state machine: waits for a touch of the level, then a close back beyond it,
	/// optionally followed by a break of the last swing.
	/// </summary>
	internal sealed class SwingTracker
	{
		/// <summary>
		/// Direction and RequireSwing are set by the caller; Reset leaves them and the bar limits
		/// untouched.
		/// </summary>
		public int Direction;
		public bool RequireSwing;
		public string Status = StringResources.B();
		public int MaxStageBars = 15;
		public int TimeoutBars = 20;
		private int stage;
		private double breakLevel;
		private double extreme;
		private double swingLevel;
		private int barCount;
		private DateTime startTime;
		public bool IsDone;

		public void Reset()
		{
			stage = 0; IsDone = false;
			Status = StringResources.B();
		}

		/// <summary>
		/// Stage 0 waits for the touch, stage 1 for the reclaim and stage 2 for the swing break;
		/// stage changes fall through, so one bar can advance several stages.
		/// </summary>
		public int Update(SlopeWindow bar, double level, bool enabled, Func<int, bool> filter,
			List<ZoneTouch> swings, out double stop, double stopBuffer, double swingBuffer)
		{
			stop = double.NaN;
			// A NaN level halts progress without counting a bar; after IsDone the last Status is
			// kept.
			if (IsDone || double.IsNaN(level))
			{
				if (!IsDone) Status = StringResources.B();
				return 0;
			}

			if (stage == 0)
			{
				if (!enabled)
				{
					Status = StringResources.B();
					return 0;
				}
				bool touched = Direction > 0 ? bar.Tertiary < level : bar.Secondary > level;
				if (!touched)
				{
					Status = StringResources.pG() + (Direction > 0 ? StringResources.pH() : StringResources.pg());
					return 0;
				}
				// The touch bar continues into stage 1 below, so barCount is 1 on it and it can
				// reclaim on that same bar.
				stage = 1; breakLevel = level; extreme = Direction > 0 ? bar.Tertiary : bar.Secondary;
				barCount = 0; startTime = bar.StartStamp; swingLevel = double.NaN;

				if (RequireSwing)
				{
					// Takes the newest swing whose Flag matches the long side and whose Time
					// precedes this bar; if none matches, swingLevel stays NaN and stage 2 ends
					// the setup.
					for (int i = swings.Count - 1; i >= 0; i--)
					{
						ZoneTouch swing = swings[i];
						if (swing.Flag == (Direction > 0) && swing.Time < bar.StartStamp)
						{
							swingLevel = swing.Price;
							break;
						}
					}
				}
			}

			// barCount is not reset between stages, so MaxStageBars and TimeoutBars both count
			// from the touch bar.
			barCount++;
			extreme = Direction > 0 ? System.Math.Min(extreme, bar.Tertiary) : System.Math.Max(extreme, bar.Secondary);

			if (stage == 1)
			{
				bool reclaimed = Direction > 0 ? bar.Quaternary > breakLevel : bar.Quaternary < breakLevel;
				if (reclaimed)
				{
					if (!RequireSwing)
					{
						if (filter(Direction))
						{
							IsDone = true;
							Status = StringResources.ph();
							// Long with extreme 49.5 and stopBuffer 0.25 gives 49.25; short with
							// extreme 51 gives 51.25.
							stop = extreme - Direction * stopBuffer;
							return Direction;
						}
						// A vetoed reclaim stays in stage 1 and retries on later bars until
						// barCount passes MaxStageBars.
						Status = StringResources.pI();
						if (barCount > MaxStageBars) { IsDone = true; Status = StringResources.pi(); }
						return 0;
					}
					// The reclaim bar falls through into stage 2 and can break the swing at once.
					stage = 2;
					Status = StringResources.pJ();
				}
				else
				{
					// With MaxStageBars 15, the sixteenth bar without a reclaim ends the setup.
					if (barCount > MaxStageBars) { IsDone = true; Status = StringResources.pj(); return 0; }
					Status = StringResources.pK();
					return 0;
				}
			}

			if (stage == 2)
			{
				if (Direction > 0 ? bar.Quaternary < breakLevel - stopBuffer : bar.Quaternary > breakLevel + stopBuffer)
				{
					IsDone = true; Status = StringResources.pk(); return 0;
				}
				if (double.IsNaN(swingLevel))
				{
					IsDone = true; Status = StringResources.pL(); return 0;
				}

				// A break vetoed by filter keeps waiting until barCount passes TimeoutBars.
				bool brokeSwing = Direction > 0 ? bar.Quaternary > swingLevel + swingBuffer : bar.Quaternary < swingLevel - swingBuffer;
				if (brokeSwing && filter(Direction))
				{
					IsDone = true; Status = StringResources.pl();
					stop = extreme - Direction * stopBuffer;
					return Direction;
				}
				if (barCount > TimeoutBars) { IsDone = true; Status = StringResources.pM(); return 0; }
				Status = brokeSwing ? StringResources.pN()
					: (StringResources.pm() + swingLevel.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.aN());
			}
			return 0;
		}
	}
}

namespace App.Protection
{
	/// <summary>
	/// Multi-stage setup state machine: sweep of a level, reclaim, pullback measured as
	/// a Fibonacci retracement, then a break of the pullback pivot for entry.
	/// </summary>
	public sealed class FibonacciEntryTracker
	{
		/// <summary>
		/// Set by the caller and kept by Reset; its sign also picks whether Secondary or Tertiary
		/// is read in each check.
		/// </summary>
		public int Direction;

		public int Stage;

		/// <summary>
		/// Furthest Tertiary (long) or Secondary (short) since the sweep; copied into Base on
		/// reclaim.
		/// </summary>
		public double Extreme;

		public double Base;

		public double Anchor;

		public bool DeepEnough;

		public double PullbackExtreme;

		public double RetraceDepth;

		/// <summary>
		/// Survives Reset, so each level key can start at most one setup until ResetAll.
		/// </summary>
		public readonly System.Collections.Generic.HashSet<string> UsedSignals = new System.Collections.Generic.HashSet<string>();

		public double TriggerLevel = double.NaN;

		public double Pivot = double.NaN;

		private int barsInSetup;

		/// <summary>
		/// Consecutive stage-1 bars closing beyond TriggerLevel by ReversalMultiple times atr; two
		/// in a row reset the setup.
		/// </summary>
		private int failCount;

		/// <summary>
		/// Bars since the pullback began, searched for the pivot whenever a new pullback extreme
		/// forms.
		/// </summary>
		private readonly List<SlopeWindow> pullbackBars = new List<SlopeWindow>();

		/// <summary>
		/// Minimum impulse size from Base to Anchor, in atr units, before a pullback is measured.
		/// </summary>
		public double ToleranceMultiple = 2;

		/// <summary>Reset: clears the setup state but keeps the used signal keys.</summary>
		public void Reset()
		{
			Stage = 0; Status = StringResources.B(); TriggerLevel = double.NaN;
			DeepEnough = false; pullbackBars.Clear(); Pivot = double.NaN;
			failCount = 0;
		}

		/// <summary>Full reset including the used signal keys.</summary>
		public void ResetAll()
		{
			Reset(); UsedSignals.Clear();
		}

		/// <summary>Returns the price at the given retracement of the move from base to anchor.</summary>
		public double ProjectTarget(double ratio) { return Anchor - Direction * ratio * System.Math.Abs(Anchor - Base); }

		/// <summary>Retracement of the given price relative to the move from base to anchor.</summary>
		private double RetraceRatio(double price)
		{
			double range = System.Math.Abs(Anchor - Base);
			// A zero or NaN range yields 0 instead of dividing, since NaN also fails the
			// comparison.
			if (!(range > 0)) return 0;
			// Long with Base 90 and Anchor 110: price 100 gives (110-100)*1/20 = 0.5, and
			// ProjectTarget(0.786) gives 110 - 0.786*20 = 94.28.
			return (Anchor - price) * Direction / range;
		}

		public double ReversalMultiple = 1;

		public int MaxBarsAfterBreak = 10;

		public int MaxTotalBars = 30;

		public int BarLimit = 90;
		public string Status = StringResources.B();
		public string SignalName = StringResources.B();

		/// <summary>
		/// Processes one bar. Returns the direction (+1/-1) when the setup triggers an entry, 0 otherwise.
		/// </summary>
		public int Update(SlopeWindow bar, List<System.Collections.Generic.KeyValuePair<string, double>> levels,
			Func<int, bool> filter, double atr, double tolerance, double stopBuffer, out double stop)
		{
			stop = double.NaN;
			if (this.Stage == 0)
			{
				// Levels are tried in list order; the first unused non-NaN key swept beyond
				// tolerance wins and is marked used at once, so even a failed setup consumes it.
				foreach (var level in levels)
				{
					if (!UsedSignals.Contains(level.Key) && !double.IsNaN(level.Value))
					{
						bool swept = Direction > 0 ? bar.Tertiary < level.Value - tolerance : bar.Secondary > level.Value + tolerance;
						if (swept)
						{
							UsedSignals.Add(level.Key); this.Stage = 1; TriggerLevel = level.Value; SignalName = level.Key;
							Extreme = Direction > 0 ? bar.Tertiary : bar.Secondary;
							barsInSetup = 0; failCount = 0; DeepEnough = false; pullbackBars.Clear(); this.Pivot = double.NaN;
							break;
						}
					}
				}
				if (this.Stage == 0) { Status = StringResources.B(); return 0; }
			}

			// The sweep bar falls through, so barsInSetup is 1 on it and it may reclaim on the
			// same bar.
			barsInSetup++;
			if (barsInSetup > BarLimit)
			{
				// Status is set after Reset because Reset blanks it.
				Reset(); Status = StringResources.pn() + BarLimit + StringResources.pO(); return 0;
			}

			if (this.Stage == 1)
			{
				Extreme = Direction > 0 ? System.Math.Min(Extreme, bar.Tertiary) : System.Math.Max(Extreme, bar.Secondary);
				bool reclaimed = Direction > 0 ? bar.Quaternary > TriggerLevel : bar.Quaternary < TriggerLevel;
				if (reclaimed) { this.Stage = 2; Base = Extreme; this.Anchor = Direction > 0 ? bar.Secondary : bar.Tertiary; Status = StringResources.po() + SignalName + StringResources.pP(); return 0; }
				bool failedBar = Direction > 0 ? bar.Quaternary < TriggerLevel - ReversalMultiple * atr : bar.Quaternary > TriggerLevel + ReversalMultiple * atr;
				// A bar that is not a failure clears the count, so only consecutive failures
				// reset.
				failCount = failedBar ? failCount + 1 : 0;
				if (failCount >= 2) { Reset(); Status = StringResources.pp() + SignalName + StringResources.pQ(); return 0; }
				if (barsInSetup > MaxBarsAfterBreak) { Reset(); Status = StringResources.pj(); return 0; }
				Status = StringResources.pq() + SignalName + StringResources.pR();
				return 0;
			}

			// From stage 2 on, any Quaternary beyond Base cancels the setup.
			if (Direction > 0 ? bar.Quaternary < Base : bar.Quaternary > Base) { Reset(); Status = StringResources.pr(); return 0; }

			if (this.Stage == 2)
			{
				bool extended = Direction > 0 ? bar.Secondary >= this.Anchor : bar.Tertiary <= this.Anchor;
				if (extended)
				{
					this.Anchor = Direction > 0 ? bar.Secondary : bar.Tertiary;
					// A move still under ToleranceMultiple atr after MaxTotalBars plus
					// MaxBarsAfterBreak bars (40 with defaults) is dropped.
					if (barsInSetup > this.MaxTotalBars + MaxBarsAfterBreak && System.Math.Abs(this.Anchor - Base) < ToleranceMultiple * atr) { Reset(); Status = StringResources.pS(); }
					else Status = StringResources.ps() + (System.Math.Abs(this.Anchor - Base) / atr).ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.Bx();
					return 0;
				}
				if (System.Math.Abs(this.Anchor - Base) < ToleranceMultiple * atr)
				{
					if (barsInSetup > this.MaxTotalBars + MaxBarsAfterBreak) { Reset(); Status = StringResources.pS(); return 0; }
					Status = StringResources.pT() + (System.Math.Abs(this.Anchor - Base) / atr).ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.bi() + ToleranceMultiple.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.Bx();
					return 0;
				}
				// The first bar that does not extend Anchor, once the move reaches
				// ToleranceMultiple atr, starts the pullback and is processed below in this same
				// call.
				this.Stage = 3; pullbackBars.Clear(); this.PullbackExtreme = Direction > 0 ? bar.Tertiary : bar.Secondary;
				this.RetraceDepth = RetraceRatio(this.PullbackExtreme);
			}

			// Until the pullback reaches 0.382, a bar beyond Anchor restarts measurement from the
			// new Anchor.
			if (!DeepEnough && (Direction > 0 ? bar.Secondary > this.Anchor : bar.Tertiary < this.Anchor))
			{
				this.Anchor = Direction > 0 ? bar.Secondary : bar.Tertiary;
				pullbackBars.Clear(); this.PullbackExtreme = Direction > 0 ? bar.Tertiary : bar.Secondary; this.RetraceDepth = RetraceRatio(this.PullbackExtreme);
				Status = StringResources.pt(); return 0;
			}
			pullbackBars.Add(bar);
			if (Direction > 0 ? bar.Tertiary < this.PullbackExtreme : bar.Secondary > this.PullbackExtreme)
			{
				this.PullbackExtreme = Direction > 0 ? bar.Tertiary : bar.Secondary;
				int last = pullbackBars.Count - 1;
				double pivot = double.NaN;
				// The pivot is the highest Secondary (long) or lowest Tertiary (short) among up to
				// three bars before the new extreme: with five bars these are indices 1 to 3, and
				// on the first pullback bar the loop is empty and Pivot is kept.
				for (int i = System.Math.Max(0, last - 3); i < last; i++)
				{
					double value = Direction > 0 ? pullbackBars[i].Secondary : pullbackBars[i].Tertiary;
					if (!double.IsNaN(pivot) && !(Direction > 0 ? value > pivot : value < pivot)) continue;
					pivot = value;
				}
				if (!double.IsNaN(pivot)) this.Pivot = pivot;
			}
			this.RetraceDepth = System.Math.Max(this.RetraceDepth, RetraceRatio(this.PullbackExtreme));
			// DeepEnough stays latched until Reset, so a later bounce does not undo it.
			if (this.RetraceDepth >= 0.382) DeepEnough = true;
			// With the example above, a long closing below 94.28 cancels the setup.
			if (Direction > 0 ? bar.Quaternary < ProjectTarget(0.786) : bar.Quaternary > ProjectTarget(0.786))
			{
				Reset(); Status = StringResources.pU(); return 0;
			}

			string depthLabel = this.RetraceDepth >= 0.786 ? StringResources.pW() : this.RetraceDepth >= 0.618 ? StringResources.pv() : this.RetraceDepth >= 0.5 ? StringResources.pV() : this.RetraceDepth >= 0.382 ? StringResources.pu() : StringResources.B();
			if (!DeepEnough) { Status = StringResources.pw(); return 0; }
			// Without a pivot, Anchor serves as the level to break.
			if (double.IsNaN(this.Pivot)) this.Pivot = Direction > 0 ? this.Anchor : this.Anchor;

			bool bullishBar = Direction > 0 ? bar.Quaternary > bar.Primary : bar.Quaternary < bar.Primary;
			bool brokePivot = Direction > 0 ? bar.Quaternary > this.Pivot + tolerance : bar.Quaternary < this.Pivot - tolerance;
			if (bullishBar && brokePivot)
			{
				// A vetoed entry keeps the whole state and retries on later bars.
				if (!filter(Direction)) { Status = StringResources.pX() + depthLabel + StringResources.px(); return 0; }
				// Long with PullbackExtreme 98 and stopBuffer 0.5 gives 97.5.
				stop = this.PullbackExtreme - Direction * stopBuffer;
				string status = StringResources.pY() + SignalName + StringResources.py() + depthLabel + StringResources.pZ();
				// The message is built first and assigned after Reset, since Reset blanks Status.
				Reset(); Status = status;
				return Direction;
			}
			Status = StringResources.pz() + depthLabel + StringResources.QA() + this.Pivot.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.aN();
			return 0;
		}
	}
}
