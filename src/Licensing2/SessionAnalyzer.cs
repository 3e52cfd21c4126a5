/*
 * Turns a stream of closed price bars into per-session high and low levels, running RSI and ATR
 * values, reversal signals at those levels and delta-based move readings, then publishes a
 * snapshot for drawing. ProcessBar is the entry point, and AddBar forwards to it. ProcessBar
 * updates the indicators, advances the arm and confirm state of finished sessions, extends the
 * current session's range, trims history, runs DetectMoves and ends with PublishFrame.
 * StoreRsiSample takes per-minute samples under rsiLock, and GetSyntheticDelta sums them per bar
 * for DetectMoves. Bars must arrive in increasing time, and apart from the sample dictionary and
 * the published frame, fields are read and written without a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using App.Protection;
using Resources;
namespace Licensing2
{
	public sealed class SessionAnalyzer
	{
		private readonly List<SessionRecord> records = new List<SessionRecord>();

		/// <summary>
		/// Session 0 runs from 18:00 to 03:00 and wraps past midnight, session 1 runs from 03:00 to
		/// 09:30 and session 2 from 09:30 to 16:00; bars between 16:00 and 18:00 fall in no
		/// session.
		/// </summary>
		public readonly TimeSpan[] SessionStarts = new TimeSpan[]
		{
			new TimeSpan(18, 00, 0),
			new TimeSpan(3, 00, 0),
			new TimeSpan(9, 30, 0)
		};

		public readonly TimeSpan[] SessionEnds = new TimeSpan[]
		{
			new TimeSpan(3, 00, 0),
			new TimeSpan(9, 30, 0),
			new TimeSpan(16, 00, 0)
		};

		/// <summary>
		/// ProcessBar falls back to 0.25 when this is zero or negative, but FindNearbyLevel
		/// multiplies the raw value.
		/// </summary>
		public double TickSize = 0.25;

		public int MaxRecordAgeDays = 3;

		/// <summary>
		/// Used as a count of ticks, not bars: a level is probed only when a bar reaches
		/// ConfirmationBars × tick beyond it.
		/// </summary>
		public int ConfirmationBars = 2;

		/// <summary>
		/// Number of bars after the arming bar that must stay within one tick of the armed extreme
		/// before a signal is recorded; values below 1 act as 1.
		/// </summary>
		public int RequiredConfirmations = 3;

		public int RsiPeriod = 14;

		/// <summary>
		/// Minimum share of the bar's range that must be given back from the probe extreme for a
		/// probe bar to arm a level.
		/// </summary>
		public double MinRetraceRatio = 0.35;

		public double BuyThreshold = 70.0;

		public double SellThreshold = 30.0;

		// Estado incremental para barras cerradas.
		private DateTime lastBarTime = DateTime.MinValue;

		// Instantánea de solo lectura para el render. El cálculo publica una copia
		// completa al confirmar una barra nueva; el lector solo toma la referencia
		// `volatile`.
		public ChartDataHub Frame
		{
			get
			{
				return frame;
			}
		}

		/// <summary>
		/// Starts as the shared ChartDataHub.Instance until the first PublishFrame replaces it.
		/// </summary>
		private volatile ChartDataHub frame = ChartDataHub.Instance;

		/// <summary>
		/// Rolling window of recent bars used by DetectMoves; it is capped in ProcessBar.
		/// </summary>
		private readonly List<PriceBar> bars = new List<PriceBar>();

		private readonly List<ReadingRecord> readings = new List<ReadingRecord>();

		public int LevelWindow = 30;

		public int SwingBars = 2;

		public int CooldownBars = 5;

		public double MoveThresholdFactor = 1.5;

		public double MinMoveRatio = 0.15;

		public double RangeFactor = 0.15;

		private double rsi = double.NaN;

		private double avgGain;

		private double avgLoss;

		private double lastClose = double.NaN;

		/// <summary>
		/// Exponential ATR with a fixed 1/14 factor, seeded by the first true range.
		/// </summary>
		private double atr = double.NaN;

		private DateTime lastLowSignalTime = DateTime.MinValue;

		private DateTime lastHighSignalTime = DateTime.MinValue;

		public static readonly string[] sessionNames = new string[]
		{
			StringResources.kO(),
			StringResources.ko(),
			StringResources.kP()
		};

		private int rsiBarCount;

		private readonly object rsiLock = new object();
		/// <summary>
		/// Keyed by minute timestamp; each array holds the value, the weight, and a presence flag
		/// (1 when the RSI value was supplied, 0 when it was not).
		/// </summary>
		private readonly Dictionary<DateTime, double[]> rsiSamples = new Dictionary<DateTime, double[]>();
		/// <summary>
		/// When the dictionary grows past this cap, every sample is dropped at once, so deltas read
		/// NaN until the minutes are stored again.
		/// </summary>
		private const int RsiSampleCap = 6000;

		public double Rsi
		{
			get
			{
				return this.rsi;
			}
		}

		/// <summary>
		/// Expects "HH:mm-HH:mm"-style text in the resource format. Bad text, equal start and end,
		/// or an index outside 0..2 (the throw is swallowed) all leave the windows unchanged.
		/// </summary>
		public void SetSessionWindow(int index, string window)
		{
			try
			{
				string[] parts = (window ?? StringResources.B()).Replace(StringResources.Bs(), StringResources.B()).Split(new char[] { '-' });
				if (parts.Length != 2)
				{
					return;
				}
				TimeSpan start;
				TimeSpan end;
				if (!TimeSpan.TryParseExact(parts[0], StringResources.kz(), CultureInfo.InvariantCulture, out start) || !TimeSpan.TryParseExact(parts[1], StringResources.kz(), CultureInfo.InvariantCulture, out end))
				{
					return;
				}
				// An equal start and end would make InWindow match no time at all.
				if (start == end)
				{
					return;
				}
				this.SessionStarts[index] = start;
				this.SessionEnds[index] = end;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Times at or after 18:00 count toward the next calendar day: Monday 19:00 maps to
		/// Tuesday, and Monday 17:59 stays Monday.
		/// </summary>
		public static DateTime ToTradingDay(DateTime time)
		{
			if (!(time.TimeOfDay >= new TimeSpan(18, 0, 0)))
			{
				return time.Date;
			}
			return time.Date.AddDays(1.0);
		}

		/// <summary>
		/// When start is after end, the window wraps midnight. With 18:00–03:00, 01:00 is inside
		/// and 17:00 is outside. The end is always exclusive.
		/// </summary>
		private static bool InWindow(TimeSpan time, TimeSpan start, TimeSpan end)
		{
			if (!(start <= end))
			{
				return time >= start || time < end;
			}
			return time >= start && time < end;
		}

		/// <summary>
		/// Sessions are tested in order 0..2, so if edited windows overlap, the lower index wins;
		/// -1 means the time lies in no window.
		/// </summary>
		public int GetSessionIndex(DateTime time)
		{
			TimeSpan timeOfDay = time.TimeOfDay;
			for (int i = 0; i < 3; i++)
			{
				if (InWindow(timeOfDay, this.SessionStarts[i], this.SessionEnds[i]))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// A start at or after 18:00 belongs to the evening before the trading day. For trading day
		/// Tuesday, 18:00 becomes Monday 18:00.
		/// </summary>
		private DateTime GetSessionStart(DateTime tradeDate, int sessionIndex)
		{
			return (this.SessionStarts[sessionIndex] >= new TimeSpan(18, 0, 0) ? tradeDate.AddDays(-1.0) : tradeDate).Add(this.SessionStarts[sessionIndex]);
		}

		/// <summary>
		/// The end is placed on the start's date and pushed a day forward when it is not after the
		/// start: Monday 18:00 with an 03:00 end gives Tuesday 03:00.
		/// </summary>
		private DateTime GetSessionEnd(DateTime tradeDate, int sessionIndex)
		{
			DateTime start = this.GetSessionStart(tradeDate, sessionIndex);
			DateTime end = start.Date.Add(this.SessionEnds[sessionIndex]);
			if (end <= start)
			{
				end = end.AddDays(1.0);
			}
			return end;
		}

		/// <summary>
		/// Storing the same minute again replaces the earlier sample. A sample without RSI still
		/// counts as present in the dictionary, but its flag is 0, so GetSyntheticDelta rejects
		/// that minute.
		/// </summary>
		public void StoreRsiSample(DateTime time, bool hasRsi, double value, double weight)
		{
			bool flag = false;
			object lockObject = this.rsiLock;
			try
			{
				Monitor.Enter(lockObject = this.rsiLock, ref flag);
				this.rsiSamples[time] = new double[]
				{
					hasRsi ? value : double.NaN,
					hasRsi ? weight : 0.0,
					hasRsi ? 1.0 : 0.0
				};
				if (this.rsiSamples.Count > RsiSampleCap)
				{
					this.rsiSamples.Clear();
				}
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(lockObject);
				}
			}
		}

		/// <summary>
		/// Sums the samples for every minute the bar spans, counting back from its time stamp. A
		/// 5-minute bar at 10:05 needs 10:05, 10:04, 10:03, 10:02 and 10:01. A single missing or
		/// flag-0 minute makes the whole bar NaN.
		/// </summary>
		private double GetSyntheticDelta(PriceBar bar, out double weight)
		{
			weight = 0.0;
			double result = 0.0;
			int minutes = Math.Max(1, bar.PeriodMinutes);
			bool flag = false;
			object lockObject = this.rsiLock;
			try
			{
				Monitor.Enter(lockObject = this.rsiLock, ref flag);
				for (int i = 0; i < minutes; i++)
				{
					double[] sample;
					if (!this.rsiSamples.TryGetValue(bar.Time.AddMinutes(-(double)i), out sample) || sample[2] < 1.0)
					{
						return double.NaN;
					}
					result += sample[0];
					weight += sample[1];
				}
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(lockObject);
				}
			}
			return result;
		}

		/// <summary>
		/// Without an open, the retrace tests fall back to the close alone, and the bar's value is
		/// stored as NaN.
		/// </summary>
		public void AddBar(DateTime time, double high, double low, double close, int periodMinutes)
		{
			this.ProcessBar(time, double.NaN, high, low, close, double.NaN, periodMinutes);
		}

		public void ProcessBar(DateTime time, double open, double high, double low, double close, double value, int periodMinutes)
		{
			// Out-of-order or repeated time stamps are dropped. lastBarTime advances before the
			// close is checked, so a bar with a NaN close still blocks later bars with the same
			// time.
			if (time <= this.lastBarTime || double.IsNaN(high) || double.IsNaN(low))
			{
				return;
			}
			this.lastBarTime = time;
			// The time stamp marks the bar's end; subtracting its period gives the bar's opening
			// minute, which decides its session and trading day. A 5-minute bar stamped 18:05
			// yields 18:00, which is session 0 of the next trading day.
			DateTime closedTime = time.AddMinutes(-Math.Max(1, periodMinutes));
			double tick = this.TickSize > 0.0 ? this.TickSize : 0.25;
			if (!double.IsNaN(this.lastClose) && !double.IsNaN(close))
			{
				double change = close - this.lastClose;
				double gain = Math.Max(0.0, change);
				double loss = Math.Max(0.0, -change);
				// Wilder RSI. For the first `period` changes, gains and losses are added as
				// gain/period to build a simple average; after that, each new value is blended in
				// with weight 1/period. With period 14, the first RSI appears on the 15th close.
				int period = Math.Max(2, this.RsiPeriod);
				if (this.rsiBarCount < period)
				{
					this.avgGain += gain / (double)period;
					this.avgLoss += loss / (double)period;
					this.rsiBarCount++;
				}
				else
				{
					this.avgGain = (this.avgGain * (double)(period - 1) + gain) / (double)period;
					this.avgLoss = (this.avgLoss * (double)(period - 1) + loss) / (double)period;
				}
				if (this.rsiBarCount >= period)
				{
					// With no average loss, RSI is 100 when there were gains and 50 on a flat
					// series, which avoids dividing by zero.
					this.rsi = ((this.avgLoss > 0.0) ? (100.0 - 100.0 / (1.0 + this.avgGain / this.avgLoss)) : ((this.avgGain <= 0.0) ? 50.0 : 100.0));
				}
			}
			// This must run before lastClose is updated, because the true range compares against
			// the previous close.
			double trueRange = double.IsNaN(this.lastClose) ? (high - low) : Math.Max(high - low, Math.Max(Math.Abs(high - this.lastClose), Math.Abs(low - this.lastClose)));
			this.atr = (double.IsNaN(this.atr) ? trueRange : (this.atr + (trueRange - this.atr) / 14.0));
			if (!double.IsNaN(close))
			{
				this.lastClose = close;
			}
			bool hasOpen = !double.IsNaN(open);
			// IsActive is set once the session's end has passed, and it is never cleared. Only
			// finished sessions are watched for probes below and offered as levels by
			// FindNearbyLevel.
			foreach (SessionRecord record in this.records)
			{
				if (!record.IsActive && closedTime >= record.SessionEnd)
				{
					record.IsActive = true;
				}
			}
			// A finished level is watched for two days after its session ends. The high and low
			// sides run the same arm, confirm and break cycle, mirrored.
			foreach (SessionRecord record in this.records)
			{
				if (record.IsActive && !double.IsNaN(record.High) && closedTime <= record.SessionEnd.AddDays(2.0))
				{
					if (record.HighSignalTime == DateTime.MinValue && !record.HighBroken)
					{
						// While armed, a close beyond the level breaks it for good. A new extreme
						// more than one tick past the armed price disarms it. Any other bar adds
						// one confirmation. The signal keeps the arming bar's time and RSI, not
						// the confirming bar's.
						if (record.HighArmTime != DateTime.MinValue)
						{
							if (close > record.High)
							{
								record.HighBroken = true;
								record.HighArmTime = DateTime.MinValue;
							}
							else if (high > record.ArmedHighPrice + tick)
							{
								record.HighArmTime = DateTime.MinValue;
							}
							else
							{
								record.HighConfirmCount++;
								if (record.HighConfirmCount >= Math.Max(1, this.RequiredConfirmations))
								{
									record.HighSignalTime = record.HighArmTime;
									record.HighSignalRsi = record.HighArmRsi;
									this.BuildNote(record, true);
									record.HighArmTime = DateTime.MinValue;
								}
							}
						}
						// This runs after the block above, so a bar that just disarmed the level
						// can re-arm it at once, while the arming bar itself is not counted as a
						// confirmation.
						if (record.HighArmTime == DateTime.MinValue && record.HighSignalTime == DateTime.MinValue && !record.HighBroken && high >= record.High + (double)Math.Max(1, this.ConfirmationBars) * tick)
						{
							// A close exactly at the level neither breaks nor arms it.
							if (close >= record.High)
							{
								if (close > record.High)
								{
									record.HighBroken = true;
								}
							}
							else
							{
								double range = high - low;
								// Example with the level at 100 and a 0.25 tick: a bar with high
								// 101, low 99, close 99.8 and no open has a retrace of 1.2 over a
								// range of 2, giving 0.6 ≥ 0.35, so the level arms at 101.
								double retrace = high - (hasOpen ? Math.Max(open, close) : close);
								if (range > 0.0 && retrace / range >= this.MinRetraceRatio)
								{
									record.HighArmTime = time;
									record.HighConfirmCount = 0;
									record.ArmedHighPrice = high;
									record.HighArmRsi = this.rsi;
								}
							}
						}
					}
					if (record.LowSignalTime == DateTime.MinValue && !record.LowBroken)
					{
						if (record.LowArmTime != DateTime.MinValue)
						{
							if (close < record.Low)
							{
								record.LowBroken = true;
								record.LowArmTime = DateTime.MinValue;
							}
							else if (low < record.ArmedLowPrice - tick)
							{
								record.LowArmTime = DateTime.MinValue;
							}
							else
							{
								record.LowConfirmCount++;
								if (record.LowConfirmCount >= Math.Max(1, this.RequiredConfirmations))
								{
									record.LowSignalTime = record.LowArmTime;
									record.LowSignalRsi = record.LowArmRsi;
									this.BuildNote(record, false);
									record.LowArmTime = DateTime.MinValue;
								}
							}
						}
						if (record.LowArmTime == DateTime.MinValue && record.LowSignalTime == DateTime.MinValue && !record.LowBroken && low <= record.Low - (double)Math.Max(1, this.ConfirmationBars) * tick)
						{
							if (close <= record.Low)
							{
								if (close < record.Low)
								{
									record.LowBroken = true;
								}
							}
							else
							{
								double range = high - low;
								double retrace = (hasOpen ? Math.Min(open, close) : close) - low;
								if (range > 0.0 && retrace / range >= this.MinRetraceRatio)
								{
									record.LowArmTime = time;
									record.LowConfirmCount = 0;
									record.ArmedLowPrice = low;
									record.LowArmRsi = this.rsi;
								}
							}
						}
					}
				}
			}
			// The current session's range is extended only after the older levels were tested, so
			// a bar never probes its own session's level.
			int sessionIndex = this.GetSessionIndex(closedTime);
			DateTime tradeDate = ToTradingDay(closedTime);
			if (sessionIndex >= 0)
			{
				SessionRecord current = this.records.Find(r => r.Date == tradeDate && r.SessionIndex == sessionIndex);
				if (current == null)
				{
					current = new SessionRecord();
					current.Date = tradeDate;
					current.SessionIndex = sessionIndex;
					current.SessionStart = this.GetSessionStart(tradeDate, sessionIndex);
					current.SessionEnd = this.GetSessionEnd(tradeDate, sessionIndex);
					this.records.Add(current);
				}
				// HighRsi and LowRsi keep the RSI at the moment the extreme was set, and BuildNote
				// compares against them for divergence.
				if (double.IsNaN(current.High) || high > current.High)
				{
					current.High = high;
					current.HighTime = time;
					current.HighRsi = this.rsi;
				}
				if (double.IsNaN(current.Low) || low < current.Low)
				{
					current.Low = low;
					current.LowTime = time;
					current.LowRsi = this.rsi;
				}
			}
			// Records are kept MaxRecordAgeDays plus 4 trading days (7 by default), longer than
			// PublishFrame shows them.
			this.records.RemoveAll(r => (tradeDate - r.Date).TotalDays > this.MaxRecordAgeDays + 4);
			this.bars.Add(new PriceBar
			{
				Time = time,
				Open = open,
				High = high,
				Low = low,
				Close = close,
				Value = value,
				PeriodMinutes = Math.Max(1, periodMinutes)
			});
			// With the defaults, the window is max(60, 30 + 25) = 60 bars, which covers the 20-bar
			// lookback, the level window and the swing bars in DetectMoves.
			if (this.bars.Count > Math.Max(60, this.LevelWindow + 25))
			{
				this.bars.RemoveAt(0);
			}
			// A failure in move detection is swallowed so that pruning and publishing still run
			// for this bar.
			try
			{
				this.DetectMoves(tick);
			}
			catch
			{
			}
			this.readings.RemoveAll(r => (tradeDate - ToTradingDay(r.Timestamp)).TotalDays > this.MaxRecordAgeDays);
			this.PublishFrame(tradeDate, time);
		}

		/// <summary>
		/// Builds the text shown beside a confirmed signal. It compares the RSI at the signal with
		/// both the thresholds and the RSI at the level's own extreme.
		/// </summary>
		private void BuildNote(SessionRecord record, bool isHigh)
		{
			double num = isHigh ? record.HighSignalRsi : record.LowSignalRsi;
			double num2 = isHigh ? record.HighRsi : record.LowRsi;
			List<string> list = new List<string>();
			bool flag = !double.IsNaN(num) && (isHigh ? (num >= this.BuyThreshold) : (num <= this.SellThreshold));
			// Divergence needs more than one RSI point of gap. Example: a high made at RSI 72 and
			// a signal at RSI 68 counts, while a signal at RSI 71.5 does not.
			bool flag2 = !double.IsNaN(num) && !double.IsNaN(num2) && (isHigh ? (num < num2 - 1.0) : (num > num2 + 1.0));
			if (flag)
			{
				list.Add(StringResources.we() + num.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + (isHigh ? StringResources.wf() : StringResources.wF()));
			}
			if (flag2)
			{
				list.Add(StringResources.wG() + num2.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ee() + num.ToString(StringResources.BR(), CultureInfo.InvariantCulture));
			}
			if (!flag && !flag2 && !double.IsNaN(num))
			{
				list.Add(StringResources.we() + num.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.wg());
			}
			if (double.IsNaN(num))
			{
				list.Add(StringResources.wH());
			}
			// The note flag is set only for the extreme or divergence cases; the neutral and
			// missing-RSI texts are stored without it.
			if (isHigh)
			{
				record.HasHighNote = (flag || flag2);
				record.HighNote = string.Join(StringResources.a(), list.ToArray());
				return;
			}
			record.HasLowNote = (flag || flag2);
			record.LowNote = string.Join(StringResources.a(), list.ToArray());
		}

		/// <summary>
		/// Evaluates the bar SwingBars positions from the end, so the bars after it act as
		/// confirmation. It looks for a bar whose summed delta is large compared with recent bars
		/// and that sits at a known level, then records one reading with Count 1 for a low or -1
		/// for a high.
		/// </summary>
		private void DetectMoves(double tick)
		{
			int count = this.bars.Count;
			int swing = Math.Max(1, this.SwingBars);
			// Index 21 is the minimum, so the 20-bar lookback below has bars to read.
			int index = count - 1 - swing;
			if (index < 21)
			{
				return;
			}
			PriceBar bar = this.bars[index];
			double weight;
			double delta = this.GetSyntheticDelta(bar, out weight);
			if (double.IsNaN(delta) || weight <= 0.0)
			{
				return;
			}
			double total = 0.0;
			int samples = 0;
			// The baseline is the mean absolute delta of up to 20 earlier bars that have complete
			// samples, and at least 10 of them must be present.
			for (int i = index - 1; i >= 0 && i >= index - 20; i--)
			{
				double ignored;
				double previous = this.GetSyntheticDelta(this.bars[i], out ignored);
				if (!double.IsNaN(previous))
				{
					total += Math.Abs(previous);
					samples++;
				}
			}
			if (samples < 10)
			{
				return;
			}
			double average = total / (double)samples;
			if (average <= 0.0)
			{
				return;
			}
			double range = bar.High - bar.Low;
			if (range <= 0.0)
			{
				return;
			}
			// Example: with an ATR of 4 and a 0.25 tick, the tolerance is max(0.5, 0.15 × 4) =
			// 0.6.
			double tolerance = Math.Max(2.0 * tick, double.IsNaN(this.atr) ? 0.0 : (this.RangeFactor * this.atr));
			double priorLow = double.MaxValue;
			double priorHigh = double.MinValue;
			// Prior extremes span at most max(5, LevelWindow) bars before the candidate, excluding
			// the candidate itself.
			for (int j = Math.Max(0, index - Math.Max(5, this.LevelWindow)); j < index; j++)
			{
				priorLow = Math.Min(priorLow, this.bars[j].Low);
				priorHigh = Math.Max(priorHigh, this.bars[j].High);
			}
			double laterLow = double.MaxValue;
			double laterHigh = double.MinValue;
			// Later extremes use closes only, taken from the confirmation bars after the
			// candidate.
			for (int k = index + 1; k < count; k++)
			{
				laterLow = Math.Min(laterLow, this.bars[k].Close);
				laterHigh = Math.Max(laterHigh, this.bars[k].Close);
			}
			// A low move needs a delta at least 1.5 times the baseline and at least 15% of its
			// weight, both negative, plus more than CooldownBars × period minutes since the last
			// low reading.
			if (delta <= -this.MoveThresholdFactor * average && delta / weight <= -this.MinMoveRatio && (bar.Time - this.lastLowSignalTime).TotalMinutes > (double)(this.CooldownBars * bar.PeriodMinutes))
			{
				// A finished session level takes precedence; only without one does the prior
				// window's low count as the level.
				string text = this.FindNearbyLevel(bar.Low, tolerance, false);
				if (text.Length == 0 && bar.Low <= priorLow + tolerance)
				{
					text = ((bar.Low < priorLow) ? (StringResources.wI() + this.LevelWindow + StringResources.cu()) : (StringResources.wh() + this.LevelWindow + StringResources.cu()));
				}
				// The low must hold on later closes, and the bar must have closed in its upper
				// half or been followed by a higher close.
				bool flag = laterLow >= bar.Low;
				bool flag2 = (bar.Close - bar.Low) / range >= 0.5 || laterHigh > bar.Close;
				if (text.Length > 0)
				{
					if (flag)
					{
						if (flag2)
						{
							this.lastLowSignalTime = bar.Time;
							this.readings.Add(new ReadingRecord
							{
								Timestamp = bar.Time,
								Count = 1,
								Value = bar.Low,
								Label = StringResources.wi() + delta.ToString(StringResources.wJ(), CultureInfo.InvariantCulture) + StringResources.aM() + (delta / average).ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.wj() + text + StringResources.wK()
							});
						}
					}
				}
			}
			if (delta >= this.MoveThresholdFactor * average && delta / weight >= this.MinMoveRatio && (bar.Time - this.lastHighSignalTime).TotalMinutes > (double)(this.CooldownBars * bar.PeriodMinutes))
			{
				string text2 = this.FindNearbyLevel(bar.High, tolerance, true);
				if (text2.Length == 0 && bar.High >= priorHigh - tolerance)
				{
					text2 = ((bar.High > priorHigh) ? (StringResources.wL() + this.LevelWindow + StringResources.cu()) : (StringResources.wk() + this.LevelWindow + StringResources.cu()));
				}
				bool flag3 = laterHigh <= bar.High;
				bool flag4 = (bar.High - bar.Close) / range >= 0.5 || laterLow < bar.Close;
				if (text2.Length > 0)
				{
					if (flag3)
					{
						if (flag4)
						{
							this.lastHighSignalTime = bar.Time;
							this.readings.Add(new ReadingRecord
							{
								Timestamp = bar.Time,
								Count = -1,
								Value = bar.High,
								Label = StringResources.wi() + delta.ToString(StringResources.wJ(), CultureInfo.InvariantCulture) + StringResources.aM() + (delta / average).ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.wj() + text2 + StringResources.wl()
							});
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns a label for the first finished session whose level lies within tolerance on the
		/// near side. On the far side, the price may be up to max(tolerance, 40 ticks) past the
		/// level. Records are scanned in list order.
		/// </summary>
		private string FindNearbyLevel(double price, double tolerance, bool upper)
		{
			foreach (SessionRecord current in this.records)
			{
				if (!current.IsActive)
				{
					continue;
				}
				double level = upper ? current.High : current.Low;
				if (double.IsNaN(level))
				{
					continue;
				}
				if ((upper ? (price >= level - tolerance) : (price <= level + tolerance)) && Math.Abs(price - level) <= Math.Max(tolerance, 40.0 * this.TickSize))
				{
					// The prefix tells whether the price crossed the level or only touched it, and
					// the session name is taken from the record's index.
					return (upper ? ((price > level) ? StringResources.wn() : StringResources.wN()) : ((price < level) ? StringResources.wm() : StringResources.wM())) + sessionNames[current.SessionIndex];
				}
			}
			// DetectMoves treats a zero-length result as no match.
			return StringResources.B();
		}

		/// <summary>
		/// Builds a new ChartDataHub on every accepted bar and replaces the frame reference last,
		/// so readers always see either the old snapshot or the full new one.
		/// </summary>
		private void PublishFrame(DateTime tradeDate, DateTime time)
		{
			ChartDataHub snapshot = new ChartDataHub
			{
				LastSync = time
			};
			// Finds the latest trading day before the current one that has a record, so levels for
			// today and the prior day are shown even across weekends.
			DateTime previousDate = DateTime.MinValue;
			foreach (SessionRecord record in this.records)
			{
				if (record.Date < tradeDate && record.Date > previousDate)
				{
					previousDate = record.Date;
				}
			}
			foreach (SessionRecord record in this.records)
			{
				// Session spans are shown for MaxRecordAgeDays trading days, while levels are
				// limited below to the current and previous day.
				if (!((tradeDate - record.Date).TotalDays > (double)this.MaxRecordAgeDays))
				{
					bool open = !record.IsActive;
					snapshot.Sessions.Add(new SessionRange
					{
						Index = record.SessionIndex,
						IsActive = open,
						Start = record.Date,
						End = record.SessionStart,
						Updated = ((open && time < record.SessionEnd) ? time : record.SessionEnd)
					});
					if (!double.IsNaN(record.High))
					{
						// Each session adds two settings entries, one for the high with IsVisible
						// set to true and one for the low with it set to false.
						if ((record.Date == tradeDate) || (record.Date == previousDate))
						{
							bool isPrevious = record.Date != tradeDate;
							snapshot.Settings.Add(new ChartSettings
							{
								Order = record.SessionIndex,
								IsVisible = true,
								IsLocked = isPrevious,
								IsSelected = open,
								Scale = record.High,
								Created = record.HighTime,
								IsPinned = (record.HighSignalTime != DateTime.MinValue),
								Modified = record.HighSignalTime,
								IsDirty = record.HighBroken,
								IsCollapsed = record.HasHighNote,
								Threshold = record.HighSignalRsi,
								Title = record.HighNote
							});
							snapshot.Settings.Add(new ChartSettings
							{
								Order = record.SessionIndex,
								IsVisible = false,
								IsLocked = isPrevious,
								IsSelected = open,
								Scale = record.Low,
								Created = record.LowTime,
								IsPinned = (record.LowSignalTime != DateTime.MinValue),
								Modified = record.LowSignalTime,
								IsDirty = record.LowBroken,
								IsCollapsed = record.HasLowNote,
								Threshold = record.LowSignalRsi,
								Title = record.LowNote
							});
						}
					}
				}
			}
			snapshot.Readings.AddRange(this.readings);
			// Publicación atómica del frame completo.
			this.frame = snapshot;
		}

		/// <summary>
		/// Per-session state, keyed by trading day and session index, that holds the range and the
		/// arm, confirm and signal progress of both sides.
		/// </summary>
		private sealed class SessionRecord
		{
			public DateTime Date;
			public DateTime SessionStart;
			public DateTime SessionEnd;
			public DateTime HighTime;
			public DateTime LowTime;
			public int SessionIndex;
			/// <summary>
			/// Set once the session has ended; PublishFrame shows the negation as the open flag.
			/// </summary>
			public bool IsActive;
			public bool HighBroken;
			public bool LowBroken;
			public int HighConfirmCount;
			public int LowConfirmCount;
			public double ArmedHighPrice;
			public double ArmedLowPrice;
			public bool HasHighNote;
			public bool HasLowNote;
			/// <summary>
			/// DateTime.MinValue means no signal yet; the arm times use the same marker.
			/// </summary>
			public DateTime HighSignalTime = DateTime.MinValue;
			public DateTime LowSignalTime = DateTime.MinValue;
			public double High = double.NaN;
			public double Low = double.NaN;
			public double HighRsi = double.NaN;
			public double LowRsi = double.NaN;
			public DateTime HighArmTime = DateTime.MinValue;
			public DateTime LowArmTime = DateTime.MinValue;
			public double HighArmRsi = double.NaN;
			public double LowArmRsi = double.NaN;
			public double HighSignalRsi = double.NaN;
			public double LowSignalRsi = double.NaN;
			public string HighNote = StringResources.B();
			public string LowNote = StringResources.B();
		}

		private sealed class PriceBar
		{
			public DateTime Time;
			public double Open;
			public double High;
			public double Low;
			public double Close;
			public double Value;
			public int PeriodMinutes;
		}
	}
}
