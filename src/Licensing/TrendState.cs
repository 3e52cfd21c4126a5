using VelneFenLib;
using Resources;

namespace Licensing {
	/// <summary>
	/// Result of one TrendEngine.Update: BarIndex holds the trend direction (+1, -1 or 0), Direction
	/// the direction before the last confirmed change, Phase the phase of the cycle. Label keeps the
	/// last non-empty message, Detail only this bar's one, and Message describes a change of phase or
	/// direction (set only when IsBreakout).
	/// </summary>
	public sealed class TrendState {
		public double Momentum;
		public ZoneTouch PivotLow;
		public ZoneTouch PivotHigh;
		public ZoneTouch PivotClose;
		public int BarsSinceBreak;
		public int BarsSinceZone;
		public int Score;
		public int Rank;
		public bool IsLocked;
		public string Detail = StringResources.B();
		public string Label = StringResources.B();
		public string Message = StringResources.B();
		public string Text = StringResources.B();
		public string Tag = StringResources.B();
		public string Source = StringResources.B();
		public string Reason = StringResources.B();
		public int BarIndex;
		public ScTrendPhase Phase;
		public int Direction;
		public bool IsReversal;
		public bool HasPullback;
		public bool IsExhausted;
		public bool IsBreakout;
		public bool IsConfirmed;
		public double LowerBound = double.NaN;
		public double UpperBound = double.NaN;
		public int LastSwingIndex = -1;
		public double StopPrice = double.NaN;
		public double TargetPrice = double.NaN;
		public double EntryPrice = double.NaN;
		public int HighIndex = -1;
		public int LowIndex = -1;
	}
}
