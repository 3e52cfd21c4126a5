/*
 * Connects a NinjaTrader Account to the trading layer: it checks requests, turns them into
 * NinjaTrader orders, and submits, changes or cancels them, keeping its own mirror of those orders
 * keyed by client ID. Account events arrive on NinjaTrader threads. They are filtered to orders
 * the mirror knows, translated into OrderChange or Execution2 objects, and put on a locked queue.
 * The host later calls DispatchEvents on its own thread to pass them to the Sink. Hook attaches
 * the handlers, and symbols must be registered with RegisterInstrument before any request for them
 * can pass the checks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using MCEPro = VelneFenLib.MCEPro;

namespace AccountBridge
{
    /// <summary>
    /// Concrete <see cref="Trading.IRiskGate"/> bridge onto a live NinjaTrader account.
    /// Account updates arrive on other threads; they are queued and handed to
    /// the <see cref="Sink"/> by <see cref="DispatchEvents"/>.
    /// </summary>
    public sealed class AccountGateway : Trading.IRiskGate
    {
        /// <summary>
        /// (NT) Owning account.
        /// </summary>
        public readonly Account Account;
        /// <summary>
        /// When not null, any request whose IncreasesExposure is set is refused, with this text as
        /// the reason; requests that do not increase exposure still pass.
        /// </summary>
        public string ExposureMessage;
        /// <summary>
        /// Blocks hooking, submitting, changing, cancelling, snapshots and cash reads while true.
        /// </summary>
        public bool IsDisabled;
        /// <summary>
        /// Not null means halted, and the text itself is used as the refusal reason. Hook also
        /// refuses to attach while it is set.
        /// </summary>
        public string HaltReason;
        /// <summary>
        /// Only submission checks this flag; change, cancel and snapshot calls ignore it.
        /// </summary>
        public bool IsLive;
        /// <summary>
        /// Receives every text passed to Report; exceptions it throws are swallowed.
        /// </summary>
        public Action<string> MessageHandler;
        /// <summary>
        /// When set, its result must equal Account.Name for a submit to pass, and it also enables
        /// the check after CreateOrder that the new order belongs to this account.
        /// </summary>
        public Func<string> AccountNameProvider;
        public OrderEntry OrderEntrySource;
        /// <summary>
        /// Hook reads this to decide whether to attach the position and account item handlers, and
        /// Unhook detaches them only if it is still true. When set, every execution also wakes
        /// UpdateCallback.
        /// </summary>
        public bool TracksPositions;
        /// <summary>
        /// Called from NinjaTrader event threads on position updates, account item updates and
        /// (when tracking) executions; its exceptions are swallowed.
        /// </summary>
        public Action UpdateCallback;
        /// <summary>
        /// Receives the new value only for CashValue account item updates.
        /// </summary>
        public Action<double> OnCashValueChanged;
        /// <summary>
        /// Counts refusals from GetRefusal and the account-mismatch check only; CreateOrder and
        /// Submit exceptions are not counted.
        /// </summary>
        public int RejectionCount;
        /// <summary>
        /// Returns null to allow a request or a reason text to refuse it; an exception it throws
        /// also becomes a refusal.
        /// </summary>
        public Func<Trading.Order2, string> OrderValidator;
        /// <summary>
        /// DispatchEvents reads this once per dequeued update, so a sink swapped in mid-dispatch
        /// applies from the next update on.
        /// </summary>
        public Trading.ISignalSink Sink { get { return sink; } set { sink = value; } }

        /// <summary>
        /// (NT) Instruments keyed by mapped symbol.
        /// </summary>
        readonly Dictionary<string, Instrument> instruments = new Dictionary<string, Instrument>();

        /// <summary>
        /// (NT) Local order mirror, keyed by client ID.
        /// </summary>
        readonly Dictionary<string, Order> orders = new Dictionary<string, Order>();

        /// <summary>
        /// (NT) Client IDs whose change is deliberate.
        /// </summary>
        readonly HashSet<string> pendingChanges = new HashSet<string>();

        /// <summary>
        /// (NT) Update queue (see type documentation).
        /// </summary>
        readonly object queueLock = new object();

        /// <summary>
        /// Holds OrderChange and Execution2 objects in arrival order; every access goes through
        /// queueLock.
        /// </summary>
        readonly Queue<object> queue = new Queue<object>();

        /// <summary>
        /// Makes Hook and Unhook idempotent so handlers are never attached twice.
        /// </summary>
        bool hooked;

        Trading.ISignalSink sink;

        /// <param name="account">The (NT) account to bridge.</param>
        public AccountGateway(Account account) {
            // Account may be null; every operation then returns its refusal, false, NaN or empty
            // result.
            Account = account;
        }

        // ------------------------------------------------------------
        // (update) The instrument a mapping resolves to.
        public void RegisterInstrument(string symbol, Instrument instrument) {
            // A null instrument or empty symbol is ignored silently; registering an existing
            // symbol again replaces its instrument.
            if (instrument == null || string.IsNullOrEmpty(symbol)) return;
            instruments[symbol] = instrument;
        }

        // Whether a symbol is already mapped.
        public bool HasInstrument(string symbol) {
            // Dictionary.ContainsKey throws ArgumentNullException for a null symbol.
            return instruments.ContainsKey(symbol);
        }

        // ------------------------------------------------------------
        // (update) The mapped symbol for a (NT) instrument, if any.
        public string FindInstrumentName(Instrument instrument) {
            // Reverse lookup by linear scan over the registrations. An instrument matches by
            // reference or by equal FullName, and when two symbols map to the same instrument the
            // first one enumerated wins. Values are never null because RegisterInstrument rejects
            // null.
            if (instrument == null) return null;
            foreach (KeyValuePair<string, Instrument> kvp in instruments) {
                if (ReferenceEquals(kvp.Value, instrument) || kvp.Value.FullName == instrument.FullName) return kvp.Key;
            }
            return null;
        }

        /// <summary>
        /// (NT) Subscribe to account events. Idempotent.
        /// </summary>
        public void Hook() {
            // If the gateway is disabled or halted at call time, nothing is attached and hooked
            // stays false, so a later call after the gate clears will subscribe.
            if (hooked || Account == null || IsDisabled || HaltReason != null) return;
            Account.OrderUpdate += OnOrderUpdate;
            Account.ExecutionUpdate += OnExecutionUpdate;
            if (TracksPositions) {
                Account.PositionUpdate += OnPositionUpdate;
                Account.AccountItemUpdate += OnAccountItemUpdate;
            }
            hooked = true;
        }

        /// <summary>
        /// Unsubscribe.
        /// </summary>
        public void Unhook() {
            // Exceptions while removing handlers are swallowed so that hooked is still cleared at
            // the end.
            if (!hooked || Account == null) return;
            try {
                Account.OrderUpdate -= OnOrderUpdate;
                Account.ExecutionUpdate -= OnExecutionUpdate;
            } catch { }
            if (TracksPositions) {
                try {
                    Account.PositionUpdate -= OnPositionUpdate;
                    Account.AccountItemUpdate -= OnAccountItemUpdate;
                } catch { }
            }
            hooked = false;
        }

        /// <summary>
        /// Whether the account handlers are currently attached.
        /// </summary>
        public bool Hooked {
            get { return hooked; }
        }

        /// <summary>
        /// Position data is not queued; the update only wakes the host, which reads positions
        /// itself through the snapshot methods.
        /// </summary>
        void OnPositionUpdate(object sender, PositionEventArgs e) {
            Action wake = UpdateCallback;
            if (wake != null) { try { wake(); } catch { } }
        }

        void OnAccountItemUpdate(object sender, AccountItemEventArgs e) {
            Action<double> snapshot;
            try {
                // Only CashValue items reach OnCashValueChanged; every account item update, of any
                // kind, still wakes UpdateCallback afterwards.
                if (e.AccountItem == AccountItem.CashValue) { snapshot = OnCashValueChanged; if (snapshot != null) snapshot(e.Value); }
            } catch { }
            Action wake = UpdateCallback;
            if (wake != null) { try { wake(); } catch { } }
        }

        /// <summary>
        /// (NT) Live account cash value, or <c>NaN</c>.
        /// </summary>
        public double GetCashValue() {
            // NaN means no value is available; callers must test with double.IsNaN because NaN
            // never compares equal to itself.
            if (Account == null || IsDisabled) return double.NaN;
            // The value is requested in US dollars; any exception also yields NaN.
            try { return Account.Get(AccountItem.CashValue, Currency.UsDollar); } catch { return double.NaN; }
        }

        // ------------------------------------------------------------
        // Route an error to the host.
        void Report(string error) {
            // The handler is copied to a local so a concurrent reassignment cannot null it between
            // the test and the call.
            Action<string> handler = MessageHandler;
            if (handler != null) { try { handler(error); } catch { } }
        }

        // ------------------------------------------------------------
        // Decide whether an outbound request may be sent; null when it may.
        string GetRefusal(Trading.Order2 request) {
            // Checks run in a fixed order and the first failure wins: account, halt, disable,
            // live, account name, exposure, validator, registration, master-name consistency.
            if (Account == null) return Resources.StringResources.NoAccountText();
            if (HaltReason != null) return HaltReason;
            if (IsDisabled) return Resources.StringResources.GetCachedText258();
            if (!IsLive) return Resources.StringResources.NotLiveText();
            string expectedName;
            if (AccountNameProvider != null) {
                expectedName = null;
                try { expectedName = AccountNameProvider(); } catch { }
                // A provider that throws leaves expectedName null, which refuses the request
                // unless Account.Name is also null.
                if (expectedName != Account.Name) return Resources.StringResources.GetCachedText259() + Overlays.SymbolRules.Normalize(Account.Name) + Resources.StringResources.GetCachedText260() + Overlays.SymbolRules.Normalize(expectedName) + Resources.StringResources.GetCachedText261();
            }
            if (request.IncreasesExposure && ExposureMessage != null) return ExposureMessage;
            string wrong;
            if (OrderValidator != null) {
                try { wrong = OrderValidator(request); } catch (Exception ex) { wrong = Resources.StringResources.GetCachedText262() + ex.Message; }
                if (wrong != null) return wrong;
            }
            // Requests for symbols never passed to RegisterInstrument are refused here, so
            // CreateOrder below can index instruments safely.
            if (!instruments.ContainsKey(request.Instrument)) return Resources.StringResources.GetCachedText263() + request.Instrument + Resources.StringResources.GetCachedText264();
            Instrument ni = instruments[request.Instrument];
            string registered = null;
            // Failing to read the master name leaves registered null, which skips the consistency
            // check rather than refusing.
            try { registered = ni != null && ni.MasterInstrument != null ? ni.MasterInstrument.Name : null; } catch { }
            // Refuses when the symbol's instrument has a different master name. Example: "ES"
            // registered to an instrument whose master name is "NQ" is refused, while "ES"
            // registered to master "ES" passes.
            if (registered != null && registered != request.Instrument) return Resources.StringResources.GetCachedText265() + request.Instrument + Resources.StringResources.GetCachedText266() + (ni.FullName ?? registered) + Resources.StringResources.GetCachedText261();
            return null;
        }

        // ------------------------------------------------------------
        // (NT) Validate, build and submit.
        public string GetReasonText(Trading.Order2 request) {
            // Returns the broker order ID on success; on any failure it returns null and leaves
            // the reason in request.Comment.
            string refusal = GetRefusal(request);
            if (refusal != null) {
                request.Comment = refusal;
                RejectionCount++;
                // Only refusals are reported to the host and counted; the later CreateOrder,
                // null-order and Submit failures only set Comment.
                Report(Resources.StringResources.GetCachedText267() + request.ClientOrderId + Resources.StringResources.ReasonSeparator() + refusal);
                return null;
            }

            // OrderType 0 maps to Market, Limit and StopMarket map directly, and every other value
            // falls through to StopLimit.
            OrderType ntType = request.OrderType == 0 ? OrderType.Market
                : request.OrderType == MCEPro.MpOrderType.Limit ? OrderType.Limit
                : request.OrderType == MCEPro.MpOrderType.StopMarket ? OrderType.StopMarket
                : OrderType.StopLimit;
            // Each price is passed only for the order types that use it, so a Limit order sends
            // stop 0. NaN prices are replaced by 0.
            double limit = request.OrderType == MCEPro.MpOrderType.Limit || request.OrderType == MCEPro.MpOrderType.StopLimit ? request.LimitPrice : 0;
            double stop = request.OrderType == MCEPro.MpOrderType.StopMarket || request.OrderType == MCEPro.MpOrderType.StopLimit ? request.StopPrice : 0;
            if (double.IsNaN(limit)) limit = 0;
            if (double.IsNaN(stop)) stop = 0;
            // Protective orders are good-till-cancelled; all others are day orders.
            TimeInForce tif = Trading.ProtectiveOrders.IsProtective(request) ? TimeInForce.Gtc : TimeInForce.Day;

            Order order;
            try {
                // The strategy text goes in the OCO position and the client order ID becomes the
                // order name, which IsOurs and the event handlers later use as the key.
                order = Account.CreateOrder(instruments[request.Instrument],
                    request.Side == 0 ? OrderAction.Buy : OrderAction.Sell,
                    ntType, OrderEntrySource, tif, request.Quantity, limit, stop,
                    request.Strategy ?? Resources.StringResources.Empty(), request.ClientOrderId, Globals.MaxDate, null);
            } catch (Exception ex) {
                request.Comment = Resources.StringResources.CreateFailedText() + ex.Message;
                return null;
            }
            if (order == null) {
                request.Comment = Resources.StringResources.NoOrderText();
                return null;
            }
            // This check runs only when AccountNameProvider is set; it refuses an order created
            // against some other Account instance.
            if (AccountNameProvider != null && order.Account != null && !ReferenceEquals(order.Account, Account)) {
                request.Comment = Resources.StringResources.GetCachedText268();
                RejectionCount++;
                Report(Resources.StringResources.GetCachedText267() + request.ClientOrderId + Resources.StringResources.ReasonSeparator() + request.Comment);
                return null;
            }

            // The order is mirrored before Submit so that update events raised while submitting
            // already pass IsOurs.
            lock (orders) { orders[request.ClientOrderId] = order; }
            try {
                Account.Submit(new[] { order });
            } catch (Exception ex) {
                request.Comment = Resources.StringResources.SubmitFailedText() + ex.Message;
                return null;
            }
            // An empty broker ID is replaced by a fixed prefix plus the client ID, so a successful
            // submit never returns null.
            return string.IsNullOrEmpty(order.OrderId) ? Resources.StringResources.GetCachedText269() + request.ClientOrderId : order.OrderId;
        }

        // Change quantity and prices of a mirrored order.
        public bool CanScaleIn(Trading.Order2 request, int quantity, double limit, double stop) {
            // Returns false when gated or when the client ID is not in the mirror; on success the
            // outcome arrives later as queued events.
            if (Account == null || IsDisabled || HaltReason != null) return false;
            Order order;
            lock (orders) {
                if (!orders.TryGetValue(request.ClientOrderId, out order)) return false;
            }
            try {
                // Quantity is always set, while a NaN limit or stop leaves that price unchanged.
                order.QuantityChanged = quantity;
                if (!double.IsNaN(limit)) order.LimitPriceChanged = limit;
                if (!double.IsNaN(stop)) order.StopPriceChanged = stop;
                // The ID is marked pending before Change so that OnOrderUpdate treats the
                // resulting events as deliberate; if Change throws, the mark is removed again.
                lock (pendingChanges) { pendingChanges.Add(request.ClientOrderId); }
                Account.Change(new[] { order });
                return true;
            } catch (Exception ex) {
                lock (pendingChanges) { pendingChanges.Remove(request.ClientOrderId); }
                request.Comment = Resources.StringResources.ChangeFailedText() + ex.Message;
                return false;
            }
        }

        // Cancel a mirrored order.
        public bool IsAllowed(Trading.Order2 request) {
            // Returns true once the cancel is sent; the Cancelled state arrives later through
            // OnOrderUpdate, and the mirror entry is kept.
            if (Account == null || IsDisabled || HaltReason != null) return false;
            Order order;
            lock (orders) {
                if (!orders.TryGetValue(request.ClientOrderId, out order)) return false;
            }
            try {
                Account.Cancel(new[] { order });
                return true;
            } catch (Exception ex) {
                Report(Resources.StringResources.GetCachedText270() + request.ClientOrderId + Resources.StringResources.ErrorSeparator() + ex.Message);
                return false;
            }
        }

        // ------------------------------------------------------------
        // (delegated) Same as GetReasonText.
        public string GetStatusText(Trading.Order2 request) {
            return GetReasonText(request);
        }

        // ------------------------------------------------------------
        // Is this order one of ours?
        bool IsOurs(string name) {
            // The cheap prefix test runs before taking the lock; an order counts as ours only if
            // it has the prefix and is in the mirror.
            if (!Trading.Order2.HasTagPrefix(name)) return false;
            lock (orders) { return orders.ContainsKey(name); }
        }

        // ------------------------------------------------------------
        // (NT) Update thread -> queue (see type documentation).
        void Enqueue(object update) {
            lock (queueLock) { queue.Enqueue(update); }
        }

        /// <summary>
        /// Treats the working, pending and partly filled states as live. OnOrderUpdate uses it to
        /// tell a failed change from a dead order, and FillSnapshot and HasActiveOrders use it to
        /// select orders.
        /// </summary>
        static bool IsActive(OrderState state) {
            return state == OrderState.Accepted || state == OrderState.Working || state == OrderState.ChangeSubmitted || state == OrderState.PartFilled
                || state == OrderState.TriggerPending || state == OrderState.ChangePending || state == OrderState.Submitted;
        }

        /// <summary>
        /// Runs on a NinjaTrader thread and only enqueues; exceptions are reported, never rethrown
        /// into NinjaTrader.
        /// </summary>
        void OnOrderUpdate(object sender, OrderEventArgs evt) {
            try {
                Order order = evt.Order;
                if (order == null || !IsOurs(order.Name)) return;

                bool intentional;
                // True while a change from CanScaleIn is still awaiting its outcome for this
                // order.
                lock (pendingChanges) { intentional = pendingChanges.Contains(order.Name); }
                // Empty when there is no error; otherwise the error code, plus the event comment
                // after a separator when one is present.
                string text = evt.Error == ErrorCode.NoError
                    ? Resources.StringResources.Empty() : evt.Error.ToString() + (string.IsNullOrEmpty(evt.Comment) ? Resources.StringResources.Empty() : Resources.StringResources.CommentSeparator() + evt.Comment);
                bool changeRejected = evt.Error == ErrorCode.UnableToChangeOrder;

                switch (evt.OrderState) {
                    case OrderState.Accepted:
                    case OrderState.ChangeSubmitted:
                    case OrderState.Working:
                        {
                            // Accepted, ChangeSubmitted and Working are all reported as Working,
                            // with the broker order ID carried in Reason.
                            Trading.OrderChange working = new Trading.OrderChange { OrderId = order.Name, Reason = order.OrderId ?? Resources.StringResources.Empty(), NewState = MCEPro.MpOrderState.Working, Message = text };
                            // ChangeSubmitted keeps the pending mark because the change is still
                            // in flight. Accepted or Working settles it as Changed, or as Rejected
                            // when the error is UnableToChangeOrder, and clears the mark.
                            if (intentional && evt.OrderState != OrderState.ChangeSubmitted) { working.EventKind = changeRejected ? MCEPro.MpChangeEvent.Rejected : MCEPro.MpChangeEvent.Changed; lock (pendingChanges) { pendingChanges.Remove(order.Name); } }
                            Enqueue(working);
                        }
                        return;

                    case OrderState.Cancelled:
                    case OrderState.Rejected:
                        // A pending change that ends in Cancelled or Rejected first reports the
                        // change itself as Rejected. If the event says Rejected but the order is
                        // still active, only the change failed, so no terminal state follows.
                        if (intentional) {
                            lock (pendingChanges) { pendingChanges.Remove(order.Name); }
                            Trading.OrderChange tail = new Trading.OrderChange { OrderId = order.Name, Reason = order.OrderId ?? Resources.StringResources.Empty(), NewState = MCEPro.MpOrderState.Working, EventKind = MCEPro.MpChangeEvent.Rejected, Message = text };
                            Enqueue(tail);
                            if (evt.OrderState == OrderState.Rejected && IsActive(order.OrderState)) return;
                        }
                        // Otherwise the order is finished and is reported as Rejected or Cancelled
                        // according to the event.
                        Trading.OrderChange terminal = new Trading.OrderChange { OrderId = order.Name, Reason = order.OrderId ?? Resources.StringResources.Empty(), NewState = evt.OrderState == OrderState.Rejected ? MCEPro.MpOrderState.Rejected : MCEPro.MpOrderState.Cancelled, Message = text };
                        Enqueue(terminal);
                        return;

                    case OrderState.Filled:
                    case OrderState.PartFilled:
                        // Fills are queued by OnExecutionUpdate, not here. A full fill clears a
                        // pending change mark, while a partial fill leaves it in place for the
                        // change's own outcome.
                        if (intentional && evt.OrderState == OrderState.Filled) { lock (pendingChanges) { pendingChanges.Remove(order.Name); } }
                        return;

                    default:
                        // The broker refused our change: announce the failure.
                        if (intentional && changeRejected)
                        {
                            lock (pendingChanges) { pendingChanges.Remove(order.Name); }
                            Trading.OrderChange rejected = new Trading.OrderChange { OrderId = order.Name, Reason = order.OrderId ?? Resources.StringResources.Empty(), NewState = MCEPro.MpOrderState.Working, EventKind = MCEPro.MpChangeEvent.Rejected, Message = text };
                            Enqueue(rejected);
                        }
                        return;
                }
            } catch (Exception ex) {
                Report(Resources.StringResources.GetCachedText271() + ex.Message);
            }
        }

        /// <summary>
        /// When tracking, the host is woken for every execution, even ones that are not ours,
        /// before any filtering.
        /// </summary>
        void OnExecutionUpdate(object sender, ExecutionEventArgs evt) {
            if (TracksPositions) { Action wake = UpdateCallback; if (wake != null) { try { wake(); } catch { } } }
            try {
                Execution execution = evt.Execution;
                if (execution == null || execution.Order == null || !IsOurs(execution.Order.Name)) return;
                Trading.Execution2 fill = new Trading.Execution2();
                // Fields are filled as their names stand here: the client ID goes in ExecutionId
                // and the broker order ID in OrderId.
                fill.ExecutionId = execution.Order.Name;
                fill.OrderId = execution.Order.OrderId ?? Resources.StringResources.Empty();
                // The event's execution ID is preferred, falling back to the execution object's
                // own ID when it is empty.
                fill.Venue = !string.IsNullOrEmpty(evt.ExecutionId) ? evt.ExecutionId : execution.ExecutionId;
                fill.Quantity = evt.Quantity;
                fill.Price = evt.Price;
                fill.Commission = execution.Commission;
                // Times that are not UTC are converted with ToUniversalTime, which treats
                // Unspecified as local time.
                fill.Time = evt.Time.Kind == DateTimeKind.Utc ? evt.Time : evt.Time.ToUniversalTime();
                Enqueue(fill);
            } catch (Exception ex) {
                Report(Resources.StringResources.GetCachedText272() + ex.Message);
            }
        }

        // ------------------------------------------------------------
        // (NT) Release the queued update callbacks.
        public int DispatchEvents() {
            // Called on the host thread. It handles at most 1000 updates per call, leaving the
            // rest for the next call, and returns how many reached the sink.
            int dispatched = 0;
            for (int turns = 0; turns < 1000; turns++) {
                object update;
                bool taken = false;
                try {
                    // The lock is held only while dequeuing, so sink handlers never block the
                    // event threads that enqueue. A break inside the try still releases the lock
                    // through finally.
                    Monitor.Enter(queueLock, ref taken);
                    if (queue.Count == 0) break;
                    update = queue.Dequeue();
                } finally {
                    if (taken) Monitor.Exit(queueLock);
                }
                Trading.ISignalSink target = Sink;
                // With no sink, a dequeued update is discarded and not counted.
                if (target == null) continue;
                try {
                    Trading.OrderChange changed = update as Trading.OrderChange;
                    // A sink exception is reported and the loop moves on to the next update.
                    if (changed != null) { target.Handle(changed); dispatched++; continue; }
                    Trading.Execution2 filled = update as Trading.Execution2;
                    if (filled != null) { target.Process(filled); dispatched++; }
                } catch (Exception ex) {
                    Report(Resources.StringResources.GetCachedText273() + ex.Message);
                }
            }
            return dispatched;
        }

        // ------------------------------------------------------------
        // (NT) NT order state -> broker order state.
        static MCEPro.MpOrderState ToMpState(OrderState state) {
            // Initialized and Submitted both map to Submitted; every unlisted state, such as
            // Accepted or TriggerPending, maps to Working.
            switch (state) {
                case OrderState.Filled: return MCEPro.MpOrderState.Filled;
                case OrderState.PartFilled: return MCEPro.MpOrderState.PartFilled;
                case OrderState.Cancelled: return MCEPro.MpOrderState.Cancelled;
                case OrderState.Rejected: return MCEPro.MpOrderState.Rejected;
                case OrderState.Initialized:
                case OrderState.Submitted: return MCEPro.MpOrderState.Submitted;
                default: return MCEPro.MpOrderState.Working;
            }
        }

        // ------------------------------------------------------------
        // (NT) Snapshot of our orders and the mapped positions.
        public Overlays.OrderBook GetSnapshot() {
            Overlays.OrderBook view = new Overlays.OrderBook();
            // A gated gateway returns an empty book, never null.
            if (Account == null || IsDisabled || HaltReason != null) return view;

            // Enumeration happens under the account's own collection lock so NinjaTrader cannot
            // modify the list mid-loop.
            lock (Account.Orders) {
                foreach (Order order in Account.Orders) {
                    if (order == null || !Trading.Order2.HasTagPrefix(order.Name)) continue;
                    string registered = FindInstrumentName(order.Instrument);
                    if (registered == null) continue;
                    // Every tagged order on a registered instrument is put back into the mirror,
                    // so orders already on the account become known to IsOurs and can be changed
                    // or cancelled.
                    lock (orders) { orders[order.Name] = order; }
                    MCEPro.MpOrderType mpType = order.OrderType == OrderType.Market ? MCEPro.MpOrderType.Market
                        : order.OrderType == OrderType.Limit ? MCEPro.MpOrderType.Limit
                        : order.OrderType == OrderType.StopMarket ? MCEPro.MpOrderType.StopMarket
                        : MCEPro.MpOrderType.StopLimit;
                    // Fields are filled as they stand: broker ID in Symbol, order name in Account,
                    // mapped symbol in Venue, OCO text in ClientOrderId, and filled quantity in
                    // Priority.
                    view.Orders.Add(new Overlays.OrderRecord
                    {
                        Symbol = order.OrderId ?? Resources.StringResources.Empty(), Account = order.Name, Venue = registered, ClientOrderId = order.Oco ?? Resources.StringResources.Empty(),
                        Side = order.OrderAction == OrderAction.Buy || order.OrderAction == OrderAction.BuyToCover ? MCEPro.MpSide.Buy : MCEPro.MpSide.Sell,
                        OrderType = mpType, Quantity = order.Quantity, Priority = order.Filled,
                        LimitPrice = order.LimitPrice, StopPrice = order.StopPrice, AveragePrice = order.AverageFillPrice,
                        State = ToMpState(order.OrderState)
                    });
                }
            }

            lock (Account.Positions) {
                foreach (Position position in Account.Positions) {
                    if (position == null) continue;
                    string registered = FindInstrumentName(position.Instrument);
                    if (registered == null) continue;
                    // Long positions are positive, short negative, and flat 0. Example: long 3
                    // gives 3, and short 2 gives -2.
                    int signed = position.MarketPosition == MarketPosition.Long ? position.Quantity
                        : position.MarketPosition == MarketPosition.Short ? -position.Quantity : 0;
                    // Flat positions are still added here with 0 units, unlike FillSnapshot.
                    view.Levels.Add(new Overlays.PriceLevel { Tag = registered, Units = signed, Price = position.AveragePrice });
                }
            }
            return view;
        }

        // ------------------------------------------------------------
        // (NT) Collect positions and working orders within host-mapped instruments.
        public void FillSnapshot(ICollection<string> mappedSymbols, List<Overlays.PriceLevel> positions, List<Overlays.Notice> working) {
            // Filters by master instrument name against mappedSymbols, where null means every
            // symbol, rather than by registrations or tag prefix, so orders from other sources are
            // included too. Results are appended to the caller's lists without clearing them.
            if (Account == null || IsDisabled || HaltReason != null) return;
            try {
                lock (Account.Positions) {
                    foreach (Position position in Account.Positions) {
                        if (position == null || position.Instrument == null || position.Instrument.MasterInstrument == null) continue;
                        string registered = position.Instrument.MasterInstrument.Name;
                        if (mappedSymbols != null && !mappedSymbols.Contains(registered)) continue;
                        int signed = position.MarketPosition == MarketPosition.Long ? position.Quantity
                            : position.MarketPosition == MarketPosition.Short ? -position.Quantity : 0;
                        // Flat positions are skipped.
                        if (signed != 0) positions.Add(new Overlays.PriceLevel { Tag = registered, Units = signed, Price = position.AveragePrice });
                    }
                }
                lock (Account.Orders) {
                    foreach (Order order in Account.Orders) {
                        if (order == null || order.Instrument == null || order.Instrument.MasterInstrument == null || !IsActive(order.OrderState)) continue;
                        string registered = order.Instrument.MasterInstrument.Name;
                        if (mappedSymbols != null && !mappedSymbols.Contains(registered)) continue;
                        working.Add(new Overlays.Notice { Text = order.Name ?? Resources.StringResources.Empty(), Symbol = registered, IsActive = true });
                    }
                }
            } catch (Exception ex) {
                // If an exception stops the loops partway, the entries added so far stay in the
                // lists.
                Report(Resources.StringResources.GetCachedText274() + ex.Message);
            }
        }

        // ------------------------------------------------------------
        // (NT) Signed position + mean entry price for one symbol.
        public bool GetNetPosition(string symbol, out int quantity, out double averagePrice) {
            // Outputs are set first so callers see 0 and NaN whenever false is returned.
            quantity = 0; averagePrice = double.NaN;
            // Returns false for a symbol that is not registered.
            if (Account == null || IsDisabled || HaltReason != null || string.IsNullOrEmpty(symbol) || !instruments.ContainsKey(symbol)) return false;
            try {
                lock (Account.Positions) {
                    foreach (Position position in Account.Positions) {
                        if (position == null || FindInstrumentName(position.Instrument) != symbol) continue;
                        int signed = position.MarketPosition == MarketPosition.Long ? position.Quantity
                            : position.MarketPosition == MarketPosition.Short ? -position.Quantity : 0;
                        if (signed == 0) continue;
                        // Averages by absolute size. Example: long 2 at 100, then long 1 at 103,
                        // gives (200 + 103) / 3 = 101. When the running quantity returns to 0, the
                        // next position's price starts the average again.
                        averagePrice = (double.IsNaN(averagePrice) || quantity == 0)
                            ? position.AveragePrice
                            : (averagePrice * Math.Abs(quantity) + position.AveragePrice * Math.Abs(signed)) / (Math.Abs(quantity) + Math.Abs(signed));
                        quantity += signed;
                    }
                }
                // Also returns true when nothing matched, leaving quantity 0 and price NaN.
                return true;
            } catch (Exception ex) {
                Report(Resources.StringResources.GetCachedText275() + ex.Message);
                return false;
            }
        }

        // Whether any of our orders on a mapped symbol is still active.
        public bool HasActiveOrders() {
            // Reads the account's order list rather than the mirror, counting only tagged orders
            // on registered instruments.
            if (Account == null || IsDisabled || HaltReason != null) return false;
            lock (Account.Orders) {
                foreach (Order order in Account.Orders) {
                    if (order == null || !Trading.Order2.HasTagPrefix(order.Name) || FindInstrumentName(order.Instrument) == null) continue;
                    if (IsActive(order.OrderState)) return true;
                }
            }
            return false;
        }
    }
}
