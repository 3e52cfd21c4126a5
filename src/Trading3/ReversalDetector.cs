/*
 * Tracks a counter-move setup for one Side through a small stage machine that Update advances once
 * per bar. Stage 0 waits for an opposing signal while price is stretched. Stage 1 holds the pivot
 * extreme near a named level until a rejection bar. Stage 2 waits for a close beyond a barrier
 * taken from earlier zone touches, and stage 3 waits for a retest of that barrier. The detector
 * keeps its pivot, stage and counters between calls, so one instance must see every bar in order.
 * Update returns a TradeSetup only through Confirm, and otherwise returns null with Phase and
 * Message describing progress.
 */
using System;
using System.Collections.Generic;
using Licensing;
using Resources;
using VelneFenLib;

namespace Trading3
{
	public sealed class ReversalDetector
	{
		/// <summary>
		/// A positive Side takes the branches that use Tertiary as the pivot and Secondary as the
		/// far extreme; zero or negative values take the other branches.
		/// </summary>
		public  int                      Side;
		/// <summary>
		/// 0 is idle, 1 means a pivot is held, 2 means a rejection was seen and a barrier is set,
		/// and 3 means the barrier was crossed and a retest is awaited.
		/// </summary>
		private int                      stage;
		/// <summary>
		/// Most extreme pivot price since activation; its time's ticks go into the Confirm
		/// headline.
		/// </summary>
		private double                   pivot;
		private DateTime                 pivotTime;
		/// <summary>
		/// Unlike the pivot, this counter is not restarted when the pivot extends, so MaxBars
		/// limits the whole setup from activation.
		/// </summary>
		private int                      barsSinceStart;
		private int                      stageBars;
		/// <summary>
		/// The rebound fields are read only in the mode that is neither Agresivo nor Normal.
		/// </summary>
		private bool                     reboundArmed;
		private double                   reboundHigh;
		private double                   reboundLow;
		public  MpSetupPhase             Phase;
		public  MpAnticipacion           Mode          = MpAnticipacion.Normal;
		/// <summary>
		/// Base price unit: it supplies the fallbacks slip = 8*Tolerance and spread = 4*Tolerance,
		/// the minimum body, and the breakout margin.
		/// </summary>
		public  double                   Tolerance     = 0.25;
		public  double                   StrongMove    = 1.5;
		public  double                   RetraceRatio  = 0.4;
		public  int                      MaxBars       = 45;
		/// <summary>
		/// NaN means no barrier has been computed for the current pivot.
		/// </summary>
		private double                   barrier       = double.NaN;
		/// <summary>
		/// An empty name means no reference level lies within reach of the pivot.
		/// </summary>
		private string                   levelName     = StringResources.B();
		public  string                   Message       = StringResources.B();

		public void Reset()
		{
			stage = 0; barsSinceStart = 0; barrier = double.NaN;
			levelName  = StringResources.B();
			reboundArmed = false;
			Phase   = MpSetupPhase.NoDetectado;
			Message = StringResources.B();
		}

		public TradeSetup Update(SessionContext context, int signalSide)
		{
			SlopeWindow bar = context.CurrentBar;
			// With Tolerance 0.25 and no context values, slip is 2.0 and spread is 1.0.
			double slip   = context.Slippage > 0 ? context.Slippage : 8 * Tolerance;
			double spread = context.Spread > 0 ? context.Spread : 4 * Tolerance;
			// The setup counts as opposing if the incoming signal points against Side or if a
			// ready secondary analysis has a bias against Side.
			bool opposing = signalSide == -Side
				|| (context.Momentum != null && context.Momentum.SecondaryAnalysis.IsReady && context.Momentum.SecondaryAnalysis.Bias == -Side);

			// Stretch is measured in slip units, signed against Side. Example: Side +1, Ceiling
			// 100, Poc 103 and slip 2 give (100-103)*-1/2 = 1.5, which reaches the default
			// StrongMove.
			double stretch = context.IsActive
					? (context.Ceiling - context.Poc) * -Side / slip
					: 0.0;

			bool structural;
			if (context.Structure != null && context.Structure.IsReady)
			{
				// The structure only counts when its Zone lies on the side opposite Side and its
				// DistanceBand is at least +1.
				if (Side > 0 ? context.Structure.Zone <= -1 : context.Structure.Zone >= +1)
					structural = context.Structure.DistanceBand >= +1;
				else
					structural = false;
			}
			else
				structural = false;
			bool extended = stretch >= StrongMove || structural;

			double pivotPrice = Side > 0 ? bar.Tertiary : bar.Secondary;

			if (stage == 0)
			{
				// Activation needs both conditions on the same bar; otherwise the detector stays
				// idle and returns null.
				if (!(opposing && extended))
				{
				 Phase   = MpSetupPhase.NoDetectado;
					Message = StringResources.B();
					return null;
				}
				stage          = 1;
				this.pivot     = pivotPrice;
				pivotTime      = bar.StartStamp;
				barsSinceStart = 0;
				stageBars      = 0;
				levelName      = NearestLevel(context, pivotPrice, slip);
				barrier        = double.NaN;
				reboundArmed   = false;
			}
			// These increments also run on the activation bar, so that bar counts as 1.
			barsSinceStart++;
			stageBars++;

			// A new extreme beyond the pivot restarts stage 1 from any stage and drops the barrier
			// and the rebound. The level name is replaced only when the new pivot has a level of
			// its own nearby.
			if (Side > 0 ? bar.Tertiary < this.pivot : bar.Secondary > this.pivot)
			{
				this.pivot = pivotPrice;
				pivotTime  = bar.StartStamp;
				stage      = 1;
				stageBars  = 0;
				string name = NearestLevel(context, pivotPrice, slip);
				if (name.Length > 0)
					levelName = name;
				barrier      = double.NaN;
				reboundArmed = false;
			}

			if (barsSinceStart > MaxBars)
			{
				// Reset clears the stage, and the Invalidado phase is written after it so that the
				// reset does not overwrite it.
				this.Reset();
				Phase   = MpSetupPhase.Invalidado;
				Message = StringResources.Ma() + this.SideText() + StringResources.MB();
				return null;
			}

			// The range is floored at Tolerance so that flat bars do not divide by zero.
			double body      = Math.Max(Tolerance, bar.Secondary - bar.Tertiary);
			// Position of the close measured from the pivot side: 0 at the pivot extreme and 1 at
			// the opposite one. Example: Side +1 with Tertiary 100, Secondary 102 and Quaternary
			// 101.5 gives 1.5/2 = 0.75.
			double closePos  = Side > 0 ? (bar.Quaternary - bar.Tertiary) / body : (bar.Secondary - bar.Quaternary) / body;
			double wick      = Side > 0 ? Math.Min(bar.Primary, bar.Quaternary) - bar.Tertiary : bar.Secondary - Math.Max(bar.Primary, bar.Quaternary);
			// Because && binds tighter than ||, either condition is enough: a close in the Side
			// direction at 0.6 or more, or a wick of at least 45% of the body with the close at
			// 0.5 or more.
			bool rejection   = Math.Sign(bar.Quaternary - bar.Primary) == Side && closePos >= 0.6
			                      || wick >= 0.45 * body && closePos >= 0.5;
			// This changes only whether stage 1 may advance and which message suffix is shown.
			bool allowed     = context.Floor * -Side < 0.15 || (context.Tag ?? StringResources.B()).Length > 0;

			// This pad is passed to Confirm, where it pushes Risk past the pivot.
			double stopPad   = Math.Max(2 * Tolerance, 0.25 * spread);

			switch (stage)
			{
				case 1:
					// Without a named level, stage 1 cannot advance; only a later pivot that finds
					// a level can unlock it.
					if (levelName.Length == 0)
					{
						Phase   = MpSetupPhase.Preaviso;
						Message = StringResources.Ma() + this.SideText() + StringResources.Mb();
						return null;
					}

					if (allowed && rejection)
					{
						stage     = 2;
						stageBars = 0;
						barrier   = this.FindBarrier(context);
						Phase     = MpSetupPhase.Preparando;
						Message   = StringResources.Ma() + this.SideText()
						                + StringResources.MC()
						                + levelName
						                + StringResources.Mc();
						return null;
					}
					Phase   = MpSetupPhase.Preaviso;
					Message = StringResources.Ma() + this.SideText() + StringResources.MD()
					                + levelName
					                + (allowed ? StringResources.ME() : StringResources.Md());
					return null;

				case 2:
					if (double.IsNaN(barrier))
						barrier = this.FindBarrier(context);
					// The break needs more than Tolerance beyond the barrier. Example: Side +1
					// with barrier 105 requires a close above 105.25.
					if (!double.IsNaN(barrier) && (Side > 0 ? bar.Quaternary > barrier + Tolerance : bar.Quaternary < barrier - Tolerance))
					{
						stage        = 3;
						stageBars    = 0;
						reboundArmed = false;
						// Agresivo confirms on the breakout bar itself; the other modes wait for a
						// retest in stage 3.
						if (Mode == MpAnticipacion.Agresivo)
							return this.Confirm(bar, stopPad, StringResources.Me());
						Phase   = MpSetupPhase.Preparando;
						Message = StringResources.Ma() + this.SideText()
						                + StringResources.MF();
						return null;
					}
					Phase   = MpSetupPhase.Preparando;
					Message = StringResources.Ma() + this.SideText() + StringResources.Mf()
					                + levelName + StringResources.Mc();
					return null;

				default:
					// With slip 2 and Tolerance 0.25, the result is max(0.5, 0.3) = 0.5.
					double retestPad = Math.Max(2 * Tolerance, 0.15 * slip);
					bool lost = Side > 0 ? bar.Quaternary < barrier - retestPad : bar.Quaternary > barrier + retestPad;
					// Losing the barrier drops the setup back to stage 2 with the same barrier, so
					// a fresh close beyond it is needed.
					if (lost)
					{
						stage   = 2;
						Phase   = MpSetupPhase.Preparando;
						Message = StringResources.Ma() + this.SideText()
						                 + StringResources.MG();
						return null;
					}
					// A retest means the bar's pivot-side extreme comes within retestPad of the
					// barrier.
					bool retest = Side > 0 ? bar.Tertiary <= barrier + retestPad : bar.Secondary >= barrier - retestPad;
					if (Mode == MpAnticipacion.Agresivo)
					{
						if (retest && rejection)
							return this.Confirm(bar, stopPad, StringResources.MH());
					}
					else if (Mode == MpAnticipacion.Normal)
					{
						if (retest && rejection)
							return this.Confirm(bar, stopPad, StringResources.MH());
					}
					else
					{
						// The armed check runs before arming, so the bar that arms the rebound can
						// never confirm it; a later bar must close beyond that bar's range.
						if (reboundArmed && (Side > 0 ? bar.Quaternary > reboundHigh : bar.Quaternary < reboundLow))
							return this.Confirm(bar, stopPad, StringResources.Mg());
						if (retest && rejection)
						{
							reboundArmed = true;
							reboundHigh  = bar.Secondary;
							reboundLow   = bar.Tertiary;
						}
					}

					Phase   = MpSetupPhase.Preparando;
					Message = StringResources.Ma() + this.SideText()
					                 + StringResources.Mh();
					return null;
			}
		}

		/// <summary>
		/// Entry is the confirming close, Risk is the pivot moved pad further against Side (pivot
		/// 100, Side +1, pad 1 gives 99), and StopLoss is the barrier. The headline depends only on
		/// Side and pivotTime, so it repeats for confirmations from the same pivot. Only the stage
		/// and the counter are cleared, so the next Update must meet the stage-0 conditions again.
		/// </summary>
		private TradeSetup Confirm(SlopeWindow bar, double pad,
		            string reason)
		{
			var setup = new TradeSetup
			{
				SetupKind = MpSetupKind.Reversion,
				Rank      = Side,
				Entry     = bar.Quaternary,
				Risk      = this.pivot - Side * pad,
				StopLoss  = barrier,
				Headline  = StringResources.MI() + Side + StringResources.Ba() + pivotTime.Ticks,
				Detail    = StringResources.Ma() + this.SideText() + StringResources.aM() + reason
					  + StringResources.Bt() + levelName + StringResources.aN()
			};

			Phase   = MpSetupPhase.Confirmado;
			Message = setup.Detail;
			stage   = 0; barsSinceStart = 0;
			return setup;
		}

		private string SideText()
		{
			return Side > 0 ? StringResources.Cb() : StringResources.CB();
		}

		private double FindBarrier(SessionContext context)
		{
			// Scans from the newest touch backwards and returns the latest touch that matches the
			// side (Flag == Side > 0) and is dated strictly before the current bar. If none
			// matches, it falls back to the current bar's far extreme.
			for (int k = context.Children.Count - 1; k >= 0; k--)
			{
				ZoneTouch touch = context.Children[k];
				if (touch.Flag == Side > 0 && touch.Time < context.CurrentBar.StartStamp)
					return touch.Price;
			}
			return Side > 0 ? context.CurrentBar.Secondary : context.CurrentBar.Tertiary;
		}

		private static string NearestLevel(SessionContext context, double price, double slip)
		{
			// Reach is 0.4*slip, so with slip 2 a level counts only within 0.8 of the price.
			double reach = 0.4 * slip;
			var    levels = new System.Collections.Generic.List<
				System.Collections.Generic.KeyValuePair<string, double>>();

			if (context.IsActive && context.Threshold > 0)
			{
				levels.Add(new System.Collections.Generic.KeyValuePair<string, double>(StringResources.Mi(), context.Poc - 2 * context.Threshold));
				levels.Add(new System.Collections.Generic.KeyValuePair<string, double>(StringResources.MJ(), context.Poc + 2 * context.Threshold));
				levels.Add(new System.Collections.Generic.KeyValuePair<string, double>(StringResources.Mj(), context.Poc - 3 * context.Threshold));
				levels.Add(new System.Collections.Generic.KeyValuePair<string, double>(StringResources.MK(), context.Poc + 3 * context.Threshold));
			}
			if (context.IsClosing)
				levels.Add(new System.Collections.Generic.KeyValuePair<string, double>(StringResources.hv(), context.Ask));
			if (!double.IsNaN(context.High))
				levels.Add(new System.Collections.Generic.KeyValuePair<string, double>(StringResources.Mk(), context.High));
			if (!double.IsNaN(context.Low))
				levels.Add(new System.Collections.Generic.KeyValuePair<string, double>(StringResources.ML(), context.Low));
			if (!double.IsNaN(context.Mid))
			{
				levels.Add(new System.Collections.Generic.KeyValuePair<string, double>(StringResources.Ml(), context.Mid));
				// Last is added under the same key as Mid and only when Mid is present.
				levels.Add(new System.Collections.Generic.KeyValuePair<string, double>(StringResources.Ml(), context.Last));
			}

			string nearest = StringResources.B();
			double best    = double.MaxValue;
			foreach (var kv in levels)
			{
				double gap = Math.Abs(kv.Value - price);
				// The strict < keeps the earlier candidate on ties. Example: Poc 100 and Threshold
				// 1 give 98 before 97, so for price 97.5 both gaps are 0.5 and the 98 level's name
				// is returned.
				if (gap <= reach && gap < best)
				{
					best    = gap;
					nearest = kv.Key;
				}
			}
			return nearest;
		}
	}
}
