/*
 * Holds the two tradable legs, their hedge ratio and their enable flags, which the sizers and
 * ScaleManager read, plus the orders sent through the broker gateway. Orders are kept both in a
 * list and in a dictionary keyed by ClientOrderId, and Add and Submit keep the two in step.
 * Evaluate and Precheck only compute a RiskLimits verdict, where IsEnabled marks success. Submit,
 * Amend and Cancel call the gateway, turn exceptions into rejections or refusals, and with no
 * gateway reject or return false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using VelneFenLib.MCEPro;

namespace Trading
{
    // Catalog of the two tradable legs plus the orders placed through the
    // broker gateway.
    public sealed class OrderBook
    {
        /// <summary>
        /// When null, Submit rejects the order and Amend and Cancel return false.
        /// </summary>
        public IRiskGate broker;
        /// <summary>
        /// Raised by MakeOrderTag and AdvanceSequence and never lowered in this class.
        /// </summary>
        private int sequence;

        public ContractSpec PrimaryLeg = ContractSpec.CreateStandard();
        public ContractSpec HedgeLeg = ContractSpec.CreateMini();
        /// <summary>
        /// The bundle size AutoPairSizer uses for the hedge leg and Evaluate uses for the hedge
        /// risk.
        /// </summary>
        public int HedgeRatio = 3;
        public bool HedgeEnabled = true;
        public bool PrimaryEnabled = true;

        public readonly List<Order2> Orders = new List<Order2>();
        private readonly Dictionary<string, Order2> ordersById =
            new Dictionary<string, Order2>();

        public int Seq
        {
            get { return sequence; }
        }

        /// <summary>
        /// The hedge leg is compared first, so if both legs share a symbol the hedge leg is
        /// returned. Any other symbol gives null.
        /// </summary>
        public ContractSpec ResolveLeg(string symbol)
        {
            if (symbol == HedgeLeg.Symbol)
            {
                return HedgeLeg;
            }

            if (symbol == PrimaryLeg.Symbol)
            {
                return PrimaryLeg;
            }

            return null;
        }

        /// <summary>
        /// Without PositionMath and with direction 0, the risk comes from point values and the
        /// direction is inferred from the prices.
        /// </summary>
        public RiskLimits Evaluate(double entryPrice, double stopPrice, double budget)
        {
            return Evaluate(entryPrice, stopPrice, budget, null, 0);
        }

        // Risk one primary contract first, then the hedge-ratio bundle of the
        // smaller leg, against the budget.
        public RiskLimits Evaluate(double entryPrice, double stopPrice, double budget,
                                   PositionMath math, int direction)
        {
            // MaxDailyLoss holds the absolute entry-to-stop distance, which drives the fallback
            // risk. Entry 100 and stop 98 give 2.
            RiskLimits result = new RiskLimits
            {
                MaxLoss = entryPrice,
                MaxExposure = stopPrice,
                Threshold = budget,
                MaxDailyLoss = Math.Abs(entryPrice - stopPrice)
            };
            // A NaN price or a zero distance returns early, with the invalid-range text as both
            // name and code.
            if (double.IsNaN(entryPrice) || double.IsNaN(stopPrice) || result.MaxDailyLoss <= 0)
            {
                result.Name = StringResources.InvalidRangeText();
                result.Account = StringResources.InvalidRangeText();
                return result;
            }

            if (direction == 0)
            {
                // An entry above the stop is treated as long (1), otherwise short (-1).
                direction = entryPrice > stopPrice ? 1 : -1;
            }

            // Without math, one primary contract risks distance times point value, and the hedge
            // bundle risks distance times point value times ratio. With distance 2, a point value
            // of 50 gives 100; a point value of 5 with ratio 3 gives 30.
            double primaryRisk = math != null
                ? math.ShortfallIfAdded(PrimaryLeg, 1, entryPrice, stopPrice, direction)
                : result.MaxDailyLoss * PrimaryLeg.PointValue;
            double hedgeRisk = math != null
                ? math.ShortfallIfAdded(HedgeLeg, HedgeRatio, entryPrice, stopPrice, direction)
                : result.MaxDailyLoss * HedgeLeg.PointValue * HedgeRatio;

            // The 1e-9 tolerance lets a risk equal to the budget pass despite rounding. The
            // primary leg is preferred whenever it fits and is enabled.
            if (primaryRisk <= budget + 1e-9 && PrimaryEnabled)
            {
                result.IsEnabled = true;
                result.Name = StringResources.PrimaryLegLabel();
                result.Contract = PrimaryLeg;
                result.MaxContracts = 1;
                result.WarnLevel = primaryRisk;
            }
            else if (hedgeRisk <= budget + 1e-9 && HedgeEnabled)
            {
                result.IsEnabled = true;
                result.Name = StringResources.HedgeLegLabel();
                result.Contract = HedgeLeg;
                result.MaxContracts = HedgeRatio;
                result.WarnLevel = hedgeRisk;
            }
            else
            {
                result.Name = StringResources.NoFitLabel();
                // When nothing is accepted, the code separates a hedge that fits but is disabled
                // from no fit at all. WarnLevel then shows the hedge risk or the primary risk to
                // match.
                result.Account = hedgeRisk <= budget + 1e-9
                    ? StringResources.HedgeDisabledText()
                    : StringResources.NoFitLabel();
                result.WarnLevel = hedgeRisk <= budget + 1e-9 ? hedgeRisk : primaryRisk;
            }

            // Formatted with the invariant culture so the summary does not depend on the machine's
            // locale.
            result.Group = result.MaxDailyLoss.ToString(StringResources.DistanceFormat(), CultureInfo.InvariantCulture)
                + StringResources.DistanceSuffix() + PrimaryLeg.Symbol
                + StringResources.RiskSeparator() + NumberFormat.FormatRounded(primaryRisk)
                + StringResources.AlternativeSeparator() + HedgeRatio
                + StringResources.QuantitySeparator() + HedgeLeg.Symbol
                + StringResources.RiskSeparator() + NumberFormat.FormatRounded(hedgeRisk)
                + StringResources.BudgetSeparator() + NumberFormat.FormatRounded(budget);
            return result;
        }

        // Checks a sized order against the profile category, the enabled legs
        // and the per-leg maximum quantity.
        public RiskLimits Precheck(string category, string symbol, int quantity, int primaryMax, int hedgeMax)
        {
            // MaxContracts echoes the requested quantity even when the check fails.
            RiskLimits result = new RiskLimits { MaxContracts = quantity };
            // An empty or null category is treated as the default category.
            string effectiveCategory = string.IsNullOrEmpty(category) ? StringResources.DefaultCategory() : category;
            ContractSpec leg = ResolveLeg(symbol);
            if (leg == null || quantity <= 0)
            {
                result.Account = StringResources.BlockedCode();
                result.Group = StringResources.InvalidLegText();
                return result;
            }

            // Category restrictions are checked before the hedge-enabled flag, so a primary order
            // in a hedge-only category reports the category, not the leg state.
            if (effectiveCategory == StringResources.HedgeOnlyCategory() && leg != HedgeLeg)
            {
                result.Account = StringResources.BlockedCode();
                result.Group = StringResources.HedgeOnlyText();
                return result;
            }

            if (effectiveCategory == StringResources.PrimaryOnlyCategory() && leg != PrimaryLeg)
            {
                result.Account = StringResources.BlockedCode();
                result.Group = StringResources.PrimaryOnlyText();
                return result;
            }

            if (leg == HedgeLeg && !HedgeEnabled)
            {
                result.Account = StringResources.DisabledCode();
                result.Group = StringResources.HedgeDisabledText();
                return result;
            }

            // The maxima are ScaleManager's affordable PrimaryQty and HedgeQty. For example, 3
            // hedge contracts against a hedge maximum of 2 give over-limit.
            int maxQuantity = leg == PrimaryLeg ? primaryMax : hedgeMax;
            result.Contract = leg;
            if (quantity > maxQuantity)
            {
                result.Account = StringResources.OverLimitCode();
                result.Group = StringResources.QuantityPrefix() + quantity
                    + StringResources.QuantitySeparator() + leg.Symbol
                    + StringResources.ExceedsMaxText() + maxQuantity;
                return result;
            }

            result.IsEnabled = true;
            result.Name = leg == PrimaryLeg
                ? StringResources.PrimaryAllowedText()
                : StringResources.HedgeAllowedText();
            return result;
        }

        /// <summary>
        /// The counter is incremented before formatting, so the first tag ends in 1, and every call
        /// yields a new suffix.
        /// </summary>
        public string MakeOrderTag(string key, MpOrderRole role)
        {
            sequence++;
            return StringResources.OrderTagPrefix() + key + StringResources.KeySeparator()
                + Order2.RoleText(role) + StringResources.KeySeparator()
                + sequence.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only raises the counter, so tags issued after this call never reuse a suffix at or below
        /// value.
        /// </summary>
        public void AdvanceSequence(int value)
        {
            if (sequence < value)
            {
                sequence = value;
            }
        }

        public Order2 FindById(string id)
        {
            Order2 order;
            if (id == null || !ordersById.TryGetValue(id, out order))
            {
                return null;
            }

            return order;
        }

        /// <summary>
        /// Submit stores the gateway's id in Order2.Account, and this scan returns the first order
        /// carrying it.
        /// </summary>
        public Order2 FindByBrokerId(string brokerId)
        {
            if (string.IsNullOrEmpty(brokerId))
            {
                return null;
            }

            foreach (Order2 order in Orders)
            {
                if (order.Account == brokerId)
                {
                    return order;
                }
            }

            return null;
        }

        public void Clear()
        {
            Orders.Clear();
            ordersById.Clear();
        }

        /// <summary>
        /// A ClientOrderId already present is ignored, so the first instance stays in both
        /// collections.
        /// </summary>
        public void Add(Order2 order)
        {
            if (!ordersById.ContainsKey(order.ClientOrderId))
            {
                ordersById[order.ClientOrderId] = order;
                Orders.Add(order);
            }
        }

        /// <summary>
        /// A null route returns every enabled live order regardless of route.
        /// </summary>
        public List<Order2> GetLive(string route)
        {
            List<Order2> live = new List<Order2>();
            foreach (Order2 order in Orders)
            {
                if (order.Enabled && order.Live)
                {
                    if (route == null || order.Route == route)
                    {
                        live.Add(order);
                    }
                }
            }

            return live;
        }

        /// <summary>
        /// An order already past None is returned as is, so resubmitting is a no-op. An unsent
        /// order with the same id but a different instance replaces the old one at the same list
        /// position.
        /// </summary>
        public Order2 Submit(Order2 order)
        {
            Order2 existing = FindById(order.ClientOrderId);
            if (existing != null && existing.State != MpOrderState.None)
            {
                return existing;
            }

            if (existing != null && existing != order)
            {
                Orders[Orders.IndexOf(existing)] = order;
                ordersById[order.ClientOrderId] = order;
            }

            Add(order);
            if (broker == null)
            {
                order.State = MpOrderState.Rejected;
                order.Comment = StringResources.NoBrokerText();
                return order;
            }

            // The state and confirmed quantities are set before the gateway call. Close orders go
            // through GetStatusText and others through GetReasonText, and the returned string is
            // treated as the broker id.
            order.State = MpOrderState.Submitted;
            order.ConfirmQuantities();
            string brokerId = null;
            try
            {
                brokerId = order.Role == MpOrderRole.Close
                    ? broker.GetStatusText(order)
                    : broker.GetReasonText(order);
            }
            catch (Exception ex)
            {
                brokerId = null;
                // A throwing gateway is recorded in the comment and handled like an empty id
                // below.
                order.Comment = StringResources.SubmitErrorPrefix() + ex.Message;
            }

            if (string.IsNullOrEmpty(brokerId))
            {
                // The order is rejected only if it is still Submitted or None. Any other state the
                // order reached during the call is kept, and an existing comment is not
                // overwritten.
                if (order.State == MpOrderState.Submitted || order.State == MpOrderState.None)
                {
                    order.State = MpOrderState.Rejected;
                    if (order.Comment.Length == 0)
                    {
                        order.Comment = StringResources.SubmitRejectedText();
                    }
                }
            }
            else if (order.Account.Length == 0)
            {
                // A broker id is stored only when Account is empty, so an id already there is
                // kept.
                order.Account = brokerId;
            }

            return order;
        }

        // Amends quantity and prices; a refused amend restores the previous values.
        public bool Amend(Order2 order, int quantity, double limitPrice, double stopPrice)
        {
            if (order == null || !order.Live || broker == null)
            {
                return false;
            }

            // IsConfirmed marks an amend in flight. A second amend while it is set only requests a
            // cancel and reports failure.
            if (order.IsConfirmed)
            {
                order.IsCancelRequested = true;
                return false;
            }

            // Previous values are saved so a refusal can restore them. NaN prices mean leave that
            // price unchanged.
            int previousQuantity = order.Quantity;
            double previousLimit = order.LimitPrice;
            double previousStop = order.StopPrice;
            order.IsConfirmed = true;
            order.Quantity = quantity;
            if (!double.IsNaN(limitPrice))
            {
                order.LimitPrice = limitPrice;
            }

            if (!double.IsNaN(stopPrice))
            {
                order.StopPrice = stopPrice;
            }

            bool accepted;
            try
            {
                accepted = broker.CanScaleIn(order, quantity, limitPrice, stopPrice);
            }
            catch
            {
                accepted = false;
            }

            if (!accepted)
            {
                // Values are restored only if the flag is still set after the call. GroupId
                // increases on every refusal, and after an accepted amend the flag stays set.
                if (order.IsConfirmed)
                {
                    order.IsConfirmed = false;
                    order.Quantity = previousQuantity;
                    order.LimitPrice = previousLimit;
                    order.StopPrice = previousStop;
                }

                order.GroupId++;
                return false;
            }

            return true;
        }

        public bool Cancel(Order2 order)
        {
            if (order == null || !order.Live || !order.Enabled || broker == null)
            {
                return false;
            }

            // The order is hidden before the gateway call. Its old visibility is restored only
            // when the cancel is refused while the order is still live.
            bool wasHidden = order.IsHidden;
            order.IsHidden = true;
            bool accepted;
            try
            {
                accepted = broker.IsAllowed(order);
            }
            catch
            {
                accepted = false;
            }

            if (!accepted && order.Live)
            {
                order.IsHidden = wasHidden;
            }

            return accepted;
        }
    }

    /// <summary>
    /// NaN prices mean no target or reference. MaxOrders -1 means no limit, and Expiry MaxValue
    /// means no expiry. Confirmed defaults to true and Approved to false.
    /// </summary>
    public sealed class RiskProfile
    {
        public bool Approved;
        public int MaxQty;
        public bool Confirmed = true;
        public double TargetPrice = double.NaN;
        public double ReferencePrice = double.NaN;
        public int MaxOrders = -1;
        public string Code = StringResources.EmptyText();
        public string Account = StringResources.EmptyText();
        public string Symbol = StringResources.EmptyText();
        public string Venue = StringResources.EmptyText();
        public DateTime Expiry = DateTime.MaxValue;
    }

    public sealed class SizingResult
    {
        public int Quantity;
        public string Symbol = StringResources.EmptyText();
        public string Message = StringResources.EmptyText();
    }

    /// <summary>
    /// Limit carries the budget from Plan. A Cap of zero or less disables PairedSizer's cap.
    /// </summary>
    public sealed class SizingRequest
    {
        public Position2 Position;
        public RiskProfile Profile;
        public MpTradeMode Mode;
        public double Price;
        public double Limit;
        public int PrimaryQty;
        public int HedgeQty;
        public ScenarioOutcome Margin;
        public int Cap;
        public OrderBook Book;
        public string Tag = StringResources.EmptyText();
    }
}
