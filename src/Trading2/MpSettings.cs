/*
 * Plain data holders for the scan and the panel. ScanThresholds carries default tunables and
 * ScanState per-bar fields, and neither validates anything. ZoneReport is what
 * ZoneReporter.BuildReport fills. ExportRow writes one trade as a delimited text row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;

namespace Trading2
{
	#region Ajustes de señales (MpSettings)

	/// <summary>
	/// Umbrales del escaneo de señales M5.
	/// </summary>
	public sealed class ScanThresholds {
		/// <summary>
		/// No initializer, so it starts at the enum's zero value.
		/// </summary>
		public VelneFenLib.NQ.ScInvalidationMode InvalidationMode;
		public double RetraceRatio = 0.25;
		public int MinSwingBars = 5, SwingLookback = 5;
		public double TrendStrengthMin = 3.0;
		public int ConfirmBars = 3;
		public double BreakoutMultiple = 4.0;
		public int MaxBarsBack = 20;
		public double ExtensionFactor = 1.2, StopAtrMultiple = 2.0, VolumeThreshold = 0.7;
		public bool UseVwapFilter = true;
		public double ProfitTarget = 10.0, RiskMultiple = 2.0, MaxStopPoints = 8.0;
		public int MinVolumeBars = 5, TrendLookback = 10, ExpansionBars = 5;
		public bool UseFlowFilter = true;
		public int MinTouches = 3;
		public double TrailDistance = 8.0;
		public int UpperRsi = 70, LowerRsi = 55, CooldownBars = 10, RetestWindow = 3;
		public double GapMultiple = 2.0, SessionMinutes = 60.0, MaxSpread = 80.0, VolatilityMultiple = 2.5;
		public int MinPivotDistance = 2;
		public bool AllowShorts = true;
		public double ProximityPoints = 2.0;
		/// <summary>
		/// All thresholds are public mutable fields with no range checks; callers can set any
		/// value.
		/// </summary>
		public int ReversalBars = 30, EntryBuffer = 15, SwingDepth = 10, ScanInterval = 15, WarmupBars = 15, SlopeBars = 10, RangeBars = 10,
			PullbackBars = 15, PullbackWindow = 20, TrendWindow = 30, ContextWindow = 30, OpenRangeBars = 20, ExitBars = 15, SignalWindow = 30, SignalDelay = 15;
	}

	/// <summary>
	/// Starts with HasZone and IsActive false and NaN bounds until BuildReport fills it.
	/// </summary>
	public sealed class ZoneReport {
		public bool HasZone = false, IsActive = false;
		public int ZoneKind = 0;
		/// <summary>
		/// The sign of ZoneKind picks one of two labels, and zero gives a third result.
		/// BuildReport's own texts treat zero like the negative case.
		/// </summary>
		public string DirName { get { return ZoneKind > 0 ? StringResources.bD() : (ZoneKind < 0 ? StringResources.bc() : StringResources.B()); } }
		public string Headline = StringResources.B(), Status = StringResources.B(), Detail = StringResources.B(), Advice = StringResources.B(), Note = StringResources.B(), Alert = StringResources.B(),
			WarningText = StringResources.B(), FooterText = StringResources.B();
		public double UpperBound = double.NaN, LowerBound = double.NaN;
		public string Quality = StringResources.B();
	}

	#endregion

	#region Estado del motor (ScState)

	/// <summary>Estado técnico del escaneo por barra.</summary>
	public sealed class ScanState {
		/// <summary>
		/// Apart from the lists, the pattern map and LastPivotIndex, every field starts at its
		/// type's default.
		/// </summary>
		public VelneFenLib.NQ.ScState State;
		public int BarCount, SwingIndex, ZoneStartIndex, ZoneEndIndex;
		public bool IsBullish, IsBearish, HasBreakout, HasRetest, Confirmed, Invalidated;
		public double HighWater, LowWater, PivotHigh, PivotLow, AvgVolume, VolumeRatio;
		public double EntryLevel, StopLevel, TargetLevel, TrailLevel, Support, Resistance, Momentum;
		public bool IsVwapAbove, IsVwapBelow, IsSqueezed, IsExpanding;
		public VelneFenLib.NQ.ScFlow Flow;
		public VelneFenLib.ScSlope Slope;
		public double Volatility;
		public VelneFenLib.NQ.ScVwapEvent VwapEvent;
		public VelneFenLib.NQ.ScVolClass VolumeClass;
		public int VolumeRank;
		public VelneFenLib.NQ.ScTrend Trend;
		public VelneFenLib.NQ.ScBoStage BoStage, PriorBoStage;
		public int BreakIndex, RetestIndex;
		public string StateNote;
		public System.DateTime StateTime;
		/// <summary>
		/// These series hold values as strings, not numbers.
		/// </summary>
		public System.Collections.Generic.List<string> Highs = new System.Collections.Generic.List<string>();
		public System.Collections.Generic.List<string> Lows = new System.Collections.Generic.List<string>();
		public System.Collections.Generic.List<string> Closes = new System.Collections.Generic.List<string>();
		public System.Collections.Generic.List<string> Volumes = new System.Collections.Generic.List<string>();
		/// <summary>
		/// -1 marks that no pivot has been recorded yet.
		/// </summary>
		public int LastPivotIndex = -1;
		public System.Collections.Generic.Dictionary<string, int> PatternCounts = new System.Collections.Generic.Dictionary<string, int>();
	}

	#endregion

	#region Detalles técnicos (MpDetalles)

	/// <summary>Fila de exportación de una operación en formato CSV.</summary>
	public sealed class ExportRow {
		public DateTime Date;
		public string Symbol, Timeframe, Label, EntryNote, ExitNote, Comment;
		public int Side, Quantity, Rank;
		public double EntryPrice, StopPrice, TargetPrice, Risk, Reward, RewardRatio, EntryDelta, StopDelta, TargetDelta, TargetRatio, Equity, Weight, Margin, Exposure;
		public bool IsFilled, IsClosed, IsPartial, IsLong;
		/// <summary>
		/// Not written by ToCsvRow.
		/// </summary>
		internal double Score;
		public static string Header() {
			return StringResources.bNW();
		}
		public string ToCsvRow() {
			CultureInfo culture = CultureInfo.InvariantCulture;
			// NaN becomes a resource string here. Risk, Reward, RewardRatio and the other directly
			// formatted values print "NaN" instead.
			Func<double, string> format = (double value) => double.IsNaN(value) ? StringResources.B() : value.ToString(StringResources.Bq(), culture);
			// Writes 28 fields in this fixed order, so any header must follow it. Side above zero
			// gets one label, and zero or negative the other. The delta columns are filled only
			// when IsFilled is set. Null text fields join as empty strings, and Comment has every
			// occurrence of the join separator replaced so it stays one field.
			string[] fields = new[] { Date.ToString(StringResources.BQ(), culture), Symbol, Side > 0 ? StringResources.bD() : StringResources.bc(), Timeframe,
				Label, Quantity.ToString(culture), format(EntryPrice), format(StopPrice), format(Equity), format(TargetPrice),
				Risk.ToString(StringResources.BR(), culture), Reward.ToString(StringResources.BR(), culture),
				RewardRatio.ToString(StringResources.Bq(), culture),
				IsFilled ? EntryDelta.ToString(StringResources.BR(), culture) : StringResources.B(), IsFilled ? StopDelta.ToString(StringResources.BR(), culture) : StringResources.B(),
				IsFilled ? StringResources.Br() : StringResources.BR(), format(TargetDelta), format(TargetRatio), EntryNote, ExitNote, (Comment ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()), Rank.ToString(culture), Weight.ToString(StringResources.BR(), culture), Margin.ToString(StringResources.BR(), culture), Exposure.ToString(StringResources.BR(), culture),
				IsLong ? StringResources.Br() : StringResources.BR(), IsClosed ? StringResources.Br() : StringResources.BR(), IsPartial ? StringResources.Br() : StringResources.BR() };
			return string.Join(StringResources.Bp(), fields);
		}
	}
	#endregion
}
