/*
 * Runs the order flow for one position at a time: it vets and submits an entry, turns fills into
 * lots, keeps protective orders in place through the ledger, and closes or flattens on request or
 * in an emergency. Broker input arrives through Handle (order state changes) and Process
 * (executions). Each sets ContextTag for the journal, updates orders, position and scale-ins, then
 * calls MaintainProtection and raises Changed. The entry gate is the combination of EntryLock,
 * BlockReason, IsPaused, IsStopping, RiskMessage, PendingAdjustments and CloseStage, and it is
 * checked both before submission and before each scale-in. CheckTimeouts has to be called
 * regularly with the current time, because it alone enforces the confirmation, exposure and
 * stale-order timeouts. LoadState rebuilds all of this from saved text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Overlays;
using Resources;
using VelneFenLib.MCEPro;
using Trading;

namespace AccountBridge
{
    /// <summary>
    /// Order-flow coordinator and state-machine host.
    /// </summary>
    public sealed class PositionManager : ISignalSink
    {
        /// <summary>
        /// Caps how many recent ids of each kind ExportSequences writes. Live and dead ids are
        /// counted separately, so up to twice this number of id lines can be written.
        /// </summary>
        public const int MaxReportRows = 200;

        #region Configuration

        /// <summary>
        /// Written upper-cased into every journal record by CreateRecord, and returned by the
        /// journal's host provider through CurrentMode.
        /// </summary>
        public MpTradeMode TradeMode;

        #endregion

        #region Shared mutables

        /// <summary>
        /// The constructor builds ScaleIns, Ledger and StateStore over this same Orders book. All
        /// components therefore see and change one shared set of orders.
        /// </summary>
        public readonly PositionMath Exposure = new PositionMath();
        public readonly Trading.OrderBook Orders = new Trading.OrderBook();
        public readonly ScaleManager ScaleIns;
        public readonly ProtectiveOrderManager Ledger;
        public readonly NotificationJournal Journal = new NotificationJournal();
        public readonly PositionEvaluator StateStore;

        /// <summary>
        /// Holds the single current position, or null when flat. SubmitEntry replaces it, and
        /// ClosePosition and AbandonEmptyPosition move it into ClosedPositions. The reconciliation
        /// paths match orders to it by Route == Strategy.
        /// </summary>
        public Position2 Position;
        public readonly List<Position2> ClosedPositions = new List<Position2>();

        /// <summary>
        /// EntryLock and BlockReason both latch the entry gate. A non-null BlockReason keeps
        /// entries blocked even after EntryLock is released, and several paths only release
        /// EntryLock once BlockReason is null.
        /// </summary>
        public bool EntryLock;
        public string BlockReason;

        /// <summary>
        /// NaN means no ceiling. Every ceiling check first tests for NaN, so leaving it unset
        /// disables that cap.
        /// </summary>
        public double RiskCeiling = double.NaN;
        /// <summary>
        /// The close progresses None, then CancellingAdds, Flattening, WaitingFlat and Done, and
        /// moves to Failed when a close order is rejected with nothing else closing. Any stage
        /// other than None or Done blocks entries through EntriesBlocked.
        /// </summary>
        public MpCloseStage CloseStage = MpCloseStage.None;
        /// <summary>
        /// The market price set by UpdateLastPrice. GetBracketLevel also uses it as the fallback
        /// when the bracket level for a side is NaN.
        /// </summary>
        public double LastPrice = double.NaN;
        public double LongBracket = double.NaN;
        public double ShortBracket = double.NaN;

        /// <summary>
        /// The minimum gap between the entry reference and its stop, in ticks, used by
        /// CheckEntryGate. A negative value is treated as zero; for example, 2 ticks with a 0.25
        /// tick gives 0.5.
        /// </summary>
        public int SlippageTicks = 2;

        public string LastAction = StringResources.B();
        public int ActionCount;
        /// <summary>
        /// The prefix of every position's Strategy id. Saved sequence lines are applied on reload
        /// only when their session field equals this value.
        /// </summary>
        public string SessionId = StringResources.BVR();
        /// <summary>
        /// Increases by one for each accepted entry, so Strategy ids stay distinct. LoadStateLines
        /// and LoadState only ever raise it, to avoid reusing ids after a restart.
        /// </summary>
        private int positionSequence;

        /// <summary>
        /// Every timestamp here comes through Now(), which calls this delegate, so it can be
        /// replaced for testing. MakeId is the one place that reads DateTime.UtcNow directly.
        /// </summary>
        public Func<DateTime> Clock = UtcNowClock;
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Consecutive failed stop placements are counted in position.Revision. A count above this
        /// value hands the position to HandleUnprotected; with 2, the third failure triggers it.
        /// </summary>
        public int MaxRetries = 2;
        #endregion

        /// <summary>
        /// Builds an id from the prefix, a UTC timestamp in invariant culture, and the first three
        /// characters of a new Guid upper-cased. Ids created within the same timestamp therefore
        /// usually still differ. A null prefix is replaced by a resource string.
        /// </summary>
        public static string MakeId(string prefix)
        {
            return (prefix ?? StringResources.B()) + DateTime.UtcNow.ToString(StringResources.GetCachedText138(), CultureInfo.InvariantCulture) + Guid.NewGuid().ToString(StringResources.Ur()).Substring(0, 3).ToUpperInvariant();
        }

        #region Models and services

        /// <summary>
        /// Only Immediate makes HandleUnprotected start closing the position. Any other value only
        /// latches the entry gate and records the event.
        /// </summary>
        public MpUnprotectedPolicy UnprotectedPolicy;
        /// <summary>
        /// How long an order may wait for the broker to confirm a change before CheckTimeouts gives
        /// up waiting. For protective orders it also reverts the order to its confirmed values.
        /// </summary>
        public TimeSpan ProtectionTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// How long the position may hold quantity with no stop coverage before HandleUnprotected
        /// runs. Zero disables this check in CheckTimeouts.
        /// </summary>
        public TimeSpan ExposureTimeout = TimeSpan.Zero;
        /// <summary>
        /// How long a stop or target may stay in a non-Working state before it is treated as
        /// stalled. Zero disables both stall checks. For stops, three times this value escalates to
        /// HandleUnprotected.
        /// </summary>
        public TimeSpan StaleOrderTimeout = TimeSpan.Zero;
        public bool PauseOnDisconnect;
        public bool IsPaused;
        /// <summary>
        /// When set, TryGetGate also requires the stricter confirmed coverage from IsStopCovered,
        /// on top of the ledger's coverage test.
        /// </summary>
        public bool RequireProtection;
        /// <summary>
        /// Set after an entry fill whose worst-case shortfall exceeds capital. It gates scale-ins
        /// through TryGetGate, and it is cleared only when the position closes or is abandoned.
        /// </summary>
        public string RiskMessage;
        public bool IsStopping;
        /// <summary>
        /// Read by the journal through CurrentContext. RunWithReason, Handle and Process each swap
        /// it for one call and then restore the previous value.
        /// </summary>
        public string ContextTag = StringResources.bBF();
        /// <summary>
        /// DateTime.MinValue means no unprotected interval is being timed. CheckTimeouts starts the
        /// interval, and covered positions and ClosePosition reset it.
        /// </summary>
        private DateTime unprotectedSince = DateTime.MinValue;
        /// <summary>
        /// Maps an order id to the first moment CheckTimeouts saw that stop or target outside the
        /// Working state. The entry is removed once the order is Working again.
        /// </summary>
        private readonly Dictionary<string, DateTime> stalledSince = new Dictionary<string, DateTime>();
        /// <summary>
        /// Targets that have already been re-submitted once. The stale-target check skips them, so
        /// each target is retried at most once.
        /// </summary>
        private readonly HashSet<string> resubmittedTargets = new HashSet<string>();
        #endregion

        /// <summary>
        /// Net signed units of fills that matched no position, one entry per instrument. While any
        /// entry remains, CheckEntryGate rejects new entries.
        /// </summary>
        public readonly List<PriceLevel> PendingAdjustments = new List<PriceLevel>();
        /// <summary>
        /// Maps an order id to the time it was first seen awaiting confirmation of a change.
        /// ApplyChangeEvent, fills and CheckTimeouts remove entries.
        /// </summary>
        private readonly Dictionary<string, DateTime> pendingConfirmations = new Dictionary<string, DateTime>();
        /// <summary>
        /// A reentrancy guard for MaintainProtection. A nested call during the retry loop makes a
        /// single EnsureProtection pass instead of starting a second loop.
        /// </summary>
        private bool ensuringProtection;
        /// <summary>
        /// Execution keys already applied, taken from execution.Venue, so a repeated execution
        /// report is not counted twice. Executions with an empty key are not de-duplicated.
        /// </summary>
        private readonly HashSet<string> seenExecutions = new HashSet<string>();
        /// <summary>
        /// The one entry-price move waiting for the broker's answer. It is set by MoveEntry and
        /// cleared by ResolveEntryMove or by a failed amend.
        /// </summary>
        private PendingBracketMove pendingMove;

        /// <summary>
        /// True when the position holds quantity but the ledger reports no stop coverage. A null or
        /// flat position is never unprotected.
        /// </summary>
        public bool Unprotected { get { return Position != null && Position.TotalQty > 0 && !Ledger.HasStopCoverage(Position); } }

        /// <summary>S27.2: invoked after every state mutation.</summary>
        public event Action Changed;

        /// <summary>
        /// Wires the risk gate into the order book and registers this manager as its signal sink,
        /// so broker callbacks reach Handle and Process. A null gate is still stored, but nothing
        /// is registered on it.
        /// </summary>
        public PositionManager(IRiskGate gate)
        {
            Orders.broker = gate;
            if (gate != null) gate.Sink = this;
            ScaleIns = new ScaleManager(Exposure, Orders);
            Ledger = new ProtectiveOrderManager(Orders);
            StateStore = new PositionEvaluator(Orders);
            Journal.IdProvider = CurrentContext;
            Journal.HostProvider = CurrentMode;
        }


        #region Host services

        public void RunWithReason(string reason, Action action)
        {
            // Saves the current tag before replacing it; the finally block restores it even if the
            // action throws. Nested calls therefore unwind to each caller's own tag.
            string previous = ContextTag;
            ContextTag = reason ?? StringResources.bBF();
            try { action(); }
            finally { ContextTag = previous; }
        }

        private void RaiseChanged()
        {
            // Copies the handler to a local before invoking it, so a concurrent unsubscribe cannot
            // make it null between the test and the call. Handler exceptions are swallowed so a
            // failing subscriber cannot interrupt a state transition halfway.
            Action handler = Changed;
            if (handler != null) { try { handler(); } catch { } }
        }

        private DateTime Now() { return Clock(); }

        /// <summary>
        /// Keeps the position's protective orders in line with its quantity and its stop and target
        /// levels. If the stop is already breached it tries an emergency exit instead; otherwise it
        /// runs the ledger's EnsureProtection and retries on failure alerts.
        /// </summary>
        private void MaintainProtection(Position2 position)
        {
            // A closed or paused position is left alone. EmergencyExit pauses a position while its
            // market closes run, so no new protection is placed under them.
            if (position == null || position.Status == MpPositionStatus.Closed) return;
            if (position.IsPaused) return;
            // Here position.LastPrice is the stop level, which ModifyStopLevel writes. When no
            // stop is covering the quantity and the market has already reached that level, a new
            // stop would trigger at once, so the position is exited instead.
            if (position.TotalQty > 0 && !Ledger.HasStopCoverage(position) && IsBracketHit(position.Sign, position.LastPrice, double.NaN))
            {
                // An exit that was submitted or is already under way ends the method. Once
                // EmergencyExit has refused after three attempts it returns false, and the code
                // falls through to try placing protection after all.
                if (position.Status != MpPositionStatus.Closing && EmergencyExit(position, StringResources.GetCachedText139() + NumberFormat.FormatDecimal(position.LastPrice) + StringResources.aM() + DescribeBracket(position.Sign) + StringResources.aN())) return;
                if (position.Status == MpPositionStatus.Closing) return;
            }
            if (ensuringProtection) { Ledger.EnsureProtection(position); return; }
            ensuringProtection = true;
            try
            {
                // Bounds the retries at ten passes. When MaxRetries is below ten, the Revision
                // check normally ends the loop sooner.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    Ledger.EnsureProtection(position);
                    bool needsRetry = false;
                    foreach (ScaleNote note in Ledger.Alerts)
                    {
                        // Alerts that equal or start with three specific texts are not copied to
                        // Messages; every other alert is. Only the alert text also used as the
                        // unprotected record kind asks for another pass.
                        if (note.Message == StringResources.BuD() || note.Message.StartsWith(StringResources.Bua(), StringComparison.Ordinal) || note.Message.StartsWith(StringResources.GetCachedText140(), StringComparison.Ordinal)) continue;
                        Messages.Add(note.Message + StringResources.Bs() + note.Detail);
                        if (note.Message == StringResources.BUy()) needsRetry = true;
                    }
                    foreach (Order2 order in Orders.GetLive(position.Strategy))
                    {
                        // Stores only the first time an awaiting-confirmation order is seen, so
                        // ProtectionTimeout counts from the first sighting rather than from the
                        // latest pass. An unset UpdatedAt is also stamped so the stall checks have
                        // a start time.
                        if (order.IsConfirmed && !pendingConfirmations.ContainsKey(order.ClientOrderId)) pendingConfirmations[order.ClientOrderId] = Now();
                        if (order.UpdatedAt == DateTime.MinValue) order.UpdatedAt = Now();
                    }
                    // A successful pass leaves Revision unchanged. ApplyChange resets Revision to
                    // zero once a stop reports Working.
                    if (!needsRetry) return;
                    position.Revision++;
                    // Example with MaxRetries 2: Revision goes to 1 and 2 with retries in between,
                    // and the pass that makes it 3 hands the position to HandleUnprotected and
                    // stops.
                    if (position.Revision > MaxRetries) { HandleUnprotected(position, StringResources.GetCachedText141() + position.Revision + StringResources.GetCachedText142()); return; }
                }
            }
            finally { ensuringProtection = false; }
        }

        private void HandleUnprotected(Position2 position, string reason)
        {
            // A flat position has nothing to protect. Otherwise entries are latched with the
            // unprotected reason, which ClearEntryBlock later recognises.
            if (position.TotalQty <= 0) return;
            BlockReason = StringResources.bCJ();
            EntryLock = true;
            Messages.Add(StringResources.GetCachedText143() + position.Strategy + StringResources.a() + reason + StringResources.Cmd() + UnprotectedPolicy);
            Dictionary<string, string> record = CreateRecord(StringResources.BUy(), Exposure.EvaluatePosition(position));
            record[StringResources.BVc()] = reason + StringResources.Cmd() + UnprotectedPolicy;
            Journal.Record(record);
            // Only the Immediate policy closes. A position already Closing is skipped so that
            // CloseStage and the remark are not overwritten; SubmitCloseOrders would in any case
            // only add quantity not already covered by a close.
            if (UnprotectedPolicy == MpUnprotectedPolicy.Immediate && position.Status != MpPositionStatus.Closing)
            {
                position.Status = MpPositionStatus.Closing;
                CloseStage = MpCloseStage.WaitingFlat;
                if (position.Remark.Length == 0) position.Remark = StringResources.GetCachedText145();
                SubmitCloseOrders(position);
            }
        }
        #endregion

        /// <summary>
        /// A NaN argument leaves that side's level unchanged, so one side can be updated alone.
        /// This method cannot clear a level back to NaN.
        /// </summary>
        public void SetBracketLevels(double longLevel, double shortLevel)
        {
            if (!double.IsNaN(longLevel)) LongBracket = longLevel;
            if (!double.IsNaN(shortLevel)) ShortBracket = shortLevel;
        }

        public double GetBracketLevel(int direction)
        {
            // A positive direction reads LongBracket and a negative one reads ShortBracket. Zero
            // gives NaN, which then falls back to LastPrice; for example, an unset LongBracket
            // with LastPrice 100 yields 100.
            double level = direction > 0 ? LongBracket : (direction < 0 ? ShortBracket : double.NaN);
            if (!double.IsNaN(level)) return level;
            return LastPrice;
        }

        private string DescribeBracket(int direction) { return (direction > 0 ? StringResources.btw() : StringResources.btW()) + NumberFormat.FormatDecimal(GetBracketLevel(direction)); }

        /// <summary>
        /// Reports whether the price for this side has reached or passed a stop. A zero direction
        /// or a NaN stop is never a hit.
        /// </summary>
        public bool IsBracketHit(int direction, double stop, double fillPrice)
        {
            if (direction == 0 || double.IsNaN(stop)) return false;
            double level = GetBracketLevel(direction);
            // When a fill price is given, the level becomes the worse of the bracket and the fill
            // for the position: the lower for a long, the higher for a short. A NaN bracket takes
            // the fill price alone.
            if (!double.IsNaN(fillPrice)) level = double.IsNaN(level) ? fillPrice : (direction > 0 ? Math.Min(level, fillPrice) : Math.Max(level, fillPrice));
            // Example, long with stop 99, bracket 100 and fill 98.5: the level is 98.5, and (98.5
            // − 99) × 1 = −0.5 ≤ 1e-9, so it is a hit. Short with stop 101 and bracket 100.5:
            // (100.5 − 101) × −1 = 0.5, no hit. An exact touch counts as a hit.
            return !double.IsNaN(level) && (level - stop) * direction <= 1e-9;
        }

        private void RecordAction(string action)
        {
            LastAction = action ?? StringResources.B();
            ActionCount++;
        }

        /// <summary>
        /// Returns true when the exit is handled, meaning it was already in progress or has now
        /// been started. Returns false when there is nothing to exit or when the attempt limit has
        /// been reached, so callers then fall back to normal protection.
        /// </summary>
        private bool EmergencyExit(Position2 position, string reason)
        {
            if (position == null || position.TotalQty <= 0) return false;
            // A paused position already has an emergency exit in progress, so a repeat request
            // counts as handled and does not submit more closes.
            if (position.IsPaused) return true;
            // After three attempts it stops retrying. It only makes sure entries are blocked and
            // reports the failed reason.
            if (position.Attempts >= 3)
            {
                if (BlockReason == null) BlockReason = StringResources.bCJ();
                Messages.Add(StringResources.GetCachedText146() + reason);
                return false;
            }
            // Pausing the position makes MaintainProtection skip it and BuildOverlayLabel show it
            // as blocked. HandleCloseRejected undoes the pause if a close is rejected.
            position.Attempts++;
            position.IsPaused = true;
            position.Remark = StringResources.GetCachedText147();
            string action = StringResources.aNT() + NumberFormat.FormatDecimal(position.LastPrice) + StringResources.GetCachedText148() + DescribeBracket(position.Sign) + StringResources.GetCachedText149();
            Messages.Add(StringResources.GetCachedText150() + reason);
            RecordAction(action);
            Dictionary<string, string> record = CreateRecord(StringResources.GetCachedText147(), Exposure.EvaluatePosition(position));
            record[StringResources.aBe()] = position.Remark;
            record[StringResources.BVc()] = action + StringResources.a() + reason;
            Journal.Record(record);
            // Cancels working adds and protective orders before closing, so nothing can add
            // exposure or compete with the market closes for the same quantity.
            foreach (Order2 order in Orders.GetLive(position.Strategy))
            {
                if (order.IncreasesExposure || order.Protective) Orders.Cancel(order);
            }
            // The cancels may have triggered callbacks that closed or replaced the position. The
            // close is submitted only if this position is still current and still holds quantity.
            if (!ReferenceEquals(Position, position) || position.TotalQty <= 0) return true;
            position.Status = MpPositionStatus.Closing;
            CloseStage = MpCloseStage.WaitingFlat;
            SubmitCloseOrders(position);
            return true;
        }

        #region Queries

        /// <summary>S18: lifecycle-safe snapshot.</summary>
        public ScenarioOutcome Snapshot { get { return Exposure.EvaluatePosition(Position); } }

        public bool HasOpenPosition { get { return Position != null && Position.IsOpen; } }

        /// <summary>P11 / D2: true while any entry gate is latched.</summary>
        public bool EntriesBlocked { get { return EntryLock || IsStopping || IsPaused || BlockReason != null || (CloseStage != MpCloseStage.None && CloseStage != MpCloseStage.Done); } }

        #endregion

        #region Private helpers

        /// <summary>P11: the reason of the latched entry gate.</summary>
        private string GateReason() { return IsPaused ? StringResources.GetCachedText154() : (BlockReason ?? (IsStopping ? StringResources.GetCachedText153() : (EntryLock ? StringResources.GetCachedText152() : StringResources.GetCachedText151()))); }

        /// <summary>
        /// Counts coverage from the order book directly: only Working stop orders, and only their
        /// confirmed remaining quantity. A null or flat position counts as covered.
        /// </summary>
        public bool IsStopCovered(Position2 position)
        {
            if (position == null || position.TotalQty <= 0) return true;
            List<Order2> orders = Orders.GetLive(position.Strategy);
            foreach (string symbol in position.Symbols())
            {
                int quantity = position.QuantityFor(symbol);
                int covered = 0;
                if (quantity > 0)
                {
                    foreach (Order2 order in orders)
                        if (order.Instrument == symbol && order.Role == MpOrderRole.Stop && order.State == MpOrderState.Working)
                            covered += order.ConfirmedRemaining;
                    // Each symbol with quantity must be fully covered on its own. For example,
                    // holding 3 with 2 confirmed stop contracts returns false even if another
                    // symbol is over-covered.
                    if (covered < quantity) return false;
                }
            }
            return true;
        }

        #endregion

        #region §3 / §4 overlay summary

        /// <summary>
        /// §3 / §4: the text and colour of the status stripe, from the stop and target
        /// coverage of the open position. A flat account yields an empty, muted stripe.
        /// </summary>
        public string BuildOverlayLabel(out MpOverlayColor color)
        {
            // Defaults to the muted colour, so the early return for a flat account leaves the
            // colour already set.
            color = MpOverlayColor.Muted;
            Position2 position = Position;
            if (position == null || position.TotalQty <= 0) return StringResources.B();
            if (position.IsPaused)
            {
                color = MpOverlayColor.Blocked;
                return StringResources.GetCachedText155();
            }
            // Two views of stop protection. Confirmed means Working stops with confirmed quantity
            // cover every symbol; covered is the ledger's own coverage test.
            bool stopsConfirmed = IsStopCovered(position);
            bool stopsCovered = Ledger.HasStopCoverage(position);
            // The position's StopPrice holds the target level, which ModifyTarget writes, so a NaN
            // value means no target is set.
            bool hasTarget = !double.IsNaN(position.StopPrice);
            bool targetsConfirmed = true, targetsCovered = true;
            if (hasTarget)
            {
                List<Order2> orders = Orders.GetLive(position.Strategy);
                foreach (string symbol in position.Symbols())
                {
                    int quantity = position.QuantityFor(symbol), confirmed = 0, total = 0;
                    if (quantity > 0)
                    {
                        // Hidden targets are left out. Total counts every remaining target
                        // quantity in any state, while confirmed counts only the confirmed
                        // remainder of Working targets.
                        foreach (Order2 order in orders)
                            if (order.Instrument == symbol && order.Role == MpOrderRole.Target && !order.IsHidden)
                            {
                                total += order.Remaining;
                                if (order.State == MpOrderState.Working) confirmed += order.ConfirmedRemaining;
                            }
                        if (confirmed < quantity) targetsConfirmed = false;
                        if (total < quantity) targetsCovered = false;
                    }
                }
            }
            string stopText = stopsConfirmed ? StringResources.GetCachedText158() : (stopsCovered ? StringResources.GetCachedText157() : StringResources.GetCachedText156());
            string targetText = hasTarget ? (targetsConfirmed ? StringResources.GetCachedText161() : (targetsCovered ? StringResources.GetCachedText160() : StringResources.GetCachedText159())) : StringResources.B();
            // Allowed needs confirmed stops plus confirmed targets whenever a target exists.
            // Attention marks stops the ledger does not consider covered at all. Blocked covers
            // the rest, which is covered but not yet fully confirmed.
            color = (stopsConfirmed && (!hasTarget || targetsConfirmed)) ? MpOverlayColor.Allowed : (!stopsCovered ? MpOverlayColor.Attention : MpOverlayColor.Blocked);
            return stopText + (targetText.Length > 0 ? StringResources.a() + targetText : StringResources.B()) + (color == MpOverlayColor.Allowed ? StringResources.GetCachedText162() : StringResources.B());
        }

        #endregion

        #region §28.5 action gating

        /// <summary>Whether actions are gated now, with the gate's code and reason.</summary>
        private bool TryGetGate(out string code, out string reason)
        {
            // Gates are tested in precedence order: pause, the general entry gate, the risk
            // message, then missing stop protection. The first one that matches sets both the code
            // and the reason.
            code = StringResources.BUF();
            reason = StringResources.B();
            if (IsPaused) { code = StringResources.BVT(); reason = GateReason(); return true; }
            if (EntriesBlocked) { reason = GateReason(); return true; }
            if (RiskMessage != null) { code = StringResources.BVv(); reason = RiskMessage; return true; }
            Position2 position = Position;
            // An open quantity without ledger stop coverage always gates. With RequireProtection
            // set, a lack of confirmed Working stop coverage gates as well.
            if (position != null && position.TotalQty > 0 && (!Ledger.HasStopCoverage(position) || (RequireProtection && !IsStopCovered(position))))
            {
                code = StringResources.BvI();
                reason = StringResources.GetCachedText163();
                return true;
            }
            return false;
        }

        #endregion

        #region Entry

        /// <summary>P9: round the entry to this account's tick.</summary>
        public OrderRequest AdjustOrderPrice(OrderRequest request)
        {
            if (request == null) return null;
            // Falls back to the primary leg when the request's label does not resolve to a
            // contract.
            ContractSpec contract = Orders.ResolveLeg(request.Label) ?? Orders.PrimaryLeg;
            // A non-positive tick size falls back to 0.25.
            double tick = contract.TickSize > 0 ? contract.TickSize : 0.25;
            // Uses Priority as the direction when it is set. Otherwise the direction comes from
            // the prices: a limit above the stop means long (1), below means short (−1), and a NaN
            // price gives 0.
            int direction = request.Priority != 0 ? request.Priority : (!double.IsNaN(request.LimitPrice) && !double.IsNaN(request.StopPrice) ? (request.LimitPrice > request.StopPrice ? 1 : -1) : 0);
            double rounded = PriceMath.RoundToTick(request.StopPrice, tick, direction);
            // Returns the caller's own request when rounding changes nothing, with both NaN
            // counting as unchanged. Otherwise it returns a modified clone, so the caller's object
            // is never altered.
            if (rounded == request.StopPrice || (double.IsNaN(rounded) && double.IsNaN(request.StopPrice))) return request;
            OrderRequest adjusted = request.Clone();
            adjusted.StopPrice = rounded;
            return adjusted;
        }

        /// <summary>P9: the immutable basis for this entry's four rows.</summary>
        private RiskLimits BuildRiskLimits(OrderRequest request)
        {
            // Requests flagged IsEnabled are sized by the order book's Evaluate. The rest are
            // sized locally from the request's own quantity below.
            if (request.IsEnabled) return Orders.Evaluate(request.LimitPrice, request.StopPrice, Exposure.Capital, Exposure, request.Priority);
            ContractSpec contract = Orders.ResolveLeg(request.Label);
            // MaxDailyLoss here is the per-contract distance between entry and stop. For example,
            // a limit of 100 with a stop of 98 gives 2.
            RiskLimits limits = new RiskLimits { MaxLoss = request.LimitPrice, MaxExposure = request.StopPrice, MaxDailyLoss = Math.Abs(request.LimitPrice - request.StopPrice), Threshold = Exposure.Capital, Contract = contract, MaxContracts = request.Quantity };
            // Missing contract, zero quantity, a NaN price or a zero distance all mark the limits
            // with the same rejection code. CheckEntryGate returns that code through
            // limits.Account.
            if (contract == null || request.Quantity <= 0 || double.IsNaN(request.StopPrice) || double.IsNaN(request.LimitPrice) || limits.MaxDailyLoss <= 0) { limits.Account = StringResources.BUA(); limits.Name = StringResources.BUA(); return limits; }
            // The worst-case shortfall if this quantity were added, with the direction derived as
            // in AdjustOrderPrice. The entry is enabled only while that shortfall stays within
            // capital, with a 1e-9 tolerance.
            limits.WarnLevel = Exposure.ShortfallIfAdded(contract, request.Quantity, request.LimitPrice, request.StopPrice, request.Priority != 0 ? request.Priority : (request.LimitPrice > request.StopPrice ? 1 : -1));
            limits.IsEnabled = limits.WarnLevel <= Exposure.Capital + 1e-9;
            limits.Name = limits.IsEnabled ? StringResources.GetCachedText164() : StringResources.Nf();
            if (!limits.IsEnabled) limits.Account = StringResources.Nf();
            // A readable summary of quantity, symbol, per-contract distance, shortfall and
            // capital. CheckEntryGate uses it as the default detail.
            limits.Group = request.Quantity + StringResources.Bs() + contract.Symbol + StringResources.a() + limits.MaxDailyLoss.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.aTe() + NumberFormat.FormatRounded(limits.WarnLevel) + StringResources.GetCachedText165() + NumberFormat.FormatRounded(Exposure.Capital);
            return limits;
        }

        /// <summary>
        /// The entry-gate policy, named once: the preflight and the submit path both ask it
        /// instead of each re-deriving the same rules.
        /// </summary>
        private string CheckEntryGate(OrderRequest request, RiskLimits limits, out string detail)
        {
            // Returns null when the entry may go ahead, or a rejection code with detail. The
            // checks run in order, and the first failure wins.
            detail = limits.Group;
            // An open position, or one still waiting for its first fill, blocks a second entry,
            // because only one position is tracked at a time.
            if (HasOpenPosition || (Position != null && Position.Status == MpPositionStatus.Opening)) { detail = StringResources.GetCachedText166() + Position.Strategy + StringResources.aN(); return StringResources.BVs(); }
            if (PendingAdjustments.Count > 0) { detail = StringResources.GetCachedText167(); return StringResources.BUF(); }
            if (EntriesBlocked) { detail = GateReason(); return StringResources.BUF(); }
            if (request.Priority == 0) { detail = StringResources.blp(); return StringResources.BUA(); }
            // The entry must be on the profit side of its stop. For example, a long with limit 100
            // and stop 100 gives 0, which is rejected.
            if ((request.LimitPrice - request.StopPrice) * request.Priority <= 0) { detail = StringResources.GetCachedText168(); return StringResources.BUA(); }
            ContractSpec contract = limits.Contract ?? Orders.ResolveLeg(request.Label) ?? Orders.PrimaryLeg;
            double tick = contract.TickSize > 0 ? contract.TickSize : 0.25;
            // Example: tick 0.25 and SlippageTicks 2 give a minimum distance of 0.5. A long limit
            // at 100 with a stop at 99.6 leaves 0.4, so it is rejected.
            double minDistance = Math.Max(0, SlippageTicks) * tick;
            // A market order has no limit price of its own, so its distance is measured from the
            // bracket level for its side.
            double reference = request.OrderType == MpOrderType.Market ? GetBracketLevel(request.Priority) : request.LimitPrice;
            if (!double.IsNaN(reference) && (reference - request.StopPrice) * request.Priority < minDistance - 1e-9) { detail = StringResources.GetCachedText169() + (request.OrderType == MpOrderType.Market ? DescribeBracket(request.Priority) : StringResources.ayO() + NumberFormat.FormatDecimal(request.LimitPrice)) + StringResources.MQ() + NumberFormat.FormatDecimal(request.StopPrice) + StringResources.GetCachedText170() + SlippageTicks + StringResources.cp(); return StringResources.BVS(); }
            // A trigger price, which SubmitEntry uses as the target, must lie beyond the entry in
            // the trade's direction.
            if (!double.IsNaN(request.TriggerPrice) && (request.TriggerPrice - request.LimitPrice) * request.Priority <= 0) { detail = StringResources.GetCachedText171(); return StringResources.BVt(); }
            // Returns the sizing rejection code when the risk limits are not enabled; null means
            // every check passed.
            if (!limits.IsEnabled) return limits.Account;
            return null;
        }

        public Rejection PrepareEntry(OrderRequest request)
        {
            // Runs the same rounding, sizing and gate checks as SubmitEntry but changes no state,
            // so a caller can preview the outcome.
            request = AdjustOrderPrice(request);
            Rejection result = new Rejection();
            result.Order = BuildRiskLimits(request);
            result.Price = request.StopPrice;
            result.Target = Exposure.Capital;
            // When the current snapshot is invalid, as it is for a flat account, zero is reported
            // as the existing shortfall.
            result.Threshold = Snapshot.IsValid ? Snapshot.Shortfall : 0;
            result.Reason = CheckEntryGate(request, result.Order, out string detail) ?? StringResources.B();
            result.Detail = detail ?? StringResources.B();
            // Set when the gate returned no rejection code.
            result.IsSuppressed = result.Reason.Length == 0;
            int direction = request.Priority != 0 ? request.Priority : (request.LimitPrice > request.StopPrice ? 1 : -1);
            ContractSpec contract = result.Order.Contract;
            // Evaluates the new lots with the sized contract and quantity. When sizing failed, it
            // evaluates with a null contract and zero quantity so a result is still produced.
            result.Rule = contract != null && result.Order.MaxContracts > 0 ? Exposure.EvaluateNewLots(contract, result.Order.MaxContracts, request.LimitPrice, request.StopPrice, request.TriggerPrice, direction) : Exposure.EvaluateNewLots(null, 0, request.LimitPrice, request.StopPrice, request.TriggerPrice, direction);
            // Uses the rule's shortfall when it is valid, and otherwise the sizing warn level.
            result.StopLevel = result.Rule.IsValid ? result.Rule.Shortfall : result.Order.WarnLevel;
            return result;
        }

        public EngineState SubmitEntry(OrderRequest request)
        {
            request = AdjustOrderPrice(request);
            EngineState result = new EngineState();
            // Uses the request's own creation time when it has one, so the journal and the
            // position carry the time the request was made.
            DateTime now = request.CreatedAt == DateTime.MinValue ? Now() : request.CreatedAt;
            RiskLimits limits = BuildRiskLimits(request);
            result.Report = limits;
            string detail;
            string code = CheckEntryGate(request, limits, out detail);
            // The journal record is filled in before the decision is known, so rejected attempts
            // are recorded with the same fields as accepted ones.
            Dictionary<string, string> record = Journal.CreateEntry(code == null ? StringResources.GetCachedText172() : StringResources.bbF(), now);
            record[StringResources.aaq()] = request.Venue;
            record[StringResources.aaS()] = request.Symbol;
            record[StringResources.aaf()] = request.Comment;
            record[StringResources.aaQ()] = request.Account;
            record[StringResources.aaT()] = request.Priority > 0 ? StringResources.bD() : (request.Priority < 0 ? StringResources.bc() : StringResources.B());
            record[StringResources.BuN()] = StringResources.NH();
            record[StringResources.aby()] = NumberFormat.FormatDecimal(request.LimitPrice);
            record[StringResources.Bun()] = NumberFormat.FormatDecimal(request.StopPrice);
            record[StringResources.BuO()] = NumberFormat.FormatGeneral(limits.MaxDailyLoss);
            record[StringResources.BuJ()] = limits.Contract != null ? limits.Contract.Symbol : StringResources.B();
            record[StringResources.aBA()] = limits.IsEnabled ? limits.MaxContracts.ToString(CultureInfo.InvariantCulture) : StringResources.BR();
            record[StringResources.aBa()] = NumberFormat.FormatGeneral(limits.WarnLevel);
            record[StringResources.aaW()] = limits.Name;
            record[StringResources.Bug()] = request.TradeMode.ToString().ToUpperInvariant();
            record[StringResources.Bux()] = StringResources.Nv();
            record[StringResources.aCa()] = request.Tag;
            record[StringResources.abz()] = NumberFormat.FormatDecimal(request.StopPrice);
            record[StringResources.BuP()] = request.ExecutionId;
            record[StringResources.aCA()] = NumberFormat.FormatDecimal(request.TriggerPrice);
            record[StringResources.Buh()] = NumberFormat.FormatGeneral(Snapshot.IsValid ? Snapshot.Shortfall : 0d);
            record[StringResources.Bui()] = NumberFormat.FormatGeneral(limits.WarnLevel);
            // A rejection changes no position or order state. Only a journal record and a Changed
            // notification come out of it.
            if (code != null)
            {
                result.Message = code;
                result.Detail = detail ?? StringResources.B();
                record[StringResources.aau()] = StringResources.Ng();
                record[StringResources.aav()] = code;
                record[StringResources.BVc()] = detail;
                Journal.Record(record);
                RaiseChanged();
                return result;
            }
            positionSequence++;
            // Maps the request onto the position. Priority becomes Sign, the request's StopPrice
            // becomes the stop level (LastPrice and InitialPrice), and TriggerPrice becomes the
            // target (StopPrice). With no account given, the instrument name is built from the
            // session and sequence.
            Position2 position = new Position2
            {
                Strategy = SessionId + StringResources.Ba() + positionSequence.ToString(StringResources.aez(), CultureInfo.InvariantCulture),
                Instrument = request.Account.Length > 0 ? request.Account : (StringResources.GetCachedText173() + SessionId + StringResources.Ba() + positionSequence.ToString(StringResources.aez(), CultureInfo.InvariantCulture)),
                Sign = request.Priority,
                Notes = request.Venue,
                Portfolio = request.Symbol,
                Venue = request.Comment,
                Account = request.Tag,
                Symbol = request.Route,
                Mode = request.TradeMode,
                LastPrice = request.StopPrice,
                InitialPrice = request.StopPrice,
                StopPrice = request.TriggerPrice,
                TickSize = limits.Contract.TickSize,
                Status = MpPositionStatus.Opening,
                FirstFillAt = now
            };
            // The position is installed before the entry is submitted. Any order change or fill
            // the gate delivers during Submit can then be matched to it by Route.
            Position = position;
            // LastFillPrice records the intended entry price. MoveEntry, EditEntryBracket and
            // BuildExposureLots read it as the entry's price until a move changes it.
            Order2 entry = new Order2
            {
                ClientOrderId = Orders.MakeOrderTag(position.Strategy, MpOrderRole.Entry),
                Route = position.Strategy,
                Role = MpOrderRole.Entry,
                Instrument = limits.Contract.Symbol,
                Side = request.Priority > 0 ? MpSide.Buy : MpSide.Sell,
                OrderType = request.OrderType,
                Quantity = limits.MaxContracts,
                LastFillPrice = request.LimitPrice,
                UpdatedAt = now
            };
            // Limit-type entries carry the request's LimitPrice as their limit. Stop-type entries
            // use the same price as their trigger.
            if (request.OrderType == MpOrderType.Limit || request.OrderType == MpOrderType.StopLimit) entry.LimitPrice = request.LimitPrice;
            if (request.OrderType == MpOrderType.StopMarket || request.OrderType == MpOrderType.StopLimit) entry.StopPrice = request.LimitPrice;
            Orders.Submit(entry);
            result.Order = entry;
            result.Position = position;
            // Anything other than an immediate rejection counts as pending, including orders the
            // broker has not yet answered.
            result.IsPending = entry.State != MpOrderState.Rejected;
            record[StringResources.aKA()] = position.Strategy;
            record[StringResources.aaQ()] = position.Instrument;
            record[StringResources.BuW()] = entry.ClientOrderId;
            record[StringResources.Buw()] = OrderStateText.StateLabel(entry.State);
            record[StringResources.aau()] = result.IsPending ? StringResources.NH() : StringResources.Ng();
            Journal.Record(record);
            // An entry rejected on submission leaves a position with no quantity. That position is
            // abandoned so it does not block later entries.
            if (!result.IsPending)
            {
                result.Message = StringResources.Btr();
                AbandonEmptyPosition(StringResources.Btr());
            }
            RaiseChanged();
            return result;
        }

        /// <summary>A rejected first entry leaves the account flat rather than stranding a
        /// zero-quantity position that would block every later entry.</summary>
        private void AbandonEmptyPosition(string reason)
        {
            // Acts only on the current position and only while it holds no quantity, so a partly
            // filled position is never discarded here.
            if (Position == null || Position.TotalQty != 0) return;
            // Clears any risk message along with the position, since there is no longer exposure
            // for it to describe.
            RiskMessage = null;
            Position.Status = MpPositionStatus.Closed;
            Position.Remark = reason;
            ClosedPositions.Add(Position);
            Position = null;
        }

        /// <summary>D13.2: change the active bracket's stop.</summary>
        public string ModifyStop(double price, string reason)
        {
            return ModifyStopLevel(price, reason, false);
        }

        /// <summary>
        /// D13.2 / D15.21: change the active bracket's stop. Rejected without mutating when
        /// the new protection or the worst-case replacement risk exceeds its cap.
        /// </summary>
        public string ModifyStopLevel(double price, string reason, bool manual)
        {
            // While the entry is still waiting to fill, the stop is edited on the pending bracket
            // instead. Returns null on success, or a rejection code.
            if (BracketEditable) return EditEntryBracket(true, price, reason);
            Position2 position = Position;
            if (position == null || !position.IsOpen) return StringResources.BUj();
            // A NaN stop is refused, with a different code depending on whether the position holds
            // quantity yet.
            if (double.IsNaN(price)) return position.TotalQty <= 0 ? StringResources.BUA() : StringResources.Bvh();
            if (IsPaused) return StringResources.BVT();
            // The stop is rounded to the position's tick, with the side as a hint.
            price = PriceMath.RoundToTick(price, position.TickSize, position.Sign);
            // The new stop must stay on the losing side of the market. For example, a long at
            // LastPrice 100 refuses a stop of 100 or higher.
            if (!double.IsNaN(LastPrice) && (LastPrice - price) * position.Sign <= 0) return StringResources.BUA();
            ScenarioOutcome current = Snapshot;
            ScenarioOutcome proposed = Exposure.EvaluateWithStop(position, price);
            List<PositionLot> lots = BuildExposureLots(position);
            ScenarioOutcome currentWithPending = Exposure.Evaluate(lots, position.Sign, position.LastPrice, position.StopPrice, position);
            ScenarioOutcome proposedWithPending = Exposure.Evaluate(lots, position.Sign, price, position.StopPrice, position);
            // Risk is compared with and without the working adds, using BuildExposureLots. The
            // change counts as increasing risk if either view's shortfall grows.
            bool increases = proposed.Shortfall > current.Shortfall + 1e-9 || proposedWithPending.Shortfall > currentWithPending.Shortfall + 1e-9;
            double worst = Math.Max(proposed.Shortfall, proposedWithPending.Shortfall);
            // The ceiling applies only when risk increases, so tightening a stop always passes
            // even if the position is already above the ceiling.
            if (increases && !double.IsNaN(RiskCeiling) && worst > RiskCeiling + 1e-9) return StringResources.BvH();
            // The capital cap likewise refuses only a change that both raises a shortfall and
            // takes it above capital.
            if (proposed.Shortfall > current.Shortfall + 1e-9 && proposed.Shortfall > Exposure.Capital + 1e-9) return StringResources.Bvg();
            if (proposedWithPending.Shortfall > currentWithPending.Shortfall + 1e-9 && proposedWithPending.Shortfall > Exposure.Capital + 1e-9) return StringResources.Bvg();
            double previous = position.LastPrice;
            position.LastPrice = price;
            // The new stop level is written to the position first, and MaintainProtection then
            // brings the working stop orders to it through the ledger.
            MaintainProtection(position);
            Dictionary<string, string> record = CreateRecord(StringResources.GetCachedText174(), proposed);
            record[StringResources.BVc()] = (reason ?? StringResources.B()) + StringResources.Bs() + NumberFormat.FormatDecimal(previous) + StringResources.bV() + NumberFormat.FormatDecimal(price);
            record[StringResources.Buh()] = NumberFormat.FormatGeneral(current.Shortfall);
            Journal.Record(record);
            RaiseChanged();
            return null;
        }


        /// <summary>
        /// D13.1: change the active bracket's target; NaN clears it.
        /// </summary>
        public string ModifyTarget(double price, string reason)
        {
            if (BracketEditable) return EditEntryBracket(false, price, reason);
            Position2 position = Position;
            if (position == null || !position.IsOpen) return StringResources.BUj();
            if (IsPaused) return StringResources.BVT();
            if (!double.IsNaN(price))
            {
                // The target is rounded to the nearest tick using Math.Round's default midpoint
                // rule.
                price = Math.Round(price / position.TickSize) * position.TickSize;
                // The target must lie beyond the market price, or beyond SyntheticAvg when no
                // market price is known. There is no risk check, since moving the target does not
                // change the loss at the stop.
                double reference = !double.IsNaN(LastPrice) ? LastPrice : position.SyntheticAvg;
                if ((price - reference) * position.Sign <= 0) return StringResources.BVt();
            }
            // A NaN price is stored as is, which clears the target; protection is then maintained
            // without one.
            double previous = position.StopPrice;
            position.StopPrice = price;
            MaintainProtection(position);
            Dictionary<string, string> record = CreateRecord(StringResources.GetCachedText175(), Snapshot);
            record[StringResources.BVc()] = (reason ?? StringResources.B()) + StringResources.Bs() + NumberFormat.FormatDecimal(previous) + StringResources.bV() + NumberFormat.FormatDecimal(price);
            Journal.Record(record);
            RaiseChanged();
            return null;
        }
        #endregion

        #region Entry-bracket edit / move

        /// <summary>The sole entry order of a position still waiting for its first fill.</summary>
        private Order2 FindSoleEntry()
        {
            Position2 position = Position;
            // Only a position still Opening with no fills has an entry that can be edited.
            if (position == null || position.Status != MpPositionStatus.Opening || position.TotalQty != 0) return null;
            Order2 entry = null;
            foreach (Order2 order in Orders.GetLive(position.Strategy))
            {
                if (order.Role != MpOrderRole.Entry) continue;
                // A second entry order makes the choice ambiguous, so no entry is returned.
                if (entry != null) return null;
                entry = order;
            }
            return entry;
        }

        /// <summary>
        /// The working entry whose price a bracket edit moves: the sole entry, with no change
        /// awaiting confirmation, not hidden, unfilled and not a market order.
        /// </summary>
        public Order2 GetMovableEntry()
        {
            // Refuses while a move is pending, while the entry awaits confirmation, when it is
            // hidden, once it has any fill, or when it is a market order, since a market order has
            // no price to move.
            Order2 entry = FindSoleEntry();
            if (entry == null || pendingMove != null || entry.IsConfirmed || entry.IsHidden || entry.FilledQuantity != 0 || entry.Remaining <= 0 || entry.OrderType == MpOrderType.Market) return null;
            return entry;
        }

        /// <summary>Whether a bracket edit may be requested now (D13.1).</summary>
        public bool BracketEditable { get { return FindSoleEntry() != null && pendingMove == null && !IsPaused; } }

        /// <summary>True while an entry price move (C.1.2) awaits the server's answer.</summary>
        public bool EntryMovePending { get { return pendingMove != null; } }

        /// <summary>
        /// C.1.2: move the working entry to an absolute price, shifting stop and target by the
        /// same distance once the server confirms the change. A request for the price already
        /// in force changes nothing.
        /// </summary>
        public string MoveEntry(double price)
        {
            // Returns null on success or when nothing changes, and a rejection code otherwise.
            Position2 position = Position; Order2 entry = GetMovableEntry();
            if (position == null || entry == null || double.IsNaN(price)) return StringResources.Bvi();
            if (IsPaused) return StringResources.BVT();
            // The new price is rounded to the nearest tick.
            price = Math.Round(price / position.TickSize) * position.TickSize;
            // The current price is the recorded intended entry price; when that is NaN, the
            // order's own limit or stop price is used.
            double current = !double.IsNaN(entry.LastFillPrice) ? entry.LastFillPrice : (entry.OrderType == MpOrderType.Limit ? entry.LimitPrice : entry.StopPrice);
            double shift = price - current;
            if (double.IsNaN(shift)) return StringResources.Bvi();
            // A move to the price already in force is a no-op and returns success.
            if (Math.Abs(shift) < 1e-9) return null;
            bool isStop = entry.OrderType == MpOrderType.StopMarket || entry.OrderType == MpOrderType.StopLimit;
            if (!double.IsNaN(LastPrice) || !double.IsNaN(LongBracket) || !double.IsNaN(ShortBracket))
            {
                // The new price must still suit the entry's current order kind. A price that would
                // need a market order, or a switch between stop and limit, is refused, because an
                // amend keeps the order kind.
                MpOrderType resolved = OrderTypeResolver.ResolveOrderType(position.Sign, price, LastPrice, LongBracket, ShortBracket, false);
                if (resolved == MpOrderType.Market) return StringResources.BvJ();
                if ((resolved == MpOrderType.StopMarket) != isStop) return StringResources.Bvj();
            }
            // Stop and target shift by the same distance as the entry. For example, entry 100 with
            // stop 98 and target 104, moved to 101, gives stop 99 and target 105; a NaN level
            // stays NaN.
            double newStop = double.IsNaN(position.LastPrice) ? double.NaN : position.LastPrice + shift;
            double newTarget = double.IsNaN(position.StopPrice) ? double.NaN : position.StopPrice + shift;
            ContractSpec contract = Orders.ResolveLeg(entry.Instrument) ?? Orders.PrimaryLeg;
            // Risk is tested on a single lot of the entry's remaining quantity at the new price,
            // against capital and then against the ceiling.
            ScenarioOutcome outcome = Exposure.Evaluate(new List<PositionLot> { PositionMath.BuildLot(position, contract, entry.Remaining, price) }, position.Sign, newStop, newTarget, position);
            if (outcome.Shortfall > Exposure.Capital + 1e-9) return StringResources.Bvg();
            if (!double.IsNaN(RiskCeiling) && outcome.Shortfall > RiskCeiling + 1e-9) return StringResources.BvH();
            // A limit entry gets the new price as its limit. A stop-limit keeps its offset by
            // shifting its limit too. Stop-type entries get the new price as their trigger.
            double limitPrice = entry.OrderType == MpOrderType.Limit ? price : (entry.OrderType == MpOrderType.StopLimit ? entry.LimitPrice + shift : double.NaN);
            double stopPrice = isStop ? price : double.NaN;
            // The pending move is recorded before the amend is sent, so an answer delivered during
            // Amend can already find and resolve it.
            pendingMove = new PendingBracketMove { OrderId = entry.ClientOrderId, OriginalPrice = current, NewPrice = price, OriginalStop = position.LastPrice, NewStop = newStop, OriginalTarget = position.StopPrice, NewTarget = newTarget };
            Dictionary<string, string> record = CreateRecord(StringResources.GetCachedText176(), outcome);
            record[StringResources.BuW()] = entry.ClientOrderId;
            record[StringResources.BVc()] = ValueFormatter.OrderTypeLabel(entry.OrderType) + StringResources.Bs() + NumberFormat.FormatDecimal(current) + StringResources.bV() + NumberFormat.FormatDecimal(price) + StringResources.MQ() + NumberFormat.FormatDecimal(position.LastPrice) + StringResources.bV() + NumberFormat.FormatDecimal(newStop) + StringResources.amg() + NumberFormat.FormatDecimal(position.StopPrice) + StringResources.bV() + NumberFormat.FormatDecimal(newTarget) + StringResources.GetCachedText177();
            Journal.Record(record);
            if (!Orders.Amend(entry, entry.Quantity, limitPrice, stopPrice))
            {
                // If the amend fails outright, the pending move is dropped only while it still
                // belongs to this entry and the entry is not awaiting confirmation.
                if (pendingMove != null && pendingMove.OrderId == entry.ClientOrderId && !entry.IsConfirmed) pendingMove = null;
                RaiseChanged();
                return StringResources.BuF();
            }
            RaiseChanged();
            return null;
        }

        /// <summary>
        /// C.1.2: settle a pending entry move from the entry's change event or its fill price.
        /// Stop and target follow only when the move took effect, never on the request itself.
        /// </summary>
        private void ResolveEntryMove(Order2 entry, bool accepted, double fillPrice)
        {
            // Acts only on the move for this entry, and clears it first so it cannot be resolved
            // twice.
            PendingBracketMove move = pendingMove;
            if (move == null || entry == null || move.OrderId != entry.ClientOrderId) return;
            pendingMove = null;
            Position2 position = Position;
            if (position == null || position.Strategy != entry.Route) return;
            // With no fill price, the broker's acceptance decides the outcome. With a fill, the
            // price nearer the fill decides, and a tie counts as moved; for example, original 100,
            // new 101 and fill 100.75 count as moved.
            bool moved = double.IsNaN(fillPrice) ? accepted : Math.Abs(fillPrice - move.NewPrice) <= Math.Abs(fillPrice - move.OriginalPrice);
            if (moved)
            {
                entry.LastFillPrice = move.NewPrice;
                // The new stop goes into InitialPrice as well, because the first entry fill
                // computes RiskPerContract from InitialPrice.
                position.LastPrice = move.NewStop; position.InitialPrice = move.NewStop; position.StopPrice = move.NewTarget;
            }
            Dictionary<string, string> record = CreateRecord(moved ? StringResources.GetCachedText180() : (double.IsNaN(fillPrice) ? StringResources.GetCachedText179() : StringResources.GetCachedText178()), Snapshot);
            record[StringResources.BuW()] = entry.ClientOrderId;
            record[StringResources.BVc()] = NumberFormat.FormatDecimal(move.OriginalPrice) + StringResources.bV() + NumberFormat.FormatDecimal(move.NewPrice) + (moved ? StringResources.MQ() + NumberFormat.FormatDecimal(move.NewStop) + StringResources.amg() + NumberFormat.FormatDecimal(move.NewTarget) : StringResources.GetCachedText181() + NumberFormat.FormatDecimal(move.OriginalStop) + StringResources.GetCachedText182() + NumberFormat.FormatDecimal(move.OriginalTarget)) + (double.IsNaN(fillPrice) ? StringResources.B() : StringResources.GetCachedText183() + NumberFormat.FormatDecimal(fillPrice));
            Journal.Record(record);
            // Only a refused change surfaces a message. A fill at the original price is just
            // journaled.
            if (!moved && double.IsNaN(fillPrice)) Messages.Add(StringResources.GetCachedText184() + entry.ClientOrderId + StringResources.Bs() + entry.Comment);
        }

        /// <summary>
        /// D13.1 / D13.2: bracket edit while the entry is still working. A stop must stay on
        /// the losing side of the entry and a target beyond it; a stop is applied only while
        /// the risk stays under its caps.
        /// </summary>
        private string EditEntryBracket(bool isStop, double price, string reason)
        {
            Position2 position = Position;
            Order2 entry = FindSoleEntry();
            if (position == null || entry == null) return StringResources.BUj();
            // The entry price is derived as in MoveEntry: the recorded intended price first, then
            // the order's limit or stop price.
            double entryPrice = !double.IsNaN(entry.LastFillPrice) ? entry.LastFillPrice : (entry.OrderType == MpOrderType.Limit ? entry.LimitPrice : entry.StopPrice);
            if (isStop)
            {
                if (double.IsNaN(price)) return StringResources.Bvh();
                price = PriceMath.RoundToTick(price, position.TickSize, position.Sign);
                // Example: a long entry at 100 refuses a stop of 100 or higher.
                if (!double.IsNaN(entryPrice) && (entryPrice - price) * position.Sign <= 0) return StringResources.BUA();
                // Risk includes the working entry through BuildExposureLots. Unlike
                // ModifyStopLevel, both caps apply even when the edit reduces risk.
                ScenarioOutcome outcome = Exposure.Evaluate(BuildExposureLots(position), position.Sign, price, position.StopPrice, position);
                if (outcome.Shortfall > Exposure.Capital + 1e-9) return StringResources.Bvg();
                if (!double.IsNaN(RiskCeiling) && outcome.Shortfall > RiskCeiling + 1e-9) return StringResources.BvH();
                double previous = position.LastPrice;
                // Both the stop level and InitialPrice change, so the first fill measures risk
                // from the edited stop.
                position.LastPrice = price;
                position.InitialPrice = price;
                Dictionary<string, string> record = CreateRecord(StringResources.GetCachedText174(), outcome);
                record[StringResources.BVc()] = (reason ?? StringResources.B()) + StringResources.GetCachedText185() + NumberFormat.FormatDecimal(previous) + StringResources.bV() + NumberFormat.FormatDecimal(price);
                Journal.Record(record);
            }
            else
            {
                if (!double.IsNaN(price))
                {
                    // The target is rounded to the nearest tick and must lie beyond the entry; a
                    // NaN price clears it without checks.
                    price = Math.Round(price / position.TickSize) * position.TickSize;
                    if (!double.IsNaN(entryPrice) && (price - entryPrice) * position.Sign <= 0) return StringResources.BVt();
                }
                double previous = position.StopPrice;
                position.StopPrice = price;
                Dictionary<string, string> record = CreateRecord(StringResources.GetCachedText175(), Snapshot);
                record[StringResources.BVc()] = (reason ?? StringResources.B()) + StringResources.GetCachedText185() + NumberFormat.FormatDecimal(previous) + StringResources.bV() + NumberFormat.FormatDecimal(price);
                Journal.Record(record);
            }
            RaiseChanged();
            return null;
        }

        public List<PositionLot> BuildExposureLots(Position2 position)
        {
            // Starts from a copy of the filled lots, so the lots added below never reach
            // position.Lots.
            List<PositionLot> lots = new List<PositionLot>(position.Lots);
            foreach (Order2 order in Orders.GetLive(position.Strategy))
            {
                // Adds one hypothetical lot for each live order that would add exposure and still
                // has quantity to fill.
                if (!order.IncreasesExposure || order.Remaining <= 0) continue;
                ContractSpec contract = Orders.ResolveLeg(order.Instrument) ?? ContractSpec.CreateStandard();
                // Its price is the intended entry price, then the limit price, then the stop
                // price, then the market price. An order with no usable price is left out.
                double price = !double.IsNaN(order.LastFillPrice) ? order.LastFillPrice : !double.IsNaN(order.LimitPrice) ? order.LimitPrice : !double.IsNaN(order.StopPrice) ? order.StopPrice : LastPrice;
                if (!double.IsNaN(price)) lots.Add(PositionMath.BuildLot(position, contract, order.Remaining, price));
            }
            return lots;
        }

        #endregion

        #region Request-safe scale-out / move-stop

        /// <summary>
        /// D13.3: worst-case shortfall with the stop at the given level, with and without the
        /// working scale-ins; flags whether it exceeds capital and whether it stays under the
        /// risk ceiling.
        /// </summary>
        public double EvaluateLevel(double price, out bool exceedsCapital, out bool withinCeiling)
        {
            exceedsCapital = false;
            withinCeiling = false;
            Position2 position = Position;
            // Returns NaN with both flags false when there is no position or the price is NaN.
            if (position == null || double.IsNaN(price)) return double.NaN;
            price = PriceMath.RoundToTick(price, position.TickSize, position.Sign);
            // Takes the worse of the shortfall on filled lots alone and the shortfall including
            // working adds, at the rounded stop.
            double shortfall = Math.Max(Exposure.EvaluateWithStop(position, price).Shortfall, Exposure.Evaluate(BuildExposureLots(position), position.Sign, price, position.StopPrice, position).Shortfall);
            exceedsCapital = shortfall > Exposure.Capital + 1e-9;
            // A NaN ceiling counts as no ceiling, so the flag is then true.
            withinCeiling = double.IsNaN(RiskCeiling) || shortfall <= RiskCeiling + 1e-9;
            return shortfall;
        }

        /// <summary>D15.25: move a working scale-in to a new price; a change of order kind
        /// cancels it and resubmits it once the cancel is confirmed.</summary>
        public string ReviseScaleLevel(string key, double price)
        {
            Position2 position = Position;
            if (position == null || !position.IsOpen) return StringResources.BUj();
            if (IsPaused) return StringResources.BVT();
            ScaleState scale = ScaleIns.FindByKey(key);
            Order2 order = scale != null ? Orders.FindById(scale.OrderId) : null;
            // Only a risk-reserving scale-in with a live, unfilled order can be revised. A scale
            // already reserved for resubmission is refused.
            if (scale == null || !scale.ReservesRisk || order == null || !order.Live || order.Remaining <= 0 || scale.Reserved) return StringResources.BWg();
            if (double.IsNaN(price)) return StringResources.BUO();
            price = Math.Round(price / position.TickSize) * position.TickSize;
            // The new level must be on the profit side of the current stop level.
            if ((price - position.LastPrice) * position.Sign <= 0) return StringResources.BUO();
            if (order.OrderType == MpOrderType.Market) return StringResources.BWg();
            MpOrderType orderType = order.OrderType;
            // When any market reference is known, the order kind is re-resolved for the new price,
            // and a price that would need a market order is refused.
            if (!double.IsNaN(LastPrice) || !double.IsNaN(LongBracket) || !double.IsNaN(ShortBracket))
            {
                orderType = OrderTypeResolver.ResolveOrderType(position.Sign, price, LastPrice, LongBracket, ShortBracket, false);
                if (orderType == MpOrderType.Market) return StringResources.BUO();
            }
            // Falls back to the hedge leg when the order's instrument does not resolve.
            ContractSpec contract = Orders.ResolveLeg(order.Instrument) ?? Orders.HedgeLeg;
            double cap = Exposure.Capital;
            TradeProfile profile = ScaleIns.ProfileFor(scale.Mode, scale.Note);
            // The cap is capital, tightened to the profile's price cap when that cap is set.
            if (!double.IsNaN(profile.PriceCap)) cap = Math.Min(cap, profile.PriceCap);
            ExitScenario scenario = Exposure.EvaluateExit(position, contract, order.Remaining, price, cap);
            if (!scenario.IsFilled) return StringResources.Btz();
            double previous = scale.MinPrice;
            // A change of order kind cannot be amended. The scale is marked Reserved with the new
            // reference and kind, and the order is cancelled; when the cancel is confirmed,
            // HandleOrderEnded calls ResubmitScale.
            if (orderType != order.OrderType)
            {
                scale.Reserved = true; scale.Reference = price; scale.OrderType = orderType;
                Dictionary<string, string> record = CreateRecord(StringResources.GetCachedText186(), Snapshot);
                AddScaleFields(record, scale);
                record[StringResources.BuW()] = order.ClientOrderId;
                record[StringResources.BVc()] = ValueFormatter.OrderTypeLabel(order.OrderType) + StringResources.bV() + ValueFormatter.OrderTypeLabel(orderType) + StringResources.Bs() + NumberFormat.FormatDecimal(previous) + StringResources.bV() + NumberFormat.FormatDecimal(price) + StringResources.GetCachedText187();
                Journal.Record(record);
                // A cancel that fails immediately clears the reservation, so the scale is not left
                // waiting for a cancel that will not come.
                if (!Orders.Cancel(order)) { scale.Reserved = false; return StringResources.GetCachedText188(); }
                RaiseChanged();
                return null;
            }
            double limitPrice = order.OrderType == MpOrderType.Limit ? price : double.NaN;
            double stopPrice = order.OrderType == MpOrderType.StopMarket ? price : double.NaN;
            // Returns an error only when the amend fails and the order is not marked as awaiting
            // confirmation. In the other case the stored level and the intended price are updated
            // below anyway.
            if (!Orders.Amend(order, order.Quantity, limitPrice, stopPrice) && !order.IsConfirmed) return StringResources.BuF();
            scale.MinPrice = price; order.LastFillPrice = price;
            Dictionary<string, string> moved = CreateRecord(StringResources.GetCachedText189(), Snapshot);
            AddScaleFields(moved, scale);
            moved[StringResources.BVc()] = NumberFormat.FormatDecimal(previous) + StringResources.bV() + NumberFormat.FormatDecimal(price) + StringResources.GetCachedText190() + NumberFormat.FormatRounded(scenario.ExitShortfall);
            Journal.Record(moved);
            RaiseChanged();
            return null;
        }

        private void ResubmitScale(ScaleState scale, Order2 cancelled)
        {
            // Clears the reservation at the start, so every path out of this method leaves the
            // scale unreserved.
            scale.Reserved = false;
            Position2 position = Position;
            // Resubmits only the unfilled part. For example, a scale of 3 with 1 filled resubmits
            // 2.
            int quantity = Math.Max(0, scale.Quantity - scale.FilledQty);
            // The scale is dropped when the position is gone, closed or closing, or nothing is
            // left to fill. Otherwise the current gate and the risk test can still drop it.
            string reason = position == null || !position.IsOpen || position.Status == MpPositionStatus.Closing ? StringResources.GetCachedText192() : (quantity <= 0 ? StringResources.GetCachedText191() : null);
            string code, detail;
            if (reason == null && TryGetGate(out code, out detail)) reason = code + StringResources.Bs() + detail;
            ContractSpec contract = Orders.ResolveLeg(scale.OrderSymbol) ?? Orders.HedgeLeg;
            if (reason == null)
            {
                double cap = Exposure.Capital;
                TradeProfile profile = ScaleIns.ProfileFor(scale.Mode, scale.Note);
                if (!double.IsNaN(profile.PriceCap)) cap = Math.Min(cap, profile.PriceCap);
                ExitScenario scenario = Exposure.EvaluateExit(position, contract, quantity, scale.Reference, cap);
                if (!scenario.IsFilled) reason = StringResources.GetCachedText193() + NumberFormat.FormatRounded(scenario.ExitShortfall);
                // The order kind is re-resolved for the reference price, since the market may have
                // moved while the cancel was pending.
                if (reason == null && (!double.IsNaN(LastPrice) || !double.IsNaN(LongBracket) || !double.IsNaN(ShortBracket))) scale.OrderType = OrderTypeResolver.ResolveOrderType(position.Sign, scale.Reference, LastPrice, LongBracket, ShortBracket, false);
            }
            if (reason != null)
            {
                // A dropped scale that had fills counts as Consumed, and one without fills counts
                // as Cancelled.
                scale.State = scale.FilledQty > 0 ? MpScaleState.Consumed : MpScaleState.Cancelled;
                Dictionary<string, string> blocked = CreateRecord(StringResources.GetCachedText194(), Snapshot);
                AddScaleFields(blocked, scale);
                blocked[StringResources.BVc()] = reason;
                Journal.Record(blocked);
                if (position != null && scale.State == MpScaleState.Consumed) position.Generation = ScaleIns.CountLive(position.Strategy);
                return;
            }
            Order2 order = new Order2
            {
                ClientOrderId = Orders.MakeOrderTag(position.Strategy, MpOrderRole.ScaleIn),
                Route = position.Strategy,
                Venue = scale.Key,
                Role = MpOrderRole.ScaleIn,
                Instrument = scale.OrderSymbol,
                Side = position.Sign > 0 ? MpSide.Buy : MpSide.Sell,
                OrderType = scale.OrderType,
                Quantity = quantity,
                LastFillPrice = scale.Reference,
                UpdatedAt = Now()
            };
            if (order.OrderType == MpOrderType.Limit) order.LimitPrice = scale.Reference;
            else if (order.OrderType == MpOrderType.StopMarket) order.StopPrice = scale.Reference;
            // The superseded order id is kept in Tags, and OrderId moves to the new order. Later
            // events for the old id are then recognised as a superseded parent.
            scale.Tags.Add(scale.OrderId);
            scale.OrderId = order.ClientOrderId;
            scale.MinPrice = scale.Reference;
            // Quantity stays the scale's total, and Priority carries the fills from earlier
            // revisions. For example, after 1 of 3 filled, the new order for 2 fills 2 and
            // FilledQty becomes 1 + 2 = 3.
            scale.Quantity = scale.FilledQty + quantity;
            scale.Priority = scale.FilledQty;
            Orders.Submit(order);
            Dictionary<string, string> record = CreateRecord(order.State == MpOrderState.Rejected ? StringResources.GetCachedText196() : StringResources.GetCachedText195(), Snapshot);
            AddScaleFields(record, scale);
            record[StringResources.BuW()] = order.ClientOrderId;
            record[StringResources.BVc()] = StringResources.GetCachedText197() + ValueFormatter.OrderTypeLabel(order.OrderType) + StringResources.Bs() + NumberFormat.FormatDecimal(order.LastFillPrice) + StringResources.bVV() + cancelled.ClientOrderId + StringResources.aN();
            Journal.Record(record);
            // A rejection of the new order is reflected in the scale's state only for
            // risk-reserving scales.
            if (order.State == MpOrderState.Rejected && scale.ReservesRisk) scale.State = scale.FilledQty > 0 ? MpScaleState.Consumed : MpScaleState.Rejected;
        }

        public void SetPositionFlags(bool autoStop, bool autoTarget, bool manualHold, bool readOnly)
        {
            if (Position == null) return;
            Position.AutoStop = autoStop; Position.AutoTarget = autoTarget; Position.ManualHold = manualHold; Position.ReadOnly = readOnly;
        }

        /// <summary>Mark-to-market: last price and the best and worst excursion.</summary>
        public void UpdateLastPrice(double price)
        {
            LastPrice = price;
            Position2 position = Position;
            // Tracks excursions only for an open position that has an average price. LastPrice
            // itself is updated even when flat.
            if (position == null || !position.IsOpen || double.IsNaN(position.AveragePrice)) return;
            // Records the best move in the position's favour in RealizedPnl and the worst move
            // against it in MaxAdverse, both in price points. For example, a long at 100 records 2
            // at 102 and 1 at 99.
            double move = (price - position.AveragePrice) * position.Sign;
            if (move > position.RealizedPnl) position.RealizedPnl = move;
            if (-move > position.MaxAdverse) position.MaxAdverse = -move;
        }
        #endregion

        #region Ignition control
        public ScaleState EvaluateScale(ScaleRequest request)
        {
            // Fills in a missing timestamp, and a missing venue from the position's Symbol, before
            // planning.
            if (request.Timestamp == DateTime.MinValue) request.Timestamp = Now();
            if (request.Venue == null || request.Venue.Length == 0) request.Venue = Position != null ? Position.Symbol : StringResources.B();
            string code, detail;
            bool gated = TryGetGate(out code, out detail);
            // Plans the scale with the current gate result, so a gated request comes back marked
            // with the gate's code and reason.
            ScaleState scale = ScaleIns.Plan(Position, request, gated, detail, LastPrice, code);
            // For automatic requests, a state, reason, quantity and price signature is kept in
            // scale.Group. A journal record is written only when that signature changes, not on
            // every evaluation.
            if (request.Mode == MpTradeMode.Auto && !scale.Locked)
            {
                string signature = scale.State + StringResources.p() + scale.BlockReason + StringResources.p() + scale.Quantity + StringResources.p() + NumberFormat.FormatDecimal(scale.MinPrice);
                if (signature != scale.Group) { scale.Group = signature; RecordScale(scale.State == MpScaleState.Blocked ? StringResources.bbM() : StringResources.GetCachedText198(), scale, null); }
            }
            return scale;
        }

        public ScaleState TryAddScale(string key)
        {
            ScaleState scale = ScaleIns.FindByKey(key);
            if (scale == null) return null;
            // A locked scale is returned unchanged.
            if (scale.Locked) return scale;
            string code, detail;
            bool gated = TryGetGate(out code, out detail);
            // Plans again against the current gate, price and position, since conditions may have
            // changed since the scale was evaluated.
            scale = ScaleIns.Plan(Position, scale.Request, gated, detail, LastPrice, code);
            if (scale.State != MpScaleState.Allowed) { RecordScale(StringResources.bbM(), scale, null); RaiseChanged(); return scale; }
            Position2 position = Position;
            double price = scale.MinPrice;
            // The order kind follows from the level relative to the market and bracket levels. An
            // urgent request may resolve differently.
            MpOrderType orderType = OrderTypeResolver.ResolveOrderType(position.Sign, price, LastPrice, LongBracket, ShortBracket, scale.Request != null && scale.Request.Urgent);
            // A non-null problem means the chosen level falls outside the range the resolver
            // accepts for that order kind. The scale is then blocked without submitting.
            string problem = OrderTypeResolver.DescribeStopRange(position.Sign, orderType, price, LongBracket, ShortBracket);
            if (problem != null)
            {
                scale.State = MpScaleState.Blocked;
                scale.BlockReason = StringResources.BUO();
                scale.BlockDetail = problem;
                RecordScale(StringResources.bbM(), scale, null);
                RaiseChanged();
                return scale;
            }
            Order2 order = new Order2
            {
                ClientOrderId = Orders.MakeOrderTag(position.Strategy, MpOrderRole.ScaleIn),
                Route = position.Strategy,
                Venue = scale.Key,
                Role = MpOrderRole.ScaleIn,
                Instrument = scale.OrderSymbol,
                Side = position.Sign > 0 ? MpSide.Buy : MpSide.Sell,
                OrderType = orderType,
                Quantity = scale.Quantity,
                LastFillPrice = price,
                UpdatedAt = Now()
            };
            if (orderType == MpOrderType.Limit) order.LimitPrice = price;
            else if (orderType == MpOrderType.StopMarket) order.StopPrice = price;
            // OrderId and the Pending state are set before Submit, so a fill or state change
            // delivered during Submit finds the scale by order id.
            scale.OrderId = order.ClientOrderId;
            scale.State = MpScaleState.Pending;
            Orders.Submit(order);
            // Rejections of scales that do not reserve risk are neither journaled nor change the
            // scale's state.
            if (order.State == MpOrderState.Rejected)
            {
                if (scale.ReservesRisk) { scale.State = MpScaleState.Rejected; RecordScale(StringResources.GetCachedText196(), scale, order); }
            }
            else RecordScale(StringResources.GetCachedText199(), scale, order);
            RaiseChanged();
            return scale;
        }

        public void CancelScale(string key)
        {
            ScaleState scale = ScaleIns.FindByKey(key);
            if (scale == null) return;
            // A risk-reserving scale has its order cancelled, and its state is settled later when
            // HandleOrderEnded sees the cancel. Other scales are marked cancelled at once unless
            // they are locked.
            if (scale.ReservesRisk) Orders.Cancel(Orders.FindById(scale.OrderId));
            else if (!scale.Locked) scale.State = MpScaleState.Cancelled;
        }
        #endregion

        #region Trading control

        public void StopEntries(string reason)
        {
            // Stays set until RequestClose clears it, so entries stay blocked after the flatten
            // completes.
            IsStopping = true;
            FlattenPosition(reason, true);
        }

        public string RequestClose(string reason)
        {
            // Refused while a close is in progress. Otherwise it clears IsStopping, and releases
            // EntryLock only when no unmatched fills and no block reason remain.
            if (CloseStage == MpCloseStage.Flattening || CloseStage == MpCloseStage.WaitingFlat || CloseStage == MpCloseStage.CancellingAdds) return StringResources.GetCachedText200();
            IsStopping = false;
            if (PendingAdjustments.Count == 0 && BlockReason == null) EntryLock = false;
            // A finished close goes back to None, so CloseStage no longer blocks entries.
            if (CloseStage == MpCloseStage.Done) CloseStage = MpCloseStage.None;
            Dictionary<string, string> record = CreateRecord(StringResources.Bzz(), Snapshot);
            record[StringResources.BVc()] = reason;
            Journal.Record(record);
            RaiseChanged();
            // Returns the reason of any gate still latched, or null when entries are open again.
            return EntriesBlocked ? GateReason() : null;
        }

        public string ClearEntryBlock(string reason)
        {
            Position2 position = Position;
            // Refused while paused or while the position lacks stop coverage, because clearing the
            // gate then would let new risk in unprotected.
            if (IsPaused) return StringResources.Bvq();
            if (position != null && position.TotalQty > 0 && !Ledger.HasStopCoverage(position)) return StringResources.GetCachedText201();
            int cleared = PendingAdjustments.Count;
            PendingAdjustments.Clear();
            string previous = BlockReason ?? StringResources.B();
            // Only these reasons are cleared here: two prefixes, plus the reasons set for
            // unprotected or emergency exits, rejected protection, a failed close and a stale
            // stop. The disconnect reason is not among them; SetEnabled(true) clears it.
            if (previous.StartsWith(StringResources.bCI(), StringComparison.Ordinal) || previous.StartsWith(StringResources.bCi(), StringComparison.Ordinal) || previous == StringResources.bCJ() || previous == StringResources.bCj() || previous == StringResources.bCK() || previous == StringResources.BvQ()) BlockReason = null;
            if (BlockReason == null) EntryLock = false;
            // A failed close is reset only if the position is no longer Closing.
            if (CloseStage == MpCloseStage.Failed && (position == null || position.Status != MpPositionStatus.Closing)) CloseStage = MpCloseStage.None;
            Dictionary<string, string> record = CreateRecord(StringResources.bAg(), Snapshot);
            record[StringResources.BVc()] = (reason ?? StringResources.B()) + StringResources.GetCachedText202() + cleared + StringResources.GetCachedText203() + previous + StringResources.GetCachedText204();
            Journal.Record(record);
            RaiseChanged();
            return EntriesBlocked ? GateReason() : null;
        }


        /// <summary>D11.10: cancel working scale-ins and entries without touching protection.</summary>
        public int CancelEntryOrders(string reason)
        {
            Position2 position = Position;
            int cancelled = 0;
            Dictionary<string, string> record = CreateRecord(StringResources.bAR(), Snapshot);
            record[StringResources.BVc()] = reason;
            Journal.Record(record);
            if (position == null) { RaiseChanged(); return 0; }
            // Unlocked scales of this position are marked cancelled directly, and live
            // exposure-adding orders are cancelled at the broker.
            foreach (ScaleState scale in ScaleIns.states)
                if (scale.Account == position.Strategy && !scale.Locked) scale.State = MpScaleState.Cancelled;
            foreach (Order2 order in Orders.GetLive(position.Strategy))
            {
                if (!order.IncreasesExposure) continue;
                // Counts only cancels the order book accepts. Protective orders are left
                // untouched.
                if (Orders.Cancel(order)) cancelled++;
            }
            // The position is re-read, because the cancels may have changed or closed it.
            // Protection is then rechecked for the remaining quantity.
            if (Position != null && Position.TotalQty > 0) MaintainProtection(Position);
            RaiseChanged();
            return cancelled;
        }

        public void FlattenPosition(string reason, bool lockEntries)
        {
            Position2 position = Position;
            if (lockEntries) EntryLock = true;
            CloseStage = MpCloseStage.CancellingAdds;
            Dictionary<string, string> record = CreateRecord(lockEntries ? StringResources.GetCachedText206() : StringResources.GetCachedText205(), Snapshot);
            record[StringResources.BVc()] = reason;
            Journal.Record(record);
            // With no position, the flatten finishes at once as Done.
            if (position == null) { CloseStage = MpCloseStage.Done; RaiseChanged(); return; }
            foreach (ScaleState scale in ScaleIns.states)
                if (scale.Account == position.Strategy && !scale.Locked) scale.State = MpScaleState.Cancelled;
            foreach (Order2 order in Orders.GetLive(position.Strategy))
                if (order.IncreasesExposure) Orders.Cancel(order);
            // Cancel callbacks can clear or empty the position, so it is checked again. A position
            // with no quantity closes directly, without market orders.
            if (Position == null) { CloseStage = MpCloseStage.Done; }
            else if (position.TotalQty == 0) { ClosePosition(position, reason); return; }
            else
            {
                position.Status = MpPositionStatus.Closing;
                CloseStage = MpCloseStage.Flattening;
                if (position.Remark.Length == 0) position.Remark = StringResources.GetCachedText207();
                SubmitCloseOrders(position);
                // SubmitCloseOrders can move the stage to Failed through HandleCloseRejected. The
                // stage advances to WaitingFlat only if it is still Flattening.
                if (CloseStage == MpCloseStage.Flattening) CloseStage = MpCloseStage.WaitingFlat;
            }
            RaiseChanged();
        }

        /// <summary>
        /// D11.7: one market close per symbol for exactly the share not already covered by a
        /// working close. Protective orders stay untouched.
        /// </summary>
        private void SubmitCloseOrders(Position2 position)
        {
            foreach (string symbol in position.Symbols())
            {
                // Subtracts the quantity already being closed by live close orders. For example,
                // holding 5 with a close for 3 working submits 2, and holding 3 submits nothing.
                int quantity = position.QuantityFor(symbol), closing = 0;
                foreach (Order2 order in Orders.GetLive(position.Strategy))
                    if (order.Role == MpOrderRole.Close && order.Instrument == symbol) closing += order.Remaining;
                int remaining = quantity - closing;
                if (remaining <= 0) continue;
                Order2 close = new Order2
                {
                    ClientOrderId = Orders.MakeOrderTag(position.Strategy, MpOrderRole.Close),
                    Route = position.Strategy,
                    Role = MpOrderRole.Close,
                    Instrument = symbol,
                    Side = position.Sign > 0 ? MpSide.Sell : MpSide.Buy,
                    OrderType = MpOrderType.Market,
                    Quantity = remaining,
                    UpdatedAt = Now()
                };
                Orders.Submit(close);
                // A close rejected on submission is handled immediately, so a rejection is not
                // missed when no later state change arrives for it.
                if (close.State == MpOrderState.Rejected) HandleCloseRejected(position, close);
            }
        }

        private void HandleCloseRejected(Position2 position, Order2 order)
        {
            Messages.Add(StringResources.GetCachedText208() + order.Instrument + StringResources.Bs() + order.Comment);
            // Lifts the pause set by EmergencyExit, so MaintainProtection can place protection
            // again for the quantity still held.
            if (position.IsPaused) { position.IsPaused = false; if (position.Remark == StringResources.GetCachedText147()) position.Remark = StringResources.B(); }
            Dictionary<string, string> record = CreateRecord(StringResources.bml(), Exposure.EvaluatePosition(position));
            record[StringResources.BuW()] = order.ClientOrderId;
            record[StringResources.Buw()] = OrderStateText.StateLabel(order.State);
            record[StringResources.BVc()] = order.Comment;
            Journal.Record(record);
            // Another live close still works the exit, and the position stays Closing. With none
            // left and quantity held, it returns to Open, the close is marked Failed, and entries
            // are blocked unless another reason already blocks them.
            bool closing = false;
            foreach (Order2 other in Orders.GetLive(position.Strategy))
                if (other.Role == MpOrderRole.Close) closing = true;
            if (!closing && position.TotalQty > 0)
            {
                position.Status = MpPositionStatus.Open;
                CloseStage = MpCloseStage.Failed;
                if (BlockReason == null) BlockReason = StringResources.bCK();
            }
            if (position.TotalQty > 0) MaintainProtection(position);
        }

        private void ClosePosition(Position2 position, string reason)
        {
            Ledger.CountProtective(position.Strategy);
            // Cancels every order still live for the strategy, protective orders included, since
            // nothing remains to protect or close.
            foreach (Order2 order in Orders.GetLive(position.Strategy)) Orders.Cancel(order);
            position.Status = MpPositionStatus.Closed;
            position.LastFillAt = Now();
            if (position.Remark.Length == 0) position.Remark = reason ?? StringResources.B();
            foreach (ScaleState scale in ScaleIns.states) if (scale.Account == position.Strategy && !scale.Locked) scale.State = MpScaleState.Cancelled;
            Dictionary<string, string> record = CreateRecord(StringResources.aMp(), Exposure.EvaluatePosition(position));
            // Records MaxRisk, which ApplyExitFill sets to the last exit price, and Value, the
            // realized P&L net of commissions.
            record[StringResources.abZ()] = NumberFormat.FormatDecimal(position.MaxRisk);
            record[StringResources.aBe()] = position.Remark;
            record[StringResources.aBd()] = NumberFormat.FormatGeneral(position.Value);
            // Realized value divided by TargetPrice, the initial risk in money set at the first
            // entry fill; for example, 300 over 150 gives 2. Left blank when TargetPrice is NaN or
            // not positive.
            record[StringResources.aBD()] = !double.IsNaN(position.TargetPrice) && position.TargetPrice > 0 ? NumberFormat.FormatGeneral(position.Value / position.TargetPrice) : StringResources.B();
            Journal.Record(record);
            ClosedPositions.Add(position);
            Position = null;
            RiskMessage = null;
            unprotectedSince = DateTime.MinValue;
            // A close that went through a close stage ends as Done. A close with no stage leaves
            // it at None.
            if (CloseStage != MpCloseStage.None) CloseStage = MpCloseStage.Done;
            RaiseChanged();
        }

        #endregion

        #region Authority transitions

        public void SetEnabled(bool enabled)
        {
            // Disabling sets the disconnect reason and, if PauseOnDisconnect is set, also pauses.
            // Re-enabling clears only that reason and leaves IsPaused for ResumeEntries to clear.
            if (!enabled)
            {
                BlockReason = StringResources.aDA();
                if (PauseOnDisconnect) IsPaused = true;
            }
            else if (BlockReason == StringResources.aDA()) BlockReason = null;
            RaiseChanged();
        }

        /// <summary>
        /// The only public path that clears IsPaused, apart from LoadState. It changes no other
        /// gate.
        /// </summary>
        public void ResumeEntries()
        {
            IsPaused = false;
            Dictionary<string, string> record = CreateRecord(StringResources.aXu(), Snapshot);
            record[StringResources.BVc()] = StringResources.GetCachedText209();
            Journal.Record(record);
            RaiseChanged();
        }
        #endregion

        #region Bridge reconciliation

        public void Handle(OrderChange change)
        {
            // Tags every journal record made while applying the change, restoring the previous tag
            // even if applying throws.
            string previous = ContextTag;
            ContextTag = StringResources.GetCachedText210();
            try { ApplyChange(change); }
            finally { ContextTag = previous; }
        }

        private void ApplyChange(OrderChange change)
        {
            // Looks the order up by its client id first, then by the broker id carried in
            // change.Reason. An unknown order is ignored.
            Order2 order = Orders.FindById(change.OrderId) ?? Orders.FindByBrokerId(change.Reason);
            if (order == null) return;
            // The first broker id seen is stored in the order's Account, so later lookups by
            // broker id can match.
            if (order.Account.Length == 0 && !string.IsNullOrEmpty(change.Reason)) order.Account = change.Reason;
            MpOrderState previous = order.State;
            // Orders already in a terminal state are ignored, so a late or repeated report cannot
            // revive them.
            if (!OrderStateText.IsLive(previous)) return;
            if (!string.IsNullOrEmpty(change.Message)) order.Comment = change.Message;
            if (!string.IsNullOrEmpty(change.Message) && (change.NewState == MpOrderState.Rejected || change.EventKind == MpChangeEvent.Rejected))
            {
                string label = ValueFormatter.BuildLabel(order, change.Message, change.EventKind == MpChangeEvent.Rejected);
                RecordAction(label);
                Messages.Add(label);
                Dictionary<string, string> record = CreateRecord(StringResources.GetCachedText211(), Snapshot);
                record[StringResources.BuW()] = order.ClientOrderId;
                record[StringResources.Buw()] = change.EventKind == MpChangeEvent.Rejected ? StringResources.bmM() : OrderStateText.StateLabel(change.NewState);
                record[StringResources.BuJ()] = order.Instrument;
                record[StringResources.BVc()] = label + StringResources.GetCachedText212() + change.Message + (order.Strategy.Length > 0 ? StringResources.Bdo() + order.Strategy : StringResources.B());
                Journal.Record(record);
            }
            // A hidden order becomes visible once a live report with a message arrives for it.
            if (order.IsHidden && change.EventKind == MpChangeEvent.None && OrderStateText.IsLive(change.NewState) && !string.IsNullOrEmpty(change.Message)) order.IsHidden = false;
            // A change carrying an event answers a pending amend or cancel. It is handled
            // separately and does not overwrite State directly.
            if (change.EventKind != MpChangeEvent.None) { ApplyChangeEvent(order, change); RaiseChanged(); return; }
            order.State = change.NewState;
            // A stop reaching Working ends the run of failed placements, so Revision goes back to
            // zero.
            if (change.NewState == MpOrderState.Working && order.Role == MpOrderRole.Stop && Position != null && Position.Strategy == order.Route) Position.Revision = 0;
            // Tells the ledger that an order which is no longer live has left its strategy.
            if (!order.Live && order.Strategy.Length > 0) Ledger.MarkDead(order.Strategy);
            // Ended orders go to HandleOrderEnded. A protective order becoming Working re-runs
            // protection, unless this happens inside MaintainProtection's own loop.
            if (change.NewState == MpOrderState.Rejected || change.NewState == MpOrderState.Cancelled) HandleOrderEnded(order, change.NewState);
            else if (change.NewState == MpOrderState.Working && order.Protective && Position != null && Position.Strategy == order.Route && Position.TotalQty > 0 && !ensuringProtection) MaintainProtection(Position);
            RaiseChanged();
        }

        private void ApplyChangeEvent(Order2 order, OrderChange change)
        {
            Position2 position = Position;
            // Any answer ends the confirmation wait, whether or not the order was still marked as
            // awaiting.
            pendingConfirmations.Remove(order.ClientOrderId);
            // Only orders marked as awaiting a change are processed; a stray answer changes
            // nothing more.
            if (!order.IsConfirmed) return;
            order.IsConfirmed = false;
            if (OrderStateText.IsLive(change.NewState)) order.State = change.NewState;
            // Records whether a cancel had been requested before the flag is cleared.
            bool cancelRequested = order.IsCancelRequested;
            order.IsCancelRequested = false;
            if (order.Role == MpOrderRole.Entry) ResolveEntryMove(order, change.EventKind == MpChangeEvent.Ack, double.NaN);
            // On acceptance, the confirmed quantities take the requested values and GroupId
            // resets. An accepted cancel re-runs protection for the open position.
            if (change.EventKind == MpChangeEvent.Ack)
            {
                order.ConfirmQuantities();
                order.GroupId = 0;
                if (cancelRequested && position != null && position.Strategy == order.Route && position.TotalQty > 0) MaintainProtection(position);
                return;
            }
            // On refusal, GroupId increases and the order returns to its last confirmed quantity,
            // limit and stop.
            order.GroupId++;
            double requestedStop = order.StopPrice, requestedLimit = order.LimitPrice;
            int requestedQuantity = order.Quantity;
            order.Quantity = order.ConfirmedQuantity;
            order.LimitPrice = order.ConfirmedLimitPrice;
            order.StopPrice = order.ConfirmedStopPrice;
            Messages.Add(StringResources.GetCachedText213() + order.ClientOrderId + StringResources.Bs() + order.Comment);
            // Nothing is journaled for orders that belong to no current position.
            if (position == null || position.Strategy != order.Route) return;
            Dictionary<string, string> record = CreateRecord(StringResources.bmM(), Exposure.EvaluatePosition(position));
            record[StringResources.BuW()] = order.ClientOrderId;
            record[StringResources.Buw()] = OrderStateText.StateLabel(order.State);
            record[StringResources.BVc()] = StringResources.GetCachedText214() + requestedQuantity + StringResources.aWm() + NumberFormat.FormatDecimal(requestedStop) + StringResources.GetCachedText215() + NumberFormat.FormatDecimal(requestedLimit) + StringResources.GetCachedText216() + order.Quantity + StringResources.aWm() + NumberFormat.FormatDecimal(order.StopPrice) + StringResources.GetCachedText215() + NumberFormat.FormatDecimal(order.LimitPrice) + StringResources.a() + order.Comment;
            // A refused stop change leaves the broker's stop in force, so the position's stop
            // level is set back to match it; a refused target does the same for the target.
            if (order.Role == MpOrderRole.Stop && !double.IsNaN(order.StopPrice) && Math.Abs(order.StopPrice - position.LastPrice) > 1e-9)
            {
                record[StringResources.BVc()] += StringResources.GetCachedText217() + NumberFormat.FormatDecimal(position.LastPrice) + StringResources.bV() + NumberFormat.FormatDecimal(order.StopPrice);
                position.LastPrice = order.StopPrice;
            }
            if (order.Role == MpOrderRole.Target && !double.IsNaN(order.LimitPrice) && Math.Abs(order.LimitPrice - position.StopPrice) > 1e-9) position.StopPrice = order.LimitPrice;
            Journal.Record(record);
            // Protection is re-run so the ledger can try again from the reverted state.
            if (position.TotalQty > 0) MaintainProtection(position);
        }

        private void HandleOrderEnded(Order2 order, MpOrderState state)
        {
            Position2 position = Position;
            pendingConfirmations.Remove(order.ClientOrderId);
            if (order.Role == MpOrderRole.ScaleIn)
            {
                ScaleState scale = ScaleIns.FindByOrderId(order.ClientOrderId);
                // A cancel confirming a reserved kind change resubmits the scale instead of ending
                // it.
                if (scale != null && scale.ReservesRisk && scale.Reserved && scale.OrderId == order.ClientOrderId && state == MpOrderState.Cancelled) { ResubmitScale(scale, order); return; }
                // An event for an order that is no longer the scale's current OrderId belongs to a
                // superseded revision and must not change the scale.
                if (scale != null && scale.OrderId != order.ClientOrderId) return; // superseded parent
                if (scale != null) scale.Reserved = false;
                if (scale != null && scale.ReservesRisk)
                {
                    // A scale with any fills ends as Consumed. Without fills it ends as Rejected
                    // or Cancelled, following the order's state.
                    scale.State = scale.FilledQty > 0 ? MpScaleState.Consumed : (state == MpOrderState.Rejected ? MpScaleState.Rejected : MpScaleState.Cancelled);
                    RecordScale(state == MpOrderState.Rejected ? StringResources.GetCachedText196() : StringResources.GetCachedText218(), scale, order);
                }
                // Generation is recomputed from the scale-ins still live for the strategy.
                if (position != null && scale != null && scale.State == MpScaleState.Consumed) position.Generation = ScaleIns.CountLive(position.Strategy);
                return;
            }
            if (order.Role == MpOrderRole.Entry && position != null && position.Strategy == order.Route)
            {
                // An entry that ended with no fills abandons the position, which lets a new entry
                // through.
                if (position.TotalQty == 0)
                {
                    Dictionary<string, string> record = CreateRecord(state == MpOrderState.Rejected ? StringResources.GetCachedText220() : StringResources.GetCachedText219(), Snapshot);
                    record[StringResources.BuW()] = order.ClientOrderId;
                    record[StringResources.Buw()] = OrderStateText.StateLabel(state);
                    Journal.Record(record);
                    AbandonEmptyPosition(OrderStateText.StateLabel(state));
                    return;
                }
                // An entry that ended after a partial fill leaves the filled quantity open and
                // protected.
                if (position.Status == MpPositionStatus.Opening) position.Status = MpPositionStatus.Open;
                MaintainProtection(position);
                return;
            }
            // Orders of other or flat positions need no further handling.
            if (position == null || position.Strategy != order.Route || position.TotalQty <= 0) return;
            // A rejected protective order blocks entries with the rejected-protection reason,
            // which ClearEntryBlock recognises.
            if (order.Protective && state == MpOrderState.Rejected)
            {
                Messages.Add(StringResources.GetCachedText221() + order.ClientOrderId + StringResources.Bs() + order.Comment);
                BlockReason = StringResources.bCj();
                Dictionary<string, string> record = CreateRecord(StringResources.bmN(), Exposure.EvaluatePosition(position));
                record[StringResources.BuW()] = order.ClientOrderId;
                record[StringResources.Buw()] = OrderStateText.StateLabel(state);
                record[StringResources.BVc()] = order.Comment;
                Journal.Record(record);
                // A rejected stop with no coverage triggers an emergency exit when the rejection
                // comment looks target-like, or when the bracket level has passed the rejected
                // stop (or the position's stop if the order had none).
                if (order.Role == MpOrderRole.Stop && !Ledger.HasStopCoverage(position) && (ValueFormatter.IsTargetLike(order.Comment) || IsBracketHit(position.Sign, double.IsNaN(order.StopPrice) ? position.LastPrice : order.StopPrice, double.NaN)) && EmergencyExit(position, StringResources.GetCachedText222() + NumberFormat.FormatDecimal(order.StopPrice) + StringResources.LP() + order.Comment)) return;
                // Each rejected stop counts toward MaxRetries, and exceeding it hands the position
                // to HandleUnprotected.
                if (order.Role == MpOrderRole.Stop)
                {
                    position.Revision++;
                    if (position.Revision > MaxRetries) { HandleUnprotected(position, StringResources.GetCachedText141() + position.Revision + StringResources.GetCachedText142()); return; }
                }
                MaintainProtection(position);
            }
            else if (order.Protective && state == MpOrderState.Cancelled) MaintainProtection(position);
            else if (order.Role == MpOrderRole.Close && state == MpOrderState.Rejected) HandleCloseRejected(position, order);
        }
        #endregion

        #region Execution reconciliation

        public void Process(Execution2 execution)
        {
            string previous = ContextTag;
            ContextTag = StringResources.GetCachedText210();
            try { ApplyExecution(execution); }
            finally { ContextTag = previous; }
        }

        private void ApplyExecution(Execution2 execution)
        {
            // Drops a repeat of an execution already applied, keyed by its Venue. An empty key is
            // not de-duplicated.
            if (!string.IsNullOrEmpty(execution.Venue))
            {
                if (seenExecutions.Contains(execution.Venue)) return;
                seenExecutions.Add(execution.Venue);
            }
            // Looks the order up by client id using ExecutionId, then by broker id using OrderId.
            Order2 order = Orders.FindById(execution.ExecutionId) ?? Orders.FindByBrokerId(execution.OrderId);
            if (order == null || execution.Quantity <= 0) return;
            // Fills beyond the order's remaining quantity are clamped, so FilledQuantity never
            // exceeds Quantity.
            int quantity = Math.Min(execution.Quantity, order.Remaining);
            if (quantity <= 0) return;
            // Volume-weighted average fill. For example, 2 filled at 100 plus 1 at 103 gives (200
            // + 103) / 3 = 101.
            order.AverageFill = order.FilledQuantity == 0 || double.IsNaN(order.AverageFill) ? execution.Price : (order.AverageFill * order.FilledQuantity + execution.Price * quantity) / (order.FilledQuantity + quantity);
            order.FilledQuantity += quantity;
            order.State = order.FilledQuantity >= order.Quantity ? MpOrderState.Filled : MpOrderState.Partial;
            if (order.State == MpOrderState.Filled && order.Strategy.Length > 0) Ledger.MarkDead(order.Strategy);
            // A full fill ends any pending change, so the order is no longer awaiting confirmation
            // or counted by the timeout.
            if (order.IsConfirmed && order.State == MpOrderState.Filled) { order.IsConfirmed = false; order.IsCancelRequested = false; pendingConfirmations.Remove(order.ClientOrderId); }
            Position2 position = Position;
            // A fill for an order with no matching position goes to the unmatched adjustments,
            // which blocks entries. A fill that added exposure also raises a message.
            if (position == null || position.Strategy != order.Route)
            {
                if (!order.IncreasesExposure) RecordOrphanFill(order, quantity, StringResources.GetCachedText223());
                else { Messages.Add(StringResources.GetCachedText224() + order.ClientOrderId); RecordOrphanFill(order, quantity, StringResources.GetCachedText225()); }
                RaiseChanged();
                return;
            }
            if (order.IncreasesExposure) ApplyEntryFill(position, order, quantity, execution);
            else ApplyExitFill(position, order, quantity, execution);
            RaiseChanged();
        }

        private void ApplyEntryFill(Position2 position, Order2 order, int quantity, Execution2 execution)
        {
            // An entry fill settles a pending move by its fill price, before the lot records the
            // price.
            if (order.Role == MpOrderRole.Entry && pendingMove != null) ResolveEntryMove(order, false, execution.Price);
            // Each order gets one lot, found by the order's client id, so partial fills accumulate
            // into the same lot.
            PositionLot lot = position.FindLot(order.ClientOrderId);
            ContractSpec contract = Orders.ResolveLeg(order.Instrument) ?? ContractSpec.CreateStandard();
            if (lot == null)
            {
                lot = new PositionLot
                {
                    Strategy = position.Strategy + StringResources.BKg() + (position.Lots.Count + 1).ToString(CultureInfo.InvariantCulture),
                    Portfolio = position.Strategy,
                    Instrument = position.Instrument,
                    Venue = order.Role == MpOrderRole.ScaleIn ? StringResources.BtZ() : StringResources.amf(),
                    Label = order.Venue,
                    LotId = order.ClientOrderId,
                    Symbol = order.Instrument,
                    PointValue = contract.PointValue,
                    TickSize = contract.TickSize,
                    StartQuantity = order.Quantity,
                    OriginalPrice = order.LastFillPrice,
                    OpenedAt = execution.Time
                };
                position.Lots.Add(lot);
            }
            // Volume-weighted entry price of the lot. For example, 1 at 100 plus 1 at 102 gives
            // 101.
            lot.EntryPrice = lot.InitialQuantity == 0 || double.IsNaN(lot.EntryPrice) ? execution.Price : (lot.EntryPrice * lot.InitialQuantity + execution.Price * quantity) / (lot.InitialQuantity + quantity);
            lot.InitialQuantity += quantity;
            lot.Quantity += quantity;
            // Commission is accumulated into the lot's PendingRisk.
            lot.PendingRisk += execution.Commission;
            lot.Sequence++;
            lot.ClosedAt = execution.Time;
            // A lot with no intended price takes the market price, or else the fill price, as the
            // reference for the slippage figure recorded below.
            if (double.IsNaN(lot.OriginalPrice)) lot.OriginalPrice = !double.IsNaN(LastPrice) ? LastPrice : execution.Price;
            if (order.Role == MpOrderRole.Entry)
            {
                // Only the first entry fill sets the average price and the per-contract risk, the
                // distance from that fill to InitialPrice, the stop at entry.
                if (double.IsNaN(position.AveragePrice))
                {
                    position.AveragePrice = execution.Price;
                    position.RiskPerContract = Math.Abs(execution.Price - position.InitialPrice);
                }
                // TargetPrice holds the initial risk in money. For example, risk 2, point value 50
                // and 2 filled give 200.
                position.TargetPrice = position.RiskPerContract * contract.PointValue * order.FilledQuantity;
                if (position.Status == MpPositionStatus.Opening) position.Status = MpPositionStatus.Open;
            }
            ScaleState scale = order.Role == MpOrderRole.ScaleIn ? ScaleIns.FindByOrderId(order.ClientOrderId) : null;
            if (scale != null)
            {
                // For the current revision, the scale's fill count is the fills carried from
                // earlier revisions (Priority) plus this order's fills. Fills on a superseded
                // order add to both counts.
                if (scale.OrderId == order.ClientOrderId) scale.FilledQty = scale.Priority + order.FilledQuantity;   // latest revision
                else { scale.FilledQty += quantity; scale.Priority += quantity; }                                    // superseded parent partial
                scale.LimitPrice = order.AverageFill;
                scale.Detail = lot.Strategy;
                scale.State = scale.FilledQty >= scale.Quantity ? MpScaleState.Filled : MpScaleState.Partial;
                if (scale.State == MpScaleState.Filled) scale.Reserved = false;
            }
            // If a fill lands with no stop coverage and at or beyond the stop, as seen by bracket
            // or fill price, the position is exited. Otherwise protection is extended to the new
            // quantity.
            if (position.Status != MpPositionStatus.Closing && !Ledger.HasStopCoverage(position) && IsBracketHit(position.Sign, position.LastPrice, execution.Price))
                EmergencyExit(position, StringResources.GetCachedText226() + NumberFormat.FormatDecimal(execution.Price) + StringResources.a() + DescribeBracket(position.Sign) + StringResources.MQ() + NumberFormat.FormatDecimal(position.LastPrice));
            else MaintainProtection(position);
            ScenarioOutcome outcome = Exposure.EvaluatePosition(position);
            // A worst-case shortfall above capital sets RiskMessage, which gates further scale-ins
            // until the position closes.
            if (outcome.IsValid && outcome.Shortfall > Exposure.Capital + 1e-9)
            {
                RiskMessage = StringResources.CNT() + NumberFormat.FormatRounded(outcome.Shortfall) + StringResources.GetCachedText228() + NumberFormat.FormatRounded(Exposure.Capital) + StringResources.GetCachedText229();
                Messages.Add(StringResources.GetCachedText230() + NumberFormat.FormatRounded(outcome.Shortfall) + StringResources.apl() + NumberFormat.FormatRounded(Exposure.Capital));
                Dictionary<string, string> warning = CreateRecord(StringResources.bmo(), outcome);
                warning[StringResources.BuW()] = order.ClientOrderId;
                Journal.Record(warning);
            }
            // A fully filled scale becomes Consumed, and the count of live scale-ins is
            // recomputed.
            if (scale != null && scale.State == MpScaleState.Filled)
            {
                scale.State = MpScaleState.Consumed;
                position.Generation = ScaleIns.CountLive(position.Strategy);
            }
            Dictionary<string, string> record = CreateRecord(order.Role == MpOrderRole.ScaleIn ? StringResources.GetCachedText232() : StringResources.GetCachedText231(), Snapshot);
            record[StringResources.ajz()] = lot.Strategy;
            record[StringResources.BuW()] = order.ClientOrderId;
            record[StringResources.Buw()] = OrderStateText.StateLabel(order.State);
            record[StringResources.BuX()] = order.FilledQuantity.ToString(CultureInfo.InvariantCulture);
            record[StringResources.Bul()] = NumberFormat.FormatDecimal(execution.Price);
            // Slippage against the intended price, in money, signed so that a positive value
            // favours the position.
            record[StringResources.BVb()] = NumberFormat.FormatGeneral((execution.Price - lot.OriginalPrice) * position.Sign * lot.PointValue * quantity);
            record[StringResources.BVC()] = NumberFormat.FormatGeneral(execution.Commission);
            record[StringResources.aau()] = StringResources.NH();
            record[StringResources.BuJ()] = order.Instrument;
            record[StringResources.aBA()] = quantity.ToString(CultureInfo.InvariantCulture);
            if (scale != null)
            {
                AddScaleFields(record, scale);
                record[StringResources.BuV()] = StringResources.NH();
                record[StringResources.Bur()] = NumberFormat.FormatDecimal(position.SyntheticAvg);
            }
            Journal.Record(record);
            // A fill arriving while the position is already closing is closed as well.
            // SubmitCloseOrders adds only the newly uncovered quantity.
            if (position.Status == MpPositionStatus.Closing && CloseStage == MpCloseStage.WaitingFlat) SubmitCloseOrders(position);
        }

        private void ApplyExitFill(Position2 position, Order2 order, int quantity, Execution2 execution)
        {
            // An exit cannot close more than the symbol holds. The excess is recorded as an
            // unmatched fill; for example, holding 2 with a fill of 3 records 1.
            int held = position.QuantityFor(order.Instrument);
            if (quantity > held)
            {
                RecordOrphanFill(order, quantity - held, StringResources.GetCachedText233() + quantity + StringResources.apl() + held + StringResources.aN());
                quantity = held;
            }
            if (quantity <= 0) return;
            // Reduces lots in order and books the P&L of this exit, net of commission, into Value.
            double booked = ReduceLots(position, order.Instrument, quantity, execution.Price);
            position.Value += booked - execution.Commission;
            // MaxRisk stores the price of the last exit fill.
            position.MaxRisk = execution.Price;
            // Stop and target fills always set the remark. A close fill keeps an existing remark,
            // such as the one set by an emergency exit.
            if (position.Remark.Length == 0 || order.Role != MpOrderRole.Close) position.Remark = order.Role == MpOrderRole.Stop ? StringResources.Pw() : (order.Role == MpOrderRole.Target ? StringResources.ath() : StringResources.GetCachedText207());
            Dictionary<string, string> record = CreateRecord(StringResources.GetCachedText234(), Snapshot);
            record[StringResources.BuW()] = order.ClientOrderId;
            record[StringResources.Buw()] = OrderStateText.StateLabel(order.State);
            record[StringResources.BuX()] = quantity.ToString(CultureInfo.InvariantCulture);
            record[StringResources.Bul()] = NumberFormat.FormatDecimal(execution.Price);
            record[StringResources.BVC()] = NumberFormat.FormatGeneral(execution.Commission);
            record[StringResources.BuJ()] = order.Instrument;
            Journal.Record(record);
            // When no quantity remains, the position closes; otherwise protection is resized to
            // what is left.
            if (position.TotalQty == 0) ClosePosition(position, position.Remark);
            else MaintainProtection(position);
        }

        private void RecordOrphanFill(Order2 order, int quantity, string reason)
        {
            // Buys add units and sells subtract them. For example, a buy of 2 followed by a sell
            // of 2 nets to zero and removes the entry.
            int units = (order.Side == MpSide.Buy ? 1 : -1) * quantity;
            PriceLevel level = null;
            foreach (PriceLevel existing in PendingAdjustments) if (existing.Tag == order.Instrument) level = existing;
            if (level == null)
            {
                level = new PriceLevel { Tag = order.Instrument };
                PendingAdjustments.Add(level);
            }
            level.Units += units;
            if (level.Units == 0) PendingAdjustments.Remove(level);
            // Blocks entries with a reason naming the instrument, even when the net has just
            // returned to zero.
            BlockReason = StringResources.GetCachedText235() + order.Instrument;
            EntryLock = true;
            Messages.Add(StringResources.GetCachedText236() + order.Instrument + StringResources.Bs() + (units > 0 ? StringResources.HK() : StringResources.B()) + units + StringResources.a() + reason + StringResources.a() + order.ClientOrderId);
            Dictionary<string, string> record = CreateRecord(StringResources.bmp(), Snapshot);
            record[StringResources.BuW()] = order.ClientOrderId;
            record[StringResources.BuJ()] = order.Instrument;
            record[StringResources.BuX()] = quantity.ToString(CultureInfo.InvariantCulture);
            record[StringResources.BVc()] = reason;
            Journal.Record(record);
        }

        /// <summary>S28.6: clear the recorded unmatched fills.</summary>
        public void ClearPendingAdjustments(string reason)
        {
            // Clears the recorded adjustments but leaves BlockReason and EntryLock, which
            // ClearEntryBlock handles.
            PendingAdjustments.Clear();
            Dictionary<string, string> record = CreateRecord(StringResources.GetCachedText237(), Snapshot);
            record[StringResources.BVc()] = reason;
            Journal.Record(record);
            RaiseChanged();
        }

        public void CheckTimeouts(DateTime now)
        {
            Position2 position = Position;
            if (position == null) return;
            // Iterates over copies of the collections, because cancels and removals inside the
            // loops can change them.
            foreach (ScaleState scale in new List<ScaleState>(ScaleIns.states))
            {
                // A risk-reserving scale of this position whose deadline has passed has its live
                // order cancelled. The cancel callback then settles the scale.
                if (scale.Account != position.Strategy || !scale.ReservesRisk || now <= scale.Deadline) continue;
                Order2 order = Orders.FindById(scale.OrderId);
                if (order == null || !order.Live) continue;
                Messages.Add(StringResources.GetCachedText238() + scale.Key);
                Orders.Cancel(order);
            }
            bool reverted = false;
            foreach (KeyValuePair<string, DateTime> pending in new List<KeyValuePair<string, DateTime>>(pendingConfirmations))
            {
                // Confirmations still within ProtectionTimeout are left waiting.
                if (now - pending.Value <= ProtectionTimeout) continue;
                Messages.Add(StringResources.GetCachedText239() + pending.Key);
                pendingConfirmations.Remove(pending.Key);
                Order2 order = Orders.FindById(pending.Key);
                Dictionary<string, string> record = CreateRecord(StringResources.bmr(), Snapshot);
                record[StringResources.BuW()] = pending.Key;
                record[StringResources.BVc()] = StringResources.GetCachedText240() + ProtectionTimeout.TotalSeconds.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.GetCachedText241();
                Journal.Record(record);
                // A timed-out protective order of this position is reverted to its confirmed
                // values, as if the change had been refused, and protection is re-run once after
                // the loop.
                if (order != null && order.Live && order.IsConfirmed && order.Protective && order.Route == position.Strategy)
                {
                    order.IsConfirmed = false;
                    order.IsCancelRequested = false;
                    order.GroupId++;
                    order.Quantity = order.ConfirmedQuantity;
                    order.LimitPrice = order.ConfirmedLimitPrice;
                    order.StopPrice = order.ConfirmedStopPrice;
                    reverted = true;
                }
            }
            if (reverted && position.TotalQty > 0) MaintainProtection(position);
            // The exposure and stall checks apply only while the position holds quantity and is
            // not closing.
            if (position.TotalQty > 0 && position.Status != MpPositionStatus.Closing)
            {
                bool covered = Ledger.HasStopCoverage(position);
                if (covered) unprotectedSince = DateTime.MinValue;
                else if (ExposureTimeout > TimeSpan.Zero)
                {
                    // The first uncovered check starts the timer and tries to restore protection.
                    // HandleUnprotected runs only once ExposureTimeout has passed with no
                    // coverage.
                    if (unprotectedSince == DateTime.MinValue)
                    {
                        unprotectedSince = now;
                        MaintainProtection(position);
                    }
                    else if (now - unprotectedSince > ExposureTimeout) HandleUnprotected(position, StringResources.GetCachedText242() + ExposureTimeout.TotalSeconds.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.Tu());
                }
                // Stops and targets outside the Working state are timed from their last update, or
                // from now if that update is missing or in the future.
                if (StaleOrderTimeout > TimeSpan.Zero)
                {
                    foreach (Order2 stop in Orders.GetLive(position.Strategy))
                    {
                        if (stop.Role == MpOrderRole.Stop)
                        {
                            if (stop.State == MpOrderState.Working) stalledSince.Remove(stop.ClientOrderId);
                            else
                            {
                                DateTime since;
                                if (!stalledSince.TryGetValue(stop.ClientOrderId, out since))
                                {
                                    since = stop.UpdatedAt != DateTime.MinValue && stop.UpdatedAt <= now ? stop.UpdatedAt : now;
                                    stalledSince[stop.ClientOrderId] = since;
                                }
                                // A stop stalled longer than StaleOrderTimeout blocks entries with
                                // the stale-stop reason, provided no other reason is already
                                // blocking.
                                if (now - since > StaleOrderTimeout && BlockReason == null)
                                {
                                    BlockReason = StringResources.BvQ();
                                    Messages.Add(StringResources.GetCachedText243() + stop.ClientOrderId);
                                    Dictionary<string, string> stale = CreateRecord(StringResources.bms(), Snapshot);
                                    stale[StringResources.BuW()] = stop.ClientOrderId;
                                    Journal.Record(stale);
                                }
                                // At three times the timeout, the stop counts as unprotected
                                // exposure, and the loop ends so it is handled once per call.
                                if (now - since > TimeSpan.FromTicks(StaleOrderTimeout.Ticks * 3) && position.Status != MpPositionStatus.Closing)
                                {
                                    HandleUnprotected(position, StringResources.GetCachedText244());
                                    break;
                                }
                            }
                        }
                    }
                    // S28.13: a stalled target is re-submitted once.
                    foreach (Order2 target in Orders.GetLive(position.Strategy))
                    {
                        if (target.Role != MpOrderRole.Target || target.IsHidden) continue;
                        if (target.State == MpOrderState.Working) stalledSince.Remove(target.ClientOrderId);
                        else
                        {
                            DateTime since;
                            if (!stalledSince.TryGetValue(target.ClientOrderId, out since))
                            {
                                since = target.UpdatedAt != DateTime.MinValue && target.UpdatedAt <= now ? target.UpdatedAt : now;
                                stalledSince[target.ClientOrderId] = since;
                            }
                            // Each target is re-submitted at most once, only after the timeout and
                            // only while the position is not closing.
                            if (now - since <= StaleOrderTimeout || resubmittedTargets.Contains(target.ClientOrderId) || position.Status == MpPositionStatus.Closing) continue;
                            resubmittedTargets.Add(target.ClientOrderId);
                            Messages.Add(StringResources.GetCachedText245() + target.ClientOrderId);
                            Dictionary<string, string> stale = CreateRecord(StringResources.GetCachedText246(), Snapshot);
                            stale[StringResources.BuW()] = target.ClientOrderId;
                            stale[StringResources.BVc()] = StringResources.GetCachedText247() + StaleOrderTimeout.TotalSeconds.ToString(StringResources.BR(), CultureInfo.InvariantCulture) + StringResources.GetCachedText248();
                            Journal.Record(stale);
                            // The stalled target's group is marked dead in the ledger, and
                            // MaintainProtection then places a replacement; only one target is
                            // handled per call.
                            if (target.Strategy.Length > 0) Ledger.MarkDead(target.Strategy);
                            MaintainProtection(position);
                            break;
                        }
                    }
                }
            }
            // The stale-stop block lifts by itself once confirmed Working stops cover the position
            // again.
            if (BlockReason == StringResources.BvQ() && IsStopCovered(position)) BlockReason = null;
            RaiseChanged();
        }

        /// <summary>Exit settlement across the symbol's lots in order; returns booked realized P&L.</summary>
        public static double ReduceLots(Position2 position, string symbol, int quantity, double price)
        {
            // Settles the exit against the symbol's lots in list order, first in, first out.
            double booked = 0;
            foreach (PositionLot lot in position.Lots)
            {
                if (quantity <= 0) break;
                // Lots of other symbols and lots already closed are skipped.
                if (lot.Symbol != symbol || lot.Quantity <= 0) continue;
                int taken = Math.Min(quantity, lot.Quantity);
                // Example for a long with point value 50, lots of 2 at 100 and 3 at 101, exiting 4
                // at 102: the first lot books 2 × 50 × 2 = 200, the second 1 × 50 × 2 = 100, for
                // 300 in total, leaving 1 in the second lot.
                if (!double.IsNaN(price))
                {
                    double pnl = (price - lot.EntryPrice) * position.Sign * lot.PointValue * taken;
                    booked += pnl;
                    lot.MaxLoss += pnl;
                }
                // With a NaN price the quantity is still reduced, but no P&L is booked.
                // PendingQuantity accumulates the closed amount.
                lot.Quantity -= taken;
                lot.PendingQuantity += taken;
                quantity -= taken;
            }
            return booked;
        }
        #endregion

        #region Persistence and admin
        /// <summary>
        /// Appends the sequence and recent-id lines to the position and scale text, so LoadState
        /// can restore both from one string.
        /// </summary>
        public string ExportState()
        {
            return PositionCodec.Serialize(Position, ScaleIns.states) + ExportSequences();
        }

        private string ExportSequences()
        {
            StringBuilder text = new StringBuilder();
            CultureInfo culture = CultureInfo.InvariantCulture;
            // One tab-separated line of session, position sequence, order sequence and grouping
            // sequence. Tabs in the session id are replaced, so the fields still split correctly.
            text.Append(StringResources.GetCachedText249()).Append(SessionId.Replace('\t', ' ')).Append('\t').Append(positionSequence.ToString(culture)).Append('\t').Append(Orders.Seq.ToString(culture)).Append('\t').Append(Ledger.OcoSeq.ToString(culture)).Append('\n');
            // Recent ids of one kind, then the other, each capped at MaxReportRows.
            foreach (string id in Ledger.TakeRecentIds(MaxReportRows, false)) text.Append(StringResources.GetCachedText250()).Append(id.Replace('\t', ' ')).Append('\n');
            foreach (string id in Ledger.TakeRecentIds(MaxReportRows, true)) text.Append(StringResources.GetCachedText251()).Append(id.Replace('\t', ' ')).Append('\n');
            return text.ToString();
        }

        /// <summary>
        /// Returns how many id lines were restored. Sequence lines are applied but not counted.
        /// </summary>
        public int LoadStateLines(string text)
        {
            int restored = 0;
            if (string.IsNullOrEmpty(text)) return 0;
            foreach (string rawLine in text.Split('\n'))
            {
                // Ignores carriage returns and padding, so text with Windows line endings loads
                // the same way.
                string line = rawLine.Trim('\r', ' ');
                if (line.Length == 0) continue;
                string[] fields = line.Split('\t');
                // Both id line kinds mark the id live, and one kind then also marks it dead.
                if ((fields[0] == StringResources.GetCachedText252() || fields[0] == StringResources.GetCachedText253()) && fields.Length >= 2 && fields[1].Length > 0)
                {
                    Ledger.MarkLive(fields[1]);
                    if (fields[0] == StringResources.GetCachedText253()) Ledger.MarkDead(fields[1]);
                    restored++;
                }
                else if (fields[0] == StringResources.GetCachedText254() && fields.Length >= 5 && fields[1] == SessionId)
                {
                    int savedPositionSequence;
                    // Sequences are only raised, never lowered, so ids issued in this session are
                    // not reused.
                    if (int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out savedPositionSequence) && savedPositionSequence > positionSequence) positionSequence = savedPositionSequence;
                    int savedOrderSequence;
                    if (int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out savedOrderSequence)) Orders.AdvanceSequence(savedOrderSequence);
                    int savedOcoSequence;
                    if (int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out savedOcoSequence)) Ledger.RaiseSequenceTo(savedOcoSequence);
                }
            }
            return restored;
        }

        public OrderRequestState LoadState(Overlays.OrderBook book, string text)
        {
            // Id and sequence lines are applied before the order book is rebuilt, so restored
            // orders see them.
            LoadStateLines(text);
            OrderRequestState state = StateStore.Evaluate(book, text);
            // Replaces the order book and confirmation waits with the evaluated state's working
            // orders.
            Orders.Clear();
            pendingConfirmations.Clear();
            foreach (Order2 order in state.WorkingOrders)
            {
                Orders.Add(order);
                if (order.Strategy.Length > 0)
                {
                    Ledger.MarkLive(order.Strategy);
                    if (!order.Live) Ledger.MarkDead(order.Strategy);
                }
            }
            Orders.AdvanceSequence(state.Attempts);
            ScaleIns.states.Clear();
            ScaleIns.states.AddRange(state.Fills);
            // Orders the evaluation marked for cancelling are cancelled once they are back in the
            // book.
            foreach (Order2 order in state.CancelledOrders) Orders.Cancel(order);
            // Restores a position that is not closed. Otherwise every live order is cancelled and
            // the account is left flat.
            if (state.Request != null && state.Request.Status != MpPositionStatus.Closed)
            {
                Position = state.Request;
                // Raises positionSequence from the number after the last '-' of the restored
                // Strategy id, so the next entry gets a new id.
                string[] parts = Position.Strategy.Split('-');
                int sequence;
                if (parts.Length > 0 && int.TryParse(parts[parts.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out sequence) && sequence > positionSequence) positionSequence = sequence;
                // A blocked restore locks entries and waits for the position to go flat.
                if (state.IsBlocked)
                {
                    EntryLock = true;
                    CloseStage = MpCloseStage.WaitingFlat;
                }
                // Restored quantity gets protection at once. Any ledger alerts, and a note when
                // stops are still missing, are added to the state's symbol list.
                if (Position.TotalQty > 0)
                {
                    MaintainProtection(Position);
                    foreach (ScaleNote note in Ledger.Alerts) state.Symbols.Add(note.Message + StringResources.Bs() + note.Detail);
                    // D15.12: a restarted account comes back orderless.
                    if (!Ledger.HasStopCoverage(Position)) state.Symbols.Add(StringResources.GetCachedText255());
                }
            }
            else
            {
                foreach (Order2 order in Orders.GetLive(null)) Orders.Cancel(order);
                Position = null;
            }
            // A reload clears the pause. Complete state blocks entries with a reason listing the
            // symbols; otherwise only a leftover disconnect reason is cleared.
            IsPaused = false;
            if (state.IsComplete) BlockReason = StringResources.GetCachedText256() + string.Join(StringResources.Bt(), state.Symbols.ToArray()) + StringResources.aN();
            else if (BlockReason == StringResources.aDA()) BlockReason = null;
            // A restored position still without stop coverage goes to HandleUnprotected, which
            // under the Immediate policy closes it.
            if (Position != null && Position.TotalQty > 0 && Position.Status != MpPositionStatus.Closing && !Ledger.HasStopCoverage(Position)) HandleUnprotected(Position, StringResources.GetCachedText257());
            Dictionary<string, string> record = CreateRecord(StringResources.aXu(), Snapshot);
            record[StringResources.BVc()] = string.Join(StringResources.a(), state.Symbols.ToArray());
            Journal.Record(record);
            RaiseChanged();
            return state;
        }

        #endregion

        #region Diagnostics

        /// <summary>
        /// Builds a journal record with the trade mode, the current position's fields, and the
        /// outcome's figures when the outcome is valid.
        /// </summary>
        public Dictionary<string, string> CreateRecord(string kind, ScenarioOutcome outcome)
        {
            Dictionary<string, string> record = Journal.CreateEntry(kind, Now());
            Position2 position = Position;
            record[StringResources.Bug()] = TradeMode.ToString().ToUpperInvariant();
            if (position != null)
            {
                record[StringResources.aKA()] = position.Strategy;
                record[StringResources.aaQ()] = position.Instrument;
                record[StringResources.aaq()] = position.Notes;
                record[StringResources.aaS()] = position.Portfolio;
                record[StringResources.aaf()] = position.Venue;
                record[StringResources.aaT()] = position.Sign > 0 ? StringResources.bD() : StringResources.bc();
                record[StringResources.aCa()] = position.Account;
                record[StringResources.abz()] = NumberFormat.FormatDecimal(position.InitialPrice);
                // Uses the scenario price when the outcome is valid, and otherwise the position's
                // stop level.
                record[StringResources.aCb()] = NumberFormat.FormatDecimal(outcome.IsValid ? outcome.ScenarioPrice : position.LastPrice);
                record[StringResources.aby()] = NumberFormat.FormatDecimal(position.AveragePrice);
                record[StringResources.Bml()] = NumberFormat.FormatGeneral(position.RealizedPnl);
                record[StringResources.BmM()] = NumberFormat.FormatGeneral(position.MaxAdverse);
                record[StringResources.aBA()] = position.QtyText;
                record[StringResources.BVB()] = NumberFormat.FormatGeneral(position.RiskPerContract);
            }
            // Outcome figures are written only for a valid outcome, so a flat snapshot adds none.
            if (outcome != null && outcome.IsValid)
            {
                record[StringResources.Bun()] = NumberFormat.FormatDecimal(outcome.ScenarioPrice);
                record[StringResources.BuO()] = NumberFormat.FormatGeneral(outcome.ScenarioPnl);
                record[StringResources.aBa()] = NumberFormat.FormatGeneral(outcome.Shortfall);
                record[StringResources.Bui()] = NumberFormat.FormatGeneral(outcome.Shortfall);
                record[StringResources.Bus()] = NumberFormat.FormatGeneral(outcome.RemainingBudget);
                record[StringResources.Buq()] = NumberFormat.FormatDecimal(outcome.AveragePrice);
                record[StringResources.Bux()] = outcome.Basis;
                record[StringResources.BuY()] = NumberFormat.FormatGeneral(outcome.PnlAtPrice);
                record[StringResources.Buy()] = NumberFormat.FormatGeneral(outcome.ScenarioCost);
                record[StringResources.BuZ()] = NumberFormat.FormatGeneral(outcome.NetOutcome);
                record[StringResources.Buz()] = NumberFormat.FormatGeneral(outcome.Surplus);
                record[StringResources.BVA()] = NumberFormat.FormatDecimal(outcome.HalfExposure);
                record[StringResources.aCA()] = NumberFormat.FormatDecimal(outcome.StopPrice);
                record[StringResources.But()] = NumberFormat.FormatGeneral(outcome.NetPnlAtStop);
                record[StringResources.Buu()] = NumberFormat.FormatGeneral(outcome.StopCoverage);
                record[StringResources.BVa()] = NumberFormat.FormatGeneral(outcome.StopRiskRatio);
            }
            return record;
        }

        private void RecordScale(string kind, ScaleState scale, Order2 order)
        {
            Dictionary<string, string> record = CreateRecord(kind, Snapshot);
            AddScaleFields(record, scale);
            if (order != null)
            {
                record[StringResources.BuW()] = order.ClientOrderId;
                record[StringResources.Buw()] = OrderStateText.StateLabel(order.State);
                record[StringResources.BuX()] = order.FilledQuantity.ToString(CultureInfo.InvariantCulture);
            }
            // Consumed, filled and partial scales are recorded with the filled flag set; every
            // other state is recorded with it cleared.
            record[StringResources.BuV()] = scale.State == MpScaleState.Consumed || scale.State == MpScaleState.Filled || scale.State == MpScaleState.Partial ? StringResources.NH() : StringResources.Ng();
            Journal.Record(record);
        }

        /// <summary>
        /// Adds the scale's key, approval, level, symbol, quantity and block reason. The detail
        /// field is written only when a block detail exists.
        /// </summary>
        private static void AddScaleFields(Dictionary<string, string> record, ScaleState scale)
        {
            record[StringResources.Buv()] = scale.Key;
            record[StringResources.Bup()] = scale.Approved ? StringResources.NH() : StringResources.Ng();
            record[StringResources.BuQ()] = NumberFormat.FormatDecimal(scale.MinPrice);
            record[StringResources.Buj()] = scale.OrderSymbol;
            record[StringResources.Buk()] = scale.Quantity.ToString(CultureInfo.InvariantCulture);
            record[StringResources.BuM()] = scale.BlockReason;
            // A non-empty block detail overwrites any detail already in the record.
            if (scale.BlockDetail.Length > 0) record[StringResources.BVc()] = scale.BlockDetail;
            ExitScenario preview = scale.Preview;
            if (preview != null)
            {
                record[StringResources.Buq()] = NumberFormat.FormatDecimal(preview.BaseAverage);
                record[StringResources.BuR()] = NumberFormat.FormatDecimal(preview.ExitAverage);
                record[StringResources.Buh()] = NumberFormat.FormatGeneral(preview.BaseShortfall);
                record[StringResources.BuS()] = NumberFormat.FormatGeneral(preview.ShortfallChange);
                record[StringResources.Bui()] = NumberFormat.FormatGeneral(preview.ExitShortfall);
                record[StringResources.Bus()] = NumberFormat.FormatGeneral(preview.ExitPriceGap);
                record[StringResources.BuT()] = NumberFormat.FormatGeneral(preview.BaseNetPnlAtStop);
                record[StringResources.But()] = NumberFormat.FormatGeneral(preview.ExitNetPnlAtStop);
                record[StringResources.BuU()] = NumberFormat.FormatGeneral(preview.BaseStopCoverage);
                record[StringResources.Buu()] = NumberFormat.FormatGeneral(preview.ExitStopCoverage);
                record[StringResources.Bux()] = StringResources.Nv();
            }
        }
        #endregion

        /// <summary>
        /// The default value of Clock.
        /// </summary>
        private static DateTime UtcNowClock() { return DateTime.UtcNow; }
        /// <summary>
        /// The journal's id provider; it returns the context tag in force when a record is created.
        /// </summary>
        private string CurrentContext() { return ContextTag; }
        private string CurrentMode() { return TradeMode.ToString().ToUpperInvariant(); }


        /// <summary>
        /// The state of one requested entry-price move: the order it applies to, with the original
        /// and new entry, stop and target levels. ResolveEntryMove applies the new levels or keeps
        /// the original ones.
        /// </summary>
        private sealed class PendingBracketMove
        {
            public string OrderId = StringResources.B();
            public double OriginalPrice;
            public double NewPrice;
            public double OriginalStop;
            public double NewStop;
            public double OriginalTarget;
            public double NewTarget;
        }
    }
}
