/*
 * Holds the chart-overlay state for one position context and turns it, together with the
 * PositionManager's data, into drawable lines, marker pills, summary rows and a side-panel model.
 * That state covers the planned entry used before a position exists, the line being dragged, and a
 * proposed scale-in level. Drags run BeginDrag, then any number of DragTo calls, then CommitDrag
 * or CancelDrag. CommitDrag returns a ChangeRecord, and DescribeChange turns it into a call on the
 * context. The builders read IsDragging, DragKind and DragPrice on every call, so a live drag is
 * drawn next to the current level. Scale-in edits all go through SubmitScaleIn, which replaces
 * ScaleOrder with the context's evaluation, and RefreshScaleIn hands an allowed evaluation to the
 * context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using AccountBridge;
using Resources;
using VelneFenLib.MCEPro;
using Trading;

namespace Overlays
{
    /// <summary>
    /// The builders read position, orders and exposure from Context on every call. The only state
    /// kept between calls is the plan and its preview, the scale-in evaluation, the drag fields and
    /// the note strings.
    /// </summary>
    public sealed class OrderLine
    {
        /// <summary>
        /// Supplies the position, live orders, scale-in registry, exposure math and trade mode that
        /// the methods read. It is set once in the constructor, and most members dereference it
        /// without a null check, so it must not be null.
        /// </summary>
        public readonly PositionManager Context;
        /// <summary>
        /// When true, CanEditLine allows edits even while the context's trade mode is Auto. Nothing
        /// in this class sets it.
        /// </summary>
        public bool ManualOverride;
        public bool IsScaleInEnabled;
        /// <summary>
        /// True from a successful BeginDrag until CommitDrag or CancelDrag. DragKind keeps its last
        /// value after the drag ends, so every reader tests IsDragging before DragKind.
        /// </summary>
        public bool IsDragging;
        public MpLineKind DragKind;
        /// <summary>
        /// Latest result of Context.EvaluateScale for the proposed scale-in level. SubmitScaleIn
        /// and RefreshScaleIn replace it, ResetScaleIn clears it, and the builders hide or show the
        /// scale-in line from it.
        /// </summary>
        public ScaleState ScaleOrder;
        /// <summary>
        /// ApplyPlan and ClearPlan set or clear this together with CurrentPreview, which holds the
        /// context's check of the plan. The no-position builders draw nothing unless both are
        /// present.
        /// </summary>
        public OrderRequest CurrentPlan;
        public Rejection CurrentPreview;
        public RiskProfile ScaleProfile;
        public MpTradeMode TradeMode;
        /// <summary>
        /// While set, UpdateScaleInPrice moves the level with the given price and SubmitScaleIn
        /// marks its request Urgent. Both stop while the scale-in line itself is being dragged.
        /// </summary>
        public bool IsScaleInArmed;
        public IApprovalRule ScaleRule;
        public readonly object SyncRoot = new object();
        public string OrderTag = StringResources.PY();
        /// <summary>
        /// Copied into ScaleRequest.MaxQty on every submit.
        /// </summary>
        public int Multiplier = 1;
        /// <summary>
        /// NaN means no scale-in level is set. Every setter snaps the value to the tick first.
        /// </summary>
        public double ScaleInPrice = double.NaN;
        /// <summary>
        /// Raised each time a scale-in is armed, placed or comes back locked. When Comment is
        /// empty, SubmitScaleIn uses it in the default account text, so each new level gets a new
        /// default.
        /// </summary>
        public int Sequence = 1;
        /// <summary>
        /// DragPrice is the snapped pointer price during a drag and NaN otherwise. DragOrigin is
        /// the level the line had when the drag began. CommitDrag compares the two to decide
        /// whether anything moved.
        /// </summary>
        public double DragPrice = double.NaN;
        public double DragOrigin = double.NaN;
        /// <summary>
        /// Passed to CompensationInfo.Create wherever compensation details are built.
        /// </summary>
        public double RiskMultiple = 1.5;
        /// <summary>
        /// DescribeChange clears the pending stop price when a stop move is applied;
        /// ResetPendingStopMessage and ClearPendingStopPrices clear both values.
        /// </summary>
        public double PendingStopPrice = double.NaN;
        public double PendingStopTrigger = double.NaN;
        /// <summary>
        /// When true, dragging a non-urgent plan's entry moves its stop and trigger prices by the
        /// same amount.
        /// </summary>
        public bool MoveEntryWithStops = true;
        /// <summary>
        /// Description, Note and Comment feed the scale request only while a risk profile is set.
        /// The arm paths and the lock path restore them to their defaults.
        /// </summary>
        public string Description = StringResources.BUi();
        public string Note = StringResources.B();
        public string Comment = StringResources.B();
        /// <summary>
        /// EntryNote and StopNote are appended to the plan entry marker and the panel summary.
        /// BlockNote replaces the approved text in the panel's status row.
        /// </summary>
        public string EntryNote = StringResources.B();
        public string StopNote = StringResources.B();
        public string BlockNote = StringResources.B();
        /// <summary>
        /// When not NaN and the position holds quantity, BuildMarkerRows adds a break-even pill at
        /// this price with BreakEvenNote as its suffix.
        /// </summary>
        public double BreakEvenPrice = double.NaN;
        public string BreakEvenNote = StringResources.B();

        /// <summary>
        /// Only stores the context. Everything else keeps its field default: every price is NaN,
        /// and there is no plan, drag or scale-in.
        /// </summary>
        public OrderLine(PositionManager context)
        {
            Context = context;
        }

        /// <summary>
        /// Returns compensation only for an unlocked scale-in that has a level to show. While the
        /// scale-in line is dragged that level is DragPrice, otherwise ScaleInPrice. A NaN level,
        /// or a missing or locked ScaleOrder, gives null; the level itself is not passed to Create.
        /// </summary>
        public CompensationInfo BuildScaleAdjustment()
        {
            if (ScaleOrder != null && !ScaleOrder.Locked)
            {
                if (!double.IsNaN(IsDragging && DragKind == MpLineKind.ScaleIn ? DragPrice : ScaleInPrice))
                {
                    return CompensationInfo.Create(ScaleOrder, RiskMultiple);
                }
            }
            return null;
        }

        /// <summary>
        /// Stores the plan and keeps Context.PrepareEntry's check of it as CurrentPreview. A null
        /// plan clears the preview, so ApplyPlan(null) acts like ClearPlan but also returns null.
        /// CommitDrag and ShiftPlanEntry route their plan edits through here so plan and preview
        /// never drift apart.
        /// </summary>
        public Rejection ApplyPlan(OrderRequest plan)
        {
            CurrentPlan = plan;
            CurrentPreview = plan != null ? Context.PrepareEntry(plan) : null;
            return CurrentPreview;
        }

        public void ClearPlan()
        {
            CurrentPlan = null;
            CurrentPreview = null;
        }

        /// <summary>
        /// Maps an overlay color to four floats, red, green, blue and alpha, each in 0..1. Every
        /// call returns a new array, so callers may change it. Several kinds share the same values:
        /// Target, Allowed and Protected match, as do Stop and Blocked, and ScaleIn and
        /// ScaleInPreview. BoxBack is the only entry with alpha below 1. Any kind not listed, such
        /// as Text, falls to the default.
        /// </summary>
        public static float[] OverlayColorToRgba(MpOverlayColor color)
        {
            switch (color)
            {
                case MpOverlayColor.Entry:
                    return new float[] { 0.2f, 0.5f, 1f, 1f };
                case MpOverlayColor.Avg:
                    return new float[] { 0f, 0.85f, 0.95f, 1f };
                case MpOverlayColor.ScaleIn:
                    return new float[] { 1f, 0.55f, 0.05f, 1f };
                case MpOverlayColor.Target:
                    return new float[] { 0.15f, 0.8f, 0.35f, 1f };
                case MpOverlayColor.Stop:
                    return new float[] { 0.95f, 0.22f, 0.22f, 1f };
                case MpOverlayColor.Allowed:
                    return new float[] { 0.15f, 0.8f, 0.35f, 1f };
                case MpOverlayColor.NearLimit:
                    return new float[] { 1f, 0.85f, 0.1f, 1f };
                case MpOverlayColor.Blocked:
                    return new float[] { 0.95f, 0.22f, 0.22f, 1f };
                case MpOverlayColor.Protected:
                    return new float[] { 0.15f, 0.8f, 0.35f, 1f };
                case MpOverlayColor.Muted:
                    return new float[] { 0.65f, 0.67f, 0.72f, 1f };
                case MpOverlayColor.ScaleInPreview:
                    return new float[] { 1f, 0.55f, 0.05f, 1f };
                case MpOverlayColor.BreakEven:
                    return new float[] { 0.75f, 0.55f, 1f, 1f };
                case MpOverlayColor.BoxBack:
                    return new float[] { 0.08f, 0.09f, 0.11f, 0.88f };
                default:
                    return new float[] { 0.95f, 0.96f, 0.97f, 1f };
            }
        }

        /// <summary>Which lines may be dragged right now.</summary>
        public bool CanEditLine(MpLineKind kind)
        {
            Position2 p = Context.Position;
            if (p == null) { return CurrentPlan != null && CurrentPreview != null && !CurrentPlan.IsUrgent &&
                    (kind == MpLineKind.Stop || kind == MpLineKind.Target || kind == MpLineKind.Entry); }
            // This test comes before IsOpen, so an opening position with zero quantity is handled
            // here whatever IsOpen reports. A position that is neither this nor open gets false.
            if (p.Status == MpPositionStatus.Opening && p.TotalQty == 0)
            {
                if (Context.TradeMode == MpTradeMode.Auto && !ManualOverride) { return false; }
                if (kind == MpLineKind.Entry) { return Context.GetMovableEntry() != null; }
                return (kind == MpLineKind.Stop || kind == MpLineKind.Target) && Context.BracketEditable;
            }
            if (!p.IsOpen) { return false; }
            if (Context.TradeMode == MpTradeMode.Auto && !ManualOverride) { return false; }
            // Entry, Avg and BreakEven fall through to the final test and return false for an open
            // position.
            if (kind == MpLineKind.PendingAdd) { return FindLiveOrder() != null; }
            return kind == MpLineKind.Stop || kind == MpLineKind.Target || kind == MpLineKind.ScaleIn;
        }

        /// <summary>The live, unconfirmed Limit or StopMarket order of the position's scale-in.</summary>
        public Order2 FindLiveOrder()
        {
            Position2 p = Context.Position;
            if (p == null) { return null; }
            ScaleState g = Context.ScaleIns.FindActiveState(p.Strategy);
            if (g == null) { return null; }
            Order2 order = Context.Orders.FindById(g.OrderId);
            return order != null && order.Live && !order.IsConfirmed && order.Remaining > 0 &&
                (order.OrderType == MpOrderType.Limit || order.OrderType == MpOrderType.StopMarket) ? order : null;
        }

        /// <summary>
        /// Rounds to the nearest multiple of the position's tick, or the primary leg's tick when
        /// there is no position. For example, 4501.37 with tick 0.25 gives 18005.48 ticks, which
        /// rounds to 18005, so 4501.25. Math.Round breaks exact halves toward the even count, so
        /// 0.125 gives 0.
        /// </summary>
        private double SnapToTick(double price)
        {
            Position2 p = Context.Position;
            double tick = p != null ? p.TickSize : Context.Orders.PrimaryLeg.TickSize;
            // The negated test also catches NaN, so a NaN, zero or negative tick uses the
            // fallback.
            if (!(tick > 0d)) { tick = 0.25; }
            return Math.Round(price / tick) * tick;
        }

        /// <summary>
        /// True only while a line is dragged with no position and a plan in place. In that case the
        /// drag edits the plan instead of orders, and GetDisplayPlan and GetDisplayPreview rebuild
        /// the plan at DragPrice on every call.
        /// </summary>
        private bool PlanDrag
        {
            get { return IsDragging && Context.Position == null && CurrentPlan != null; }
        }

        /// <summary>
        /// Returns false without touching state when CanEditLine rejects the kind. Otherwise it
        /// starts the drag, records in DragOrigin the level the line had, and snaps the pointer
        /// into DragPrice. The origin comes from the plan, the active scale-in state, the movable
        /// entry order or the position, depending on the case.
        /// </summary>
        public bool BeginDrag(MpLineKind kind, double price)
        {
            if (!CanEditLine(kind)) { return false; }
            Position2 p = Context.Position;
            IsDragging = true;
            DragKind = kind;
            // With no position, CanEditLine only lets Stop, Target or Entry through when a plan
            // exists, so CurrentPlan is non-null here. Target takes the default branch and reads
            // TriggerPrice.
            if (p == null)
            {
                switch (kind)
                {
                    case MpLineKind.Stop:
                        DragOrigin = CurrentPlan.StopPrice;
                        break;
                    case MpLineKind.Entry:
                        DragOrigin = CurrentPlan.LimitPrice;
                        break;
                    default:
                        DragOrigin = CurrentPlan.TriggerPrice;
                        break;
                }
            }
            else if (kind == MpLineKind.PendingAdd)
            {
                ScaleState state = Context.ScaleIns.FindActiveState(p.Strategy);
                // With no active state the origin is NaN, so CommitDrag's move test cannot treat
                // the drop as a zero move.
                DragOrigin = state != null ? state.MinPrice : double.NaN;
            }
            else if (kind == MpLineKind.Entry)
            {
                Order2 entry = Context.GetMovableEntry();
                // Uses the entry order's last fill price, else its limit price, else its stop
                // price. The marker and panel builders read entry order prices in the same order.
                DragOrigin = entry != null
                    ? (!double.IsNaN(entry.LastFillPrice) ? entry.LastFillPrice : !double.IsNaN(entry.LimitPrice) ? entry.LimitPrice : entry.StopPrice)
                    : double.NaN;
            }
            else
            {
                switch (kind)
                {
                    // These origins match where BuildOverlayLines draws the lines: the target at
                    // the position's StopPrice and the stop at its LastPrice. The ScaleIn line
                    // starts from ScaleInPrice.
                    case MpLineKind.Target:
                        DragOrigin = p.StopPrice;
                        break;
                    case MpLineKind.Stop:
                        DragOrigin = p.LastPrice;
                        break;
                    default:
                        DragOrigin = ScaleInPrice;
                        break;
                }
            }
            DragPrice = SnapToTick(price);
            // A scale-in drag is disarmed so the level stops following the live price. It is then
            // evaluated at once, so ScaleOrder describes the grabbed price from the first frame.
            if (kind == MpLineKind.ScaleIn)
            {
                IsScaleInArmed = false;
                SubmitScaleIn(DragPrice);
            }
            return true;
        }

        /// <summary>
        /// Does nothing outside a drag. Only scale-in drags are re-evaluated on each move; for
        /// other kinds the builders read the updated DragPrice.
        /// </summary>
        public void DragTo(double price)
        {
            if (!IsDragging) { return; }
            DragPrice = SnapToTick(price);
            if (DragKind == MpLineKind.ScaleIn) { SubmitScaleIn(DragPrice); }
        }

        /// <summary>
        /// For a scale-in drag, re-submits the last committed ScaleInPrice so ScaleOrder no longer
        /// describes the abandoned price. Other kinds only end the drag. DragOrigin is left as is
        /// until the next BeginDrag overwrites it.
        /// </summary>
        public void CancelDrag()
        {
            if (IsDragging && DragKind == MpLineKind.ScaleIn && !double.IsNaN(ScaleInPrice)) { SubmitScaleIn(ScaleInPrice); }
            IsDragging = false;
            DragPrice = double.NaN;
        }

        /// <summary>
        /// Ends the drag and reports it as a ChangeRecord: Previous holds the dropped price and
        /// Current holds the origin. DescribeChange passes Previous on as the new level. Returns
        /// null when no drag is running.
        /// </summary>
        public ChangeRecord CommitDrag()
        {
            if (!IsDragging) { return null; }
            // Read before IsDragging is cleared, because PlanDrag depends on IsDragging.
            bool planDrag = PlanDrag;
            IsDragging = false;
            ChangeRecord change = new ChangeRecord { Previous = DragPrice, Current = DragOrigin };
            if (planDrag)
            {
                change.ChangeKind = DragKind == MpLineKind.Entry ? MpChangeKind.PlanEntry
                    : DragKind == MpLineKind.Stop ? MpChangeKind.PlanStop : MpChangeKind.PlanTarget;
                // A move under 1e-9 counts as no change, and the plan is rebuilt and re-checked
                // only when the price really moved. For example, an origin of 4500.00 dropped at
                // 4500.00 gives kind None and leaves the plan alone. A NaN on either side fails
                // the less-than test, so it counts as moved.
                if (!(Math.Abs(change.Previous - change.Current) < 1e-09))
                {
                    // BuildDraggedPlan still reads CurrentPlan and DragPrice here; ApplyPlan then
                    // replaces both the plan and its preview.
                    ApplyPlan(BuildDraggedPlan(DragKind, DragPrice));
                }
                else
                {
                    change.ChangeKind = MpChangeKind.None;
                }
                DragPrice = double.NaN;
                return change;
            }
            if (DragKind == MpLineKind.Stop)
            {
                change.ChangeKind = MpChangeKind.MoveStop;
            }
            else if (DragKind == MpLineKind.Target)
            {
                change.ChangeKind = MpChangeKind.MoveTarget;
            }
            else if (DragKind == MpLineKind.PendingAdd)
            {
                change.ChangeKind = MpChangeKind.MoveAdd;
            }
            else if (DragKind == MpLineKind.Entry)
            {
                change.ChangeKind = MpChangeKind.MoveEntry;
            }
            else
            {
                // The scale-in level is committed right here: it becomes ScaleInPrice and is
                // evaluated again. DescribeChange therefore has no case for SetScaleInPrice.
                change.ChangeKind = MpChangeKind.SetScaleInPrice;
                ScaleInPrice = DragPrice;
                SubmitScaleIn(ScaleInPrice);
            }
            DragPrice = double.NaN;
            // SetScaleInPrice is exempt from the zero-move test, so a committed scale-in level is
            // always reported.
            if (change.ChangeKind != MpChangeKind.SetScaleInPrice && Math.Abs(change.Previous - change.Current) < 1e-09)
            {
                change.ChangeKind = MpChangeKind.None;
            }
            return change;
        }

        /// <summary>
        /// Applies a committed change through the context and returns whatever text that call gives
        /// back. A null change, None, the plan kinds and SetScaleInPrice all return null, because
        /// they need no context call or were already applied in CommitDrag.
        /// </summary>
        public string DescribeChange(ChangeRecord change)
        {
            if (change == null || change.ChangeKind == MpChangeKind.None) { return null; }
            if (change.ChangeKind == MpChangeKind.MoveStop)
            {
                // An applied stop move replaces any stored pending stop price.
                PendingStopPrice = double.NaN;
                return Context.ModifyStop(change.Previous, StringResources.BWG());
            }
            if (change.ChangeKind == MpChangeKind.MoveTarget)
            {
                return Context.ModifyTarget(change.Previous, StringResources.BWG());
            }
            if (change.ChangeKind == MpChangeKind.MoveEntry)
            {
                return Context.MoveEntry(change.Previous);
            }
            if (change.ChangeKind == MpChangeKind.MoveAdd)
            {
                Position2 p = Context.Position;
                ScaleState state = p != null ? Context.ScaleIns.FindActiveState(p.Strategy) : null;
                // If the scale-in state has gone between commit and apply, a fixed message is
                // returned and the context is not called.
                if (state == null) { return StringResources.BWg(); }
                return Context.ReviseScaleLevel(state.Key, change.Previous);
            }
            return null;
        }

        public bool AllowStopWideningWithConfirm
        {
            get { return false; }
            set { }
        }

        public bool HasPendingStopConfirm
        {
            get { return false; }
        }

        /// <summary>
        /// Clears both pending stop values, as ClearPendingStopPrices does, and also returns a
        /// fixed message for the caller to show.
        /// </summary>
        public string ResetPendingStopMessage()
        {
            PendingStopPrice = double.NaN;
            PendingStopTrigger = double.NaN;
            return StringResources.Bvg();
        }

        public void ClearPendingStopPrices()
        {
            PendingStopPrice = double.NaN;
            PendingStopTrigger = double.NaN;
        }

        /// <summary>
        /// Works on a clone, so CurrentPlan stays untouched; GetDisplayPlan calls this on every
        /// redraw of a plan drag. For example, an entry limit at 4500.00 dragged to 4502.50 shifts
        /// by 2.50, so a stop at 4490.00 becomes 4492.50 and a trigger at 4520.00 becomes 4522.50.
        /// That happens only when MoveEntryWithStops is on and the plan is not urgent. Stop and
        /// Target drags change only their own price.
        /// </summary>
        private OrderRequest BuildDraggedPlan(MpLineKind kind, double price)
        {
            OrderRequest plan = CurrentPlan.Clone();
            if (kind == MpLineKind.Entry)
            {
                double shift = price - plan.LimitPrice;
                plan.LimitPrice = price;
                if (MoveEntryWithStops && !plan.IsUrgent)
                {
                    if (!double.IsNaN(plan.StopPrice)) { plan.StopPrice += shift; }
                    if (!double.IsNaN(plan.TriggerPrice)) { plan.TriggerPrice += shift; }
                }
                // The entry's order type is resolved again for the new price against the context's
                // last price and brackets.
                plan.OrderType = ResolveEntryType(plan.Priority, price, plan.OrderType);
            }
            else if (kind == MpLineKind.Stop)
            {
                plan.StopPrice = price;
            }
            else if (kind == MpLineKind.Target)
            {
                plan.TriggerPrice = price;
            }
            return plan;
        }

        /// <summary>
        /// Keeps the current type when the context has no last price and both brackets are NaN.
        /// Otherwise it takes the resolver's answer, except that a StopMarket answer for a plan
        /// that is already StopLimit keeps StopLimit. The plan's Priority is what arrives as the
        /// side argument.
        /// </summary>
        private MpOrderType ResolveEntryType(int side, double price, MpOrderType current)
        {
            if (double.IsNaN(Context.LastPrice) && double.IsNaN(Context.LongBracket) && double.IsNaN(Context.ShortBracket)) { return current; }
            MpOrderType resolved = OrderTypeResolver.ResolveOrderType(side, price, Context.LastPrice, Context.LongBracket, Context.ShortBracket, false);
            if (resolved != MpOrderType.StopMarket || current != MpOrderType.StopLimit) { return resolved; }
            return MpOrderType.StopLimit;
        }

        /// <summary>
        /// Outside a plan drag this is the stored plan. During one it is a fresh clone moved to
        /// DragPrice, so drawing never changes CurrentPlan.
        /// </summary>
        public OrderRequest GetDisplayPlan()
        {
            if (!PlanDrag) { return CurrentPlan; }
            return BuildDraggedPlan(DragKind, DragPrice);
        }

        /// <summary>
        /// During a plan drag this calls PrepareEntry on a freshly built plan each time, and the
        /// result is not stored. AddPlanMarkers and BuildPanelModel each call it, so one redraw
        /// checks the plan more than once.
        /// </summary>
        public Rejection GetDisplayPreview()
        {
            if (!PlanDrag) { return CurrentPreview; }
            return Context.PrepareEntry(GetDisplayPlan());
        }

        /// <summary>
        /// Makes a Market plan follow a new price. The whole plan shifts by the snapped price minus
        /// the current limit, and the stop and trigger move with it unless the plan is urgent. For
        /// example, a limit of 4500.00 and a price of 4500.60 with tick 0.25 snap to 4500.50, a
        /// shift of 0.50. It does nothing for other order types, during a plan drag, for a NaN
        /// price, or for a shift under 1e-9. Unlike a drag, it ignores MoveEntryWithStops.
        /// </summary>
        public void ShiftPlanEntry(double price)
        {
            if (CurrentPlan == null || CurrentPlan.OrderType != MpOrderType.Market || PlanDrag || double.IsNaN(price)) { return; }
            double shift = SnapToTick(price) - CurrentPlan.LimitPrice;
            if (Math.Abs(shift) < 1e-09) { return; }
            OrderRequest plan = CurrentPlan.Clone();
            plan.LimitPrice += shift;
            if (!plan.IsUrgent)
            {
                if (!double.IsNaN(plan.StopPrice)) { plan.StopPrice += shift; }
                if (!double.IsNaN(plan.TriggerPrice)) { plan.TriggerPrice += shift; }
            }
            ApplyPlan(plan);
        }

        /// <summary>
        /// Starts a fresh manual scale-in. It clears the profile and restores the text defaults, so
        /// SubmitScaleIn uses its fallbacks. It raises Sequence, snaps the price and submits the
        /// level unarmed.
        /// </summary>
        public void ArmManualScaleIn(double price)
        {
            ScaleProfile = null;
            Description = StringResources.BUi();
            Note = StringResources.B();
            Comment = StringResources.B();
            TradeMode = MpTradeMode.Manual;
            ScaleInPrice = SnapToTick(price);
            Sequence++;
            IsScaleInArmed = false;
            SubmitScaleIn(ScaleInPrice);
        }

        /// <summary>
        /// Shorthand for PlaceScaleInDetailed in Assisted mode with the default note and comment.
        /// </summary>
        public ScaleState PlaceScaleIn(double price, RiskProfile profile, string description)
        {
            return PlaceScaleInDetailed(price, profile, description, MpTradeMode.Assisted, StringResources.B(), StringResources.B());
        }

        /// <summary>
        /// Like ArmManualScaleIn, but it keeps a risk profile, so SubmitScaleIn uses the given
        /// mode, description, note and comment. An empty description, or a null note or comment,
        /// falls back to defaults. Returns the new evaluation, which is also stored in ScaleOrder.
        /// </summary>
        public ScaleState PlaceScaleInDetailed(double price, RiskProfile profile, string description, MpTradeMode mode, string note, string comment)
        {
            ScaleInPrice = SnapToTick(price);
            Sequence++;
            IsScaleInArmed = false;
            ScaleProfile = profile;
            Description = string.IsNullOrEmpty(description) ? StringResources.Od() : description;
            Note = note ?? StringResources.B();
            Comment = comment ?? StringResources.B();
            TradeMode = mode;
            return SubmitScaleIn(ScaleInPrice);
        }

        /// <summary>
        /// The arm flag is set after ArmManualScaleIn has already submitted, so that first request
        /// is not urgent. Later UpdateScaleInPrice calls move the level and submit as urgent.
        /// </summary>
        public void ArmAssistedScaleIn(double price)
        {
            ArmManualScaleIn(price);
            IsScaleInArmed = true;
        }

        /// <summary>
        /// Moves the level only when it is armed, exists and no drag is running. A NaN price is
        /// ignored, so a missing quote leaves the level where it is.
        /// </summary>
        public void UpdateScaleInPrice(double price)
        {
            if (IsScaleInArmed && !IsDragging && !double.IsNaN(ScaleInPrice) && !double.IsNaN(price))
            {
                ScaleInPrice = SnapToTick(price);
                SubmitScaleIn(ScaleInPrice);
            }
        }

        /// <summary>
        /// Drops the level and its evaluation and restores the defaults. Unlike the arm, place and
        /// lock paths, it leaves Sequence unchanged.
        /// </summary>
        public void ResetScaleIn()
        {
            ScaleInPrice = double.NaN;
            ScaleOrder = null;
            IsScaleInArmed = false;
            ScaleProfile = null;
            Description = StringResources.BUi();
            Note = StringResources.B();
            Comment = StringResources.B();
            TradeMode = MpTradeMode.Manual;
        }

        /// <summary>
        /// Builds a ScaleRequest from the current fields, stores what Context.EvaluateScale returns
        /// in ScaleOrder, and returns it. Without a profile, Strategy and Venue use defaults and
        /// Symbol uses the position's instrument. RequestedQty carries the position's sign, or 0
        /// with no position.
        /// </summary>
        public ScaleState SubmitScaleIn(double price)
        {
            Position2 p = Context.Position;
            RiskProfile profile = ScaleProfile;
            // With a profile, the stored TradeMode is used. Without one, the context's Auto or
            // Assisted mode first maps to Assisted, and the next line turns that into Manual, so a
            // request without a profile is always Manual.
            MpTradeMode mode = profile != null ? TradeMode
                : Context.TradeMode == MpTradeMode.Auto || Context.TradeMode == MpTradeMode.Assisted ? MpTradeMode.Assisted : MpTradeMode.Manual;
            if (profile == null && mode == MpTradeMode.Assisted) { mode = MpTradeMode.Manual; }
            ScaleRequest request = new ScaleRequest();
            request.Mode = mode;
            request.Strategy = profile != null ? Description : StringResources.BUi();
            // A non-empty Comment is used as it is. Otherwise the account text is a fixed prefix
            // followed by Sequence in invariant culture, so Sequence 3 appends the digit 3.
            request.Account = Comment.Length > 0 ? Comment : StringResources.afz() + Sequence.ToString(CultureInfo.InvariantCulture);
            // Uses the profile's account when it is non-empty, else the position's instrument,
            // else the default text.
            request.Symbol = profile != null && profile.Account.Length > 0 ? profile.Account : p != null ? p.Instrument : StringResources.B();
            request.RequestedQty = p != null ? p.Sign : 0;
            request.TargetPrice = price;
            request.Note = OrderTag;
            request.MaxQty = Multiplier;
            request.UseCustomSizer = IsScaleInEnabled;
            request.CustomSizer = ScaleRule;
            request.Profile = profile;
            request.Venue = profile != null ? Note : StringResources.B();
            // Urgent only while armed and not dragging the scale-in line; GetOrderTypeForPrice
            // applies the same test to its armed flag.
            request.Urgent = IsScaleInArmed && (!IsDragging || DragKind != MpLineKind.ScaleIn);
            ScaleOrder = Context.EvaluateScale(request);
            return ScaleOrder;
        }

        /// <summary>
        /// Resolves the order type a scale-in at this price would get. It uses the position's sign
        /// (0 with no position), the context's last price and brackets, and the same armed test as
        /// SubmitScaleIn.
        /// </summary>
        public MpOrderType GetOrderTypeForPrice(double price)
        {
            Position2 p = Context.Position;
            int side = p != null ? p.Sign : 0;
            bool armed = IsScaleInArmed && (!IsDragging || DragKind != MpLineKind.ScaleIn);
            return OrderTypeResolver.ResolveOrderType(side, price, Context.LastPrice, Context.LongBracket, Context.ShortBracket, armed);
        }

        /// <summary>
        /// Without a valid exit outcome the text is just the order type label. Otherwise it appends
        /// a price range from the exit price minus the shortfall, floored at zero, up to the exit
        /// price. It then adds net PnL at stop and stop coverage when they are not NaN. For
        /// example, exit price 120 with shortfall 150 gives a range from 0 to 120.
        /// </summary>
        public static string DescribeScaleInOrder(ScaleState state, MpOrderType type)
        {
            if (state == null || state.Preview == null || state.Preview.ExitOutcome == null || !state.Preview.ExitOutcome.IsValid)
            {
                return ValueFormatter.OrderTypeLabel(type);
            }
            ExitScenario exit = state.Preview;
            StringBuilder sb = new StringBuilder(ValueFormatter.OrderTypeLabel(type));
            sb.Append(StringResources.acQ()).Append(ValueFormatter.FormatValue(Math.Max(0d, exit.ExitPrice - exit.ExitShortfall)))
                .Append(StringResources.gx()).Append(ValueFormatter.FormatValue(exit.ExitPrice));
            if (!double.IsNaN(exit.ExitNetPnlAtStop))
            {
                sb.Append(StringResources.amg()).Append(ValueFormatter.FormatPlain(exit.ExitNetPnlAtStop));
            }
            if (!double.IsNaN(exit.ExitStopCoverage))
            {
                // Every dot in the coverage text is replaced with a comma.
                sb.Append(StringResources.BKy()).Append(NumberFormat.FormatPlain(exit.ExitStopCoverage).Replace('.', ','));
            }
            return sb.ToString();
        }

        /// <summary>
        /// First moves an armed level to the context's last price. If the evaluation is then
        /// Allowed, Context.TryAddScale is asked to act on it by key, and its answer, possibly
        /// null, replaces ScaleOrder. Any other state returns ScaleOrder unchanged.
        /// </summary>
        public ScaleState RefreshScaleIn()
        {
            if (IsScaleInArmed) { UpdateScaleInPrice(Context.LastPrice); }
            if (ScaleOrder == null || ScaleOrder.State != MpScaleState.Allowed) { return ScaleOrder; }
            ScaleState result = Context.TryAddScale(ScaleOrder.Key);
            ScaleOrder = result;
            // A Locked result ends this scale-in the way ResetScaleIn does. It also raises
            // Sequence and keeps the locked state in ScaleOrder, which BuildMarkerRows then hides.
            if (result != null && result.Locked)
            {
                ScaleInPrice = double.NaN;
                Sequence++;
                IsScaleInArmed = false;
                ScaleProfile = null;
                Description = StringResources.BUi();
                Note = StringResources.B();
                Comment = StringResources.B();
                TradeMode = MpTradeMode.Manual;
            }
            return result;
        }

        /// <summary>
        /// Builds the flat list of chart lines in drawing order. That order is entry lines per lot,
        /// an average line, the stop line (two during a stop drag), target, scale-in and pending
        /// add. Each line's price is stored in its Opacity field.
        /// </summary>
        public List<LineSettings> BuildOverlayLines()
        {
            List<LineSettings> lines = new List<LineSettings>();
            PositionManager ctx = Context;
            Position2 p = ctx.Position;
            // With no position, or a position that is neither open nor opening, only the plan lines
            // are drawn.
            if (p == null || !p.IsOpen && p.Status != MpPositionStatus.Opening)
            {
                AddPlanLines(lines);
                return lines;
            }
            // Position lines use the position's tick, while plan lines use the primary leg's tick.
            double tick = p.TickSize;
            ScenarioOutcome snap = ctx.Snapshot;
            // Only lots still holding quantity get an entry line; a lot reduced to zero is
            // skipped.
            foreach (PositionLot lot in p.Lots)
            {
                if (lot.Quantity > 0)
                {
                    LineSettings line = new LineSettings();
                    line.LineKind = MpLineKind.Entry;
                    line.Opacity = lot.EntryPrice;
                    line.FillColor = MpOverlayColor.Entry;
                    line.Caption = StringResources.Sz() + NumberFormat.FormatToTick(lot.EntryPrice, tick) + StringResources.CE() + lot.Quantity
                        + StringResources.Bs() + lot.Symbol + StringResources.CE() + ModeLabel(p);
                    line.Title = StringResources.BWH() + p.Instrument + StringResources.BWh() + p.Strategy + StringResources.a() + lot.Strategy
                        + (p.Venue.Length > 0 ? StringResources.BWI() + p.Venue : StringResources.B());
                    lines.Add(line);
                }
            }
            // The lot count and average come from the context snapshot, not from p.Lots, so a
            // single-lot snapshot draws no average line.
            if (snap.LotCount > 1)
            {
                LineSettings avg = new LineSettings();
                avg.LineKind = MpLineKind.Avg;
                avg.Opacity = snap.AveragePrice;
                avg.FillColor = MpOverlayColor.Avg;
                avg.IsBold = true;
                avg.Caption = StringResources.BWi() + NumberFormat.FormatToTick(snap.AveragePrice, tick) + StringResources.CE() + snap.Summary
                    + StringResources.CE() + NumberFormat.FormatDecimal(snap.HalfExposure) + StringResources.BWJ();
                lines.Add(avg);
            }
            // The stop line is drawn at the position's LastPrice and is left out when that is NaN.
            if (!double.IsNaN(p.LastPrice))
            {
                // During a stop drag, the current stop stays bold and a dashed preview at
                // DragPrice shows the outcome evaluated with that stop. When that outcome is not
                // protected, the preview's tooltip and border grade its shortfall through
                // RiskLabel and RiskColor.
                if (IsDragging && DragKind == MpLineKind.Stop)
                {
                    ScenarioOutcome dragged = ctx.Exposure.EvaluateWithStop(p, DragPrice);
                    LineSettings current = new LineSettings();
                    current.LineKind = MpLineKind.Stop;
                    current.Opacity = p.LastPrice;
                    current.FillColor = MpOverlayColor.Stop;
                    current.IsBold = true;
                    current.Caption = DescribeSnapshot(snap, tick, false);
                    lines.Add(current);
                    LineSettings preview = new LineSettings();
                    preview.LineKind = MpLineKind.Stop;
                    preview.Opacity = DragPrice;
                    preview.FillColor = MpOverlayColor.Stop;
                    preview.IsDashed = true;
                    preview.IsVisible = true;
                    preview.Caption = FormatSnapshotAmount(dragged, tick);
                    preview.Tooltip = dragged.Protected ? StringResources.BTt() : RiskLabel(dragged.Shortfall, ctx.Exposure);
                    preview.BorderColor = dragged.Protected ? MpOverlayColor.Protected : RiskColor(dragged.Shortfall, ctx.Exposure);
                    lines.Add(preview);
                }
                else
                {
                    LineSettings stop = new LineSettings();
                    stop.LineKind = MpLineKind.Stop;
                    stop.Opacity = p.LastPrice;
                    stop.FillColor = MpOverlayColor.Stop;
                    stop.IsVisible = CanEditLine(MpLineKind.Stop);
                    stop.Caption = DescribeSnapshot(snap, tick, false);
                    lines.Add(stop);
                }
                // The last line added is the stop, or the preview during a drag, so the warnings
                // below land on it. A missing stop cover overrides any tooltip. The note for a
                // confirmed stop order only fills an empty tooltip, so it never replaces a drag
                // preview's grade.
                LineSettings last = lines[lines.Count - 1];
                bool confirmed = false;
                foreach (Order2 order in ctx.Orders.GetLive(p.Strategy))
                {
                    if (order.Role == MpOrderRole.Stop && order.IsConfirmed) { confirmed = true; }
                }
                if (p.TotalQty > 0 && !ctx.Ledger.HasStopCoverage(p))
                {
                    last.Tooltip = StringResources.BWj();
                    last.BorderColor = MpOverlayColor.Blocked;
                }
                else if (confirmed && string.IsNullOrEmpty(last.Tooltip))
                {
                    last.Tooltip = StringResources.BWK();
                    last.BorderColor = MpOverlayColor.NearLimit;
                }
            }
            // A target drag mirrors the stop case, but the dashed preview is added first and the
            // current target, only when StopPrice is set, after it.
            if (IsDragging && DragKind == MpLineKind.Target)
            {
                ScenarioOutcome dragged = ctx.Exposure.EvaluateWithPrice(p, DragPrice);
                LineSettings preview = new LineSettings();
                preview.LineKind = MpLineKind.Target;
                preview.Opacity = DragPrice;
                preview.FillColor = MpOverlayColor.Target;
                preview.IsDashed = true;
                preview.IsVisible = true;
                preview.Caption = StringResources.BWk() + FormatBasisRisk(dragged, tick);
                lines.Add(preview);
                if (!double.IsNaN(p.StopPrice))
                {
                    LineSettings current = new LineSettings();
                    current.LineKind = MpLineKind.Target;
                    current.Opacity = p.StopPrice;
                    current.FillColor = MpOverlayColor.Target;
                    current.IsBold = true;
                    current.Caption = StringResources.aNU() + FormatBasisRisk(snap, tick);
                    lines.Add(current);
                }
            }
            else if (!double.IsNaN(p.StopPrice))
            {
                LineSettings target = new LineSettings();
                target.LineKind = MpLineKind.Target;
                target.Opacity = p.StopPrice;
                target.FillColor = MpOverlayColor.Target;
                target.IsVisible = CanEditLine(MpLineKind.Target);
                target.Caption = StringResources.aNU() + FormatBasisRisk(snap, tick);
                lines.Add(target);
            }
            // While the scale-in line is dragged it is drawn at DragPrice. Nothing is drawn until
            // both a level and an evaluation exist. Unlike BuildMarkerRows, a Locked evaluation is
            // still drawn here.
            double scalePrice = IsDragging && DragKind == MpLineKind.ScaleIn ? DragPrice : ScaleInPrice;
            if (!double.IsNaN(scalePrice) && ScaleOrder != null)
            {
                ScaleState state = ScaleOrder;
                bool allowed = state.State == MpScaleState.Allowed;
                LineSettings scale = new LineSettings();
                scale.LineKind = MpLineKind.ScaleIn;
                scale.Opacity = scalePrice;
                scale.FillColor = MpOverlayColor.ScaleIn;
                scale.IsVisible = CanEditLine(MpLineKind.ScaleIn);
                scale.IsDashed = true;
                scale.Caption = DescribeScaleInState(state, scalePrice, tick, ctx.Exposure.Capital);
                scale.Tooltip = allowed ? StringResources.BWL() : StringResources.Oe();
                scale.BorderColor = !allowed ? MpOverlayColor.Blocked
                    : state.Preview != null && state.Preview.MeetsThreshold ? MpOverlayColor.NearLimit : MpOverlayColor.Allowed;
                // The allowed title reads state.Preview without a check, so an Allowed state must
                // carry a Preview.
                scale.Title = allowed
                    ? StringResources.BWi() + NumberFormat.FormatSignedPrice(state.Preview.AverageShift) + StringResources.BWl()
                        + NumberFormat.FormatRounded(state.Preview.ShortfallChange) + StringResources.BWM() + NumberFormat.FormatPlain(state.Preview.BaseStopCoverage)
                        + StringResources.bV() + NumberFormat.FormatPlain(state.Preview.ExitStopCoverage) + StringResources.BWm() + state.PrimaryQty
                        + StringResources.BAz() + state.HedgeQty + StringResources.akH()
                    : state.BlockReason + (state.BlockDetail.Length > 0 ? StringResources.a() + state.BlockDetail : StringResources.B());
                lines.Add(scale);
            }
            // The pending add line comes from the context's registry for the strategy, not from
            // ScaleOrder. A working scale-in order and a newly proposed level can therefore both
            // be drawn.
            ScaleState pending = ctx.ScaleIns.FindActiveState(p.Strategy);
            if (pending != null)
            {
                LineSettings add = new LineSettings();
                add.LineKind = MpLineKind.PendingAdd;
                add.Opacity = pending.MinPrice;
                add.FillColor = MpOverlayColor.ScaleIn;
                add.IsBold = true;
                add.Caption = (pending.State == MpScaleState.Partial ? StringResources.BWn() : StringResources.BWN()) + NumberFormat.FormatToTick(pending.MinPrice, tick)
                    + StringResources.CE() + pending.FilledQty + StringResources.bi() + pending.Quantity + StringResources.Bs() + pending.OrderSymbol;
                // The tooltip is the state's enum name in upper case, for example PARTIAL for the
                // Partial state.
                add.Tooltip = pending.State.ToString().ToUpperInvariant();
                add.BorderColor = MpOverlayColor.NearLimit;
                lines.Add(add);
            }
            return lines;
        }

        /// <summary>
        /// Uses the position's notes in upper case when there are any, else the position's mode
        /// name in upper case.
        /// </summary>
        private static string ModeLabel(Position2 p)
        {
            if (p.Notes.Length <= 0) { return p.Mode.ToString().ToUpperInvariant(); }
            return p.Notes.ToUpperInvariant();
        }

        /// <summary>
        /// Draws the stored plan, not the dragged one, as dashed entry, stop and target lines, and
        /// draws nothing unless both plan and preview exist. All three lines share one status. A
        /// preview that is not suppressed is Blocked. Otherwise the status is NearLimit when the
        /// planned shortfall reaches ProfitThreshold times Capital, else Allowed; with capital 1000
        /// and threshold 0.8, that is a shortfall of 800 or more.
        /// </summary>
        private void AddPlanLines(List<LineSettings> lines)
        {
            OrderRequest plan = CurrentPlan;
            Rejection preview = CurrentPreview;
            if (plan == null || preview == null) { return; }
            double tick = Context.Orders.PrimaryLeg.TickSize;
            ScenarioOutcome outcome = preview.Rule;
            RiskLimits limits = preview.Order;
            // Falls back to fixed text when the limits name no contract or allow zero contracts.
            string size = limits.Contract != null && limits.MaxContracts > 0
                ? limits.MaxContracts + StringResources.Bs() + limits.Contract.Symbol + (plan.IsEnabled ? StringResources.BWO() : StringResources.B())
                : StringResources.BR();
            string status = preview.IsSuppressed ? StringResources.BWL() : StringResources.BWo() + preview.Reason;
            MpOverlayColor statusColor = !preview.IsSuppressed ? MpOverlayColor.Blocked
                : outcome.IsValid && outcome.Shortfall >= Context.Exposure.ProfitThreshold * Context.Exposure.Capital ? MpOverlayColor.NearLimit : MpOverlayColor.Allowed;
            string venue = plan.Venue.Length > 0 ? plan.Venue.ToUpperInvariant() : StringResources.BWP();
            LineSettings entry = new LineSettings();
            entry.LineKind = MpLineKind.Entry;
            entry.Opacity = plan.LimitPrice;
            entry.FillColor = MpOverlayColor.Entry;
            entry.IsDashed = true;
            entry.Caption = StringResources.BWp() + NumberFormat.FormatToTick(plan.LimitPrice, tick) + StringResources.CE() + size + StringResources.CE() + venue;
            entry.Tooltip = status;
            entry.BorderColor = statusColor;
            entry.Title = (plan.Account.Length > 0 ? StringResources.BWH() + plan.Account + StringResources.a() : StringResources.B()) + limits.Name
                + (limits.Group.Length > 0 ? StringResources.a() + limits.Group : StringResources.B())
                + (preview.Detail.Length > 0 && !preview.IsSuppressed ? StringResources.a() + preview.Detail : StringResources.B());
            lines.Add(entry);
            if (!double.IsNaN(plan.StopPrice))
            {
                // With a valid outcome the stop caption shows the scenario PnL, its ratio and the
                // shortfall. Otherwise it shows the limits' maximum daily loss and the status
                // text.
                string caption = outcome.IsValid
                    ? StringResources.BWQ() + NumberFormat.FormatToTick(plan.StopPrice, tick) + StringResources.CE() + NumberFormat.FormatSignedPrice(outcome.ScenarioPnl)
                        + StringResources.BWq() + NumberFormat.FormatSignedRounded(outcome.ScenarioRatio) + StringResources.BWR()
                        + NumberFormat.FormatRounded(outcome.Shortfall) + StringResources.BWr()
                    : StringResources.BWQ() + NumberFormat.FormatToTick(plan.StopPrice, tick) + StringResources.CE() + NumberFormat.FormatGeneral(limits.MaxDailyLoss)
                        + StringResources.BWq() + status;
                LineSettings stop = new LineSettings();
                stop.LineKind = MpLineKind.Stop;
                stop.Opacity = plan.StopPrice;
                stop.FillColor = MpOverlayColor.Stop;
                stop.IsDashed = true;
                stop.Caption = caption;
                stop.Tooltip = status;
                stop.BorderColor = statusColor;
                lines.Add(stop);
            }
            if (!double.IsNaN(plan.TriggerPrice))
            {
                LineSettings target = new LineSettings();
                target.LineKind = MpLineKind.Target;
                target.Opacity = plan.TriggerPrice;
                target.FillColor = MpOverlayColor.Target;
                target.IsDashed = true;
                target.Caption = StringResources.BWS() + (outcome.IsValid ? FormatBasisRisk(outcome, tick) + StringResources.BWs() : NumberFormat.FormatToTick(plan.TriggerPrice, tick));
                lines.Add(target);
            }
        }

        /// <summary>
        /// Builds the caption for a stop outcome: price, signed PnL, ratio, then the surplus when
        /// protected or the shortfall otherwise, then the basis. An invalid outcome gives a fixed
        /// text, and the preview flag only changes the leading text.
        /// </summary>
        public static string DescribeSnapshot(ScenarioOutcome outcome, double tick, bool preview)
        {
            if (!outcome.IsValid) { return StringResources.Pw(); }
            string risk = outcome.Protected
                ? StringResources.HK() + NumberFormat.FormatRounded(outcome.Surplus) + StringResources.BWT()
                : StringResources.Ba() + NumberFormat.FormatRounded(outcome.Shortfall) + StringResources.BUW();
            return (preview ? StringResources.BWt() : StringResources.aNT()) + NumberFormat.FormatToTick(outcome.ScenarioPrice, tick) + StringResources.CE()
                + NumberFormat.FormatSignedPrice(outcome.ScenarioPnl) + StringResources.BWq() + NumberFormat.FormatSignedRounded(outcome.ScenarioRatio)
                + StringResources.BWU() + risk + StringResources.Bs() + outcome.Basis;
        }

        /// <summary>
        /// Short caption for a dragged stop: price plus surplus or shortfall. Unlike
        /// DescribeSnapshot it does not test IsValid, so callers pass freshly evaluated outcomes.
        /// </summary>
        public static string FormatSnapshotAmount(ScenarioOutcome outcome, double tick)
        {
            return StringResources.BWt() + NumberFormat.FormatToTick(outcome.ScenarioPrice, tick) + StringResources.CE()
                + (outcome.Protected
                    ? StringResources.BWV() + NumberFormat.FormatRounded(outcome.Surplus) + StringResources.BUW()
                    : StringResources.BWu() + NumberFormat.FormatRounded(outcome.Shortfall) + StringResources.BUW());
        }

        /// <summary>
        /// Target caption built from the outcome's StopPrice, which is where target lines are
        /// drawn, the net PnL there and the risk ratio. Coverage is added when it is not NaN. An
        /// invalid outcome or a NaN level gives a fixed text.
        /// </summary>
        public static string FormatBasisRisk(ScenarioOutcome outcome, double tick)
        {
            if (!outcome.IsValid || double.IsNaN(outcome.StopPrice)) { return StringResources.Ba(); }
            return NumberFormat.FormatToTick(outcome.StopPrice, tick) + StringResources.CE() + NumberFormat.FormatSigned(outcome.NetPnlAtStop)
                + StringResources.BWv() + NumberFormat.FormatSignedWithSuffix(outcome.StopRiskRatio)
                + (double.IsNaN(outcome.StopCoverage) ? StringResources.B() : StringResources.BWW() + NumberFormat.FormatPlain(outcome.StopCoverage));
        }

        /// <summary>
        /// Builds the caption from the price, then quantity and symbol when positive. It then adds
        /// the exit average, shortfall and exit price when a preview exists, and ends with the
        /// allowed text or the block reason. The state must not be null.
        /// </summary>
        public static string DescribeScaleInState(ScaleState state, double price, double tick, double capital)
        {
            StringBuilder sb = new StringBuilder(StringResources.BWw() + NumberFormat.FormatToTick(price, tick));
            if (state.Quantity > 0)
            {
                sb.Append(StringResources.BWX() + state.Quantity + StringResources.Bs() + state.OrderSymbol);
            }
            ExitScenario exit = state.Preview;
            if (exit != null)
            {
                sb.Append(StringResources.BWx() + NumberFormat.FormatToTick(exit.ExitAverage, tick) + StringResources.BWY() + NumberFormat.FormatRounded(exit.ExitShortfall)
                    + StringResources.bi() + NumberFormat.FormatRounded(exit.ExitPrice) + StringResources.BWr());
            }
            sb.Append(state.State == MpScaleState.Allowed ? StringResources.BWZ() : StringResources.BWy() + state.BlockReason);
            return sb.ToString();
        }

        /// <summary>
        /// Grades a shortfall against capital in three bands. Above capital by more than 1e-9 is
        /// the top band, ProfitThreshold times capital up to capital is the middle band, and
        /// anything lower is the bottom band. With capital 1000 and threshold 0.8, 1000 is middle,
        /// 1000.01 is top and 799 is bottom.
        /// </summary>
        private static string RiskLabel(double shortfall, PositionMath math)
        {
            if (shortfall > math.Capital + 1e-09) { return StringResources.BwA(); }
            if (shortfall >= math.ProfitThreshold * math.Capital) { return StringResources.BWz(); }
            return StringResources.aqX();
        }

        /// <summary>
        /// Uses the same bands as RiskLabel, so labels and colors stay matched only if both change
        /// together.
        /// </summary>
        private static MpOverlayColor RiskColor(double shortfall, PositionMath math)
        {
            if (shortfall > math.Capital + 1e-09) { return MpOverlayColor.Blocked; }
            if (shortfall >= math.ProfitThreshold * math.Capital) { return MpOverlayColor.NearLimit; }
            return MpOverlayColor.Allowed;
        }

        /// <summary>
        /// Chooses the outcome that the summary, panel and GetCurrentRisk show. Stop and target
        /// drags get a drag-adjusted evaluation. A scale-in drag gets the scale-in's exit outcome,
        /// and a pending-add drag gets the exit at DragPrice. With no position, an idle line, or a
        /// missing preview or exit, the context snapshot is used.
        /// </summary>
        public ScenarioOutcome GetDisplaySnapshot()
        {
            Position2 p = Context.Position;
            if (p == null) { return Context.Snapshot; }
            if (IsDragging && DragKind == MpLineKind.Stop) { return Context.Exposure.EvaluateWithStop(p, DragPrice); }
            if (IsDragging && DragKind == MpLineKind.Target) { return Context.Exposure.EvaluateWithPrice(p, DragPrice); }
            if (IsDragging && DragKind == MpLineKind.ScaleIn && ScaleOrder != null && ScaleOrder.Preview != null && ScaleOrder.Preview.ExitOutcome != null) { return ScaleOrder.Preview.ExitOutcome; }
            if (IsDragging && DragKind == MpLineKind.PendingAdd)
            {
                ExitScenario exit = GetScaleDetailAt(DragPrice);
                if (exit != null && exit.ExitOutcome != null) { return exit.ExitOutcome; }
            }
            return Context.Snapshot;
        }

        /// <summary>
        /// Adds a header row first, then warnings, then either a short block when there is nothing
        /// to summarise or the full position rows. The header is highlighted when the outcome has a
        /// stop or any drag is running.
        /// </summary>
        public List<ColorLabel> BuildSummaryRows()
        {
            List<ColorLabel> rows = new List<ColorLabel>();
            Position2 p = Context.Position;
            ScenarioOutcome outcome = GetDisplaySnapshot();
            bool highlighted = outcome.HasStop || IsDragging;
            ColorLabel header = new ColorLabel();
            header.Label = highlighted ? StringResources.BwB() : StringResources.Bwa();
            header.Value = outcome.IsValid ? outcome.Basis : StringResources.B();
            header.TextColor = highlighted ? MpOverlayColor.NearLimit : MpOverlayColor.Protected;
            rows.Add(header);
            AddWarningRows(rows, p);
            // The short block is used with no position, or with an invalid outcome and no
            // quantity. Its planned-risk rows appear only with no position and a valid planned
            // outcome.
            if (p == null || !outcome.IsValid && p.TotalQty == 0)
            {
                ColorLabel empty = new ColorLabel();
                empty.Label = StringResources.zc();
                empty.Value = StringResources.B();
                empty.TextColor = MpOverlayColor.Muted;
                rows.Add(empty);
                if (p == null && CurrentPreview != null && CurrentPreview.Rule != null && CurrentPreview.Rule.IsValid)
                {
                    ScenarioOutcome planned = CurrentPreview.Rule;
                    string size = StringResources.Bwb() + CurrentPreview.Order.MaxContracts + StringResources.Bs()
                        + (CurrentPreview.Order.Contract != null ? CurrentPreview.Order.Contract.Symbol : StringResources.B());
                    rows.Add(Row(size, CurrentPreview.IsSuppressed ? StringResources.BWL() : StringResources.Oe(),
                        CurrentPreview.IsSuppressed ? MpOverlayColor.Allowed : MpOverlayColor.Blocked));
                    rows.Add(Row(StringResources.BwC(), NumberFormat.FormatRounded(planned.Shortfall) + StringResources.BUW(), RiskColor(planned.Shortfall, Context.Exposure)));
                    if (!double.IsNaN(planned.NetPnlAtStop))
                    {
                        rows.Add(Row(StringResources.Bwc(), NumberFormat.FormatRounded(planned.NetPnlAtStop) + StringResources.BwD() + NumberFormat.FormatPlain(planned.StopCoverage),
                            MpOverlayColor.Target));
                    }
                }
                rows.Add(Row(StringResources.Bwd(), NumberFormat.FormatRounded(Context.Exposure.Capital) + StringResources.BUW(), MpOverlayColor.Text));
                return rows;
            }
            double tick = p.TickSize;
            PositionLot first = null;
            // The entry row uses the first lot that ever had quantity, by InitialQuantity, so a
            // lot since reduced to zero still counts. The panel instead uses current Quantity.
            foreach (PositionLot lot in p.Lots)
            {
                if (lot.InitialQuantity > 0)
                {
                    first = lot;
                    break;
                }
            }
            rows.Add(Row(StringResources.BwE(), first != null ? NumberFormat.FormatToTick(first.EntryPrice, tick) : StringResources.Ba(), MpOverlayColor.Entry));
            rows.Add(Row(StringResources.Bwe(), NumberFormat.FormatToTick(outcome.AveragePrice, tick) + StringResources.BwF() + outcome.Summary + StringResources.aN(), MpOverlayColor.Avg));
            rows.Add(Row(StringResources.aaZ(), NumberFormat.FormatToTick(outcome.ScenarioPrice, tick), MpOverlayColor.Stop));
            rows.Add(Row(StringResources.aaz(), NumberFormat.FormatToTick(outcome.StopPrice, tick), MpOverlayColor.Target));
            if (outcome.Protected)
            {
                rows.Add(Row(StringResources.Bwf(), StringResources.HK() + NumberFormat.FormatRounded(outcome.Surplus) + StringResources.BUW(), MpOverlayColor.Protected));
            }
            else
            {
                rows.Add(Row(StringResources.BwG(), NumberFormat.FormatRounded(outcome.Shortfall) + StringResources.BUW(), RiskColor(outcome.Shortfall, Context.Exposure)));
            }
            rows.Add(Row(StringResources.Bwd(), NumberFormat.FormatRounded(Context.Exposure.Capital) + StringResources.BUW(), MpOverlayColor.Text));
            // Remaining budget is shown floored at zero, but its color still turns Blocked when
            // the raw value is negative.
            rows.Add(Row(StringResources.Bwg(), NumberFormat.FormatRounded(Math.Max(0d, outcome.RemainingBudget)) + StringResources.BUW(),
                outcome.RemainingBudget < 0d ? MpOverlayColor.Blocked : MpOverlayColor.Protected));
            rows.Add(Row(StringResources.BwH(), double.IsNaN(outcome.NetPnlAtStop) ? StringResources.Ba() : NumberFormat.FormatRounded(outcome.NetPnlAtStop) + StringResources.BUW(),
                MpOverlayColor.Target));
            rows.Add(Row(StringResources.Bwh(), outcome.Protected ? StringResources.BTt() : NumberFormat.FormatPlain(outcome.StopCoverage), MpOverlayColor.Text));
            rows.Add(Row(StringResources.BwI(), NumberFormat.FormatDecimal(outcome.HalfExposure) + StringResources.BWJ(), MpOverlayColor.Muted));
            return rows;
        }

        private static ColorLabel Row(string label, string value, MpOverlayColor color)
        {
            ColorLabel row = new ColorLabel();
            row.Label = label;
            row.Value = value;
            row.TextColor = color;
            return row;
        }

        /// <summary>
        /// Adds up to three kinds of warning rows in order. The first is an uncovered-stop row
        /// whose text depends on the unprotected policy. Then comes one row per pending adjustment,
        /// and last the context's block reason when it is set. BuildPanelModel builds the same
        /// warnings as sections.
        /// </summary>
        private void AddWarningRows(List<ColorLabel> rows, Position2 p)
        {
            if (p != null && p.TotalQty > 0 && !Context.Ledger.HasStopCoverage(p))
            {
                rows.Add(Row(StringResources.Bwi(), Context.UnprotectedPolicy == MpUnprotectedPolicy.Flatten ? StringResources.Bwj() : StringResources.BwJ(), MpOverlayColor.Blocked));
            }
            foreach (PriceLevel level in Context.PendingAdjustments)
            {
                // Positive units get a leading text, while zero and negative units get none;
                // negative values already carry their own minus.
                rows.Add(Row(StringResources.BwK(), (level.Units > 0 ? StringResources.HK() : StringResources.B()) + level.Units + StringResources.Bs() + level.Tag,
                    MpOverlayColor.Blocked));
            }
            if (Context.BlockReason != null)
            {
                rows.Add(Row(StringResources.aEQ(), Context.BlockReason, MpOverlayColor.NearLimit));
            }
        }

        /// <summary>
        /// Builds the pill markers. With no open or opening position it shows the plan markers,
        /// following any plan drag. A position with no quantity is treated as Pending: entry
        /// markers come from its live entry orders. Otherwise they come from lots, and the average,
        /// break-even, scale-in and pending-add markers follow.
        /// </summary>
        public List<OverlayItem> BuildMarkerRows()
        {
            List<OverlayItem> items = new List<OverlayItem>();
            PositionManager ctx = Context;
            Position2 p = ctx.Position;
            if (p == null || !p.IsOpen && p.Status != MpPositionStatus.Opening)
            {
                AddPlanMarkers(items);
                return items;
            }
            double tick = p.TickSize;
            bool pending = p.TotalQty == 0;
            MpPhase phase = pending ? MpPhase.Pending : MpPhase.Real;
            // For a pending position the outcome is computed on the spot from the exposure lots,
            // sign and the position's prices, instead of using the context snapshot.
            ScenarioOutcome outcome = pending ? ctx.Exposure.Evaluate(ctx.BuildExposureLots(p), p.Sign, p.LastPrice, p.StopPrice, p) : ctx.Snapshot;
            if (pending)
            {
                foreach (Order2 order in ctx.Orders.GetLive(p.Strategy))
                {
                    if (order.Role == MpOrderRole.Entry)
                    {
                        double price = !double.IsNaN(order.LastFillPrice) ? order.LastFillPrice : !double.IsNaN(order.LimitPrice) ? order.LimitPrice : order.StopPrice;
                        bool dragging = IsDragging && DragKind == MpLineKind.Entry;
                        OverlayItem item = new OverlayItem();
                        item.LineKind = MpLineKind.Entry;
                        item.PillIcon = MpPillIcon.Entry;
                        item.Limit = price;
                        item.LabelPrefix = StringResources.Oj();
                        item.Line1 = NumberFormat.FormatToTick(price, tick);
                        item.Line5 = NumberFormat.FormatToTick(price, tick);
                        item.Line2 = StringResources.Bwk() + order.FilledQuantity + StringResources.bi() + order.Quantity + StringResources.Bs() + order.Instrument + StringResources.aN();
                        item.Line4 = StringResources.BwL() + ValueFormatter.OrderTypeLabel(order.OrderType);
                        item.Phase = MpPhase.Pending;
                        item.Color = MpOverlayColor.Entry;
                        item.Line7 = order.ClientOrderId;
                        item.Footer = StringResources.Bwl();
                        item.MutedColor = MpOverlayColor.Entry;
                        // IsEditable is set to the editability flag here. It is set the same way on
                        // the stop, target and scale-in markers below.
                        item.IsEditable = CanEditLine(MpLineKind.Entry);
                        item.IsFaded = dragging;
                        if (ctx.EntryMovePending)
                        {
                            item.Line6 = StringResources.BWK();
                            item.BlockedColor = MpOverlayColor.NearLimit;
                        }
                        items.Add(item);
                        // While the entry is dragged, the original marker fades and a second,
                        // editable Preview marker shows the entry at DragPrice with the full order
                        // quantity.
                        if (dragging && !double.IsNaN(DragPrice))
                        {
                            OverlayItem moved = new OverlayItem();
                            moved.LineKind = MpLineKind.Entry;
                            moved.PillIcon = MpPillIcon.Entry;
                            moved.Limit = DragPrice;
                            moved.LabelPrefix = StringResources.Oj();
                            moved.Line1 = NumberFormat.FormatToTick(DragPrice, tick);
                            moved.Line5 = NumberFormat.FormatToTick(DragPrice, tick);
                            moved.Line2 = StringResources.Bwk() + order.Quantity + StringResources.Bs() + order.Instrument + StringResources.aN();
                            moved.Line4 = StringResources.BwM() + ValueFormatter.OrderTypeLabel(order.OrderType) + StringResources.Bwm();
                            moved.Phase = MpPhase.Preview;
                            moved.Color = MpOverlayColor.Entry;
                            moved.IsEditable = true;
                            moved.Footer = StringResources.Bty();
                            moved.MutedColor = MpOverlayColor.NearLimit;
                            items.Add(moved);
                        }
                    }
                }
            }
            else
            {
                foreach (PositionLot lot in p.Lots)
                {
                    if (lot.Quantity > 0)
                    {
                        // Each lot's PnL is taken at the context's last price for the position's
                        // sign. It is NaN without a last price, which keeps the muted color at
                        // Allowed.
                        double pnl = double.IsNaN(ctx.LastPrice) ? double.NaN : lot.PnLAt(ctx.LastPrice, p.Sign);
                        OverlayItem item = new OverlayItem();
                        item.LineKind = MpLineKind.Entry;
                        item.PillIcon = MpPillIcon.Entry;
                        item.Limit = lot.EntryPrice;
                        item.LabelPrefix = StringResources.Oj();
                        item.Line1 = NumberFormat.FormatToTick(lot.EntryPrice, tick);
                        item.Line5 = NumberFormat.FormatToTick(lot.EntryPrice, tick);
                        item.Line2 = StringResources.Bwk() + lot.Quantity + StringResources.Bs() + lot.Symbol + StringResources.aN();
                        item.Phase = MpPhase.Real;
                        item.Color = MpOverlayColor.Entry;
                        item.Price = pnl;
                        item.Line7 = StringResources.BwN() + p.Strategy + StringResources.a() + lot.Strategy + StringResources.Bwn() + p.Instrument;
                        item.Footer = StringResources.aCN();
                        item.MutedColor = !double.IsNaN(pnl) && pnl < 0d ? MpOverlayColor.Stop : MpOverlayColor.Allowed;
                        items.Add(item);
                    }
                }
                if (outcome.LotCount > 1)
                {
                    OverlayItem avg = new OverlayItem();
                    avg.LineKind = MpLineKind.Avg;
                    avg.PillIcon = MpPillIcon.Avg;
                    avg.Limit = outcome.AveragePrice;
                    avg.LabelPrefix = StringResources.BwO();
                    avg.Line1 = NumberFormat.FormatToTick(outcome.AveragePrice, tick);
                    avg.Line5 = NumberFormat.FormatToTick(outcome.AveragePrice, tick);
                    avg.Line2 = StringResources.Bwk() + outcome.Summary + StringResources.aN();
                    avg.Phase = MpPhase.Real;
                    avg.Color = MpOverlayColor.Avg;
                    items.Add(avg);
                }
            }
            // Dragging a pending entry by a real amount shifts the stop and target markers by the
            // same amount, each as a faded original plus a Preview copy. For example, origin
            // 4500.00 dragged to 4498.00 gives a shift of -2.00, so a stop marker at 4490.00
            // previews at 4488.00.
            if (pending && IsDragging && DragKind == MpLineKind.Entry && !double.IsNaN(DragOrigin) && !double.IsNaN(DragPrice) && Math.Abs(DragPrice - DragOrigin) > 1e-09)
            {
                double shift = DragPrice - DragOrigin;
                if (!double.IsNaN(p.LastPrice))
                {
                    OverlayItem stop = StopMarker(outcome, p.LastPrice, tick, phase);
                    stop.IsFaded = true;
                    items.Add(stop);
                    items.Add(StopMarker(outcome, p.LastPrice + shift, tick, MpPhase.Preview));
                }
                if (!double.IsNaN(p.StopPrice))
                {
                    OverlayItem target = TargetMarker(outcome, p.StopPrice, tick, phase);
                    target.IsFaded = true;
                    items.Add(target);
                    items.Add(TargetMarker(outcome, p.StopPrice + shift, tick, MpPhase.Preview));
                }
            }
            else
            {
                if (!double.IsNaN(p.LastPrice))
                {
                    if (IsDragging && DragKind == MpLineKind.Stop)
                    {
                        OverlayItem current = StopMarker(outcome, p.LastPrice, tick, phase);
                        current.IsFaded = true;
                        items.Add(current);
                        bool hit;
                        bool widening;
                        // EvaluateLevel reports whether the new stop hits a limit and whether it
                        // widens the stop, and the note text and color depend on both.
                        ctx.EvaluateLevel(DragPrice, out hit, out widening);
                        OverlayItem preview = StopMarker(ctx.Exposure.EvaluateWithStop(p, DragPrice), DragPrice, tick, MpPhase.Preview);
                        preview.IsEditable = true;
                        if (hit)
                        {
                            preview.Line6 = widening && AllowStopWideningWithConfirm ? StringResources.Bwo() : widening ? StringResources.BvK() : StringResources.Bvk();
                            preview.BlockedColor = widening && AllowStopWideningWithConfirm ? MpOverlayColor.NearLimit : MpOverlayColor.Blocked;
                        }
                        // A stop at or past the last price for the position's sign replaces the
                        // limit note. For a long (sign 1) with last 4500 and a drag to 4500.25,
                        // (4500 - 4500.25) * 1 <= 0, so it is flagged.
                        if (!double.IsNaN(ctx.LastPrice) && (ctx.LastPrice - DragPrice) * p.Sign <= 0d)
                        {
                            preview.Line6 = StringResources.BwP();
                            preview.BlockedColor = MpOverlayColor.Blocked;
                        }
                        items.Add(preview);
                    }
                    else
                    {
                        OverlayItem stop = StopMarker(outcome, p.LastPrice, tick, phase);
                        stop.IsEditable = CanEditLine(MpLineKind.Stop);
                        bool confirmed = false;
                        foreach (Order2 order in ctx.Orders.GetLive(p.Strategy))
                        {
                            if (order.Role == MpOrderRole.Stop && order.IsConfirmed) { confirmed = true; }
                        }
                        // Same warning order as BuildOverlayLines: a missing stop cover wins over
                        // the note for a confirmed stop order.
                        if (p.TotalQty > 0 && !ctx.Ledger.HasStopCoverage(p))
                        {
                            stop.Line6 = StringResources.BWj();
                            stop.BlockedColor = MpOverlayColor.Blocked;
                        }
                        else if (confirmed)
                        {
                            stop.Line6 = StringResources.BWK();
                            stop.BlockedColor = MpOverlayColor.NearLimit;
                        }
                        items.Add(stop);
                        if (HasPendingStopConfirm)
                        {
                            OverlayItem pendingStop = StopMarker(ctx.Exposure.EvaluateWithStop(p, PendingStopPrice), PendingStopPrice, tick, MpPhase.Preview);
                            pendingStop.Line6 = StringResources.Bwp() + ValueFormatter.FormatValue(PendingStopTrigger) + StringResources.BwQ() + ValueFormatter.FormatValue(ctx.Exposure.Capital);
                            pendingStop.BlockedColor = MpOverlayColor.NearLimit;
                            items.Add(pendingStop);
                        }
                    }
                }
                if (IsDragging && DragKind == MpLineKind.Target)
                {
                    if (!double.IsNaN(p.StopPrice))
                    {
                        OverlayItem current = TargetMarker(outcome, p.StopPrice, tick, phase);
                        current.IsFaded = true;
                        items.Add(current);
                    }
                    OverlayItem preview = TargetMarker(ctx.Exposure.EvaluateWithPrice(p, DragPrice), DragPrice, tick, MpPhase.Preview);
                    preview.IsEditable = true;
                    // Target placement is checked against the last price, or the average price
                    // when there is none. A long target at or below that reference is flagged.
                    double reference = !double.IsNaN(ctx.LastPrice) ? ctx.LastPrice : outcome.AveragePrice;
                    if (!double.IsNaN(reference) && (DragPrice - reference) * p.Sign <= 0d)
                    {
                        preview.Line6 = StringResources.Bwq();
                        preview.BlockedColor = MpOverlayColor.Blocked;
                    }
                    items.Add(preview);
                }
                else if (!double.IsNaN(p.StopPrice))
                {
                    OverlayItem target = TargetMarker(outcome, p.StopPrice, tick, phase);
                    target.IsEditable = CanEditLine(MpLineKind.Target);
                    items.Add(target);
                }
            }
            // The break-even marker is shown only for a position that holds quantity.
            if (!pending && !double.IsNaN(BreakEvenPrice))
            {
                OverlayItem breakEven = new OverlayItem();
                breakEven.LineKind = MpLineKind.BreakEven;
                breakEven.PillIcon = MpPillIcon.Avg;
                breakEven.Limit = BreakEvenPrice;
                breakEven.LabelPrefix = StringResources.Bmn();
                breakEven.Line1 = NumberFormat.FormatToTick(BreakEvenPrice, tick);
                breakEven.Line5 = NumberFormat.FormatToTick(BreakEvenPrice, tick);
                breakEven.Color = MpOverlayColor.BreakEven;
                breakEven.Phase = MpPhase.Real;
                breakEven.Line4 = StringResources.BwR();
                breakEven.Suffix = BreakEvenNote;
                breakEven.AccentColor = MpOverlayColor.Muted;
                breakEven.Line7 = StringResources.Bwr();
                items.Add(breakEven);
            }
            double scalePrice = IsDragging && DragKind == MpLineKind.ScaleIn ? DragPrice : ScaleInPrice;
            // Locked evaluations are hidden here, though BuildOverlayLines still draws them.
            if (!double.IsNaN(scalePrice) && ScaleOrder != null && !ScaleOrder.Locked)
            {
                ScaleState state = ScaleOrder;
                bool allowed = state.State == MpScaleState.Allowed;
                OverlayItem scale = new OverlayItem();
                scale.LineKind = MpLineKind.ScaleIn;
                scale.PillIcon = MpPillIcon.ScaleIn;
                scale.Limit = scalePrice;
                scale.LabelPrefix = StringResources.BwS();
                scale.Line1 = NumberFormat.FormatToTick(scalePrice, tick);
                scale.Line5 = NumberFormat.FormatToTick(scalePrice, tick);
                scale.Color = MpOverlayColor.ScaleInPreview;
                scale.Line2 = state.Quantity > 0
                    ? StringResources.HK() + state.Quantity + StringResources.Bs() + state.OrderSymbol
                    : StringResources.Bws() + OrderTag;
                scale.Phase = MpPhase.Preview;
                scale.IsEditable = CanEditLine(MpLineKind.ScaleIn);
                scale.Line4 = IsScaleInArmed ? StringResources.BwT() : StringResources.Bty();
                if (state.Preview != null)
                {
                    scale.Price = state.Preview.ExitShortfall;
                    scale.Line3 = StringResources.BVw() + ValueFormatter.FormatValue(state.Preview.ExitShortfall);
                    scale.BackColor = !allowed ? MpOverlayColor.Blocked : state.Preview.MeetsThreshold ? MpOverlayColor.NearLimit : MpOverlayColor.ScaleIn;
                }
                if (!allowed)
                {
                    scale.Line6 = ValueFormatter.CanonicalName(state.BlockReason);
                    scale.BlockedColor = MpOverlayColor.Blocked;
                }
                if (state.Preview != null && state.Preview.ExitOutcome != null && state.Preview.ExitOutcome.IsValid)
                {
                    scale.Footnote = StringResources.Bwt() + NumberFormat.FormatToTick(state.Preview.ExitAverage, tick);
                }
                // Compensation is built for every shown scale-in, allowed or not. A null result
                // leaves Detail and its color unset.
                CompensationInfo compensation = CompensationInfo.Create(state, RiskMultiple);
                if (compensation != null)
                {
                    scale.Detail = compensation.Summary;
                    scale.MutedTextColor = compensation.Color;
                }
                scale.Suffix = DescribeScaleInOrder(state, GetOrderTypeForPrice(scalePrice));
                scale.AccentColor = allowed ? MpOverlayColor.Protected : MpOverlayColor.Muted;
                // As in BuildOverlayLines, an Allowed state's Preview is read without a check.
                scale.Line7 = allowed
                    ? StringResources.BwU() + NumberFormat.FormatToTick(state.Preview.ExitAverage, tick) + StringResources.Bwu()
                        + ValueFormatter.FormatPlain(state.Preview.ExitNetPnlAtStop) + StringResources.BKy() + ValueFormatter.FormatPercent(state.Preview.ExitStopCoverage)
                    : state.BlockReason + (state.BlockDetail.Length > 0 ? StringResources.a() + state.BlockDetail : StringResources.B());
                items.Add(scale);
            }
            ScaleState add = ctx.ScaleIns.FindActiveState(p.Strategy);
            if (add != null)
            {
                bool draggingAdd = IsDragging && DragKind == MpLineKind.PendingAdd;
                // The pending add follows DragPrice while it is dragged. The faded original stays
                // at its resting MinPrice.
                double addPrice = draggingAdd ? DragPrice : add.MinPrice;
                if (draggingAdd)
                {
                    OverlayItem original = new OverlayItem();
                    original.LineKind = MpLineKind.PendingAdd;
                    original.PillIcon = MpPillIcon.ScaleIn;
                    original.Limit = add.MinPrice;
                    original.LabelPrefix = StringResources.BwS();
                    original.Color = MpOverlayColor.ScaleIn;
                    original.Phase = MpPhase.Pending;
                    original.IsFaded = true;
                    original.Line5 = NumberFormat.FormatToTick(add.MinPrice, tick);
                    items.Add(original);
                }
                // The exit is evaluated again at the shown price on each call. A null exit, such
                // as one with nothing remaining, leaves the shortfall text and background unset.
                ExitScenario exit = GetScaleDetailAt(addPrice);
                OverlayItem marker = new OverlayItem();
                marker.LineKind = MpLineKind.PendingAdd;
                marker.PillIcon = MpPillIcon.ScaleIn;
                marker.Limit = addPrice;
                marker.LabelPrefix = StringResources.BwS();
                marker.Line1 = NumberFormat.FormatToTick(addPrice, tick);
                marker.Line5 = NumberFormat.FormatToTick(addPrice, tick);
                marker.Color = MpOverlayColor.ScaleIn;
                marker.Line2 = StringResources.HK() + add.Quantity + StringResources.Bs() + add.OrderSymbol
                    + (add.FilledQty > 0 ? StringResources.aM() + add.FilledQty + StringResources.bi() + add.Quantity + StringResources.aN() : StringResources.B());
                marker.Phase = draggingAdd ? MpPhase.Preview : MpPhase.Pending;
                marker.Line4 = draggingAdd ? StringResources.Bty() : add.State == MpScaleState.Partial ? StringResources.bQ() : StringResources.Bwl();
                marker.IsEditable = draggingAdd || CanEditLine(MpLineKind.PendingAdd);
                if (exit != null)
                {
                    marker.Price = exit.ExitShortfall;
                    marker.Line3 = StringResources.BVw() + ValueFormatter.FormatValue(exit.ExitShortfall);
                    // An exit that is not filled gets the Blocked background and a fixed note.
                    marker.BackColor = exit.IsFilled ? MpOverlayColor.ScaleIn : MpOverlayColor.Blocked;
                    if (!exit.IsFilled)
                    {
                        marker.Line6 = ValueFormatter.CanonicalName(StringResources.Btz());
                    }
                    if (exit.ExitOutcome != null && exit.ExitOutcome.IsValid)
                    {
                        marker.Footnote = StringResources.Bwt() + NumberFormat.FormatToTick(exit.ExitAverage, tick);
                    }
                }
                items.Add(marker);
            }
            return items;
        }

        /// <summary>
        /// Evaluates exiting the remaining scale-in quantity at the given price. The remaining
        /// amount comes from the live order when it is found, else from quantity minus filled,
        /// floored at zero; 5 ordered and 2 filled gives 3. Returns null with no position, a NaN
        /// price, no active state or nothing left. The contract is the scale-in's own leg when it
        /// resolves, else the primary leg.
        /// </summary>
        public ExitScenario GetScaleDetailAt(double price)
        {
            Position2 p = Context.Position;
            if (p == null || double.IsNaN(price)) { return null; }
            ScaleState state = Context.ScaleIns.FindActiveState(p.Strategy);
            if (state == null) { return null; }
            Order2 order = Context.Orders.FindById(state.OrderId);
            int remaining = order != null ? order.Remaining : Math.Max(0, state.Quantity - state.FilledQty);
            if (remaining <= 0) { return null; }
            ContractSpec contract = Context.Orders.ResolveLeg(state.OrderSymbol) ?? Context.Orders.PrimaryLeg;
            return Context.Exposure.EvaluateExit(p, contract, remaining, price, Context.Exposure.Capital);
        }

        /// <summary>
        /// Shared builder for stop pills, where the phase picks the status line. A valid outcome
        /// puts the surplus, or the shortfall negated, into Price, so losses read negative. A
        /// shortfall of 250 gives Price -250 and the Stop background; a protected surplus gets the
        /// BreakEven background.
        /// </summary>
        private static OverlayItem StopMarker(ScenarioOutcome outcome, double price, double tick, MpPhase phase)
        {
            OverlayItem item = new OverlayItem();
            item.LineKind = MpLineKind.Stop;
            item.PillIcon = MpPillIcon.Stop;
            item.Limit = price;
            item.LabelPrefix = StringResources.Pw();
            item.Line1 = NumberFormat.FormatToTick(price, tick);
            item.Line5 = NumberFormat.FormatToTick(price, tick);
            item.Color = MpOverlayColor.Stop;
            item.Phase = phase;
            switch (phase)
            {
                case MpPhase.Pending:
                    item.Line4 = StringResources.Bwl();
                    break;
                case MpPhase.Preview:
                    item.Line4 = StringResources.Bty();
                    break;
                default:
                    item.Line4 = StringResources.B();
                    break;
            }
            if (outcome != null && outcome.IsValid)
            {
                item.Price = outcome.Protected ? outcome.Surplus : -outcome.Shortfall;
                item.Line3 = ValueFormatter.FormatPlain(item.Price);
                item.BackColor = outcome.Protected ? MpOverlayColor.BreakEven : MpOverlayColor.Stop;
            }
            return item;
        }

        /// <summary>
        /// Builds target pills the same way as StopMarker. Price is the net PnL at the target when
        /// known, with the Target background at zero or above and the Stop background below zero.
        /// </summary>
        private static OverlayItem TargetMarker(ScenarioOutcome outcome, double price, double tick, MpPhase phase)
        {
            OverlayItem item = new OverlayItem();
            item.LineKind = MpLineKind.Target;
            item.PillIcon = MpPillIcon.Target;
            item.Limit = price;
            item.LabelPrefix = StringResources.amx();
            item.Line1 = NumberFormat.FormatToTick(price, tick);
            item.Line5 = NumberFormat.FormatToTick(price, tick);
            item.Color = MpOverlayColor.Target;
            item.Phase = phase;
            switch (phase)
            {
                case MpPhase.Pending:
                    item.Line4 = StringResources.Bwl();
                    break;
                case MpPhase.Preview:
                    item.Line4 = StringResources.Bty();
                    break;
                default:
                    item.Line4 = StringResources.B();
                    break;
            }
            if (outcome != null && outcome.IsValid && !double.IsNaN(outcome.NetPnlAtStop))
            {
                item.Price = outcome.NetPnlAtStop;
                item.Line3 = ValueFormatter.FormatPlain(item.Price);
                item.BackColor = item.Price >= 0d ? MpOverlayColor.Target : MpOverlayColor.Stop;
            }
            return item;
        }

        /// <summary>
        /// Unlike AddPlanLines this uses the display plan and preview, so plan drags show live.
        /// Stop and target markers are added only when their prices are not NaN.
        /// </summary>
        private void AddPlanMarkers(List<OverlayItem> items)
        {
            OrderRequest plan = GetDisplayPlan();
            Rejection preview = GetDisplayPreview();
            if (plan == null || preview == null) { return; }
            double tick = Context.Orders.PrimaryLeg.TickSize;
            ScenarioOutcome outcome = preview.Rule;
            RiskLimits limits = preview.Order;
            string size = limits.Contract != null && limits.MaxContracts > 0
                ? limits.MaxContracts + StringResources.Bs() + limits.Contract.Symbol + (plan.IsEnabled ? StringResources.Bwv() : StringResources.B())
                : StringResources.BwV() + plan.Label;
            OverlayItem entry = new OverlayItem();
            entry.LineKind = MpLineKind.Entry;
            entry.PillIcon = MpPillIcon.Entry;
            entry.Limit = plan.LimitPrice;
            entry.LabelPrefix = StringResources.Oj();
            entry.Line1 = NumberFormat.FormatToTick(plan.LimitPrice, tick);
            entry.Line5 = NumberFormat.FormatToTick(plan.LimitPrice, tick);
            entry.Line2 = StringResources.Bwk() + size + StringResources.aN();
            // A positive Priority selects one leading text and any other value the alternative.
            // Entry and stop notes are appended only when non-empty.
            entry.Line4 = StringResources.BwW() + (plan.Priority > 0 ? StringResources.BwX() : StringResources.Bww()) + ValueFormatter.OrderTypeLabel(plan.OrderType)
                + (EntryNote.Length > 0 ? StringResources.a() + EntryNote : StringResources.B())
                + (StopNote.Length > 0 ? StringResources.a() + StopNote : StringResources.B());
            entry.Phase = MpPhase.Preview;
            entry.Color = MpOverlayColor.Entry;
            entry.IsEditable = CanEditLine(MpLineKind.Entry);
            entry.Footer = StringResources.Bty();
            entry.MutedColor = MpOverlayColor.NearLimit;
            // A preview that is not suppressed marks the entry with its reason as a blocking note
            // plus the detail when present.
            if (!preview.IsSuppressed)
            {
                entry.Line6 = preview.Why;
                entry.BlockedColor = MpOverlayColor.Blocked;
                entry.Line7 = preview.Reason + (preview.Detail.Length > 0 ? StringResources.a() + preview.Detail : StringResources.B());
            }
            items.Add(entry);
            if (!double.IsNaN(plan.StopPrice))
            {
                OverlayItem stop = StopMarker(outcome, plan.StopPrice, tick, MpPhase.Preview);
                stop.IsEditable = CanEditLine(MpLineKind.Stop);
                items.Add(stop);
            }
            if (!double.IsNaN(plan.TriggerPrice))
            {
                OverlayItem target = TargetMarker(outcome, plan.TriggerPrice, tick, MpPhase.Preview);
                target.IsEditable = CanEditLine(MpLineKind.Target);
                items.Add(target);
            }
        }

        /// <summary>
        /// Builds the side panel. Warnings go into Archive first. Items then hold a placeholder,
        /// the plan view, or the position view. The position view lists entry, average, stop and
        /// target, then risk, budget and exposure, and ends with a scale-in block when a valid exit
        /// outcome exists.
        /// </summary>
        public OverlayGroup BuildPanelModel()
        {
            OverlayGroup group = new OverlayGroup();
            PositionManager ctx = Context;
            Position2 p = ctx.Position;
            if (p != null && p.TotalQty > 0 && !ctx.Ledger.HasStopCoverage(p))
            {
                group.Archive.Add(Section(StringResources.Bwi(), ctx.UnprotectedPolicy == MpUnprotectedPolicy.Flatten ? StringResources.Bwj() : StringResources.BwJ(),
                    MpOverlayColor.Blocked, MpOverlayColor.Blocked));
            }
            foreach (PriceLevel level in ctx.PendingAdjustments)
            {
                group.Archive.Add(Section(StringResources.BwK(), (level.Units > 0 ? StringResources.HK() : StringResources.B()) + level.Units + StringResources.Bs() + level.Tag,
                    MpOverlayColor.Blocked, MpOverlayColor.Blocked));
            }
            if (ctx.BlockReason != null)
            {
                group.Archive.Add(Section(StringResources.aEQ(), ctx.BlockReason, MpOverlayColor.NearLimit, MpOverlayColor.NearLimit));
            }
            // Uses the same no-position test as the other builders, so the panel, lines and
            // markers agree on which view applies.
            if (p == null || !p.IsOpen && p.Status != MpPositionStatus.Opening)
            {
                OrderRequest plan = GetDisplayPlan();
                Rejection preview = GetDisplayPreview();
                if (plan == null || preview == null)
                {
                    group.Items.Add(Section(StringResources.zc(), StringResources.B(), MpOverlayColor.Muted, MpOverlayColor.Muted));
                    group.Items.Add(Section(StringResources.Bwx(), ValueFormatter.FormatValue(ctx.Exposure.Capital), MpOverlayColor.Muted, MpOverlayColor.Text));
                    return group;
                }
                group.Phase = MpPhase.Preview;
                group.Summary = (EntryNote.Length > 0 ? StringResources.BwY() + EntryNote : StringResources.Bty())
                    + (StopNote.Length > 0 ? StringResources.a() + StopNote : StringResources.B());
                double planTick = ctx.Orders.PrimaryLeg.TickSize;
                ScenarioOutcome planned = preview.Rule;
                RiskLimits limits = preview.Order;
                string size = limits.Contract != null && limits.MaxContracts > 0
                    ? limits.MaxContracts + StringResources.Bs() + limits.Contract.Symbol
                    : StringResources.BR();
                group.Items.Add(Section(StringResources.Bwy() + (plan.Priority > 0 ? StringResources.Bwz() : StringResources.BwZ()) + ValueFormatter.OrderTypeLabel(plan.OrderType)
                    + StringResources.aM() + size + StringResources.aN(), NumberFormat.FormatToTick(plan.LimitPrice, planTick), MpOverlayColor.Muted, MpOverlayColor.Text));
                group.Items.Add(Section(StringResources.BXA(), NumberFormat.FormatToTick(plan.LimitPrice, planTick), MpOverlayColor.Muted, MpOverlayColor.Text));
                group.Items.Add(Section(StringResources.BXa(), NumberFormat.FormatToTick(plan.StopPrice, planTick), MpOverlayColor.Stop, MpOverlayColor.Stop));
                group.Items.Add(Section(StringResources.aaz(), double.IsNaN(plan.TriggerPrice) ? StringResources.Ba() : NumberFormat.FormatToTick(plan.TriggerPrice, planTick),
                    MpOverlayColor.Target, MpOverlayColor.Target));
                // A section with only IsActive set is inserted between the price rows and the risk
                // rows.
                group.Items.Add(new OverlaySection { IsActive = true });
                AddRiskSections(group, planned, limits.MaxContracts, StringResources.B());
                group.Items.Add(Section(StringResources.BXB(), preview.Order.MaxContracts > 0 && preview.Instrument.Length > 0
                        ? preview.Order.MaxContracts + StringResources.Bs() + preview.Instrument + (plan.IsEnabled ? StringResources.BXb() : StringResources.B())
                        : StringResources.Ba(),
                    MpOverlayColor.Muted, MpOverlayColor.Text));
                group.Items.Add(Section(StringResources.BXC(), NumberFormat.FormatToTick(preview.Price, planTick), MpOverlayColor.Muted, MpOverlayColor.Stop));
                // Shows the preview's threshold beside its stop level; the color follows the
                // suppressed flag like the status rows.
                group.Items.Add(Section(StringResources.BXc(), ValueFormatter.FormatValue(preview.Threshold) + StringResources.Ee() + ValueFormatter.FormatValue(preview.StopLevel),
                    MpOverlayColor.Muted, preview.IsSuppressed ? MpOverlayColor.Protected : MpOverlayColor.Blocked));
                if (planned.IsValid)
                {
                    group.Items.Add(BudgetSection(planned, StringResources.B()));
                }
                if (planned.IsValid && limits.Contract != null && limits.MaxContracts > 0)
                {
                    group.Items.Add(ExposureSection(limits.MaxContracts + StringResources.Bs() + limits.Contract.Symbol, limits.MaxContracts,
                        limits.MaxContracts * limits.Contract.PointValue, planned.HalfExposure, plan.LimitPrice, StringResources.B()));
                }
                // BlockNote replaces the approved text only when the preview is suppressed and a
                // note is set. The row is then Blocked-colored rather than Allowed.
                bool showBlockNote = preview.IsSuppressed && BlockNote.Length > 0;
                group.Items.Add(Section(StringResources.BXD(), showBlockNote ? BlockNote : preview.IsSuppressed ? StringResources.BWL() : preview.Why,
                    MpOverlayColor.Muted, preview.IsSuppressed && !showBlockNote ? MpOverlayColor.Allowed : MpOverlayColor.Blocked));
                return group;
            }
            double tick = p.TickSize;
            bool pending = p.TotalQty == 0;
            // A pending position is evaluated fresh, while a filled one uses GetDisplaySnapshot so
            // drags show in the panel.
            ScenarioOutcome outcome = pending ? ctx.Exposure.Evaluate(ctx.BuildExposureLots(p), p.Sign, p.LastPrice, p.StopPrice, p) : GetDisplaySnapshot();
            bool previewing = IsDragging || HasPendingStopConfirm;
            group.Phase = pending ? MpPhase.Pending : previewing ? MpPhase.Preview : MpPhase.Real;
            group.Summary = pending ? StringResources.Bwl() : previewing ? StringResources.Bty() : StringResources.B();
            PositionLot first = null;
            foreach (PositionLot lot in p.Lots)
            {
                if (lot.Quantity > 0)
                {
                    first = lot;
                    break;
                }
            }
            // Sums current lot quantities. For a pending position this is replaced by the
            // remaining quantity of its live entry orders; orders with 2 and 3 remaining give 5.
            // The entry price shown is then the last such order's price.
            int quantity = 0;
            foreach (PositionLot lot in p.Lots)
            {
                if (lot.Quantity > 0) { quantity += lot.Quantity; }
            }
            if (pending)
            {
                int working = 0;
                double price = double.NaN;
                string symbol = StringResources.B();
                foreach (Order2 order in ctx.Orders.GetLive(p.Strategy))
                {
                    if (order.Role == MpOrderRole.Entry)
                    {
                        working += order.Remaining;
                        price = !double.IsNaN(order.LastFillPrice) ? order.LastFillPrice : !double.IsNaN(order.LimitPrice) ? order.LimitPrice : order.StopPrice;
                        symbol = order.Instrument;
                    }
                }
                quantity = working;
                group.Items.Add(Section(StringResources.BXd() + working + StringResources.Bs() + symbol + StringResources.aN(), NumberFormat.FormatToTick(price, tick),
                    MpOverlayColor.Muted, MpOverlayColor.Text));
            }
            else
            {
                group.Items.Add(Section(StringResources.BXE() + p.QtyText + StringResources.aN(), first != null ? NumberFormat.FormatToTick(first.EntryPrice, tick) : StringResources.Ba(),
                    MpOverlayColor.Muted, MpOverlayColor.Text));
            }
            group.Items.Add(Section(StringResources.BXA(), NumberFormat.FormatToTick(outcome.AveragePrice, tick), MpOverlayColor.Muted, MpOverlayColor.Text));
            group.Items.Add(Section(StringResources.BXa(), NumberFormat.FormatToTick(outcome.ScenarioPrice, tick), MpOverlayColor.Stop, MpOverlayColor.Stop));
            group.Items.Add(Section(StringResources.aaz(), double.IsNaN(outcome.StopPrice) ? StringResources.Ba() : NumberFormat.FormatToTick(outcome.StopPrice, tick),
                MpOverlayColor.Target, MpOverlayColor.Target));
            group.Items.Add(new OverlaySection { IsActive = true });
            AddRiskSections(group, outcome, quantity, StringResources.B());
            // During a stop or target drag on a filled position, this row shows the snapshot's
            // shortfall before the drag next to the dragged outcome's shortfall. It turns Blocked
            // when the new one exceeds capital.
            if (previewing && !pending && IsDragging && (DragKind == MpLineKind.Stop || DragKind == MpLineKind.Target))
            {
                group.Items.Add(Section(StringResources.BXc(), ValueFormatter.FormatValue(ctx.Snapshot.Shortfall) + StringResources.Ee() + ValueFormatter.FormatValue(outcome.Shortfall),
                    MpOverlayColor.Muted, outcome.Shortfall > ctx.Exposure.Capital + 1e-09 ? MpOverlayColor.Blocked : MpOverlayColor.Protected));
            }
            if (outcome.IsValid)
            {
                group.Items.Add(BudgetSection(outcome, StringResources.B()));
            }
            if (outcome.IsValid && !pending)
            {
                group.Items.Add(ExposureSection(outcome.Summary, quantity, outcome.TotalExposure, outcome.HalfExposure,
                    !double.IsNaN(ctx.LastPrice) ? ctx.LastPrice : outcome.AveragePrice, StringResources.B()));
            }
            ExitScenario exit = null;
            string heading = StringResources.B();
            // The proposed scale-in is shown when it is unlocked, has a preview and a level, and
            // no other kind of line is being dragged. Otherwise the active pending add's exit is
            // shown at its resting or dragged price.
            if (ScaleOrder != null && !ScaleOrder.Locked && ScaleOrder.Preview != null && !double.IsNaN(ScaleInPrice)
                && (!IsDragging || DragKind == MpLineKind.ScaleIn))
            {
                exit = ScaleOrder.Preview;
                heading = StringResources.BXe() + ScaleOrder.Quantity + StringResources.Bs() + ScaleOrder.OrderSymbol + StringResources.aN()
                    + (ScaleOrder.State == MpScaleState.Allowed ? StringResources.B() : StringResources.a() + ValueFormatter.CanonicalName(ScaleOrder.BlockReason));
            }
            else
            {
                ScaleState add = ctx.ScaleIns.FindActiveState(p.Strategy);
                if (add != null)
                {
                    exit = GetScaleDetailAt(IsDragging && DragKind == MpLineKind.PendingAdd ? DragPrice : add.MinPrice);
                    heading = StringResources.BXF() + (add.Quantity - add.FilledQty) + StringResources.Bs() + add.OrderSymbol + StringResources.aN();
                }
            }
            if (exit != null && exit.ExitOutcome != null && exit.ExitOutcome.IsValid)
            {
                group.Items.Add(new OverlaySection { IsActive = true });
                OverlaySection header = new OverlaySection();
                header.Name = heading;
                header.IsMarked = true;
                header.HeaderColor = MpOverlayColor.ScaleIn;
                group.Items.Add(header);
                group.Items.Add(Section(StringResources.BXA(), NumberFormat.FormatToTick(exit.ExitAverage, tick), MpOverlayColor.Muted, MpOverlayColor.ScaleIn));
                // Total quantity after the scale-in is the current lot quantity plus the exit
                // quantity; lots of 2 and 1 with exit quantity 3 give 6.
                int total = 0;
                foreach (PositionLot lot in p.Lots)
                {
                    if (lot.Quantity > 0) { total += lot.Quantity; }
                }
                total += exit.ExitQuantity;
                AddRiskSections(group, exit.ExitOutcome, total, StringResources.Bs());
                group.Items.Add(Section(StringResources.BXf(), ValueFormatter.FormatValue(exit.BaseShortfall) + StringResources.Ee() + ValueFormatter.FormatValue(exit.ExitShortfall),
                    MpOverlayColor.Muted, exit.IsFilled ? MpOverlayColor.Protected : MpOverlayColor.Blocked));
                group.Items.Add(BudgetSection(exit.ExitOutcome, StringResources.Bs()));
                group.Items.Add(ExposureSection(exit.ExitOutcome.Summary, total, exit.ExitOutcome.TotalExposure, exit.ExitOutcome.HalfExposure,
                    !double.IsNaN(ctx.LastPrice) ? ctx.LastPrice : exit.ExitAverage, StringResources.Bs()));
                // ReferenceEquals limits compensation rows to the proposed scale-in's own preview.
                // A pending add's computed exit never matches, so it gets no compensation rows.
                CompensationInfo compensation = ReferenceEquals(exit, ScaleOrder != null ? ScaleOrder.Preview : null) ? CompensationInfo.Create(ScaleOrder, RiskMultiple) : null;
                if (compensation != null)
                {
                    OverlaySection row = Section(StringResources.BXG(),
                        compensation.Compensation > 0 ? StringResources.BXH() : compensation.Compensation == 0 ? StringResources.BXg() : StringResources.Oe(),
                        MpOverlayColor.Muted, compensation.Color);
                    row.Weight = compensation.Compensation;
                    group.Items.Add(row);
                    group.Items.Add(Section(StringResources.BXh(), compensation.Detail, MpOverlayColor.Muted, compensation.Color));
                }
            }
            return group;
        }

        /// <summary>
        /// Adds a surplus or shortfall section, then net PnL at stop, then stop coverage, each with
        /// a Weight holding the raw number. An invalid outcome gives NaN shortfall and net. The
        /// shortfall turns Blocked above capital. The suffix separates the position rows from the
        /// after-scale-in rows.
        /// </summary>
        private void AddRiskSections(OverlayGroup group, ScenarioOutcome outcome, int quantity, string suffix)
        {
            if (outcome.IsValid && outcome.Protected)
            {
                OverlaySection surplus = Section(StringResources.BXI() + suffix, StringResources.HK() + ValueFormatter.FormatValue(outcome.Surplus),
                    MpOverlayColor.Muted, MpOverlayColor.Protected);
                surplus.Weight = outcome.Surplus;
                group.Items.Add(surplus);
            }
            else
            {
                OverlaySection shortfall = Section(StringResources.BXi() + ValueFormatter.FormatCount(quantity) + StringResources.aN() + suffix,
                    outcome.IsValid ? ValueFormatter.FormatValue(outcome.Shortfall) : StringResources.Ba(),
                    MpOverlayColor.Muted, outcome.IsValid && outcome.Shortfall > Context.Exposure.Capital + 1e-09 ? MpOverlayColor.Blocked : MpOverlayColor.Stop);
                shortfall.Weight = outcome.IsValid ? outcome.Shortfall : double.NaN;
                group.Items.Add(shortfall);
            }
            double net = outcome.IsValid ? outcome.NetPnlAtStop : double.NaN;
            // Net PnL is formatted as an absolute value, with a leading text added only when it is
            // negative. For example, -40 shows that text then 40 in the Stop color; NaN gives a
            // fixed text.
            OverlaySection pnl = Section(StringResources.BwH() + suffix,
                double.IsNaN(net) ? StringResources.Ba() : (net < 0d ? StringResources.Ba() : StringResources.B()) + ValueFormatter.FormatValue(Math.Abs(net)),
                MpOverlayColor.Muted, !double.IsNaN(net) && net < 0d ? MpOverlayColor.Stop : MpOverlayColor.Target);
            pnl.Weight = net;
            group.Items.Add(pnl);
            OverlaySection coverage = Section(StringResources.BXJ() + suffix,
                outcome.IsValid && outcome.Protected ? StringResources.BTt() : ValueFormatter.FormatPercent(outcome.StopCoverage),
                MpOverlayColor.Muted, MpOverlayColor.Text);
            coverage.Weight = outcome.StopCoverage;
            group.Items.Add(coverage);
        }

        private static OverlaySection Section(string name, string description, MpOverlayColor headerColor, MpOverlayColor valueColor)
        {
            OverlaySection section = new OverlaySection();
            section.Name = name;
            section.Description = description;
            section.HeaderColor = headerColor;
            section.ValueColor = valueColor;
            return section;
        }

        /// <summary>
        /// Remaining budget is capital minus the shortfall, or all of capital for an invalid
        /// outcome, shown floored at zero beside capital. The color is Blocked below zero,
        /// NearLimit below (1 - ProfitThreshold) times capital, else Protected. With capital 1000,
        /// threshold 0.8 and shortfall 850, left is 150, which is under 200, so NearLimit.
        /// </summary>
        private OverlaySection BudgetSection(ScenarioOutcome outcome, string suffix)
        {
            double capital = Context.Exposure.Capital;
            double left = outcome.IsValid ? capital - outcome.Shortfall : capital;
            OverlaySection section = Section(StringResources.BXj() + suffix,
                ValueFormatter.FormatValue(Math.Max(0d, left)) + StringResources.gx() + ValueFormatter.FormatValue(capital),
                MpOverlayColor.Muted,
                left < -1e-09 ? MpOverlayColor.Blocked : left < (1d - Context.Exposure.ProfitThreshold) * capital ? MpOverlayColor.NearLimit : MpOverlayColor.Protected);
            section.Weight = left;
            return section;
        }

        /// <summary>
        /// The value is price times exposure, so 4500 times 2 gives 9000. A NaN price leaves the
        /// value out of the text and sets the Weight to NaN.
        /// </summary>
        private static OverlaySection ExposureSection(string label, int quantity, double exposure, double halfExposure, double price, string suffix)
        {
            double value = double.IsNaN(price) ? double.NaN : price * exposure;
            OverlaySection section = Section(StringResources.BXK() + suffix,
                label + StringResources.a() + NumberFormat.FormatDecimal(halfExposure) + StringResources.BWJ()
                    + (double.IsNaN(value) ? StringResources.B() : StringResources.a() + ValueFormatter.FormatValue(value)),
                MpOverlayColor.Muted, MpOverlayColor.Text);
            section.Weight = value;
            return section;
        }

        /// <summary>
        /// Returns the shortfall of whichever outcome GetDisplaySnapshot chooses, so it follows
        /// stop, target, scale-in and pending-add drags.
        /// </summary>
        public double GetCurrentRisk()
        {
            ScenarioOutcome outcome = GetDisplaySnapshot();
            return outcome.Shortfall;
        }
    }
}
