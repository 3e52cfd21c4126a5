/*
 * Watches one price level bar by bar and reports at most one ScLevelEvent per bar, with a matching
 * Message. SetLevel places a level and clears the break state. Evaluate is then called once per
 * bar, in bar-index order, and runs a two-state machine: idle until a close clears the break band,
 * then broken until a close returns inside the level. While broken it counts closes beyond, marks
 * the first retest and confirms the break. Repeats of the same non-break event within
 * RecentEventBars bars are suppressed.
 */
using Resources;
using VelneFenLib;

namespace Licensing {
	// Tracks breaks, retests, wicks and false breaks of a single price level.
	public sealed class LevelBreakDetector {
		public string LevelName;

		// parameters
		public double Level = double.NaN;
		public double BreakBandFactor = 1;		// range units beyond the level needed for a break
		public double RetestBandFactor = 4;	// range units within which a pullback counts as a retest
		/// <summary>
		/// Price size of one unit. Both bands are their factor times RangeUnit, so with the
		/// defaults a break needs a close more than 0.25 beyond the level, and a retest needs a
		/// touch within 1.0.
		/// </summary>
		public double RangeUnit = 0.25;
		public int Direction;	// +1 high, -1 low
		public int FalseBreakBars = 3;		// bars after a break in which a close back inside is a false break
		public int RecentEventBars = 10;	// bars in which the same event is not repeated
		/// <summary>
		/// Closes beyond the level, after the breaking bar, that confirm a break; with 2, the third
		/// close beyond in total confirms it.
		/// </summary>
		public int ConfirmationBars = 2;
		public string BreakMessage;
		public string ConfirmedBreakMessage;
		public ScLevelEvent CurrentEvent;
		public string Message = StringResources.B();

		/// <summary>
		/// 0 while waiting for a break, 1 from the breaking bar until a close back inside.
		/// </summary>
		private int _state;
		private int _breakBar;
		private int _closesBeyond;
		private bool _retested;
		private bool _confirmed;
		private ScLevelEvent _lastEvent;
		/// <summary>
		/// Starts far below any normal bar index so that early events are not suppressed as
		/// repeats.
		/// </summary>
		private int _lastEventBar = -1000;

		public LevelBreakDetector() { }

		/// <summary>
		/// The break state is reset so a new level starts idle even if the previous one was
		/// mid-break; the last-event memory is kept.
		/// </summary>
		public void SetLevel(double level) {
			Level = level;
			_state = 0;
			_retested = false;
			_confirmed = false;
			_closesBeyond = 0;
		}

		public ScLevelEvent Evaluate(int barIndex, double high, double low, double close) {
			CurrentEvent = ScLevelEvent.Ninguno;
			Message = StringResources.B();
			// With a NaN level the bar yields Ninguno and leaves the state untouched.
			if (double.IsNaN(Level))
				return CurrentEvent;
			double breakBand = BreakBandFactor * RangeUnit;
			double retestBand = RetestBandFactor * RangeUnit;
			bool closedBeyond = Direction > 0 ? close > Level + breakBand : close < Level - breakBand;
			bool wickBeyond = Direction > 0 ? high > Level + breakBand : low < Level - breakBand;
			// Inside is judged against the bare level, not the band, so a close between the level
			// and the band is neither inside nor beyond.
			bool closedInside = Direction > 0 ? close <= Level : close >= Level;
			ScLevelEvent levelEvent = ScLevelEvent.Ninguno;
			if (_state == 0) {
				if (closedBeyond) {
					_state = 1;
					_breakBar = barIndex;
					_retested = false;
					_confirmed = false;
					_closesBeyond = 1;
					levelEvent = ScLevelEvent.Rotura;
				} else if (wickBeyond && closedInside) {
					levelEvent = ScLevelEvent.Mecha;
				}
			} else if (closedInside) {
				// A close back inside ends the break. It is reported as FalseBreak within
				// FalseBreakBars of the breaking bar or when the break was never confirmed; a
				// confirmed break that fails later returns to idle silently.
				if (barIndex - _breakBar <= FalseBreakBars || !_confirmed)
					levelEvent = ScLevelEvent.FalseBreak;
				_state = 0;
			} else {
				if (closedBeyond)
					_closesBeyond++;
				// The breaking bar cannot count as its own retest. For a high level of 100 with a
				// retest band of 1.0, a later low at or below 101 counts.
				bool touched = barIndex > _breakBar && (Direction > 0 ? low <= Level + retestBand : high >= Level - retestBand);
				if (!_retested && touched) {
					_retested = true;
					levelEvent = ScLevelEvent.Retest;
				}
				// If a Retest fired on this same bar, it keeps the event and the confirmation is
				// recorded without its own event.
				if (!_confirmed && (_closesBeyond >= ConfirmationBars + 1 || _retested && closedBeyond)) {
					_confirmed = true;
					if (levelEvent == ScLevelEvent.Ninguno)
						levelEvent = ScLevelEvent.RoturaConfirmada;
				}
			}
			// Rotura and RoturaConfirmada always pass; other events equal to the last reported one
			// within RecentEventBars bars are dropped.
			if (levelEvent != ScLevelEvent.Ninguno && levelEvent != ScLevelEvent.Rotura && levelEvent != ScLevelEvent.RoturaConfirmada
				&& barIndex - _lastEventBar < RecentEventBars && levelEvent == _lastEvent)
				levelEvent = ScLevelEvent.Ninguno;
			if (levelEvent != ScLevelEvent.Ninguno) {
				_lastEventBar = barIndex;
				_lastEvent = levelEvent;
			}
			CurrentEvent = levelEvent;
			string side = Direction > 0 ? StringResources.eI() : StringResources.eh();
			switch (levelEvent) {
			case ScLevelEvent.Mecha:
				Message = StringResources.ei() + LevelName;
				break;
			case ScLevelEvent.Rotura:
				// A set BreakMessage replaces the default text and the level name, but the side
				// prefix is kept.
				Message = side + (BreakMessage ?? StringResources.eJ() + LevelName);
				break;
			case ScLevelEvent.RoturaConfirmada:
				Message = side + (ConfirmedBreakMessage ?? StringResources.ej() + LevelName);
				break;
			case ScLevelEvent.FalseBreak:
				Message = StringResources.eK() + LevelName;
				break;
			case ScLevelEvent.Retest:
				Message = StringResources.ek() + LevelName;
				break;
			}
			return levelEvent;
		}
	}
}
