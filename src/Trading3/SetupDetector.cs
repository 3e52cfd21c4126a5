/*
 * Follows one zone-reaction setup across calls to Detect, which must be made once per bar. Price
 * approaches the zone [zoneLow, zoneHigh] from the side given by side, enters it and consolidates
 * for a limited number of bars. The setup confirms when a bar closes back out through the edge it
 * entered by, or earlier or later depending on Anticipation. A change of side resets all state.
 * After a confirmation or a timeout, a cooldown blocks new setups until price is seen far enough
 * from the zone.
 */
using System;
using Licensing;
using Resources;
using VelneFenLib;

namespace Trading3
{
	public sealed class SetupDetector
	{
		private int  lastSide = 0;
		/// <summary>
		/// This flag is set on the first bar that reaches the zone without closing through its
		/// opposite edge by margin.
		/// </summary>
		private bool consolidating = false;
		/// <summary>
		/// Running low (side &gt; 0) or high of the consolidation; it sets the stop on
		/// confirmation.
		/// </summary>
		private double extreme;
		private bool reboundActive = false;
		private double reboundHigh;
		private double reboundLow;
		/// <summary>
		/// The cooldown is cleared only by Reset or by a bar outside the zone that is more than
		/// InvalidateRatio*unit away.
		/// </summary>
		private bool cooldown = false;
		private DateTime windowStart;

		public MpSetupPhase Phase;
		public MpAnticipacion Anticipation = MpAnticipacion.Normal;
		public double Tolerance       = 0.25;
		/// <summary>
		/// barCount becomes 0 on the entry bar, so the default of 8 allows nine consolidation bars
		/// and times out on the tenth.
		/// </summary>
		public int    MaxBars         = 8;
		public double NoticeRatio     = 0.6;
		public double InvalidateRatio = 1.0;

		public void Reset()
		{
			lastSide = 0; consolidating = false; barCount = -1; reboundActive = false; cooldown = false;
			Phase = MpSetupPhase.NoDetectado;
			Message = StringResources.B();
		}

		public TradeSetup Detect(SlopeWindow bar, int side, double zoneLow, double zoneHigh,
		            double range, double unit, double momentum,
		            bool useMomentum, string label, MpSetupKind kind)
		{
			if (side != lastSide)
			{
				this.Reset();
				lastSide = side;
			}

			// A zero side, a NaN edge or a non-positive unit means there is nothing to track on
			// this bar.
			if (side == 0 || double.IsNaN(zoneLow) || double.IsNaN(zoneHigh) || unit <= 0)
			{
				Phase = MpSetupPhase.NoDetectado;
				Message = StringResources.B();
				return null;
			}

			double span     = range > 0 ? range : 4 * Tolerance;
			// With no range and Tolerance 0.25, span is 1 and margin is max(0.5, 0.2) = 0.5.
			double margin   = Math.Max(2 * Tolerance, 0.2 * span);
			// The distance is positive while the bar's near extreme is still outside the zone.
			double distance = side > 0 ? bar.Tertiary - zoneHigh : zoneLow - bar.Secondary;

			if (!consolidating)
			{
				bool inside = side > 0 ? bar.Tertiary <= zoneHigh : bar.Secondary >= zoneLow;
				if (!inside)
				{
					// Example: with unit 2 and InvalidateRatio 1, the cooldown ends only once the
					// distance exceeds 2.
					if (distance > InvalidateRatio * unit)
						cooldown = false;
					if (cooldown)
					{
						Phase = MpSetupPhase.NoDetectado;
						Message = StringResources.B();
						return null;
					}

					bool approaching = side > 0 ? bar.Quaternary > zoneHigh : bar.Quaternary < zoneLow;
					// With unit 2 and NoticeRatio 0.6, a preaviso needs the close on the approach
					// side and a distance of at most 1.2.
					if (approaching && distance <= NoticeRatio * unit)
					{
						Phase = MpSetupPhase.Preaviso;
						Message = StringResources.lU() + label;
					}
					else
					{
					 Phase = MpSetupPhase.NoDetectado;
					 Message = StringResources.B();
					}
					return null;
				}
				// Re-entering the zone during cooldown is ignored until price has first moved far
				// enough away.
				if (cooldown)
				{
					Phase = MpSetupPhase.NoDetectado;
					Message = StringResources.B();
					return null;
				}
				bool broken = side > 0 ? bar.Quaternary < zoneLow - margin : bar.Quaternary > zoneHigh + margin;
				if (broken)
				{
				Phase = MpSetupPhase.Invalidado;
				Message = StringResources.lu() + label + StringResources.lV();
					return null;
				}
				consolidating = true;
				barCount = -1;
				this.extreme = side > 0 ? bar.Tertiary : bar.Secondary;
				reboundActive = false;
				windowStart = bar.StartStamp;
			}
			barCount++;

			this.extreme = side > 0 ? Math.Min(this.extreme, bar.Tertiary) : Math.Max(this.extreme, bar.Secondary);

			// This check runs on every consolidating bar and ends the consolidation without
			// setting a cooldown, so the zone can be tried again immediately.
			bool failed = side > 0 ? bar.Quaternary < zoneLow - margin : bar.Quaternary > zoneHigh + margin;
			if (failed)
			{
				consolidating = false;
				Phase = MpSetupPhase.Invalidado;
				Message = StringResources.lu() + label + StringResources.lV();
				return null;
			}
			if (barCount > MaxBars)
			{
				consolidating = false;
				cooldown      = true;
				Phase = MpSetupPhase.Invalidado;
				Message = StringResources.lv() + label + StringResources.lW();
				return null;
			}

			double body      = Math.Max(Tolerance, bar.Secondary - bar.Tertiary);
			double closePos  = side > 0 ? (bar.Quaternary - bar.Tertiary) / body : (bar.Secondary - bar.Quaternary) / body;
			double wick      = side > 0
			                  ? Math.Min(bar.Primary, bar.Quaternary) - bar.Tertiary
			                  : bar.Secondary - Math.Max(bar.Primary, bar.Quaternary);
			bool cleared     = side > 0 ? bar.Quaternary >= zoneHigh + Tolerance : bar.Quaternary <= zoneLow - Tolerance;
			bool momentumOk  = !useMomentum || momentum * side > 0;
			// All four conditions must hold: a close past the edge by Tolerance, a close position
			// of at least 0.6, a close in the side's direction or a 40% wick, and agreeing
			// momentum when it is used.
			bool confirmed   = cleared && closePos >= 0.6 && (Math.Sign(bar.Quaternary - bar.Primary) == side || wick >= 0.4 * body) && momentumOk;
			bool early;
			// An early entry is possible only on the entry bar, and only when that bar closes
			// inside the zone's opposite edge.
			if (barCount == 0)
			{
				if (side > 0)
					early = bar.Quaternary > zoneLow && momentumOk;
				else
					early = bar.Quaternary < zoneHigh && momentumOk;
			}
			else
			{
				early = false;
			}
			bool anticipated = early;

			string signal = null;
			if (Anticipation == MpAnticipacion.Agresivo)
			{
				if (anticipated)
					signal = StringResources.KD();
				else if (confirmed)
					signal = StringResources.Ir();
			}
			else if (Anticipation == MpAnticipacion.Normal)
			{
				if (confirmed)
					signal = StringResources.Ir();
			}
			else
			{
				// A confirmed bar only arms the rebound, and a later bar must close beyond that
				// bar's range to signal.
				if (reboundActive && (side > 0 ? bar.Quaternary > reboundHigh : bar.Quaternary < reboundLow))
					signal = StringResources.lw();
				else if (confirmed)
				{
					reboundActive = true;
					this.reboundHigh = bar.Secondary;
					this.reboundLow = bar.Tertiary;
				}
			}

			if (signal == null)
			{
				Phase = MpSetupPhase.Preparando;
				Message = reboundActive ? StringResources.lY() + label + StringResources.ly()
				               : StringResources.lX() + label + StringResources.lx();
				return null;
			}

			cooldown      = true;
			consolidating = false;
			// Example: extreme 99, zoneLow 99.5 and pad 0.5 give a long stop at 98.5.
			double pad   = Math.Max(2 * Tolerance, 0.25 * span);
			double stop  = side > 0
			                  ? Math.Min(this.extreme, zoneLow) - pad
			                  : Math.Max(this.extreme, zoneHigh) + pad;
				Phase = MpSetupPhase.Confirmado;
			Message = signal + (side > 0 ? StringResources.lz() : StringResources.lZ()) + StringResources.MA() + label;
			return new TradeSetup
			{
				SetupKind = kind,
				Rank      = side,
				Entry     = bar.Quaternary,
				Risk      = stop,
				StopLoss  = side > 0 ? zoneHigh : zoneLow,
				Headline  = kind + StringResources.Ba() + side + StringResources.Ba() + windowStart.Ticks,
				Detail    = Message
			};
		}

		private int    barCount = -1;
		public  string Message  = StringResources.B();
	}
}
