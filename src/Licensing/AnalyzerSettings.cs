using VelneFenLib;

namespace Licensing {
	/// <summary>
	/// Settings of TrendEngine. MinBodyRatio is the tick size; the buffers, the minimum swing and the
	/// drift and open-bias thresholds are counted in ticks, AtrPeriod and the bar counts in bars.
	/// The defaults are those of the indicator's standard profile.
	/// </summary>
	public sealed class AnalyzerSettings {
		public double MinBodyRatio = 0.25;
		public int MinConfirmBars = 3;
		public double ZoneWidthLimit = 20;
		public int AtrPeriod = 14;
		public bool UseTrendFilter = true;
		public double RetraceRatio = 0.75;
		public double BreakoutMultiple = 2;
		public double VolumeSpikeMultiple = 4;
		public double MinRelevance = 2;
		public int MaxLevelsPerSide = 10;
		public double MaxZoneWidth = 8;
		public int MaxZones = 3;
		public bool EnableLiquidity = true;
		public ScConfirmMode ConfirmMode = ScConfirmMode.RetestOSostenido;
		public int MinSwingBars = 3;
		public bool AllowRetest = true;
	}
}
