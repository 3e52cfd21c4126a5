/*
 * Builds the high and low of a daily time-of-day window from bars and, once the window ends, hands
 * them to two LevelBreakDetector instances. Update is called per bar in order. Inside bars start
 * or extend the session, the first outside bar closes it and sets the levels, and later bars run
 * both detectors, appending their messages to the caller's list. A window that held too few bars
 * is flagged incomplete and its levels are not watched.
 */
using System;
using System.Collections.Generic;
using Resources;
using VelneFenLib;

namespace Licensing {
// Time-of-day window whose high and low are watched for breaks once it has closed.
public sealed class SessionWindow
{
	public string Name;
	public System.TimeSpan StartTime;
	public System.TimeSpan EndTime;
	/// <summary>
	/// Windows crossing midnight wrap: a start of 22:00 and an end of 02:00 give -1200 minutes,
	/// plus 1440 is 240. Equal start and end give 1440.
	/// </summary>
	public int WindowMinutes {
		get {
			double minutes = (this.EndTime - StartTime).TotalMinutes;
			if (minutes <= 0) minutes += 1440;
			return (int)minutes;
		}
	}
	public bool WindowOpen;
	public bool SessionActive;
	public bool WindowClosed;
	public System.DateTime SessionOpenTime;
	public System.DateTime SessionDate;
	public bool JustStarted;
	public bool JustEnded;
	public bool IsIncomplete;
	public double windowHigh = double.NaN;
	public double windowLow = double.NaN;
	public int firstBarIndex = -1;
	public int highBarIndex = -1;
	public int lowBarIndex = -1;
	public int closeBarIndex = -1;
	public int barsInWindow;
	public readonly LevelBreakDetector UpBreakDetector = new LevelBreakDetector { Direction = 1 };
	public readonly LevelBreakDetector DownBreakDetector = new LevelBreakDetector { Direction = -1 };
	public double CompletionRatio = 0.90;

	public SessionWindow(string name, System.TimeSpan startTime, System.TimeSpan endTime, double rangeUnit) {
		Name = name;
		StartTime = startTime;
		this.EndTime = endTime;
		UpBreakDetector.LevelName = StringResources.eL() + name;
		DownBreakDetector.LevelName = StringResources.el() + name;
		UpBreakDetector.RangeUnit = rangeUnit;
		DownBreakDetector.RangeUnit = rangeUnit;
	}

	/// <summary>
	/// When the start is not before the end, the window wraps midnight, so a time matches if it is
	/// at or after the start or before the end.
	/// </summary>
	private bool IsInWindow(System.TimeSpan time) {
		if (StartTime < this.EndTime) return time >= StartTime && time < this.EndTime;
		return time >= StartTime || time < this.EndTime;
	}

	// Actualiza las ventanas y, al cerrarse una, analiza su rango.
	public void Update(int barIndex, System.DateTime barOpenTime, System.DateTime barTime, double high, double low, double close, System.Collections.Generic.List<string> messages) { this.Update(barIndex, barOpenTime, barTime, high, low, close, messages, 1); }
	public void Update(int barIndex, System.DateTime barOpenTime, System.DateTime barTime, double high, double low, double close, System.Collections.Generic.List<string> messages, int barCount) {
		JustStarted = this.JustEnded = false;
		bool inside = this.IsInWindow(barTime.TimeOfDay);
		if (inside) {
			// In a wrapping window, bars after midnight belong to the session that began the
			// previous day.
			System.DateTime date = StartTime < this.EndTime || barTime.TimeOfDay >= StartTime ? barTime.Date : barTime.Date.AddDays(-1);
			// A new session also starts when the date changes without an outside bar in between.
			if (!WindowOpen || date != SessionDate) {
				WindowOpen = true; SessionActive = true; this.WindowClosed = false; SessionDate = date;
				JustStarted = true;
				barsInWindow = barCount;
				double elapsed = (barTime.TimeOfDay - StartTime).TotalMinutes;
				if (elapsed < 0) elapsed += 1440;
				// With a 60-minute window and ratio 0.90, a first bar arriving later than about 6
				// minutes after the start marks the session incomplete.
				this.IsIncomplete = elapsed > (1 - CompletionRatio) * WindowMinutes;
				windowHigh = high; windowLow = low;
				firstBarIndex = highBarIndex = lowBarIndex = barIndex;
				SessionOpenTime = barOpenTime;
				// The detectors are cleared so that no breaks are reported while the window is
				// forming.
				UpBreakDetector.SetLevel(double.NaN); DownBreakDetector.SetLevel(double.NaN);
			} else {
				if (high > windowHigh) { windowHigh = high; highBarIndex = barIndex; }
				if (low < windowLow) { windowLow = low; lowBarIndex = barIndex; }
				barsInWindow += barCount;
			}
			return;
		}
		if (WindowOpen) {												// cierre de ventana
			WindowOpen = false; this.WindowClosed = true; this.closeBarIndex = barIndex;
			this.JustEnded = true;
			// This replaces the late-start flag with a count check: 50 counted bars in a 60-minute
			// window is below 54, so the session is incomplete.
			this.IsIncomplete = barsInWindow < CompletionRatio * WindowMinutes;
			UpBreakDetector.SetLevel(this.IsIncomplete ? double.NaN : windowHigh);
			DownBreakDetector.SetLevel(this.IsIncomplete ? double.NaN : windowLow);
		}
		// The detectors run on the closing bar itself and on every later outside bar until the
		// next session opens.
		if (this.WindowClosed && !this.IsIncomplete) {
			if (UpBreakDetector.Evaluate(barIndex, high, low, close) != ScLevelEvent.Ninguno) messages.Add(UpBreakDetector.Message);
			if (DownBreakDetector.Evaluate(barIndex, high, low, close) != ScLevelEvent.Ninguno) messages.Add(DownBreakDetector.Message);
		}
	}
}
}
