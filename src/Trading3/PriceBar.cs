/*
 * Plain data record for one bar, holding its SlopeWindow, flags, range, direction, phase and swing
 * touches; it has no behavior, and Level and Price start as NaN.
 */
using System;
using System.Collections.Generic;

using Licensing;

namespace Trading3
{
	public sealed class PriceBar
	{
		public DateTime Timestamp;
		public SlopeWindow Bar;

		public bool HasData;

		public bool IsValid;

		public double High;

		public double Low;

		public bool IsConfirmed;

		public int Sequence;

		public int Direction;

		public ZoneSet Phase;

		public int Index;

		public double Level = double.NaN;

		public double Price = double.NaN;

		public List<ZoneTouch> Swings = new List<ZoneTouch>();
	}
}
