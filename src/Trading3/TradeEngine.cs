/*
 * Turns each bar's candidate setups into entry, add-on and cancel commands, and tracks the trades
 * those commands open; the caller sends the commands. EvaluateSignals is the per-bar driver. It
 * updates the volatility and daily-limit trackers, manages open trades, ages any pending or
 * unconfirmed entry, then scores and orders the fresh setups. It runs the block checks in
 * ResolveEntryBlock and the add-on and retrace helpers, and sizes a command in BuildEntryCommand
 * or BuildAddOnCommand. State carries across bars in PendingEntry, AwaitingConfirmation,
 * OpenTrades, the Ledger notes and the recent execution keys. The caller must then report fills
 * through ConfirmFill or RecordPendingFill, approvals through TakeConfirmedEntry, and exits
 * through CloseTrade or CloseAllTrades.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Resources;
using VelneFenLib;
using Licensing;

namespace Trading3
{
    // Motor de decisión. Genera comandos de entrada/cancelación y lleva el estado de los trades;
    // no envía órdenes.
    public sealed class TradeEngine
    {
        /// <summary>
        /// Column names for the CSV rows that LogEvaluation builds. The header and the row array
        /// both have 31 fields, in the same order, so a column added or moved in one must be
        /// changed in the other at the same position.
        /// </summary>
        public const string LogHeader = "Timestamp;Session;SetupId;VariantId;EventId;OpportunityId;Direction;EntryPrice;StopPrice;StopPoints;InstrumentSelected;Quantity;RiskUSD;RiskLimitUSD;RoutingReason;Executed;SuppressedByOverlap;BlockedReason;SignalValid;RawStructuralStop;EffectiveStop;MinStopApplied;Score;ScoreBelow60;ManagementProfile;ExecutedBy;ExecutionPriority;CandidatesSameOpportunity;VolatilityRatio;ATRRatio;WouldBlockVolatility";

        /// <summary>
        /// Source of each bar's candidate setups. Its enable flags are also exposed through
        /// SetupApertura and SetupMotor, and BuildEntryCommand and CheckRetraceBlock read its
        /// settings directly.
        /// </summary>
        public SetupEvaluator Setups = new SetupEvaluator();
        public MpDireccion DirectionMode;
        /// <summary>
        /// RiskBudget is the money risk allowed per entry before it is scaled by setup weight and
        /// by the off-hours cap. PointValue converts a price distance into money for one contract,
        /// so a 3-point stop at 2.0 risks 6 per contract.
        /// </summary>
        public double RiskBudget = 100.0, PointValue = 2.0;
        /// <summary>
        /// Upper bound on contracts for sized entries and for the running total after an add-on.
        /// Every use wraps it in Math.Max(1, …), so zero or a negative value acts as 1.
        /// </summary>
        public int MaxContracts = 2;
        /// <summary>
        /// Used only when a setup is not IsValid. The minimum stop distance is the larger of
        /// MinStopTicks × TickSize and MinStopFactor × spread, with 4 ticks standing in for a
        /// spread of zero or less. With the defaults and a 0.25 tick that gives max(2.0, 0.5 × 1.0)
        /// = 2.0 points.
        /// </summary>
        public int MinStopTicks = 8;
        public double MinStopFactor = 0.5;
        /// <summary>
        /// NqOMnq sends entries through the primary/hedge routing in BuildEntryCommand and disables
        /// add-ons. Fijos uses FixedContracts, and any other mode sizes contracts from risk.
        /// </summary>
        public MpContratosModo ContractsMode;
        public int FixedContracts = 1;
        /// <summary>
        /// In NqOMnq mode, allows the hedge route when one primary contract exceeds the risk limit
        /// but the hedge risk fits. Without it, such a setup is rejected and the rejection is
        /// logged with the hedge tag.
        /// </summary>
        public bool AllowFlipOnStop;
        /// <summary>
        /// Hedge route risk is stop distance × HedgeRiskFactor × HedgeContracts. For a 10-point
        /// stop with the defaults that is 10 × 2.0 × 3 = 60. CreateTrade also stores
        /// HedgeRiskFactor instead of PointValue as the per-point value of hedge trades.
        /// </summary>
        public double HedgeRiskFactor = 2.0;
        public int HedgeContracts = 3;
        /// <summary>
        /// Written into the InstrumentSelected column and into sizing notes. The command's IsHedge
        /// flag decides which of the two tags appears.
        /// </summary>
        public string HedgeTag = StringResources.PY();
        public string PrimaryTag = StringResources.CF();
        /// <summary>
        /// Time window for duplicate entries. A second fresh entry in the same direction within
        /// this many minutes of a registered execution is blocked and logged as suppressed, with
        /// the earlier execution's key.
        /// </summary>
        public int DuplicateWindowMinutes = 10;
        /// <summary>
        /// Ordered candidate labels for each side, rebuilt on every EvaluateSignals call.
        /// LogEvaluation writes the list for the row's direction into the CandidatesSameOpportunity
        /// column.
        /// </summary>
        private string longCandidates = StringResources.B();
        private string shortCandidates = StringResources.B();
        /// <summary>
        /// When true, candidates are sorted by score and the overlap and minimum-score gates apply.
        /// When false, they are sorted by SetupRank, and if sizing fails for the first one, the
        /// lower-ranked candidates are tried in turn.
        /// </summary>
        public bool PreferHighScore;
        /// <summary>
        /// StrategyFilter with an empty StrategyFilterSetups blocks every entry while the spike
        /// guard is active, inside ResolveEntryBlock. With a non-empty set, only listed kinds are
        /// checked, in EvaluateSignals. Off also turns off every news check, because newsActive
        /// requires a mode other than Off.
        /// </summary>
        public MpVolMode VolatilityMode;
        public readonly HashSet<MpSetupKind> StrategyFilterSetups = new HashSet<MpSetupKind>();
        /// <summary>
        /// Setups whose kind is listed here and that have no positive Target get the management
        /// label that CreateTrade maps to a trailing stop with breakeven lock.
        /// </summary>
        public readonly HashSet<MpSetupKind> AutoManagedSetups = new HashSet<MpSetupKind>();
        /// <summary>
        /// Executions registered by RegisterKey. FindRecentKey prunes entries older than
        /// DuplicateWindowMinutes on every lookup, so the list stays bounded by the window.
        /// </summary>
        private readonly List<TradeEngine.KeyRecord> recentKeys = new List<TradeEngine.KeyRecord>();
        /// <summary>
        /// Rolling buffer of CSV rows, capped at 500 with the oldest dropped first. PrepareEntry
        /// clears it.
        /// </summary>
        public readonly List<string> RecentLog = new List<string>();
        public string LastLogLine = StringResources.B();
        /// <summary>
        /// Both stops are set by BuildEntryCommand. LogEvaluation reads them only for executed rows
        /// or for the two routing rejections, which are logged inside BuildEntryCommand after these
        /// values are set. effectiveStop is assigned only on the NqOMnq route.
        /// </summary>
        private double rawStructuralStop = double.NaN;
        private double effectiveStop = double.NaN;
        /// <summary>
        /// With Ticks mode and a setup Target of zero or less, BuildEntryCommand ignores the
        /// structural stop and places the stop DefaultStopTicks ticks from the entry.
        /// </summary>
        public MpStopModo StopMode;
        public int DefaultStopTicks = 40;
        /// <summary>
        /// Default target when neither a positive setup Target nor a usable TakeProfit applies.
        /// Ticks uses DefaultTargetTicks, R uses TargetRMultiple × stop distance, and any other
        /// mode leaves it NaN. For a long at 100 with a 2-point stop and R = 2, the target is 104.
        /// </summary>
        public MpObjetivoModo TargetMode;
        public int DefaultTargetTicks = 80;
        public double TargetRMultiple = 2.0;
        public int MaxConcurrentTrades = 1;
        /// <summary>
        /// MinScore copies this static default when the engine is constructed, so changing
        /// DefaultMinScore later affects only engines created afterwards.
        /// </summary>
        public static int DefaultMinScore = 60;
        public int MinScore = DefaultMinScore;
        /// <summary>
        /// With PreferHighScore, if the best candidate's score leads the best opposite-direction
        /// candidate by less than this gap, no entry is taken on that bar. Scores of 72 and 60
        /// differ by 12, which is under 15, so every candidate is blocked.
        /// </summary>
        public int OverlapScoreGap = 15;
        public string ActiveSetupSummary = StringResources.B();
        public string ArmedSetupList = StringResources.B();
        public string PrimarySetupLabel = StringResources.B();
        public string SecondarySetupsText = StringResources.B();
        public List<string> TopScoreReasons = new List<string>();
        /// <summary>
        /// When set, Apertura and Apertura5 entries must also pass CheckRetraceBlock.
        /// </summary>
        public bool BlockOnOpening;
        /// <summary>
        /// Copied into IsFinal on fresh entry commands. Add-on commands always set IsFinal to true.
        /// </summary>
        public bool OrdersEnabled = true;
        /// <summary>
        /// When risk sizing yields zero contracts, forces one contract and notes the overrun in
        /// StopNote instead of rejecting the setup.
        /// </summary>
        public bool AllowMinimumContract;
        public string SizingNote = StringResources.B();
        public string StopNote = StringResources.B();
        public bool AllowAddOn;
        /// <summary>
        /// Largest number of fills allowed in one trade before ExplainAddOnBlock refuses another
        /// leg. Values below 1 act as 1.
        /// </summary>
        public int MaxLegs = 3;
        public string ScaleNote = StringResources.B();
        /// <summary>
        /// PromediacionControlada lets an add-on go in at a loss relative to the entry. Any other
        /// mode requires price to be beyond both the entry and the last fill.
        /// </summary>
        public MpScaleMode ScaleMode;
        /// <summary>
        /// Cloned for every new trade, so management settings changed here apply only to trades
        /// opened afterwards.
        /// </summary>
        public TradePosition TradeTemplate = new TradePosition();
        public MarketSchedule SessionWindow = new MarketSchedule();
        /// <summary>
        /// Percentage of RiskBudget allowed outside regular hours, clamped to 0–100. With budget
        /// 100, cap 50 and weight 0.8, the off-hours limit is 100 × 0.5 × 0.8 = 40.
        /// </summary>
        public double RiskPercentCap = 50.0;
        public MpNewsModo NewsMode;
        /// <summary>
        /// Shared bar limit. A pending entry is cancelled on the evaluation where pendingBars
        /// reaches the limit, so with 2 it is cancelled on the second bar after it was issued. An
        /// unconfirmed entry is dropped only once confirmationBars exceeds the limit.
        /// </summary>
        public int MaxPendingBars = 2;
        public bool RequireNewsRecheck = true;
        /// <summary>
        /// ConConfirmacion parks a built entry in AwaitingConfirmation instead of returning it, and
        /// TakeConfirmedEntry must release it.
        /// </summary>
        public MpAutoModo AutoMode;
        /// <summary>
        /// Used to round entry, stop and target prices, passed as the ATR argument to ScoreSetup,
        /// and set as Atr on new trades.
        /// </summary>
        public double TickSize = 0.25;
        /// <summary>
        /// May be null. ResolveEntryBlock then puts entries on hold when news checks are active and
        /// BlockWithoutNewsData is set, and otherwise skips the event windows.
        /// </summary>
        public EventCalendar News;
        public SpikeGuard Volatility = new SpikeGuard();
        /// <summary>
        /// Holds the headlines of setups already used or rejected, so candidates already noted are
        /// skipped. It also records trade results and supplies the daily-limit block.
        /// EvaluateSignals calls its day reset on every bar.
        /// </summary>
        public DailyLimitTracker Ledger = new DailyLimitTracker();
        public readonly List<TradePosition> OpenTrades = new List<TradePosition>();
        public string StatusMessage = StringResources.B();
        public string WaitingReason = StringResources.B();
        public string Remark = StringResources.B();
        public TimeZoneInfo MarketTimeZone;
        public MpAutoEstado AutoState;
        /// <summary>
        /// True only when a block exists and the check that produced it marked it as a hold: manual
        /// block, trading not allowed, stale news data or a daily limit.
        /// </summary>
        public bool IsEntryOnHold;
        public bool AutoDisabled;
        public bool BlockWithoutNewsData = true;
        public bool AllowUnconfirmedBypass;
        /// <summary>
        /// Any non-empty text blocks new entries as a hold and becomes the reason shown.
        /// </summary>
        public string ManualBlock;
        public string StructureNote = StringResources.B();
        /// <summary>
        /// Entry command already returned to the caller and waiting for a fill. pendingBars counts
        /// the evaluations since it was set, and ConfirmFill, a timeout or a new block clears it.
        /// </summary>
        public TradeCommand PendingEntry;
        private int pendingBars;
        /// <summary>
        /// Entry built in confirmation mode and not yet sent. confirmationBars ages it on each
        /// evaluation.
        /// </summary>
        public TradeCommand AwaitingConfirmation;
        private int confirmationBars;
        /// <summary>
        /// News state written by ResolveEntryBlock. The recheck flag stays set until a confirmed
        /// swing newer than newsRecheckFrom appears while news checks are active.
        /// </summary>
        private DateTime newsBlockUntil = DateTime.MinValue;
        private bool newsRecheckPending;
        private DateTime newsRecheckFrom;
        /// <summary>
        /// Human-readable event log, capped at 300 lines with the oldest dropped.
        /// </summary>
        public readonly List<string> TradeLog = new List<string>();
        public string LastTradeLine = StringResources.B();
        public string StatusDetail = StringResources.B();
        public string StatusHeadline = StringResources.Ht();
        public string BlockReason = StringResources.B();
        public string CurrentSetupLabel = StringResources.B();
        public string CurrentPhaseLabel = StringResources.B();
        public string SetupTag = StringResources.B();
        public TradeSetup LastSetup;
        /// <summary>
        /// Excursion records for setups that were taken or skipped. UpdateExcursions measures them
        /// in R each bar and moves them to ClosedExcursions once stopped or after MaxExcursionBars
        /// bars.
        /// </summary>
        public readonly List<SessionOptions> ActiveExcursions = new List<SessionOptions>();
        public readonly List<SessionOptions> ClosedExcursions = new List<SessionOptions>();
        public int MaxExcursionBars = 60;
        /// <summary>
        /// Risk chosen on the NqOMnq route, stored in the routed command's TargetPrice for the CSV
        /// row.
        /// </summary>
        private double committedRisk;
        public readonly List<TradeSetup> LastSetups = new List<TradeSetup>();

        // Orden único de prioridad de ejecución de los setups.
        private static readonly MpSetupKind[] SetupOrder = new[] {
            MpSetupKind.P9, MpSetupKind.P10, MpSetupKind.P11, MpSetupKind.P12, MpSetupKind.P13, MpSetupKind.P14, MpSetupKind.P15,
            MpSetupKind.P1, MpSetupKind.P2, MpSetupKind.P3, MpSetupKind.P4, MpSetupKind.P5, MpSetupKind.P6, MpSetupKind.P7, MpSetupKind.P8,
            MpSetupKind.Apertura5, MpSetupKind.OsE1, MpSetupKind.OsE2, MpSetupKind.OsE3A,
            MpSetupKind.Apertura, MpSetupKind.RupturaEstructural, MpSetupKind.RupturaTren,
            MpSetupKind.ReaccionVwap, MpSetupKind.ReaccionPoc, MpSetupKind.ReaccionZona, MpSetupKind.Reversion, MpSetupKind.Motor,
            MpSetupKind.S11, MpSetupKind.S12, MpSetupKind.S11V2, MpSetupKind.S12V2 };

        /// <summary>
        /// Prefixes that StripStatusIcons peels off the start of reason texts.
        /// </summary>
        private static readonly string[] statusIconPrefixes = new[] {
            StringResources.Py(), StringResources.PZ(), StringResources.Pz(), StringResources.pA(),
            StringResources.pa(), StringResources.pB(), StringResources.pb() };

        public bool SetupApertura
        {
            get { return Setups.useAperturaSignal; }
            set { Setups.useAperturaSignal = value; }
        }
        public bool SetupMotor
        {
            get { return Setups.MotorEnabled; }
            set { Setups.MotorEnabled = value; }
        }

        /// <summary>
        /// Lower values sort first in rank mode: (position in SetupOrder + 1) × 10, plus 1 for one
        /// timeframe. P9 at position 0 gives 10 or 11, and P1 at position 7 gives 80. A kind
        /// missing from the list gets position 31 and rank 320, behind every listed kind.
        /// </summary>
        public static int SetupRank(TradeSetup setup)
        {
            int index = System.Array.IndexOf(SetupOrder, setup.SetupKind);
            if (index < 0) { index = SetupOrder.Length; }
            return (index + 1) * 10 + (setup.Timeframe == StringResources.lH() ? 1 : 0);
        }
        /// <summary>
        /// The +1 variant line appears only for P1, P11 and P12. Other kinds list only their base
        /// value, even though SetupRank can add 1 to any kind.
        /// </summary>
        public static string SetupLegend()
        {
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            for (int index = 0; index < SetupOrder.Length; index++)
            {
                lines.Add(((index + 1) * 10).ToString(System.Globalization.CultureInfo.InvariantCulture) + StringResources.Bs() + SetupDescriptor.KindToText(SetupOrder[index]));
                if (SetupOrder[index] == MpSetupKind.P1 || SetupOrder[index] == MpSetupKind.P11 || SetupOrder[index] == MpSetupKind.P12)
                {
                    lines.Add(((index + 1) * 10 + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + StringResources.Bs() + SetupDescriptor.KindToText(SetupOrder[index]) + StringResources.my());
                }
            }
            return String.Join(System.Environment.NewLine, lines.ToArray());
        }
        private static string ShortSetupCode(TradeSetup setup)
        {
            // Takes the element at index 3 after splitting the stamp on '-'. The time is fixed at
            // DateTime.MinValue, so only the kind and direction change the result.
            string code = FormatSetupStamp(System.DateTime.MinValue, setup.SetupKind, setup.Rank).Split(new[] { '-' })[3];
            return code + (setup.Timeframe == StringResources.lH() ? StringResources.mZ() : StringResources.B());
        }
        // Quita los iconos de estado del principio y antepone el icono de grupo.
        private static string WithGroupIcon(string reason)
        {
            string text = StripStatusIcons(reason);
            // If the marker occurs, everything before it is dropped and the rest is returned
            // without a new prefix. Otherwise one of three prefixes is chosen from the start and
            // content tests.
            int index = text.IndexOf(StringResources.mz(), System.StringComparison.Ordinal);
            if (index >= 0) { return text.Substring(index); }
            return (text.StartsWith(StringResources.NA(), StringComparison.Ordinal) ? StringResources.ND() : text.Contains(StringResources.Na()) || text.Contains(StringResources.NB()) || text.Contains(StringResources.Nb()) ? StringResources.Nc() : StringResources.NC()) + text;
        }
        // ¿El setup está sujeto al filtro de volatilidad en modo estrategia? (lista vacía = todos).
        private bool IsVolatilityFiltered(MpSetupKind kind)
        {
            // An empty filter set means every setup kind is filtered.
            return VolatilityMode == MpVolMode.StrategyFilter && (StrategyFilterSetups.Count == 0 || StrategyFilterSetups.Contains(kind));
        }
        private static string FormatNumber(double value)
        {
            // NaN is written as a fixed resource text instead of a formatted number, so missing
            // values do not appear as the text NaN.
            if (!double.IsNaN(value)) { return value.ToString(StringResources.Bq(), CultureInfo.InvariantCulture); }
            return StringResources.B();
        }
        private string FindRecentKey(int direction, System.DateTime now)
        {
            // First drops records older than the window, then finds a record with the same
            // direction whose time is within the window either way. A record at 10:00 blocks a
            // same-direction entry at 10:08 with a 10-minute window, and is pruned by 10:11.
            recentKeys.RemoveAll(record => (now - record.Time).TotalMinutes > DuplicateWindowMinutes);
            KeyRecord match = recentKeys.Find(record => record.Direction == direction && Math.Abs((now - record.Time).TotalMinutes) <= DuplicateWindowMinutes);
            return match != null ? match.Key : null;
        }
        private string FindKeyNote(string key)
        {
            // Returns the setup name that RegisterKey stored with the key, or a resource text when
            // the key is unknown.
            KeyRecord match = recentKeys.Find(record => record.Key == key);
            return match != null ? match.Note : StringResources.B();
        }
        // Registra una ejecución y genera su id único estable (sufijo numérico en colisiones).
        private string RegisterKey(int direction, System.DateTime now, string note)
        {
            int suffix = 1;
            // The key combines a formatted timestamp and a direction marker. A collision appends a
            // numeric suffix that starts at 2, because the counter is incremented before its first
            // use, then 3 and so on.
            string baseKey = StringResources.Nd() + now.ToString(StringResources.NE(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.Bb() + (direction > 0 ? StringResources.bD() : StringResources.bc());
            string key = baseKey;
            while (recentKeys.Exists(record => record.Key == key)) { key = baseKey + StringResources.Bb() + (suffix = suffix + 1); }
            recentKeys.Add(new TradeEngine.KeyRecord { Time = now, Direction = direction, Key = key, Note = note });
            return key;
        }

        public string DescribeManagement(TradeSetup setup)
        {
            // A Target that is not positive, including NaN, returns the automatic-management label
            // for kinds in AutoManagedSetups and a default label otherwise. CreateTrade compares
            // this label to decide whether to enable the trailing stop.
            if (!(setup.Target > 0)) { return AutoManagedSetups.Contains(setup.SetupKind) ? StringResources.Ne() : StringResources.lb(); }
            return setup.Comment.Length > 0 ? setup.Comment : StringResources.NF();
        }
        public static string BuildSetupKey(System.DateTime now, TradeSetup setup)
        {
            // Same stamp as FormatSetupStamp, plus a timeframe marker for the one timeframe that
            // SetupRank also distinguishes.
            return FormatSetupStamp(now, setup.SetupKind, setup.Rank) + (setup.Timeframe == StringResources.lH() ? StringResources.mZ() : StringResources.B());
        }

        // Fila CSV de cada evaluación (ejecutada o suprimida y por qué) y línea de estado legible.
        private void LogEvaluation(SessionContext context, TradeSetup setup, double entry, double stop, string instrument, int quantity, double riskUsd, double riskLimit,
                       string routingReason, bool executed, bool suppressed, string blockedReason, string opportunityId)
        {
            // Stop distance in points, or NaN when the entry or stop is missing.
            double stopPoints = (double.IsNaN(stop) || double.IsNaN(entry)) ? double.NaN : Math.Abs(entry - stop);
            // Executed rows and the two routing rejections take the stops that BuildEntryCommand
            // just computed. Other rows show the setup's own stop as raw and no effective stop.
            double rawStop = (executed || routingReason == StringResources.Nf() || routingReason == StringResources.NG() ? rawStructuralStop : setup.Risk);
            double finalStop = (executed || routingReason == StringResources.Nf() || routingReason == StringResources.NG() ? effectiveStop : double.NaN);
            string separator = StringResources.Bp();
            // One value per LogHeader column, in header order. Blocked reasons have the separator
            // replaced so they cannot split the row.
            string row = string.Join(separator, new[]{
                context.CurrentTime.ToString(StringResources.BQ(), System.Globalization.CultureInfo.InvariantCulture),
                MarketSchedule.SessionNameAt(context.CurrentTime), SetupDescriptor.KindToText(setup.SetupKind), setup.Timeframe, BuildSetupKey(context.CurrentTime, setup), opportunityId ?? StringResources.B(), setup.Rank > 0 ? StringResources.bD() : StringResources.bc(),
                FormatNumber(entry), FormatNumber(stop), FormatNumber(stopPoints), instrument, quantity.ToString(System.Globalization.CultureInfo.InvariantCulture), FormatNumber(riskUsd), FormatNumber(riskLimit),
                routingReason, executed ? StringResources.NH() : StringResources.Ng(), suppressed ? StringResources.NH() : StringResources.Ng(), (blockedReason ?? StringResources.B()).Replace(StringResources.Bp(), StringResources.BS()), StringResources.NH(),
                FormatNumber(rawStop), FormatNumber(finalStop),
                !double.IsNaN(rawStop) && !double.IsNaN(finalStop) && Math.Abs(rawStop - finalStop) > 1e-9 ? StringResources.NH() : StringResources.Ng(),
                double.IsNaN(setup.Score) ? StringResources.B() : setup.Score.ToString(StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture), !double.IsNaN(setup.Score) && setup.Score < 60.0 ? StringResources.NH() : StringResources.Ng(),
                this.DescribeManagement(setup),
                executed ? SetupDescriptor.KindToText(setup.SetupKind) + (setup.Timeframe != StringResources.lC() ? StringResources.a() + setup.Timeframe : StringResources.B()) : suppressed && opportunityId != null ? this.FindKeyNote(opportunityId) : StringResources.B(),
                SetupRank(setup).ToString(System.Globalization.CultureInfo.InvariantCulture),
                setup.Rank > 0 ? longCandidates : shortCandidates,
                double.IsNaN(Volatility.CurrentRatio) ? StringResources.B() : Volatility.CurrentRatio.ToString(StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture),
                double.IsNaN(Volatility.CurrentSpikeRatio) ? StringResources.B() : Volatility.CurrentSpikeRatio.ToString(StringResources.Bq(), System.Globalization.CultureInfo.InvariantCulture),
                Volatility.IsBlocked(context.CurrentTime) ? StringResources.NH() : StringResources.Ng()
            });
            // Keeps at most 500 rows by dropping the oldest after each add.
            RecentLog.Add(row);
            if (RecentLog.Count > 500) { RecentLog.RemoveAt(0); }
            // The short status line shows the route, quantity and instrument for an executed row,
            // the opportunity key for a suppressed row, or the block reason otherwise.
            LastLogLine = context.CurrentTime.ToString(StringResources.IF(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.Bs() + SetupDescriptor.KindToText(setup.SetupKind) + StringResources.Bs()
                + (setup.Rank > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.a()
                + (executed ? routingReason + StringResources.Ee() + quantity + StringResources.Bs() + instrument
                   : (suppressed ? StringResources.Nh() + opportunityId + StringResources.aN() : blockedReason));
        }

        // Score 0-100 = base 30 + ajustes.
        public static double ScoreSetup(SessionContext context, TradeSetup setup, double atr)
        {
            // Notes are cleared so that rescoring the same setup does not stack reasons. Each note
            // is the signed points plus a reason text, and zero or positive points get the prefix
            // that IsPositiveReason detects.
            setup.Notes.Clear();
            int direction = setup.Rank;
            double score = 30.0;
            // The reference range is the slippage value when positive, otherwise 8 × atr.
            // EvaluateSignals passes TickSize as atr, so with a 0.25 tick and no slippage the
            // range is 2.0.
            double range = context.Slippage > 0 ? context.Slippage : 8.0 * atr;
            System.Action<double, string> addReason = (points, reason) => { score += points; setup.Notes.Add((points >= 0 ? StringResources.HK() : StringResources.B()) + points.ToString(StringResources.BR(), System.Globalization.CultureInfo.InvariantCulture) + StringResources.Bs() + reason); };
            // Agreeing with the structure direction adds 15. Opposing it subtracts 20, except
            // while the structure is in PrimeraRuptura or RupturaEnFormacion.
            if (context.Context != null && context.Context.Direction != 0)
            {
                if (context.Context.Direction == direction) { addReason(15, StringResources.NI()); }
                else if (context.Context.State != MpStructState.PrimeraRuptura && context.Context.State != MpStructState.RupturaEnFormacion)
                { addReason(-20, StringResources.Ni()); }
            }
            // Only a ready analysis with a non-zero bias counts. Agreement adds 10, and an
            // opposing bias costs 15 only when its strength is at least 0.5.
            if (context.Momentum != null && context.Momentum.PrimaryAnalysis != null && context.Momentum.PrimaryAnalysis.IsReady && context.Momentum.PrimaryAnalysis.Bias != 0)
            {
                if (context.Momentum.PrimaryAnalysis.Bias == direction) { addReason(10, StringResources.NJ()); }
                else if (context.Momentum.PrimaryAnalysis.Strength >= 0.5) { addReason(-15, StringResources.Nj()); }
            }
            if (context.IsActive && !double.IsNaN(context.Poc))
            {
                // Price on the setup's side of the POC adds 10. Any other position, including
                // equality, costs 5.
                if ((context.Ceiling - context.Poc) * direction > 0) { addReason(10, StringResources.NK()); }
                else { addReason(-5, StringResources.Nk()); }
            }
            if (context.IsClosing && !double.IsNaN(context.Ask))
            {
                // Within one range before the Ask level in the trade direction costs 10. Up to 1.5
                // ranges past it adds 5.
                double distance = (context.Ask - context.Ceiling) * direction;
                if (distance > 0 && distance < 1.0 * range) { addReason(-10, StringResources.NL()); }
                else if (distance < 0 && -distance < 1.5 * range) { addReason(5, StringResources.Nl()); }
            }
            // Values with absolute size of 0.10 or less are ignored. A matching sign adds 10, and
            // an opposite sign costs 10 only when IsOpen.
            if (Math.Abs(context.Floor) > 0.10)
            {
                if (context.Floor * direction > 0) { addReason(10, StringResources.NM() + (context.IsOpen ? StringResources.Nm() : StringResources.B()) + StringResources.NN()); }
                else if (context.IsOpen) { addReason(-10, StringResources.Nn()); }
            }
            if (context.Trend != null && context.Trend.FillCount != 0 && context.Trend.RetryCount + context.Trend.MaxRetries > 0)
            {
                // The difference between retries and max retries is read from the setup's side:
                // positive adds 10, negative subtracts 10, zero adds nothing.
                int balance = context.Trend.FillCount == direction ? (context.Trend.RetryCount - context.Trend.MaxRetries) : (context.Trend.MaxRetries - context.Trend.RetryCount);
                if (balance > 0) { addReason(10, StringResources.NO()); } else if (balance < 0) { addReason(-10, StringResources.No()); }
            }
            double stopLoss = !double.IsNaN(setup.StopLoss) ? setup.StopLoss : double.NaN;
            // A stop more than 1.5 ranges away from current price costs 20.
            if (!double.IsNaN(stopLoss) && Math.Abs(context.Ceiling - stopLoss) > 1.5 * range) { addReason(-20, StringResources.NP()); }
            // Risk is the distance from entry to the setup's stop price, held in Risk. With a
            // range of 2.0, a 1.0 risk gives a ratio of 0.5 and adds 5, while a 6.0 risk gives 3.0
            // and costs 10. A missing stop makes the risk NaN and skips the check.
            double risk = Math.Abs(setup.Entry - setup.Risk);
            if (!double.IsNaN(risk) && risk > 0)
            {
                double ratio = risk / range;
                if (ratio >= 0.4 && ratio <= 2.5) { addReason(5, StringResources.Np()); }
                else { addReason(-10, ratio < 0.4 ? StringResources.Nq() : StringResources.NQ()); }
            }
            if (!double.IsNaN(setup.TakeProfit) && risk > 0)
            {
                // A take-profit at least 2R away adds 5. With no take-profit, price already past
                // the setup's level by less than one risk costs 5 instead.
                double reward = Math.Abs(setup.TakeProfit - setup.Entry) / risk;
                if (reward >= 2.0) { addReason(5, StringResources.NR() + reward.ToString(StringResources.BX(), System.Globalization.CultureInfo.InvariantCulture)); }
            }
            else if (!double.IsNaN(context.Mid) && !double.IsNaN(context.Last) && risk > 0)
            {
                double room = (direction > 0 ? context.Last - context.Ceiling : context.Ceiling - context.Mid);
                if (room > 0 && room < risk) { addReason(-5, StringResources.Nr()); }
            }
            // The score is clamped to 0–100. For example, 30 base + 15 + 10 + 5 = 60, which just
            // meets the default MinScore.
            setup.Score = Math.Max(0, Math.Min(100, score));
            return setup.Score;
        }

        private static string DescribeSetup(TradeSetup setup)
        {
            return SetupDescriptor.KindToText(setup.SetupKind) + StringResources.Bs() + (setup.Rank > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.a() + setup.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.NS();
        }

        /// <summary>
        /// Rebuilds ActiveSetupSummary and ArmedSetupList from the evaluator's states, skipping
        /// Inactivo and Invalidado states and those with one specific description.
        /// </summary>
        private void RefreshSetupSummary()
        {
            List<string> active = new List<string>();
            List<string> armed = new List<string>();
            foreach (SetupDescriptor state in Setups.setupsByKind.Values)
            {
                if (state.Description != StringResources.MM() && state.Phase != MpSetupPhase.Inactivo && state.Phase != MpSetupPhase.Invalidado)
                {
                    string label = SetupDescriptor.KindToText(state.Kind);
                    // A label is shortened at the first marker, and a direction suffix is added
                    // only for non-zero Rank.
                    int cut = label.IndexOf(StringResources.Ns(), StringComparison.Ordinal);
                    if (cut > 0) { label = label.Substring(0, cut); }
                    label += state.Rank > 0 ? StringResources.Nt() : state.Rank < 0 ? StringResources.NT() : StringResources.B();
                    active.Add(label);
                    // Only Preparando and Confirmado states count as armed.
                    if (state.Phase == MpSetupPhase.Preparando || state.Phase == MpSetupPhase.Confirmado)
                    {
                        armed.Add(label);
                    }
                }
            }
            // The active summary starts with the count. An empty list shows a fixed resource text
            // instead.
            ActiveSetupSummary = active.Count == 0 ? StringResources.kp() : active.Count + StringResources.a() + string.Join(StringResources.Bt(), active.ToArray());
            ArmedSetupList = armed.Count == 0 ? StringResources.kp() : string.Join(StringResources.Bt(), armed.ToArray());
        }

        /// <summary>
        /// Builds the setup identifier used in command remarks, add-on leg checks and
        /// duplicate-free CSV keys: prefix, formatted time, a per-kind code and a direction marker,
        /// joined by one separator.
        /// </summary>
        public static string FormatSetupStamp(DateTime time, MpSetupKind kind, int direction)
        {
            string code;
            switch (kind)
            {
                case MpSetupKind.Apertura:
                    code = StringResources.NU();
                    break;
                case MpSetupKind.Apertura5:
                    code = StringResources.Nu();
                    break;
                case MpSetupKind.P9:
                case MpSetupKind.P10:
                case MpSetupKind.P11:
                case MpSetupKind.P12:
                case MpSetupKind.P13:
                case MpSetupKind.P14:
                case MpSetupKind.P15:
                    // P9–P15 are numbered from the kind's numeric value minus 9.
                    code = StringResources.NV() + ((int)kind - 10 + 1).ToString(CultureInfo.InvariantCulture);
                    break;
                case MpSetupKind.RupturaEstructural:
                    code = StringResources.Nv();
                    break;
                case MpSetupKind.RupturaTren:
                    code = StringResources.NW();
                    break;
                case MpSetupKind.ReaccionVwap:
                    code = StringResources.cW();
                    break;
                case MpSetupKind.ReaccionPoc:
                    code = StringResources.hv();
                    break;
                case MpSetupKind.ReaccionZona:
                    code = StringResources.mN();
                    break;
                case MpSetupKind.Reversion:
                    code = StringResources.Nw();
                    break;
                case MpSetupKind.S11:
                    code = StringResources.NX();
                    break;
                case MpSetupKind.S12:
                    code = StringResources.Nx();
                    break;
                case MpSetupKind.S11V2:
                    code = StringResources.NY();
                    break;
                case MpSetupKind.S12V2:
                    code = StringResources.Ny();
                    break;
                case MpSetupKind.Motor:
                    code = StringResources.NZ();
                    break;
                case MpSetupKind.OsE1:
                    code = StringResources.Nz();
                    break;
                case MpSetupKind.OsE2:
                    code = StringResources.nA();
                    break;
                case MpSetupKind.OsE3A:
                    code = StringResources.na();
                    break;
                default:
                    // Unlisted kinds are numbered from their numeric value minus 1.
                    code = StringResources.nB() + ((int)kind - 2 + 1).ToString(CultureInfo.InvariantCulture);
                    break;
            }
            return StringResources.nb() + time.ToString(StringResources.nC(), CultureInfo.InvariantCulture) + StringResources.Ba() + code + StringResources.Ba() + (direction > 0 ? StringResources.nc() : StringResources.NV());
        }

        /// <summary>
        /// Returns null when an add-on leg is allowed, otherwise the first failing reason. The leg
        /// count is the number of fills, at least 1, so with MaxLegs 3 a trade with 3 fills takes
        /// no more.
        /// </summary>
        public string ExplainAddOnBlock(SessionContext context, TradeSetup setup, TradePosition trade)
        {
            int legs = Math.Max(1, trade.Fills.Count);
            if (legs >= Math.Max(1, MaxLegs))
            {
                return StringResources.nD() + legs + StringResources.bi() + MaxLegs + StringResources.aN();
            }
            // The same setup stamp at the current time, the same headline as the trade's exit tag,
            // or a fill from the same stamp counts as a repeat leg.
            string legKey = FormatSetupStamp(context.CurrentTime, setup.SetupKind, setup.Rank);
            if (setup.Headline == trade.ExitTag || trade.FirstFillTag == legKey || trade.Fills.Exists(fill => fill.Source == legKey))
            {
                return StringResources.nd();
            }
            // Price must still be on the profitable side of the trade's stop.
            if ((context.Ceiling - trade.StopPrice) * trade.Side <= 0)
            {
                return StringResources.nE();
            }
            // Averaging mode rejects a confirmed structure change against the trade and entries
            // closer than half a risk unit to the stop. A long with stop 95 and RiskPerUnit 5 is
            // refused at 97, because 2 is less than 2.5.
            if (ScaleMode == MpScaleMode.PromediacionControlada)
            {
                if (context.Context != null && context.Context.Direction == -trade.Side && context.Context.State == MpStructState.CambioConfirmado)
                {
                    return StringResources.ne();
                }
                if (trade.RiskPerUnit > 0 && (context.Ceiling - trade.StopPrice) * trade.Side < 0.5 * trade.RiskPerUnit)
                {
                    return StringResources.nF();
                }
                return null;
            }
            // Outside averaging mode, price must be beyond both the average entry and the last
            // fill, so legs are added only in profit.
            if ((context.Ceiling - trade.EntryPrice) * trade.Side <= 0)
            {
                return StringResources.nf();
            }
            if ((context.Ceiling - trade.LastFill) * trade.Side <= 0)
            {
                return StringResources.nG();
            }
            return null;
        }

        /// <summary>
        /// Sizes an add-on leg against the existing trade's stop. Returns null and logs a sizing
        /// note when not even one contract fits.
        /// </summary>
        private TradeCommand BuildAddOnCommand(SessionContext context, TradeSetup setup, TradePosition trade)
        {
            SizingNote = StringResources.B();
            StopNote = StringResources.B();
            // The entry is the current price rounded to the tick. Per-contract risk is its
            // distance to the trade's current stop times PointValue.
            double price = Math.Round(context.Ceiling / TickSize) * TickSize;
            double stop = trade.StopPrice;
            double riskPerContract = (price - stop) * trade.Side * PointValue;
            double baseLots = trade.Fills.Count > 0 ? trade.Fills[0].Lots : trade.Quantity;
            double initialRisk = trade.RiskPerUnit * baseLots * PointValue;
            // The limit is the larger of the weighted budget (weight at least 0.05) and the first
            // leg's original risk. The floating P&L, floored at zero, is subtracted from it before
            // dividing.
            double riskLimit = Math.Max(RiskBudget * Math.Max(0.05, setup.Weight), initialRisk);
            double openRisk = Math.Max(0, trade.FloatingPnl(PointValue));
            // Budget 100, floating 20, price 104 against a stop at 95 gives 18 per contract and
            // floor(80 / 18) = 4. That is then capped to the first leg's lots and to the room left
            // under MaxContracts, so with one lot open and MaxContracts 2 the result is 1.
            int lots = riskPerContract > 0 ? (int)Math.Floor((riskLimit - openRisk) / riskPerContract) : 0;
            lots = Math.Min(lots, (int)baseLots);
            lots = Math.Min(lots, Math.Max(1, MaxContracts) - trade.Quantity);
            // The new leg number is the fill count (at least 1) plus 1.
            int leg = Math.Max(1, trade.Fills.Count) + 1;
            if (lots < 1)
            {
                SizingNote = StringResources.ng() + leg + StringResources.nH() + openRisk.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.nh() + riskPerContract.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.nI() + riskLimit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ls() + (trade.Quantity >= MaxContracts ? StringResources.ni() + MaxContracts + StringResources.aN() : StringResources.B());
                AppendTradeLog(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, SizingNote);
                return null;
            }
            double totalRisk = openRisk + lots * riskPerContract;
            StopNote = StringResources.ng() + leg + StringResources.nJ() + openRisk.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.nj() + totalRisk.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.nK() + riskLimit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Lc();
            TradeCommand command = new TradeCommand();
            command.Kind = MpCmdKind.Enter;
            command.Index = trade.Side;
            command.Lots = lots;
            // StopLevel carries the entry price, MovedStop the unchanged trade stop, and
            // LimitPrice the trade's stored target.
            command.StopLevel = price;
            command.MovedStop = stop;
            command.LimitPrice = trade.PendingStop;
            command.Detail = SetupDescriptor.KindToText(setup.SetupKind);
            command.SetupKind = setup.SetupKind;
            command.Reason = setup.Headline;
            command.Remark = FormatSetupStamp(context.CurrentTime, setup.SetupKind, setup.Rank);
            command.Message = StringResources.ng() + leg + StringResources.hE() + setup.Detail + StringResources.a() + StopNote;
            command.Weight = setup.Weight;
            // A non-empty Source marks this as an add-on. ConfirmFill uses it to add the fill to
            // the trade whose tag equals Source instead of opening a new trade.
            command.Tag = trade.DefaultNote + StringResources.nk() + leg;
            command.Source = trade.DefaultNote;
            command.Repeat = leg;
            command.IsFinal = true;
            return command;
        }

        /// <summary>
        /// Maps a reason text to a display group by case-insensitive keyword tests, checked in a
        /// fixed order with the first match winning. A null reason is treated as a resource text,
        /// and no match returns a default group.
        /// </summary>
        public static string ClassifySetupGroup(string reason)
        {
            string text = (reason ?? StringResources.B()).ToUpperInvariant();
            if (text.Contains(StringResources.nL())) { return StringResources.nl(); }
            if (text.Contains(StringResources.nM())) { return StringResources.nm(); }
            if (text.Contains(StringResources.nN())) { return StringResources.nn(); }
            // Within this keyword family, a second set of keywords selects the alternative group.
            if (text.Contains(StringResources.nO()) || text.Contains(StringResources.Is()) || text.Contains(StringResources.no()) || text.Contains(StringResources.nP()))
            {
                if (!text.Contains(StringResources.np()) && !text.Contains(StringResources.nQ()) && !text.Contains(StringResources.nq()))
                {
                    return StringResources.nO();
                }
                return StringResources.np();
            }
            if (text.Contains(StringResources.Na()) || text.Contains(StringResources.NB()) || text.Contains(StringResources.Nb())) { return StringResources.Na(); }
            if (text.Contains(StringResources.Dd())) { return StringResources.Dd(); }
            if (text.Contains(StringResources.nR()) || text.Contains(StringResources.nr())) { return StringResources.nS(); }
            if (text.Contains(StringResources.ns())) { return StringResources.nT(); }
            if (text.Contains(StringResources.nt()) || text.Contains(StringResources.nU()) || text.Contains(StringResources.kM()) || text.Contains(StringResources.nu())) { return StringResources.nV(); }
            if (text.Contains(StringResources.Iz())) { return StringResources.nv(); }
            if (text.Contains(StringResources.nW()) || text.Contains(StringResources.nw()) || text.Contains(StringResources.nX())) { return StringResources.nx(); }
            if (text.Contains(StringResources.nY())) { return StringResources.ny(); }
            if (text.Contains(StringResources.nZ()) || text.Contains(StringResources.nz())) { return StringResources.OA(); }
            return StringResources.Oa();
        }

        public System.TimeSpan TradeFrom
        {
            get { return SessionWindow.SessionStartTime; }
            set { SessionWindow.SessionStartTime = value; }
        }
        public System.TimeSpan TradeTo
        {
            get { return SessionWindow.SessionEndTime; }
            set { SessionWindow.SessionEndTime = value; }
        }
        public System.TimeSpan FlatAt
        {
            get { return SessionWindow.PreCloseTime; }
            set { SessionWindow.PreCloseTime = value; }
        }

        /// <summary>
        /// Shared placeholder returned by Trade when nothing is open, so callers never receive
        /// null.
        /// </summary>
        private readonly TradePosition emptyTrade = new TradePosition();

        public TradePosition Trade
        {
            get { return OpenTrades.Count > 0 ? OpenTrades[0] : emptyTrade; }
        }

        public bool AutoOn
        {
            get { return !AutoDisabled; }
            set { AutoDisabled = !value; }
        }

        // Resumen de las estructuras que aún no confirman.
        public static string SummarizeStructures(SessionContext context)
        {
            // Examines snapshots 0 through 3, skipping nulls. Each entry is either too little
            // history, or flagged with its sequence count and an extra marker when that count is
            // between 9 and 20.
            if (context.Instrument == null) { return StringResources.B(); }
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            for (int index = 0; index < 4; index++)
            {
                MarketSnapshot snapshot = context.Instrument.Snapshots[index];
                if (snapshot != null)
                {
                    if (!snapshot.HasEnoughHistory) { parts.Add(snapshot.SeriesName + StringResources.OB()); }
                    else if (snapshot.IsFlagged) { parts.Add(snapshot.SeriesName + StringResources.Ob() + snapshot.Sequence + StringResources.OC() + ((snapshot.Sequence >= 9 && snapshot.Sequence <= 20) ? StringResources.Oc() : StringResources.B())); }
                }
            }
            // A positive Ordinal adds its count as a separate part.
            if (context.Ordinal > 0) { parts.Add(context.Ordinal + StringResources.OD()); }
            return string.Join(StringResources.a(), parts.ToArray());
        }

        // Evalúa todos los setups de la barra, aplica los bloqueos y devuelve los comandos a emitir.
        public List<TradeCommand> EvaluateSignals(SessionContext context, DateTime now, bool positionOpen, bool licensed, bool canTrade)
        {
            // Order matters here. The volatility and ledger state are refreshed and per-bar
            // outputs reset first. Existing excursions are advanced with this bar before any new
            // ones are added, so a new excursion starts measuring on the next bar.
            List<TradeCommand> commands = new List<TradeCommand>();
            Volatility.Update(context.CurrentBar, context.CurrentTime, context.Spread);
            Ledger.ResetIfNewDay(context.CurrentTime);
            WaitingReason = StringResources.B();
            BlockReason = StringResources.B();
            LastSetup = null;
            SetupTag = StringResources.B();
            StructureNote = StringResources.B();
            UpdateExcursions(context);
            Setups.MinMoveUnit = TickSize;
            // Fresh setups for this bar. The evaluator's messages go to the trade log, and the
            // best state drives the current setup and phase labels.
            List<TradeSetup> setups = Setups.Evaluate(context, null);
            LastSetups.Clear();
            LastSetups.AddRange(setups);
            foreach (string message in Setups.messages)
            {
                AppendTradeLog(context, StringResources.Od(), 0, message);
            }
            SetupDescriptor best = Setups.GetBestState();
            CurrentSetupLabel = best != null && best.Phase != MpSetupPhase.Inactivo ? SetupDescriptor.KindToText(best.Kind) : StringResources.It();
            CurrentPhaseLabel = best != null ? SetupDescriptor.PhaseToText(best.Phase) : StringResources.B();
            // Without a license, only a pending entry is cancelled, and the method returns before
            // open trades get management commands.
            if (!licensed)
            {
                AutoState = MpAutoEstado.SinLicencia;
                StatusMessage = StringResources.OE();
                StatusHeadline = StringResources.Oe();
                StatusDetail = StatusMessage;
                if (PendingEntry != null)
                {
                    commands.Add(new TradeCommand { Kind = MpCmdKind.CancelEntry, Message = StringResources.OF(), Tag = PendingEntry.Tag });
                    PendingEntry = null;
                }
                return commands;
            }
            // If the caller reports no position while trades are recorded, they are dropped
            // without Ledger results.
            if (OpenTrades.Count > 0 && !positionOpen)
            {
                OpenTrades.Clear();
            }
            string preCloseMessage = SessionWindow.GetPreCloseMessage(context.CurrentTime);
            // Management commands from each open trade are tagged with that trade's tag so the
            // caller can route them.
            foreach (TradePosition trade in OpenTrades)
            {
                TradeCommand management = trade.Evaluate(context, preCloseMessage);
                if (management != null)
                {
                    management.Tag = trade.DefaultNote;
                    commands.Add(management);
                }
            }
            // A pending entry is re-checked with its own direction, and any block or pre-close
            // message cancels it. If it survives and has reached MaxPendingBars, it is cancelled
            // as unfilled. Otherwise the method returns while it waits, so no new setups are
            // considered.
            if (PendingEntry != null)
            {
                pendingBars++;
                bool pendingHold;
                string cancelReason = ResolveEntryBlock(context, now, canTrade, PendingEntry.Index, out pendingHold) ?? preCloseMessage;
                if (cancelReason != null)
                {
                    commands.Add(new TradeCommand { Kind = MpCmdKind.CancelEntry, Message = cancelReason, Tag = PendingEntry.Tag });
                    AppendTradeLog(context, PendingEntry.Detail, PendingEntry.Index, StringResources.Of() + cancelReason);
                    PendingEntry = null;
                }
                else
                {
                    if (pendingBars >= MaxPendingBars)
                    {
                        commands.Add(new TradeCommand { Kind = MpCmdKind.CancelEntry, Message = StringResources.OG(), Tag = PendingEntry.Tag });
                        AppendTradeLog(context, PendingEntry.Detail, PendingEntry.Index, PendingEntry.IsFinal ? StringResources.OH() : StringResources.Og());
                        PendingEntry = null;
                        AutoState = OpenTrades.Count > 0 ? MpAutoEstado.EnOperacion : MpAutoEstado.Esperando;
                        StatusMessage = StringResources.Oh();
                        StatusDetail = StatusMessage;
                        return commands;
                    }
                    AutoState = MpAutoEstado.PendienteEntrada;
                    StatusMessage = (PendingEntry.Repeat > 1 ? StringResources.ng() + PendingEntry.Repeat + StringResources.Bs() : StringResources.OI()) + (PendingEntry.Index > 0 ? StringResources.bD() : StringResources.bc()) + (PendingEntry.IsFinal ? StringResources.OJ() : StringResources.Oi());
                    StatusHeadline = StringResources.Oj();
                    StatusDetail = StatusMessage;
                    MarkExecuting(PendingEntry.SetupKind);
                    return commands;
                }
            }
            // Unlike a pending entry, an unconfirmed one does not stop evaluation. It is only
            // dropped after more than MaxPendingBars bars.
            if (AwaitingConfirmation != null)
            {
                confirmationBars++;
                if (confirmationBars > MaxPendingBars)
                {
                    AppendTradeLog(context, AwaitingConfirmation.Detail, AwaitingConfirmation.Index, StringResources.OK());
                    AwaitingConfirmation = null;
                }
            }

            TradeSetup selected = null;
            string overlapReason = null;
            List<TradeSetup> others = new List<TradeSetup>();
            List<TradeSetup> candidates = new List<TradeSetup>();
            foreach (TradeSetup setup in setups)
            {
                // Setups whose headline is already in the Ledger notes are skipped, so a setup
                // that was entered, blocked or outranked is not reconsidered.
                if (!Ledger.Notes.Contains(setup.Headline))
                {
                    ScoreSetup(context, setup, TickSize);
                    candidates.Add(setup);
                }
            }
            // Score order is descending. Rank order is ascending SetupRank, with ties broken by
            // headline.
            if (PreferHighScore)
            {
                candidates.Sort(CompareByScore);
            }
            else
            {
                candidates.Sort(CompareByRank);
            }
            longCandidates = string.Join(StringResources.DI(), candidates.Where(IsLong).Select(FormatLongLabel).ToArray());
            shortCandidates = string.Join(StringResources.DI(), candidates.Where(IsShort).Select(FormatShortLabel).ToArray());
            RefreshSetupSummary();
            TopScoreReasons.Clear();
            SecondarySetupsText = StringResources.B();
            if (candidates.Count > 0)
            {
                TradeSetup top = candidates[0];
                // The first candidate in the opposite direction is used for the overlap gap test.
                TradeSetup opposite = candidates.Find(setup => setup.Rank != top.Rank);
                SecondarySetupsText = string.Join(StringResources.a(), candidates.Skip(1).Select(DescribeSetup).ToArray());
                PrimarySetupLabel = DescribeSetup(top);
                // OrderByDescending on a bool puts positive reasons first. Up to five reasons are
                // kept.
                TopScoreReasons.AddRange(top.Notes.OrderByDescending(IsPositiveReason).Take(5));
                // When scores are too close between directions, or the top score is under
                // MinScore, every candidate is noted in the Ledger, tracked as an excursion and
                // logged, and no entry is selected.
                if (PreferHighScore && opposite != null && top.Score - opposite.Score < OverlapScoreGap)
                {
                    overlapReason = StringResources.Ok() + top.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.OL() + opposite.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ol();
                    foreach (TradeSetup setup in candidates)
                    {
                        Ledger.AddNote(context.CurrentTime, setup.Headline);
                        TrackExcursion(context, setup, StringResources.OM() + overlapReason);
                        AppendTradeLog(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, overlapReason);
                    }
                }
                else if (PreferHighScore && top.Score < MinScore)
                {
                    overlapReason = StringResources.Om() + top.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.ON() + MinScore + StringResources.On();
                    foreach (TradeSetup setup in candidates)
                    {
                        Ledger.AddNote(context.CurrentTime, setup.Headline);
                        TrackExcursion(context, setup, StringResources.OO() + setup.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture));
                        AppendTradeLog(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, StringResources.Oo() + setup.Score.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.bH() + MinScore + StringResources.aM() + string.Join(StringResources.Bt(), setup.Notes.ToArray()) + StringResources.aN());
                    }
                }
                else
                {
                    // The lower-ranked candidates are noted in the Ledger immediately as
                    // outranked. They can still serve as fallbacks later in this call, because
                    // that loop reads the others list.
                    selected = top;
                    others = candidates.Skip(1).ToList();
                    foreach (TradeSetup setup in others)
                    {
                        Ledger.AddNote(context.CurrentTime, setup.Headline);
                        TrackExcursion(context, setup, PreferHighScore ? StringResources.OQ() + DescribeSetup(top) + StringResources.Oq() : StringResources.OP() + SetupRank(top) + StringResources.aM() + ShortSetupCode(top) + StringResources.Op());
                    }
                }
            }
            else if (OpenTrades.Count == 0)
            {
                PrimarySetupLabel = StringResources.B();
            }
            // An overlap or low-score outcome writes a not-executed row per candidate and returns
            // without entry commands.
            if (overlapReason != null)
            {
                foreach (TradeSetup setup in candidates)
                {
                    LogEvaluation(context, setup, setup.Entry, setup.Risk, StringResources.B(), 0, double.NaN, double.NaN, StringResources.B(), false, false, StringResources.OR() + StripStatusIcons(overlapReason), null);
                }
                BlockReason = overlapReason;
                IsEntryOnHold = false;
                AutoState = OpenTrades.Count > 0 ? MpAutoEstado.EnOperacion : MpAutoEstado.Esperando;
                StatusMessage = overlapReason;
                StatusDetail = StringResources.Or();
                StatusHeadline = StringResources.OS();
                return commands;
            }

            bool onHold;
            // Direction 0 is passed when nothing was selected, which skips the long-only and
            // short-only checks.
            string block = ResolveEntryBlock(context, now, canTrade, selected != null ? selected.Rank : 0, out onHold);
            bool addOn = false;
            if (block == null && OpenTrades.Count > 0)
            {
                // With a trade open, a candidate in the opposite direction is blocked. A
                // same-direction candidate can become an add-on only when add-ons are allowed, the
                // mode is not NqOMnq, the trade is not auto-managed and exactly one trade is open.
                // Otherwise the concurrency limit applies.
                if (selected != null && selected.Rank != OpenTrades[0].Side)
                {
                    block = StringResources.Os() + (OpenTrades[0].Side > 0 ? StringResources.Ot() : StringResources.OT()) + StringResources.OU();
                }
                else if (selected != null && AllowAddOn && ContractsMode != MpContratosModo.NqOMnq && !OpenTrades[0].IsAutoManaged && OpenTrades.Count == 1)
                {
                    string addOnBlock = ExplainAddOnBlock(context, selected, OpenTrades[0]);
                    if (addOnBlock == null)
                    {
                        addOn = true;
                    }
                    else
                    {
                        block = StringResources.Ou() + addOnBlock + StringResources.OV();
                    }
                }
                else if (OpenTrades.Count >= Math.Max(1, MaxConcurrentTrades))
                {
                    block = StringResources.Ov() + OpenTrades.Count + StringResources.dL() + Math.Max(1, MaxConcurrentTrades) + StringResources.aN();
                }
            }
            // Per-kind volatility filtering applies only when the filter set is non-empty. The
            // empty-set case was already handled inside ResolveEntryBlock.
            if (block == null && selected != null && VolatilityMode == MpVolMode.StrategyFilter && StrategyFilterSetups.Count > 0 && IsVolatilityFiltered(selected.SetupKind) && Volatility.IsBlocked(context.CurrentTime))
            {
                block = StringResources.OW() + Volatility.BlockReason + StringResources.aN();
            }
            string duplicateKey = null;
            // Add-ons skip the duplicate window, because they extend an existing trade.
            if (block == null && selected != null && !addOn)
            {
                duplicateKey = FindRecentKey(selected.Rank, context.CurrentTime);
                if (duplicateKey != null)
                {
                    block = StringResources.Ow() + duplicateKey + StringResources.OX() + DuplicateWindowMinutes + StringResources.Ox();
                }
            }
            bool openingSetup = selected != null && (selected.SetupKind == MpSetupKind.Apertura || selected.SetupKind == MpSetupKind.Apertura5);
            if (block == null)
            {
                if (openingSetup && BlockOnOpening)
                {
                    // Opening setups get the retrace checks only when BlockOnOpening is set and
                    // nothing else has blocked them.
                    string retraceBlock = CheckRetraceBlock(context, selected.Rank);
                    if (retraceBlock != null)
                    {
                        block = StringResources.OY() + retraceBlock;
                    }
                }
            }
            BlockReason = block ?? StringResources.B();
            IsEntryOnHold = onHold && block != null;
            if (selected != null)
            {
                LastSetup = selected;
                SetupTag = selected.Detail;
                // A blocked selection writes a row for itself and for each outranked candidate.
                // When the block is a duplicate, same-side candidates are marked suppressed under
                // the same key. The selection is noted in the Ledger so it is not retried, and the
                // method returns.
                if (block != null)
                {
                    TrackExcursion(context, selected, StringResources.Oy() + block);
                }
                if (block != null)
                {
                    LogEvaluation(context, selected, selected.Entry, selected.Risk, StringResources.B(), 0, double.NaN, double.NaN, duplicateKey != null ? StringResources.OZ() : StringResources.B(), false, duplicateKey != null, duplicateKey != null ? StringResources.oA() : OpenTrades.Count > 0 ? StringResources.Oz() : WithGroupIcon(block), duplicateKey);
                }
                if (block != null)
                {
                    foreach (TradeSetup setup in others)
                    {
                        bool sameSide = duplicateKey != null && setup.Rank == selected.Rank;
                        LogEvaluation(context, setup, setup.Entry, setup.Risk, StringResources.B(), 0, double.NaN, double.NaN, sameSide ? StringResources.OZ() : StringResources.B(), false, sameSide, sameSide ? StringResources.oA() : (OpenTrades.Count > 0 ? StringResources.Oz() : WithGroupIcon(block)) + StringResources.oa() + ShortSetupCode(selected) + StringResources.aN(), sameSide ? duplicateKey : null);
                    }
                    Ledger.AddNote(context.CurrentTime, selected.Headline);
                    AppendTradeLog(context, SetupDescriptor.KindToText(selected.SetupKind), selected.Rank, StringResources.Oy() + block);
                    UpdateBlockedState(block, onHold);
                    StatusMessage = SetupDescriptor.KindToText(selected.SetupKind) + StringResources.Bs() + (selected.Rank > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.oB() + StripStatusIcons(block);
                    StatusDetail = StringResources.ob() + ClassifySetupGroup(block);
                    StatusHeadline = StringResources.oC() + ClassifySetupGroup(block);
                    return commands;
                }
            }
            else
            {
                // With no selection, the status shows the open trade, the block, or the best
                // setup's waiting phase, in that priority.
                if (OpenTrades.Count > 0)
                {
                    AutoState = MpAutoEstado.EnOperacion;
                    StatusHeadline = StringResources.oc();
                    StatusMessage = DescribeOpenTrade();
                    StatusDetail = StatusMessage;
                    return commands;
                }
                if (block != null)
                {
                    UpdateBlockedState(block, onHold);
                    StatusMessage = block;
                    StatusDetail = (onHold ? StringResources.od() : StringResources.oD()) + ClassifySetupGroup(block);
                    StatusHeadline = (onHold ? StringResources.oC() : StringResources.oE()) + ClassifySetupGroup(block);
                    return commands;
                }
                AutoState = MpAutoEstado.Esperando;
                StatusHeadline = best != null && best.Phase == MpSetupPhase.Preparando ? StringResources.oe() : StringResources.Ht();
                StatusMessage = best != null && best.Phase != MpSetupPhase.Inactivo ? SetupDescriptor.KindToText(best.Kind) + StringResources.LP() + best.Description : StringResources.oF();
                WaitingReason = StatusMessage;
                StatusDetail = best != null && best.Phase == MpSetupPhase.Preparando ? StringResources.og() : best != null && best.Phase == MpSetupPhase.Preaviso ? StringResources.oG() : StringResources.of();
                return commands;
            }

            // Either builder returns null when sizing or stop checks reject the setup.
            TradeCommand command = addOn ? BuildAddOnCommand(context, selected, OpenTrades[0]) : BuildEntryCommand(context, selected);
            List<TradeSetup> tried = new List<TradeSetup>();
            // Only in rank mode and only for fresh entries, the outranked candidates are tried in
            // order. An opposite-direction alternative must pass its own block, volatility,
            // open-trade and duplicate checks. A same-direction one reuses the selection's checks
            // and goes straight to sizing.
            if (command == null && !addOn && !PreferHighScore)
            {
                foreach (TradeSetup alternative in others)
                {
                    // Every alternative visited is recorded, so the final logging loop does not
                    // write a second row for it.
                    tried.Add(alternative);
                    if (alternative.Rank != selected.Rank)
                    {
                        bool alternativeHold;
                        string alternativeBlock = ResolveEntryBlock(context, now, canTrade, alternative.Rank, out alternativeHold);
                        if (alternativeBlock == null && VolatilityMode == MpVolMode.StrategyFilter && StrategyFilterSetups.Count > 0 && IsVolatilityFiltered(alternative.SetupKind) && Volatility.IsBlocked(context.CurrentTime))
                        {
                            alternativeBlock = StringResources.OW() + Volatility.BlockReason + StringResources.aN();
                        }
                        if (alternativeBlock == null && OpenTrades.Count > 0)
                        {
                            alternativeBlock = StringResources.Oz();
                        }
                        string alternativeDuplicate = alternativeBlock == null ? FindRecentKey(alternative.Rank, context.CurrentTime) : null;
                        if (alternativeBlock != null || alternativeDuplicate != null)
                        {
                            LogEvaluation(context, alternative, alternative.Entry, alternative.Risk, StringResources.B(), 0, double.NaN, double.NaN, alternativeDuplicate != null ? StringResources.OZ() : StringResources.B(), false, alternativeDuplicate != null, alternativeDuplicate != null ? StringResources.oA() : WithGroupIcon(alternativeBlock), alternativeDuplicate);
                            continue;
                        }
                    }
                    command = BuildEntryCommand(context, alternative);
                    if (command != null)
                    {
                        selected = alternative;
                        break;
                    }
                }
            }
            if (command == null)
            {
                // A failed add-on sizing keeps the trade status, stores the sizing note as
                // ScaleNote, and notes the setup in the Ledger.
                if (addOn)
                {
                    StatusMessage = SetupDescriptor.KindToText(selected.SetupKind) + StringResources.oH() + SizingNote;
                    StatusDetail = StringResources.oh();
                    StatusHeadline = StringResources.oc();
                    AutoState = MpAutoEstado.EnOperacion;
                    Ledger.AddNote(context.CurrentTime, selected.Headline);
                    TrackExcursion(context, selected, StringResources.oI() + SizingNote);
                    ScaleNote = SizingNote;
                    return commands;
                }
            }
            // No entry could be sized. The selected setup is noted in the Ledger so it is not
            // retried.
            if (command == null)
            {
                AutoState = OpenTrades.Count > 0 ? MpAutoEstado.EnOperacion : MpAutoEstado.Esperando;
                StatusMessage = SetupDescriptor.KindToText(selected.SetupKind) + StringResources.oi() + SizingNote;
                StatusDetail = StringResources.oJ();
                StatusHeadline = StringResources.oj();
                Ledger.AddNote(context.CurrentTime, selected.Headline);
                TrackExcursion(context, selected, StringResources.oK() + SizingNote);
                return commands;
            }
            TrackExcursion(context, selected, addOn ? StringResources.oL() : StringResources.ok());
            if (!addOn)
            {
                // A fresh entry is registered for duplicate detection, and its key becomes the
                // command Summary. Untried candidates are then logged as suppressed on the same
                // side or as lower priority, pointing to the executed setup.
                command.Summary = RegisterKey(selected.Rank, context.CurrentTime, SetupDescriptor.KindToText(selected.SetupKind) + (selected.Timeframe != StringResources.lC() ? StringResources.a() + selected.Timeframe : StringResources.B()));
                foreach (TradeSetup setup in others)
                {
                    if (!tried.Contains(setup) && !ReferenceEquals(setup, selected))
                    {
                        bool sameSide = setup.Rank == selected.Rank;
                        LogEvaluation(context, setup, setup.Entry, setup.Risk, StringResources.B(), 0, double.NaN, double.NaN, sameSide ? StringResources.OZ() : StringResources.B(), false, sameSide, sameSide ? StringResources.oM() + SetupRank(selected) + StringResources.LP() + ShortSetupCode(selected) + StringResources.aN() : StringResources.ol() + SetupRank(selected) + StringResources.LP() + ShortSetupCode(selected) + StringResources.aN(), sameSide ? command.Summary : null);
                    }
                }
            }
            // Add-on legs write no CSV row. Only fresh entries get an executed row.
            if (!addOn)
            {
                // For routed commands these fields carry sizing data: TargetPrice is the committed
                // risk, Offset the risk limit, IsHedge the hedge flag and Alias the sizing mode.
                // Plain commands leave them at their defaults.
                LogEvaluation(context, selected, command.StopLevel, command.MovedStop, command.IsHedge ? HedgeTag : PrimaryTag, command.Lots, command.TargetPrice, command.Offset, command.Alias.Length > 0 ? command.Alias : StringResources.om(), true, false, StringResources.B(), command.Summary);
            }
            // In confirmation mode the command is not returned and no Ledger note is made yet.
            // TakeConfirmedEntry does both once the user approves.
            if (AutoMode == MpAutoModo.ConConfirmacion)
            {
                AwaitingConfirmation = command;
                confirmationBars = 0;
                AutoState = MpAutoEstado.PendienteConfirmacion;
                StatusMessage = StringResources.oN() + (command.Index > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.aM() + command.Detail + StringResources.aN();
                StatusDetail = StatusMessage;
                StatusHeadline = StringResources.oe();
                return commands;
            }
            // The returned command becomes the pending entry, and its headline is noted in the
            // Ledger so the same setup cannot fire again.
            PendingEntry = command;
            pendingBars = 0;
            Ledger.AddNote(context.CurrentTime, command.Reason);
            if (addOn)
            {
                ScaleNote = StringResources.ng() + command.Repeat + StringResources.on() + command.Lots + StringResources.aM() + command.Detail + StringResources.aN();
            }
            commands.Add(command);
            AutoState = MpAutoEstado.PendienteEntrada;
            StatusMessage = (addOn ? StringResources.ng() + command.Repeat + StringResources.Bs() : StringResources.OI()) + (command.Index > 0 ? StringResources.bD() : StringResources.bc()) + (command.IsFinal ? StringResources.oo() : StringResources.oO()) + command.Detail + StringResources.a() + command.Remark;
            StatusDetail = StringResources.lT();
            StatusHeadline = StringResources.Oj();
            MarkExecuting(selected.SetupKind);
            return commands;
        }

        private TradeCommand BuildEntryCommand(SessionContext context, TradeSetup setup)
        {
            StopNote = StringResources.B();
            SizingNote = StringResources.B();
            // The entry is rounded to the nearest tick. The raw structural stop is rounded for
            // logging, and stays NaN when the setup has no stop.
            double entry = Math.Round(setup.Entry / TickSize) * TickSize;
            double stop = setup.Risk;
            rawStructuralStop = double.IsNaN(setup.Risk) ? double.NaN : Math.Round(setup.Risk / TickSize) * TickSize;
            // Three stop paths. Ticks mode without a setup Target uses a fixed distance, so a long
            // at 100.00 with 40 ticks of 0.25 gets a stop at 90.00. A valid setup must have a stop
            // on the losing side or it is rejected. An invalid setup has its stop widened to the
            // minimum distance.
            if (StopMode == MpStopModo.Ticks && setup.Target <= 0)
            {
                stop = entry - setup.Rank * Math.Max(1, DefaultStopTicks) * TickSize;
            }
            else if (setup.IsValid)
            {
                if (double.IsNaN(stop) || (entry - stop) * setup.Rank <= 0)
                {
                    AppendTradeLog(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, StringResources.oP());
                    return null;
                }
            }
            else
            {
                double minStop = Math.Max(MinStopTicks * TickSize, MinStopFactor * (context.Spread > 0 ? context.Spread : 4.0 * TickSize));
                if (double.IsNaN(stop) || (entry - stop) * setup.Rank < minStop)
                {
                    stop = entry - setup.Rank * minStop;
                    StopNote = StringResources.op() + (minStop / TickSize).ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.df();
                }
            }
            stop = Math.Round(stop / TickSize) * TickSize;
            double stopDistance = Math.Abs(entry - stop);
            double riskPerContract = stopDistance * PointValue;
            // Full budget in regular hours, the capped percentage outside them, times the weight
            // floored at 0.05.
            double riskLimit = (MarketSchedule.IsRegularHours(context.CurrentTime) ? RiskBudget : RiskBudget * Math.Max(0, Math.Min(100, RiskPercentCap)) / 100.0) * Math.Max(0.05, setup.Weight);
            bool useHedge = false;
            string sizingMode = StringResources.B();
            if (ContractsMode == MpContratosModo.NqOMnq)
            {
                // The primary route always risks one contract. The hedge route risks
                // HedgeContracts at HedgeRiskFactor per point. A 10-point stop gives 20 and 60
                // with the defaults.
                double primaryRisk = stopDistance * PointValue;
                double hedgeRisk = stopDistance * HedgeRiskFactor * HedgeContracts;
                SizingNote = StringResources.oQ() + stop.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.a() + stopDistance.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.oq() + PrimaryTag + StringResources.oR() + primaryRisk.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.@or() + HedgeContracts + StringResources.Bs() + HedgeTag + StringResources.oR() + hedgeRisk.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.oS() + riskLimit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ls() + (riskLimit < RiskBudget ? StringResources.os() : StringResources.B());
                effectiveStop = stop;
                // On this route, P14 also needs a take-profit at least 3R away, with the stop
                // distance floored at one tick in the division.
                if (setup.SetupKind == MpSetupKind.P14 && !double.IsNaN(setup.TakeProfit))
                {
                    double reward = Math.Abs(setup.TakeProfit - entry) / Math.Max(TickSize, stopDistance);
                    if (reward < 3.0)
                    {
                        LogEvaluation(context, setup, entry, stop, StringResources.B(), 0, primaryRisk, riskLimit, StringResources.NG(), false, false, StringResources.oT() + reward.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.ot(), null);
                        AppendTradeLog(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, StringResources.oU() + reward.ToString(StringResources.BX(), CultureInfo.InvariantCulture) + StringResources.ou());
                        return null;
                    }
                }
                // The primary route wins when it fits. The hedge route is used only if it fits and
                // AllowFlipOnStop is set. Otherwise the setup is rejected and logged with the risk
                // of whichever route came closer.
                if (primaryRisk <= riskLimit)
                {
                    sizingMode = StringResources.oV();
                    committedRisk = primaryRisk;
                }
                else if (hedgeRisk <= riskLimit && AllowFlipOnStop)
                {
                    sizingMode = StringResources.ov();
                    useHedge = true;
                    committedRisk = hedgeRisk;
                }
                else
                {
                    string rejection = hedgeRisk <= riskLimit ? StringResources.oW() + HedgeTag + StringResources.ow() : StringResources.Nf();
                    LogEvaluation(context, setup, entry, stop, StringResources.B(), 0, hedgeRisk <= riskLimit ? hedgeRisk : primaryRisk, riskLimit, StringResources.Nf(), false, false, rejection, null);
                    AppendTradeLog(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, StringResources.oX() + SizingNote + (hedgeRisk <= riskLimit ? StringResources.a() + rejection : StringResources.B()));
                    return null;
                }
                int lots = useHedge ? HedgeContracts : 1;
                double target = TargetMode == MpObjetivoModo.Ticks ? entry + setup.Rank * Math.Max(1, DefaultTargetTicks) * TickSize : TargetMode == MpObjetivoModo.R ? entry + setup.Rank * TargetRMultiple * stopDistance : double.NaN;
                // A positive setup Target is an R multiple of the stop distance and overrides both
                // the target mode and TakeProfit. A take-profit on the losing side of the entry is
                // ignored.
                if (setup.Target > 0)
                {
                    target = entry + setup.Rank * setup.Target * stopDistance;
                    StopNote = (StopNote.Length > 0 ? StopNote + StringResources.a() : StringResources.B()) + StringResources.ox() + setup.Target.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.oY();
                }
                else if (!double.IsNaN(setup.TakeProfit) && (setup.TakeProfit - entry) * setup.Rank > 0)
                {
                    target = setup.TakeProfit;
                    StopNote = (StopNote.Length > 0 ? StopNote + StringResources.a() : StringResources.B()) + StringResources.oy() + setup.TakeProfit.ToString(StringResources.Lp(), CultureInfo.InvariantCulture);
                }
                if (!double.IsNaN(target))
                {
                    target = Math.Round(target / TickSize) * TickSize;
                }
                StopNote = (StopNote.Length > 0 ? StopNote + StringResources.a() : StringResources.B()) + (useHedge ? StringResources.oZ() + PrimaryTag + StringResources.PA() + HedgeContracts + StringResources.Bs() + HedgeTag + StringResources.Pa() : StringResources.oZ() + PrimaryTag + StringResources.oz());
                // Besides the entry fields, the routed command carries data that CreateTrade
                // reads: Suffix for management, Notes for the timeframe, Ratio for the raw stop,
                // Score for the Target multiple, and IsHedge and Summary.
                TradeCommand routed = new TradeCommand();
                routed.Kind = MpCmdKind.Enter;
                routed.Index = setup.Rank;
                routed.Lots = lots;
                routed.StopLevel = entry;
                routed.MovedStop = stop;
                routed.LimitPrice = target;
                routed.Detail = SetupDescriptor.KindToText(setup.SetupKind) + (setup.Timeframe != StringResources.lC() ? StringResources.a() + setup.Timeframe : StringResources.B());
                routed.SetupKind = setup.SetupKind;
                routed.Reason = setup.Headline;
                routed.Remark = BuildSetupKey(context.CurrentTime, setup);
                routed.Message = setup.Detail + StringResources.a() + StopNote;
                routed.Weight = setup.Weight;
                routed.Tag = NextTradeTag();
                routed.IsFinal = OrdersEnabled;
                routed.Tolerance = setup.Score;
                routed.Label = string.Join(StringResources.CE(), setup.Notes.ToArray());
                routed.IsHedge = useHedge;
                routed.Alias = sizingMode;
                routed.TargetPrice = committedRisk;
                routed.Offset = riskLimit;
                routed.Threshold = stopDistance;
                routed.Ratio = rawStructuralStop;
                routed.Notes = setup.Timeframe;
                routed.Suffix = DescribeManagement(setup);
                routed.Score = setup.Target;
                return routed;
            }
            // Fixed mode ignores risk. Risk mode floors limit divided by per-contract risk: 100 /
            // (3 × 2) = 16, then capped to MaxContracts, so 2 with the default.
            int contracts = ContractsMode == MpContratosModo.Fijos ? Math.Max(1, FixedContracts) : riskPerContract > 0 ? (int)Math.Floor(riskLimit / riskPerContract) : 0;
            contracts = Math.Min(contracts, Math.Max(1, MaxContracts));
            // Zero contracts either becomes one contract with a note, when AllowMinimumContract is
            // set, or rejects the setup with a logged sizing note.
            if (contracts < 1)
            {
                SizingNote = StringResources.PB() + riskPerContract.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Pb() + riskLimit.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Ls() + (riskLimit < RiskBudget ? StringResources.os() : StringResources.B()) + StringResources.PC() + stop.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.Pc() + stopDistance.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.PD();
                if (AllowMinimumContract)
                {
                    contracts = 1;
                    StopNote = (StopNote.Length > 0 ? StopNote + StringResources.a() : StringResources.B()) + StringResources.Pd() + SizingNote + StringResources.aN();
                }
                else
                {
                    AppendTradeLog(context, SetupDescriptor.KindToText(setup.SetupKind), setup.Rank, StringResources.oX() + SizingNote);
                    return null;
                }
            }
            // Same target choice as the routed path except that setup Target is not consulted. A
            // take-profit is used only when it lies on the winning side.
            double takeProfit = TargetMode == MpObjetivoModo.Ticks ? entry + setup.Rank * Math.Max(1, DefaultTargetTicks) * TickSize : TargetMode == MpObjetivoModo.R ? entry + setup.Rank * TargetRMultiple * stopDistance : double.NaN;
            if (!double.IsNaN(setup.TakeProfit) && (setup.TakeProfit - entry) * setup.Rank > 0)
            {
                takeProfit = setup.TakeProfit;
                StopNote = (StopNote.Length > 0 ? StopNote + StringResources.a() : StringResources.B()) + StringResources.oy() + setup.TakeProfit.ToString(StringResources.Lp(), CultureInfo.InvariantCulture);
            }
            if (!double.IsNaN(takeProfit))
            {
                takeProfit = Math.Round(takeProfit / TickSize) * TickSize;
            }
            TradeCommand command = new TradeCommand();
            command.Kind = MpCmdKind.Enter;
            command.Index = setup.Rank;
            command.Lots = contracts;
            command.StopLevel = entry;
            command.MovedStop = stop;
            command.LimitPrice = takeProfit;
            command.Detail = SetupDescriptor.KindToText(setup.SetupKind);
            command.SetupKind = setup.SetupKind;
            command.Reason = setup.Headline;
            command.Remark = FormatSetupStamp(context.CurrentTime, setup.SetupKind, setup.Rank);
            command.Message = setup.Detail + (StopNote.Length > 0 ? StringResources.a() + StopNote : StringResources.B());
            command.Weight = setup.Weight;
            command.Tag = NextTradeTag();
            command.IsFinal = OrdersEnabled;
            command.Tolerance = setup.Score;
            command.Label = string.Join(StringResources.CE(), setup.Notes.ToArray());
            return command;
        }

        /// <summary>
        /// Picks the first of nine numbered tags not held by an open trade or by the pending entry.
        /// If all nine are taken, a fixed fallback tag is returned.
        /// </summary>
        private string NextTradeTag()
        {
            for (int index = 1; index <= 9; index++)
            {
                string tag = StringResources.PE() + index;
                if (!OpenTrades.Exists(trade => trade.DefaultNote == tag))
                {
                    if (PendingEntry == null || PendingEntry.Tag != tag)
                    {
                        return tag;
                    }
                }
            }
            return StringResources.Pe();
        }

        private void MarkExecuting(MpSetupKind kind)
        {
            SetupDescriptor state;
            // Moves the setup's state to Ejecutando so the evaluator and the labels show it as
            // being executed.
            if (Setups.setupsByKind.TryGetValue(kind, out state))
            {
                state.Phase = MpSetupPhase.Ejecutando;
                state.Description = StringResources.lT();
            }
            CurrentPhaseLabel = StringResources.lT();
            CurrentSetupLabel = SetupDescriptor.KindToText(kind);
        }

        private void UpdateBlockedState(string reason, bool onHold)
        {
            // The disabled state takes precedence over a hold. Without a hold, the state reflects
            // whether a trade is open.
            AutoState = AutoDisabled ? MpAutoEstado.Desactivado : onHold ? MpAutoEstado.Bloqueado : OpenTrades.Count > 0 ? MpAutoEstado.EnOperacion : MpAutoEstado.Esperando;
        }

        /// <summary>
        /// Repeatedly trims and removes any listed prefix until none remains, so stacked icons in
        /// any order are stripped.
        /// </summary>
        private static string StripStatusIcons(string text)
        {
            text = (text ?? StringResources.B()).Trim();
            bool stripped = true;
            while (stripped)
            {
                stripped = false;
                foreach (string prefix in statusIconPrefixes)
                {
                    if (text.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        text = text.Substring(prefix.Length).Trim();
                        stripped = true;
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Status text for the first open trade. It names the management phase, or the side and
        /// stop mode while no phase has been reached, and adds a count when more than one trade is
        /// open.
        /// </summary>
        private string DescribeOpenTrade()
        {
            TradePosition trade = Trade;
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
                phase = (trade.Side > 0 ? StringResources.bD() : StringResources.bc()) + StringResources.PF() + (StopMode == MpStopModo.Ticks ? StringResources.PG() : StringResources.Pf());
            }
            return phase + StringResources.aM() + trade.EntryTag + StringResources.aN() + (OpenTrades.Count > 1 ? StringResources.a() + OpenTrades.Count + StringResources.Pi() : StringResources.B());
        }

        /// <summary>
        /// Releases the unconfirmed entry as the pending entry and notes it in the Ledger. The
        /// caller must send the returned command itself, because it is not in any list from
        /// EvaluateSignals.
        /// </summary>
        public TradeCommand TakeConfirmedEntry(DateTime now)
        {
            if (AwaitingConfirmation == null) { return null; }
            TradeCommand command = AwaitingConfirmation;
            AwaitingConfirmation = null;
            PendingEntry = command;
            pendingBars = 0;
            Ledger.AddNote(now, command.Reason);
            return command;
        }

        /// <summary>
        /// Attributes a fill to whatever entry is pending, using its own tag.
        /// </summary>
        public void RecordPendingFill(double price, int quantity, DateTime fillTime, DateTime barTime)
        {
            if (PendingEntry != null)
            {
                ConfirmFill(PendingEntry.Tag, price, quantity, fillTime, barTime);
            }
        }

        /// <summary>
        /// Fills whose tag does not match the pending entry are ignored. An add-on fill is appended
        /// to the trade named by Source, and if no such trade is open the fill is not recorded. A
        /// fresh fill records a Ledger result and opens a new trade. The pending entry is cleared
        /// either way.
        /// </summary>
        public void ConfirmFill(string tag, double price, int quantity, DateTime fillTime, DateTime barTime)
        {
            if (PendingEntry == null || PendingEntry.Tag != tag) { return; }
            if (!string.IsNullOrEmpty(PendingEntry.Source))
            {
                TradePosition trade = OpenTrades.Find(MatchesPendingTag);
                if (trade != null)
                {
                    trade.AddFill(tag, quantity, price, PendingEntry.Remark, PendingEntry.Detail);
                    ScaleNote = StringResources.ng() + PendingEntry.Repeat + StringResources.PJ() + quantity + StringResources.dF() + price.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.Pj() + trade.Quantity + StringResources.PK() + trade.EntryPrice.ToString(StringResources.Bq(), CultureInfo.InvariantCulture);
                }
                PendingEntry = null;
                return;
            }
            Ledger.RecordTradeResult(barTime, PendingEntry.Index);
            TradePosition created = CreateTrade(PendingEntry, tag, price, quantity, fillTime, barTime);
            ScaleNote = StringResources.B();
            OpenTrades.Add(created);
            PendingEntry = null;
        }

        /// <summary>
        /// Builds a trade from the template. A positive Target multiple switches to session-window
        /// management with every other exit feature off. The automatic-management label instead
        /// turns on a trailing stop that starts at 3R with a 0.25 ratio, plus the breakeven lock.
        /// </summary>
        public TradePosition CreateTrade(TradeCommand command, string tag, double price, int quantity, DateTime fillTime, DateTime barTime)
        {
            TradePosition trade = NewTradeFromTemplate();
            trade.DefaultNote = tag;
            trade.PendingStop = command.LimitPrice;
            trade.ClosingTag = command.Suffix.Length > 0 ? command.Suffix : StringResources.lb();
            trade.StatusNote = command.Notes;
            trade.LastPriceCache = command.Ratio;
            trade.EntryBuffer = command.Score;
            trade.UseSessionWindow = command.Score > 0;
            if (trade.UseSessionWindow)
            {
                trade.UseBreakeven = false;
                trade.eiv = false;
                trade.UseMaxLossStop = false;
                trade.UseTrailingStop = false;
                trade.UseLevelTargets = false;
                trade.UsePartialExit = false;
                trade.UseVolatilityTrail = false;
                trade.UseRiskTrail = false;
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
            trade.LastUpdate = barTime;
            // Hedge trades store HedgeRiskFactor as their per-point value, and primary trades
            // store PointValue.
            trade.AverageRange = command.IsHedge ? HedgeRiskFactor : PointValue;
            trade.Start(command.Index, quantity, price, command.MovedStop, fillTime, command.Detail, command.Reason);
            trade.FirstFillTag = command.Remark;
            return trade;
        }

        public TradeCommand PrepareEntry(SessionContext context, TradeSetup setup)
        {
            // Builds an entry without registering a key or setting PendingEntry. RecentLog is
            // cleared after the build, so rows that the build logged are removed as well.
            TradeCommand command = BuildEntryCommand(context, setup);
            RecentLog.Clear();
            return command;
        }

        private TradePosition NewTradeFromTemplate()
        {
            // Each trade gets its own clone of the template, with TickSize as its ATR.
            TradePosition trade = TradeTemplate.Clone();
            trade.Atr = TickSize;
            return trade;
        }

        public void ClearPendingEntry()
        {
            PendingEntry = null;
        }

        public void CloseTrade(string tag, DateTime time, double pnl, bool isWin)
        {
            // Unknown tags are ignored. The result is recorded against the trade's last update
            // time before the trade is removed.
            int index = OpenTrades.FindIndex(trade => trade.DefaultNote == tag);
            if (index < 0) { return; }
            Ledger.RecordTradeAt(time, pnl, isWin, OpenTrades[index].LastUpdate);
            OpenTrades.RemoveAt(index);
        }

        public void CloseAllTrades(DateTime time, double pnl, bool isWin)
        {
            // Records one combined result, using the first trade's last update time, or
            // DateTime.MinValue when nothing is open.
            Ledger.RecordTradeAt(time, pnl, isWin, OpenTrades.Count > 0 ? OpenTrades[0].LastUpdate : DateTime.MinValue);
            OpenTrades.Clear();
        }

        private void AppendTradeLog(SessionContext context, string name, int direction, string message)
        {
            // A direction of zero omits the side marker. The log keeps 300 lines.
            LastTradeLine = context.CurrentTime.ToString(StringResources.IF(), CultureInfo.InvariantCulture) + StringResources.Bs() + name + (direction == 0 ? StringResources.B() : direction > 0 ? StringResources.PL() : StringResources.Pk()) + StringResources.LP() + message;
            TradeLog.Add(LastTradeLine);
            if (TradeLog.Count > 300)
            {
                TradeLog.RemoveAt(0);
            }
        }

        public string CheckEntryBlock(SessionContext context, DateTime now, bool canTrade)
        {
            bool onHold;
            // Direction 0 skips the long-only and short-only checks. Unlike ResolveEntryBlock,
            // this also updates IsEntryOnHold.
            string reason = ResolveEntryBlock(context, now, canTrade, 0, out onHold);
            IsEntryOnHold = onHold && reason != null;
            return reason;
        }

        /// <summary>
        /// Returns the first blocking reason in a fixed order, or null. onHold marks blocks that
        /// the entry should wait out: manual, not tradeable, stale news data and daily limits. It
        /// also updates the news filter, the news window and recheck state, and StructureNote.
        /// </summary>
        public string ResolveEntryBlock(SessionContext context, DateTime now, bool canTrade, int direction, out bool onHold)
        {
            onHold = false;
            if (AutoDisabled)
            {
                return StringResources.Pl();
            }
            if (!string.IsNullOrEmpty(ManualBlock))
            {
                onHold = true;
                return ManualBlock;
            }
            if (!canTrade)
            {
                onHold = true;
                return StringResources.PM();
            }
            string outOfSession = SessionWindow.GetNotTradingMessage(context.CurrentTime);
            if (outOfSession != null)
            {
                return StringResources.Pm() + outOfSession;
            }
            if (direction > 0 && DirectionMode == MpDireccion.SoloCortos)
            {
                return StringResources.PN();
            }
            if (direction < 0 && DirectionMode == MpDireccion.SoloLargos)
            {
                return StringResources.Pn();
            }
            // Unconfirmed structures block unless the bypass is allowed and the first snapshot is
            // missing or has full history and is not flagged. A bypass records the summary in
            // StructureNote instead of blocking.
            if (context.IsDirty || context.Ordinal > 0)
            {
                string structures = SummarizeStructures(context);
                bool bypassable = context.Instrument == null || context.Instrument.Snapshots[0] == null || context.Instrument.Snapshots[0].HasEnoughHistory && !context.Instrument.Snapshots[0].IsFlagged;
                if (!AllowUnconfirmedBypass || !bypassable)
                {
                    return StringResources.PO() + (structures.Length > 0 ? structures : StringResources.Po());
                }
                StructureNote = StringResources.PP() + (context.Instrument != null && context.Instrument.Snapshots[0] != null ? context.Instrument.Snapshots[0].SeriesName : StringResources.CF()) + StringResources.Pp() + structures;
            }
            bool newsActive = NewsMode != MpNewsModo.Desactivado && VolatilityMode != MpVolMode.Off;
            if (News != null)
            {
                News.UseImportanceFilter = NewsMode == MpNewsModo.SoloGrandes;
            }
            if (newsActive && BlockWithoutNewsData)
            {
                if (News == null || !News.IsFreshAt(now))
                {
                    onHold = true;
                    return StringResources.PQ();
                }
            }
            if (newsActive && News != null)
            {
                EconomicEvent economicEvent;
                DateTime windowEnd;
                // Window 1 blocks during an event. Window 2 also blocks, and can arm a recheck
                // that starts from the context's last time.
                int window = News.FindActiveWindow(now, out economicEvent, out windowEnd);
                if (window == 1)
                {
                    newsBlockUntil = windowEnd;
                    return StringResources.Pq() + economicEvent.Title + StringResources.aN();
                }
                if (window == 2)
                {
                    newsBlockUntil = windowEnd;
                    newsRecheckPending = RequireNewsRecheck;
                    newsRecheckFrom = context.LastTime;
                    return StringResources.PR() + economicEvent.Title + StringResources.aN();
                }
            }
            // After a post-event window, entries stay blocked until a confirmed swing newer than
            // the recheck start appears. The flag clears only while news checks are active.
            if (newsRecheckPending)
            {
                if (newsActive)
                {
                    bool freshSwing = context.Context != null && context.Context.Points.Exists(IsFreshSwing);
                    if (!freshSwing)
                    {
                        return StringResources.Pr();
                    }
                    newsRecheckPending = false;
                }
            }
            // The global volatility block applies only when no specific setup kinds are filtered.
            if (VolatilityMode == MpVolMode.StrategyFilter && StrategyFilterSetups.Count == 0 && Volatility.IsBlocked(context.CurrentTime))
            {
                return StringResources.OW() + Volatility.BlockReason + StringResources.aN();
            }
            string limitReason = Ledger.EvaluateBlock(context.CurrentTime, direction);
            if (limitReason != null)
            {
                onHold = true;
                return StringResources.PS() + limitReason;
            }
            return null;
        }

        /// <summary>
        /// Extra conditions for opening setups, returning the first failing reason or null. The
        /// range is slippage or 8 ticks, so 2.0 points with a 0.25 tick.
        /// </summary>
        public string CheckRetraceBlock(SessionContext context, int direction)
        {
            double range = context.Slippage > 0 ? context.Slippage : 8.0 * TickSize;
            double price = context.Ceiling;
            // Early means within 30 minutes of the signal's close time, or, without one, before
            // ExpiresAt's time of day plus 30 minutes.
            bool early = context.Signal != null && context.Signal.CloseTime != DateTime.MinValue ? (context.CurrentTime - context.Signal.CloseTime).TotalMinutes < 30 : context.CurrentTime.TimeOfDay < context.ExpiresAt.TimeOfDay.Add(TimeSpan.FromMinutes(30));
            // The reference is Bid when early and halted, otherwise the POC. It must be available
            // for the phase.
            double reference = early && context.IsHalted ? context.Bid : context.Poc;
            bool hasReference = early ? context.IsHalted || context.IsActive : context.IsActive;
            if (!hasReference)
            {
                return StringResources.Ps();
            }
            // Price must be beyond the reference in the trade direction, unless Generation or
            // Revision already matches the direction.
            bool aligned = (price - reference) * direction > 0 || context.Generation == direction || context.Revision == direction;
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
            // Any level ahead within 0.3 ranges blocks the entry: 0.6 points with a 2.0 range. The
            // Ask level counts only after the early phase while closing.
            foreach (double level in levels)
            {
                double distance = (level - price) * direction;
                if (distance > 0 && distance <= 0.3 * range)
                {
                    return StringResources.Pt() + level.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.aN();
                }
            }
            // After the early phase, an opposing attempt while the POC is lost, recovered or
            // rejected blocks the entry.
            if (!early && context.IsClosing && context.Attempts == -direction)
            {
                if (context.PocState == MpPocState.Perdido || context.PocState == MpPocState.Recuperado || context.PocState == MpPocState.Rechazo)
                {
                    return StringResources.PU() + (context.PocState == MpPocState.Perdido ? StringResources.PV() : StringResources.Pu()) + StringResources.id();
                }
            }
            if (Setups.RequireStructureCheck && context.Context != null && !context.Context.IsActiveFor(direction))
            {
                return StringResources.Mm() + context.Context.Summary.ToLowerInvariant() + StringResources.aN();
            }
            // Opposing momentum blocks only when it is ready and at least 0.6 strong.
            if (context.Momentum != null && context.Momentum.PrimaryAnalysis.IsReady && context.Momentum.PrimaryAnalysis.Bias == -direction && context.Momentum.PrimaryAnalysis.Strength >= 0.6)
            {
                return StringResources.MN();
            }
            // Floor must exceed 0.05 in the trade direction.
            if (context.Floor * direction <= 0.05)
            {
                return StringResources.Pv() + (direction > 0 ? StringResources.jO() : StringResources.jn());
            }
            // Price more than 1.2 ranges from the signal's open price blocks the entry.
            if (context.Signal != null && !double.IsNaN(context.Signal.OpenPrice) && Math.Abs(price - context.Signal.OpenPrice) > 1.2 * range)
            {
                return StringResources.Mn();
            }
            return null;
        }

        /// <summary>
        /// Starts following a setup's outcome in R units. Setups with zero risk are skipped because
        /// they cannot be measured. Fields hold the direction sign, entry, stop, risk and score.
        /// </summary>
        private void TrackExcursion(SessionContext context, TradeSetup setup, string note)
        {
            double risk = Math.Abs(setup.Entry - setup.Risk);
            if (risk <= 0)
            {
                return;
            }
            SessionOptions excursion = new SessionOptions();
            excursion.StartedAt = context.CurrentTime;
            excursion.LabelText = SetupDescriptor.KindToText(setup.SetupKind);
            excursion.Tag = setup.Detail;
            excursion.Title = note;
            excursion.RetryCount = setup.Rank;
            excursion.Speed = setup.Entry;
            excursion.Acceleration = setup.Risk;
            excursion.Drag = risk;
            excursion.Depth = setup.Score;
            excursion.Suffix = string.Join(StringResources.CE(), setup.Notes.ToArray());
            ActiveExcursions.Add(excursion);
        }

        private void UpdateExcursions(SessionContext context)
        {
            // Iterates backwards so finished excursions can be removed in place.
            for (int index = ActiveExcursions.Count - 1; index >= 0; index--)
            {
                SessionOptions excursion = ActiveExcursions[index];
                // Secondary serves as the favorable extreme for longs and Tertiary as the adverse
                // one, reversed for shorts. A long at 100 with risk 2 on a bar of 103 and 99 gives
                // favorable 1.5R and adverse 0.5R.
                double favorable = (excursion.RetryCount > 0 ? context.CurrentBar.Secondary - excursion.Speed : excursion.Speed - context.CurrentBar.Tertiary) / excursion.Drag;
                double adverse = (excursion.RetryCount > 0 ? excursion.Speed - context.CurrentBar.Tertiary : context.CurrentBar.Secondary - excursion.Speed) / excursion.Drag;
                // Reaching 1R adverse, within a small tolerance, counts as stopped.
                bool stopped = adverse >= 0.999999999;
                if (!excursion.IsLocked)
                {
                    // Peak favorable and capped adverse excursion are frozen once locked. Reaching
                    // 1R marks the excursion enabled, with a prefix unless it was stopped on that
                    // bar, and reaching 2R marks it visible.
                    excursion.Width = Math.Max(excursion.Width, favorable);
                    excursion.Height = Math.Max(excursion.Height, Math.Min(1.0, adverse));
                    if (excursion.Width >= 1.0 && !excursion.IsEnabled)
                    {
                        excursion.IsEnabled = true;
                        if (excursion.Prefix.Length == 0 && !stopped)
                        {
                            excursion.Prefix = StringResources.PW();
                        }
                    }
                    if (excursion.Width >= 2.0)
                    {
                        excursion.IsVisible = true;
                    }
                    if (stopped)
                    {
                        excursion.IsLocked = true;
                        if (excursion.Prefix.Length == 0)
                        {
                            excursion.Prefix = StringResources.Pw();
                        }
                    }
                }
                // Priority counts bars. An excursion closes when stopped or after more than
                // MaxExcursionBars bars, gets a default prefix if none was set, and moves to
                // ClosedExcursions.
                excursion.Priority++;
                if (excursion.IsLocked || excursion.Priority > MaxExcursionBars)
                {
                    excursion.IsActive = true;
                    if (excursion.Prefix.Length == 0)
                    {
                        excursion.Prefix = StringResources.PX();
                    }
                    ClosedExcursions.Add(excursion);
                    ActiveExcursions.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Combines the auto state, the status message and, when present, the last trade log line.
        /// </summary>
        public static string BuildStatusLine(TradeEngine engine)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(engine.AutoState).Append(StringResources.a()).Append(engine.StatusMessage);
            if (engine.LastTradeLine.Length > 0)
            {
                builder.Append(StringResources.Px()).Append(engine.LastTradeLine);
            }
            return builder.ToString();
        }

        public TradeEngine()
        {
        }
        private static int CompareByScore(TradeSetup first, TradeSetup second)
        {
            // Arguments are compared in reverse so higher scores sort first.
            return second.Score.CompareTo(first.Score);
        }
        private static int CompareByRank(TradeSetup first, TradeSetup second)
        {
            int order = SetupRank(first).CompareTo(SetupRank(second));
            // The headline tie-break keeps the order stable between equal ranks.
            return order != 0 ? order : String.CompareOrdinal(first.Headline, second.Headline);
        }
        private static bool IsLong(TradeSetup setup)
        {
            return setup.Rank > 0;
        }
        private static string FormatLongLabel(TradeSetup setup)
        {
            return SetupRank(setup).ToString(System.Globalization.CultureInfo.InvariantCulture) + StringResources.LA() + ShortSetupCode(setup);
        }
        private static bool IsShort(TradeSetup setup)
        {
            return setup.Rank < 0;
        }
        private static string FormatShortLabel(TradeSetup setup)
        {
            return SetupRank(setup).ToString(System.Globalization.CultureInfo.InvariantCulture) + StringResources.LA() + ShortSetupCode(setup);
        }
        private static bool IsPositiveReason(string reason)
        {
            // Detects the prefix that ScoreSetup puts on non-negative adjustments.
            return reason.StartsWith(StringResources.HK());
        }
        private bool MatchesPendingTag(TradePosition trade)
        {
            // Only called from ConfirmFill after PendingEntry has been checked non-null.
            return trade.DefaultNote == PendingEntry.Source;
        }
        // Swing confirmado posterior al aviso de noticias.
        private bool IsFreshSwing(SwingPoint point)
        {
            return !point.IsProvisional && point.Time > newsRecheckFrom;
        }

        /// <summary>
        /// One registered execution: when and in which direction it happened, its unique key, and
        /// the setup name shown for entries suppressed as its duplicates.
        /// </summary>
        private sealed class KeyRecord
        {
            public DateTime Time;
            public int Direction;
            public string Key;
            public string Note = StringResources.B();
        }
    }
}
