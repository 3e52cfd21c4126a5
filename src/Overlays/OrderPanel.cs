/*
 * Runs an order-entry overlay for one position context. Update takes each price tick, RunCommand
 * turns "name:argument" command strings into order plans, scale-in orders, stop and target moves
 * and close or cancel actions, and BuildViewModel renders the state into an OverlayLabels view.
 * These calls go through the PositionManager (Context), the OrderLine (Controller) and the
 * TradeController (AutoTrade) that the constructor wires together. Public fields such as the last
 * prices, BlockReason, SendStatus, PendingSignal, TradingEnabled and IsActive are shared by every
 * method, and CanSend gates every send. Update should run before commands and view building,
 * because LastUpdate, LastPrice and the limit prices it stores drive rounding, journal timestamps,
 * signal throttling and confirmation windows. Results are mostly reported through SetStatus rather
 * than by exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using VelneFenLib;
using VelneFenLib.MCEPro;
using Resources;

namespace Overlays
{
    /// <summary>
    /// Holds the state of a single panel. A host constructs it once, then calls Update on every
    /// tick, RunCommand for user input, ApplySignal for change summaries and BuildViewModel to
    /// draw. The panel keeps no lock, so these calls share fields directly.
    /// </summary>
    public sealed class OrderPanel
    {
        public readonly AccountBridge.PositionManager Context;
        public readonly OrderLine Controller;
        public readonly AlertSettings Settings;
        /// <summary>
        /// Fixed-target and ladder-target settings. UpdateBreakEven, ApplyTargetPlan and the target
        /// commands in ExecuteCommand read them, and the view copies them into its toggles.
        /// </summary>
        public readonly TakeProfitPlanner ScaleSettings = new TakeProfitPlanner();
        public readonly TradeController AutoTrade;
        /// <summary>
        /// Daily risk tracker. Update feeds it on every tick. When Apply returns true, the panel
        /// flattens the position, and the view shows its day PnL and limit fields.
        /// </summary>
        public readonly RiskState RiskGuard = new RiskState();
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Static, so every panel shares one instance. PlaceScaleIn installs it as
        /// Controller.ScaleRule when ScaleActive is true.
        /// </summary>
        private static readonly AccountBridge.PositionAdapter PositionRule = new AccountBridge.PositionAdapter();
        /// <summary>
        /// Static shared sizer that PlaceScaleIn installs when ScaleActive is false.
        /// </summary>
        private static readonly AccountBridge.HedgeOnlySizer HedgeRule = new AccountBridge.HedgeOnlySizer();
        /// <summary>
        /// BlockReason starts null. Any non-null value makes CanSend false and becomes the first
        /// answer of DescribeSendBlock and the third status in the view chain.
        /// </summary>
        public string PendingText = StringResources.B(), SymbolDisplay = StringResources.B(), SymbolLabel = StringResources.B(), BlockReason;
        /// <summary>
        /// NaN means no value has arrived yet. Update only overwrites a field with a non-NaN input,
        /// so the last known value survives a tick that lacks it.
        /// </summary>
        public double LongLimit = double.NaN, ShortLimit = double.NaN, LastPrice = double.NaN, DisplayedPnl = double.NaN;
        /// <summary>
        /// Both flags must be true for CanSend to pass and for Update to run AutoTrade.RunCycle.
        /// IsActive also sets AutoTrade.ValidationEnabled on each tick.
        /// </summary>
        public bool TradingEnabled = true, IsActive = true;
        /// <summary>
        /// DateTime.MinValue means Update has not run yet. The journal helpers then stamp entries
        /// with DateTime.UtcNow instead.
        /// </summary>
        public DateTime LastUpdate = DateTime.MinValue;
        public string Instrument = StringResources.B(), StatusMessage = StringResources.B();
        public MpOverlayColor StatusColor = MpOverlayColor.Muted;
        /// <summary>
        /// PlaceOrder sets EntryArmed only for offset-priced orders that are not market orders.
        /// AmendEntryPrice consumes it once, and symbol changes, cancels and successful sends clear
        /// it. ScaleActive switches ResolveInstrument and the scale rule chosen in PlaceScaleIn.
        /// </summary>
        public bool EntryArmed, ScaleActive, SendReady;
        /// <summary>
        /// Required together with Settings.Enabled for a new plan to be enabled. The enable command
        /// refuses to turn Settings.Enabled on while this is false.
        /// </summary>
        public bool ManualConfirmed = true;
        /// <summary>
        /// Remembered by PlaceScaleIn and reused by ScaleIn. A value of 0 means the controller's
        /// own scale-in sizing (IsScaleInEnabled) with multiplier 1, and a positive value is used
        /// as the multiplier.
        /// </summary>
        public int ScaleQuantity = 1;
        /// <summary>
        /// Last Context.ActionCount seen by ReportLastAction. Comparing against it reports each new
        /// context action once, not on every view build.
        /// </summary>
        private int lastActionCount;
        /// <summary>
        /// Set as Context.ContextTag for the duration of each RunCommand, and written as the source
        /// field of symbol journal entries.
        /// </summary>
        public string DefaultSource = StringResources.baV();
        /// <summary>
        /// Symbols the user may switch to. SelectCandidate accepts only listed entries, and the
        /// view shows a selector only when more than one is present.
        /// </summary>
        public readonly List<string> Candidates = new List<string>();
        /// <summary>
        /// Maps a symbol to its display label. ResolveAlias ignores a missing or empty alias and
        /// falls back to the symbol itself.
        /// </summary>
        public readonly Dictionary<string, string> Aliases = new Dictionary<string, string>();
        /// <summary>
        /// Non-null while ApplySignal holds a signal. It blocks CanSend until a signal without
        /// changes clears it.
        /// </summary>
        public string SendStatus;
        public ChangeSummary PendingSignal;
        /// <summary>
        /// Together with ConfirmAction, this forms the two-step confirmation window.
        /// DateTime.MinValue means no window is open.
        /// </summary>
        private DateTime ConfirmUntil = DateTime.MinValue;
        /// <summary>
        /// True only when nothing blocks sending. DescribeSendBlock tests the same four conditions
        /// in the same order to explain a false result.
        /// </summary>
        public bool CanSend { get { return BlockReason == null && SendStatus == null && TradingEnabled && IsActive; } }
        public string SendWhyText { get { return DescribeSendBlock(); } }

        /// <summary>
        /// Takes the latest change summary. A summary with changes can become pending, which sets
        /// PendingSignal and SendStatus and so blocks CanSend. A null or change-free summary clears
        /// that state. Timing comes from LastUpdate, so calling this after Update for the same tick
        /// measures throttling against the current feed time.
        /// </summary>
        public void ApplySignal(ChangeSummary signal)
        {
            // A position record, even a closing one, or any live order counts as busy.
            bool busy = Context.Position != null || Context.Orders.GetLive(null).Count > 0;
            if (signal != null && signal.HasChanges)
            {
                // Marks when the current run of changed signals began. For example, with the first
                // change at 10:00:00.0 on a busy panel, a tick at 10:00:01.0 returns without
                // holding, and a tick at 10:00:01.5 holds the signal.
                if (SignalSince == DateTime.MinValue) SignalSince = LastUpdate;
                // A signal held by a busy panel only becomes pending once it has lasted
                // ThrottleSeconds; with no position and no orders, or when signal.HasWarning is set, it is
                // held at once. The 1e-9 slack keeps a float difference of exactly 1.5 from
                // missing the threshold.
                bool hold = !busy || signal.HasWarning || (LastUpdate - SignalSince).TotalSeconds >= ThrottleSeconds - 1e-9;
                // An early return leaves any previously held PendingSignal and SendStatus
                // untouched.
                if (!hold) return;
                PendingSignal = signal; SendStatus = StringResources.BVU();
                // The journal entry and message are written only when the Details text differs
                // from the last one held. A repeating signal therefore logs once, and because the
                // clear branch resets LastSignalKey, the same details log again after a clear.
                if (LastSignalKey != signal.Details)
                {
                    LastSignalKey = signal.Details;
                    JournalSignal(StringResources.BVU(), signal);
                    Context.Messages.Add(signal.Note.Length > 0
                        ? StringResources.baT() + signal.Note + StringResources.bat() + signal.Details
                        : StringResources.bas() + signal.Details);
                }
            }
            else
            {
                // Any summary without changes restarts the throttle timer, whether or not a signal
                // was held.
                SignalSince = DateTime.MinValue;
                // Only a previously held signal produces the cleared journal entry and the status.
                // Otherwise this branch only resets the timer.
                if (SendStatus != null)
                {
                    // Read before PendingSignal is nulled on the next line. The status it chooses
                    // depends on whether the held signal carried a Note.
                    bool hadSource = PendingSignal != null && PendingSignal.Note.Length > 0;
                    SendStatus = null; PendingSignal = null; LastSignalKey = StringResources.B();
                    // The incoming summary may be null here. JournalSignal then records
                    // StringResources.B() as the details.
                    JournalSignal(StringResources.baR(), signal);
                    SetStatus(hadSource ? StringResources.baS() : StringResources.bar(), MpOverlayColor.Allowed);
                }
            }
        }
        DateTime SignalSince = DateTime.MinValue;
        string LastSignalKey = StringResources.B();
        /// <summary>
        /// Seconds a busy panel must keep seeing changes before holding them. It is public, so a
        /// host can adjust it.
        /// </summary>
        public double ThrottleSeconds = 1.5;
        /// <summary>
        /// Remembers which RiskGuard.Symbol already got the limit-reached status. Update therefore
        /// sets that status once per symbol instead of on every tick.
        /// </summary>
        string LastRiskSymbol = StringResources.B();

        /// <summary>
        /// Records a refused send in the journal, timestamped with LastUpdate or with
        /// DateTime.UtcNow before the first update. A null reason or instrument becomes
        /// StringResources.B(). Any exception from the journal is swallowed, so logging cannot
        /// break the send path that calls it.
        /// </summary>
        void JournalBlocked(string eventName, string reason, string instrument, int quantity)
        {
            try
            {
                Dictionary<string, string> entry = Context.Journal.CreateEntry(eventName, LastUpdate == DateTime.MinValue ? DateTime.UtcNow : LastUpdate);
                entry[StringResources.aau()] = StringResources.Ng();
                entry[StringResources.aav()] = reason ?? StringResources.B();
                entry[StringResources.BVc()] = reason ?? StringResources.B();
                entry[StringResources.BuJ()] = instrument ?? StringResources.B();
                // Uses the invariant culture so the quantity text does not depend on the machine
                // locale.
                entry[StringResources.aBA()] = quantity.ToString(CultureInfo.InvariantCulture);
                entry[StringResources.aai()] = StringResources.baU();
                Context.Journal.Record(entry);
            }
            catch { }
        }

        /// <summary>
        /// Records a signal being held or cleared. Unlike JournalBlocked and JournalSymbol it has
        /// no try/catch, so a journal exception propagates into ApplySignal.
        /// </summary>
        void JournalSignal(string eventName, ChangeSummary signal)
        {
            Dictionary<string, string> entry = Context.Journal.CreateEntry(eventName, LastUpdate == DateTime.MinValue ? DateTime.UtcNow : LastUpdate);
            // Only the held event, whose name is StringResources.BVU(), gets that value in the
            // field. The cleared event gets StringResources.B().
            entry[StringResources.aav()] = eventName == StringResources.BVU() ? StringResources.BVU() : StringResources.B();
            entry[StringResources.BVc()] = signal != null ? signal.Details : StringResources.B();
            entry[StringResources.aau()] = StringResources.Ng();
            entry[StringResources.aai()] = StringResources.bau();
            Context.Journal.Record(entry);
        }

        /// <summary>
        /// Dereferences context and controller at once, so both must be non-null. A null settings
        /// is replaced by a fresh AlertSettings. The constructor configures the controller for
        /// hedge-leg sizing with multiplier 1 and manual override, and sets the context to flatten
        /// unprotected positions with 2 retries, 5-second protection and exposure timeouts, a
        /// 10-second stale-order timeout and pause-on-disconnect. AutoTrade is created last so it
        /// sees a fully configured panel.
        /// </summary>
        public OrderPanel(AccountBridge.PositionManager context, OrderLine controller, AlertSettings settings)
        {
            Context = context; Controller = controller; Settings = settings ?? new AlertSettings();
            // A new sizer instance rather than the static HedgeRule. The first PlaceScaleIn call
            // replaces it with one of the shared rules.
            Controller.ScaleRule = new AccountBridge.HedgeOnlySizer();
            Controller.OrderTag = Context.Orders.HedgeLeg.Symbol; Controller.Multiplier = 1; Controller.ManualOverride = true;
            Context.UnprotectedPolicy = MpUnprotectedPolicy.Flatten; Context.MaxRetries = 2;
            Context.ProtectionTimeout = TimeSpan.FromSeconds(5); Context.ExposureTimeout = TimeSpan.FromSeconds(5); Context.StaleOrderTimeout = TimeSpan.FromSeconds(10);
            Context.PauseOnDisconnect = Context.RequireProtection = true;
            AutoTrade = new TradeController(this);
        }

        /// <summary>
        /// Replaces the exposure cost model with one built from the two margins. It takes effect
        /// for all later exposure checks.
        /// </summary>
        public void SetBands(double longMargin, double shortMargin) { Context.Exposure.Costs = global::Trading.CostModel.CreateWithMargins(longMargin, shortMargin); }
        /// <summary>
        /// A buy (direction &gt; 0) is quoted at ShortLimit and a sell at LongLimit, each falling
        /// back to LastPrice when that side is NaN. For example, with LongLimit 100.00 and
        /// ShortLimit 100.25, a buy quotes 100.25. The result is still NaN before any price
        /// arrives.
        /// </summary>
        private double QuotePrice(int direction) { double quote = direction > 0 ? ShortLimit : LongLimit; return double.IsNaN(quote) ? LastPrice : quote; }

        /// <summary>
        /// Tick size of the leg that matches Settings.Note, or of the primary leg when no leg
        /// matches. Every price rounding on plans uses it.
        /// </summary>
        private double Tick { get { global::Trading.ContractSpec spec = Context.Orders.ResolveLeg(Settings.Note); return spec == null ? Context.Orders.PrimaryLeg.TickSize : spec.TickSize; } }
        /// <summary>
        /// True only for an open position with positive quantity that is not already closing.
        /// Scale-in, break-even and target logic all require it.
        /// </summary>
        private bool PosOpen { get { global::Trading.Position2 position = Context.Position; return position != null && position.IsOpen && position.TotalQty > 0 && position.Status != MpPositionStatus.Closing; } }

        private void SetStatus(string text, MpOverlayColor color) { StatusMessage = text ?? StringResources.B(); StatusColor = color; }

        /// <summary>
        /// Explains a false CanSend by checking BlockReason, then the pending signal, then
        /// TradingEnabled, then IsActive. It returns StringResources.B() when all four pass.
        /// </summary>
        string DescribeSendBlock()
        {
            if (BlockReason != null) return BlockReason;
            if (SendStatus != null) return PendingSignal != null && PendingSignal.Note.Length > 0
                ? StringResources.baw() + PendingSignal.Note + StringResources.baX()
                : StringResources.baW();
            if (!TradingEnabled) return StringResources.aDA();
            if (!IsActive) return StringResources.bav();
            return StringResources.B();
        }

        /// <summary>
        /// Without ScaleActive, the hedge leg symbol is always used. With it, the symbol of the
        /// largest lot is used, and the strict &gt; keeps the first lot on ties. For example, lots
        /// A:2, B:5, C:5 give B. With no position or no usable symbol, it falls back to
        /// Settings.Note.
        /// </summary>
        public string ResolveInstrument()
        {
            global::Trading.Position2 position = Context.Position;
            if (!ScaleActive) return Context.Orders.HedgeLeg.Symbol;
            if (position != null)
            {
                string symbol = null; int largest = -1;
                foreach (global::Trading.PositionLot lot in position.Lots)
                    if (lot.Quantity > largest) { largest = lot.Quantity; symbol = lot.Symbol; }
                if (!string.IsNullOrEmpty(symbol)) return symbol;
            }
            return Settings.Note;
        }

        public string ResolveAlias(string symbol)
        {
            string alias; return symbol != null && Aliases.TryGetValue(symbol, out alias) && !string.IsNullOrEmpty(alias) ? alias : (symbol ?? StringResources.B());
        }

        /// <summary>
        /// Returns null on success or when the symbol is unchanged, and returns the refusal text
        /// otherwise. The input is trimmed and null becomes StringResources.B().
        /// SymbolAliases.BuildMessage decides first, given whether a position exists and how many
        /// orders are live. A pending auto entry then refuses any change to a different symbol.
        /// Refusals are shown and journaled. An unchanged symbol returns null without a journal
        /// entry.
        /// </summary>
        public string TrySetSymbol(string symbol)
        {
            symbol = (symbol ?? StringResources.B()).Trim();
            string refusal = SymbolAliases.BuildMessage(Settings.Note, symbol, SymbolLabel, Context.Position != null, Context.Orders.GetLive(null).Count, Candidates);
            if (refusal == null && symbol != Settings.Note && AutoTrade.HasPendingEntry)
                refusal = StringResources.bax();
            if (refusal != null) { SetStatus(refusal, MpOverlayColor.NearLimit); JournalSymbol(StringResources.baY(), symbol, refusal); return refusal; }
            if (symbol == Settings.Note) return null;
            // Captured before ApplySymbol replaces SymbolLabel, so the journal detail records both
            // the old and the new label.
            string previous = SymbolLabel;
            ApplySymbol(symbol);
            JournalSymbol(StringResources.bay(), symbol, previous + StringResources.Ee() + SymbolLabel);
            // The point value is appended to the status only when the new symbol resolves to a
            // contract spec.
            global::Trading.ContractSpec spec = Context.Orders.ResolveLeg(symbol);
            SetStatus(StringResources.baZ() + SymbolLabel + (spec != null ? StringResources.baz() + global::Trading.NumberFormat.FormatDecimal(spec.PointValue) + StringResources.Lc() : StringResources.B()) + StringResources.bBA() + symbol, MpOverlayColor.Allowed);
            return null;
        }

        /// <summary>
        /// Settings.Note is set first because ResolveInstrument falls back to it. The scale-in
        /// state is reset and EntryArmed cleared, so an armed amend cannot apply to the new symbol.
        /// An urgent plan is dropped. Any other plan is re-applied as a clone carrying the new
        /// label, which leaves the controller's existing plan object unmodified.
        /// </summary>
        void ApplySymbol(string symbol)
        {
            Settings.Note = symbol; SymbolLabel = ResolveAlias(symbol);
            Controller.OrderTag = ResolveInstrument();
            Controller.ResetScaleIn();
            EntryArmed = false;
            if (Controller.CurrentPlan == null || Controller.CurrentPlan.IsUrgent)
            {
                if (Controller.CurrentPlan != null) Controller.ClearPlan();
                return;
            }
            OrderRequest plan = Controller.CurrentPlan.Clone();
            plan.Label = symbol;
            Controller.ApplyPlan(plan);
        }

        /// <summary>
        /// Switches only to a listed candidate that differs from the current symbol. Unlike
        /// TrySetSymbol, it runs no refusal check, writes no journal entry and sets no status.
        /// </summary>
        public bool SelectCandidate(string symbol)
        {
            if (string.IsNullOrEmpty(symbol) || !Candidates.Contains(symbol) || symbol == Settings.Note) return false;
            ApplySymbol(symbol);
            return true;
        }

        /// <summary>
        /// Switches to the symbol that dominates the current position. It returns false when there
        /// is no position, no candidates, or the symbol is not a different listed candidate.
        /// </summary>
        public bool SelectSignalCandidate()
        {
            global::Trading.Position2 position = Context.Position;
            if (position == null || Candidates.Count == 0) return false;
            return SelectCandidate(DominantSymbol(position));
        }

        /// <summary>
        /// Uses the same largest-lot rule as ResolveInstrument, keeping the first lot on ties. If
        /// the lots set no symbol, it takes the first entry of position.Symbols(), and returns null
        /// when that is empty too.
        /// </summary>
        static string DominantSymbol(global::Trading.Position2 position)
        {
            string symbol = null; int largest = -1;
            foreach (global::Trading.PositionLot lot in position.Lots)
                if (lot.Quantity > largest) { largest = lot.Quantity; symbol = lot.Symbol; }
            if (symbol != null) return symbol;
            foreach (string first in position.Symbols()) return first;
            return symbol;
        }

        /// <summary>
        /// Journals symbol changes and refusals, with the source set to DefaultSource. Like
        /// JournalBlocked, it swallows journal exceptions.
        /// </summary>
        void JournalSymbol(string eventName, string symbol, string detail)
        {
            try
            {
                Dictionary<string, string> entry = Context.Journal.CreateEntry(eventName, LastUpdate == DateTime.MinValue ? DateTime.UtcNow : LastUpdate);
                entry[StringResources.BuJ()] = symbol ?? StringResources.B();
                entry[StringResources.BVc()] = detail ?? StringResources.B();
                entry[StringResources.aau()] = StringResources.Ng();
                entry[StringResources.aai()] = DefaultSource;
                // Only event names ending in StringResources.bBa() get the extra field.
                if (eventName.EndsWith(StringResources.bBa(), StringComparison.Ordinal))
                    entry[StringResources.aav()] = StringResources.bBB();
                Context.Journal.Record(entry);
            }
            catch { }
        }

        /// <summary>
        /// Clears the controller's break-even price and note first, so a stale value disappears
        /// whenever the conditions below fail. A price is set only with the fixed target on, an
        /// open position, and known last and average prices, and only while the position is at a
        /// loss. For a long position (Sign 1) with average 100.10, tick 0.25 and FixedTargetTicks
        /// 2: 100.60 / 0.25 = 402.4, which rounds to 402, giving 100.50.
        /// </summary>
        void UpdateBreakEven()
        {
            global::Trading.Position2 position = Context.Position;
            Controller.BreakEvenPrice = double.NaN; Controller.BreakEvenNote = StringResources.B();
            if (!ScaleSettings.UseFixedTarget || !PosOpen || double.IsNaN(position.LastPrice)) return;
            double average = position.SyntheticAvg;
            // Falls back to 0.25 when the position reports no positive tick size.
            double tick = position.TickSize > 0 ? position.TickSize : 0.25;
            if (double.IsNaN(average)) return;
            // Returns while the position is at or beyond its average in its own favour. For a
            // short position, Sign -1 flips the comparison.
            if ((position.LastPrice - average) * position.Sign >= 0) return;
            Controller.BreakEvenPrice = Math.Round((average + position.Sign * ScaleSettings.FixedTargetTicks * tick) / tick) * tick;
            Controller.BreakEvenNote = StringResources.bBb() + ScaleSettings.FixedTargetSteps + StringResources.bBC();
        }

        /// <summary>
        /// The fourteen order and send commands that ExecuteCommand refuses once ExpiryCalculator
        /// reports an expiry message. A null command is never known.
        /// </summary>
        internal static bool IsKnownCommand(string command)
        {
            return command != null && (
                command == StringResources.BZK() || command == StringResources.BZk() || command == StringResources.BZL() || command == StringResources.BZl() ||
                command == StringResources.BZM() || command == StringResources.BZm() || command == StringResources.BZN() || command == StringResources.BZn() ||
                command == StringResources.BZO() || command == StringResources.BZo() || command == StringResources.bAk() || command == StringResources.bAT() ||
                command == StringResources.bAq() || command == StringResources.bAf());
        }

        /// <summary>
        /// Per-tick entry point. NaN prices and a null instrument keep their previous values. The
        /// order matters: prices reach the context before the risk check, the plan is refreshed
        /// before scale-in and break-even, and timeouts and auto trading run last against the
        /// updated state.
        /// </summary>
        public void Update(double last, double longLimit, double shortLimit, DateTime time, string instrument)
        {
            if (!double.IsNaN(last)) LastPrice = last;
            if (!double.IsNaN(longLimit)) LongLimit = longLimit;
            if (!double.IsNaN(shortLimit)) ShortLimit = shortLimit;
            LastUpdate = time;
            Instrument = instrument ?? Instrument;
            // Receives the stored limits, which may be values from an earlier tick when this tick
            // supplied NaN.
            Context.SetBracketLevels(LongLimit, ShortLimit);
            if (!double.IsNaN(LastPrice)) Context.UpdateLastPrice(LastPrice);
            // When RiskGuard.Apply reports a breach, the position is flattened under a reason tag,
            // any pending auto opportunity is cancelled, and a blocked status is set.
            if (RiskGuard.Apply(Context, Instrument, LastPrice))
            {
                Context.RunWithReason(StringResources.bBc(), FlattenOnRiskLimit);
                if (AutoTrade.PendingOpp != null)
                    AutoTrade.CancelPending(StringResources.bBD());
                SetStatus(StringResources.bBd(), MpOverlayColor.Blocked);
            }
            else if (RiskGuard.Blocking && RiskGuard.LimitReached && LastRiskSymbol != RiskGuard.Symbol)
            {
                LastRiskSymbol = RiskGuard.Symbol;
                SetStatus(StringResources.bBE(), MpOverlayColor.Blocked);
            }
            // Skipped while the user drags a line, so the drag is not overwritten. A market plan's
            // entry is moved to the current quote on each tick before the plan is re-applied.
            if (Controller.CurrentPlan != null && !Controller.IsDragging)
            {
                if (Controller.CurrentPlan.OrderType == MpOrderType.Market)
                    Controller.ShiftPlanEntry(QuotePrice(Controller.CurrentPlan.Priority));
                Controller.ApplyPlan(Controller.CurrentPlan);
            }
            Controller.UpdateScaleInPrice(LastPrice);
            RefreshScaleInOrder();
            UpdateBreakEven();
            // Target management runs only while trading is enabled, a position is open and no line
            // is being dragged.
            if (TradingEnabled && PosOpen && !Controller.IsDragging)
                Context.RunWithReason(StringResources.bBe(), ApplyTargetPlan);
            // Timeout checks run only for a real time. DateTime.MinValue would make every timeout
            // comparison meaningless.
            if (time != DateTime.MinValue)
                Context.RunWithReason(StringResources.bBF(), delegate()
                {
                    Context.CheckTimeouts(time);
                });
            // Closes an expired confirmation window so CloseArmed and CancelCloseArmed stop
            // showing. ConfirmTwice also checks the time itself, so this only tidies the state.
            if (ConfirmUntil != DateTime.MinValue && time > ConfirmUntil)
            {
                ConfirmUntil = DateTime.MinValue;
                ConfirmAction = StringResources.B();
            }
            // Validation follows IsActive on every tick, while the auto-trade cycle runs only when
            // both IsActive and TradingEnabled are true.
            AutoTrade.ValidationEnabled = IsActive;
            if (IsActive && TradingEnabled)
                AutoTrade.RunCycle();
        }

        string ConfirmAction = StringResources.B();
        /// <summary>
        /// Resubmits the scale-in at Controller.ScaleInPrice only when no line is dragged, the
        /// scale-in is not already armed, a price is set, an unlocked scale order exists and the
        /// position is open.
        /// </summary>
        void RefreshScaleInOrder()
        {
            if (Controller.IsDragging || Controller.IsScaleInArmed || double.IsNaN(Controller.ScaleInPrice) || Controller.ScaleOrder == null || Controller.ScaleOrder.Locked || !PosOpen)
                return;
            Controller.SubmitScaleIn(Controller.ScaleInPrice);
        }

        /// <summary>
        /// A null or empty command returns the current status unchanged. The context tag is
        /// switched to DefaultSource only for the call, and the finally block restores it even when
        /// a command throws. The returned text is the status after the command ran.
        /// </summary>
        public string RunCommand(string command)
        {
            if (string.IsNullOrEmpty(command)) return StatusMessage;
            string previousTag = Context.ContextTag;
            Context.ContextTag = DefaultSource;
            try { ExecuteCommand(command); }
            finally { Context.ContextTag = previousTag; }
            return StatusMessage;
        }

        /// <summary>
        /// Splits "name:argument" at the first colon. For example, "X:12.5" gives the command "X"
        /// and the argument "12.5". A colon at index 0 is not split, because the test is colon &gt;
        /// 0, so the whole string stays the command and matches nothing.
        /// </summary>
        void ExecuteCommand(string command)
        {
            string argument = StringResources.B();
            int colon = command.IndexOf(':');
            if (colon > 0) { argument = command.Substring(colon + 1); command = command.Substring(0, colon); }
            if (IsKnownCommand(command))
            {
                string expired = null;
                // An exception while checking expiry counts as no expiry message, so the command
                // goes ahead.
                try { expired = global::Trading.ExpiryCalculator.GetExpiredMessage(); }
                catch { expired = null; }
                if (expired != null)
                {
                    SetStatus(expired, MpOverlayColor.Blocked);
                    return;
                }
            }
            // For PlaceOrder, priceMode 0 uses the market quote, 1 the same-side limit and 2 an
            // offset of Settings.BannerLines ticks.
            if (command == StringResources.BZK()) { PlaceOrder(1, MpOrderType.Market, 0); return; }
            if (command == StringResources.BZk()) { PlaceOrder(1, MpOrderType.Limit, 1); return; }
            if (command == StringResources.BZL()) { PlaceOrder(1, MpOrderType.Limit, 2); return; }
            if (command == StringResources.BZl()) { PlaceOrder(1, MpOrderType.StopMarket, 2); return; }
            if (command == StringResources.BZM()) { PlaceOrder(1, MpOrderType.StopLimit, 2); return; }
            if (command == StringResources.BZm()) { PlaceOrder(-1, MpOrderType.Market, 0); return; }
            if (command == StringResources.BZN()) { PlaceOrder(-1, MpOrderType.Limit, 1); return; }
            if (command == StringResources.BZn()) { PlaceOrder(-1, MpOrderType.Limit, 2); return; }
            if (command == StringResources.BZO()) { PlaceOrder(-1, MpOrderType.StopMarket, 2); return; }
            if (command == StringResources.BZo()) { PlaceOrder(-1, MpOrderType.StopLimit, 2); return; }
            // Sends a pending auto entry if one exists, otherwise submits the current plan (see
            // ClosePosition).
            if (command == StringResources.bAk()) { ClosePosition(); return; }
            // A pending auto entry is cancelled in preference to the manual plan. Only without one
            // is the plan cleared and EntryArmed reset.
            if (command == StringResources.bAK())
            {
                if (AutoTrade.HasPendingEntry)
                    SetStatus(AutoTrade.CancelPending(StringResources.bBK()), MpOverlayColor.Muted);
                else
                {
                    Controller.ClearPlan();
                    EntryArmed = false;
                    SetStatus(StringResources.bBk(), MpOverlayColor.Muted);
                }
                return;
            }
            // An unparsable price gives NaN, and AmendEntryPrice then returns false without
            // setting any status.
            if (command == StringResources.bBf()) { AmendEntryPrice(ParsePrice(argument)); return; }
            if (command == StringResources.BYH()) { TrySetSymbol(argument); return; }
            if (command == StringResources.bAT()) { ScaleOut(); return; }
            // A pending auto scale-in is cancelled in preference to the manual scale-in state.
            if (command == StringResources.bAt())
            {
                if (AutoTrade.HasPendingScaleIn)
                    SetStatus(AutoTrade.CancelPending(StringResources.bBL()), MpOverlayColor.Muted);
                else
                {
                    Controller.ResetScaleIn();
                    SetStatus(StringResources.bBl(), MpOverlayColor.Muted);
                }
                return;
            }
            // Only an argument equal to StringResources.Br() turns sending on, and only when
            // ManualConfirmed is true. Otherwise the on-request is refused and Settings.Enabled
            // forced off. Any other argument turns it off. A non-urgent plan's IsEnabled is
            // updated through a clone.
            if (command == StringResources.bBG())
            {
                if (argument == StringResources.Br() && !ManualConfirmed)
                {
                    Settings.Enabled = false;
                    SetStatus(StringResources.bBM(), MpOverlayColor.NearLimit);
                    return;
                }
                Settings.Enabled = argument == StringResources.Br();
                if (Controller.CurrentPlan != null && !Controller.CurrentPlan.IsUrgent)
                {
                    OrderRequest plan = Controller.CurrentPlan.Clone();
                    plan.IsEnabled = Settings.Enabled;
                    Controller.ApplyPlan(plan);
                }
                SetStatus(StringResources.bBm() + (Settings.Enabled
                    ? StringResources.bBn()
                    : StringResources.bBN() + Settings.Threshold + StringResources.Bs() + Settings.Note), MpOverlayColor.Muted);
                return;
            }
            // Quantities 1, 2 and 3 become multipliers, and 0 selects the controller's own
            // scale-in sizing (see PlaceScaleIn).
            if (command == StringResources.BZs()) { PlaceScaleIn(1); return; }
            if (command == StringResources.BZT()) { PlaceScaleIn(2); return; }
            if (command == StringResources.BZt()) { PlaceScaleIn(3); return; }
            if (command == StringResources.BZU()) { PlaceScaleIn(0); return; }
            if (command == StringResources.bAq()) { ScaleIn(); return; }
            if (command == StringResources.bAR()) { CancelPendingOrders(); return; }
            if (command == StringResources.BMt()) { CloseAllPositions(); return; }
            if (command == StringResources.bAr()) { CancelCloseOrders(); return; }
            // RequestClose returns null when the request is accepted, and a refusal text
            // otherwise.
            if (command == StringResources.Bzz())
            {
                string closeRefusal = Context.RequestClose(StringResources.bBO());
                SetStatus(closeRefusal == null ? StringResources.bBP() : StringResources.bBo() + closeRefusal, closeRefusal == null ? MpOverlayColor.Entry : MpOverlayColor.NearLimit);
                return;
            }
            // ClearEntryBlock follows the same convention: null on success, a refusal text
            // otherwise.
            if (command == StringResources.bAg())
            {
                string clearRefusal = Context.ClearEntryBlock(StringResources.bBp());
                SetStatus(clearRefusal == null ? StringResources.bBq() : StringResources.bBQ() + clearRefusal, clearRefusal == null ? MpOverlayColor.Entry : MpOverlayColor.NearLimit);
                return;
            }
            if (command == StringResources.BYf()) { SetTradeMode(argument); return; }
            // The status colour is Entry only when the returned text contains
            // StringResources.bBR(). Every other outcome is shown as blocked.
            if (command == StringResources.bAf())
            {
                string sendText = AutoTrade.SendPendingOrder();
                SetStatus(sendText, sendText.Contains(StringResources.bBR()) ? MpOverlayColor.Entry : MpOverlayColor.Blocked);
                return;
            }
            if (command == StringResources.bAG()) { SetStatus(AutoTrade.CancelPending(StringResources.bBr()), MpOverlayColor.Muted); return; }
            // Context.Position is read for the status only after a null refusal, that is, after
            // the move succeeded.
            if (command == StringResources.bAn())
            {
                string planRefusal = TakeProfitPlanner.MoveToBreakEven(Context, LastPrice);
                SetStatus(planRefusal == null ? StringResources.bBS() + global::Trading.NumberFormat.FormatToTick(Context.Position.LastPrice, Context.Position.TickSize) + StringResources.bBs() : ValueFormatter.CanonicalName(planRefusal), planRefusal == null ? MpOverlayColor.Entry : MpOverlayColor.NearLimit);
                return;
            }
            // Both commands clear the controller's pending stop prices and show the current
            // exposure capital.
            if (command == StringResources.bAp() || command == StringResources.bAQ())
            {
                Controller.ClearPendingStopPrices();
                SetStatus(StringResources.bBT() + ValueFormatter.FormatValue(Context.Exposure.Capital) + StringResources.bBt(), MpOverlayColor.Blocked);
                return;
            }
            // An unparsable argument falls back to the current Settings.Threshold. All three
            // quantity commands pass through the clamp in SetQuantity.
            if (command == StringResources.BMX()) { SetQuantity(ParseInt(argument, Settings.Threshold)); return; }
            if (command == StringResources.bAh()) { SetQuantity(Settings.Threshold + 1); return; }
            if (command == StringResources.bAH()) { SetQuantity(Settings.Threshold - 1); return; }
            if (command == StringResources.Pw()) { MoveStop(ParsePrice(argument)); return; }
            if (command == StringResources.amx()) { MoveTarget(ParsePrice(argument)); return; }
            // An argument other than StringResources.Br() only produces a blocked status. With
            // StringResources.Br() the command does nothing.
            if (command == StringResources.bBg())
            {
                if (argument != StringResources.Br()) SetStatus(StringResources.BZv(), MpOverlayColor.Blocked);
                return;
            }
            if (command == StringResources.bBH()) { SetTargetEnabled(argument == StringResources.Br()); return; }
            if (command == StringResources.bBh())
            {
                // StringResources.Br() turns the fixed target on and any other argument turns it
                // off. The status echoes the tick and step settings when it is on.
                ScaleSettings.UseFixedTarget = argument == StringResources.Br();
                SetStatus(StringResources.bBU() + (ScaleSettings.UseFixedTarget
                    ? StringResources.bBV() + ScaleSettings.FixedTargetTicks + StringResources.bBv() + ScaleSettings.FixedTargetSteps + StringResources.BKF()
                    : StringResources.bBu()), MpOverlayColor.Muted);
                return;
            }
            // Kept at least 1. An unparsable argument keeps the current value, and no status is
            // set.
            if (command == StringResources.bBI()) { ScaleSettings.FixedTargetTicks = Math.Max(1, ParseInt(argument, ScaleSettings.FixedTargetTicks)); return; }
            if (command == StringResources.bBi())
            {
                ScaleSettings.UseLadderTarget = argument == StringResources.Br();
                SetStatus(StringResources.bBW() + (ScaleSettings.UseLadderTarget
                    ? StringResources.bBV() + ScaleSettings.LadderStepTicks + StringResources.bBw() + ScaleSettings.LadderSizeTicks
                    : StringResources.bBu()), MpOverlayColor.Muted);
                return;
            }
            // The ladder step and size share the same rule: at least 1, the current value on bad
            // input, and no status.
            if (command == StringResources.bBJ()) { ScaleSettings.LadderStepTicks = Math.Max(1, ParseInt(argument, ScaleSettings.LadderStepTicks)); return; }
            if (command == StringResources.bBj()) { ScaleSettings.LadderSizeTicks = Math.Max(1, ParseInt(argument, ScaleSettings.LadderSizeTicks)); return; }
            // Any unmatched command, meaning the part before the colon, is reported as blocked.
            SetStatus(StringResources.bBX() + command, MpOverlayColor.Blocked);
        }

        /// <summary>
        /// Trims, then parses with the invariant culture. Null, blank, non-numeric or out-of-range
        /// text returns fallback.
        /// </summary>
        static int ParseInt(string text, int fallback)
        {
            int value; return int.TryParse((text ?? StringResources.B()).Trim(), NumberStyles.Integer, Invariant, out value) ? value : fallback;
        }

        /// <summary>
        /// Commas become dots before parsing, so "4512,25" reads as 4512.25. A thousands-grouped
        /// "1,234.5" becomes "1.234.5", fails, and returns NaN. Any failure returns NaN, which
        /// callers treat as no price.
        /// </summary>
        static double ParsePrice(string text)
        {
            text = (text ?? StringResources.B()).Trim().Replace(',', '.');
            double value; return double.TryParse(text, NumberStyles.Float, Invariant, out value) ? value : double.NaN;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. StringResources.TL() selects Auto,
        /// StringResources.Byv() or StringResources.bBx() selects Assisted, and anything else,
        /// including null, selects Manual. The status says whether Auto mode has any entry
        /// validators.
        /// </summary>
        public void SetTradeMode(string mode)
        {
            string upper = (mode ?? StringResources.B()).Trim().ToUpperInvariant();
            MpTradeMode tradeMode = upper == StringResources.TL()
                ? MpTradeMode.Auto
                : (upper == StringResources.Byv() || upper == StringResources.bBx() ? MpTradeMode.Assisted : MpTradeMode.Manual);
            AutoTrade.SetTradeMode(tradeMode, StringResources.bBO());
            SetStatus(StringResources.bBY() + tradeMode.ToString().ToUpperInvariant() +
                (tradeMode == MpTradeMode.Auto
                    ? (AutoTrade.EntryValidator.Count == 0 ? StringResources.bbA() : StringResources.bBz() + AutoTrade.EntryValidator.Source)
                    : tradeMode == MpTradeMode.Assisted ? StringResources.bBZ() : StringResources.bBy()),
                MpOverlayColor.Muted);
        }

        /// <summary>
        /// Builds a new entry plan and applies it to the controller. It refuses while any position
        /// record exists or an auto entry is pending. Returns the request, or null when refused or
        /// when no price is known.
        /// </summary>
        public OrderRequest PlaceOrder(int direction, MpOrderType orderType, int priceMode)
        {
            if (Context.Position != null)
            {
                SetStatus(StringResources.bba(), MpOverlayColor.NearLimit);
                return null;
            }
            if (AutoTrade.HasPendingEntry)
            {
                SetStatus(StringResources.bbB(), MpOverlayColor.NearLimit);
                return null;
            }
            double tick = Tick, price;
            // Worked example with LongLimit 100.00, ShortLimit 100.25, BannerLines 4 and tick
            // 0.25. A buy limit in mode 2 gives 100.00 − 4 × 0.25 = 99.00. A buy stop in mode 2
            // gives 100.25 + 1.00 = 101.25. A sell reverses each offset.
            if (priceMode == 0)
                price = QuotePrice(direction);
            else if (priceMode == 1)
                price = direction > 0 ? (double.IsNaN(LongLimit) ? LastPrice : LongLimit) : (double.IsNaN(ShortLimit) ? LastPrice : ShortLimit);
            else if (orderType == MpOrderType.Limit)
                price = (direction > 0 ? (double.IsNaN(LongLimit) ? LastPrice : LongLimit) : (double.IsNaN(ShortLimit) ? LastPrice : ShortLimit)) - direction * Settings.BannerLines * tick;
            else
                price = QuotePrice(direction) + direction * Settings.BannerLines * tick;
            // NaN only when neither the chosen limit nor LastPrice has arrived yet.
            if (double.IsNaN(price)) { SetStatus(StringResources.bbb(), MpOverlayColor.NearLimit); return null; }
            // Snaps to the tick grid, so 99.10 with tick 0.25 becomes 99.00.
            price = Math.Round(price / tick) * tick;
            OrderRequest request = new OrderRequest();
            request.Priority = direction;
            request.OrderType = orderType;
            request.LimitPrice = price;
            // The stop sits Settings.SecondLevel ticks against the direction. The target is Settings.ThirdLevel ticks
            // in favour, and is NaN while the target banner is off.
            request.StopPrice = price - direction * Settings.SecondLevel * tick;
            request.TriggerPrice = Settings.ShowBanner ? price + direction * Settings.ThirdLevel * tick : double.NaN;
            // Enabled only when both the setting and the manual confirmation flag are set.
            // Otherwise the description shows quantity and label instead.
            request.IsEnabled = Settings.Enabled && ManualConfirmed;
            request.Label = Settings.Note;
            request.Quantity = Settings.Threshold;
            request.TradeMode = MpTradeMode.Manual;
            request.Venue = StringResources.Zw();
            request.Route = StringResources.Zw();
            request.ExecutionId = StringResources.bbC();
            request.CreatedAt = LastUpdate;
            Controller.EntryNote = StringResources.B();
            // A suppressed rejection means the plan passed the controller's checks, and it is
            // shown as allowed. Otherwise check.Why is shown as blocked.
            Rejection check = Controller.ApplyPlan(request);
            // Only offset-priced non-market orders may be re-priced once by AmendEntryPrice.
            EntryArmed = priceMode == 2 && orderType != MpOrderType.Market;
            string description = (direction > 0 ? StringResources.BwX() : StringResources.Bww()) +
                ValueFormatter.OrderTypeLabel(orderType) + StringResources.Bs() +
                (request.IsEnabled ? StringResources.BZS() : request.Quantity + StringResources.Bs() + request.Label) +
                StringResources.BEp() + global::Trading.NumberFormat.FormatToTick(price, tick);
            // With Settings.ShowAlert off, the plan is sent at once through ClosePosition, and the
            // status that ClosePosition sets replaces the placement message.
            if (!Settings.ShowAlert)
            {
                ClosePosition();
                return request;
            }
            SetStatus(StringResources.BwW() + description + StringResources.a() + (check.IsSuppressed
                    ? (EntryArmed ? StringResources.bbc() : StringResources.B()) + StringResources.bbD()
                    : check.Why),
                check.IsSuppressed ? MpOverlayColor.Allowed : MpOverlayColor.Blocked);
            return request;
        }

        /// <summary>
        /// A one-shot re-price of the armed entry. EntryArmed is cleared before the plan changes.
        /// Stop and target move by the same shift, so their distances are kept. Example: a buy at
        /// 99.00 with stop 97.00 amended to 99.50 shifts by 0.50, giving stop 97.50. Against a buy
        /// quote of 100.25, (99.50 − 100.25) × 1 &lt; 0 makes the plan a Limit. Amending to 101.00
        /// instead turns a Limit into StopMarket. Other order types keep their type when the price
        /// is not better.
        /// </summary>
        public bool AmendEntryPrice(double price)
        {
            if (!EntryArmed || Controller.CurrentPlan == null || double.IsNaN(price) || Context.Position != null)
                return false;
            EntryArmed = false;
            OrderRequest plan = Controller.CurrentPlan.Clone();
            double tick = Tick;
            price = Math.Round(price / tick) * tick;
            // The quote comes from the plan's direction before any change and is compared with the
            // rounded new price.
            double quote = QuotePrice(plan.Priority);
            double shift = price - plan.LimitPrice;
            plan.LimitPrice = price;
            if (!double.IsNaN(plan.StopPrice)) plan.StopPrice += shift;
            if (!double.IsNaN(plan.TriggerPrice)) plan.TriggerPrice += shift;
            if (!double.IsNaN(quote))
            {
                bool better = (price - quote) * plan.Priority < 0;
                if (better) plan.OrderType = MpOrderType.Limit;
                else if (plan.OrderType == MpOrderType.Limit) plan.OrderType = MpOrderType.StopMarket;
            }
            Rejection check = Controller.ApplyPlan(plan);
            string text = StringResources.Bwy() + ValueFormatter.OrderTypeLabel(plan.OrderType) + StringResources.bbd() + global::Trading.NumberFormat.FormatToTick(price, tick) + StringResources.a() + (check.IsSuppressed
                ? StringResources.bbE()
                : check.Why);
            SetStatus(text, check.IsSuppressed ? MpOverlayColor.Allowed : MpOverlayColor.Blocked);
            return true;
        }

        /// <summary>
        /// Sends a pending auto entry when one exists and returns null. Otherwise it submits the
        /// manual plan through SubmitClose.
        /// </summary>
        public EngineState ClosePosition()
        {
            if (AutoTrade.HasPendingEntry)
            {
                string text = AutoTrade.SendPendingOrder();
                SetStatus(text,
                    text.Contains(StringResources.bBR())
                        ? MpOverlayColor.Entry
                        : MpOverlayColor.Blocked);
                return null;
            }
            return SubmitClose();
        }

        /// <summary>
        /// Submits Controller.CurrentPlan as an entry. The steps run in order: check that a plan
        /// exists, gate on CanSend, refresh a market plan's price to the quote, check with
        /// Context.PrepareEntry, then call SubmitEntry. Each refusal is journaled and shown, and
        /// the plan is kept for another attempt. Returns the engine result, or null when nothing
        /// was submitted.
        /// </summary>
        public EngineState SubmitClose()
        {
            OrderRequest plan = Controller.CurrentPlan;
            if (plan == null)
            {
                SetStatus(StringResources.bbe(), MpOverlayColor.Muted);
                return null;
            }
            if (!CanSend)
            {
                // A pending signal is journaled with its details. Any other block is journaled
                // with the DescribeSendBlock text.
                if (SendStatus != null) JournalSignalBlocked(StringResources.bbF(), plan.Label, plan.Quantity);
                else JournalBlocked(StringResources.bbf(), DescribeSendBlock(), plan.Label, plan.Quantity);
                SetStatus(StringResources.Bxi() + DescribeSendBlock(),
                    MpOverlayColor.Blocked);
                return null;
            }
            // The controller's plan is shifted before cloning, so the submitted copy carries the
            // fresh quote.
            if (plan.OrderType == MpOrderType.Market)
                Controller.ShiftPlanEntry(QuotePrice(plan.Priority));
            plan = Controller.CurrentPlan.Clone(); plan.CreatedAt = LastUpdate;
            Rejection check = Context.PrepareEntry(plan);
            // On refusal, the unchanged plan is re-applied rather than cleared, and the full
            // reason, text and detail go to the journal.
            if (!check.IsSuppressed)
            {
                Controller.ApplyPlan(Controller.CurrentPlan);
                JournalBlocked(StringResources.bbf(),
                    check.Reason + StringResources.a() + check.Why + (check.Detail.Length > 0 ? StringResources.a() + check.Detail : StringResources.B()),
                    check.Instrument, check.Qty);
                // Detail is appended to the status only when Why does not already contain it, so
                // it is not shown twice.
                SetStatus(StringResources.Bxi() + check.Why + (check.Detail.Length > 0 && check.Why.IndexOf(check.Detail, StringComparison.Ordinal) < 0 ? StringResources.a() + check.Detail : StringResources.B()),
                    MpOverlayColor.Blocked);
                return null;
            }
            EngineState result = Context.SubmitEntry(plan);
            // A pending result counts as success: the plan, note and EntryArmed are cleared. On
            // failure the plan stays in place, and the message or order comment is shown.
            if (result.IsPending)
            {
                Controller.ClearPlan(); Controller.EntryNote = StringResources.B(); EntryArmed = false;
                SetStatus(StringResources.auR() + (plan.Priority > 0 ? StringResources.BwX() : StringResources.Bww()) +
                    ValueFormatter.OrderTypeLabel(plan.OrderType) + StringResources.Bs() + result.Report.MaxContracts + StringResources.Bs() + result.Report.Contract.Symbol,
                    MpOverlayColor.Allowed);
            }
            else
                SetStatus(StringResources.bbG() + (result.Message.Length > 0 ? ValueFormatter.CanonicalName(result.Message) : StringResources.bbg()) +
                    (result.Order != null && result.Order.Comment.Length > 0 ? StringResources.a() + result.Order.Comment : StringResources.B()),
                    MpOverlayColor.Blocked);
            return result;
        }

        /// <summary>
        /// Prepares a scale-in for an open position. A quantity of 0 enables the controller's own
        /// sizing with multiplier 1, and a positive quantity becomes the multiplier. The shared
        /// PositionRule or HedgeRule is installed depending on ScaleActive. Without a scale-in
        /// price, it arms one at LastPrice; otherwise it submits at the existing price. Three
        /// statuses follow: allowed, a known compensation block (shown only with ScaleActive), or
        /// any other block.
        /// </summary>
        public global::Trading.ScaleState PlaceScaleIn(int quantity)
        {
            if (!PosOpen)
            {
                SetStatus(StringResources.bbH(), MpOverlayColor.Muted);
                return null;
            }
            ScaleQuantity = quantity;
            Controller.OrderTag = ResolveInstrument();
            Controller.IsScaleInEnabled = quantity == 0;
            Controller.Multiplier = quantity > 0 ? quantity : 1;
            // The cast gives both branches of the conditional a common type.
            Controller.ScaleRule = ScaleActive ? (global::Trading.IApprovalRule)PositionRule : HedgeRule;
            global::Trading.ScaleState state = double.IsNaN(Controller.ScaleInPrice) ? PreviewScaleAtLast() : Controller.SubmitScaleIn(Controller.ScaleInPrice);
            if (state == null) return null;
            if (state.State == MpScaleState.Allowed)
                SetStatus(StringResources.bbh() + state.Quantity + StringResources.Bs() + state.OrderSymbol + (Controller.IsScaleInArmed ? StringResources.arb() : StringResources.B()) + StringResources.aqg() + ValueFormatter.FormatValue(state.Preview.BaseShortfall) + StringResources.Ee() + ValueFormatter.FormatValue(state.Preview.ExitShortfall) + (ScaleActive ? StringResources.bbi() : StringResources.bbI()), MpOverlayColor.ScaleIn);
            else if (ScaleActive && CompensationInfo.IsKnownLabel(state.BlockReason))
                SetStatus(StringResources.bbJ() + (state.Quantity > 0 ? state.Quantity : Controller.Multiplier) + StringResources.Bs() + Controller.OrderTag + StringResources.bbj() + (state.Preview != null && state.Preview.ExitOutcome != null && state.Preview.ExitOutcome.IsValid ? StringResources.ark() + ValueFormatter.FormatValue(state.Preview.ExitShortfall) : StringResources.B()) + StringResources.BVX() + ValueFormatter.FormatValue(Context.Exposure.Capital) + StringResources.bbK(), MpOverlayColor.Blocked);
            else
                SetStatus(StringResources.bbk() + ValueFormatter.CanonicalName(state.BlockReason) + (state.BlockDetail.Length > 0 && ScaleActive ? StringResources.a() + state.BlockDetail : StringResources.B()) + StringResources.bbL() + ValueFormatter.FormatValue(Context.Exposure.Capital) + StringResources.aN(), MpOverlayColor.Blocked);
            return state;
        }

        /// <summary>
        /// Arms an assisted scale-in at LastPrice and returns the controller's scale order. It
        /// returns null with a status when no price has arrived.
        /// </summary>
        global::Trading.ScaleState PreviewScaleAtLast()
        {
            if (double.IsNaN(LastPrice)) { SetStatus(StringResources.bbb(), MpOverlayColor.NearLimit); return null; }
            Controller.ArmAssistedScaleIn(LastPrice);
            return Controller.ScaleOrder;
        }

        /// <summary>
        /// Sends a pending auto scale-in first. Otherwise, when no usable scale order exists, it
        /// places one. With Settings.ShowAlert on, or when that placement is not allowed, it stops
        /// there for review. With the alert off and placement allowed, it continues to send in the
        /// same call. Sending needs CanSend, and a result that is locked and not Rejected counts as
        /// sent.
        /// </summary>
        public global::Trading.ScaleState ScaleIn()
        {
            if (!PosOpen) { SetStatus(StringResources.bbl(), MpOverlayColor.Muted); return null; }
            string text;
            if (AutoTrade.HasPendingScaleIn)
            {
                text = AutoTrade.SendPendingOrder();
                SetStatus(text, text.Contains(StringResources.bBR()) ? MpOverlayColor.Entry : MpOverlayColor.Blocked);
                return Controller.ScaleOrder;
            }
            if (double.IsNaN(Controller.ScaleInPrice) || Controller.ScaleOrder == null || Controller.ScaleOrder.Locked)
            {
                global::Trading.ScaleState state = PlaceScaleIn(ScaleQuantity);
                if (Settings.ShowAlert || state == null || state.State != MpScaleState.Allowed) return state;
            }
            if (!CanSend)
            {
                if (SendStatus != null) JournalSignalBlocked(StringResources.bbM(), Controller.ScaleOrder != null ? Controller.ScaleOrder.OrderSymbol : StringResources.B(), Controller.ScaleOrder != null ? Controller.ScaleOrder.Quantity : 0);
                SetStatus(StringResources.Bxi() + DescribeSendBlock(), MpOverlayColor.Blocked);
                return Controller.ScaleOrder;
            }
            // RefreshScaleIn is the step that sends. A locked, non-rejected state is the success
            // case shown below.
            global::Trading.ScaleState sent = Controller.RefreshScaleIn();
            if (sent != null && sent.Locked && sent.State != MpScaleState.Rejected)
                SetStatus(StringResources.bbm() + sent.Quantity + StringResources.Bs() + sent.OrderSymbol + StringResources.BEp() +
                    global::Trading.NumberFormat.FormatToTick(sent.MinPrice, Context.Position != null ? Context.Position.TickSize : Tick),
                    MpOverlayColor.Allowed);
            else if (sent != null)
                SetStatus(StringResources.BxM() + ValueFormatter.CanonicalName(sent.BlockReason) + (sent.BlockDetail.Length > 0 ? StringResources.a() + sent.BlockDetail : StringResources.B()), MpOverlayColor.Blocked);
            return sent;
        }

        /// <summary>
        /// Sends an already prepared scale-in order and never creates one, unlike ScaleIn. It
        /// refuses without a position, without an unlocked order and price, while dragging, or when
        /// the order is not allowed. The order type is read for ScaleInPrice before RefreshScaleIn,
        /// so the status names the type of the price that was sent.
        /// </summary>
        public global::Trading.ScaleState ScaleOut()
        {
            if (!PosOpen) { SetStatus(StringResources.bbN(), MpOverlayColor.Muted); return null; }
            string text;
            if (AutoTrade.HasPendingScaleIn)
            {
                text = AutoTrade.SendPendingOrder();
                SetStatus(text, text.Contains(StringResources.bBR()) ? MpOverlayColor.Entry : MpOverlayColor.Blocked);
                return Controller.ScaleOrder;
            }
            global::Trading.ScaleState state = Controller.ScaleOrder;
            if (state == null || state.Locked || double.IsNaN(Controller.ScaleInPrice))
            { SetStatus(StringResources.bbn(), MpOverlayColor.Muted); return null; }
            // Returns the unchanged state so the caller still sees the order being dragged.
            if (Controller.IsDragging) { SetStatus(StringResources.bbO(), MpOverlayColor.NearLimit); return state; }
            if (state.State != MpScaleState.Allowed)
            {
                SetStatus(StringResources.BxM() + ValueFormatter.CanonicalName(state.BlockReason) + (state.BlockDetail.Length > 0 ? StringResources.a() + state.BlockDetail : StringResources.B()), MpOverlayColor.Blocked);
                return state;
            }
            if (!CanSend)
            {
                if (SendStatus != null) JournalSignalBlocked(StringResources.bbM(), state.OrderSymbol, state.Quantity);
                SetStatus(StringResources.Bxi() + DescribeSendBlock(), MpOverlayColor.Blocked);
                return state;
            }
            MpOrderType orderType = Controller.GetOrderTypeForPrice(Controller.ScaleInPrice);
            global::Trading.ScaleState sent = Controller.RefreshScaleIn();
            if (sent != null && sent.Locked && sent.State != MpScaleState.Rejected)
                SetStatus(StringResources.bbm() + sent.Quantity + StringResources.Bs() + sent.OrderSymbol + StringResources.Bs() + ValueFormatter.OrderTypeLabel(orderType) +
                    StringResources.BEp() + global::Trading.NumberFormat.FormatToTick(sent.MinPrice, Context.Position != null ? Context.Position.TickSize : Tick) +
                    StringResources.bbo(),
                    MpOverlayColor.Allowed);
            else if (sent != null)
                SetStatus(StringResources.BxM() + ValueFormatter.CanonicalName(sent.BlockReason) + (sent.BlockDetail.Length > 0 ? StringResources.a() + sent.BlockDetail : StringResources.B()), MpOverlayColor.Blocked);
            return sent;
        }

        /// <summary>
        /// Journals a send refused because of a pending signal, with PendingSignal.Details as the
        /// detail. It has no try/catch, so journal errors propagate to the caller.
        /// </summary>
        void JournalSignalBlocked(string eventName, string instrument, int quantity)
        {
            Dictionary<string, string> entry = Context.Journal.CreateEntry(eventName, LastUpdate == DateTime.MinValue ? DateTime.UtcNow : LastUpdate);
            entry[StringResources.aau()] = StringResources.Ng();
            entry[StringResources.aav()] = StringResources.BVU();
            entry[StringResources.BuJ()] = instrument ?? StringResources.B();
            entry[StringResources.aBA()] = quantity.ToString(Invariant);
            entry[StringResources.BVc()] = PendingSignal != null ? PendingSignal.Details : StringResources.B();
            Context.Journal.Record(entry);
        }

        /// <summary>
        /// Cancels a pending auto opportunity, every entry order counted by
        /// Context.CancelEntryOrders, the scale-in state and the plan. Returns the count, which
        /// also appears in the status, with an extra note when a position remains open.
        /// </summary>
        public int CancelPendingOrders()
        {
            if (AutoTrade.PendingOpp != null)
                AutoTrade.CancelPending(StringResources.Bzc());
            int cancelled = Context.CancelEntryOrders(StringResources.bbP());
            Controller.ResetScaleIn();
            Controller.ClearPlan();
            EntryArmed = false;
            SetStatus(cancelled + StringResources.bbp() +
                (Context.Position != null && Context.Position.TotalQty > 0 ? StringResources.bbQ() : StringResources.B()),
                MpOverlayColor.Muted);
            return cancelled;
        }

        /// <summary>
        /// Two-step confirmation measured in feed time. The first call for an action opens a window
        /// of max(1, Settings.AlertRepeats) seconds from LastUpdate and returns false with the
        /// prompt. A second call with the same action before the window ends returns true and
        /// closes it. For example, with AlertRepeats 0 and a first call at 10:00:00, a repeat at
        /// 10:00:00.8 confirms, while one at 10:00:01.2 opens a new window. A different action
        /// replaces the pending one.
        /// </summary>
        bool ConfirmTwice(string action, string prompt)
        {
            if (ConfirmAction == action && ConfirmUntil != DateTime.MinValue && LastUpdate <= ConfirmUntil)
            {
                ConfirmAction = StringResources.B();
                ConfirmUntil = DateTime.MinValue;
                return true;
            }
            ConfirmAction = action;
            ConfirmUntil = LastUpdate.AddSeconds(Math.Max(1, Settings.AlertRepeats));
            SetStatus(prompt, MpOverlayColor.NearLimit);
            return false;
        }

        /// <summary>
        /// Needs a position and a second confirming call. The status reuses the quantity text of
        /// the position captured before flattening.
        /// </summary>
        public bool CloseAllPositions()
        {
            global::Trading.Position2 position = Context.Position;
            if (position == null) { SetStatus(StringResources.bbq(), MpOverlayColor.Muted); return false; }
            if (!ConfirmTwice(StringResources.BMt(), StringResources.bbR() + position.QtyText + StringResources.aN()))
                return false;
            Controller.ResetScaleIn();
            Context.FlattenPosition(StringResources.bbr(), false);
            SetStatus(StringResources.bbS() + position.QtyText + StringResources.arb(), MpOverlayColor.NearLimit);
            return true;
        }

        /// <summary>
        /// Asks for confirmation even without a position. Once confirmed, it cancels any pending
        /// auto opportunity, the scale-in and the plan, then stops entries on the context.
        /// </summary>
        public bool CancelCloseOrders()
        {
            global::Trading.Position2 position = Context.Position;
            if (!ConfirmTwice(StringResources.bAr(), StringResources.bbs() + (position != null ? StringResources.aM() + position.QtyText + StringResources.aN() : StringResources.B()) + StringResources.bbT()))
                return false;
            if (AutoTrade.PendingOpp != null)
                AutoTrade.CancelPending(StringResources.Bze());
            Controller.ResetScaleIn();
            Controller.ClearPlan();
            EntryArmed = false;
            Context.StopEntries(StringResources.bbt());
            SetStatus(StringResources.bbU() + (position != null ? StringResources.bbu() + position.QtyText + StringResources.a() : StringResources.B()) + StringResources.bbV(), MpOverlayColor.NearLimit);
            return true;
        }

        /// <summary>
        /// True while the close-all confirmation window is open. The view uses it to change the
        /// close button's label.
        /// </summary>
        public bool CloseArmed
        { get { return ConfirmAction == StringResources.BMt() && ConfirmUntil != DateTime.MinValue && LastUpdate <= ConfirmUntil; } }

        public bool CancelCloseArmed
        { get { return ConfirmAction == StringResources.bAr() && ConfirmUntil != DateTime.MinValue && LastUpdate <= ConfirmUntil; } }

        void SetQuantity(int quantity)
        {
            // Clamped to the range 1 through Settings.FirstLevel; for example, with a = 10, an input of 0
            // gives 1 and 25 gives 10.
            Settings.Threshold = Math.Max(1, Math.Min(Settings.FirstLevel, quantity));
            // Only a non-urgent plan follows the new quantity. An urgent plan keeps its size.
            if (Controller.CurrentPlan != null && !Controller.CurrentPlan.IsUrgent)
            {
                OrderRequest plan = Controller.CurrentPlan.Clone();
                plan.Quantity = Settings.Threshold;
                Controller.ApplyPlan(plan);
            }
        }

        /// <summary>
        /// Returns null on success and a refusal code otherwise. A NaN price is refused. Without a
        /// position, the plan's stop is moved, rounded by PriceMath.RoundToTick with the plan
        /// direction, and no status is set. With a position, the change goes through
        /// Controller.DescribeChange. The success status shows Context.Position.LastPrice, the
        /// field BuildViewModel displays as the stop level for an open position.
        /// </summary>
        public string MoveStop(double price)
        {
            if (double.IsNaN(price)) { SetStatus(StringResources.bbv(), MpOverlayColor.Blocked); return StringResources.BUA(); }
            if (Context.Position == null)
            {
                if (Controller.CurrentPlan == null) { SetStatus(StringResources.bbW(), MpOverlayColor.Muted); return StringResources.BUj(); }
                if (Controller.CurrentPlan.IsUrgent) { SetStatus(StringResources.bbw(), MpOverlayColor.NearLimit); return StringResources.BUC(); }
                OrderRequest plan = Controller.CurrentPlan.Clone();
                plan.StopPrice = global::Trading.PriceMath.RoundToTick(price, Tick, plan.Priority);
                Controller.ApplyPlan(plan);
                return null;
            }
            string refusal = Controller.DescribeChange(new ChangeRecord
            {
                ChangeKind = MpChangeKind.MoveStop,
                Previous = price,
                Current = Context.Position.LastPrice
            });
            // Runs whether or not the move was refused, so a scale-in order is resubmitted after
            // any attempt.
            RefreshScaleInOrder();
            if (refusal == null) SetStatus(StringResources.bbX() + global::Trading.NumberFormat.FormatToTick(Context.Position.LastPrice, Context.Position.TickSize), MpOverlayColor.Muted);
            else SetStatus(StringResources.bbx() + ValueFormatter.CanonicalName(refusal) + (refusal == StringResources.Bvg() ? StringResources.bbY() + ValueFormatter.FormatValue(Context.Exposure.Capital) + StringResources.aN() : StringResources.B()), MpOverlayColor.Blocked);
            return refusal;
        }

        /// <summary>
        /// A NaN price removes the target. Without a position, the plan's TriggerPrice is set, or
        /// cleared, and rounded to Tick, and a missing plan returns StringResources.BUj() silently.
        /// With a position, Context.ModifyTarget applies it, and the status shows
        /// Context.Position.StopPrice, the field the view displays as the target.
        /// </summary>
        public string MoveTarget(double price)
        {
            if (Context.Position == null)
            {
                if (Controller.CurrentPlan == null) return StringResources.BUj();
                if (Controller.CurrentPlan.IsUrgent) { SetStatus(StringResources.bby(), MpOverlayColor.NearLimit); return StringResources.BUC(); }
                OrderRequest plan = Controller.CurrentPlan.Clone();
                plan.TriggerPrice = double.IsNaN(price) ? double.NaN : Math.Round(price / Tick) * Tick;
                Controller.ApplyPlan(plan); return null;
            }
            string refusal = Context.ModifyTarget(price, StringResources.bBO());
            RefreshScaleInOrder();
            SetStatus(refusal == null ? StringResources.bbz() + (double.IsNaN(price) ? StringResources.bCA() : global::Trading.NumberFormat.FormatToTick(Context.Position.StopPrice, Context.Position.TickSize)) : StringResources.bbZ() + ValueFormatter.CanonicalName(refusal), refusal == null ? MpOverlayColor.Muted : MpOverlayColor.Blocked);
            return refusal;
        }

        /// <summary>
        /// Stores the banner flag, then syncs the target. Without a position, a non-urgent plan's
        /// target is rebuilt from its limit or cleared. With a position, disabling removes the
        /// target. Enabling places one only when none exists, at the average plus ThirdLevel ticks
        /// in favour. For example, a short (Sign -1) at 4500.00 with ThirdLevel 12 and tick 0.25
        /// gets 4497.00.
        /// </summary>
        void SetTargetEnabled(bool enabled)
        {
            Settings.ShowBanner = enabled;
            global::Trading.Position2 position = Context.Position;
            if (position == null)
            {
                if (Controller.CurrentPlan != null && !Controller.CurrentPlan.IsUrgent)
                {
                    OrderRequest plan = Controller.CurrentPlan.Clone();
                    plan.TriggerPrice = enabled ? plan.LimitPrice + plan.Priority * Settings.ThirdLevel * Tick : double.NaN;
                    Controller.ApplyPlan(plan);
                }
                return;
            }
            if (!enabled) { MoveTarget(double.NaN); return; }
            if (double.IsNaN(position.StopPrice))
                MoveTarget(position.SyntheticAvg + position.Sign * Settings.ThirdLevel * position.TickSize);
        }

        /// <summary>
        /// Shows Context.LastAction once per change of Context.ActionCount. An empty action updates
        /// the count without touching the status.
        /// </summary>
        private void ReportLastAction()
        {
            if (Context.ActionCount != lastActionCount)
            {
                lastActionCount = Context.ActionCount;
                if (Context.LastAction.Length > 0)
                    SetStatus(StringResources.BeS() + Context.LastAction, MpOverlayColor.Blocked);
            }
        }

        /// <summary>
        /// Builds a new OverlayLabels on every call. Reporting the last action and recomputing
        /// break-even come first, because both change fields that are read further down. The
        /// remaining sections fill the header, the status chain, the auto-trade opportunity, PnL,
        /// the plan, the scale-in and the close buttons, then FillScalePreview and FillRiskPanel.
        /// </summary>
        public OverlayLabels BuildViewModel()
        {
            ReportLastAction();
            UpdateBreakEven();
            OverlayLabels view = new OverlayLabels();
            AccountBridge.PositionManager context = Context;
            global::Trading.Position2 position = context.Position;
            view.a = AppVersion.Label;
            view.C = SymbolLabel;
            view.c = SymbolRules.Normalize(PendingText);
            view.D = SymbolDisplay;
            view.h = context.Orders.HedgeLeg.Symbol;
            view.aF = Settings.Note;
            view.aG = ResolveInstrument();
            view.mfz = ManualConfirmed;
            // Both lists grow in step, so the raw symbol and its alias share an index.
            foreach (string candidate in Candidates) { view.mfw.Add(candidate); view.mfx.Add(ResolveAlias(candidate)); }
            view.mfy = Candidates.Count > 1;
            // Uses the first candidate that differs from the current symbol. Find returns null
            // when every candidate equals it, and a null message becomes StringResources.B().
            view.af = Candidates.Count > 1 ? SymbolAliases.BuildMessage(Settings.Note, Candidates.Find(IsOtherSymbol), SymbolLabel, position != null, context.Orders.GetLive(null).Count, Candidates) ?? StringResources.B() : StringResources.B();
            // First match wins: trading disabled, then context paused, panel block, pending
            // signal, context block, stopping, inactive, and finally ready.
            if (!TradingEnabled)
            { view.B = StringResources.bCa(); view.mdn = MpOverlayColor.Blocked; }
            else if (context.IsPaused)
            { view.B = StringResources.bCB(); view.b = StringResources.bCb(); view.mdn = MpOverlayColor.NearLimit; }
            else if (BlockReason != null)
            { view.B = StringResources.bCC(); view.b = BlockReason; view.mdn = MpOverlayColor.NearLimit; }
            else if (SendStatus != null)
            { view.B = StringResources.Oe(); view.b = PendingSignal != null ? PendingSignal.Title + StringResources.a() + PendingSignal.Details : StringResources.BVU(); view.mdn = MpOverlayColor.Blocked; }
            else if (context.BlockReason != null)
            { view.B = StringResources.bCc(); view.b = context.BlockReason; view.mdn = MpOverlayColor.Blocked; }
            else if (context.IsStopping)
            { view.B = StringResources.bCD(); view.b = StringResources.bCd(); view.mdn = MpOverlayColor.NearLimit; }
            else if (!IsActive)
            { view.B = StringResources.bCE(); view.mdn = MpOverlayColor.Muted; }
            else
            { view.B = StringResources.bCe(); view.mdn = MpOverlayColor.Allowed; }
            view.m = AutoTrade.TradeMode.ToString().ToUpperInvariant();
            view.meo = AutoTrade.autoTradeEnabled;
            view.N = AutoTrade.TradeMode == MpTradeMode.Auto
                ? (AutoTrade.EntryValidator.Count == 0 ? StringResources.bCG() : StringResources.bCf() + AutoTrade.EntryValidator.Source)
                : AutoTrade.TradeMode == MpTradeMode.Assisted ? StringResources.bCF() : StringResources.Zw();
            // Joins one label per entry feed. Prefixed source ids are replaced by the current mode
            // tag.
            foreach (global::Trading.IBarFeed feed in AutoTrade.Entries)
                view.q += (view.q.Length > 0 ? StringResources.a() : StringResources.B()) +
                    (ModeLabels.IsPrefixed(feed.SourceId) ? ModeLabels.GetModeTag(AutoTrade.ScalingMode, AutoTrade.StrictMode) : feed.SourceId);
            if (AutoTrade.Entries.Count == 0) view.q = StringResources.bCg();

            if (AutoTrade.PendingOpp != null)
            {
                global::Trading.OrderRecord opportunity = AutoTrade.PendingOpp;
                view.mep = true;
                view.n = StringResources.bCH() +
                    (opportunity.Kind == MpOppKind.ScaleIn ? StringResources.BvU() : StringResources.Oj()) +
                    StringResources.a() + (AutoTrade.PendingSource != null ? AutoTrade.PendingSource.SourceId : opportunity.Symbol);
                view.O = AutoTrade.DescribeState();
                view.o = opportunity.Reference;
                // An order opportunity is ready when the controller's preview is suppressed,
                // meaning it passed. A scale-in opportunity is ready when its scale order is
                // allowed.
                bool ready = opportunity.Kind == MpOppKind.Order
                    ? Controller.CurrentPreview != null && Controller.CurrentPreview.IsSuppressed
                    : Controller.ScaleOrder != null && Controller.ScaleOrder.State == MpScaleState.Allowed;
                if (opportunity.Kind == MpOppKind.Order && Controller.CurrentPreview != null)
                    view.P = ready
                        ? StringResources.HF() + ValueFormatter.FormatValue(Controller.CurrentPreview.Threshold) + StringResources.Ee() + ValueFormatter.FormatValue(Controller.CurrentPreview.StopLevel) + StringResources.a() +
                          Controller.CurrentPreview.Qty + StringResources.Bs() + Controller.CurrentPreview.Instrument + StringResources.MQ() +
                          global::Trading.NumberFormat.FormatToTick(Controller.CurrentPreview.Price, context.Orders.PrimaryLeg.TickSize)
                        : ValueFormatter.CanonicalName(Controller.CurrentPreview.Reason);
                else if (Controller.ScaleOrder != null)
                    view.P = ready
                        ? StringResources.HK() + Controller.ScaleOrder.Quantity + StringResources.Bs() + Controller.ScaleOrder.OrderSymbol +
                          StringResources.aqg() + ValueFormatter.FormatValue(Controller.ScaleOrder.Preview.BaseShortfall) + StringResources.Ee() + ValueFormatter.FormatValue(Controller.ScaleOrder.Preview.ExitShortfall)
                        : ValueFormatter.CanonicalName(Controller.ScaleOrder.BlockReason);
                // DateTime.MaxValue means the opportunity never expires, so no expiry time is
                // appended.
                if (opportunity.ExpiresAt != DateTime.MaxValue)
                    view.o += (view.o.Length > 0 ? StringResources.a() : StringResources.B()) + StringResources.bCh() +
                        opportunity.ExpiresAt.ToString(StringResources.IF(), Invariant) + StringResources.ku();
                view.meq = ready && CanSend;
            }

            // The adjustment panel appears when adjustments are pending or the context's block
            // reason matches one of these prefixes or exact values.
            if (context.PendingAdjustments.Count > 0 ||
                (context.BlockReason != null &&
                 (context.BlockReason.StartsWith(StringResources.bCI(), StringComparison.Ordinal) ||
                  context.BlockReason.StartsWith(StringResources.bCi(), StringComparison.Ordinal) ||
                  context.BlockReason == StringResources.bCJ() ||
                  context.BlockReason == StringResources.bCj() ||
                  context.BlockReason == StringResources.bCK())))
            {
                view.mer = true;
                StringBuilder adjustments = new StringBuilder();
                foreach (PriceLevel level in context.PendingAdjustments)
                    adjustments.Append(StringResources.bCk() + (level.Units > 0 ? StringResources.HK() : StringResources.B()) + level.Units +
                        StringResources.Bs() + level.Tag + StringResources.a());
                view.p = adjustments.ToString() + (context.BlockReason ?? StringResources.B()) + StringResources.bCL();
            }
            view.d = double.IsNaN(DisplayedPnl) ? StringResources.Ba() : DisplayedPnl.ToString(StringResources.bCl(), Invariant) + StringResources.BUW();

            if (position != null && position.TotalQty > 0)
            {
                view.E = position.QtyText + StringResources.BwF() +
                    (position.Sign > 0 ? StringResources.bCm() : StringResources.bCM()) + StringResources.aN();
                view.mdq = position.Sign > 0 ? MpOverlayColor.Entry : MpOverlayColor.Exit;
            }
            else if (position != null) { view.E = StringResources.bCN(); view.mdq = MpOverlayColor.NearLimit; }

            // Summed over all lots at LastPrice. It stays 0 with no position or no price, which
            // gives the muted colour.
            double openPnl = 0;
            if (position != null && !double.IsNaN(LastPrice))
                foreach (global::Trading.PositionLot lot in position.Lots)
                    openPnl += lot.PnLAt(LastPrice, position.Sign);
            view.e = position != null && position.TotalQty > 0 ? FormatPnl(openPnl) : StringResources.bCn();
            view.mdr = openPnl > 0 ? MpOverlayColor.Entry : openPnl < 0 ? MpOverlayColor.Exit : MpOverlayColor.Muted;
            view.F = FormatPnl(RiskGuard.DayPnl);
            view.mds = RiskGuard.DayPnl > 0 ? MpOverlayColor.Entry : RiskGuard.DayPnl < 0 ? MpOverlayColor.Exit : MpOverlayColor.Muted;
            view.f = StringResources.bCO() + ValueFormatter.FormatValue(RiskGuard.MaxDailyLoss) + StringResources.acQ() + ValueFormatter.FormatValue(RiskGuard.RemainingRealized) + StringResources.bCo() + ValueFormatter.FormatValue(context.Exposure.Capital);
            if (RiskGuard.Blocking && RiskGuard.LimitReached)
            {
                view.f = StringResources.bCP() + view.f;
                view.mdo = MpOverlayColor.Blocked;
                view.mdp = true;
            }
            view.mdt = Settings.Threshold;
            view.mew = Settings.Enabled;
            view.mex = EntryArmed;
            // True only with no position record, a known last price and no pending auto entry.
            view.mdu = position == null && !double.IsNaN(LastPrice) && !AutoTrade.HasPendingEntry;
            OrderRequest plan = Controller.CurrentPlan; Rejection preview = Controller.CurrentPreview;
            // The plan section is filled only when both a plan and its preview exist.
            view.mdv = plan != null && preview != null;
            if (view.mdv)
            {
                // Prefers the preview's own quantity and instrument. It falls back to the plan's
                // quantity and label when the preview has either missing.
                string size = preview.Qty > 0 && preview.Instrument.Length > 0
                    ? preview.Qty + StringResources.Bs() + preview.Instrument
                    : plan.Quantity + StringResources.Bs() + plan.Label;
                view.G = StringResources.BwY() + (plan.Priority > 0 ? StringResources.BwX() : StringResources.Bww()) +
                    ValueFormatter.OrderTypeLabel(plan.OrderType) + StringResources.Bs() + size + (plan.IsEnabled ? StringResources.bCp() : StringResources.B()) +
                    StringResources.BEp() + global::Trading.NumberFormat.FormatToTick(plan.LimitPrice, Tick) + StringResources.MQ() +
                    global::Trading.NumberFormat.FormatToTick(preview.Price, Tick) + StringResources.a() +
                    (preview.IsSuppressed ? StringResources.HF() + ValueFormatter.FormatValue(preview.Threshold) + StringResources.Ee() + ValueFormatter.FormatValue(preview.StopLevel) : preview.Why);
                view.R = ValueFormatter.FormatValue(preview.Threshold) + StringResources.Ee() + ValueFormatter.FormatValue(preview.StopLevel) + StringResources.dL() + ValueFormatter.FormatValue(preview.Target);
                view.mdw = preview.IsSuppressed && CanSend;
                view.g = (AutoTrade.HasPendingEntry ? StringResources.bCq() : StringResources.bCQ()) +
                    (plan.Priority > 0 ? StringResources.BwX() : StringResources.Bww()) + ValueFormatter.OrderTypeLabel(plan.OrderType);
                if (EntryArmed) view.G += StringResources.bCR();
                // Flags an enabled plan whose preview resolved to an instrument other than the
                // plan label.
                if (plan.IsEnabled && preview.Instrument.Length > 0 && preview.Instrument != plan.Label)
                    view.G += StringResources.bCr() + preview.Qty + StringResources.Bs() + preview.Instrument + StringResources.aN();
            }
            view.mdx = PosOpen;
            view.mdy = ScaleQuantity;
            // A later assignment wins, so a context risk message replaces the scale-order text.
            if (PosOpen && Controller.ScaleOrder != null && !Controller.ScaleOrder.Locked)
                view.H = StringResources.bCS() + Controller.ScaleOrder.HedgeQty + StringResources.Bs() + context.Orders.HedgeLeg.Symbol +
                    (Controller.ScaleOrder.Preview != null ? StringResources.aqg() + ValueFormatter.FormatValue(Controller.ScaleOrder.Preview.BaseShortfall) + StringResources.Ee() + ValueFormatter.FormatValue(Controller.ScaleOrder.Preview.ExitShortfall) : StringResources.B());
            if (PosOpen && context.RiskMessage != null)
                view.H = StringResources.bCs() + context.RiskMessage;
            // An open position uses the controller's display snapshot. A plan with no open
            // position uses its preview's rule, and otherwise there is no outcome.
            global::Trading.ScenarioOutcome outcome = position != null && position.TotalQty > 0 ? Controller.GetDisplaySnapshot() : (preview != null ? preview.Rule : null);
            view.I = StringResources.BzB() +
                (position != null && position.TotalQty > 0
                    ? StringResources.BwF() + position.QtyText + StringResources.aN()
                    : (view.mdv
                        ? StringResources.BwF() + (preview.Order.MaxContracts > 0 ? preview.Order.MaxContracts + StringResources.Bs() + (preview.Order.Contract != null ? preview.Order.Contract.Symbol : plan.Label) : plan.Quantity + StringResources.Bs() + plan.Label) + StringResources.bCT()
                        : StringResources.B()));
            double tick = position != null ? position.TickSize : Tick;
            // For a position, the view reads LastPrice as the stop and StopPrice as the target.
            // For a plan, it reads the preview price, or the plan stop without a preview, and
            // TriggerPrice.
            double stopPrice = position != null ? position.LastPrice : plan != null
                ? (preview != null ? preview.Price : plan.StopPrice) : double.NaN;
            double targetPrice = position != null ? position.StopPrice : plan != null ? plan.TriggerPrice : double.NaN;
            view.i = double.IsNaN(stopPrice) ? StringResources.Ba() : global::Trading.NumberFormat.FormatToTick(stopPrice, tick);
            view.j = double.IsNaN(targetPrice) ? StringResources.Ba() : global::Trading.NumberFormat.FormatToTick(targetPrice, tick);
            if (outcome != null && outcome.IsValid)
            {
                view.J = outcome.Protected ? StringResources.HK() + ValueFormatter.FormatValue(outcome.Surplus) : ValueFormatter.FormatValue(outcome.Shortfall);
                view.K = double.IsNaN(outcome.NetPnlAtStop) ? StringResources.Ba()
                    : (outcome.NetPnlAtStop < 0 ? StringResources.Ba() : StringResources.B()) + ValueFormatter.FormatValue(Math.Abs(outcome.NetPnlAtStop));
                view.mdz = !double.IsNaN(outcome.NetPnlAtStop) && outcome.NetPnlAtStop < 0
                    ? MpOverlayColor.Exit : MpOverlayColor.Gain;
            }
            view.mec = position != null ? !double.IsNaN(position.StopPrice) : Settings.ShowBanner;
            view.med = ScaleSettings.UseFixedTarget;
            view.mef = ScaleSettings.FixedTargetTicks;
            view.mee = ScaleSettings.UseLadderTarget;
            view.meg = ScaleSettings.LadderStepTicks;
            view.meh = ScaleSettings.LadderSizeTicks;
            view.mev = PosOpen && !context.IsPaused;

            // Later assignments override earlier ones. The default text comes from ScaleQuantity
            // on the hedge leg. A live unlocked scale order with a price replaces it. With
            // ScaleActive and no usable order, ResolveInstrument supplies the symbol instead.
            string quantityText = ScaleQuantity > 0 ? StringResources.HK() + ScaleQuantity + StringResources.Bs() + context.Orders.HedgeLeg.Symbol : StringResources.BZS();
            if (Controller.ScaleOrder != null && !Controller.ScaleOrder.Locked && Controller.ScaleOrder.Quantity > 0 && !double.IsNaN(Controller.ScaleInPrice))
                quantityText = StringResources.HK() + Controller.ScaleOrder.Quantity + StringResources.Bs() + Controller.ScaleOrder.OrderSymbol;
            if (ScaleActive && ScaleQuantity > 0 && (Controller.ScaleOrder == null || Controller.ScaleOrder.Locked || double.IsNaN(Controller.ScaleInPrice)))
                quantityText = StringResources.HK() + ScaleQuantity + StringResources.Bs() + ResolveInstrument();
            view.L = StringResources.Bwk() + quantityText + StringResources.aN();
            view.mei = PosOpen && CanSend;
            if (Controller.ScaleOrder != null && !Controller.ScaleOrder.Locked &&
                !double.IsNaN(Controller.ScaleInPrice) && Controller.ScaleOrder.State == MpScaleState.Allowed)
                view.k = StringResources.BYM();

            FillScalePreview(view);
            // Set when any live order of the position's strategy would increase exposure.
            bool addsExposure = false;
            if (position != null)
                foreach (global::Trading.Order2 order in context.Orders.GetLive(position.Strategy))
                    if (order.IncreasesExposure) addsExposure = true;
            view.mej = addsExposure || Controller.CurrentPlan != null || !double.IsNaN(Controller.ScaleInPrice);
            view.mek = position != null && position.TotalQty > 0 && position.Status != MpPositionStatus.Closing;
            view.mel = CloseArmed;
            view.l = view.mel ? StringResources.bCU() : position != null && position.Status == MpPositionStatus.Closing ? StringResources.bCt() : StringResources.Bzd();
            view.mes = !context.IsStopping || position != null;
            view.met = CancelCloseArmed;
            view.Q = view.met ? StringResources.bCu() : StringResources.Bze();
            view.meu = context.IsStopping;
            view.mem = false;
            view.r = StatusMessage;
            view.mey = StatusColor;
            // Copies at most the last three messages, oldest first, and all of them when there are
            // fewer.
            for (int index = Math.Max(0, context.Messages.Count - 3); index < context.Messages.Count; index++)
                view.mez.Add(context.Messages[index]);
            FillRiskPanel(view);
            return view;
        }

        static string Money(double amount) { return global::Trading.NumberFormat.FormatRounded(amount); }

        /// <summary>
        /// Fills the scale-in preview only for an open position with an unlocked scale order and a
        /// price. During a scale-in drag, the drag price is used. The resulting size is summed when
        /// every open lot is the order's symbol, so 3 lots of S plus 2 shows 5 of S. Otherwise the
        /// current quantity and the addition are listed separately.
        /// </summary>
        void FillScalePreview(OverlayLabels view)
        {
            global::Trading.Position2 position = Context.Position;
            global::Trading.ScaleState scale = Controller.ScaleOrder;
            double price = Controller.IsDragging && Controller.DragKind == MpLineKind.ScaleIn ? Controller.DragPrice : Controller.ScaleInPrice;
            if (!PosOpen || scale == null || scale.Locked || double.IsNaN(price)) return;
            string symbol = scale.OrderSymbol.Length > 0 ? scale.OrderSymbol : Controller.OrderTag;
            int quantity = scale.Quantity > 0 ? scale.Quantity : Controller.Multiplier;
            bool sameSymbol = true;
            foreach (global::Trading.PositionLot lot in position.Lots)
                if (lot.Quantity > 0 && lot.Symbol != symbol) sameSymbol = false;
            string resulting = sameSymbol
                ? (position.TotalQty + quantity) + StringResources.Bs() + symbol
                : position.QtyText + StringResources.DI() + quantity + StringResources.Bs() + symbol;
            view.mga = true;
            view.ag = StringResources.bCV() + position.QtyText + StringResources.bCv() + quantity + StringResources.Bs() + symbol + StringResources.bCW() + resulting;
            double tick = position.TickSize;
            MpOrderType orderType = Controller.GetOrderTypeForPrice(price);
            global::Trading.ExitScenario scenario = scale.Preview;
            bool hasOutcome = scenario != null && scenario.ExitOutcome != null && scenario.ExitOutcome.IsValid;
            view.aH = StringResources.bCw() + global::Trading.NumberFormat.FormatToTick(price, tick) + StringResources.bCX() + global::Trading.OrderTypeResolver.TypeLabel(orderType) +
                (hasOutcome ? StringResources.bCx() + global::Trading.NumberFormat.FormatToTick(scenario.ExitAverage, tick) : StringResources.B());
            bool allowed = scale.State == MpScaleState.Allowed;
            if (hasOutcome)
                view.ah = StringResources.bCY() + ValueFormatter.FormatValue(scenario.ExitShortfall) + StringResources.bCy() + ValueFormatter.FormatValue(scenario.ExitPrice) +
                    StringResources.acQ() + ValueFormatter.FormatValue(Math.Max(0, scenario.ExitPrice - scenario.ExitShortfall)) +
                    StringResources.bCZ() + ValueFormatter.FormatPlain(scenario.ExitNetPnlAtStop) +
                    StringResources.BKy() + ValueFormatter.FormatPercent(scenario.ExitStopCoverage);
            // Known compensation labels show a fixed text. Any other block shows its reason and
            // detail after the outcome.
            if (!allowed)
                view.ah = (view.ah.Length > 0 ? view.ah + StringResources.BL() : StringResources.B()) +
                    StringResources.bCz() + (CompensationInfo.IsKnownLabel(scale.BlockReason) ? StringResources.bcA() : ValueFormatter.CanonicalName(scale.BlockReason) + (scale.BlockDetail.Length > 0 ? StringResources.a() + scale.BlockDetail : StringResources.B()));
            // A blocked order outranks everything. Otherwise a scenario that meets its threshold
            // shows NearLimit, and all other cases show the scale-in colour.
            view.mgc = !allowed ? MpOverlayColor.Blocked : scenario != null && scenario.MeetsThreshold ? MpOverlayColor.NearLimit : MpOverlayColor.ScaleIn;
            view.mgb = allowed && CanSend && !Controller.IsDragging;
            view.aI = StringResources.bca() + quantity + StringResources.Bs() + symbol;
        }

        /// <summary>
        /// Fills the risk panel from the capital budget. used is the snapshot shortfall, or 0 with
        /// no valid snapshot, and remaining is budget − used. With budget 1000 and ProfitThreshold
        /// 0.8: used 300 leaves 700, shown as Entry; used 850 leaves 150, below 200, shown as
        /// NearLimit; used 1000.5 leaves −0.5, shown as Blocked.
        /// </summary>
        void FillRiskPanel(OverlayLabels view)
        {
            AccountBridge.PositionManager context = Context;
            global::Trading.Position2 position = context.Position;
            double budget = context.Exposure.Capital;
            view.T = AutoTrade.TradeMode == MpTradeMode.Assisted ? StringResources.Byv()
                : AutoTrade.TradeMode == MpTradeMode.Auto ? StringResources.TL() : StringResources.Zw();
            bool hasExposure = position != null && position.TotalQty > 0;
            if (hasExposure)
            {
                double openPnl = 0;
                if (!double.IsNaN(LastPrice))
                    foreach (global::Trading.PositionLot lot in position.Lots)
                        openPnl += lot.PnLAt(LastPrice, position.Sign);
                view.S = StringResources.aCN();
                view.mfb = openPnl < 0 ? MpOverlayColor.Exit : MpOverlayColor.Entry;
                // A stop or target drag takes precedence, then a live scale-in order, and only
                // then the context's own label and colour.
                if (Controller.IsDragging && (Controller.DragKind == MpLineKind.Stop || Controller.DragKind == MpLineKind.Target))
                    view.mfa = StringResources.bcB() + (Controller.DragKind == MpLineKind.Stop ? StringResources.bcC() : StringResources.bcb());
                else if (Controller.ScaleOrder != null && !Controller.ScaleOrder.Locked && !double.IsNaN(Controller.ScaleInPrice))
                    view.mfa = StringResources.bcc();
                else { MpOverlayColor labelColor; view.mfa = context.BuildOverlayLabel(out labelColor); view.mfc = labelColor; }
            }
            else if (position != null) { view.S = StringResources.Bwl(); view.mfb = MpOverlayColor.Entry; }
            else if (Controller.CurrentPlan != null) { view.S = StringResources.Bty(); view.mfb = MpOverlayColor.NearLimit; }
            else { view.S = StringResources.avS(); view.mfb = MpOverlayColor.Muted; }

            global::Trading.ScenarioOutcome snapshot = hasExposure ? context.Snapshot : null;
            double used = snapshot != null && snapshot.IsValid ? snapshot.Shortfall : 0;
            double remaining = budget - used;
            view.mff = used; view.mfg = remaining; view.mfh = budget;
            view.t = Money(used) + StringResources.BUW() +
                (snapshot != null && snapshot.IsValid && snapshot.Protected
                    ? StringResources.bcD() + Money(snapshot.Surplus) + StringResources.aN() : StringResources.B());
            view.U = Money(Math.Max(0, remaining)) + StringResources.bcd() + Money(budget);
            view.u = StringResources.bcE() + Money(used) + StringResources.bce() + Money(Math.Max(0, remaining)) + StringResources.bcd() + Money(budget);
            view.mfd = remaining < -1e-9 ? MpOverlayColor.Blocked : remaining < (1 - context.Exposure.ProfitThreshold) * budget ? MpOverlayColor.NearLimit : MpOverlayColor.Entry;

            // The projected shortfall comes from the first source that applies: a stop or scale-in
            // drag, then a live scale-in preview, then the entry preview when there is no
            // position. NaN leaves the projection rows empty.
            double projected = double.NaN; string projectedLabel = StringResources.B();
            if (hasExposure && Controller.IsDragging && (Controller.DragKind == MpLineKind.Stop || Controller.DragKind == MpLineKind.ScaleIn))
            {
                global::Trading.ScenarioOutcome dragged = Controller.GetDisplaySnapshot();
                if (dragged != null && dragged.IsValid) { projected = dragged.Shortfall; projectedLabel = Controller.DragKind == MpLineKind.Stop ? StringResources.bcf() : StringResources.bcF(); }
            }
            else if (hasExposure && Controller.ScaleOrder != null && !Controller.ScaleOrder.Locked && !double.IsNaN(Controller.ScaleInPrice) && Controller.ScaleOrder.Preview != null && Controller.ScaleOrder.Preview.ExitOutcome != null && Controller.ScaleOrder.Preview.ExitOutcome.IsValid)
            { projected = Controller.ScaleOrder.Preview.ExitShortfall; projectedLabel = StringResources.bcF() + (Controller.ScaleOrder.State == MpScaleState.Allowed ? StringResources.B() : StringResources.bcG()); }
            else if (position == null && Controller.CurrentPreview != null && Controller.CurrentPreview.Rule != null && Controller.CurrentPreview.Rule.IsValid)
            { projected = Controller.CurrentPreview.Rule.Shortfall; projectedLabel = StringResources.bcg() + (Controller.CurrentPreview.IsSuppressed ? StringResources.B() : StringResources.BQn()); }

            if (!double.IsNaN(projected))
            {
                double projectedRemaining = budget - projected;
                view.mfi = projected; view.mfj = projectedRemaining;
                view.V = projectedLabel + StringResources.bcH() + Money(projected) + StringResources.bch() + Money(Math.Max(0, projectedRemaining)) + StringResources.bcd() + Money(budget);
                view.mfe = projectedRemaining < -1e-9 ? MpOverlayColor.Blocked : MpOverlayColor.NearLimit;
            }

            global::Trading.ScaleState scale = Controller.ScaleOrder;
            if (PosOpen && scale != null && !scale.Locked && !double.IsNaN(Controller.ScaleInPrice))
            {
                double tick = position.TickSize;
                double scalePrice = Controller.IsDragging && Controller.DragKind == MpLineKind.ScaleIn ? Controller.DragPrice : Controller.ScaleInPrice;
                view.v = StringResources.BWw() + global::Trading.NumberFormat.FormatToTick(scalePrice, tick) + StringResources.bcI() + scale.Quantity + StringResources.Bs() +
                    (scale.OrderSymbol.Length > 0 ? scale.OrderSymbol : Controller.OrderTag) +
                    (scale.Preview != null && scale.Preview.ExitOutcome != null && scale.Preview.ExitOutcome.IsValid
                        ? StringResources.ark() + ValueFormatter.FormatValue(scale.Preview.ExitShortfall) + StringResources.bci() + global::Trading.NumberFormat.FormatToTick(scale.Preview.ExitAverage, tick)
                        : StringResources.B());

                // The text prefix depends on whether the compensation is positive, zero or
                // negative.
                CompensationInfo compensation = CompensationInfo.Create(scale, Controller.RiskMultiple);
                if (compensation != null)
                {
                    view.W = (compensation.Compensation > 0 ? StringResources.yi()
                        : compensation.Compensation == 0 ? StringResources.XV()
                        : StringResources.BCO()) + compensation.Summary;
                    view.mfk = compensation.Color;
                }
            }
            // Shown only for a pending signal without a Note. Signals with a Note are explained
            // through DescribeSendBlock instead.
            if (SendStatus != null && (PendingSignal == null || PendingSignal.Note.Length == 0))
            {
                view.mfl = true;
                view.w = PendingSignal != null
                    ? PendingSignal.Title + StringResources.BL() + PendingSignal.Details
                    : StringResources.BVU();
            }
        }

        /// <summary>
        /// Rounds to 2 decimals before choosing the sign, so −0.004 prints with no sign. 3.456
        /// prints as 3.46 after StringResources.HK(), and negative values get StringResources.Ba()
        /// before their absolute value.
        /// </summary>
        static string FormatPnl(double amount)
        {
            double rounded = Math.Round(amount, 2);
            return (rounded > 0 ? StringResources.HK() : rounded < 0 ? StringResources.Ba() : StringResources.B()) +
                Math.Abs(rounded).ToString(StringResources.bCl(), Invariant) + StringResources.BUW();
        }

        /// <summary>
        /// Passed to Context.RunWithReason in Update when RiskGuard reports a breach.
        /// </summary>
        void FlattenOnRiskLimit()
        {
            Context.FlattenPosition(StringResources.bcJ(), false);
        }

        void ApplyTargetPlan()
        {
            ScaleSettings.ApplyTarget(Context, LastPrice);
        }

        /// <summary>
        /// The predicate BuildViewModel gives to Candidates.Find to pick a symbol other than the
        /// current one.
        /// </summary>
        bool IsOtherSymbol(string symbol) { return symbol != Settings.Note; }
    }
}
