/*
 * Turns each cycle's setup signals into at most one entry command, and manages the stops and exits
 * of positions already open. Process is called once per bar. It refreshes the volatility filter,
 * the cooldowns and the excursion tracking, then collects setups from SetupBook plus any queued
 * PendingSignals and lets every open trade produce an exit or stop command. It then either waits
 * on an outstanding PendingEntry or picks a candidate. The pick is made by score or by fixed
 * priority, or through ProcessCandidates when LegacyMode is set. The candidate is checked with
 * EvaluateBlock and sized by BuildEntryOrder or BuildScaleInOrder. An entry is stored as
 * PendingEntry until the host reports the fill through OnExecutionFill, which builds a
 * TradePosition through CreateTrade; CloseTrade or CloseAllTrades later removes it. The trade tag
 * from NextTradeTag links the pending order, the open trade and the per-trade dictionaries, and
 * all log lists are trimmed to fixed sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Guard;
using Indicators;
using Licensing;
using Resources;
using VelneFenLib;
using Trading2;
using Trading3;
using TradeSetup = Trading3.TradeSetup;
using MarketSnapshot = Licensing.MarketSnapshot;
using SignalScore = App.Guard.SignalScore;
namespace App.Trading.Zones
{
	/// <summary>
	/// Process, the fill callbacks and the close methods all read and write the same unsynchronised
	/// fields (OpenTrades, PendingEntry, the logs and the dictionaries), so calls on one instance
	/// must not run at the same time.
	/// </summary>
	public sealed class AutoTrader
	{
		public const string ConflictWarningMessage = "SEÑALES CONTRARIAS EN LA MISMA VELA — NO TRADE";
		public const string ReservedCode = "IZE_T1SW";
		/// <summary>
		/// Column names for the rows LogSignal appends to TradeLog. The 31 names match, in order,
		/// the 31 values LogSignal joins. ProcessCandidates splits the last row on ';' and reads
		/// index 17 (BlockedReason), so reordering these columns changes what it reads.
		/// </summary>
		public const string TradeLogHeader = "Timestamp;Session;SetupId;VariantId;EventId;OpportunityId;Direction;EntryPrice;StopPrice;StopPoints;InstrumentSelected;Quantity;RiskUSD;RiskLimitUSD;RoutingReason;Executed;SuppressedByOverlap;BlockedReason;SignalValid;RawStructuralStop;EffectiveStop;MinStopApplied;Score;ScoreBelow60;ManagementProfile;ExecutedBy;ExecutionPriority;CandidatesSameOpportunity;VolatilityRatio;ATRRatio;WouldBlockVolatility";
		public const string Opening5RebreakTag = "OPENING5_REBREAK";
		public const string S7PlusTag = "S7_PLUS";
		public const string NqLr1Tag = "NQ_LR1";
		public const string Lr1FixedTag = "LR1_FIXED";
		public const string ConflictingSignalsMessage = "CONFLICTING_SIGNALS — LONG y SHORT confirmados en el mismo ciclo · NO TRADE";
		/// <summary>
		/// Column names for the rows BuildExecutionRow produces; its 29 values follow this order
		/// exactly, so a change to one needs the same change to the other.
		/// </summary>
		public const string ExecutionLogHeader = "Timestamp;SetupId;VariantId;Direction;AttemptNumber;State;OpportunityId;EventId;Entry;Stop;Target;RR;PotentialProfit;RiskUSD;Quantity;Instrument;SignalValid;Executed;BlockedReason;SuppressedByOverlap;ExecutedBy;SelectionReason;Candidates;MFE;MAE;Exit;ExitReason;FinalR;PnLUSD";

		public MpDireccion Direction;
		public MpContratosModo ContractsMode;
		public bool AllowScaling;
		public bool PrioritizeByScore;
		public bool LegacyMode;
		/// <summary>
		/// Called by CreateTrade with each newly opened trade and the order that opened it; any
		/// exception it throws is caught and discarded there.
		/// </summary>
		public Action<TradePosition, TradeCommand> OrderSubmitted;
		/// <summary>
		/// Incremented by ProcessCandidates when two or more candidates are ready on one side only;
		/// OverlapSignalCount is incremented when ready candidates exist on both sides.
		/// </summary>
		public int SingleSignalCount;
		public int OverlapSignalCount;
		public MpVolMode VolatilityMode;
		public MpStopModo StopMode;
		public MpObjetivoModo TargetMode;
		public bool UseOpeningFilter;
		public bool AllowMinimumSize;
		public bool AllowAveraging;
		public MpScaleMode ScaleMode;
		public MpNewsModo NewsMode;
		public MpAutoModo AutoMode;
		public EventCalendar NewsFilter;
		public TimeZoneInfo TimeZone;
		public MpAutoEstado AutoState;
		/// <summary>
		/// Set true when the current block reason came from a check that EvaluateBlock reports as
		/// avoidable; the overlap branches of Process reset it to false.
		/// </summary>
		public bool SuppressedByOverlap;
		/// <summary>
		/// Checked first by EvaluateBlock, so while set every entry is blocked whatever else holds;
		/// AutoOn exposes the inverse value.
		/// </summary>
		public bool AutoDisabled;
		/// <summary>
		/// Lets EvaluateBlock accept flagged or short data when the primary snapshot (index 0) is
		/// itself fine; it then writes an InfoNote instead of blocking.
		/// </summary>
		public bool AllowWithOpenCount;
		/// <summary>
		/// Any non-empty text blocks all entries and is returned as the block reason, marked
		/// avoidable.
		/// </summary>
		public string ManualBlockReason;
		/// <summary>
		/// The entry order sent to the host and not yet filled. While it is set Process builds no
		/// new entry; it is cleared by a matching fill, by a cancel when a block appears, or after
		/// MaxEntryAttempts cycles.
		/// </summary>
		public TradeCommand PendingEntry;
		/// <summary>
		/// Number of Process cycles PendingEntry has waited; reset to 0 whenever a new pending
		/// entry is stored.
		/// </summary>
		private int PendingEntryBars;
		/// <summary>
		/// In ConConfirmacion auto mode the built order is parked here instead of being sent;
		/// TakePendingOrder moves it to PendingEntry, and Process drops it after more than
		/// MaxEntryAttempts cycles.
		/// </summary>
		public TradeCommand ConfirmationOrder;
		private int ConfirmationBars;
		/// <summary>
		/// Armed by EvaluateBlock when the news filter reports window kind 2 and AllowReentry is
		/// set; entries then stay blocked until a non-provisional swing point newer than
		/// NewsSwingAfter appears.
		/// </summary>
		private bool WaitForSwingAfterNews;
		private DateTime NewsSwingAfter;
		public TradeSetup ActiveSetup;
		/// <summary>
		/// Supplies the nearest price levels MeasureCandidate uses for targets; when null every
		/// candidate falls back to FallbackStopMultiple times its risk.
		/// </summary>
		public LevelTracker StopProvider;
		/// <summary>
		/// When set, an unlicensed Process still manages open trades (exits, guards, stop moves)
		/// but stops at the second license check before any new entry.
		/// </summary>
		public bool LicenseExempt;
		/// <summary>
		/// Enables FilterPreCloseMessage, which can withhold the pre-close message from trades that
		/// use the session window.
		/// </summary>
		public bool ApplyNewsGuard2;
		/// <summary>
		/// Asked for every open trade whose own evaluation did not already produce an exit; a
		/// non-null result becomes an Exit command with that text.
		/// </summary>
		public Func<TradePosition, SessionContext, string> ExitGuard;
		/// <summary>
		/// Setups for which this returns false are copied to FilteredCandidates and removed before
		/// scoring, so they never reach ranking or logging.
		/// </summary>
		public Func<TradeSetup, bool> AcceptCandidate;
		/// <summary>
		/// When positive, caps the number of micro contracts in the NqOMnq routing and in
		/// TryAlternativeSizing; zero or less leaves the other caps alone.
		/// </summary>
		public int MaxOrderSize;
		public int RepeatCount;
		public int ReentryCount;
		public int ClusterCount;
		/// <summary>
		/// Needed by ScoreCandidates, ApplyRanking and LogScoreRows. Each of them does nothing
		/// while it is null, and an exception in ScoreCandidates or LogScoreRows sets it to null
		/// for all later cycles.
		/// </summary>
		public OpeningRangeAnalyzer MarketModel;
		public bool FlagBoost;
		public bool AllowPartialAdd;
		/// <summary>
		/// Counted each time ScoreCandidates turns a ready candidate into a blocked one.
		/// </summary>
		public int AdjustedCount;
		/// <summary>
		/// Counted when ApplyRanking puts a different candidate first than RankCandidates did.
		/// </summary>
		public int RankCorrections;
		public int PartialFillCount;
		/// <summary>
		/// Counted each time ApplyManagementProfile actually moves a trade's stop.
		/// </summary>
		public int TrailStepCount;
		/// <summary>
		/// Risk in USD of the last order routed through the NqOMnq sizing; BuildEntryOrder copies
		/// it into the order's TargetPrice field.
		/// </summary>
		public double LastRiskUsd;

		public bool SetupApertura { get { return SetupBook.useAperturaSignal; } set { SetupBook.useAperturaSignal = value; } }
		public bool SetupMotor { get { return SetupBook.MotorEnabled; } set { SetupBook.MotorEnabled = value; } }

		/// <summary>
		/// Lower values sort first in CompareByPriority. The rank is (position in
		/// SetupPriorityOrder + 1) × 10, plus 1 when Timeframe equals lH(). Example: P1 sits at
		/// position 7, giving 80, or 81 for its lH variant. A kind missing from the list gets (31 +
		/// 1) × 10 = 320, after every listed kind.
		/// </summary>
		public static int SetupRank(TradeSetup setup)
		{
			int index = Array.IndexOf(SetupPriorityOrder, setup.SetupKind);
			if (index < 0)
			{
				index = SetupPriorityOrder.Length;
			}
			return ((index + 1) * 10) + ((setup.Timeframe == StringResources.lH()) ? 1 : 0);
		}

		/// <summary>
		/// Builds a readable priority table with one line per listed kind, using the same numbers
		/// SetupRank produces. P1, P11 and P12 also get a "+1" line for their lH variant, so the
		/// table shows 34 lines for the 31 kinds.
		/// </summary>
		public static string DescribeSetupOrder()
		{
			List<string> lines = new List<string>();
			for (int index = 0; index < SetupPriorityOrder.Length; index++)
			{
				lines.Add(((index + 1) * 10).ToString(CultureInfo.InvariantCulture) + StringResources.Bs() + SetupDescriptor.KindToText(SetupPriorityOrder[index]));
				if (SetupPriorityOrder[index] == MpSetupKind.P1 || SetupPriorityOrder[index] == MpSetupKind.P11 || SetupPriorityOrder[index] == MpSetupKind.P12)
				{
					lines.Add((((index + 1) * 10) + 1).ToString(CultureInfo.InvariantCulture) + StringResources.Bs() + SetupDescriptor.KindToText(SetupPriorityOrder[index]) + StringResources.my());
				}
			}
			return string.Join(Environment.NewLine, lines.ToArray());
		}

		/// <summary>
		/// Short source label used in candidate lists. The fixed timeframe classes map to fixed
		/// texts, and external codes show their own timeframe. Any other setup takes the fourth
		/// '-'-separated piece of FormatSetupLabel's text, built with DateTime.MinValue as the
		/// time, plus mZ for lH timeframes.
		/// </summary>
		private static string DescribeSource(TradeSetup setup)
		{
			if (IsCoreSignal(setup))
			{
				return StringResources.UN();
			}
			if (IsConflictSignal(setup))
			{
				return StringResources.Um();
			}
			if (IsRebreakSignal(setup))
			{
				return StringResources.Un();
			}
			if (IsPendingSignal(setup))
			{
				return StringResources.aop();
			}
			if (IsExternalSignal(setup))
			{
				return setup.Timeframe;
			}
			string label = FormatSetupLabel(DateTime.MinValue, setup.SetupKind, setup.Rank).Split(new char[]
			{
				'-'
			})[3];
			return label + ((setup.Timeframe == StringResources.lH()) ? StringResources.mZ() : StringResources.B());
		}

		/// <summary>
		/// Turns a block reason into a compact operational name for the BlockedReason column. After
		/// the known prefixes are stripped, the text from the first mz onward is returned when
		/// present; otherwise one of three tags is put in front, chosen by whether the text starts
		/// with NA or contains Na, NB or Nb.
		/// </summary>
		private static string OperationalName(string name)
		{
			string stripped = StripPrefixes(name);
			int index = stripped.IndexOf(StringResources.mz(), StringComparison.Ordinal);
			if (index >= 0)
			{
				return stripped.Substring(index);
			}
			return (stripped.StartsWith(StringResources.NA(), StringComparison.Ordinal) ? StringResources.ND() : stripped.Contains(StringResources.Na()) || stripped.Contains(StringResources.NB()) || stripped.Contains(StringResources.Nb()) ? StringResources.Nc() : StringResources.NC()) + stripped;
		}

		/// <summary>
		/// The Is*Signal helpers classify a setup only by the marker string in its Timeframe; each
		/// returns false for a null setup.
		/// </summary>
		public static bool IsCoreSignal(TradeSetup setup)
		{
			return setup != null && setup.Timeframe == StringResources.aoQ();
		}

		/// <summary>
		/// Category text for logs and status. A prefixed timeframe is tested first and returned as
		/// is; then come the core, conflict, rebreak, pending and external classes; any other setup
		/// is named by its kind.
		/// </summary>
		public static string GetCategory(TradeSetup setup)
		{
			if (IsPrefixedSignal(setup))
			{
				return setup.Timeframe;
			}
			if (!IsCoreSignal(setup))
			{
				if (!IsConflictSignal(setup))
				{
					if (!IsRebreakSignal(setup))
					{
						if (!IsPendingSignal(setup))
						{
							if (!IsExternalSignal(setup))
							{
								return SetupDescriptor.KindToText(setup.SetupKind);
							}
							return setup.Timeframe;
						}
						return StringResources.aoq();
					}
					return StringResources.aNW();
				}
				return StringResources.aNv();
			}
			return StringResources.aNV();
		}

		/// <summary>
		/// 1-based position of the setup in RankedSetups, which ProcessCandidates fills in final
		/// order; 99 when the setup is not there.
		/// </summary>
		private int CanonicalPosition(TradeSetup setup)
		{
			int index = RankedSetups.IndexOf(setup);
			if (index >= 0)
			{
				return index + 1;
			}
			return 99;
		}

		/// <summary>
		/// Priority shown in logs: the fixed SetupRank normally, the ranked position when
		/// LegacyMode is on.
		/// </summary>
		private string PriorityText(TradeSetup setup)
		{
			if (!LegacyMode)
			{
				int rank = SetupRank(setup);
				return rank.ToString(CultureInfo.InvariantCulture);
			}
			return this.CanonicalPosition(setup).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// An empty StrategyFilterSetups set means every kind counts as filtered when the mode is
		/// StrategyFilter.
		/// </summary>
		private bool IsVolatilityFiltered(MpSetupKind kind)
		{
			return VolatilityMode == MpVolMode.StrategyFilter && (StrategyFilterSetups.Count == 0 || StrategyFilterSetups.Contains(kind));
		}

		private static string FormatPrice(double value)
		{
			if (!double.IsNaN(value))
			{
				return value.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
			}
			return StringResources.B();
		}

		/// <summary>
		/// Returns the key of an earlier entry in the same direction within MatchWindowMinutes, or
		/// null. Records older than the window are deleted first, so the list only holds recent
		/// entries and OpportunityLabel can no longer find a pruned key. Example with a 10-minute
		/// window: a long registered at 10:00 blocks a long at 10:08; at 10:11 the record is gone
		/// and the long is allowed.
		/// </summary>
		private string FindOpportunityKey(int direction, DateTime time)
		{
			OpportunityRecords.RemoveAll(record => (time - record.Time).TotalMinutes > MatchWindowMinutes);
			OpportunityRecord found = OpportunityRecords.Find(record => record.Direction == direction && Math.Abs((time - record.Time).TotalMinutes) <= MatchWindowMinutes);
			if (found == null)
			{
				return null;
			}
			return found.Key;
		}

		private string OpportunityLabel(string key)
		{
			OpportunityRecord found = OpportunityRecords.Find(record => record.Key == key);
			if (found == null)
			{
				return StringResources.B();
			}
			return found.Label;
		}

		/// <summary>
		/// Registers an executed entry so later signals on the same side within the window count as
		/// the same opportunity. The key is built from the time and the direction; if that key
		/// already exists, a suffix starting at 2 is added (base + Bb + "2", then "3"), so keys
		/// stay unique.
		/// </summary>
		private string RegisterOpportunity(int direction, DateTime time, string label)
		{
			int suffix = 1;
			string baseKey = StringResources.Nd() + time.ToString(StringResources.NE(), CultureInfo.InvariantCulture);
			baseKey = baseKey + StringResources.Bb() + ((direction > 0) ? StringResources.bD() : StringResources.bc());
			string key = baseKey;
			while (OpportunityRecords.Exists(record => record.Key == key))
			{
				key = baseKey + StringResources.Bb() + ++suffix;
			}
			OpportunityRecords.Add(new OpportunityRecord
			{
				Time = time,
				Direction = direction,
				Key = key,
				Label = label
			});
			return key;
		}

		/// <summary>
		/// The result fills the ManagementProfile column and becomes the order's Suffix, which
		/// CreateTrade turns into the trade's ClosingTag. Rebreak and VWAP-mode setups get fixed
		/// texts. A setup with a positive R target gets its Comment, or NF when that is empty.
		/// Other setups get lb unless their kind is in ExcludedSetups, which gives Ne, the tag
		/// CreateTrade links to its 3R trailing setup.
		/// </summary>
		public string GetSkipReason(TradeSetup setup)
		{
			if (IsRebreakSignal(setup))
			{
				return StringResources.aoR();
			}
			if (setup != null && P5Session.IsVwapMode(setup.Timeframe))
			{
				return StringResources.aor();
			}
			if (setup.Target > 0d)
			{
				if (setup.Comment.Length <= 0)
				{
					return StringResources.NF();
				}
				return setup.Comment;
			}
			if (!ExcludedSetups.Contains(setup.SetupKind))
			{
				return StringResources.lb();
			}
			return StringResources.Ne();
		}

		/// <summary>
		/// Event label for a setup. Tradeable classes build it from nb, the time, a class marker
		/// and a direction tag; others use FormatSetupLabel and add mZ for the lH timeframe.
		/// </summary>
		public static string FormatTradeLabel(DateTime time, TradeSetup setup)
		{
			if (IsTradeable(setup))
			{
				return StringResources.nb() + time.ToString(StringResources.nC(), CultureInfo.InvariantCulture) + (IsCoreSignal(setup) ? StringResources.aot() : IsRebreakSignal(setup) ? StringResources.aoT() : IsPendingSignal(setup) ? StringResources.aos() : IsExternalSignal(setup) ? (StringResources.Ba() + setup.Timeframe + StringResources.Ba()) : StringResources.aoS()) + ((setup.Rank > 0) ? StringResources.nc() : StringResources.NV());
			}
			return FormatSetupLabel(time, setup.SetupKind, setup.Rank) + ((setup.Timeframe == StringResources.lH()) ? StringResources.mZ() : StringResources.B());
		}

		/// <summary>
		/// Appends one 31-column row to TradeLog and updates LastTradeLine. Rows for executed
		/// orders or for the sizing rejections tagged Nf or NG take the raw and effective stops
		/// from the RawStop and EffectiveStop fields that the last BuildEntryOrder call set. Other
		/// rows use the setup's own stop and NaN.
		/// </summary>
		private void LogSignal(SessionContext context, TradeSetup setup, double entry, double stop, string instrument, int quantity, double riskUsd, double riskLimit, string routing, bool executed, bool suppressed, string blockedReason, string opportunityId)
		{
			// Stop distance in points, NaN when either price is NaN so the column is left blank
			// rather than showing a false number.
			double stopPoints;
			if (double.IsNaN(stop) || double.IsNaN(entry))
			{
				stopPoints = double.NaN;
			}
			else
			{
				stopPoints = Math.Abs(entry - stop);
			}
			double rawStop = ((executed || routing == StringResources.Nf() || routing == StringResources.NG()) ? RawStop : setup.Risk);
			double effectiveStop = ((executed || routing == StringResources.Nf() || routing == StringResources.NG()) ? EffectiveStop : double.NaN);
			// The MinStopApplied column is yes only when both stops are known and differ by more
			// than 1e-9, meaning BuildEntryOrder widened or replaced the raw stop. Free-text block
			// reasons have Bp replaced by BS so they cannot add extra columns.
			TradeLog.Add(string.Join(StringResources.Bp(), new string[]
			{
				context.CurrentTime.ToString(StringResources.BQ(), CultureInfo.InvariantCulture),
				MarketSchedule.SessionNameAt(context.CurrentTime),
				GetCategory(setup),
				setup.Timeframe,
				FormatTradeLabel(context.CurrentTime, setup),
				opportunityId ?? StringResources.B(),
				((setup.Rank > 0) ? StringResources.bD() : StringResources.bc()),
				FormatPrice(entry),
				FormatPrice(stop),
				FormatPrice(stopPoints),
				instrument,
				quantity.ToString(CultureInfo.InvariantCulture),
				FormatPrice(riskUsd),
				FormatPrice(riskLimit),
				routing,
				(executed ? StringResources.NH() : StringResources.Ng()),
				(suppressed ? StringResources.NH() : StringResources.Ng()),
				(blockedReason ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()),
				StringResources.NH(),
				FormatPrice(rawStop),
				FormatPrice(effectiveStop),
				(!double.IsNaN(rawStop) && !double.IsNaN(effectiveStop) && Math.Abs(rawStop - effectiveStop) > 1E-09) ? StringResources.NH() : StringResources.Ng(),
				double.IsNaN(setup.Score) ? StringResources.B() : setup.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture),
				((!double.IsNaN(setup.Score) && setup.Score < 60.0) ? StringResources.NH() : StringResources.Ng()),
				this.GetSkipReason(setup),
				(executed ? (GetCategory(setup) + ((setup.Timeframe != StringResources.lC()) ? (StringResources.a() + setup.Timeframe) : StringResources.B())) : ((suppressed && opportunityId != null) ? this.OpportunityLabel(opportunityId) : StringResources.B())),
				this.PriorityText(setup),
				(setup.Rank > 0) ? LongCandidatesText : ShortCandidatesText,
				double.IsNaN(VolatilityFilter.CurrentRatio) ? StringResources.B() : VolatilityFilter.CurrentRatio.ToString(StringResources.Bq(), CultureInfo.InvariantCulture),
				double.IsNaN(VolatilityFilter.CurrentSpikeRatio) ? StringResources.B() : VolatilityFilter.CurrentSpikeRatio.ToString(StringResources.Bq(), CultureInfo.InvariantCulture),
				VolatilityFilter.IsBlocked(context.CurrentTime) ? StringResources.NH() : StringResources.Ng()
			}));
			// Keeps at most 500 rows; the oldest row is dropped first.
			if (TradeLog.Count > 500)
			{
				TradeLog.RemoveAt(0);
			}
			// One-line summary of the latest decision: routing, quantity and instrument when
			// executed; the opportunity id when suppressed; otherwise the block reason.
			this.LastTradeLine = context.CurrentTime.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + StringResources.Bs() + GetCategory(setup) + StringResources.Bs() + ((setup.Rank > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.a() + (executed ? (routing + StringResources.Ee() + quantity + StringResources.Bs() + instrument) : suppressed ? (StringResources.Nh() + opportunityId + StringResources.aN()) : blockedReason);
		}

		/// <summary>
		/// Scores a setup from 0 to 100, starting at 30 and adding or subtracting points per market
		/// factor, and stores the result in setup.Score. Example: structure aligned (+15), momentum
		/// aligned (+10) and a risk of 0.5 range (+5) give 60, exactly the default MinimumScore.
		/// </summary>
		public static double ComputeConfidence(SessionContext context, TradeSetup setup, double tickSize)
		{
			// Notes are cleared first because the same setup object can be scored again in later
			// cycles, and old notes would otherwise pile up.
			setup.Notes.Clear();
			int side = setup.Rank;
			double score = 30.0;
			// Reference range for the distance tests: the context's slippage when positive, else 8
			// ticks (2.0 points at the default 0.25 tick).
			double range = ((context.Slippage > 0.0) ? context.Slippage : (8.0 * tickSize));
			// Each adjustment is also recorded as a note. Positive ones start with HK, which lets
			// TopReasons put them first.
			Action<double, string> add = delegate(double points, string reason)
			{
				score += points;
				setup.Notes.Add(((points >= 0.0) ? StringResources.HK() : StringResources.B()) + points.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Bs() + reason);
			};
			// Structure in the setup's direction adds 15. Opposing structure costs 20, except
			// while it is in PrimeraRuptura or RupturaEnFormacion, where no penalty applies.
			if (context.Context != null && context.Context.Direction != 0)
			{
				if (context.Context.Direction == side)
				{
					add(15.0, StringResources.NI());
				}
				else if (context.Context.State != MpStructState.PrimeraRuptura && context.Context.State != MpStructState.RupturaEnFormacion)
				{
					add(-20.0, StringResources.Ni());
				}
			}
			// Momentum counts only once its analysis is ready and its bias is non-zero: aligned
			// adds 10, and opposed costs 15 only when its strength is at least 0.5.
			if (context.Momentum != null && context.Momentum.PrimaryAnalysis != null && context.Momentum.PrimaryAnalysis.IsReady && context.Momentum.PrimaryAnalysis.Bias != 0)
			{
				if (context.Momentum.PrimaryAnalysis.Bias == side)
				{
					add(10.0, StringResources.NJ());
				}
				else if (context.Momentum.PrimaryAnalysis.Strength >= 0.5)
				{
					add(-15.0, StringResources.Nj());
				}
			}
			// Sign of (Ceiling − Poc) × side decides +10 or −5 whenever the context is active and
			// Poc is known.
			if (context.IsActive && !double.IsNaN(context.Poc))
			{
				if ((context.Ceiling - context.Poc) * side > 0.0)
				{
					add(10.0, StringResources.NK());
				}
				else
				{
					add(-5.0, StringResources.Nk());
				}
			}
			// Compares Ask with Ceiling in the trade direction. Example with range 2.0: a distance
			// of 1.5 on the trade side costs 10, 2.5 on the other side adds 5, and 3.5 on the
			// other side changes nothing.
			if (context.IsClosing && !double.IsNaN(context.Ask))
			{
				double askDistance = (context.Ask - context.Ceiling) * side;
				if (askDistance > 0.0 && askDistance < 1.0 * range)
				{
					add(-10.0, StringResources.NL());
				}
				else if (askDistance < 0.0 && -askDistance < 1.5 * range)
				{
					add(5.0, StringResources.Nl());
				}
			}
			// Values of Floor within ±0.1 are treated as neutral; beyond that its sign against the
			// side adds 10, or costs 10 only while the context is open.
			if (Math.Abs(context.Floor) > 0.1)
			{
				if (context.Floor * side > 0.0)
				{
					add(10.0, StringResources.NM() + (context.IsOpen ? StringResources.Nm() : StringResources.B()) + StringResources.NN());
				}
				else if (context.IsOpen)
				{
					add(-10.0, StringResources.Nn());
				}
			}
			// The balance of RetryCount against MaxRetries is read from the side that FillCount
			// names, so a positive balance always favours the setup's direction.
			if (context.Trend != null && context.Trend.FillCount != 0 && context.Trend.RetryCount + context.Trend.MaxRetries > 0)
			{
				int balance = ((context.Trend.FillCount == side) ? (context.Trend.RetryCount - context.Trend.MaxRetries) : (context.Trend.MaxRetries - context.Trend.RetryCount));
				if (balance > 0)
				{
					add(10.0, StringResources.NO());
				}
				else if (balance < 0)
				{
					add(-10.0, StringResources.No());
				}
			}
			// A StopLoss level more than 1.5 ranges from Ceiling costs 20 (more than 3.0 points at
			// range 2.0).
			double stopLoss = (!double.IsNaN(setup.StopLoss) ? setup.StopLoss : double.NaN);
			if (!double.IsNaN(stopLoss) && Math.Abs(context.Ceiling - stopLoss) > 1.5 * range)
			{
				add(-20.0, StringResources.NP());
			}
			// Risk is the distance from Entry to the stop held in setup.Risk. Example with range
			// 2.0: a 1-point risk (ratio 0.5) adds 5, a 6-point risk (ratio 3.0) costs 10.
			double risk = Math.Abs(setup.Entry - setup.Risk);
			if (!double.IsNaN(risk) && risk > 0.0)
			{
				double riskRatio = risk / range;
				if (riskRatio >= 0.4 && riskRatio <= 2.5)
				{
					add(5.0, StringResources.Np());
				}
				else
				{
					add(-10.0, (riskRatio < 0.4) ? StringResources.Nq() : StringResources.NQ());
				}
			}
			// With a take-profit, a reward of at least 2R adds 5. Without one, the room left
			// before the price reference is checked instead, and less room than the risk costs 5.
			if (!double.IsNaN(setup.TakeProfit) && risk > 0.0)
			{
				double reward = Math.Abs(setup.TakeProfit - setup.Entry) / risk;
				if (reward >= 2.0)
				{
					add(5.0, StringResources.NR() + reward.ToString(StringResources.BX(), CultureInfo.InvariantCulture));
				}
			}
			else if (!double.IsNaN(context.Mid) && !double.IsNaN(context.Last) && risk > 0.0)
			{
				double room = ((side > 0) ? (context.Last - context.Ceiling) : (context.Ceiling - context.Mid));
				if (room > 0.0 && room < risk)
				{
					add(-5.0, StringResources.Nr());
				}
			}
			// Clamped so many penalties cannot go below 0 and many bonuses cannot exceed 100.
			setup.Score = Math.Max(0.0, Math.Min(100.0, score));
			return setup.Score;
		}

		private static string ScoreSummary(TradeSetup setup)
		{
			return GetCategory(setup) + StringResources.Bs() + ((setup.Rank > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.a() + setup.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.NS();
		}

		/// <summary>
		/// Rebuilds the two summary texts from SetupBook, skipping setups in phase 0, Invalidado,
		/// or with description MM. Names are cut at Ns and given a direction mark; SummaryText
		/// lists every active setup with its count, and SummaryLongText lists only those Preparando
		/// or Confirmado, each falling back to kp when empty.
		/// </summary>
		private void UpdateSetupSummary()
		{
			List<string> active = new List<string>();
			List<string> preparing = new List<string>();
			foreach (SetupDescriptor descriptor in this.SetupBook.setupsByKind.Values)
			{
				if (!(descriptor.Description == StringResources.MM()) && descriptor.Phase != 0 && descriptor.Phase != MpSetupPhase.Invalidado)
				{
					string name = SetupDescriptor.KindToText(descriptor.Kind);
					int cut = name.IndexOf(StringResources.Ns(), StringComparison.Ordinal);
					if (cut > 0)
					{
						name = name.Substring(0, cut);
					}
					name = name + ((descriptor.Rank > 0) ? StringResources.Nt() : ((descriptor.Rank < 0) ? StringResources.NT() : StringResources.B()));
					active.Add(name);
					if (descriptor.Phase == MpSetupPhase.Preparando || descriptor.Phase == MpSetupPhase.Confirmado)
					{
						preparing.Add(name);
					}
				}
			}
			this.SummaryText = ((active.Count == 0) ? StringResources.kp() : (active.Count + StringResources.a() + string.Join(StringResources.Bt(), active.ToArray())));
			this.SummaryLongText = ((preparing.Count == 0) ? StringResources.kp() : string.Join(StringResources.Bt(), preparing.ToArray()));
		}

		/// <summary>
		/// Builds the event label from the time, a kind name and a direction tag. Kinds P9 to P15
		/// are numbered as their enum value minus 9, and unlisted kinds use nB with their enum
		/// value minus 1, so changing the enum's numbering changes these labels.
		/// </summary>
		public static string FormatSetupLabel(DateTime time, MpSetupKind kind, int direction)
		{
			string name;
			switch (kind)
			{
			case MpSetupKind.Apertura:
				name = StringResources.NU();
				break;
			case MpSetupKind.Apertura5:
				name = StringResources.Nu();
				break;
			case MpSetupKind.P9:
			case MpSetupKind.P10:
			case MpSetupKind.P11:
			case MpSetupKind.P12:
			case MpSetupKind.P13:
			case MpSetupKind.P14:
			case MpSetupKind.P15:
				name = (StringResources.NV() + ((int)kind - 10 + 1).ToString(CultureInfo.InvariantCulture));
				break;
			case MpSetupKind.RupturaEstructural:
				name = StringResources.Nv();
				break;
			case MpSetupKind.RupturaTren:
				name = StringResources.NW();
				break;
			case MpSetupKind.ReaccionVwap:
				name = StringResources.cW();
				break;
			case MpSetupKind.ReaccionPoc:
				name = StringResources.hv();
				break;
			case MpSetupKind.ReaccionZona:
				name = StringResources.mN();
				break;
			case MpSetupKind.Reversion:
				name = StringResources.Nw();
				break;
			case MpSetupKind.S11:
				name = StringResources.NX();
				break;
			case MpSetupKind.S12:
				name = StringResources.Nx();
				break;
			case MpSetupKind.S11V2:
				name = StringResources.NY();
				break;
			case MpSetupKind.S12V2:
				name = StringResources.Ny();
				break;
			case MpSetupKind.Motor:
				name = StringResources.NZ();
				break;
			case MpSetupKind.OsE1:
				name = StringResources.Nz();
				break;
			case MpSetupKind.OsE2:
				name = StringResources.nA();
				break;
			case MpSetupKind.OsE3A:
				name = StringResources.na();
				break;
			default:
				name = (StringResources.nB() + ((int)kind - 2 + 1).ToString(CultureInfo.InvariantCulture));
				break;
			}
			return StringResources.nb() + time.ToString(StringResources.nC(), CultureInfo.InvariantCulture) + StringResources.Ba() + name + StringResources.Ba() + ((direction > 0) ? StringResources.nc() : StringResources.NV());
		}

		/// <summary>
		/// Returns null when one more entry may be added to the open trade, otherwise the reason it
		/// may not. A trade with no recorded fills counts as one fill, so with MaxSameSideOrders 3
		/// a trade with two fills may add and one with three may not. The same signal may never add
		/// twice, and Ceiling must still be beyond the stop.
		/// </summary>
		public string CheckScalingAllowed(SessionContext context, TradeSetup setup, TradePosition trade)
		{
			int fills = Math.Max(1, trade.Fills.Count);
			if (fills >= Math.Max(1, MaxSameSideOrders))
			{
				return StringResources.nD() + fills + StringResources.bi() + MaxSameSideOrders + StringResources.aN();
			}
			string label = FormatSetupLabel(context.CurrentTime, setup.SetupKind, setup.Rank);
			if (setup.Headline == trade.ExitTag || trade.FirstFillTag == label || trade.Fills.Exists(fill => fill.Source == label))
			{
				return StringResources.nd();
			}
			if ((context.Ceiling - trade.StopPrice) * trade.Side <= 0.0)
			{
				return StringResources.nE();
			}
			// Controlled averaging may add against the position, unless structure has confirmed a
			// change against the trade or Ceiling is less than half a unit of risk from the stop.
			if (ScaleMode == MpScaleMode.PromediacionControlada)
			{
				if (context.Context != null && context.Context.Direction == -trade.Side && context.Context.State == MpStructState.CambioConfirmado)
				{
					return StringResources.ne();
				}
				if (trade.RiskPerUnit > 0.0 && (context.Ceiling - trade.StopPrice) * trade.Side < 0.5 * trade.RiskPerUnit)
				{
					return StringResources.nF();
				}
				return null;
			}
			// Any other mode only adds in profit: Ceiling must be beyond both the average entry
			// and the last fill price.
			if ((context.Ceiling - trade.EntryPrice) * trade.Side <= 0.0)
			{
				return StringResources.nf();
			}
			if ((context.Ceiling - trade.LastFill) * trade.Side <= 0.0)
			{
				return StringResources.nG();
			}
			return null;
		}

		/// <summary>
		/// Sizes an add-on to the open trade, keeping its current stop. The budget is the larger of
		/// MaxStopDistance × weight (at least 0.05) and the first fill's risk, less the trade's
		/// positive floating P&amp;L. Example: budget 100, floating 20, 6 points to the stop at 2
		/// per point: floor(80 / 12) = 6 lots. That is then capped at the first fill's 1 lot and at
		/// MaxSizeUnits 2 − 1 held = 1.
		/// </summary>
		private TradeCommand BuildScaleInOrder(SessionContext context, TradeSetup setup, TradePosition trade)
		{
			SizingNote = StringResources.B();
			SizingDetail = StringResources.B();
			double entry = Math.Round(context.Ceiling / TickSize) * TickSize;
			double stop = trade.StopPrice;
			double riskPerContract = (entry - stop) * trade.Side * PointValue;
			double baseLots = ((trade.Fills.Count > 0) ? trade.Fills[0].Lots : trade.Quantity);
			double initialRisk = trade.RiskPerUnit * baseLots * PointValue;
			double budget = Math.Max(MaxStopDistance * Math.Max(0.05, setup.Weight), initialRisk);
			double openRisk = Math.Max(0.0, trade.FloatingPnl(PointValue));
			int lots = ((riskPerContract <= 0.0) ? 0 : ((int)Math.Floor((budget - openRisk) / riskPerContract)));
			lots = Math.Min(lots, (int)baseLots);
			lots = Math.Min(lots, Math.Max(1, MaxSizeUnits) - trade.Quantity);
			// Entry number for labels and tags; the first add-on to a trade with one fill is entry
			// 2.
			int step = Math.Max(1, trade.Fills.Count) + 1;
			if (lots < 1)
			{
				SizingNote = StringResources.ng() + step + StringResources.nH() + openRisk.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.nh() + riskPerContract.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.nI() + budget.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ls() + ((trade.Quantity >= MaxSizeUnits) ? (StringResources.ni() + MaxSizeUnits + StringResources.aN()) : StringResources.B());
				this.LogBlock(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, SizingNote);
				return null;
			}
			double totalRisk = openRisk + (lots * riskPerContract);
			SizingDetail = StringResources.ng() + step + StringResources.nJ() + openRisk.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.nj() + totalRisk.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.nK() + budget.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Lc();
			// StopLevel carries the entry price and MovedStop the protective stop, the convention
			// all orders in this class follow. Source names the parent trade, which makes
			// OnExecutionFill add the fill to it instead of opening a new trade.
			return new TradeCommand
			{
				Kind = MpCmdKind.Enter,
				Index = trade.Side,
				Lots = lots,
				StopLevel = entry,
				MovedStop = stop,
				LimitPrice = trade.PendingStop,
				Detail = (IsTradeable(setup) ? ExternalDetail(setup) : SetupDescriptor.KindToText(setup.SetupKind)),
				SetupKind = setup.SetupKind,
				Reason = setup.Headline,
				Remark = (IsTradeable(setup) ? FormatTradeLabel(context.CurrentTime, setup) : FormatSetupLabel(context.CurrentTime, setup.SetupKind, setup.Rank)),
				Message = StringResources.ng() + step + StringResources.hE() + setup.Detail + StringResources.a() + SizingDetail,
				Weight = setup.Weight,
				Tag = trade.DefaultNote + StringResources.nk() + step,
				Source = trade.DefaultNote,
				Repeat = step,
				IsFinal = true
			};
		}

		/// <summary>
		/// Maps a free-text block reason to a fixed category for status texts by testing substrings
		/// of the upper-cased text in a fixed order; the first match wins, so reordering the tests
		/// changes results. Null is treated as B() and unmatched text gives Oa.
		/// </summary>
		public static string NormalizeSetupName(string reason)
		{
			string text = (reason ?? StringResources.B()).ToUpperInvariant();
			if (text.Contains(StringResources.nL()))
			{
				return StringResources.nl();
			}
			if (text.Contains(StringResources.nM()))
			{
				return StringResources.nm();
			}
			if (text.Contains(StringResources.nN()))
			{
				return StringResources.nn();
			}
			if (text.Contains(StringResources.nO()) || text.Contains(StringResources.Is()) || text.Contains(StringResources.no()) || text.Contains(StringResources.nP()))
			{
				if (!text.Contains(StringResources.np()) && !text.Contains(StringResources.nQ()) && !text.Contains(StringResources.nq()))
				{
					return StringResources.nO();
				}
				return StringResources.np();
			}
			if (text.Contains(StringResources.Na()) || text.Contains(StringResources.NB()) || text.Contains(StringResources.Nb()))
			{
				return StringResources.Na();
			}
			if (text.Contains(StringResources.Dd()))
			{
				return StringResources.Dd();
			}
			if (text.Contains(StringResources.nR()) || text.Contains(StringResources.nr()))
			{
				return StringResources.nS();
			}
			if (text.Contains(StringResources.ns()))
			{
				return StringResources.nT();
			}
			if (text.Contains(StringResources.nt()) || text.Contains(StringResources.nU()) || text.Contains(StringResources.kM()) || text.Contains(StringResources.nu()))
			{
				return StringResources.nV();
			}
			if (text.Contains(StringResources.Iz()))
			{
				return StringResources.nv();
			}
			if (text.Contains(StringResources.nW()) || text.Contains(StringResources.nw()) || text.Contains(StringResources.nX()))
			{
				return StringResources.nx();
			}
			if (text.Contains(StringResources.nY()))
			{
				return StringResources.ny();
			}
			if (text.Contains(StringResources.nZ()) || text.Contains(StringResources.nz()))
			{
				return StringResources.OA();
			}
			return StringResources.Oa();
		}

		public TimeSpan TradeFrom { get { return TimeWindow.SessionStartTime; } set { TimeWindow.SessionStartTime = value; } }
		public TimeSpan TradeTo { get { return TimeWindow.SessionEndTime; } set { TimeWindow.SessionEndTime = value; } }
		public TimeSpan FlatAt { get { return TimeWindow.PreCloseTime; } set { TimeWindow.PreCloseTime = value; } }
		/// <summary>
		/// Never null: when no trade is open it returns a shared empty TradePosition, so callers
		/// must not read an empty trade as a real position.
		/// </summary>
		public TradePosition Trade
		{
			get
			{
				if (OpenTrades.Count <= 0)
				{
					return EmptyTrade;
				}
				return OpenTrades[0];
			}
		}
		public bool AutoOn { get { return !AutoDisabled; } set { AutoDisabled = !value; } }

		/// <summary>
		/// Lists data problems across the first four instrument snapshots: short history, or a flag
		/// with its sequence number and an extra mark for sequences 9 to 20. A positive Ordinal
		/// adds one more entry. A null instrument gives B().
		/// </summary>
		public static string DescribeDataQuality(SessionContext context)
		{
			if (context.Instrument == null)
			{
				return StringResources.B();
			}
			List<string> issues = new List<string>();
			for (int index = 0; index < 4; index++)
			{
				MarketSnapshot snapshot = context.Instrument.Snapshots[index];
				if (snapshot != null)
				{
					if (!snapshot.HasEnoughHistory)
					{
						issues.Add(snapshot.SeriesName + StringResources.OB());
					}
					else if (snapshot.IsFlagged)
					{
						issues.Add(snapshot.SeriesName + StringResources.Ob() + snapshot.Sequence + StringResources.OC() + ((snapshot.Sequence >= 9 && snapshot.Sequence <= 20) ? StringResources.Oc() : StringResources.B()));
					}
				}
			}
			if (context.Ordinal > 0)
			{
				issues.Add(context.Ordinal + StringResources.OD());
			}
			return string.Join(StringResources.a(), issues.ToArray());
		}

		/// <summary>
		/// Runs one decision cycle and returns commands for the host: exits and stop moves for open
		/// trades, cancels for stale entries, and at most one new entry. The status fields
		/// (StatusText, DecisionText, ReasonText, AutoState) always describe the branch that
		/// returned.
		/// </summary>
		public List<TradeCommand> Process(SessionContext context, DateTime now, bool positionsSynced, bool licensed, bool tradingAllowed)
		{
			List<TradeCommand> commands = new List<TradeCommand>();
			// The volatility filter is updated before anything else so every block check in this
			// cycle sees the current bar.
			this.VolatilityFilter.Update(context.CurrentBar, context.CurrentTime, context.Spread);
			SetupCooldown.ResetIfNewDay(context.CurrentTime);
			SetupStatusText = StringResources.B();
			LastBlockReason = StringResources.B();
			ActiveSetup = null;
			ActiveSetupTag = StringResources.B();
			InfoNote = StringResources.B();
			// Excursions of setups tracked in earlier cycles are advanced with this bar before any
			// new setup is tracked below.
			this.UpdateExcursions(context);
			// SetupBook needs the tick size before Evaluate so its levels round the same way as
			// the orders built here.
			SetupBook.MinMoveUnit = TickSize;
			List<TradeSetup> setups = SetupBook.Evaluate(context, null);
			// Signals queued from outside (see FromTradeSignal) join this cycle once and are then
			// cleared, so each is considered in one cycle only.
			setups.AddRange(PendingSignals);
			PendingSignals.Clear();
			// RecentSignals keeps every setup of this cycle, including those AcceptCandidate
			// rejects below.
			RecentSignals.Clear();
			RecentSignals.AddRange(setups);
			if (AcceptCandidate != null)
			{
				FilteredCandidates.Clear();
				foreach (TradeSetup setup in setups)
				{
					if (!AcceptCandidate(setup))
					{
						FilteredCandidates.Add(setup);
					}
				}
				// IsFiltered tests FilteredCandidates with Contains, so rejection is by object
				// identity.
				setups.RemoveAll(this.IsFiltered);
			}
			foreach (string message in SetupBook.messages)
			{
				this.LogBlock(context, StringResources.Od(), 0, message);
			}
			SetupDescriptor best = this.SetupBook.GetBestState();
			this.ActiveSetupName = ((best != null && best.Phase != 0) ? SetupDescriptor.KindToText(best.Kind) : StringResources.It());
			this.ActiveSetupPhase = ((best != null) ? SetupDescriptor.PhaseToText(best.Phase) : StringResources.B());

			// Without a license and without the exemption, any pending entry is cancelled and the
			// method returns before open trades are evaluated.
			if (!licensed && !LicenseExempt)
			{
				AutoState = MpAutoEstado.SinLicencia;
				StatusText = StringResources.OE();
				ReasonText = StringResources.Oe();
				DecisionText = StatusText;
				if (PendingEntry != null)
				{
					commands.Add(new TradeCommand
					{
						Kind = MpCmdKind.CancelEntry,
						Message = StringResources.OF(),
						Tag = PendingEntry.Tag
					});
					PendingEntry = null;
				}
				return commands;
			}

			// When the host reports that positions are not in sync, the local list is emptied
			// instead of managing trades that may no longer exist.
			if (OpenTrades.Count > 0 && !positionsSynced)
			{
				OpenTrades.Clear();
			}
			// The pre-close message is computed once and passed to each trade through
			// FilterPreCloseMessage, which may hold it back for some trades.
			string preClose = this.TimeWindow.GetPreCloseMessage(context.CurrentTime);
			foreach (TradePosition trade in this.OpenTrades)
			{
				TradeCommand command = trade.Evaluate(context, this.FilterPreCloseMessage(trade, preClose, context));
				// ExitGuard is skipped when the trade already asked to exit, so its reason never
				// replaces the trade's own exit.
				if (ExitGuard != null && (command == null || command.Kind != MpCmdKind.Exit))
				{
					string exitReason = ExitGuard(trade, context);
					if (exitReason != null)
					{
						command = TradeCommand.Exit(exitReason);
					}
				}
				// The management profile can replace a non-exit command with a tighter MoveStop;
				// exits pass through unchanged.
				command = this.ApplyManagementProfile(trade, command, context);
				if (command != null)
				{
					// Each command carries the trade's tag so the host can apply it to the right
					// position.
					command.Tag = trade.DefaultNote;
					commands.Add(command);
				}
			}

			// Reached only with the license exemption: open trades were managed above, but no new
			// entry is allowed.
			if (!licensed)
			{
				AutoState = MpAutoEstado.SinLicencia;
				ReasonText = StringResources.Oe();
				StatusText = ((this.OpenTrades.Count > 0) ? StringResources.aoU() : StringResources.OE());
				DecisionText = StatusText;
				if (PendingEntry != null)
				{
					commands.Add(new TradeCommand
					{
						Kind = MpCmdKind.CancelEntry,
						Message = StringResources.OF(),
						Tag = PendingEntry.Tag
					});
					PendingEntry = null;
				}
				return commands;
			}

			// A pending entry takes over the cycle: it is cancelled when a block or the pre-close
			// message appears (the block reason wins when both exist), timed out, or left waiting.
			// Each of these paths either returns or drops the pending entry.
			if (PendingEntry != null)
			{
				this.PendingEntryBars++;
				bool softBlock;
				string cancelReason = this.EvaluateBlock(context, now, tradingAllowed, PendingEntry.Index, out softBlock) ?? preClose;
				if (cancelReason != null)
				{
					commands.Add(new TradeCommand
					{
						Kind = MpCmdKind.CancelEntry,
						Message = cancelReason,
						Tag = PendingEntry.Tag
					});
					this.LogBlock(context, PendingEntry.Detail, PendingEntry.Index, StringResources.Of() + cancelReason);
					PendingEntry = null;
				}
				else if (this.PendingEntryBars >= MaxEntryAttempts)
				{
					commands.Add(new TradeCommand
					{
						Kind = MpCmdKind.CancelEntry,
						Message = StringResources.OG(),
						Tag = PendingEntry.Tag
					});
					this.LogBlock(context, PendingEntry.Detail, PendingEntry.Index, PendingEntry.IsFinal ? StringResources.OH() : StringResources.Og());
					PendingEntry = null;
					AutoState = ((OpenTrades.Count > 0) ? MpAutoEstado.EnOperacion : MpAutoEstado.Deliberando);
					this.StatusText = StringResources.Oh();
					this.DecisionText = this.StatusText;
					return commands;
				}
				else
				{
					AutoState = MpAutoEstado.PendienteEntrada;
					StatusText = ((PendingEntry.Repeat > 1) ? (StringResources.ng() + PendingEntry.Repeat + StringResources.Bs()) : StringResources.OI()) + ((PendingEntry.Index > 0) ? StringResources.bD() : StringResources.bc()) + (PendingEntry.IsFinal ? StringResources.OJ() : StringResources.Oi());
					this.ReasonText = StringResources.Oj();
					this.DecisionText = StatusText;
					// Still waiting: the phase shown follows the pending order, and no new
					// candidate is considered this cycle.
					this.MarkCommandExecuting(PendingEntry);
					return commands;
				}
			}
			// An unconfirmed order is dropped once it has waited more than MaxEntryAttempts
			// cycles, one cycle longer than a pending entry. Processing then continues, so a new
			// candidate can be parked in the same cycle.
			if (this.ConfirmationOrder != null)
			{
				this.ConfirmationBars++;
				if (this.ConfirmationBars > MaxEntryAttempts)
				{
					this.LogBlock(context, ConfirmationOrder.Detail, ConfirmationOrder.Index, StringResources.OK());
					ConfirmationOrder = null;
				}
			}

			// LegacyMode hands the rest of the cycle to ProcessCandidates, which sizes every
			// candidate before choosing.
			if (LegacyMode)
			{
				return this.ProcessCandidates(context, now, tradingAllowed, setups, commands, best);
			}

			TradeSetup chosen = null;
			string overlapReason = null;
			List<TradeSetup> others = new List<TradeSetup>();
			List<TradeSetup> ranked = new List<TradeSetup>();
			// Setups whose Headline is already among the cooldown notes were handled in an earlier
			// cycle and are skipped; the rest are scored here.
			foreach (TradeSetup setup in setups)
			{
				if (!SetupCooldown.Notes.Contains(setup.Headline))
				{
					ComputeConfidence(context, setup, TickSize);
					ranked.Add(setup);
				}
			}
			if (this.PrioritizeByScore && this.LegacyMode)
			{
				ranked = ranked.OrderByDescending(s => s.Score).ThenBy(s => s.Headline, StringComparer.Ordinal).ToList();
				this.RankedSetups.Clear();
				this.RankedSetups.AddRange(ranked);
			}
			else if (this.PrioritizeByScore)
			{
				// Score order is highest first. List.Sort is not stable, so equal scores have no
				// fixed order; priority order breaks ties by Headline instead.
				ranked.Sort(CompareByScore);
			}
			else
			{
				ranked.Sort(CompareByPriority);
			}
			// These texts fill the CandidatesSameOpportunity column of every LogSignal row written
			// later.
			this.LongCandidatesText = string.Join(StringResources.DI(), ranked.Where(s => s.Rank > 0).Select(s => this.PriorityText(s) + StringResources.LA() + DescribeSource(s)).ToArray());
			this.ShortCandidatesText = string.Join(StringResources.DI(), ranked.Where(s => s.Rank < 0).Select(s => this.PriorityText(s) + StringResources.LA() + DescribeSource(s)).ToArray());
			if (LegacyMode && ranked.Count >= 2)
			{
				if (ranked.Exists(s => s.Rank != ranked[0].Rank))
				{
					OverlapSignalCount++;
				}
				else
				{
					SingleSignalCount++;
				}
			}
			this.UpdateSetupSummary();
			TopReasons.Clear();
			OverlapText = StringResources.B();
			if (ranked.Count > 0)
			{
				// The first setup on the other side of the leader, if any, is what the conflict
				// checks compare against.
				TradeSetup top = ranked[0];
				TradeSetup opposite = ranked.Find(s => s.Rank != top.Rank);
				OverlapText = string.Join(StringResources.a(), ranked.Skip(1).Select(s => ScoreSummary(s)).ToArray());
				LastSignalKey = ScoreSummary(top);
				// Up to five of the leader's notes, with bonus notes (those starting with HK)
				// first. The sort is stable, so each group keeps its original order.
				TopReasons.AddRange(top.Notes.OrderByDescending(n => n.StartsWith(StringResources.HK())).Take(5));
				if (this.PrioritizeByScore && this.LegacyMode && opposite != null)
				{
					overlapReason = StringResources.aou();
					foreach (TradeSetup setup in ranked)
					{
						SetupCooldown.AddNote(context.CurrentTime, setup.Headline);
						this.TrackExcursion(context, setup, StringResources.aoV());
						this.LogBlock(context, GetCategory(setup), setup.Rank, StringResources.aou());
					}
				}
				else if (this.PrioritizeByScore && opposite != null && top.Score - opposite.Score < OverlapScoreGap)
				{
					overlapReason = StringResources.Ok() + top.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.OL() + opposite.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ol();
					foreach (TradeSetup setup in ranked)
					{
						SetupCooldown.AddNote(context.CurrentTime, setup.Headline);
						this.TrackExcursion(context, setup, StringResources.OM() + overlapReason);
						this.LogBlock(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, overlapReason);
					}
				}
				else if (this.PrioritizeByScore && top.Score < MinimumScore)
				{
					overlapReason = StringResources.Om() + top.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.ON() + MinimumScore + StringResources.On();
					foreach (TradeSetup setup in ranked)
					{
						SetupCooldown.AddNote(context.CurrentTime, setup.Headline);
						this.TrackExcursion(context, setup, StringResources.OO() + setup.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture));
						this.LogBlock(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, StringResources.Oo() + setup.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.bH() + MinimumScore + StringResources.aM() + string.Join(StringResources.Bt(), setup.Notes.ToArray()) + StringResources.aN());
					}
				}
				else
				{
					// The leader is chosen. The others get cooldown notes, which exclude them from
					// later cycles; they are logged later as suppressed or blocked.
					chosen = top;
					others = ranked.Skip(1).ToList();
					foreach (TradeSetup setup in others)
					{
						SetupCooldown.AddNote(context.CurrentTime, setup.Headline);
						this.TrackExcursion(context, setup, this.PrioritizeByScore ? (StringResources.OQ() + ScoreSummary(top) + StringResources.Oq() + (this.LegacyMode ? (StringResources.aov() + this.PriorityText(setup) + StringResources.aN()) : StringResources.B())) : (StringResources.OP() + SetupRank(top) + StringResources.aM() + DescribeSource(top) + StringResources.Op()));
					}
				}
			}
			else if (OpenTrades.Count == 0)
			{
				this.LastSignalKey = StringResources.B();
			}
			// Any of the three no-trade outcomes logs every ranked setup and returns without
			// commands.
			if (overlapReason != null)
			{
				foreach (TradeSetup setup in ranked)
				{
					this.LogSignal(context, setup, setup.Entry, setup.Risk, StringResources.B(), 0, double.NaN, double.NaN, StringResources.B(), false, false, StringResources.OR() + StripPrefixes(overlapReason), null);
				}
				LastBlockReason = overlapReason;
				SuppressedByOverlap = false;
				AutoState = ((OpenTrades.Count > 0) ? MpAutoEstado.EnOperacion : MpAutoEstado.Deliberando);
				StatusText = overlapReason;
				DecisionText = StringResources.Or();
				ReasonText = StringResources.OS();
				return commands;
			}

			bool avoidable;
			// With no chosen setup the direction is 0, so EvaluateBlock skips its long-only and
			// short-only rules.
			string blockReason = this.EvaluateBlock(context, now, tradingAllowed, (chosen != null) ? chosen.Rank : 0, out avoidable);
			bool scaleIn = false;
			// With a trade open, an opposite signal is refused. A same-side signal may add to a
			// single, non-auto-managed trade when averaging is allowed and routing is not NqOMnq.
			// Otherwise the count of open trades is compared with MaxConcurrentTrades.
			if (blockReason == null && OpenTrades.Count > 0)
			{
				if (chosen != null && chosen.Rank != OpenTrades[0].Side)
				{
					blockReason = StringResources.Os() + ((OpenTrades[0].Side > 0) ? StringResources.Ot() : StringResources.OT()) + StringResources.OU();
				}
				else if (chosen != null && AllowAveraging && ContractsMode != MpContratosModo.NqOMnq && !OpenTrades[0].IsAutoManaged && OpenTrades.Count == 1)
				{
					string scaleReason = this.CheckScalingAllowed(context, chosen, OpenTrades[0]);
					if (scaleReason == null)
					{
						scaleIn = true;
					}
					else
					{
						blockReason = StringResources.Ou() + scaleReason + StringResources.OV();
					}
				}
				else if (OpenTrades.Count >= Math.Max(1, MaxConcurrentTrades))
				{
					blockReason = StringResources.Ov() + OpenTrades.Count + StringResources.dL() + Math.Max(1, MaxConcurrentTrades) + StringResources.aN();
				}
			}

			// Per-strategy volatility blocking applies only when StrategyFilterSetups lists kinds;
			// the empty-list case is handled inside EvaluateBlock.
			if (blockReason == null && chosen != null && VolatilityMode == MpVolMode.StrategyFilter && StrategyFilterSetups.Count > 0 && this.IsVolatilityFiltered(chosen.SetupKind) && VolatilityFilter.IsBlocked(context.CurrentTime))
			{
				blockReason = StringResources.OW() + VolatilityFilter.BlockReason + StringResources.aN();
			}

			string opportunityKey = null;
			// A same-side entry inside MatchWindowMinutes of a registered one counts as the same
			// opportunity; add-ons skip this check.
			if (blockReason == null && chosen != null && !scaleIn)
			{
				opportunityKey = this.FindOpportunityKey(chosen.Rank, context.CurrentTime);
				if (opportunityKey != null)
				{
					blockReason = StringResources.Ow() + opportunityKey + StringResources.OX() + MatchWindowMinutes + StringResources.Ox();
				}
			}

			// The opening filter only applies to Apertura and Apertura5 setups, and only when
			// UseOpeningFilter is set.
			bool isOpening = (chosen != null) && ((chosen.SetupKind == MpSetupKind.Apertura) || (chosen.SetupKind == MpSetupKind.Apertura5));
			if (blockReason == null && isOpening && UseOpeningFilter)
			{
				string openingReason = this.GetAddStatus(context, chosen.Rank);
				if (openingReason != null)
				{
					blockReason = StringResources.OY() + openingReason;
				}
			}
			LastBlockReason = blockReason ?? StringResources.B();
			SuppressedByOverlap = avoidable && blockReason != null;

			if (chosen != null)
			{
				this.ActiveSetup = chosen;
				this.ActiveSetupTag = chosen.Detail;
				if (blockReason != null)
				{
					this.TrackExcursion(context, chosen, StringResources.Oy() + blockReason);
				}
				if (blockReason != null)
				{
					// The BlockedReason column shows oA for a repeated opportunity, Oz while a
					// trade is open, and otherwise the operational name of the reason.
					this.LogSignal(context, chosen, chosen.Entry, chosen.Risk, StringResources.B(), 0, double.NaN, double.NaN, opportunityKey != null ? StringResources.OZ() : StringResources.B(), false, opportunityKey != null, (opportunityKey != null) ? StringResources.oA() : (OpenTrades.Count > 0 ? StringResources.Oz() : OperationalName(blockReason)), opportunityKey);
				}
				if (blockReason != null)
				{
					foreach (TradeSetup other in others)
					{
						// Only when the leader was a repeat are same-side others marked as
						// suppressed under the same key; the rest are logged as blocked behind the
						// leader.
						bool sameOpportunity = opportunityKey != null && other.Rank == chosen.Rank;
						this.LogSignal(context, other, other.Entry, other.Risk, StringResources.B(), 0, double.NaN, double.NaN, sameOpportunity ? StringResources.OZ() : StringResources.B(), false, sameOpportunity, sameOpportunity ? StringResources.oA() : ((OpenTrades.Count > 0 ? StringResources.Oz() : OperationalName(blockReason)) + StringResources.oa() + DescribeSource(chosen) + StringResources.aN()), sameOpportunity ? opportunityKey : null);
					}
					SetupCooldown.AddNote(context.CurrentTime, chosen.Headline);
					this.LogBlock(context, SetupDescriptor.KindToText(chosen.SetupKind), chosen.Rank, StringResources.Oy() + blockReason);
					this.SetBlockedState(blockReason, avoidable);
					StatusText = SetupDescriptor.KindToText(chosen.SetupKind) + StringResources.Bs() + ((chosen.Rank > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.oB() + StripPrefixes(blockReason);
					DecisionText = StringResources.ob() + NormalizeSetupName(blockReason);
					ReasonText = StringResources.oC() + NormalizeSetupName(blockReason);
					return commands;
				}
			}
			else
			{
				// No candidate: status shows the open trade, the block, or the best setup's phase,
				// in that order of precedence.
				if (OpenTrades.Count > 0)
				{
					AutoState = MpAutoEstado.EnOperacion;
					ReasonText = StringResources.oc();
					StatusText = this.DescribeOpenTrade();
					DecisionText = StatusText;
					return commands;
				}
				if (blockReason != null)
				{
					this.SetBlockedState(blockReason, avoidable);
					StatusText = blockReason;
					DecisionText = (avoidable ? StringResources.od() : StringResources.oD()) + NormalizeSetupName(blockReason);
					ReasonText = (avoidable ? StringResources.oC() : StringResources.oE()) + NormalizeSetupName(blockReason);
					return commands;
				}
				AutoState = MpAutoEstado.Esperando;
				ReasonText = ((best != null && best.Phase == MpSetupPhase.Preparando) ? StringResources.oe() : StringResources.Ht());
				StatusText = ((best != null && best.Phase != 0) ? (SetupDescriptor.KindToText(best.Kind) + StringResources.LP() + best.Description) : StringResources.oF());
				SetupStatusText = StatusText;
				DecisionText = ((best != null && best.Phase == MpSetupPhase.Preparando) ? StringResources.og() : ((best != null && best.Phase == MpSetupPhase.Preaviso) ? StringResources.oG() : StringResources.of()));
				return commands;
			}

			// BuildEntryOrder returns null when the stop is on the wrong side or the position
			// cannot be sized; the reason is then in SizingNote and the block log.
			TradeCommand order = scaleIn ? this.BuildScaleInOrder(context, chosen, OpenTrades[0]) : this.BuildEntryOrder(context, chosen);
			List<TradeSetup> tried = new List<TradeSetup>();
			if (order == null && !scaleIn)
			{
				// The leader's sizing failure lets the next setups try, but only in priority mode.
				// Opposite-side alternatives repeat the block, volatility, open-trade and
				// opportunity checks that the leader passed only for its own side.
				if (!PrioritizeByScore || LegacyMode)
				{
					foreach (TradeSetup alternative in others)
					{
						tried.Add(alternative);
						if (alternative.Rank != chosen.Rank)
						{
							bool altAvoidable;
							string altReason = this.EvaluateBlock(context, now, tradingAllowed, alternative.Rank, out altAvoidable);
							if (altReason == null && VolatilityMode == MpVolMode.StrategyFilter && StrategyFilterSetups.Count > 0 && this.IsVolatilityFiltered(alternative.SetupKind) && VolatilityFilter.IsBlocked(context.CurrentTime))
							{
								altReason = StringResources.OW() + VolatilityFilter.BlockReason + StringResources.aN();
							}
							if (altReason == null && OpenTrades.Count > 0)
							{
								altReason = StringResources.Oz();
							}
							string altKey = (altReason == null) ? this.FindOpportunityKey(alternative.Rank, context.CurrentTime) : null;
							if (altReason != null || altKey != null)
							{
								this.LogSignal(context, alternative, alternative.Entry, alternative.Risk, StringResources.B(), 0, double.NaN, double.NaN, (altKey != null) ? StringResources.OZ() : StringResources.B(), false, altKey != null, (altKey != null) ? StringResources.oA() : OperationalName(altReason), altKey);
								continue;
							}
						}
						order = this.BuildEntryOrder(context, alternative);
						if (order != null)
						{
							chosen = alternative;
							break;
						}
					}
				}
			}
			// A failed add-on is not replaced by an alternative; the trade stays as it is and the
			// signal is cooled down.
			if (order == null)
			{
				if (scaleIn)
				{
					StatusText = SetupDescriptor.KindToText(chosen.SetupKind) + StringResources.oH() + SizingNote;
					this.DecisionText = StringResources.oh();
					this.ReasonText = StringResources.oc();
					this.AutoState = MpAutoEstado.EnOperacion;
					SetupCooldown.AddNote(context.CurrentTime, chosen.Headline);
					this.TrackExcursion(context, chosen, StringResources.oI() + SizingNote);
					LastFillNote = SizingNote;
					return commands;
				}
			}
			if (order == null)
			{
				AutoState = ((OpenTrades.Count > 0) ? MpAutoEstado.EnOperacion : MpAutoEstado.Deliberando);
				StatusText = SetupDescriptor.KindToText(chosen.SetupKind) + StringResources.oi() + SizingNote;
				DecisionText = StringResources.oJ();
				ReasonText = StringResources.oj();
				SetupCooldown.AddNote(context.CurrentTime, chosen.Headline);
				this.TrackExcursion(context, chosen, StringResources.oK() + SizingNote);
				return commands;
			}
			this.TrackExcursion(context, chosen, scaleIn ? StringResources.oL() : StringResources.ok());
			if (!scaleIn)
			{
				// The new opportunity key is stored in order.Summary; CreateTrade later copies it
				// to the trade's OpeningTag.
				order.Summary = this.RegisterOpportunity(chosen.Rank, context.CurrentTime, GetCategory(chosen) + ((chosen.Timeframe != StringResources.lC()) ? (StringResources.a() + chosen.Timeframe) : StringResources.B()));
				// Setups not tried as alternatives are logged once here, same-side ones as
				// suppressed under the new key.
				foreach (TradeSetup other in others)
				{
					if (!tried.Contains(other) && other != chosen)
					{
						bool sameSide = other.Rank == chosen.Rank;
						string note = (sameSide ? StringResources.aox() : StringResources.aoW()) + (LegacyMode ? StringResources.aoX() : StringResources.aow()) + this.PriorityText(chosen) + StringResources.LP() + DescribeSource(chosen) + StringResources.aN();
						this.LogSignal(context, other, other.Entry, other.Risk, StringResources.B(), 0, double.NaN, double.NaN, sameSide ? StringResources.OZ() : StringResources.B(), false, sameSide, note, sameSide ? order.Summary : null);
					}
				}
			}
			if (!scaleIn)
			{
				// For entries from BuildEntryOrder's NqOMnq path, TargetPrice holds the risk in
				// USD and Offset the risk limit, so they fill those two columns.
				this.LogSignal(context, chosen, order.StopLevel, order.MovedStop, order.IsHedge ? this.LongLabel : this.ShortLabel, order.Lots, order.TargetPrice, order.Offset, (order.Alias.Length > 0) ? order.Alias : StringResources.om(), true, false, StringResources.B(), order.Summary);
			}
			// In confirmation mode no command is emitted; the host must call TakePendingOrder and
			// send the order itself.
			if (AutoMode == MpAutoModo.ConConfirmacion)
			{
				ConfirmationOrder = order;
				ConfirmationBars = 0;
				AutoState = MpAutoEstado.PendienteConfirmacion;
				this.StatusText = StringResources.oN() + ((order.Index > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.aM() + order.Detail + StringResources.aN();
				DecisionText = StatusText;
				ReasonText = StringResources.oe();
				return commands;
			}
			PendingEntry = order;
			PendingEntryBars = 0;
			// The cooldown note uses order.Reason, the setup's Headline, so the same signal cannot
			// fire again next cycle.
			SetupCooldown.AddNote(context.CurrentTime, order.Reason);
			if (scaleIn)
			{
				this.LastFillNote = StringResources.ng() + order.Repeat + StringResources.on() + order.Lots + StringResources.aM() + order.Detail + StringResources.aN();
			}
			commands.Add(order);
			AutoState = MpAutoEstado.PendienteEntrada;
			this.StatusText = (scaleIn ? (StringResources.ng() + order.Repeat + StringResources.Bs()) : StringResources.OI()) + ((order.Index > 0) ? StringResources.bD() : StringResources.bc()) + (order.IsFinal ? StringResources.oo() : StringResources.oO()) + order.Detail + StringResources.a() + order.Remark;
			this.DecisionText = StringResources.lT();
			this.ReasonText = StringResources.Oj();
			this.MarkSetupExecuting(chosen);
			return commands;
		}

		public static bool IsConflictSignal(TradeSetup setup)
		{
			return setup != null && setup.Timeframe == StringResources.amh();
		}

		public static bool IsTradeable(TradeSetup setup)
		{
			return IsCoreSignal(setup) || IsConflictSignal(setup) || IsRebreakSignal(setup) || IsPendingSignal(setup) || IsExternalSignal(setup) || IsPrefixedSignal(setup);
		}

		public static bool IsPrefixedSignal(TradeSetup setup)
		{
			// ExternalDetail removes the first four characters of such a timeframe, so the marker
			// it starts with is expected to be four characters long.
			return setup != null && setup.Timeframe != null && setup.Timeframe.StartsWith(StringResources.aoY());
		}

		public static bool IsPrefixedText(string text)
		{
			return text != null && text.StartsWith(StringResources.aoY());
		}

		public static bool IsExternalSignal(TradeSetup setup)
		{
			return setup != null && (OsvSession.IsKnownCode(setup.Timeframe) || P5Session.IsP5Code(setup.Timeframe));
		}

		public static bool IsExternalName(string name)
		{
			return OsvSession.IsKnownCode(name) || P5Session.IsP5Code(name);
		}

		/// <summary>
		/// Sizing used in the NqOMnq path when FixedStopOverride is set. One mini contract is used
		/// when MaxContractsAllowed permits at least one and its estimated cost fits the limit.
		/// Otherwise, when AllowScaling is set, as many micros as CountAffordableUnits allows
		/// within MaxOrderSize and MaxContractsHard. Failing both, the rejection is logged with
		/// routing Nf and false is returned.
		/// </summary>
		private bool TryAlternativeSizing(SessionContext context, TradeSetup setup, double entry, double stop, double stopDistance, double riskLimit, int maxMicros, ref string routing, ref bool useMicro, ref int microCount)
		{
			double miniCost = CostModel.EstimateCost(stopDistance, PointValue, TickSize, StopAtrCap, MinContracts);
			double microCost = CostModel.EstimateCost(stopDistance, AlternatePointValue, TickSize, TargetAtrFactor, MinContracts);
			if (MaxContractsAllowed >= 1 && miniCost <= riskLimit)
			{
				routing = StringResources.aoy();
				this.LastRiskUsd = stopDistance * PointValue;
				return true;
			}
			int cap = ((MaxOrderSize > 0) ? Math.Min(MaxOrderSize, MaxContractsHard) : MaxContractsHard);
			int affordable = AllowScaling ? CostModel.CountAffordableUnits(stopDistance, AlternatePointValue, TickSize, TargetAtrFactor, MinContracts, riskLimit, cap) : 0;
			if (affordable >= 1)
			{
				routing = StringResources.aoZ();
				useMicro = true;
				microCount = affordable;
				this.LastRiskUsd = stopDistance * AlternatePointValue * affordable;
				return true;
			}
			string reason = StringResources.aoz() + this.LongLabel + StringResources.aPA() + stopDistance.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.aPa() + microCost.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.aPB() + riskLimit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.aPb();
			this.LogSignal(context, setup, entry, stop, StringResources.B(), 0, microCost, riskLimit, StringResources.Nf(), false, false, reason, null);
			this.LogBlock(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, StringResources.aPC() + reason);
			return false;
		}

		public static bool IsPendingSignal(TradeSetup setup)
		{
			return setup != null && setup.Timeframe == StringResources.aPc();
		}

		public static bool IsRebreakSignal(TradeSetup setup)
		{
			return setup != null && setup.Timeframe == StringResources.aPD();
		}

		/// <summary>
		/// Order detail text for tradeable classes; external codes add their Comment after the
		/// timeframe.
		/// </summary>
		private static string ExternalDetail(TradeSetup setup)
		{
			if (IsPrefixedSignal(setup))
			{
				return StringResources.aPd() + setup.Timeframe.Substring(4);
			}
			if (!IsCoreSignal(setup))
			{
				if (!IsPendingSignal(setup))
				{
					if (!IsRebreakSignal(setup))
					{
						if (!IsExternalSignal(setup))
						{
							return StringResources.aPE();
						}
						return setup.Timeframe + StringResources.a() + setup.Comment;
					}
					return StringResources.aPe();
				}
				return StringResources.aPF();
			}
			return StringResources.aPf();
		}

		/// <summary>
		/// Display name for candidate lists and logs. External codes are matched against three
		/// fixed codes and otherwise have aPI replaced by aPi; P1, P12 and P4 choose by timeframe
		/// or direction; everything else falls back to DescribeSource.
		/// </summary>
		public static string GetDisplayName(TradeSetup setup)
		{
			if (setup == null)
			{
				return StringResources.B();
			}
			if (IsCoreSignal(setup))
			{
				return StringResources.UN();
			}
			if (IsConflictSignal(setup))
			{
				return StringResources.Um();
			}
			if (IsRebreakSignal(setup))
			{
				return StringResources.Un();
			}
			if (IsPendingSignal(setup))
			{
				return StringResources.aPG();
			}
			if (IsExternalSignal(setup))
			{
				if (!(setup.Timeframe == StringResources.aPg()))
				{
					if (!(setup.Timeframe == StringResources.aPH()))
					{
						if (!(setup.Timeframe == StringResources.aPh()))
						{
							return setup.Timeframe.Replace(StringResources.aPI(), StringResources.aPi());
						}
						return StringResources.aPJ();
					}
					return StringResources.aPj();
				}
				return StringResources.aPK();
			}
			switch (setup.SetupKind)
			{
			case MpSetupKind.OsE1:
				return StringResources.Nz();
			case MpSetupKind.P15:
				return StringResources.sN();
			case MpSetupKind.P1:
				if (!(setup.Timeframe == StringResources.lH()))
				{
					return StringResources.Uk();
				}
				return StringResources.aNY();
			case MpSetupKind.P12:
				if (!(setup.Timeframe == StringResources.lH()))
				{
					return StringResources.UL();
				}
				return StringResources.aNZ();
			case MpSetupKind.P4:
				if (setup.Rank >= 0)
				{
					return StringResources.aPk();
				}
				return StringResources.anA();
			default:
				return DescribeSource(setup);
			}
		}

		/// <summary>
		/// Recovers the signal time that tradeable setups carry after the last '|' in their
		/// Headline, parsed with format mJ; any setup without it uses the fallback, here the
		/// current bar time. PickBest uses the result to prefer the earliest signal.
		/// </summary>
		public static DateTime GetSignalTime(TradeSetup setup, DateTime fallback)
		{
			if (setup != null && IsTradeable(setup))
			{
				int separator = setup.Headline.LastIndexOf('|');
				DateTime parsed;
				if (separator > 0 && DateTime.TryParseExact(setup.Headline.Substring(separator + 1), StringResources.mJ(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
				{
					return parsed;
				}
			}
			return fallback;
		}

		/// <summary>
		/// Attempt number for the execution log: the third '|'-separated Headline field of a
		/// conflict signal, or 0, which BuildExecutionRow shows as blank.
		/// </summary>
		public static int GetSignalIndex(TradeSetup setup)
		{
			if (!IsConflictSignal(setup))
			{
				return 0;
			}
			string[] parts = setup.Headline.Split(new char[]
			{
				'|'
			});
			int index;
			if (parts.Length <= 2 || !int.TryParse(parts[2], out index))
			{
				return 0;
			}
			return index;
		}

		/// <summary>
		/// Fills a candidate's target, reward and risk figures from its built order. Risk is at
		/// least one tick, so the ratios never divide by zero. Example: long entry 100, stop 98,
		/// limit 106 and a level at 104 give a 4-point target, RewardRatio 2.0 and, with 1 lot at 2
		/// per point, PotentialProfit 8.
		/// </summary>
		private void MeasureCandidate(SetupCandidate candidate, SessionContext context)
		{
			TradeCommand command = candidate.Command;
			int side = candidate.Setup.Rank;
			double entry = command.StopLevel;
			double risk = Math.Max(TickSize, Math.Abs(command.StopLevel - command.MovedStop));
			double pointValue = command.IsHedge ? AlternatePointValue : PointValue;
			string levelName = StringResources.B();
			double level = (this.StopProvider != null) ? this.StopProvider.FindNearestLevel(side, entry, TickSize, out levelName) : double.NaN;
			double limit = command.LimitPrice;
			double targetDistance;
			// A nearer level replaces the order's limit as target; a level beyond the limit is
			// ignored.
			if (!double.IsNaN(limit) && (limit - entry) * side > 0.0)
			{
				if (!double.IsNaN(level) && (level - entry) * side < (limit - entry) * side)
				{
					targetDistance = (level - entry) * side;
					candidate.TargetSource = StringResources.aPL() + levelName;
				}
				else
				{
					targetDistance = (limit - entry) * side;
					candidate.TargetSource = StringResources.aPl();
				}
			}
			else if (!double.IsNaN(level))
			{
				targetDistance = (level - entry) * side;
				candidate.TargetSource = levelName;
			}
			else
			{
				// With neither a usable limit nor a level, the target is FallbackStopMultiple
				// risks (3R by default), and UsedFallbackTarget records that.
				targetDistance = this.FallbackStopMultiple * risk;
				candidate.UsedFallbackTarget = true;
				candidate.TargetSource = StringResources.aPM() + this.FallbackStopMultiple.ToString(StringResources.LL(), CultureInfo.InvariantCulture) + StringResources.aPm();
			}
			candidate.TargetDistance = targetDistance;
			candidate.TargetPrice = entry + side * targetDistance;
			candidate.RewardRatio = targetDistance / risk;
			candidate.PotentialProfit = targetDistance * command.Lots * pointValue;
			double runnerLevel = double.NaN;
			string runnerName = StringResources.B();
			if (this.StopProvider != null)
			{
				runnerLevel = this.StopProvider.FindNearestLevelIn(side, entry, TickSize, context, out runnerName);
			}
			// The runner distance is never more than the target distance; a negative value gives
			// RunnerRatio 0.
			double runnerDistance = !double.IsNaN(runnerLevel) ? Math.Min(targetDistance, (runnerLevel - entry) * side) : targetDistance;
			candidate.RunnerSource = runnerName;
			candidate.RunnerRatio = Math.Max(0.0, runnerDistance) / risk;
			candidate.ScoreValue = (double.IsNaN(candidate.Setup.Score) ? 0.0 : candidate.Setup.Score);
			// Orders from the NqOMnq path carry their USD risk in TargetPrice; other orders have
			// it recomputed from risk, lots and point value.
			candidate.RiskUsd = ((command.TargetPrice > 0.0) ? command.TargetPrice : (risk * command.Lots * pointValue));
		}

		/// <summary>
		/// Picks one candidate by narrowing the list stage by stage, each stage keeping those
		/// within a tolerance of the best. The stages are reward ratio, potential profit, runner
		/// ratio, score and lowest risk, then earliest signal time, then TradeLabel in ordinal
		/// order. The list must not be empty. The reason lists only the stages that removed
		/// someone, or aPq when none did.
		/// </summary>
		private SetupCandidate PickBest(List<SetupCandidate> candidates, out string reason)
		{
			List<SetupCandidate> remaining = candidates.ToList();
			List<string> steps = new List<string>();
			Func<SetupCandidate, double>[] scorers = new Func<SetupCandidate, double>[]
			{
				c => c.RewardRatio,
				c => c.PotentialProfit,
				c => c.RunnerRatio,
				c => c.ScoreValue,
				c => -c.RiskUsd
			};
			string[] labels = new string[]
			{
				StringResources.aPN(),
				StringResources.aPn(),
				StringResources.aPO(),
				StringResources.aPo(),
				StringResources.aPP()
			};
			for (int step = 0; step < scorers.Length && remaining.Count > 1; step++)
			{
				Func<SetupCandidate, double> scorer = scorers[step];
				double top = remaining.Max(scorer);
				// Reward and runner ratios allow ReferenceFraction R below the best (0.2). Profit
				// allows VolatilityLimitPct percent of the best (10%). Score and risk must match
				// within 1e-6. Example: ratios 2.1, 2.0 and 1.7 keep the first two.
				double tolerance = ((step == 0 || step == 2) ? Math.Max(0.0, ReferenceFraction) : ((step == 1) ? (Math.Abs(top) * Math.Max(0.0, VolatilityLimitPct) / 100.0) : 1E-06));
				List<SetupCandidate> kept = remaining.Where(c => scorer(c) >= top - tolerance - 1E-09).ToList();
				if (kept.Count < remaining.Count)
				{
					steps.Add(labels[step]);
				}
				remaining = kept;
			}
			if (remaining.Count > 1)
			{
				DateTime earliest = remaining.Min(c => c.SignalTime);
				List<SetupCandidate> kept = remaining.Where(c => c.SignalTime == earliest).ToList();
				if (kept.Count < remaining.Count)
				{
					steps.Add(StringResources.aPp());
				}
				remaining = kept;
			}
			if (remaining.Count > 1)
			{
				remaining = remaining.OrderBy(c => c.TradeLabel, StringComparer.Ordinal).ToList();
				steps.Add(StringResources.aPQ());
			}
			reason = ((steps.Count == 0) ? StringResources.aPq() : string.Join(StringResources.DI(), steps.ToArray()));
			return remaining[0];
		}

		/// <summary>
		/// Produces a full ordering by calling PickBest again on what is left, numbering Rank from
		/// 1. The reason returned is the first pick's, or aPq when only one candidate was given.
		/// </summary>
		public List<SetupCandidate> RankCandidates(List<SetupCandidate> candidates, out string reason)
		{
			List<SetupCandidate> ordered = new List<SetupCandidate>();
			List<SetupCandidate> remaining = candidates.ToList();
			reason = StringResources.B();
			while (remaining.Count > 0)
			{
				string stepReason;
				SetupCandidate best = this.PickBest(remaining, out stepReason);
				if (ordered.Count == 0)
				{
					reason = ((candidates.Count == 1) ? StringResources.aPq() : stepReason);
				}
				best.Rank = ordered.Count + 1;
				ordered.Add(best);
				remaining.Remove(best);
			}
			return ordered;
		}

		private static string FormatNumber(double value)
		{
			if (!double.IsNaN(value))
			{
				return value.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
			}
			return StringResources.B();
		}

		/// <summary>
		/// Builds one 29-column execution row. Direction 0, attempt 0 and quantity 0 or less are
		/// shown blank, and free-text fields have Bp replaced by BS so they cannot add columns.
		/// </summary>
		public static string BuildExecutionRow(DateTime time, string setupId, string variantId, int direction, int attempt, string state, string opportunityId, string eventId, double entry, double stop, double target, double rewardRatio, double potentialProfit, double riskUsd, int quantity, string instrument, bool signalValid, bool executed, string blockedReason, bool suppressed, string executedBy, string selectionReason, string candidates, double mfe, double mae, double exit, string exitReason, double finalR, double pnlUsd)
		{
			return string.Join(StringResources.Bp(), new string[]
			{
				time.ToString(StringResources.BQ(), CultureInfo.InvariantCulture),
				setupId,
				variantId,
				(direction > 0) ? StringResources.bD() : ((direction < 0) ? StringResources.bc() : StringResources.B()),
				(attempt > 0) ? attempt.ToString(CultureInfo.InvariantCulture) : StringResources.B(),
				state,
				opportunityId ?? StringResources.B(),
				eventId ?? StringResources.B(),
				FormatNumber(entry),
				FormatNumber(stop),
				FormatNumber(target),
				FormatNumber(rewardRatio),
				FormatNumber(potentialProfit),
				FormatNumber(riskUsd),
				(quantity > 0) ? quantity.ToString(CultureInfo.InvariantCulture) : StringResources.B(),
				instrument ?? StringResources.B(),
				signalValid ? StringResources.NH() : StringResources.Ng(),
				executed ? StringResources.NH() : StringResources.Ng(),
				(blockedReason ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()),
				suppressed ? StringResources.NH() : StringResources.Ng(),
				executedBy ?? StringResources.B(),
				(selectionReason ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()),
				(candidates ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()),
				FormatNumber(mfe),
				FormatNumber(mae),
				FormatNumber(exit),
				(exitReason ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()),
				FormatNumber(finalR),
				FormatNumber(pnlUsd)
			});
		}

		/// <summary>
		/// Appends an execution row for a candidate, using its order's prices when built and the
		/// setup's own ones otherwise; keeps at most 2000 rows.
		/// </summary>
		private void LogCandidate(SessionContext context, SetupCandidate candidate, string state, bool executed, string blockedReason, bool suppressed, string executedBy)
		{
			TradeCommand command = candidate.Command;
			TradeSetup setup = candidate.Setup;
			this.ExtendedLog.Add(BuildExecutionRow(context.CurrentTime, candidate.DisplayName, setup.Timeframe, setup.Rank, GetSignalIndex(setup), state, (executed && command != null) ? command.Summary : (suppressed ? candidate.OpportunityKey : StringResources.B()), candidate.TradeLabel, (command != null) ? command.StopLevel : setup.Entry, (command != null) ? command.MovedStop : setup.Risk, candidate.TargetPrice, candidate.RewardRatio, candidate.PotentialProfit, candidate.RiskUsd, (command != null) ? command.Lots : 0, (command != null) ? (command.IsHedge ? this.LongLabel : this.ShortLabel) : StringResources.B(), true, executed, blockedReason, suppressed, executedBy, this.ChoiceReason, this.LastDecisionLine, double.NaN, double.NaN, double.NaN, StringResources.B(), double.NaN, double.NaN));
			if (this.ExtendedLog.Count > 2000)
			{
				this.ExtendedLog.RemoveAt(0);
			}
		}

		/// <summary>
		/// LegacyMode pipeline: every fresh setup is checked and sized on its own, then scored and
		/// ranked. Opposite-side ready candidates cancel each other. Otherwise the ranked winner
		/// becomes the entry and the other ranked candidates are suppressed under its opportunity.
		/// </summary>
		private List<TradeCommand> ProcessCandidates(SessionContext context, DateTime now, bool tradingAllowed, List<TradeSetup> setups, List<TradeCommand> commands, SetupDescriptor best)
		{
			this.CandidateBuffer.Clear();
			this.ChoiceReason = StringResources.B();
			this.LastDecisionLine = StringResources.B();
			List<TradeSetup> fresh = new List<TradeSetup>();
			foreach (TradeSetup setup in setups)
			{
				if (!SetupCooldown.Notes.Contains(setup.Headline))
				{
					ComputeConfidence(context, setup, TickSize);
					fresh.Add(setup);
				}
			}
			// Sorting by Headline gives a fixed order, so ties later in PickBest and the logs come
			// out the same on every run.
			fresh = fresh.OrderBy(s => s.Headline, StringComparer.Ordinal).ToList();
			// Cleared here and refilled from the final ordering, which PriorityText reads through
			// CanonicalPosition while LegacyMode is on.
			RankedSetups.Clear();
			LongCandidatesText = string.Join(StringResources.DI(), fresh.Where(s => s.Rank > 0).Select(s => DescribeSource(s)).ToArray());
			ShortCandidatesText = string.Join(StringResources.DI(), fresh.Where(s => s.Rank < 0).Select(s => DescribeSource(s)).ToArray());
			this.UpdateSetupSummary();
			TopReasons.Clear();
			OverlapText = StringResources.B();
			// No fresh setups: status is set from the open trade, a global block, or the best
			// setup's phase, as in Process.
			if (fresh.Count == 0)
			{
				if (this.OpenTrades.Count == 0)
				{
					this.LastSignalKey = StringResources.B();
				}
				bool avoidable;
				string blockReason = this.EvaluateBlock(context, now, tradingAllowed, 0, out avoidable);
				this.LastBlockReason = (blockReason ?? StringResources.B());
				this.SuppressedByOverlap = (avoidable && blockReason != null);
				if (this.OpenTrades.Count > 0)
				{
					this.AutoState = MpAutoEstado.EnOperacion;
					this.ReasonText = StringResources.oc();
					this.StatusText = this.DescribeOpenTrade();
					this.DecisionText = this.StatusText;
					return commands;
				}
				if (blockReason != null)
				{
					this.SetBlockedState(blockReason, avoidable);
					this.StatusText = blockReason;
					this.DecisionText = ((avoidable ? StringResources.od() : StringResources.oD()) + NormalizeSetupName(blockReason));
					this.ReasonText = ((avoidable ? StringResources.oC() : StringResources.oE()) + NormalizeSetupName(blockReason));
					return commands;
				}
				this.AutoState = MpAutoEstado.Esperando;
				this.ReasonText = ((best != null && best.Phase == MpSetupPhase.Preparando) ? StringResources.oe() : StringResources.Ht());
				this.StatusText = ((best != null && best.Phase != 0) ? (SetupDescriptor.KindToText(best.Kind) + StringResources.LP() + best.Description) : StringResources.oF());
				this.SetupStatusText = this.StatusText;
				this.DecisionText = ((best != null && best.Phase == MpSetupPhase.Preparando) ? StringResources.og() : ((best != null && best.Phase == MpSetupPhase.Preaviso) ? StringResources.oG() : StringResources.of()));
				return commands;
			}

			List<SetupCandidate> candidates = new List<SetupCandidate>();
			string firstBlock = null;
			bool firstAvoidable = false;
			foreach (TradeSetup setup in fresh)
			{
				SetupCandidate candidate = new SetupCandidate
				{
					Setup = setup,
					DisplayName = GetDisplayName(setup),
					SignalTime = GetSignalTime(setup, context.CurrentTime),
					TradeLabel = FormatTradeLabel(context.CurrentTime, setup)
				};
				candidates.Add(candidate);
				bool avoidable;
				string blockReason = this.EvaluateBlock(context, now, tradingAllowed, setup.Rank, out avoidable);
				// This pipeline never adds to a position: with a trade open, every candidate is
				// blocked, either as the wrong side or because a trade is open.
				if (blockReason == null && OpenTrades.Count > 0)
				{
					blockReason = setup.Rank != OpenTrades[0].Side ? (StringResources.Os() + ((OpenTrades[0].Side > 0) ? StringResources.Ot() : StringResources.OT()) + StringResources.OU()) : (StringResources.Ov() + OpenTrades.Count + StringResources.aPR());
				}
				if (blockReason == null && VolatilityMode == MpVolMode.StrategyFilter && StrategyFilterSetups.Count > 0 && this.IsVolatilityFiltered(setup.SetupKind) && VolatilityFilter.IsBlocked(context.CurrentTime))
				{
					blockReason = StringResources.OW() + VolatilityFilter.BlockReason + StringResources.aN();
				}
				// The opportunity check runs only when nothing else blocked, so a suppressed
				// candidate always carries a key.
				string opportunityKey = (blockReason == null) ? this.FindOpportunityKey(setup.Rank, context.CurrentTime) : null;
				if (opportunityKey != null)
				{
					blockReason = StringResources.Ow() + opportunityKey + StringResources.OX() + MatchWindowMinutes + StringResources.Ox();
				}
				if (blockReason != null)
				{
					// State amq marks a repeat of a registered opportunity and aEq any other
					// block; the first block reason is kept for the status text if nothing ends up
					// ranked.
					candidate.State = ((opportunityKey != null) ? StringResources.amq() : StringResources.aEq());
					candidate.OpportunityKey = opportunityKey ?? StringResources.B();
					candidate.Detail = blockReason;
					candidate.Reason = (opportunityKey != null) ? StringResources.oA() : ((OpenTrades.Count > 0) ? StringResources.Oz() : OperationalName(blockReason));
					if (firstBlock == null)
					{
						firstBlock = blockReason;
						firstAvoidable = avoidable;
					}
				}
				else
				{
					// BuildEntryOrder writes a TradeLog row only for some sizing rejections.
					// Comparing the row count shows whether it did, and then the BlockedReason
					// column (index 17) of that row becomes the candidate's reason and the state
					// becomes aPr.
					int logCount = this.TradeLog.Count;
					TradeCommand order = this.BuildEntryOrder(context, setup);
					if (order == null)
					{
						candidate.State = StringResources.aEq();
						candidate.Detail = this.LastBlockLine;
						if (this.TradeLog.Count > logCount)
						{
							string[] fields = this.TradeLog[this.TradeLog.Count - 1].Split(new char[]
							{
								';'
							});
							candidate.Reason = ((fields.Length > 17) ? fields[17] : StringResources.Nf());
							candidate.State = StringResources.aPr();
						}
						else
						{
							candidate.Reason = StringResources.aPS();
						}
					}
					else
					{
						// RawStop and EffectiveStop are copied now because the next
						// BuildEntryOrder call overwrites the fields; they are put back before
						// this candidate's row is logged.
						candidate.Command = order;
						candidate.RawStop = this.RawStop;
						candidate.EffectiveStop = this.EffectiveStop;
						this.MeasureCandidate(candidate, context);
						candidate.State = StringResources.aPs();
					}
				}
			}
			// Scoring runs before ready candidates are collected, so a candidate ScoreCandidates
			// demotes is never ranked.
			this.ScoreCandidates(context, candidates);
			List<SetupCandidate> ready = candidates.Where(c => c.State == StringResources.aPs()).ToList();
			// Ready candidates on both sides mean conflicting signals: none trades, and all of
			// them are cooled down below.
			bool conflict = ready.Exists(c => c.Setup.Rank > 0) && ready.Exists(c => c.Setup.Rank < 0);
			List<SetupCandidate> ordered = new List<SetupCandidate>();
			if (conflict)
			{
				this.RepeatCount++;
				this.OverlapSignalCount++;
				this.ChoiceReason = StringResources.aPT();
				foreach (SetupCandidate candidate in ready)
				{
					candidate.State = StringResources.aPt();
				}
			}
			else if (ready.Count > 0)
			{
				string rankReason;
				// ApplyRanking may reorder RankCandidates' result and replace the reason when the
				// leader changes.
				ordered = this.ApplyRanking(this.RankCandidates(ready, out rankReason), ref rankReason);
				this.ChoiceReason = rankReason;
				if (ready.Count >= 2)
				{
					this.SingleSignalCount++;
					this.ClusterCount++;
				}
				this.RankedSetups.AddRange(ordered.Select(c => c.Setup));
			}
			this.CandidateBuffer.AddRange(candidates);
			this.LastEvaluationTime = context.CurrentTime;
			// One-line record of every candidate with its reason when not ready, then the winner
			// or the conflict outcome, then the choice reason.
			this.LastDecisionLine = StringResources.aPU() + candidates.Count + StringResources.a() + string.Join(StringResources.a(), candidates.Select(c => c.Describe() + ((c.State == StringResources.aPs() || c.State == StringResources.aPt()) ? StringResources.B() : (StringResources.apS() + c.Reason + StringResources.aps()))).ToArray()) + ((ordered.Count > 0) ? (StringResources.aPv() + ordered[0].DisplayName + StringResources.Bs() + ((ordered[0].Setup.Rank > 0) ? StringResources.bD() : StringResources.bc())) : (conflict ? StringResources.aPV() : StringResources.aPu())) + StringResources.aPW() + ((this.ChoiceReason.Length > 0) ? this.ChoiceReason : StringResources.aPw());
			this.LongCandidatesText = string.Join(StringResources.DI(), fresh.Where(s => s.Rank > 0).Select(s => this.PriorityText(s) + StringResources.LA() + DescribeSource(s)).ToArray());
			this.ShortCandidatesText = string.Join(StringResources.DI(), fresh.Where(s => s.Rank < 0).Select(s => this.PriorityText(s) + StringResources.LA() + DescribeSource(s)).ToArray());

			// Candidates that were neither ready nor in conflict are cooled down and logged once
			// each, to the block log, TradeLog and the execution log.
			foreach (SetupCandidate candidate in candidates)
			{
				if (candidate.State != StringResources.aPs() && candidate.State != StringResources.aPt())
				{
					this.SetupCooldown.AddNote(context.CurrentTime, candidate.Setup.Headline);
					this.TrackExcursion(context, candidate.Setup, StringResources.Oy() + candidate.Detail);
					this.LogBlock(context, GetCategory(candidate.Setup), candidate.Setup.Rank, StringResources.Oy() + candidate.Reason + StringResources.a() + candidate.Detail);
					if (candidate.State == StringResources.aEq())
					{
						this.LogSignal(context, candidate.Setup, candidate.Setup.Entry, candidate.Setup.Risk, StringResources.B(), 0, double.NaN, double.NaN, (candidate.OpportunityKey.Length > 0) ? StringResources.OZ() : ((candidate.Reason == StringResources.aPS()) ? StringResources.aPS() : StringResources.B()), false, false, (candidate.Reason == StringResources.aPS()) ? StringResources.aPX() : candidate.Reason, null);
					}
					else if (candidate.State == StringResources.amq())
					{
						this.LogSignal(context, candidate.Setup, candidate.Setup.Entry, candidate.Setup.Risk, StringResources.B(), 0, double.NaN, double.NaN, StringResources.OZ(), false, true, StringResources.oA(), candidate.OpportunityKey);
					}
					this.LogCandidate(context, candidate, (candidate.State == StringResources.amq()) ? StringResources.amq() : StringResources.aEq(), false, candidate.Reason, candidate.State == StringResources.amq(), (candidate.State == StringResources.amq()) ? this.OpportunityLabel(candidate.OpportunityKey) : StringResources.B());
				}
			}
			this.ReasonLines.Clear();
			// Conflict: each ready candidate is logged with quantity 0 and its own stored stops,
			// then the cycle returns with no command.
			if (conflict)
			{
				foreach (SetupCandidate candidate in ready)
				{
					this.SetupCooldown.AddNote(context.CurrentTime, candidate.Setup.Headline);
					this.TrackExcursion(context, candidate.Setup, StringResources.aPx());
					this.LogBlock(context, GetCategory(candidate.Setup), candidate.Setup.Rank, StringResources.aPY());
					this.RawStop = candidate.RawStop;
					this.EffectiveStop = candidate.EffectiveStop;
					this.LogSignal(context, candidate.Setup, candidate.Command.StopLevel, candidate.Command.MovedStop, candidate.Command.IsHedge ? this.LongLabel : this.ShortLabel, 0, candidate.Command.TargetPrice, candidate.Command.Offset, StringResources.B(), false, false, StringResources.aPy() + string.Join(StringResources.OL(), ready.Select(c => DescribeSource(c.Setup) + ((c.Setup.Rank > 0) ? StringResources.apt() : StringResources.apT())).ToArray()) + StringResources.aN(), null);
					this.LogCandidate(context, candidate, StringResources.aPT(), false, StringResources.aPT(), false, StringResources.B());
				}
				this.ReasonLines.Add(ready.Count + StringResources.aPZ());
				foreach (SetupCandidate candidate in ready)
				{
					this.ReasonLines.Add(candidate.DisplayName + StringResources.Bs() + ((candidate.Setup.Rank > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.aPz());
				}
				this.LastBlockReason = StringResources.aPY();
				this.SuppressedByOverlap = false;
				this.LastSignalKey = StringResources.B();
				this.LogScoreRows(context, candidates, null, StringResources.B());
				this.AutoState = ((this.OpenTrades.Count > 0) ? MpAutoEstado.EnOperacion : MpAutoEstado.Deliberando);
				this.StatusText = StringResources.aPY();
				this.DecisionText = StringResources.Or();
				this.ReasonText = StringResources.OS();
				return commands;
			}

			// Nothing ranked: the first candidate is shown, with the first block reason when any,
			// else its own detail.
			if (ordered.Count == 0)
			{
				SetupCandidate first = candidates[0];
				this.ActiveSetup = first.Setup;
				this.ActiveSetupTag = first.Setup.Detail;
				this.LastSignalKey = ScoreSummary(first.Setup);
				string reason = firstBlock ?? first.Detail;
				bool reasonAvoidable = (firstBlock == null) ? false : firstAvoidable;
				this.LastBlockReason = reason ?? StringResources.B();
				this.SuppressedByOverlap = reasonAvoidable;
				if (candidates.Count >= 2)
				{
					this.ReasonLines.Add(candidates.Count + StringResources.apA());
					foreach (SetupCandidate candidate in candidates)
					{
						this.ReasonLines.Add(candidate.DisplayName + StringResources.Bs() + ((candidate.Setup.Rank > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.apa() + candidate.Reason + StringResources.aN());
					}
				}
				this.LogScoreRows(context, candidates, null, StringResources.B());
				// When there was no block and the failure was sizing, status reports that no order
				// could be built instead of a block.
				if (firstBlock == null && candidates.Exists(c => c.State == StringResources.aPr() || c.Reason == StringResources.aPS()))
				{
					this.AutoState = ((this.OpenTrades.Count > 0) ? MpAutoEstado.EnOperacion : MpAutoEstado.Deliberando);
					this.StatusText = GetCategory(first.Setup) + StringResources.oi() + first.Detail;
					this.DecisionText = StringResources.oJ();
					this.ReasonText = StringResources.oj();
					return commands;
				}
				this.SetBlockedState(reason, reasonAvoidable);
				this.StatusText = GetCategory(first.Setup) + StringResources.Bs() + ((first.Setup.Rank > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.oB() + StripPrefixes(reason);
				this.DecisionText = StringResources.ob() + NormalizeSetupName(reason);
				this.ReasonText = StringResources.oC() + NormalizeSetupName(reason);
				return commands;
			}

			// The winner's order was already built during the candidate loop; it is sent as is.
			SetupCandidate winner = ordered[0];
			TradeSetup chosenSetup = winner.Setup;
			TradeCommand chosenOrder = winner.Command;
			this.ReentryCount++;
			this.ActiveSetup = chosenSetup;
			this.ActiveSetupTag = chosenSetup.Detail;
			this.LastSignalKey = ScoreSummary(chosenSetup);
			this.TopReasons.AddRange(chosenSetup.Notes.OrderByDescending(n => n.StartsWith(StringResources.HK())).Take(5));
			this.OverlapText = string.Join(StringResources.a(), ordered.Skip(1).Select(c => c.Describe() + StringResources.aov() + c.Rank + StringResources.aN()).ToArray());
			this.LastBlockReason = StringResources.B();
			this.SuppressedByOverlap = false;
			chosenOrder.Summary = this.RegisterOpportunity(chosenSetup.Rank, context.CurrentTime, GetCategory(chosenSetup) + ((chosenSetup.Timeframe != StringResources.lC()) ? (StringResources.a() + chosenSetup.Timeframe) : StringResources.B()));
			this.TrackExcursion(context, chosenSetup, StringResources.apB() + this.ChoiceReason + StringResources.aN());
			if (ordered.Count >= 2)
			{
				this.ReasonLines.Add(ordered.Count + StringResources.apb() + winner.DisplayName + StringResources.Bs() + ((chosenSetup.Rank > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.apC() + this.ChoiceReason + StringResources.aN());
			}
			// Every other ranked candidate is cooled down and recorded as suppressed under the
			// winner's opportunity key, with its rank.
			foreach (SetupCandidate other in ordered.Skip(1))
			{
				this.SetupCooldown.AddNote(context.CurrentTime, other.Setup.Headline);
				other.State = StringResources.amq();
				other.OpportunityKey = chosenOrder.Summary;
				this.TrackExcursion(context, other.Setup, StringResources.OQ() + winner.DisplayName + StringResources.apc() + other.Rank + StringResources.a() + this.ChoiceReason + StringResources.aN());
				this.RawStop = other.RawStop;
				this.EffectiveStop = other.EffectiveStop;
				this.LogSignal(context, other.Setup, other.Command.StopLevel, other.Command.MovedStop, other.Command.IsHedge ? this.LongLabel : this.ShortLabel, 0, other.Command.TargetPrice, other.Command.Offset, StringResources.OZ(), false, true, StringResources.apD() + DescribeSource(chosenSetup) + StringResources.a() + this.ChoiceReason + StringResources.aN(), chosenOrder.Summary);
				this.LogCandidate(context, other, StringResources.amq(), false, StringResources.oA(), true, this.OpportunityLabel(chosenOrder.Summary));
				this.ReasonLines.Add(other.DisplayName + StringResources.Bs() + ((other.Setup.Rank > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.apd() + other.Rank + StringResources.aN());
			}
			this.RawStop = winner.RawStop;
			this.EffectiveStop = winner.EffectiveStop;
			this.LogSignal(context, chosenSetup, chosenOrder.StopLevel, chosenOrder.MovedStop, chosenOrder.IsHedge ? this.LongLabel : this.ShortLabel, chosenOrder.Lots, chosenOrder.TargetPrice, chosenOrder.Offset, (chosenOrder.Alias.Length > 0) ? chosenOrder.Alias : StringResources.om(), true, false, StringResources.B(), chosenOrder.Summary);
			this.LogCandidate(context, winner, StringResources.apE(), true, StringResources.B(), false, this.OpportunityLabel(chosenOrder.Summary));
			this.LogScoreRows(context, candidates, winner, chosenOrder.Summary);
			// In trade mode ape, an order with no R target and no rebreak marker has its limit
			// moved into ReferenceTargets under the order's Tag, so no limit is sent. The fill
			// reports the same tag, CreateTrade stores it as DefaultNote, and
			// ApplyManagementProfile reads the target back from there.
			if (this.TradeMode == StringResources.ape() && chosenOrder.Score <= 0.0 && chosenOrder.Notes != StringResources.aPD() && !double.IsNaN(chosenOrder.LimitPrice))
			{
				this.ReferenceTargets[chosenOrder.Tag] = chosenOrder.LimitPrice;
				chosenOrder.LimitPrice = double.NaN;
				chosenOrder.Message = chosenOrder.Message + StringResources.apF() + this.ReferenceTargets[chosenOrder.Tag].ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.apf();
			}
			// Confirmation mode parks the order as in Process; the host must call TakePendingOrder
			// and send it.
			if (AutoMode == MpAutoModo.ConConfirmacion)
			{
				ConfirmationOrder = chosenOrder;
				ConfirmationBars = 0;
				AutoState = MpAutoEstado.PendienteConfirmacion;
				StatusText = StringResources.oN() + ((chosenOrder.Index > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.aM() + chosenOrder.Detail + StringResources.aN();
				this.DecisionText = StatusText;
				this.ReasonText = StringResources.oe();
				return commands;
			}
			PendingEntry = chosenOrder;
			PendingEntryBars = 0;
			SetupCooldown.AddNote(context.CurrentTime, chosenOrder.Reason);
			commands.Add(chosenOrder);
			AutoState = MpAutoEstado.PendienteEntrada;
			StatusText = StringResources.OI() + ((chosenOrder.Index > 0) ? StringResources.bD() : StringResources.bc()) + (chosenOrder.IsFinal ? StringResources.oo() : StringResources.oO()) + chosenOrder.Detail + StringResources.a() + chosenOrder.Remark;
			DecisionText = StringResources.lT();
			ReasonText = StringResources.Oj();
			this.MarkSetupExecuting(chosenSetup);
			return commands;
		}

		/// <summary>
		/// Returns null to hold back the pre-close message only when ApplyNewsGuard2 is on, the
		/// trade uses the session window, its StatusNote is neither the rebreak marker nor an
		/// external or prefixed code, the message does not start with apG, and the time of day is
		/// before 18:00. Otherwise the message passes through.
		/// </summary>
		private string FilterPreCloseMessage(TradePosition trade, string message, SessionContext context)
		{
			if (message == null || !this.ApplyNewsGuard2 || !trade.UseSessionWindow || trade.StatusNote == StringResources.aPD() || IsExternalName(trade.StatusNote) || IsPrefixedText(trade.StatusNote))
			{
				return message;
			}
			if (message.StartsWith(StringResources.apG(), StringComparison.Ordinal))
			{
				return message;
			}
			TimeSpan timeOfDay = context.CurrentTime.TimeOfDay;
			if (!(timeOfDay < new TimeSpan(18, 0, 0)))
			{
				return message;
			}
			return null;
		}

		/// <summary>
		/// apg followed by the SignalEvaluator column names, the columns that
		/// SignalEvaluator.BuildRow adds to each StepLog row.
		/// </summary>
		public static string RadHeader
		{
			get
			{
				return StringResources.apg() + string.Join(StringResources.Bp(), SignalEvaluator.Headers);
			}
		}

		/// <summary>
		/// Count used as ConfirmCount for scoring: 2 for the lH timeframe, the third '|'-separated
		/// Headline field for pending signals (1 when missing or not a number), 0 otherwise.
		/// </summary>
		public static int GetCandidateRank(TradeSetup setup)
		{
			if (setup == null)
			{
				return 0;
			}
			if (setup.Timeframe == StringResources.lH())
			{
				return 2;
			}
			if (IsPendingSignal(setup))
			{
				string[] parts = setup.Headline.Split(new char[]
				{
					'|'
				});
				int count;
				if (parts.Length <= 2 || !int.TryParse(parts[2], out count))
				{
					return 1;
				}
				return count;
			}
			return 0;
		}

		/// <summary>
		/// Scores every candidate with SignalEvaluator and may demote ready ones. It does nothing
		/// when MarketModel is null, TrendMode is 0 or the list is empty.
		/// </summary>
		private void ScoreCandidates(SessionContext context, List<SetupCandidate> candidates)
		{
			if (this.MarketModel == null || this.InstrumentSpec.TrendMode == 0 || candidates.Count == 0)
			{
				return;
			}
			try
			{
				foreach (SetupCandidate candidate in candidates)
				{
					SignalInput input = new SignalInput
					{
						RawTrend = candidate.DisplayName,
						Label = GetCategory(candidate.Setup),
						Code = candidate.Setup.Timeframe,
						Note = candidate.TradeLabel,
						Side = candidate.Setup.Rank,
						Level = (candidate.Command != null) ? candidate.Command.StopLevel : candidate.Setup.Entry,
						Target = (candidate.Command != null) ? candidate.Command.MovedStop : candidate.Setup.Risk,
						Reference = candidate.TargetPrice,
						Distance = candidate.RewardRatio,
						IsEnabled = candidate.State == StringResources.aPs(),
						Comment = candidate.Reason,
						ConfirmCount = GetCandidateRank(candidate.Setup)
					};
					// Marks a candidate when another candidate stands on the same side.
					input.IsRecovering = candidates.Exists(c => c != candidate && c.Setup.Rank == candidate.Setup.Rank);
					candidate.Input = input;
					candidate.Score = SignalEvaluator.Evaluate(this.MarketModel, input, this.InstrumentSpec, this.FlagBoost);
				}
				int rank = 0;
				// Score ranks run from 1 by descending score, with ties broken by TradeLabel in
				// ordinal order so the numbering is repeatable.
				foreach (SetupCandidate candidate in candidates.OrderByDescending(c => c.Score.Score).ThenBy(c => c.TradeLabel, StringComparer.Ordinal))
				{
					candidate.Score.Rank = ++rank;
				}
				// For the three strict group keys a ready candidate must also pass every
				// SignalRanker check; other groups only apply the score's own block test.
				bool strict = this.InstrumentSpec.GroupKey == StringResources.apH() || this.InstrumentSpec.GroupKey == StringResources.aph() || this.InstrumentSpec.GroupKey == StringResources.apI();
				foreach (SetupCandidate candidate in candidates)
				{
					if (candidate.State == StringResources.aPs())
					{
						if (candidate.Score.IsBlocked(this.InstrumentSpec) || (strict && !SignalRanker.IsFullyPassing(candidate.Score)))
						{
							candidate.State = StringResources.aEq();
							candidate.Reason = StringResources.api() + candidate.Score.Reasons;
							candidate.Detail = StringResources.apJ() + this.InstrumentSpec.GroupKey + StringResources.iv() + candidate.Score.Reasons + StringResources.apj() + candidate.Score.Instrument + StringResources.apK() + candidate.Score.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture);
							this.AdjustedCount++;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure turns scoring off for good by clearing MarketModel, and clears this
				// cycle's scores so ApplyRanking and LogScoreRows find none.
				this.LastError = ex.GetType().Name + StringResources.LP() + ex.Message;
				this.MarketModel = null;
				foreach (SetupCandidate candidate in candidates)
				{
					candidate.Score = null;
					candidate.Input = null;
				}
			}
		}

		/// <summary>
		/// Reorders the candidates with SignalRanker, but only for groups aph and apI, with two or
		/// more candidates that all have scores; otherwise the input order is returned unchanged.
		/// Ranks are renumbered from 1, and the reason is replaced only when the leader changes.
		/// </summary>
		private List<SetupCandidate> ApplyRanking(List<SetupCandidate> candidates, ref string reason)
		{
			if (this.MarketModel == null || candidates.Count < 2)
			{
				return candidates;
			}
			if (!(this.InstrumentSpec.GroupKey == StringResources.aph() || this.InstrumentSpec.GroupKey == StringResources.apI()) || candidates.Exists(c => c.Score == null))
			{
				return candidates;
			}
			List<int> order = SignalRanker.Rank(this.InstrumentSpec.GroupKey, candidates.Select(c => c.Score).ToList(), this.InstrumentSpec, candidates.Select(c => c.DisplayName).ToList());
			List<SetupCandidate> ranked = order.Select(index => candidates[index]).ToList();
			for (int position = 0; position < ranked.Count; position++)
			{
				ranked[position].Rank = position + 1;
			}
			if (ranked.Count > 0 && ranked[0] != candidates[0])
			{
				this.RankCorrections++;
				reason = StringResources.apk() + this.InstrumentSpec.GroupKey + StringResources.aM() + ranked[0].DisplayName + StringResources.apL() + ranked[0].Score.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.apl() + candidates[0].DisplayName + StringResources.apL() + candidates[0].Score.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.aN();
			}
			return ranked;
		}

		/// <summary>
		/// Writes one StepLog row per scored candidate: its own 16 fields followed by
		/// SignalEvaluator's row. The chosen candidate shows state apE and the new opportunity id.
		/// </summary>
		private void LogScoreRows(SessionContext context, List<SetupCandidate> candidates, SetupCandidate chosen, string opportunityId)
		{
			if (this.MarketModel == null || this.InstrumentSpec.TrendMode == 0)
			{
				return;
			}
			try
			{
				foreach (SetupCandidate candidate in candidates)
				{
					if (candidate.Score != null)
					{
						string state = (candidate == chosen) ? StringResources.apE() : candidate.State;
						this.StepLog.Add(string.Join(StringResources.Bp(), new string[]
						{
							context.CurrentTime.ToString(StringResources.BQ(), CultureInfo.InvariantCulture),
							candidate.TradeLabel,
							(candidate == chosen) ? opportunityId : candidate.OpportunityKey,
							GetCategory(candidate.Setup),
							candidate.Setup.Timeframe,
							candidate.DisplayName,
							(candidate.Setup.Rank > 0) ? StringResources.bD() : StringResources.bc(),
							FormatTick(candidate.Input.Level),
							FormatTick(candidate.Input.Target),
							FormatTick(candidate.TargetPrice),
							FormatTick(candidate.RewardRatio),
							state,
							(candidate.Reason ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()),
							(candidate == chosen) ? StringResources.NH() : StringResources.Ng(),
							this.InstrumentSpec.GroupKey,
							this.TradeMode
						}) + StringResources.Bp() + string.Join(StringResources.Bp(), SignalEvaluator.BuildRow(this.MarketModel, candidate.Input, candidate.Score)));
					}
				}
				// Past 5000 rows the oldest 1000 are removed at once, bringing the log back to
				// about 4000.
				if (this.StepLog.Count > 5000)
				{
					this.StepLog.RemoveRange(0, 1000);
				}
			}
			catch (Exception ex)
			{
				this.LastError = ex.GetType().Name + StringResources.LP() + ex.Message;
				this.MarketModel = null;
			}
		}

		/// <summary>
		/// Gives a new trade the current TradeMode profile, unless the mode is apM or empty or the
		/// trade uses the session window. Trailing stop is turned off. Mode apm also turns on the
		/// max-loss stop with structural trailing, and any other mode turns off the max-loss stop
		/// and risk trail.
		/// </summary>
		private void AssignManagementProfile(TradePosition trade, TradeCommand command)
		{
			if (this.TradeMode == StringResources.apM() || string.IsNullOrEmpty(this.TradeMode) || trade.UseSessionWindow)
			{
				return;
			}
			this.ManagementProfiles[trade.DefaultNote] = this.TradeMode;
			this.LockedProgress.Remove(trade.DefaultNote);
			trade.UseTrailingStop = false;
			if (this.TradeMode == StringResources.apm())
			{
				trade.UseMaxLossStop = true;
				trade.TrailMode = MpTrailModo.Estructural;
				trade.UseRiskTrail = false;
			}
			else
			{
				trade.UseMaxLossStop = false;
				trade.UseRiskTrail = false;
			}
			// Keeps at most 50 profiles by removing the key the dictionary lists first.
			if (this.ManagementProfiles.Count > 50)
			{
				this.ManagementProfiles.Remove(this.ManagementProfiles.Keys.First());
			}
		}

		/// <summary>
		/// Ratchets the stop of trades that have a profile. Progress is the best favourable move in
		/// R. PeakCalculator turns it into the R to lock, which never drops below the value locked
		/// before. The stop is set that many R past the entry, or ProtectAtrMultiple ticks past it
		/// when the lock is zero.
		/// </summary>
		private TradeCommand ApplyManagementProfile(TradePosition trade, TradeCommand command, SessionContext context)
		{
			if (trade == null || trade.RiskPerUnit <= 0.0)
			{
				return command;
			}
			string profile;
			if (!this.ManagementProfiles.TryGetValue(trade.DefaultNote, out profile))
			{
				return command;
			}
			if (command != null && command.Kind == MpCmdKind.Exit)
			{
				return command;
			}
			double progress = trade.MaxFavorable / trade.RiskPerUnit;
			double lockR;
			// Profile ape uses the trade's stored reference target in R (2R when none, and at
			// least 1R). When PeakCalculator gives NaN it falls back to 0.5R locked from 1.5R
			// progress and breakeven from 1R progress.
			if (profile == StringResources.ape())
			{
				lockR = PeakCalculator.PeakScore(StringResources.apM(), progress, 0.5, double.NaN);
				double reference;
				double targetR = this.ReferenceTargets.TryGetValue(trade.DefaultNote, out reference) ? (Math.Abs(reference - trade.EntryPrice) / trade.RiskPerUnit) : 2.0;
				double peak = PeakCalculator.PeakScore(StringResources.ape(), progress, this.TrailMultiplierLow, Math.Max(1.0, targetR));
				double fallback = ((progress >= 1.5) ? 0.5 : ((progress >= 1.0) ? 0.0 : double.NaN));
				lockR = double.IsNaN(peak) ? fallback : peak;
			}
			else
			{
				lockR = PeakCalculator.PeakScore(profile, progress, this.TrailMultiplierLow, this.TrailSpeedLimit);
			}
			if (double.IsNaN(lockR))
			{
				return command;
			}
			double previous;
			if (this.LockedProgress.TryGetValue(trade.DefaultNote, out previous) && previous > lockR)
			{
				lockR = previous;
			}
			// The locked value is saved even when the stop does not move below, so later cycles
			// can only keep or raise it.
			this.LockedProgress[trade.DefaultNote] = lockR;
			double newStop = trade.EntryPrice + trade.Side * ((lockR <= 1E-09) ? (trade.ProtectAtrMultiple * this.TickSize) : (lockR * trade.RiskPerUnit));
			newStop = Math.Round(newStop / this.TickSize) * this.TickSize;
			double currentStop = (command != null && command.Kind == MpCmdKind.MoveStop) ? command.MovedStop : trade.StopPrice;
			double price = context.CurrentBar.Quaternary;
			// The stop moves only when it improves on the current one and stays more than one tick
			// from the bar's Quaternary price. Example: long entry 100, RiskPerUnit 4 and 0.5R
			// locked give a stop of 102; with price 102.2 the gap 0.2 is within the 0.25 tick, so
			// nothing moves.
			if ((newStop - currentStop) * trade.Side <= 1E-09 || (price - newStop) * trade.Side <= this.TickSize)
			{
				return command;
			}
			double oldStop = trade.StopPrice;
			trade.StopPrice = newStop;
			// Phase follows the locked R: above 0.5 is Trailing, above 0 is ProfitLock, and zero
			// is Protegida.
			trade.Phase = ((lockR > 0.500000001) ? MpTradePhase.Trailing : ((lockR > 1E-09) ? MpTradePhase.ProfitLock : MpTradePhase.Protegida));
			trade.PhaseText = TradePosition.PhaseLabel(trade.Phase);
			this.TrailStepCount++;
			string line = context.CurrentTime.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + StringResources.Bs() + trade.PhaseText + StringResources.LP() + oldStop.ToString(StringResources.Lp(), CultureInfo.InvariantCulture) + StringResources.Ee() + newStop.ToString(StringResources.Lp(), CultureInfo.InvariantCulture) + StringResources.apN() + profile + StringResources.apn() + lockR.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.apO() + progress.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.LU();
			trade.Journal.Add(line);
			// The trade's journal keeps its last 30 stop moves.
			if (trade.Journal.Count > 30)
			{
				trade.Journal.RemoveAt(0);
			}
			return TradeCommand.MoveStop(newStop, line);
		}

		/// <summary>
		/// Profile recorded for a trade tag, or apM when the tag has none; null is looked up as
		/// B().
		/// </summary>
		public string GetTradeState(string tag)
		{
			string profile;
			if (!this.ManagementProfiles.TryGetValue(tag ?? StringResources.B(), out profile))
			{
				return StringResources.apM();
			}
			return profile;
		}

		/// <summary>
		/// Returns the R value locked for the tag by ApplyManagementProfile, not a price; NaN when
		/// none is stored.
		/// </summary>
		public double GetTradeStop(string tag)
		{
			double progress;
			if (!this.LockedProgress.TryGetValue(tag ?? StringResources.B(), out progress))
			{
				return double.NaN;
			}
			return progress;
		}

		/// <summary>
		/// Wraps an external trade signal as a P15 setup of the pending class, for queuing in
		/// PendingSignals. The Headline ends in the signal time formatted with mJ, which
		/// GetSignalTime parses back. Score and the note set here last only until Process runs
		/// ComputeConfidence on it, which clears Notes and overwrites Score.
		/// </summary>
		public static TradeSetup FromTradeSignal(TradeSignal signal)
		{
			TradeSetup setup = new TradeSetup
			{
				SetupKind = MpSetupKind.P15,
				Timeframe = StringResources.aPc(),
				Rank = signal.Direction,
				Entry = signal.Price,
				Risk = signal.Level,
				TakeProfit = signal.Target,
				StopLoss = ((signal.Direction > 0) ? signal.ZoneHigh : signal.ZoneLow),
				Headline = StringResources.apo() + signal.Key + StringResources.p() + signal.Touches.ToString(CultureInfo.InvariantCulture) + StringResources.p() + signal.Time.ToString(StringResources.mJ(), CultureInfo.InvariantCulture),
				Detail = StringResources.apP() + ((signal.Direction > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.a() + signal.Summary + StringResources.app() + signal.Kind + StringResources.Bs() + signal.KindId + StringResources.apQ() + signal.Level.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + (double.IsNaN(signal.Target) ? StringResources.B() : (StringResources.Mq() + signal.Note + StringResources.Bs() + signal.Target.ToString(StringResources.Bq(), CultureInfo.InvariantCulture)))
			};
			setup.Score = 60.0;
			setup.Notes.Add(StringResources.aHG() + signal.Summary);
			return setup;
		}

		/// <summary>
		/// Builds an entry order for a setup, or returns null and logs why. The stop comes from one
		/// of three rules, the risk limit from session hours and weight, and the size from the
		/// routing mode. Sets RawStop, SizingNote and SizingDetail, which callers read after it
		/// returns.
		/// </summary>
		private TradeCommand BuildEntryOrder(SessionContext context, TradeSetup setup)
		{
			this.SizingDetail = StringResources.B();
			this.SizingNote = StringResources.B();
			double entry = Math.Round(setup.Entry / this.TickSize) * this.TickSize;
			double stop = setup.Risk;
			this.RawStop = (double.IsNaN(setup.Risk) ? double.NaN : Math.Round(setup.Risk / this.TickSize) * this.TickSize);
			// In Ticks stop mode without an R target the stop is a fixed distance: 40 ticks of
			// 0.25 by default, or 10 points.
			if (this.StopMode == MpStopModo.Ticks && setup.Target <= 0.0)
			{
				stop = entry - setup.Rank * Math.Max(1, this.TickStopMultiplier) * this.TickSize;
			}
			else if (setup.IsValid)
			{
				// A valid setup keeps its own stop, and is rejected when that stop is missing or
				// not behind the entry.
				if (double.IsNaN(stop) || (entry - stop) * setup.Rank <= 0.0)
				{
					this.LogBlock(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, StringResources.oP());
					return null;
				}
			}
			else
			{
				// Other setups get a stop at least minStop away. Example with tick 0.25, 8 minimum
				// ticks and no spread: max(2.0, 0.5 × 1.0) = 2.0, so a long at 100 with its stop
				// at 99 is moved to 98.
				double minStop = Math.Max(this.MinStopTicks * this.TickSize, this.StopRiskFactor * ((context.Spread > 0.0) ? context.Spread : (4.0 * this.TickSize)));
				if (double.IsNaN(stop) || (entry - stop) * setup.Rank < minStop)
				{
					stop = entry - setup.Rank * minStop;
					this.SizingDetail = StringResources.op() + (minStop / this.TickSize).ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.df();
				}
			}
			stop = Math.Round(stop / this.TickSize) * this.TickSize;
			double stopDistance = Math.Abs(entry - stop);
			double riskPerContract = stopDistance * this.PointValue;
			// Full MaxStopDistance in regular hours, otherwise scaled by StopScalePercent clamped
			// to 0–100, then multiplied by the setup weight (at least 0.05). Example: 100 × 50% ×
			// 1 = 50 outside regular hours. FixedStopOverride can only lower it.
			double riskLimit = (MarketSchedule.IsRegularHours(context.CurrentTime) ? this.MaxStopDistance : (this.MaxStopDistance * Math.Max(0.0, Math.Min(100.0, this.StopScalePercent)) / 100.0)) * Math.Max(0.05, setup.Weight);
			bool fixedStop = !double.IsNaN(this.FixedStopOverride);
			if (fixedStop)
			{
				riskLimit = Math.Min(riskLimit, this.FixedStopOverride);
			}
			bool useMicro = false;
			string routing = StringResources.B();
			int microCount = 0;
			// NqOMnq routing chooses between one mini contract and up to maxMicros micros. Example
			// with points worth 20 and 2, a 10-point stop and a 100 limit: the mini risks 200,
			// three micros risk 60, so three micros are used when AllowScaling is set.
			if (this.ContractsMode == MpContratosModo.NqOMnq)
			{
				int maxMicros = (this.MaxOrderSize > 0) ? Math.Min(this.MaxContractsNq, this.MaxOrderSize) : this.MaxContractsNq;
				double miniRisk = stopDistance * this.PointValue;
				double microRisk = stopDistance * this.AlternatePointValue * maxMicros;
				this.SizingNote = StringResources.oQ() + stop.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.a() + stopDistance.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.oq() + ShortLabel + StringResources.oR() + miniRisk.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.@or() + MaxContractsNq + StringResources.Bs() + LongLabel + StringResources.oR() + microRisk.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.oS() + riskLimit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ls() + ((riskLimit < this.MaxStopDistance) ? StringResources.os() : StringResources.B());
				this.EffectiveStop = stop;
				// P14 setups with a take-profit need at least 3R of reward here; less is logged
				// with routing NG and rejected.
				if (setup.SetupKind == MpSetupKind.P14 && !double.IsNaN(setup.TakeProfit))
				{
					double reward = Math.Abs(setup.TakeProfit - entry) / Math.Max(this.TickSize, stopDistance);
					if (reward < 3.0)
					{
						this.LogSignal(context, setup, entry, stop, StringResources.B(), 0, miniRisk, riskLimit, StringResources.NG(), false, false, StringResources.oT() + reward.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.ot(), null);
						this.LogBlock(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, StringResources.oU() + reward.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.ou());
						return null;
					}
				}
				if (fixedStop)
				{
					if (!this.TryAlternativeSizing(context, setup, entry, stop, stopDistance, riskLimit, maxMicros, ref routing, ref useMicro, ref microCount))
					{
						return null;
					}
				}
				else if (miniRisk <= riskLimit)
				{
					routing = StringResources.oV();
					this.LastRiskUsd = miniRisk;
				}
				else if (microRisk <= riskLimit && this.AllowScaling)
				{
					routing = StringResources.ov();
					useMicro = true;
					this.LastRiskUsd = microRisk;
				}
				else if (this.AllowPartialAdd && this.AllowScaling && ContractSizer.ContractCount(stopDistance, this.AlternatePointValue, riskLimit, maxMicros) >= 1)
				{
					microCount = ContractSizer.ContractCount(stopDistance, this.AlternatePointValue, riskLimit, maxMicros);
					routing = StringResources.apq();
					useMicro = true;
					this.LastRiskUsd = stopDistance * this.AlternatePointValue * microCount;
					this.PartialFillCount++;
				}
				else
				{
					string reason = ((microRisk <= riskLimit) ? (StringResources.oW() + this.LongLabel + StringResources.ow()) : StringResources.Nf());
					this.LogSignal(context, setup, entry, stop, StringResources.B(), 0, (microRisk <= riskLimit) ? microRisk : miniRisk, riskLimit, StringResources.Nf(), false, false, reason, null);
					this.LogBlock(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, StringResources.oX() + this.SizingNote + ((microRisk <= riskLimit) ? (StringResources.a() + reason) : StringResources.B()));
					return null;
				}
				// Micro routing without a partial count sends all maxMicros; mini routing always
				// sends one contract.
				int quantity = useMicro ? ((microCount > 0) ? microCount : maxMicros) : 1;
				double target = (this.TargetMode == MpObjetivoModo.Ticks) ? (entry + setup.Rank * Math.Max(1, this.TickTargetMultiplier) * this.TickSize) : ((this.TargetMode == MpObjetivoModo.R) ? (entry + setup.Rank * this.RTargetMultiplier * stopDistance) : double.NaN);
				// A positive R target on the setup overrides the target mode, then a take-profit
				// on the correct side; the result is rounded to the tick.
				if (setup.Target > 0.0)
				{
					target = entry + setup.Rank * setup.Target * stopDistance;
					this.SizingDetail = ((this.SizingDetail.Length > 0) ? (this.SizingDetail + StringResources.a()) : StringResources.B()) + StringResources.ox() + setup.Target.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.oY();
				}
				else if (!double.IsNaN(setup.TakeProfit) && (setup.TakeProfit - entry) * setup.Rank > 0.0)
				{
					target = setup.TakeProfit;
					this.SizingDetail = ((this.SizingDetail.Length > 0) ? (this.SizingDetail + StringResources.a()) : StringResources.B()) + StringResources.oy() + setup.TakeProfit.ToString(StringResources.Lp(), CultureInfo.InvariantCulture);
				}
				if (!double.IsNaN(target))
				{
					target = Math.Round(target / this.TickSize) * this.TickSize;
				}
				this.SizingDetail = ((this.SizingDetail.Length > 0) ? (this.SizingDetail + StringResources.a()) : StringResources.B()) + (useMicro ? (StringResources.oZ() + this.ShortLabel + StringResources.PA() + quantity + StringResources.Bs() + LongLabel + ((microCount > 0) ? (StringResources.apR() + maxMicros + StringResources.apr()) : StringResources.B()) + StringResources.Pa()) : (StringResources.oZ() + this.ShortLabel + StringResources.oz()));
				// In this routing path several order fields carry sizing data rather than their
				// literal meaning. IsHedge marks micro routing, TargetPrice holds the risk in
				// USD, Offset holds the risk limit, Ratio holds the raw stop, and Score holds the
				// setup's R target. CreateTrade and the logs read them back this way.
				return new TradeCommand
				{
					Kind = MpCmdKind.Enter,
					Index = setup.Rank,
					Lots = quantity,
					StopLevel = entry,
					MovedStop = stop,
					LimitPrice = target,
					Detail = (IsTradeable(setup) ? ExternalDetail(setup) : SetupDescriptor.KindToText(setup.SetupKind) + ((setup.Timeframe != StringResources.lC()) ? (StringResources.a() + setup.Timeframe) : StringResources.B())),
					SetupKind = setup.SetupKind,
					Reason = setup.Headline,
					Remark = FormatTradeLabel(context.CurrentTime, setup),
					Message = setup.Detail + StringResources.a() + this.SizingDetail,
					Weight = setup.Weight,
					Tag = this.NextTradeTag(),
					IsFinal = this.UseBracketOrders,
					Tolerance = setup.Score,
					Label = string.Join(StringResources.CE(), setup.Notes.ToArray()),
					IsHedge = useMicro,
					Alias = routing,
					TargetPrice = this.LastRiskUsd,
					Offset = riskLimit,
					Threshold = stopDistance,
					Ratio = this.RawStop,
					Notes = setup.Timeframe,
					Suffix = this.GetSkipReason(setup),
					Score = setup.Target
				};
			}
			// Fixed mode uses FixedContracts (at least 1); otherwise the size is floor(limit /
			// risk per contract). Example: a 4-point stop at 2 per point risks 8, so a 100 limit
			// allows 12, capped to MaxSizeUnits 2.
			int contracts = (this.ContractsMode == MpContratosModo.Fijos) ? Math.Max(1, this.FixedContracts) : ((riskPerContract > 0.0) ? ((int)Math.Floor(riskLimit / riskPerContract)) : 0);
			contracts = Math.Min(contracts, Math.Max(1, this.MaxSizeUnits));
			if (fixedStop)
			{
				contracts = Math.Min(contracts, CostModel.CountAffordableUnits(stopDistance, this.PointValue, this.TickSize, this.StopAtrCap, this.MinContracts, riskLimit, this.MaxContractsAllowed));
			}
			// Too small: AllowMinimumSize forces one contract, except with a fixed stop override,
			// where the order is rejected.
			if (contracts < 1)
			{
				this.SizingNote = StringResources.PB() + riskPerContract.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Pb() + riskLimit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ls() + ((riskLimit < this.MaxStopDistance) ? StringResources.os() : StringResources.B()) + StringResources.PC() + stop.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.Pc() + stopDistance.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.PD();
				if (this.AllowMinimumSize && !fixedStop)
				{
					contracts = 1;
					this.SizingDetail = ((this.SizingDetail.Length > 0) ? (this.SizingDetail + StringResources.a()) : StringResources.B()) + StringResources.Pd() + this.SizingNote + StringResources.aN();
				}
				else
				{
					this.LogBlock(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, StringResources.oX() + this.SizingNote);
					return null;
				}
			}
			// Outside NqOMnq only the target mode and a correct-side take-profit set the limit;
			// the setup's R target is not applied on this path.
			double limitPrice = (this.TargetMode == MpObjetivoModo.Ticks) ? (entry + setup.Rank * Math.Max(1, this.TickTargetMultiplier) * this.TickSize) : ((this.TargetMode == MpObjetivoModo.R) ? (entry + setup.Rank * this.RTargetMultiplier * stopDistance) : double.NaN);
			if (!double.IsNaN(setup.TakeProfit) && (setup.TakeProfit - entry) * setup.Rank > 0.0)
			{
				limitPrice = setup.TakeProfit;
				this.SizingDetail = ((this.SizingDetail.Length > 0) ? (this.SizingDetail + StringResources.a()) : StringResources.B()) + StringResources.oy() + setup.TakeProfit.ToString(StringResources.Lp(), CultureInfo.InvariantCulture);
			}
			if (!double.IsNaN(limitPrice))
			{
				limitPrice = Math.Round(limitPrice / this.TickSize) * this.TickSize;
			}
			return new TradeCommand
			{
				Kind = MpCmdKind.Enter,
				Index = setup.Rank,
				Lots = contracts,
				StopLevel = entry,
				MovedStop = stop,
				LimitPrice = limitPrice,
				Detail = (IsTradeable(setup) ? ExternalDetail(setup) : SetupDescriptor.KindToText(setup.SetupKind)),
				SetupKind = setup.SetupKind,
				Reason = setup.Headline,
				Remark = (IsTradeable(setup) ? FormatTradeLabel(context.CurrentTime, setup) : FormatSetupLabel(context.CurrentTime, setup.SetupKind, setup.Rank)),
				Message = (setup.Detail + ((this.SizingDetail.Length > 0) ? (StringResources.a() + this.SizingDetail) : StringResources.B())),
				Weight = setup.Weight,
				Tag = this.NextTradeTag(),
				IsFinal = this.UseBracketOrders,
				Tolerance = setup.Score,
				Label = string.Join(StringResources.CE(), setup.Notes.ToArray())
			};
		}

		/// <summary>
		/// Returns the first of nine slot tags not held by an open trade or by the pending entry,
		/// or Pe when all nine are taken. This tag is the key that links the fill, the trade and
		/// the per-trade dictionaries.
		/// </summary>
		private string NextTradeTag()
		{
			for (int slot = 1; slot <= 9; slot++)
			{
				string tag = StringResources.PE() + slot;
				if (!this.OpenTrades.Exists(trade => trade.DefaultNote == tag))
				{
					if (this.PendingEntry == null || this.PendingEntry.Tag != tag)
					{
						return tag;
					}
				}
			}
			return StringResources.Pe();
		}

		/// <summary>
		/// Sets the executing phase and name shown for a pending order: the external code itself, a
		/// class name for the four fixed timeframe markers, or else the setup kind.
		/// </summary>
		private void MarkCommandExecuting(TradeCommand command)
		{
			if (command != null && IsExternalName(command.Notes))
			{
				this.ActiveSetupPhase = StringResources.lT();
				this.ActiveSetupName = command.Notes;
				return;
			}
			if (command != null && (command.Notes == StringResources.aoQ() || command.Notes == StringResources.amh() || command.Notes == StringResources.aPD() || command.Notes == StringResources.aPc()))
			{
				this.ActiveSetupPhase = StringResources.lT();
				this.ActiveSetupName = ((command.Notes == StringResources.amh()) ? StringResources.aNv() : ((command.Notes == StringResources.aPD()) ? StringResources.aNW() : ((command.Notes == StringResources.aPc()) ? StringResources.aoq() : StringResources.aNV())));
				return;
			}
			if (command != null)
			{
				this.MarkKindExecuting(command.SetupKind);
			}
		}

		private void MarkSetupExecuting(TradeSetup setup)
		{
			if (IsTradeable(setup))
			{
				this.ActiveSetupPhase = StringResources.lT();
				this.ActiveSetupName = GetCategory(setup);
				return;
			}
			this.MarkKindExecuting(setup.SetupKind);
		}

		/// <summary>
		/// Marks the kind's descriptor as Ejecutando when SetupBook has one, and always updates the
		/// displayed name and phase.
		/// </summary>
		private void MarkKindExecuting(MpSetupKind kind)
		{
			SetupDescriptor descriptor;
			if (this.SetupBook.setupsByKind.TryGetValue(kind, out descriptor))
			{
				descriptor.Phase = MpSetupPhase.Ejecutando;
				descriptor.Description = StringResources.lT();
			}
			this.ActiveSetupPhase = StringResources.lT();
			this.ActiveSetupName = SetupDescriptor.KindToText(kind);
		}

		/// <summary>
		/// AutoApagado when auto trading is off, Evitando for avoidable blocks, otherwise
		/// EnOperacion with a trade open or Deliberando without.
		/// </summary>
		private void SetBlockedState(string reason, bool avoidable)
		{
			AutoState = this.AutoDisabled ? MpAutoEstado.AutoApagado : (avoidable ? MpAutoEstado.Evitando : (OpenTrades.Count > 0 ? MpAutoEstado.EnOperacion : MpAutoEstado.Deliberando));
		}

		/// <summary>
		/// Removes any listed prefix from the start, trimming after each removal, and repeats until
		/// none matches, so stacked prefixes in any order are all removed.
		/// </summary>
		private static string StripPrefixes(string text)
		{
			text = (text ?? StringResources.B()).Trim();
			bool changed = true;
			while (changed)
			{
				changed = false;
				foreach (string prefix in NamePrefixes)
				{
					if (text.StartsWith(prefix, StringComparison.Ordinal))
					{
						text = text.Substring(prefix.Length).Trim();
						changed = true;
					}
				}
			}
			return text;
		}

		/// <summary>
		/// Status text for the first open trade, by phase, with its entry tag and the count when
		/// more than one trade is open.
		/// </summary>
		private string DescribeOpenTrade()
		{
			TradePosition trade = this.Trade;
			string phase;
			if (trade.Phase == MpTradePhase.Trailing)
			{
				phase = StringResources.PI();
			}
			else if (trade.Phase == MpTradePhase.ProfitLock)
			{
				phase = StringResources.PH() + trade.LockedR.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.Ph();
			}
			else if (trade.Phase == MpTradePhase.Protegida)
			{
				phase = StringResources.Pg();
			}
			else
			{
				phase = ((trade.Side > 0) ? StringResources.bD() : StringResources.bc()) + StringResources.PF() + ((this.StopMode == MpStopModo.Ticks) ? StringResources.PG() : StringResources.Pf());
			}
			return phase + StringResources.aM() + trade.EntryTag + StringResources.aN() + ((this.OpenTrades.Count > 1) ? (StringResources.a() + this.OpenTrades.Count + StringResources.Pi()) : StringResources.B());
		}

		/// <summary>
		/// Moves the confirmed order to PendingEntry and cools down its signal. The caller must
		/// send the returned command, because Process only waits on a pending entry and never emits
		/// it again.
		/// </summary>
		public TradeCommand TakePendingOrder(DateTime time)
		{
			if (this.ConfirmationOrder == null)
			{
				return null;
			}
			TradeCommand order = this.ConfirmationOrder;
			this.ConfirmationOrder = null;
			this.PendingEntry = order;
			this.PendingEntryBars = 0;
			this.SetupCooldown.AddNote(time, order.Reason);
			return order;
		}

		/// <summary>
		/// Attributes a fill to the current pending entry; does nothing when none is pending.
		/// </summary>
		public void OnOrderFilled(double price, int quantity, DateTime brokerTime, DateTime time)
		{
			if (this.PendingEntry != null)
			{
				this.OnExecutionFill(this.PendingEntry.Tag, price, quantity, brokerTime, time);
			}
		}

		/// <summary>
		/// Fills whose tag does not match the pending entry are ignored.
		/// </summary>
		public void OnExecutionFill(string tag, double price, int quantity, DateTime brokerTime, DateTime time)
		{
			if (this.PendingEntry == null || this.PendingEntry.Tag != tag)
			{
				return;
			}
			// A pending entry with a Source is an add-on: the fill goes to the parent trade. If
			// the parent has closed meanwhile the fill is not recorded, but the pending entry is
			// still cleared.
			if (!string.IsNullOrEmpty(this.PendingEntry.Source))
			{
				TradePosition parent = this.OpenTrades.Find(trade => trade.DefaultNote == this.PendingEntry.Source);
				if (parent != null)
				{
					parent.AddFill(tag, quantity, price, this.PendingEntry.Remark, this.PendingEntry.Detail);
					this.LastFillNote = StringResources.ng() + this.PendingEntry.Repeat + StringResources.PJ() + quantity + StringResources.dF() + price.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.Pj() + parent.Quantity + StringResources.PK() + parent.EntryPrice.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
				}
				this.PendingEntry = null;
				return;
			}
			// A new entry records the trade in the cooldown tracker before the position is created
			// and added to OpenTrades.
			this.SetupCooldown.RecordTradeResult(time, this.PendingEntry.Index);
			TradePosition opened = this.CreateTrade(this.PendingEntry, tag, price, quantity, brokerTime, time);
			this.LastFillNote = StringResources.B();
			this.OpenTrades.Add(opened);
			this.PendingEntry = null;
		}

		/// <summary>
		/// Opens a TradePosition from a filled entry order, reading back the fields BuildEntryOrder
		/// filled with sizing data. LimitPrice becomes PendingStop, Suffix becomes ClosingTag (lb
		/// when empty), Notes becomes StatusNote, Ratio the raw stop and Score the R target.
		/// IsHedge marks an auto-managed micro trade, which Process never adds to.
		/// </summary>
		public TradePosition CreateTrade(TradeCommand command, string tag, double price, int quantity, DateTime brokerTime, DateTime time)
		{
			TradePosition trade = this.NewTrade();
			trade.DefaultNote = tag;
			trade.PendingStop = command.LimitPrice;
			trade.ClosingTag = ((command.Suffix.Length > 0) ? command.Suffix : StringResources.lb());
			trade.StatusNote = command.Notes;
			trade.LastPriceCache = command.Ratio;
			trade.EntryBuffer = command.Score;
			// Trades with an R target, the rebreak marker or a VWAP-mode code use the session
			// window, which turns off every automatic management feature.
			trade.UseSessionWindow = ((command.Score > 0.0) || command.Notes == StringResources.aPD() || P5Session.IsVwapMode(command.Notes));
			if (trade.UseSessionWindow)
			{
				trade.UseBreakeven = (trade.eiv = (trade.UseMaxLossStop = (trade.UseTrailingStop = (trade.UseLevelTargets = (trade.UsePartialExit = (trade.UseVolatilityTrail = (trade.UseRiskTrail = false)))))));
			}
			else if (trade.ClosingTag == StringResources.Ne())
			{
				trade.UseTrailingStop = true;
				trade.TrailStartR = 3.0;
				trade.TrailStopRatio = 0.25;
				trade.UseBreakevenLock = true;
			}
			trade.IsAutoManaged = command.IsHedge;
			trade.OpeningTag = command.Summary;
			trade.LastUpdate = time;
			// Point value of the instrument the order was routed to, alternate for micro routing.
			trade.AverageRange = (command.IsHedge ? this.AlternatePointValue : this.PointValue);
			trade.Start(command.Index, quantity, price, command.MovedStop, brokerTime, command.Detail, command.Reason);
			trade.FirstFillTag = command.Remark;
			this.AssignManagementProfile(trade, command);
			if (this.OrderSubmitted != null)
			{
				try
				{
					this.OrderSubmitted(trade, command);
				}
				catch
				{
				}
			}
			return trade;
		}

		/// <summary>
		/// Dry run of BuildEntryOrder: TradeLog is restored afterwards, so no rows remain. The
		/// sizing fields, RawStop, LastRiskUsd and the block log still change.
		/// </summary>
		public TradeCommand TryBuildEntry(SessionContext context, TradeSetup setup)
		{
			List<string> savedLog = new List<string>(TradeLog);
			TradeCommand order = this.BuildEntryOrder(context, setup);
			TradeLog.Clear();
			TradeLog.AddRange(savedLog);
			return order;
		}

		/// <summary>
		/// Each new trade starts as a copy of TradePrototype, with its Atr set to the tick size.
		/// </summary>
		private TradePosition NewTrade()
		{
			TradePosition trade = TradePrototype.Clone();
			trade.Atr = TickSize;
			return trade;
		}

		public void ClearPendingEntry()
		{
			PendingEntry = null;
		}

		/// <summary>
		/// Records the closed trade's result with its start time and removes it; an unknown tag
		/// does nothing.
		/// </summary>
		public void CloseTrade(string tag, DateTime time, double pnl, bool won)
		{
			int index = this.OpenTrades.FindIndex(trade => trade.DefaultNote == tag);
			if (index < 0)
			{
				return;
			}
			this.SetupCooldown.RecordTradeAt(time, pnl, won, this.OpenTrades[index].LastUpdate);
			this.OpenTrades.RemoveAt(index);
		}

		/// <summary>
		/// Records a single result for all trades, timed from the first one (DateTime.MinValue when
		/// none is open), then clears the list.
		/// </summary>
		public void CloseAllTrades(DateTime time, double pnl, bool won)
		{
			this.SetupCooldown.RecordTradeAt(time, pnl, won, (this.OpenTrades.Count > 0) ? this.OpenTrades[0].LastUpdate : DateTime.MinValue);
			this.OpenTrades.Clear();
		}

		/// <summary>
		/// Sets LastBlockLine and keeps the last 300 lines; direction 0 adds no side mark.
		/// </summary>
		private void LogBlock(SessionContext context, string setupName, int direction, string reason)
		{
			this.LastBlockLine = context.CurrentTime.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + StringResources.Bs() + setupName + ((direction == 0) ? StringResources.B() : ((direction > 0) ? StringResources.PL() : StringResources.Pk())) + StringResources.LP() + reason;
			this.BlockLog.Add(LastBlockLine);
			if (this.BlockLog.Count > 300)
			{
				this.BlockLog.RemoveAt(0);
			}
		}

		/// <summary>
		/// Checks with direction 0, so the long-only and short-only rules are skipped.
		/// </summary>
		public string GetBlockReason(SessionContext context, DateTime now, bool tradingAllowed)
		{
			bool avoidable;
			string reason = this.EvaluateBlock(context, now, tradingAllowed, 0, out avoidable);
			SuppressedByOverlap = avoidable && reason != null;
			return reason;
		}

		/// <summary>
		/// Returns the first reason that blocks an entry in the given direction, or null; the order
		/// of the checks sets which reason is reported. Manual, trading-not-allowed, stale-news and
		/// cooldown blocks are reported as avoidable. It also sets InfoNote, NewsBlockUntil, the
		/// news importance flag and the post-news swing wait as side effects.
		/// </summary>
		public string EvaluateBlock(SessionContext context, DateTime now, bool tradingAllowed, int direction, out bool avoidable)
		{
			avoidable = false;
			if (this.AutoDisabled)
			{
				return StringResources.Pl();
			}
			if (!string.IsNullOrEmpty(this.ManualBlockReason))
			{
				avoidable = true;
				return this.ManualBlockReason;
			}
			if (!tradingAllowed)
			{
				avoidable = true;
				return StringResources.PM();
			}
			string notTrading = this.TimeWindow.GetNotTradingMessage(context.CurrentTime);
			if (notTrading != null)
			{
				return StringResources.Pm() + notTrading;
			}
			if (direction > 0 && this.Direction == MpDireccion.SoloCortos)
			{
				return StringResources.PN();
			}
			if (direction < 0 && this.Direction == MpDireccion.SoloLargos)
			{
				return StringResources.Pn();
			}
			// Flagged or short data blocks unless AllowWithOpenCount is set and the primary
			// snapshot is fine (or absent); then only InfoNote records the problem.
			if (context.IsDirty || context.Ordinal > 0)
			{
				string quality = DescribeDataQuality(context);
				bool primaryOk = context.Instrument == null || context.Instrument.Snapshots[0] == null || (context.Instrument.Snapshots[0].HasEnoughHistory && !context.Instrument.Snapshots[0].IsFlagged);
				if (!this.AllowWithOpenCount || !primaryOk)
				{
					return StringResources.PO() + ((quality.Length > 0) ? quality : StringResources.Po());
				}
				this.InfoNote = StringResources.PP() + ((context.Instrument != null && context.Instrument.Snapshots[0] != null) ? context.Instrument.Snapshots[0].SeriesName : StringResources.CF()) + StringResources.Pp() + quality;
			}
			// News checks apply only when NewsMode is not Desactivado and VolatilityMode is not
			// Off.
			bool newsActive = this.NewsMode != MpNewsModo.Desactivado && !(this.VolatilityMode == MpVolMode.Off);
			if (this.NewsFilter != null)
			{
				this.NewsFilter.UseImportanceFilter = (this.NewsMode == MpNewsModo.SoloGrandes);
			}
			if (newsActive && this.RequireNewsCheck)
			{
				if (this.NewsFilter == null || !this.NewsFilter.IsFreshAt(now))
				{
					avoidable = true;
					return StringResources.PQ();
				}
			}
			if (newsActive && this.NewsFilter != null)
			{
				EconomicEvent newsEvent;
				DateTime until;
				// Window kind 1 blocks during the event; kind 2 also arms the wait for a new swing
				// when AllowReentry is set.
				int windowKind = this.NewsFilter.FindActiveWindow(now, out newsEvent, out until);
				if (windowKind == 1)
				{
					this.NewsBlockUntil = until;
					return StringResources.Pq() + newsEvent.Title + StringResources.aN();
				}
				if (windowKind == 2)
				{
					this.NewsBlockUntil = until;
					this.WaitForSwingAfterNews = this.AllowReentry;
					this.NewsSwingAfter = context.LastTime;
					return StringResources.PR() + newsEvent.Title + StringResources.aN();
				}
			}
			// The swing wait ends only once a confirmed swing point newer than the stored time
			// exists; with news checks off it is left armed but not checked.
			if (this.WaitForSwingAfterNews)
			{
				if (newsActive)
				{
					bool swingFormed = context.Context != null && context.Context.Points.Exists(point => !point.IsProvisional && point.Time > this.NewsSwingAfter);
					if (!swingFormed)
					{
						return StringResources.Pr();
					}
					this.WaitForSwingAfterNews = false;
				}
			}
			// Volatility blocks every setup here only when no per-strategy list is set; with a
			// list, Process applies it per kind.
			if (this.VolatilityMode == MpVolMode.StrategyFilter && this.StrategyFilterSetups.Count == 0 && VolatilityFilter.IsBlocked(context.CurrentTime))
			{
				return StringResources.OW() + VolatilityFilter.BlockReason + StringResources.aN();
			}
			string limitReason = this.SetupCooldown.EvaluateBlock(context.CurrentTime, direction);
			if (limitReason != null)
			{
				avoidable = true;
				return StringResources.PS() + limitReason;
			}
			return null;
		}

		/// <summary>
		/// Opening filter: returns the reason an opening setup should not trade, or null. Early
		/// means within 30 minutes of the signal's close time, or, without one, before ExpiresAt
		/// plus 30 minutes. The price must be on the trade side of its anchor (Bid when early and
		/// halted, else Poc), or the Generation or Revision flags must match the direction.
		/// </summary>
		public string GetAddStatus(SessionContext context, int direction)
		{
			double range = (context.Slippage > 0.0) ? context.Slippage : (8.0 * this.TickSize);
			double price = context.Ceiling;
			bool early = ((context.Signal != null && context.Signal.CloseTime != DateTime.MinValue) ? ((context.CurrentTime - context.Signal.CloseTime).TotalMinutes < 30.0) : context.CurrentTime.TimeOfDay < context.ExpiresAt.TimeOfDay.Add(TimeSpan.FromMinutes(30.0)));
			double anchor = (early && context.IsHalted) ? context.Bid : context.Poc;
			bool anchorReady = early ? (context.IsHalted || context.IsActive) : context.IsActive;
			if (!anchorReady)
			{
				return StringResources.Ps();
			}
			bool aligned = ((price - anchor) * direction > 0.0 || context.Generation == direction || context.Revision == direction);
			if (!aligned)
			{
				return StringResources.PT();
			}
			List<double> levels = new List<double>();
			if (!double.IsNaN(context.High))
			{
				levels.Add(context.High);
			}
			if (!double.IsNaN(context.Low))
			{
				levels.Add(context.Low);
			}
			if (!early && context.IsClosing)
			{
				levels.Add(context.Ask);
			}
			// Levels just ahead of the price block the entry. Example with range 2.0: a level 0.5
			// points ahead is within 0.6 and blocks, one 0.7 ahead does not.
			foreach (double level in levels)
			{
				double distance = (level - price) * direction;
				if (distance > 0.0 && distance <= 0.3 * range)
				{
					return StringResources.Pt() + level.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.aN();
				}
			}
			if (!early && context.IsClosing && context.Attempts == -direction)
			{
				if (context.PocState == MpPocState.Perdido || context.PocState == MpPocState.Recuperado || context.PocState == MpPocState.Rechazo)
				{
					return StringResources.PU() + ((context.PocState == MpPocState.Perdido) ? StringResources.PV() : StringResources.Pu()) + StringResources.id();
				}
			}
			if (this.SetupBook.RequireStructureCheck && context.Context != null && !context.Context.IsActiveFor(direction))
			{
				return StringResources.Mm() + context.Context.Summary.ToLowerInvariant() + StringResources.aN();
			}
			if (context.Momentum != null && context.Momentum.PrimaryAnalysis.IsReady && context.Momentum.PrimaryAnalysis.Bias == -direction && context.Momentum.PrimaryAnalysis.Strength >= 0.6)
			{
				return StringResources.MN();
			}
			// Floor must be at least 0.05 in the trade direction.
			if (context.Floor * direction <= 0.05)
			{
				return StringResources.Pv() + ((direction > 0) ? StringResources.jO() : StringResources.jn());
			}
			// Price more than 1.2 ranges from the signal's open price blocks (more than 2.4 points
			// at range 2.0).
			if (context.Signal != null && !double.IsNaN(context.Signal.OpenPrice) && Math.Abs(price - context.Signal.OpenPrice) > 1.2 * range)
			{
				return StringResources.Mn();
			}
			return null;
		}

		/// <summary>
		/// Starts tracking how far price moves for or against a setup after a decision, in units of
		/// its risk; setups without risk are not tracked. Fields of SessionOptions are reused:
		/// RetryCount holds the side, Speed the entry, Acceleration the stop, Drag the risk and
		/// Depth the score.
		/// </summary>
		private void TrackExcursion(SessionContext context, TradeSetup setup, string note)
		{
			double risk = Math.Abs(setup.Entry - setup.Risk);
			if (risk <= 0.0)
			{
				return;
			}
			this.ExcursionRecords.Add(new SessionOptions
			{
				StartedAt = context.CurrentTime,
				LabelText = SetupDescriptor.KindToText(setup.SetupKind),
				Tag = setup.Detail,
				Title = note,
				RetryCount = setup.Rank,
				Speed = setup.Entry,
				Acceleration = setup.Risk,
				Drag = risk,
				Depth = setup.Score,
				Suffix = string.Join(StringResources.CE(), setup.Notes.ToArray())
			});
		}

		/// <summary>
		/// Advances every tracked excursion by one bar, going backwards so records can be removed
		/// during the loop. Width keeps the best favourable R and Height the worst adverse R,
		/// capped at 1. Example: long entry 100, risk 2 and a bar Secondary of 103 give 1.5R
		/// favourable, which sets IsEnabled.
		/// </summary>
		private void UpdateExcursions(SessionContext context)
		{
			for (int index = this.ExcursionRecords.Count - 1; index >= 0; index--)
			{
				SessionOptions record = this.ExcursionRecords[index];
				double favorable = (record.RetryCount > 0) ? ((context.CurrentBar.Secondary - record.Speed) / record.Drag) : ((record.Speed - context.CurrentBar.Tertiary) / record.Drag);
				double adverse = (record.RetryCount > 0) ? ((record.Speed - context.CurrentBar.Tertiary) / record.Drag) : ((context.CurrentBar.Secondary - record.Speed) / record.Drag);
				// Reaching 1R against, with 1e-9 tolerance, counts as stopped; a bar that also
				// reaches 1R in favour does not get the PW mark.
				bool stopped = adverse >= 1 - 1e-09;
				if (!record.IsLocked)
				{
					record.Width = Math.Max(record.Width, favorable);
					record.Height = Math.Max(record.Height, Math.Min(1.0, adverse));
					if (record.Width >= 1.0 && !record.IsEnabled)
					{
						record.IsEnabled = true;
						if (record.Prefix.Length == 0 && !stopped)
						{
							record.Prefix = StringResources.PW();
						}
					}
					if (record.Width >= 2.0)
					{
						record.IsVisible = true;
					}
					if (stopped)
					{
						record.IsLocked = true;
						if (record.Prefix.Length == 0)
						{
							record.Prefix = StringResources.Pw();
						}
					}
				}
				record.Priority++;
				// A record ends when stopped or after MaxExcursionBars bars (60); it then gets PX
				// unless already marked and moves to ClosedExcursions.
				if (record.IsLocked || record.Priority > this.MaxExcursionBars)
				{
					record.IsActive = true;
					if (record.Prefix.Length == 0)
					{
						record.Prefix = StringResources.PX();
					}
					this.ClosedExcursions.Add(record);
					this.ExcursionRecords.RemoveAt(index);
				}
			}
		}

		/// <summary>
		/// State text for the host to compare between cycles: auto state, status and the last block
		/// line when there is one.
		/// </summary>
		public static string BuildStateKey(AutoTrader trader)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append(trader.AutoState).Append(StringResources.a()).Append(trader.StatusText);
			if (trader.LastBlockLine.Length > 0)
			{
				builder.Append(StringResources.Px()).Append(trader.LastBlockLine);
			}
			return builder.ToString();
		}

		public SetupEvaluator SetupBook = new SetupEvaluator();
		/// <summary>
		/// Base USD risk allowed per trade; outside regular hours it is scaled by StopScalePercent,
		/// so 50 at the default 50%.
		/// </summary>
		public double MaxStopDistance = 100.0;
		public double PointValue = 2.0;
		public int MaxSizeUnits = 2;
		public int MinStopTicks = 8;
		public double StopRiskFactor = 0.5;
		public int FixedContracts = 1;
		public double AlternatePointValue = 2.0;
		public int MaxContractsNq = 3;
		public string LongLabel = StringResources.PY();
		public string ShortLabel = StringResources.CF();
		/// <summary>
		/// Minutes during which a same-side entry counts as the same opportunity as an earlier
		/// executed one.
		/// </summary>
		public int MatchWindowMinutes = 10;
		private string LongCandidatesText = StringResources.B();
		private string ShortCandidatesText = StringResources.B();
		public readonly List<TradeSetup> PendingSignals = new List<TradeSetup>();
		/// <summary>
		/// Filled only by ProcessCandidates, with the final order; CanonicalPosition reads it.
		/// </summary>
		private readonly List<TradeSetup> RankedSetups = new List<TradeSetup>();
		public readonly HashSet<MpSetupKind> StrategyFilterSetups = new HashSet<MpSetupKind>();
		public readonly HashSet<MpSetupKind> ExcludedSetups = new HashSet<MpSetupKind>();
		private readonly List<OpportunityRecord> OpportunityRecords = new List<OpportunityRecord>();
		public readonly List<string> TradeLog = new List<string>();
		public string LastTradeLine = StringResources.B();
		/// <summary>
		/// Stops from the last BuildEntryOrder call (raw and after widening); LogSignal reads them
		/// for executed and sizing-rejected rows.
		/// </summary>
		private double RawStop = double.NaN;
		private double EffectiveStop = double.NaN;
		public int TickStopMultiplier = 40;
		public int TickTargetMultiplier = 80;
		public double RTargetMultiplier = 2.0;
		public int MaxConcurrentTrades = 1;
		/// <summary>
		/// Takes the static DefaultOverlapMinutes value (60) when an instance is created; later
		/// changes to the static do not reach existing instances.
		/// </summary>
		public int MinimumScore = DefaultOverlapMinutes;
		/// <summary>
		/// Smallest score lead the best setup needs over the best opposite one when ranking by
		/// score; a smaller lead blocks both.
		/// </summary>
		public int OverlapScoreGap = 15;
		public string SummaryText = StringResources.B();
		public string SummaryLongText = StringResources.B();
		public string LastSignalKey = StringResources.B();
		public string OverlapText = StringResources.B();
		public List<string> TopReasons = new List<string>();
		public bool UseBracketOrders = true;
		public string SizingNote = StringResources.B();
		public string SizingDetail = StringResources.B();
		public int MaxSameSideOrders = 3;
		public string LastFillNote = StringResources.B();
		public TradePosition TradePrototype = new TradePosition();
		public MarketSchedule TimeWindow = new MarketSchedule();
		public double StopScalePercent = 50.0;
		/// <summary>
		/// Cycles a pending entry may wait before it is cancelled; a parked confirmation order gets
		/// one more.
		/// </summary>
		public int MaxEntryAttempts = 2;
		public bool AllowReentry = true;
		/// <summary>
		/// Every price is rounded to this size by dividing by it, so it must be positive.
		/// </summary>
		public double TickSize = 0.25;
		public SpikeGuard VolatilityFilter = new SpikeGuard();
		public DailyLimitTracker SetupCooldown = new DailyLimitTracker();
		public readonly List<TradePosition> OpenTrades = new List<TradePosition>();
		private readonly TradePosition EmptyTrade = new TradePosition();
		public string StatusText = StringResources.B();
		public string SetupStatusText = StringResources.B();
		public string NoteText = StringResources.B();
		public bool RequireNewsCheck = true;
		public string InfoNote = StringResources.B();
		private DateTime NewsBlockUntil = DateTime.MinValue;
		public readonly List<string> BlockLog = new List<string>();
		public string LastBlockLine = StringResources.B();
		public string DecisionText = StringResources.B();
		public string ReasonText = StringResources.Ht();
		public string LastBlockReason = StringResources.B();
		public string ActiveSetupName = StringResources.B();
		public string ActiveSetupPhase = StringResources.B();
		public string ActiveSetupTag = StringResources.B();
		public readonly List<SessionOptions> ExcursionRecords = new List<SessionOptions>();
		public readonly List<SessionOptions> ClosedExcursions = new List<SessionOptions>();
		public int MaxExcursionBars = 60;
		/// <summary>
		/// Absolute R tolerance PickBest allows below the best reward and runner ratios.
		/// </summary>
		public double ReferenceFraction = 0.2;
		/// <summary>
		/// Percentage of the best potential profit PickBest allows below it.
		/// </summary>
		public double VolatilityLimitPct = 10.0;
		/// <summary>
		/// Target, in risks, used by MeasureCandidate when no limit or level is available.
		/// </summary>
		public double FallbackStopMultiple = 3.0;
		public readonly List<TradeSetup> FilteredCandidates = new List<TradeSetup>();
		/// <summary>
		/// NaN turns the fixed stop override off; any number lowers the risk limit and switches
		/// sizing to the cost-model counts.
		/// </summary>
		public double FixedStopOverride = double.NaN;
		public double StopAtrCap = 4.5;
		public double TargetAtrFactor = 1.2;
		public int MaxContractsAllowed = int.MaxValue;
		public int MaxContractsHard = int.MaxValue;
		public int MinContracts = 1;
		public readonly List<SetupCandidate> CandidateBuffer = new List<SetupCandidate>();
		public string ChoiceReason = StringResources.B();
		public string LastDecisionLine = StringResources.B();
		public DateTime LastEvaluationTime = DateTime.MinValue;
		public readonly List<string> ReasonLines = new List<string>();
		public readonly List<string> ExtendedLog = new List<string>();
		public ScoreSettings InstrumentSpec = new ScoreSettings();
		public string LastError = StringResources.B();
		public string TradeMode = StringResources.apM();
		public double TrailMultiplierLow = 0.5;
		public double TrailSpeedLimit = double.NaN;
		public readonly List<string> StepLog = new List<string>();
		/// <summary>
		/// All three dictionaries are keyed by the trade tag from NextTradeTag, so one tag ties
		/// together a trade's profile, reference target and locked R.
		/// </summary>
		private readonly Dictionary<string, string> ManagementProfiles = new Dictionary<string, string>();
		private readonly Dictionary<string, double> ReferenceTargets = new Dictionary<string, double>();
		private readonly Dictionary<string, double> LockedProgress = new Dictionary<string, double>();
		public readonly List<TradeSetup> RecentSignals = new List<TradeSetup>();

		private bool IsFiltered(TradeSetup setup)
		{
			return this.FilteredCandidates.Contains(setup);
		}

		/// <summary>
		/// Higher score first.
		/// </summary>
		private static int CompareByScore(TradeSetup first, TradeSetup second)
		{
			return second.Score.CompareTo(first.Score);
		}

		/// <summary>
		/// Lower SetupRank first; equal ranks are ordered by Headline so the result does not depend
		/// on input order.
		/// </summary>
		private static int CompareByPriority(TradeSetup first, TradeSetup second)
		{
			int result = SetupRank(first).CompareTo(SetupRank(second));
			if (result == 0)
			{
				return string.CompareOrdinal(first.Headline, second.Headline);
			}
			return result;
		}

		private static string FormatTick(double value)
		{
			if (!double.IsNaN(value))
			{
				return value.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
			}
			return StringResources.B();
		}

		/// <summary>
		/// Position in this array sets SetupRank: the first entry ranks 10 and the thirty-first
		/// 310. Moving a kind changes which setup wins in priority mode.
		/// </summary>
		private static readonly MpSetupKind[] SetupPriorityOrder = new MpSetupKind[]
		{
			MpSetupKind.P9,
			MpSetupKind.P10,
			MpSetupKind.P11,
			MpSetupKind.P12,
			MpSetupKind.P13,
			MpSetupKind.P14,
			MpSetupKind.P15,
			MpSetupKind.P1,
			MpSetupKind.P2,
			MpSetupKind.P3,
			MpSetupKind.P4,
			MpSetupKind.P5,
			MpSetupKind.P6,
			MpSetupKind.P7,
			MpSetupKind.P8,
			MpSetupKind.Apertura5,
			MpSetupKind.OsE1,
			MpSetupKind.OsE2,
			MpSetupKind.OsE3A,
			MpSetupKind.Apertura,
			MpSetupKind.RupturaEstructural,
			MpSetupKind.RupturaTren,
			MpSetupKind.ReaccionVwap,
			MpSetupKind.ReaccionPoc,
			MpSetupKind.ReaccionZona,
			MpSetupKind.Reversion,
			MpSetupKind.Motor,
			MpSetupKind.S11,
			MpSetupKind.S12,
			MpSetupKind.S11V2,
			MpSetupKind.S12V2
		};
		/// <summary>
		/// Static and writable; read only when an instance is created, to set MinimumScore.
		/// </summary>
		public static int DefaultOverlapMinutes = 60;
		/// <summary>
		/// Prefixes that StripPrefixes removes from reasons before they are shown or named.
		/// </summary>
		private static readonly string[] NamePrefixes = new string[]
		{
			StringResources.Py(),
			StringResources.PZ(),
			StringResources.Pz(),
			StringResources.pA(),
			StringResources.pa(),
			StringResources.pB(),
			StringResources.pb()
		};

		/// <summary>
		/// One executed entry: time, side, unique key and a label shown for entries suppressed
		/// under it.
		/// </summary>
		private sealed class OpportunityRecord
		{
			public DateTime Time;
			public int Direction;
			public string Key;
			public string Label = StringResources.B();
		}

		/// <summary>
		/// Working record for one setup in ProcessCandidates, carrying its order, its measurements,
		/// its score and its state. States used: aPs ready, aPt conflict, aEq blocked, aPr sizing
		/// rejected with a log row, amq suppressed under another opportunity.
		/// </summary>
		public sealed class SetupCandidate
		{
			public TradeSetup Setup;
			public TradeCommand Command;
			public bool UsedFallbackTarget;
			public DateTime SignalTime;
			public int Rank;
			public SignalScore Score;
			public SignalInput Input;
			public string DisplayName = StringResources.B();
			public string State = StringResources.B();
			public string Reason = StringResources.B();
			public string Detail = StringResources.B();
			public string OpportunityKey = StringResources.B();
			public string TargetSource = StringResources.B();
			public string RunnerSource = StringResources.B();
			public double RewardRatio = double.NaN;
			public double PotentialProfit = double.NaN;
			public double RunnerRatio = double.NaN;
			public double ScoreValue = double.NaN;
			public double RiskUsd = double.NaN;
			public double TargetDistance = double.NaN;
			public double TargetPrice = double.NaN;
			public double RawStop = double.NaN;
			public double EffectiveStop = double.NaN;
			public string TradeLabel = StringResources.B();

			/// <summary>
			/// Display name and side, plus reward ratio, potential profit and USD risk once
			/// MeasureCandidate has filled them.
			/// </summary>
			public string Describe()
			{
				return this.DisplayName + StringResources.Bs() + ((this.Setup.Rank > 0) ? StringResources.bD() : StringResources.bc()) + (double.IsNaN(this.RewardRatio) ? StringResources.B() : (StringResources.CBT() + this.RewardRatio.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.CBt() + this.PotentialProfit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.CBU() + this.RiskUsd.ToString(StringResources.BR(), CultureInfo.InvariantCulture)));
			}
		}
	}
}
