/*
 * Plain data holder for one engine's phase, flags, counters, price levels and text, and the
 * constructor starts both price levels at NaN.
 */
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.Xml.Serialization;

using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.NinjaScript;

using Resources;

namespace Licensing
{
    public sealed class EngineState
    {
        public VelneFenLib.Legacy.ScTrendPhase Phase;

        public bool IsActive;

        public bool IsFresh;

        public bool IsReported;

        public int Rank;

        public int Direction;

        public int Streak;

        public int Score;

        public int Duration;

        public int Sequence;

        public double EntryLevel;

        public double ExitLevel;

        public string ReasonText = StringResources.B();

        public string SummaryText = StringResources.B();

        public EngineState()
		{
			// NaN rather than zero marks a level as unset, because any comparison with NaN is
			// false.
			this.EntryLevel = double.NaN;
			this.ExitLevel = double.NaN;
		}
    }
}
