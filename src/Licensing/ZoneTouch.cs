using System;
using Resources;

namespace Licensing {
	/// <summary>
	/// One confirmed swing of TrendEngine: Flag is true for a swing high and false for a swing low,
	/// Strength is the running swing number and Note the structure label against the previous swing
	/// on the same side (empty for the first one).
	/// </summary>
	public sealed class ZoneTouch {
		public int Index;
		public DateTime Time;
		public double Price;
		public bool Flag;
		public int Strength;
		public string Note = StringResources.B();
	}
}
