/*
 * Keeps setups after they fire and turns some of them into second-entry signals. Each tracked item
 * must first run away from its entry price, then pull back to within a retest buffer of it, then
 * print a bar that closes back in its direction, and finally close beyond that bar's range. Track
 * registers setups. Evaluate runs once per bar and moves every item through State 0 to 3, removing
 * items that expire or fail and returning the breakout signals of that bar. Log is cleared at each
 * Evaluate and then holds one line for each item discarded on that bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Resources;
using VelneFenLib;

namespace Trading3
{
	public sealed class TrailingTracker
	{
		public void Track(TradeSetup signal, DateTime time)
		{
			if (double.IsNaN(signal.Risk))
				return;
			// The reference price is the setup's StopLoss when one is set, which is the zone edge
			// or barrier for the detectors here; otherwise it is the entry.
			double entryPrice = !double.IsNaN(signal.StopLoss) ? signal.StopLoss : signal.Entry;
			// A setup is skipped as a duplicate when one of the same kind and side is already
			// tracked within 2*Spacing of this reference price.
			if (tracked.Exists(ope => ope.Setup == signal.SetupKind && ope.Side == signal.Rank && Math.Abs(ope.EntryPrice - entryPrice) < 2 * Spacing))
				return;
			tracked.Add(new TrackedSetup
			       {
				       Setup      = signal.SetupKind,
				       Side       = signal.Rank,
				       EntryPrice = entryPrice,
				       Extreme    = signal.Entry,
				       BestPrice  = signal.Entry,
				       EntryTime  = time,
				       Risk       = Math.Abs(signal.Entry - signal.Risk),
				       Text       = signal.Headline
				       });
		}

		private void Discard(TrackedSetup setup, string reason)
		{
			tracked.Remove(setup);
			Log.Add(SetupDescriptor.KindToText(setup.Setup) + StringResources.Bs()
			      + (setup.Side > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.lD() + reason);
		}

		public List<TradeSetup> Evaluate(SessionContext context)
		{
			var setups = new List<TradeSetup>();
			Log.Clear();

			double open    = context.CurrentBar.Primary;
			double high    = context.CurrentBar.Secondary;
			double low     = context.CurrentBar.Tertiary;
			double close   = context.CurrentBar.Quaternary;
			// The defaults give a fallback spread of 1.0, a retest of 0.25 and a riskPad of 0.5.
			double spread  = context.Spread > 0 ? context.Spread : 4d * Spacing;
			double retest  = Buffer * spread;
			double riskPad = this.Offset * Spacing;
			DateTime now   = context.CurrentTime;

			// The loop runs over a copy because Discard and the breakout branch remove items from
			// the list.
			foreach (var item in tracked.ToList())
			{
				item.Age++;
				// With the defaults, this hard cap is 60+5+5+30 = 100 bars.
				if (item.Age > MinBars + PullbackBars + HoldBars + 30)
				{
					this.Discard(item, StringResources.ld());
					continue;
				}

				int    side  = item.Side;
				double entry = item.EntryPrice;
				item.Extreme = side > 0 ? Math.Max(item.Extreme, high) : Math.Min(item.Extreme, low);

				if (item.State == 0)
				{
					// Example: spread 1, Factor 1.5 and Risk 4 require a favorable excursion of
					// max(1.5, 2) = 2.
					bool moved = (item.Extreme - entry) * side >= Math.Max(this.Factor * spread, 0.5 * item.Risk);
					if (moved)
						item.State = 1;
					else if (item.Age > MinBars)
						this.Discard(item, StringResources.lE());
					continue;
				}

				if (item.State == 1)
				{
					// The age is counted from Track, not from the move, so the retest must also
					// come within MinBars.
					if (item.Age > MinBars)
					{
						this.Discard(item, StringResources.le());
						continue;
					}
					bool touched = side > 0 ? low <= entry + retest : high >= entry - retest;
					if (!touched)
					{
						item.BestPrice = item.Extreme;
						continue;
					}
					item.BestPrice = side > 0 ? Math.Max(item.BestPrice, item.Extreme) : Math.Min(item.BestPrice, item.Extreme);
					item.LastTime  = now;
					// The touch bar seeds the stop level and then falls through to the State 2
					// checks on the same bar.
					item.StopLevel = side > 0 ? low : high;
					item.State     = 2;
					item.Hold      = 0;
				}

				if (item.State >= 2)
				{
					item.StopLevel = side > 0 ? Math.Min(item.StopLevel, low) : Math.Max(item.StopLevel, high);
					// A close more than retest past the entry, or a stop level more than 2*retest
					// past it, ends the item.
					if ((entry - close) * side > retest)
						this.Discard(item, StringResources.lF());
					else if ((entry - item.StopLevel) * side > 2 * retest)
						this.Discard(item, StringResources.lf());
					else
					{
						if ((entry - close) * side > 0)
						{
							// Pullbacks are never reset, so the second close on the wrong side of
							// the entry ends the item.
							item.Pullbacks++;
							if (item.Pullbacks >= 2)
							{
								this.Discard(item, StringResources.lG());
								continue;
							}
						}
						item.Hold++;

						if (item.State == 2)
						{
							// The turn bar must close in the side's direction and beyond the
							// entry; its high and low become the breakout levels.
							bool turned = (close - open) * side > 0 && (close - entry) * side > 0;
							if (turned)
							{
								item.State  = 3;
								item.Hold   = 0;
								item.Target = high;
								item.Limit  = low;
							}
							else if (item.Hold > PullbackBars)
								this.Discard(item, StringResources.lg());
							continue;
						}

						bool broke = side > 0 ? close > item.Target : close < item.Limit;
						if (broke)
						{
							// Example: side +1, StopLevel 99.8 and riskPad 0.5 give Risk 99.3,
							// with StopLoss at the original reference price.
							setups.Add(new TradeSetup
							       {
								       SetupKind  = item.Setup,
								       Rank       = side,
								       Entry      = close,
								       Risk       = item.StopLevel - side * riskPad,
								       StopLoss   = entry,
								       TakeProfit = double.NaN,
								       Timeframe  = StringResources.lH(),
								       Headline   = StringResources.lh() + item.Setup + StringResources.Ba() + side + StringResources.Ba() + now.Ticks,
								       Detail     = SetupDescriptor.KindToText(item.Setup) + StringResources.lI()
								          + (side > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.li()
								          + entry.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.aM() + item.LastTime.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + StringResources.lJ()
								       });
							tracked.Remove(item);
						}
						else if (item.Hold > HoldBars)
						{
							// If no breakout comes within HoldBars, the item returns to State 2
							// and needs a new turn bar.
							item.State = 2;
							item.Hold  = 0;
						}
					}
				}
			}
			return setups;
		}

		public double Spacing      = 0.25;
		public double Buffer       = 0.25;
		public double Factor       = 1.5;
		public int    MinBars      = 60;
		public int    PullbackBars = 5;
		public int    HoldBars     = 5;
		public int    Offset       = 2;
		private readonly List<TrackedSetup> tracked = new List<TrackedSetup>();
		public readonly List<string> Log = new List<string>();

		/// <summary>
		/// States: 0 waits for the move, 1 for the retest, 2 for a turn bar, and 3 for the
		/// breakout.
		/// </summary>
		private sealed class TrackedSetup
		{
			public MpSetupKind Setup;
			public int          Side;
			public int          State;
			public int          Age;
			public int          Hold;
			public int          Pullbacks;
			public double       EntryPrice, Extreme, BestPrice, Risk, StopLevel, Target, Limit;
			public DateTime     EntryTime, LastTime;
			public string       Text = StringResources.B();
		}
	}

	public sealed class SetupDescriptor
	{
		public MpSetupKind Kind;
		public int Rank;
		public MpSetupPhase Phase;
		public static string KindToText(MpSetupKind kind)
		{
			switch(kind)
			{
				case MpSetupKind.Apertura:               return StringResources.lj();
				case MpSetupKind.Apertura5:              return StringResources.lK();

				case MpSetupKind.P1: case MpSetupKind.P2: case MpSetupKind.P3:
				case MpSetupKind.P4: case MpSetupKind.P5: case MpSetupKind.P6:
				case MpSetupKind.P7: case MpSetupKind.P8: case MpSetupKind.P9:
				case MpSetupKind.P10: case MpSetupKind.P11: case MpSetupKind.P12:
				case MpSetupKind.P13: case MpSetupKind.P14: case MpSetupKind.P15:
					// P1 maps to index 1 of SlotNames, P2 to index 2, and so on.
					return global::App.Protection.SetupDetector.SlotNames[(int)kind - (int)MpSetupKind.P1 + 1];

				case MpSetupKind.RupturaEstructural:     return StringResources.lk();
				case MpSetupKind.RupturaTren:            return StringResources.lL();
				case MpSetupKind.ReaccionVwap:           return StringResources.ll();
				case MpSetupKind.ReaccionPoc:            return StringResources.lM();
				case MpSetupKind.ReaccionZona:           return StringResources.lm();
				case MpSetupKind.Reversion:              return StringResources.lN();

				case MpSetupKind.S11:                    return StringResources.ln();
				case MpSetupKind.S12:                    return StringResources.lO();
				case MpSetupKind.S11V2:                  return StringResources.lo();
				case MpSetupKind.S12V2:                  return StringResources.lP();
				case MpSetupKind.OsE1:                   return StringResources.lp();
				case MpSetupKind.OsE2:                   return StringResources.lQ();
				case MpSetupKind.OsE3A:                  return StringResources.lq();
				default:                                 return StringResources.lR();
			}
		}
		public static string PhaseToText(MpSetupPhase phase)
		{
			switch(phase)
			{
				case MpSetupPhase.Preaviso:               return StringResources.lr();
				case MpSetupPhase.Preparando:             return StringResources.lS();
				case MpSetupPhase.Confirmado:             return StringResources.ls();
				case MpSetupPhase.Ejecutando:             return StringResources.lT();
				case MpSetupPhase.Invalidado:             return StringResources.HV();
				// NoDetectado and any phase not listed above take this default text.
				default:                                  return StringResources.lt();
			}
		}
		public string Description = StringResources.B();
		public string Caption     = StringResources.B();
	}
}
