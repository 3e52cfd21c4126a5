/*
 * Builds one TradeLog snapshot for a given time from optional engines: the setup evaluator, the
 * auto trader, the breakout engine, the level tracker, the zone engine and the session context.
 * Their state becomes status records, chart items (zones, lines, labels, markers), detail panels,
 * messages and warnings. BuildReport is the only public entry point apart from FormatDistance. It
 * runs the sections in a fixed order and wraps each section call in its own try/catch, so an
 * exception is added to log.Messages and the later sections still run. All sections append to the
 * same log. The lastMessages cache outlives a single call, so range-scanner text seen in one
 * report can reappear in later ones. After the sections, BuildReport adds the open-position lines
 * and trader reason lines, then trims labels and panels according to Options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Protection;
using Resources;
using VelneFenLib;
using VelneFenLib.Auto;
using Trading3;
using SetupDetector = App.Protection.SetupDetector;

namespace App.Trading.Zones
{
	/// <summary>
	/// Holds the display settings and the cross-call message cache; one instance is meant to be
	/// reused for successive BuildReport calls so lastMessages carries over.
	/// </summary>
	public sealed class ChartReportBuilder
	{
		public ChartReportBuilder()
		{
		}

		/// <summary>
		/// Formats every number with the invariant culture, so the decimal separator in chart text
		/// does not follow the machine's regional settings.
		/// </summary>
		private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

		/// <summary>
		/// Returns the It() placeholder for NaN. Any other value is formatted with the Bq() format
		/// string. Callers pass NaN stops and targets through here without checking them first.
		/// </summary>
		static string FormatPrice(double value)
		{
			if (!double.IsNaN(value))
			{
				return value.ToString(StringResources.Bq(), Invariant);
			}
			return StringResources.It();
		}

		/// <summary>
		/// Picks one of three text forms for a price distance. Example with the defaults
		/// (ScaleFactor 20, Multiplier 2, Precision 3, MaxDistance 500): points 10 gives scaled
		/// 200, which is within 500, so the first form is used. Points 30 gives scaled 600, but
		/// multiplied 30*2*3=180 is within 500 and ShowMultiples is on, so the Precision-prefixed
		/// form is used. Points 100 gives 2000 and 600, both over the limit, so the last form shows
		/// multiplied together with Precision and MaxDistance.
		/// </summary>
		public string FormatDistance(double points)
		{
			// NaN, zero and negative distances all collapse to the It() placeholder; callers rely
			// on this when entry equals stop.
			if (double.IsNaN(points) || points <= 0)
			{
				return StringResources.It();
			}

			// Both candidate values are computed first; the branches below only compare them
			// against MaxDistance.
			var scaled = points * ScaleFactor;
			var multiplied = points * Multiplier * Precision;
			if (scaled <= MaxDistance)
			{
				return StringResources.aNj() + scaled.ToString(StringResources.BR(), Invariant) + StringResources.Ls();
			}
			if (multiplied <= MaxDistance && ShowMultiples)
			{
				return Precision + StringResources.aNK() + multiplied.ToString(StringResources.BR(), Invariant) + StringResources.Ls();
			}
			return StringResources.aNk() + multiplied.ToString(StringResources.BR(), Invariant) + StringResources.aNL() + Precision + StringResources.aNl() + MaxDistance.ToString(StringResources.BR(), Invariant) + StringResources.Lc();
		}

		/// <summary>
		/// Flags and limits from this object decide which sections draw chart items and how many
		/// items survive trimming. For example, UseBreakoutFilter gates the opening-range drawing
		/// and LookbackBars caps labels. Read each use site, not the flag name.
		/// </summary>
		public StrategySettings Options = new StrategySettings();

		/// <summary>
		/// Tick size used for stop buffers, the 4-tick fallback range in BuildReport, and the call
		/// to FindNearestLevel.
		/// </summary>
		public double MinTickSize = 0.25d;

		/// <summary>
		/// Upper bound that both scaled and multiplied values are tested against in FormatDistance.
		/// </summary>
		public double MaxDistance = 500;

		/// <summary>
		/// Factor for the first FormatDistance form: points * ScaleFactor.
		/// </summary>
		public double ScaleFactor = 20;

		public double Multiplier = 2;

		/// <summary>
		/// Multiplied with Multiplier for the second and third FormatDistance forms, and also
		/// printed as a prefix in them.
		/// </summary>
		public int Precision = 3;

		/// <summary>
		/// When false, FormatDistance skips the middle form and goes straight to the long form once
		/// scaled exceeds MaxDistance.
		/// </summary>
		public bool ShowMultiples = true;

		/// <summary>
		/// Appended to the zone-section status only when non-empty.
		/// </summary>
		public string Footer = StringResources.B();

		/// <summary>
		/// Computes a reward-to-risk ratio text and reports the chosen target through out
		/// parameters. Risk is (entry - stop) * direction and must be positive: a long needs the
		/// stop below entry and a short needs it above. Example: direction 1, entry 100, stop 98
		/// gives risk 2. A target of 106 gives (106-100)*1/2 = 3, printed with the BX() format
		/// after the IY() prefix. On any early return target stays NaN, so callers test target for
		/// NaN before formatting it.
		/// </summary>
		private string DescribeReward(int direction, double entry, double stop, LevelTracker levels, out double target, out string targetName)
		{
			target = double.NaN;
			targetName = StringResources.B();
			var risk = (entry - stop) * direction;
			// A NaN stop or entry, a missing tracker, or a stop on the wrong side of entry all
			// return the It() placeholder, with targetName left at B().
			if (levels == null || double.IsNaN(entry) || double.IsNaN(stop) || risk <= 0)
			{
				return StringResources.It();
			}

			// The tracker is asked for the nearest level for this direction and entry. Its name
			// comes back through targetName and is shown in the target detail rows.
			target = levels.FindNearestLevel(direction, entry, MinTickSize, out targetName);
			if (double.IsNaN(target))
			{
				// When no level is found, targetName is replaced with aNM(). Callers then show
				// this name in place of a price.
				targetName = StringResources.aNM();
				return StringResources.It();
			}

			return StringResources.IY() + ((target - entry) * direction / risk).ToString(StringResources.BX(), Invariant);
		}

		/// <summary>
		/// Appends a SetupRecord to log.Alerts. The rank is the signed direction (1, -1 or 0) in
		/// most callers, or Touches in the zone section. The display text comes from
		/// SignalLabels.ClassifyLabel using both the status and the rank.
		/// </summary>
		void AddStatus(TradeLog log, string code, string text, int rank)
		{
			var record = new SetupRecord
			{
				Code = code,
				Category = text,
				Rank = rank,
				Text = SignalLabels.ClassifyLabel(text, rank)
			};
			log.Alerts.Add(record);
		}

		/// <summary>
		/// A rectangle between two prices with Weight 0. Callers pass the setup direction as
		/// sequence.
		/// </summary>
		private static TrackedLevel CreateZone(string symbol, string title, System.DateTime createdAt, System.DateTime expiresAt, double lowerBound, double upperBound, string note, int sequence)
		{
			return new TrackedLevel
			{
				Visibility = MpVisKind.Zone,
				Symbol = symbol,
				Title = title,
				CreatedAt = createdAt,
				ExpiresAt = expiresAt,
				LowerBound = lowerBound,
				UpperBound = upperBound,
				Note = note,
				Sequence = sequence,
				Weight = 0
			};
		}

		/// <summary>
		/// A horizontal line. Only LowerBound carries the price. Weight is 1, and isActive is
		/// passed straight through.
		/// </summary>
		private static TrackedLevel CreateLine(string symbol, string title, System.DateTime createdAt, System.DateTime expiresAt, double price, string note, bool isActive)
		{
			return new TrackedLevel
			{
				Visibility = MpVisKind.Line,
				Symbol = symbol,
				Title = title,
				CreatedAt = createdAt,
				ExpiresAt = expiresAt,
				LowerBound = price,
				Note = note,
				IsActive = isActive,
				Weight = 1
			};
		}

		/// <summary>
		/// A point label with ExpiresAt equal to CreatedAt and Weight 2. BuildReport removes or
		/// trims items of this kind at the end.
		/// </summary>
		private static TrackedLevel CreateLabel(string symbol, string title, System.DateTime createdAt, double price, string note, int sequence)
		{
			return new TrackedLevel
			{
				Visibility = MpVisKind.Label,
				Symbol = symbol,
				Title = title,
				CreatedAt = createdAt,
				ExpiresAt = createdAt,
				LowerBound = price,
				Note = note,
				Sequence = sequence,
				Weight = 2
			};
		}

		/// <summary>
		/// Same shape as a label but of kind Marker. Markers count toward the LookbackBars trim in
		/// BuildReport but survive when EnableAlerts is off.
		/// </summary>
		private static TrackedLevel CreateMarker(string symbol, string title, System.DateTime createdAt, double price, string note, int sequence)
		{
			return new TrackedLevel
			{
				Visibility = MpVisKind.Marker,
				Symbol = symbol,
				Title = title,
				CreatedAt = createdAt,
				ExpiresAt = createdAt,
				LowerBound = price,
				Note = note,
				Sequence = sequence,
				Weight = 2
			};
		}

		/// <summary>
		/// Null becomes B(). The six tokens are then removed one after another in array order
		/// before trimming. Because each removal works on the already-reduced text, changing the
		/// order can change the result when tokens overlap.
		/// </summary>
		static string CleanStatus(string text)
		{
			text = text ?? StringResources.B();
			string token;
			var tokens = new[]
			{
				StringResources.aNm(),
				StringResources.PS(),
				StringResources.RA(),
				StringResources.aNN(),
				StringResources.Mo(),
				StringResources.aNn()
			};
			for (var index = 0; index < tokens.Length; index++)
			{
				token = tokens[index];
				text = text.Replace(token, StringResources.B());
			}

			return text.Trim();
		}

		/// <summary>
		/// Invoked after the breakout section and before the gap/block and active-setup sections
		/// and the position lines, so it sees only the items added so far. Its exceptions are
		/// caught and logged like a section's.
		/// </summary>
		public Action<TradeLog, System.DateTime> ReportCallback;

		/// <summary>
		/// Keyed by range code; the value holds the time the message was seen and its text. Entries
		/// are overwritten on each new message and are never removed, so the 30-minute age check in
		/// AddRangeSetups is what hides stale ones.
		/// </summary>
		readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<System.DateTime, string>> lastMessages = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.KeyValuePair<System.DateTime, string>>();

		/// <summary>
		/// Every argument may be null. Each section checks the inputs it needs and returns early or
		/// adds a fallback status.
		/// </summary>
		public TradeLog BuildReport(System.DateTime time, SessionContext context, SetupEvaluator evaluator, AutoTrader trader, BreakoutEngine breakout, LevelTracker levels, ZoneEngine zones)
		{
			var log = new TradeLog
			{
				SessionDate = time,
				LastPrice = context != null ? context.Ceiling : double.NaN
			};
			// The range used for stop buffers is context.Spread when positive, otherwise four
			// ticks (1.0 with the default 0.25 tick).
			var range = context != null && context.Spread > 0 ? context.Spread : 4 * MinTickSize;
			// Only the first open trade is reported, even if the trader holds several.
			var position = trader != null && trader.OpenTrades.Count > 0 ? trader.OpenTrades[0] : null;
			try
			{
				// The section order fixes the order of alerts, trades and notes in the log. Panels
				// are re-sorted later, but alerts and chart items keep this order.
				AddSignalEngineSection(log, time, evaluator, position);
			}
			catch (Exception ex)
			{
				log.Messages.Add(StringResources.aNO() + ex.Message);
			}

			try
			{
				AddRetestSection(log, time, context, levels, range);
			}
			catch (Exception ex)
			{
				log.Messages.Add(StringResources.aNo() + ex.Message);
			}

			try
			{
				AddRangeSetups(log, time, context, evaluator, levels);
			}
			catch (Exception ex)
			{
				log.Messages.Add(StringResources.aNP() + ex.Message);
			}

			try
			{
				AddReversionSection(log, time, context, levels, range);
			}
			catch (Exception ex)
			{
				log.Messages.Add(StringResources.aNp() + ex.Message);
			}

			try
			{
				AddZoneSection(log, time, zones);
			}
			catch (Exception ex)
			{
				log.Messages.Add(StringResources.aNQ() + ex.Message);
			}

			try
			{
				AddBreakoutSection(log, time, breakout, levels, position);
			}
			catch (Exception ex)
			{
				log.Messages.Add(StringResources.aNq() + ex.Message);
			}

			if (ReportCallback != null)
			{
				try
				{
					ReportCallback(log, time);
				}
				catch (Exception ex)
				{
					log.Messages.Add(StringResources.aNR() + ex.Message);
				}
			}

			try
			{
				AddGapsAndBlocks(log, time, levels, context);
			}
			catch (Exception ex)
			{
				log.Messages.Add(StringResources.aNr() + ex.Message);
			}

			try
			{
				AddActiveSetups(log, context);
			}
			catch (Exception ex)
			{
				log.Messages.Add(StringResources.aNS() + ex.Message);
			}

			// Adds entry and stop lines for the open position, plus a third line when a pending
			// stop exists. All three are open-ended (MaxValue) and inactive.
			if (position != null)
			{
				var source = GetTradeSource(position);
				// Positions whose source resolves to the Nz() code get different stop wording,
				// with no phase label appended.
				var isSignalEngine = source == StringResources.Nz();
				log.Trades.Add(CreateLine(source, StringResources.amf(), position.LastUpdate, System.DateTime.MaxValue, position.EntryPrice, StringResources.aNs() + source + StringResources.Bs() + (position.Side > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.Bs() + FormatPrice(position.EntryPrice), false));
				log.Trades.Add(CreateLine(source, StringResources.Pw(), position.LastUpdate, System.DateTime.MaxValue, position.StopPrice, (isSignalEngine ? StringResources.aNt() : StringResources.aNT()) + FormatPrice(position.StopPrice) + (isSignalEngine ? StringResources.B() : StringResources.a() + TradePosition.PhaseLabel(position.Phase)), false));
				if (!double.IsNaN(position.PendingStop))
				{
					log.Trades.Add(CreateLine(source, StringResources.amx(), position.LastUpdate, System.DateTime.MaxValue, position.PendingStop, (isSignalEngine ? StringResources.aNu() : StringResources.aNU()) + FormatPrice(position.PendingStop), false));
				}
			}

			// Reason lines are copied only when LogFills is on, the trader has lines, and an
			// evaluation time has been recorded.
			if (Options.LogFills && trader != null && trader.ReasonLines.Count > 0 && trader.LastEvaluationTime != System.DateTime.MinValue)
			{
				var evaluatedAt = trader.LastEvaluationTime;
				// The age in minutes is compared against MaxBarsHeld. Example: evaluated at 10:00,
				// report at 10:20, MaxBarsHeld 30, so the lines are added, each prefixed with the
				// evaluation time.
				if ((time - evaluatedAt).TotalMinutes <= Options.MaxBarsHeld)
				{
					log.Errors.AddRange(System.Linq.Enumerable.Select(trader.ReasonLines, line => evaluatedAt.ToString(StringResources.IF(), Invariant) + StringResources.Bs() + line));
				}
			}

			// Snapshot of labels and markers in insertion order; it is taken before any removal so
			// the trim below counts both kinds.
			var labels = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(log.Trades, item => item.Visibility == MpVisKind.Label || item.Visibility == MpVisKind.Marker));
			if (!Options.EnableAlerts)
			{
				// Only Label items are dropped here; markers stay.
				log.Trades.RemoveAll(item => item.Visibility == MpVisKind.Label);
			}
			else if (labels.Count > Options.LookbackBars)
			{
				// Keeps the newest LookbackBars items and removes the earliest-added ones.
				// Example: 12 labels/markers with LookbackBars 10 removes the first 2 added.
				foreach (var item in System.Linq.Enumerable.Take(labels, labels.Count - Options.LookbackBars))
				{
					log.Trades.Remove(item);
				}
			}

			// Panels are ordered by ColumnCount, highest first, so ColumnCount works as a
			// priority: a touched retest gets 3, a range setup 2+stage and a breakout 3+State.
			// List.Sort is not stable, so panels with equal counts may change order.
			log.Notes.Sort((left, right) => right.ColumnCount.CompareTo(left.ColumnCount));
			if (!Options.LogSignals)
			{
				log.Notes.Clear();
			}
			else if (log.Notes.Count > Options.MaxDailyTrades)
			{
				// Keeps only the first MaxDailyTrades panels after sorting, i.e. those with the
				// highest ColumnCount.
				log.Notes.RemoveRange(Options.MaxDailyTrades, log.Notes.Count - Options.MaxDailyTrades);
			}

			return log;
		}

		/// <summary>
		/// Maps an entry tag to a source code by prefix. The first matching prefix wins, so order
		/// matters if one prefix starts another. A null tag is treated as B(), and an unmatched tag
		/// yields TL(). The returned codes are the same Symbol codes the sections use, which is how
		/// the position is tied to a section.
		/// </summary>
		static string GetTradeSource(TradePosition position)
		{
			var tag = position.EntryTag ?? StringResources.B();
			if (tag.StartsWith(StringResources.aNV()))
			{
				return StringResources.UN();
			}
			if (tag.StartsWith(StringResources.aNv()))
			{
				return StringResources.Um();
			}
			if (tag.StartsWith(StringResources.aNW()))
			{
				return StringResources.Un();
			}
			if (tag.StartsWith(StringResources.aNw()))
			{
				return StringResources.Nz();
			}
			if (tag.StartsWith(StringResources.aNX()))
			{
				return StringResources.sN();
			}
			if (tag.StartsWith(StringResources.aNx()))
			{
				return StringResources.aNY();
			}
			if (tag.StartsWith(StringResources.aNy()))
			{
				return StringResources.aNZ();
			}
			if (tag.StartsWith(StringResources.aNz()))
			{
				return StringResources.anA();
			}
			return StringResources.TL();
		}

		void AddSignalEngineSection(TradeLog log, System.DateTime time, SetupEvaluator evaluator, TradePosition position)
		{
			// Nothing is reported, not even a status, when the evaluator is missing or this
			// scanner is disabled.
			if (evaluator == null || !evaluator.OsE1Enabled)
			{
				return;
			}

			var engine = evaluator.OsScanner;
			var timeOfDay = time.TimeOfDay;
			var legStatus = CleanStatus(engine.LegOneStatus);
			// In session means OpeningHigh is known and the time is after 09:30 and up to 16:00
			// inclusive.
			var inSession = !double.IsNaN(engine.OpeningHigh) && timeOfDay > new System.TimeSpan(9, 30, 0) && timeOfDay <= new System.TimeSpan(16, 0, 0);
			string status;
			var direction = 0;
			if (!inSession)
			{
				// Out of session, anB is used at or before 09:31 or after 18:00, and ana
				// otherwise. Example: 08:00 and 20:00 give anB, 17:00 gives ana. A noon report
				// with a NaN OpeningHigh also gives ana.
				status = timeOfDay <= new System.TimeSpan(9, 31, 0) || timeOfDay > new System.TimeSpan(18, 0, 0) ? StringResources.anB() : StringResources.ana();
			}
			else if (legStatus.StartsWith(StringResources.bD()) || legStatus.StartsWith(StringResources.bc()))
			{
				// The bD() prefix is tested first and gives 1; otherwise the bc() prefix gives -1.
				// This sign feeds the alert rank, the zone color and the panel decision.
				direction = legStatus.StartsWith(StringResources.bD()) ? 1 : -1;
				// The anC() suffix is added only when the open position resolves to this same
				// source code.
				status = StringResources.anb() + (direction > 0 ? StringResources.bD() : StringResources.bc()) + (position != null && GetTradeSource(position) == StringResources.Nz() ? StringResources.anC() : StringResources.B());
			}
			else if (legStatus.Contains(StringResources.amr()))
			{
				status = StringResources.anc() + legStatus.Replace(StringResources.anD(), StringResources.B());
			}
			else
			{
				status = StringResources.@and();
			}

			AddStatus(log, StringResources.Nz(), status, direction);
			// Drawing needs both UseBreakoutFilter and the session window; the status alert above
			// is added either way.
			if (!Options.UseBreakoutFilter || !inSession)
			{
				return;
			}

			// The opening zone and label span today from 09:30 to 16:00 regardless of the report
			// time.
			var startDate = time.Date;
			var start = startDate.Add(new System.TimeSpan(9, 30, 0));
			var endDate = time.Date;
			var end = endDate.Add(new System.TimeSpan(16, 0, 0));
			// Direction decides the color first; a neutral status containing amr() gets alJ(), and
			// any other neutral status gets amT().
			var color = direction > 0 ? StringResources.bD() : direction < 0 ? StringResources.bc() : status.Contains(StringResources.amr()) ? StringResources.alJ() : StringResources.amT();
			log.Trades.Add(CreateZone(StringResources.Nz(), color, start, end, engine.OpeningHigh, engine.OpeningLow, StringResources.anE() + FormatPrice(engine.OpeningLow) + StringResources.dr() + FormatPrice(engine.OpeningHigh), direction));
			log.Trades.Add(CreateLabel(StringResources.Nz(), color, start, engine.OpeningHigh, status, direction));
			// A fixed ten-row panel with priority 2 is added only for a neutral status that does
			// not contain amr().
			if (direction == 0 && !status.Contains(StringResources.amr()))
			{
				var details = new DetailBag
				{
					Caption = StringResources.Nz(),
					Footer = color,
					ColumnCount = 2
				};
				details.AddDetail(StringResources.Od(), StringResources.ane());
				details.AddDetail(StringResources.Iz(), StringResources.anF());
				details.AddDetail(StringResources.Uj(), StringResources.anf());
				details.AddDetail(StringResources.qd(), StringResources.sW() + FormatPrice(engine.OpeningLow) + StringResources.iw() + FormatPrice(engine.OpeningHigh));
				details.AddDetail(StringResources.anG(), StringResources.ang());
				details.AddDetail(StringResources.anH(), StringResources.anh());
				details.AddDetail(StringResources.anI(), StringResources.ani());
				details.AddDetail(StringResources.anJ(), StringResources.anj());
				details.AddDetail(StringResources.anK(), StringResources.ank());
				details.AddDetail(StringResources.anL(), StringResources.anl());
				log.Notes.Add(details);
			}
		}

		/// <summary>
		/// Uses slot 15 of the calendar for the status and the calendar's Pattern for candidates. A
		/// null report or a footer equal to MM() gives status anO with side 0.
		/// </summary>
		void AddRetestSection(TradeLog log, System.DateTime time, SessionContext context, LevelTracker levels, double range)
		{
			if (context == null || context.Calendar == null)
			{
				return;
			}

			var report = context.Calendar.Slots[15];
			var detector = context.Calendar.Pattern;
			var side = report != null ? report.Side : 0;
			string status;
			if (report != null && !(report.Footer == StringResources.MM()))
			{
				if (report.SetupPhase != MpSetupPhase.Confirmado)
				{
					// Without a confirmed phase: no candidates gives anN, any touched candidate
					// gives anm, otherwise anM.
					status = detector.RetestCandidates.Count != 0 ? detector.RetestCandidates.Exists(candidate => candidate.Touched) ? StringResources.anm() : StringResources.anM() : StringResources.anN();
				}
				else
				{
					status = StringResources.ann() + (side > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.KS();
				}
			}
			else
			{
				status = StringResources.anO();
			}

			AddStatus(log, StringResources.sN(), status, side);
			// The status is added first; zones, labels and panels need UseTrendFilter.
			if (!Options.UseTrendFilter)
			{
				return;
			}

			var price = context.Ceiling;
			// Candidates are ranked by the distance from their midpoint to context.Ceiling,
			// keeping SignalPeriod of them. Example with price 100: a 98–99 zone (mid 98.5,
			// distance 1.5) comes before a 101–104 zone (mid 102.5, distance 2.5).
			foreach (var candidate in System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderBy(detector.RetestCandidates, item => System.Math.Abs((item.LowerBound + item.UpperBound) / 2 - price)), Options.SignalPeriod))
			{
				// The start goes back five minutes per age step plus one; Age 2 gives a start 15
				// minutes before the report time.
				var start = time.AddMinutes(-5 * (candidate.Age + 1));
				var state = candidate.State == StringResources.rN() ? candidate.Touched ? StringResources.anP() : StringResources.ano() : candidate.State;
				var color = candidate.State.Contains(StringResources.QF()) ? StringResources.QF() : candidate.Touched ? StringResources.amT() : StringResources.amt();
				log.Trades.Add(CreateZone(StringResources.sN(), color, start, System.DateTime.MaxValue, candidate.UpperBound, candidate.LowerBound, StringResources.anp() + (candidate.Direction > 0 ? StringResources.Cb() : StringResources.CB()) + StringResources.a() + state, candidate.Direction));
				log.Trades.Add(CreateLabel(StringResources.sN(), color, start, candidate.Direction > 0 ? candidate.UpperBound : candidate.LowerBound, StringResources.anQ() + (candidate.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.hE() + state, candidate.Direction));
				// The stop buffer is the larger of two ticks and 0.22 times the range. Range 4
				// gives max(0.5, 0.88) = 0.88; the fallback range of 1.0 gives max(0.5, 0.22) =
				// 0.5.
				var buffer = System.Math.Max(2 * MinTickSize, 0.1 * range * 2.2);
				// Entry sits on the zone edge facing the trade: the upper bound for longs, the
				// lower bound for shorts.
				var entry = candidate.Direction > 0 ? candidate.UpperBound : candidate.LowerBound;
				// A touched candidate can push the stop past the zone to its extreme. Example:
				// long, lower bound 99, extreme 98.5, buffer 0.88 gives 98.5 - 0.88 = 97.62. An
				// untouched candidate uses the bound itself.
				var stop = candidate.Direction > 0 ? System.Math.Min(candidate.LowerBound, candidate.Touched ? candidate.Extreme : candidate.LowerBound) - buffer : System.Math.Max(candidate.UpperBound, candidate.Touched ? candidate.Extreme : candidate.UpperBound) + buffer;
				var reward = DescribeReward(candidate.Direction, entry, stop, levels, out var target, out var targetName);
				var details = new DetailBag
				{
					Caption = StringResources.sN(),
					Footer = color,
					RowCount = candidate.Direction,
					ColumnCount = candidate.Touched ? 3 : 1
				};
				details.AddDetail(StringResources.Od(), StringResources.anq());
				details.AddDetail(StringResources.Iz(), candidate.Direction > 0 ? StringResources.bD() : StringResources.bc());
				details.AddDetail(StringResources.Uj(), state);
				details.AddDetail(StringResources.qd(), StringResources.anR() + FormatPrice(candidate.LowerBound) + StringResources.iw() + FormatPrice(candidate.UpperBound));
				details.AddDetail(StringResources.anG(), candidate.Touched ? StringResources.anS() : StringResources.anr());
				details.AddDetail(StringResources.anH(), double.IsNaN(target) ? targetName : FormatPrice(target) + StringResources.aM() + targetName + StringResources.aN());
				details.AddDetail(StringResources.anI(), StringResources.ans() + reward);
				details.AddDetail(StringResources.anJ(), StringResources.ans() + FormatDistance(System.Math.Abs(entry - stop)));
				details.AddDetail(StringResources.anK(), StringResources.anT() + FormatPrice(stop) + StringResources.aN());
				details.AddDetail(StringResources.anL(), StringResources.ant() + (candidate.Direction > 0 ? StringResources.Cx() + FormatPrice(candidate.LowerBound) : StringResources.CX() + FormatPrice(candidate.UpperBound)));
				log.Notes.Add(details);
			}
		}

		/// <summary>
		/// Handles range slots 1 and 12. The scanner log is scanned first to refresh lastMessages.
		/// The scanner's items are then read through ReflectionReader, and each slot gets one
		/// status, optional chart lines and a panel for its best match.
		/// </summary>
		void AddRangeSetups(TradeLog log, System.DateTime time, SessionContext context, SetupEvaluator evaluator, LevelTracker levels)
		{
			if (evaluator == null)
			{
				return;
			}

			foreach (var line in evaluator.RangeScanner.Log)
			{
				// Only lines with the aNx() or aNy() prefix are cached. These are the same
				// prefixes GetTradeSource maps to the aNY() and aNZ() codes.
				var code = line.StartsWith(StringResources.aNx()) ? StringResources.aNY() : line.StartsWith(StringResources.aNy()) ? StringResources.aNZ() : null;
				if (code != null)
				{
					var index = line.IndexOf(StringResources.anU(), System.StringComparison.Ordinal);
					// When the anU() marker is found, the text from 11 characters past the start
					// of the match is kept; otherwise the whole line is kept. A later line for the
					// same code replaces an earlier one.
					lastMessages[code] = new System.Collections.Generic.KeyValuePair<System.DateTime, string>(time, StringResources.anu() + (index >= 0 ? line.Substring(index + 11) : line));
				}
			}

			// Items are read before the field check. If the check fails, only a message is logged
			// and neither slot gets a status, although lastMessages was already updated above.
			var items = ReflectionReader.ReadItems(evaluator.RangeScanner);
			if (!ReflectionReader.HasField(evaluator.RangeScanner, StringResources.vt()))
			{
				log.Messages.Add(StringResources.anV());
				return;
			}

			foreach (var slot in new[]
			{
				1,
				12
			})
			{
				var code = slot == 1 ? StringResources.aNY() : StringResources.aNZ();
				var enabled = slot == 1 ? evaluator.P1Enabled : evaluator.P12Enabled;
				// Chart lines for slot 1 follow UseVolumeFilter and those for slot 12 follow
				// UseSpreadFilter; the status and panel do not depend on these.
				var drawLines = slot == 1 ? Options.UseVolumeFilter : Options.UseSpreadFilter;
				var kind = slot == 1 ? MpSetupKind.P1 : MpSetupKind.P12;
				// Items are split by the kind stored in the abX() field, which is cast to
				// MpSetupKind.
				var matches = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(items, item => (MpSetupKind)ReflectionReader.ReadField(item, StringResources.abX()) == kind));
				var report = context != null && context.Calendar != null ? context.Calendar.Slots[slot] : null;
				var reportText = report != null ? CleanStatus(report.Footer) + (report.Suffix.Length > 0 ? StringResources.MO() + report.Suffix : StringResources.B()) : StringResources.B();
				// A disabled slot gets a fixed status with rank 0 and nothing else.
				if (!enabled)
				{
					AddStatus(log, code, code + StringResources.anv(), 0);
					continue;
				}

				// With no live match, a cached message at most 30 minutes old is shown. Example:
				// cached at 10:00, shown at 10:25, but at 10:31 it falls through to the generic
				// text.
				if (matches.Count == 0 && lastMessages.TryGetValue(code, out var lastMessage))
				{
					if ((time - lastMessage.Key).TotalMinutes <= 30)
					{
						AddStatus(log, code, code + StringResources.hE() + lastMessage.Value, 0);
						continue;
					}
				}

				if (matches.Count == 0)
				{
					// The hint is only for slot 1 and needs the report's suffix or footer,
					// upper-cased, to contain cW() or anW().
					var hint = slot == 1 && report != null && (report.Suffix.ToUpperInvariant().Contains(StringResources.cW()) || report.Footer.ToUpperInvariant().Contains(StringResources.anW())) ? StringResources.anw() : StringResources.B();
					AddStatus(log, code, code + StringResources.anX() + (reportText.Length > 0 ? StringResources.anY() + reportText + StringResources.aN() : StringResources.anx()) + hint, 0);
					continue;
				}

				// The best match is the one with the highest stage from field aNe().
				// OrderByDescending is stable, so on ties the first item in matches wins.
				var best = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderByDescending(matches, item => ReflectionReader.ReadInt(item, StringResources.aNe())));
				// Every match is drawn when drawLines is set, but only the best one produces the
				// status and the panel.
				foreach (var match in matches)
				{
					var direction = ReflectionReader.ReadInt(match, StringResources.aNE());
					var stage = ReflectionReader.ReadInt(match, StringResources.aNe());
					var level = ReflectionReader.ReadDouble(match, StringResources.aNf());
					var extreme = ReflectionReader.ReadDouble(match, StringResources.aNG());
					var high = ReflectionReader.ReadDouble(match, StringResources.aNg());
					var low = ReflectionReader.ReadDouble(match, StringResources.aNH());
					var startedAt = ReflectionReader.ReadDateTime(match, StringResources.aNh());
					// Stages 2, 1 and 0 have their own names; any other value, such as 3, uses the
					// last branch, whose stage text shows the high or low by direction.
					var stageName = stage == 2 ? StringResources.anZ() : stage == 1 ? StringResources.anz() : stage == 0 ? StringResources.aOA() : StringResources.any();
					var stageText = stage == 2 ? StringResources.aOc() : stage == 1 ? StringResources.aOD() + FormatPrice(level) + StringResources.aOd() : stage == 0 ? StringResources.aOE() : StringResources.aOa() + (direction > 0 ? StringResources.aOb() + FormatPrice(high) : StringResources.aOB() + FormatPrice(low)) + StringResources.aOC();
					var color = stage >= 2 ? StringResources.amT() : StringResources.amt();
					if (drawLines)
					{
						// The level line stays active while stage is below 2.
						log.Trades.Add(CreateLine(code, color, startedAt, System.DateTime.MaxValue, level, code + StringResources.aOe() + FormatPrice(level), stage < 2));
						log.Trades.Add(CreateLabel(code, color, startedAt, level, code + StringResources.Bs() + (direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.hE() + stageName, direction));
						if (stage >= 2 && !double.IsNaN(extreme))
						{
							// The stop line sits two ticks beyond the extreme, against the trade.
							// Example: a long with extreme 99 and tick 0.25 gives 98.5.
							log.Trades.Add(CreateLine(code, StringResources.Pw(), ReflectionReader.ReadDateTime(match, StringResources.aNI()), System.DateTime.MaxValue, extreme - direction * 2 * MinTickSize, code + StringResources.aOF() + FormatPrice(extreme - direction * 2 * MinTickSize), true));
						}
					}

					if (match != best)
					{
						continue;
					}

					AddStatus(log, code, code + StringResources.hE() + stageName + StringResources.a() + (direction > 0 ? StringResources.bD() : StringResources.bc()), direction);
					// Stage 3 enters at the match's high (long) or low (short); earlier stages use
					// the level.
					var entry = stage == 3 ? direction > 0 ? high : low : level;
					// Without stage 2 or a known extreme the stop is NaN. DescribeReward then
					// returns the placeholder, and the distance row shows It().
					var stop = stage >= 2 && !double.IsNaN(extreme) ? extreme - direction * 2 * MinTickSize : double.NaN;
					var reward = DescribeReward(direction, entry, stop, levels, out var target, out var targetName);
					var details = new DetailBag
					{
						Caption = code,
						Footer = color,
						RowCount = direction,
						ColumnCount = 2 + stage
					};
					details.AddDetail(StringResources.Od(), slot == 1 ? StringResources.aOG() : StringResources.aOf());
					details.AddDetail(StringResources.Iz(), direction > 0 ? StringResources.bD() : StringResources.bc());
					details.AddDetail(StringResources.Uj(), stageName);
					details.AddDetail(StringResources.qd(), FormatPrice(level) + (slot == 1 ? StringResources.aOH() + (direction > 0 ? StringResources.aOI() : StringResources.aOh()) + StringResources.aN() : StringResources.aOg()));
					details.AddDetail(StringResources.anG(), stageText);
					details.AddDetail(StringResources.anH(), double.IsNaN(target) ? targetName.Length > 0 ? targetName : StringResources.It() : FormatPrice(target) + StringResources.aM() + targetName + StringResources.aN());
					details.AddDetail(StringResources.anI(), reward);
					details.AddDetail(StringResources.anJ(), double.IsNaN(stop) ? StringResources.It() : FormatDistance(System.Math.Abs(entry - stop)));
					details.AddDetail(StringResources.anK(), StringResources.aOi() + (double.IsNaN(stop) ? StringResources.B() : StringResources.aM() + FormatPrice(stop) + StringResources.aN()));
					details.AddDetail(StringResources.anL(), StringResources.aOJ());
					log.Notes.Add(details);
				}
			}
		}

		/// <summary>
		/// Reads reversion state from fields on the calendar by name through ReflectionReader and
		/// uses slot 4 for the phase and footer. If field aNA() is missing, only a message is
		/// logged.
		/// </summary>
		void AddReversionSection(TradeLog log, System.DateTime time, SessionContext context, LevelTracker levels, double range)
		{
			if (context == null || context.Calendar == null)
			{
				return;
			}

			var detector = context.Calendar;
			var report = detector.Slots[4];
			if (!ReflectionReader.HasField(detector, StringResources.aNA()))
			{
				log.Messages.Add(StringResources.aOj());
				return;
			}

			var bias = ReflectionReader.ReadInt(detector, StringResources.aNA());
			var active = ReflectionReader.ReadBool(detector, StringResources.aNc());
			var triggered = ReflectionReader.ReadBool(detector, StringResources.aND());
			var anchor = ReflectionReader.ReadDouble(detector, StringResources.aNB());
			var extreme = ReflectionReader.ReadDouble(detector, StringResources.aNb());
			var trigger = ReflectionReader.ReadDouble(detector, StringResources.aNC());
			var timeOfDay = time.TimeOfDay;
			// The window runs from after 09:30 to before 11:00, both ends exclusive.
			var inWindow = timeOfDay > new System.TimeSpan(9, 30, 0) && timeOfDay < new System.TimeSpan(11, 0, 0);
			var reportText = report != null ? CleanStatus(report.Footer) : StringResources.B();
			string status;
			// The first matching condition sets the status. A positive bias with an active state
			// wins even outside the window.
			if (bias > 0 && active)
			{
				status = StringResources.aOK();
			}
			else if (!inWindow)
			{
				// Outside the window, times from 11:00 up to 18:00 get aMk(), and earlier or later
				// times get aOL().
				status = StringResources.aOk() + (timeOfDay >= new System.TimeSpan(11, 0, 0) && timeOfDay < new System.TimeSpan(18, 0, 0) ? StringResources.aMk() : StringResources.aOL());
			}
			else if (report != null && report.SetupPhase == MpSetupPhase.Confirmado && bias < 0)
			{
				status = StringResources.aOl();
			}
			else if (report != null && report.SetupPhase == MpSetupPhase.Invalidado)
			{
				status = StringResources.aOM() + reportText;
			}
			else if (!active)
			{
				status = StringResources.aOm() + (reportText.Length > 0 ? reportText : StringResources.aON());
			}
			else if (!triggered)
			{
				status = StringResources.aOn();
			}
			else
			{
				status = StringResources.aOO();
			}

			// The alert rank is -1 only for a negative bias whose status contains rp(); all other
			// cases rank 0.
			AddStatus(log, StringResources.anA(), status, bias < 0 && status.Contains(StringResources.rp()) ? -1 : 0);
			// Drawing needs UseTimeFilter, an active state, and both anchor and extreme known.
			if (!Options.UseTimeFilter || !active || double.IsNaN(anchor) || double.IsNaN(extreme))
			{
				return;
			}

			var startDate = time.Date;
			var start = startDate.Add(new System.TimeSpan(9, 30, 0));
			var endDate = time.Date;
			var end = endDate.Add(new System.TimeSpan(11, 0, 0));
			// A positive bias draws only the anchor line and a label, with no panel.
			if (bias > 0)
			{
				log.Trades.Add(CreateLine(StringResources.anA(), StringResources.amX(), start, end, anchor, StringResources.aOo() + FormatPrice(anchor), true));
				log.Trades.Add(CreateLabel(StringResources.anA(), StringResources.amX(), start, anchor, StringResources.aOK(), 1));
				return;
			}

			var color = status.Contains(StringResources.rp()) ? StringResources.bc() : status.Contains(StringResources.HV()) ? StringResources.QF() : StringResources.amT();
			var span = System.Math.Abs(extreme - anchor);
			// The zone covers the fractions 0.362 to 0.768 of the anchor-to-extreme span, measured
			// upward from the anchor. Example: anchor 100, extreme 110, span 10 gives 103.62 to
			// 107.68. Span is absolute, so the zone lies above the anchor even when the extreme is
			// below it.
			var zoneLow = anchor + 0.362 * span;
			var zoneHigh = anchor + 0.768 * span;
			log.Trades.Add(CreateLine(StringResources.anA(), color, start, end, extreme, StringResources.aOP() + FormatPrice(extreme), true));
			log.Trades.Add(CreateLine(StringResources.anA(), color, start, end, anchor, StringResources.aOp() + FormatPrice(anchor), false));
			if (triggered)
			{
				// The zone is drawn only after the trigger; the marker below also needs a known
				// trigger price.
				log.Trades.Add(CreateZone(StringResources.anA(), color, start, end, zoneHigh, zoneLow, StringResources.aOQ(), -1));
			}

			if (triggered && !double.IsNaN(trigger))
			{
				log.Trades.Add(CreateMarker(StringResources.anA(), color, time, trigger, StringResources.aOq() + FormatPrice(trigger), -1));
			}

			log.Trades.Add(CreateLabel(StringResources.anA(), color, start, extreme, status, -1));
			// The stop sits above the trigger by the larger of two ticks and a quarter of the
			// range. Example: trigger 105, range 4 gives 106; range 1 gives max(0.5, 0.25) so
			// 105.5.
			var stop = !double.IsNaN(trigger) ? trigger + System.Math.Max(2 * MinTickSize, 0.25 * range) : double.NaN;
			// Always measured as a short from context.Ceiling. If the price is at or above the
			// stop, risk is not positive and the placeholder is returned.
			var reward = DescribeReward(-1, context.Ceiling, stop, levels, out var target, out var targetName);
			var details = new DetailBag
			{
				Caption = StringResources.anA(),
				Footer = color,
				RowCount = -1,
				ColumnCount = triggered ? 3 : 2
			};
			details.AddDetail(StringResources.Od(), StringResources.aOR());
			details.AddDetail(StringResources.Iz(), StringResources.bc());
			details.AddDetail(StringResources.Uj(), status.Replace(StringResources.aOk(), StringResources.B()));
			details.AddDetail(StringResources.qd(), StringResources.aOr() + FormatPrice(extreme) + StringResources.Ee() + FormatPrice(anchor) + (triggered ? StringResources.aOS() + FormatPrice(trigger) : StringResources.B()));
			details.AddDetail(StringResources.anG(), triggered ? StringResources.aOT() : StringResources.aOs());
			details.AddDetail(StringResources.anH(), double.IsNaN(target) ? targetName.Length > 0 ? targetName : StringResources.It() : FormatPrice(target) + StringResources.aM() + targetName + StringResources.aN());
			details.AddDetail(StringResources.anI(), reward);
			details.AddDetail(StringResources.anJ(), double.IsNaN(stop) ? StringResources.It() : FormatDistance(System.Math.Abs(context.Ceiling - stop)));
			details.AddDetail(StringResources.anK(), StringResources.aOt() + (double.IsNaN(stop) ? StringResources.B() : StringResources.aOU() + FormatPrice(stop) + StringResources.aN()));
			details.AddDetail(StringResources.anL(), StringResources.aOu() + FormatPrice(extreme) + StringResources.aOV());
			log.Notes.Add(details);
		}

		void AddZoneSection(TradeLog log, System.DateTime time, ZoneEngine engine)
		{
			// Without a zone engine only a fixed status is added.
			if (engine == null)
			{
				AddStatus(log, StringResources.UN(), StringResources.aOv(), 0);
				return;
			}

			// Grades 0, 7, 8 and 9 are excluded from both the status and the drawings.
			var zones = engine.Zones.Where(zone => zone.Grade != 7 && zone.Grade != 8 && zone.Grade != 9 && zone.Grade != 0).ToList();
			// The highest grade wins; on ties the earliest zone in the list does.
			var best = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(zones, zone => zone.Grade));
			// Direction wording follows Touches > 0. Footer is appended only when non-empty.
			var status = (best == null ? StringResources.aOw() : StringResources.aOW() + DescribeZoneGrade(best) + StringResources.a() + (best.Touches > 0 ? StringResources.bD() : StringResources.bc())) + (Footer.Length > 0 ? StringResources.aOX() + Footer : StringResources.B());
			// The rank is Touches only for a grade-6 best zone; otherwise it is 0.
			AddStatus(log, StringResources.UN(), status, best != null && best.Grade == 6 ? best.Touches : 0);
			if (!Options.UseStopFilter)
			{
				return;
			}

			// Zones are ranked by the distance from their midpoint to the last price, keeping
			// MaxOpenTrades. When the last price is NaN, each zone is measured against its own
			// upper edge, which gives half its height, so narrower zones come first. Example: a
			// 10–12 zone scores 1, a 10–20 zone scores 5.
			foreach (var zone in System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderBy(zones, item => System.Math.Abs((item.Upper + item.Lower) / 2 - (double.IsNaN(log.LastPrice) ? item.Upper : log.LastPrice))), Options.MaxOpenTrades))
			{
				var color = zone.Grade >= 2 ? StringResources.amT() : StringResources.amt();
				// Zones without a recorded first touch (MinValue) start at the report time.
				var start = zone.FirstTouchAt != System.DateTime.MinValue ? zone.FirstTouchAt : time;
				log.Trades.Add(CreateZone(StringResources.UN(), color, start, System.DateTime.MaxValue, zone.Upper, zone.Lower, StringResources.aOx() + zone.Code + StringResources.Bs() + (zone.Touches > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.a() + DescribeZoneGrade(zone) + StringResources.a() + zone.Tag + (zone.IsBear ? StringResources.aOY() : StringResources.B()) + (zone.HasFvg ? StringResources.aOy() : StringResources.B()) + (zone.IsBull ? StringResources.aOZ() : StringResources.B()), zone.Touches));
				// The label sits on the upper edge when Touches > 0, otherwise on the lower edge.
				// Extent thresholds of 70 and 50 pick one of three suffixes.
				log.Trades.Add(CreateLabel(StringResources.UN(), color, start, zone.Touches > 0 ? zone.Upper : zone.Lower, StringResources.aOx() + (zone.Touches > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.hE() + DescribeZoneGrade(zone) + StringResources.aOz() + (zone.Extent >= 70 ? StringResources.wr() : zone.Extent >= 50 ? StringResources.Tv() : StringResources.wS()), zone.Touches));
			}
		}

		/// <summary>
		/// Grades 1–6 and 10 have fixed text. Grade 1 depends on whether Age is zero. Grade 2
		/// appends Age, clamped to at least 1, so Age 0 prints 1. Any other grade is passed to
		/// ZoneEngine.StageLabel.
		/// </summary>
		static string DescribeZoneGrade(ZoneSnapshot zone)
		{
			switch (zone.Grade)
			{
				case 1:
					return zone.Age != 0 ? StringResources.aoA() : StringResources.aoa();
				case 2:
					return StringResources.aoB() + System.Math.Max(1, zone.Age);
				case 3:
					return StringResources.aob();
				case 4:
					return StringResources.rP();
				case 5:
					return StringResources.aoC();
				case 6:
					return StringResources.sJ();
				case 10:
					return StringResources.aoc();
				default:
					return ZoneEngine.StageLabel(zone.Grade);
			}
		}

		void AddBreakoutSection(TradeLog log, System.DateTime time, BreakoutEngine breakout, LevelTracker levels, TradePosition position)
		{
			// A missing or disabled breakout engine gets a fixed status and no drawings.
			if (breakout == null || !breakout.IsEnabled)
			{
				AddStatus(log, StringResources.Um(), StringResources.aoD(), 0);
				return;
			}

			// The alert carries the direction only from State 3 onward; earlier states rank 0.
			AddStatus(log, StringResources.Um(), StringResources.aod() + breakout.BuildStatus(), breakout.State >= 3 ? breakout.Direction : 0);
			// Drawing needs AllowLong, an engine day equal to the report date, and a known range
			// high.
			if (!Options.AllowLong || breakout.CurrentDay != time.Date || double.IsNaN(breakout.RangeHigh))
			{
				return;
			}

			var start = breakout.SessionOpenTime;
			// SessionOpenTime is used as a full timestamp, but the end is built from today's date
			// plus SessionEndTime.
			var end = time.Date.Add(breakout.SessionEndTime);
			var color = breakout.State >= 3 ? breakout.Direction > 0 ? StringResources.bD() : StringResources.bc() : breakout.State >= 1 ? StringResources.amT() : StringResources.amU();
			// The range box ends at RangeEndTime once the range is closed; until then it stretches
			// to the report time.
			log.Trades.Add(CreateZone(StringResources.Um(), StringResources.amU(), start, breakout.RangeClosed ? breakout.RangeEndTime : time, breakout.RangeHigh, breakout.RangeLow, StringResources.aoE() + FormatPrice(breakout.RangeLow) + StringResources.dr() + FormatPrice(breakout.RangeHigh), 0));
			log.Trades.Add(CreateLine(StringResources.Um(), StringResources.amU(), start, end, breakout.RangeHigh, StringResources.aoe() + FormatPrice(breakout.RangeHigh), false));
			log.Trades.Add(CreateLine(StringResources.Um(), StringResources.amU(), start, end, breakout.RangeLow, StringResources.aoF() + FormatPrice(breakout.RangeLow), false));
			log.Trades.Add(CreateLabel(StringResources.Um(), color, start, breakout.RangeHigh, StringResources.aod() + breakout.StatusText, breakout.Direction));
			// Each RecentLog entry with a numeric Score becomes a marker at that price. For the
			// aml() tag, the sign of StartIndex picks the direction text, and EndIndex > 1 picks
			// aMg() over aMG(), followed by the EndIndex count.
			foreach (var record in breakout.RecentLog)
			{
				if (!double.IsNaN(record.Score))
				{
					var recordColor = record.Tag == StringResources.aml() ? record.StartIndex > 0 ? StringResources.bD() : StringResources.bc() : record.Tag == StringResources.aMO() || record.Tag == StringResources.aMp() ? StringResources.QF() : record.Tag == StringResources.amf() ? StringResources.amf() : StringResources.amT();
					var text = record.Tag == StringResources.aml() ? (record.EndIndex > 1 ? StringResources.aMg() : StringResources.aMG()) + (record.StartIndex > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.ue() + record.EndIndex : record.Tag;
					log.Trades.Add(CreateMarker(StringResources.Um(), recordColor, record.Date, record.Score, text, record.StartIndex));
				}
			}

			// States 1 and 2 get a stop line, a target line and a panel; other states stop after
			// the markers.
			if (breakout.State == 1 || breakout.State == 2)
			{
				var direction = breakout.Direction;
				var level = direction > 0 ? breakout.RangeHigh : breakout.RangeLow;
				// The stop is TargetMultiple ticks beyond the extreme, against the trade. Example:
				// long, extreme 100, multiple 4, tick 0.25 gives 99.
				var stop = !double.IsNaN(breakout.ExtremePrice) ? breakout.ExtremePrice - direction * breakout.TargetMultiple * MinTickSize : double.NaN;
				if (!double.IsNaN(stop))
				{
					log.Trades.Add(CreateLine(StringResources.Um(), StringResources.Pw(), breakout.LastSignalTime, System.DateTime.MaxValue, stop, StringResources.aof() + FormatPrice(stop), true));
				}

				// Entry is the last price, or the range level when that is NaN. With no stop, a
				// stop the same distance from the level is used, so a target can still be found
				// while the distance row shows It().
				var reward = DescribeReward(direction, System.Double.IsNaN(log.LastPrice) ? level : log.LastPrice, double.IsNaN(stop) ? level - direction * breakout.TargetMultiple * MinTickSize : stop, levels, out var target, out var targetName);
				if (!double.IsNaN(target))
				{
					log.Trades.Add(CreateLine(StringResources.Um(), StringResources.amx(), breakout.EntryTime, System.DateTime.MaxValue, target, StringResources.aoG() + FormatPrice(target) + StringResources.aM() + targetName + StringResources.aN(), true));
				}

				var details = new DetailBag
				{
					Caption = StringResources.Um(),
					Footer = StringResources.amT(),
					RowCount = direction,
					ColumnCount = 3 + breakout.State
				};
				details.AddDetail(StringResources.Od(), StringResources.aog());
				details.AddDetail(StringResources.Iz(), (direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.aoH() + breakout.TradeCount);
				details.AddDetail(StringResources.Uj(), breakout.StatusText);
				details.AddDetail(StringResources.qd(), StringResources.aMj() + FormatPrice(breakout.RangeLow) + StringResources.iw() + FormatPrice(breakout.RangeHigh));
				details.AddDetail(StringResources.anG(), breakout.State == 1 ? StringResources.aoI() + FormatPrice(level) + StringResources.aMw() : StringResources.aoh());
				details.AddDetail(StringResources.anH(), double.IsNaN(target) ? targetName.Length > 0 ? targetName : StringResources.It() : FormatPrice(target) + StringResources.aM() + targetName + StringResources.aN());
				details.AddDetail(StringResources.anI(), reward + StringResources.aoi());
				details.AddDetail(StringResources.anJ(), double.IsNaN(stop) ? StringResources.It() : FormatDistance(System.Math.Abs((System.Double.IsNaN(log.LastPrice) ? level : log.LastPrice) - stop)));
				details.AddDetail(StringResources.anK(), StringResources.aoJ());
				details.AddDetail(StringResources.anL(), StringResources.aoj());
				log.Notes.Add(details);
			}
		}

		/// <summary>
		/// Draws fair value gaps for the 1, 5 and 15 timeframes and then graded blocks from
		/// levels.Engine. Both lists are ranked by distance to a reference price and capped by
		/// Options counts.
		/// </summary>
		void AddGapsAndBlocks(TradeLog log, System.DateTime time, LevelTracker levels, SessionContext context)
		{
			List<FairValueGap> gaps;
			if (levels == null)
			{
				return;
			}

			// The log's last price is used when known, otherwise the tracker's own last price.
			var referencePrice = !double.IsNaN(log.LastPrice) ? log.LastPrice : levels.LastPrice;
			var timeframes = new[]
			{
				1,
				5,
				15
			};
			for (var index = 0; index < timeframes.Length; index++)
			{
				var timeframe = timeframes[index];
				// && binds tighter than ||, so each timeframe is paired with its own option:
				// AllowShort for 1, ShowStops for 5, ShowTargets for 15.
				if (timeframe == 1 && !Options.AllowShort || timeframe == 5 && !Options.ShowStops || timeframe == 15 && !Options.ShowTargets)
				{
					continue;
				}

				// A gap qualifies when its BarIndex equals the timeframe and it is alive, or it
				// ended at most 30 minutes ago. The nearest FastPeriod gaps are kept.
				gaps = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderBy(levels.Engine.Gaps.Where(gap => gap.BarIndex == timeframe && (gap.Alive || gap.EndTime != System.DateTime.MinValue && (time - gap.EndTime).TotalMinutes <= 30)), gap => System.Math.Abs(gap.Mid - referencePrice)), Options.FastPeriod));
				foreach (var gap in gaps)
				{
					var color = gap.Alive ? gap.Direction > 0 ? StringResources.amu() : StringResources.amV() : gap.State == MpFvgState.Invalidado ? StringResources.QF() : StringResources.alJ();
					// The zone starts three bars of the timeframe before the close time; for 15
					// that is 45 minutes earlier.
					var start = gap.ClosedAt.AddMinutes(-3 * timeframe);
					// Extending gaps are open-ended; ended gaps stop at EndTime; the rest stop at
					// the report time.
					var end = gap.Extending ? System.DateTime.MaxValue : gap.EndTime != System.DateTime.MinValue ? gap.EndTime : time;
					// Labels equal to sF() are dropped and duplicates are removed before joining.
					var references = string.Join(StringResources.a(), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(gap.References.Where(reference => reference.Label != StringResources.sF()), reference => reference.Label))));
					log.Trades.Add(CreateZone(StringResources.aoK(), color, start, end, gap.Top, gap.Bottom, StringResources.aok() + timeframe + StringResources.aoL() + gap.DirName + StringResources.a() + gap.StateName + (references.Length > 0 ? StringResources.a() + references : StringResources.B()) + (gap.IsStale ? StringResources.aol() : StringResources.B()), gap.Direction));
				}
			}

			if (!Options.ShowLevels)
			{
				return;
			}

			// Only alive blocks graded A, B or C are kept. The char ordering puts A before B
			// before C, and ties are broken by distance to the reference price. SlowPeriod caps
			// the count.
			var blocks = System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(levels.Engine.Zones.Where(block => block.Alive && (block.Grade == 'A' || block.Grade == 'B' || block.Grade == 'C')), block => block.Grade), block => System.Math.Abs(block.Mid - referencePrice));
			foreach (var block in System.Linq.Enumerable.Take(blocks, Options.SlowPeriod))
			{
				var color = block.Grade == 'A' ? StringResources.amv() : block.Grade == 'B' ? StringResources.amW() : StringResources.amw();
				// The block starts 3 * Sequence minutes before InvalidatedAt.
				var zone = CreateZone(StringResources.mN(), color, block.InvalidatedAt.AddMinutes(-3 * block.Sequence), System.DateTime.MaxValue, block.Top, block.Bottom, StringResources.aoM() + block.Grade + StringResources.a() + block.Sequence + StringResources.aoL() + (block.Direction > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.a() + block.StateName + (block.Label.Length > 0 ? StringResources.a() + block.Label : StringResources.B()) + (block.IsFresh ? StringResources.aom() : StringResources.B()) + (block.Confluences > 0 ? StringResources.a() + block.DescribeFactors() : StringResources.B()) + StringResources.aoN() + FormatPrice(block.Mid), block.Direction);
				// Only A-grade zones are locked.
				zone.IsLocked = block.Grade == 'A';
				log.Trades.Add(zone);
				// A mid-price line is added with each block, starting with the zone and active.
				log.Trades.Add(CreateLine(StringResources.mN(), color, zone.CreatedAt, System.DateTime.MaxValue, block.Mid, StringResources.B(), true));
			}
		}

		/// <summary>
		/// Adds one warning per listed calendar slot whose report is present, has a non-empty
		/// footer not equal to MM(), and has a phase other than the default. Slots 4 and 15 are not
		/// in the list; they feed the reversion and retest sections, and slot 4 gets its own check
		/// below.
		/// </summary>
		void AddActiveSetups(TradeLog log, SessionContext context)
		{
			if (!Options.ShowStatus || context == null || context.Calendar == null)
			{
				return;
			}

			foreach (var slot in new[]
			{
				1,
				2,
				3,
				5,
				6,
				7,
				8,
				9,
				10,
				11,
				12,
				13,
				14
			})
			{
				var report = context.Calendar.Slots[slot];
				if (report == null || report.Footer == StringResources.MM() || report.Footer.Length == 0 || report.SetupPhase == default(MpSetupPhase))
				{
					continue;
				}

				// Slots 12 and 1 have fixed names; other slots use the report body, or nB() plus
				// the slot number when the body is empty.
				var name = slot == 12 ? StringResources.aon() : slot == 1 ? StringResources.aoO() : report.Body.Length > 0 ? report.Body : StringResources.nB() + slot;
				log.Warnings.Add(StringResources.aoo() + name + (report.Side > 0 ? StringResources.PL() : report.Side < 0 ? StringResources.Pk() : StringResources.B()) + StringResources.a() + CleanStatus(report.Footer));
			}

			var reversion = context.Calendar.Slots[4];
			// The slot 4 warning is added only for a positive side and a non-default phase.
			if (reversion != null && reversion.Side > 0 && reversion.SetupPhase != default(MpSetupPhase))
			{
				log.Warnings.Add(StringResources.aoP() + CleanStatus(reversion.Footer));
			}
		}
	}
}
