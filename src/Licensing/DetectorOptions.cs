/*
 * Groups tunable detector defaults as public mutable fields: zone width and lookback, swing,
 * breakout, trend and stop multipliers, confirmation bar count, score cutoffs and time limits.
 */
#region Using declarations
using Licensing;

#endregion
namespace Licensing {
	public sealed class DetectorOptions {
		public double ZoneWidthFactor = 0.25;
		public int ZoneLookbackBars = 20;
		public double SwingMultiplier = 1.8;
		public double BreakoutFactor = 1.3;
		public double TrendMultiplier = 2.5;
		public double PullbackFactor = 0.6;
		public double StopMultiplier = 1.5;
		public double EntryFactor = 1.3;
		public int ConfirmBars = 3;
		public double RiskReward = 4.0;
		/// <summary>
		/// The defaults order ActivationScore 55 below MinScore 60 below StrongScore 70, but
		/// nothing in the class enforces that order.
		/// </summary>
		public int MinScore = 60;
		public int ActivationScore = 55;
		public int StrongScore = 70;
		public int MinSwingCount = 2;
		public double MaxAgeMinutes = 240.0;
		public int RefreshSeconds = 900;
		public double MinRiskRatio = 2.0;
	}
}
