/*
 * Holds one trade plan as plain mutable fields: level reports, lists of marks, labels and signals,
 * and tracking extremes that start as NaN.
 */
using System;
using System.Collections.Generic;

namespace App.Protection
{
	/// <summary>
	/// Plan de operación: niveles, marcas, señales y extremos de seguimiento.
	/// </summary>
	public sealed class TradeSetup
	{
		public DateTime StartTime = DateTime.MinValue;
		public StatusReport EntryLevel = null, StopLevel = null, TargetLevel = null, InvalidationLevel = null;
		public bool IsEnabled = true;
		public string Notes = "";
		/// <summary>
		/// Both lists hold the Trading3 type of the same name, qualified with global:: so it is not
		/// confused with this class.
		/// </summary>
		public readonly List<global::Trading3.TradeSetup> Marks = new List<global::Trading3.TradeSetup>(), Labels = new List<global::Trading3.TradeSetup>();
		public readonly List<Signal> Signals = new List<Signal>();
		public double HighWatermark = double.NaN, LowWatermark = double.NaN, PeakValue = double.NaN, TroughValue = double.NaN, AveragePrice = double.NaN;
		public int PriorityLevel = 0, SequenceNumber = 0;
		public TimeSpan LookbackWindow = new TimeSpan(12, 0, 0);
	}
}
