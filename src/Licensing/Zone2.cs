/*
 * Describes one price zone between Bottom and Top, with its kind, side, counts, strength and
 * state. It maps kinds and states to display texts taken from string resources and derives a
 * relevance score clamped to 0 to 100.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using Licensing;

#endregion
namespace Licensing {
	public sealed class Zone2 {

		public int Id;
		public VelneFenLib.Legacy.ScZoneType Kind;
		public int Side;
		public double Top;
		public double Bottom;
		public int Touches;
		public System.DateTime Created;
		public int Strength;
		public int Penalty;
		public VelneFenLib.Legacy.ScZoneState State;
		public bool IsTested;
		public bool IsActive;
		public int Score;

		public int Hits;
		public double Volume;

		/// <summary>
		/// Each penalty point costs 15 and the Debilitada state costs another 15, then the result
		/// is clamped to 0 to 100; for example, Strength 80 with Penalty 2 and Debilitada gives
		/// 80-30-15 = 35, and Strength 120 with no penalty gives 100.
		/// </summary>
		public int Relevance {
			get {
				int value = Strength - Penalty * 15 - (State == VelneFenLib.Legacy.ScZoneState.Debilitada ? 15 : 0);
				return Math.Max(0, Math.Min(100, value));
			}
		}
		public string KindLabel() {
			switch (Kind) {
			case VelneFenLib.Legacy.ScZoneType.ObAlcista:
				return Resources.StringResources.ca();
			case VelneFenLib.Legacy.ScZoneType.ObBajista:
				return Resources.StringResources.cB();
			case VelneFenLib.Legacy.ScZoneType.Demanda:
				return Resources.StringResources.cb();
			case VelneFenLib.Legacy.ScZoneType.Oferta:
				return Resources.StringResources.cC();
			case VelneFenLib.Legacy.ScZoneType.AltoVolumen:
				return Resources.StringResources.cc();
			case VelneFenLib.Legacy.ScZoneType.Rechazo:
				return Resources.StringResources.cD();
			// Kinds not listed above fall back to a label chosen by Side: zero or positive gets
			// one text, negative gets the other.
			default:
				if (Side >= 0) {
					return Resources.StringResources.cd();
				}
				return Resources.StringResources.cE();
			}
		}

		public string KindDescription() {
			switch (Kind) {
			case VelneFenLib.Legacy.ScZoneType.ObAlcista:
				return Resources.StringResources.ce();
			case VelneFenLib.Legacy.ScZoneType.ObBajista:
				return Resources.StringResources.cF();
			case VelneFenLib.Legacy.ScZoneType.Demanda:
				return Resources.StringResources.cf();
			case VelneFenLib.Legacy.ScZoneType.Oferta:
				return Resources.StringResources.cG();
			case VelneFenLib.Legacy.ScZoneType.AltoVolumen:
				return Resources.StringResources.cg();
			case VelneFenLib.Legacy.ScZoneType.Rechazo:
				return Resources.StringResources.cH();
			// Unlisted kinds share one description whatever their Side.
			default:
				return Resources.StringResources.ch();
			}
		}

		/// <summary>
		/// Static, so a state can be labelled without a zone; unlisted states get the default text.
		/// </summary>
		public static string StateLabel(VelneFenLib.Legacy.ScZoneState state) {
			switch (state) {
			case VelneFenLib.Legacy.ScZoneState.Activa:
				return Resources.StringResources.cI();
			case VelneFenLib.Legacy.ScZoneState.Testeada:
				return Resources.StringResources.ci();
			case VelneFenLib.Legacy.ScZoneState.Debilitada:
				return Resources.StringResources.cJ();
			default:
				return Resources.StringResources.cj();
			}
		}

		/// <summary>
		/// Created empty, so labels can be added without a null check.
		/// </summary>
		public List<string> Labels = new List<string>();
	}
}
