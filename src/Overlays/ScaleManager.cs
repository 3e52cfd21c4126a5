/*
 * Plans scale-in additions by keeping one ScaleState per strategy-and-account key in a list and
 * re-evaluating it on each Plan call. Plan finds or creates that state, resets its candidate
 * fields, and runs identity, approval, expiry, order-count and price checks in a fixed order. The
 * first failure goes through Block, which records a code and detail and stops further checks. If
 * every check passes, a sizer picks the leg and quantity, PositionMath previews the exit, pending
 * conflicts are checked, and OrderBook.Precheck gives the final verdict. StateFor only reads the
 * list, to report what a position would show without planning.
 */
using System;
using System.Collections.Generic;
using AccountBridge;
using Resources;
using VelneFenLib.MCEPro;
using Trading;

namespace Overlays
{
    // Plans scale-in additions per position: one state per position and
    // account, walked through the approval, limit and price checks before a
    // sizer picks the leg and quantity.
    public sealed class ScaleManager
    {
        /// <summary>
        /// Supplies the capital budget, the per-leg addable quantities and the exit previews used
        /// by Plan.
        /// </summary>
        public readonly PositionMath calculator;
        public readonly Trading.OrderBook book;
        /// <summary>
        /// Looked up by name only in Auto mode. A missing name is not added here.
        /// </summary>
        public readonly Dictionary<string, TradeProfile> profiles = new Dictionary<string, TradeProfile>();
        public TradeProfile defaultProfile = TradeProfile.Default();
        /// <summary>
        /// Entries are only added, by Plan, in creation order. StateFor relies on that order to
        /// treat the last matching entry as the latest.
        /// </summary>
        public readonly List<ScaleState> states = new List<ScaleState>();

        public ScaleManager(PositionMath calculator, Trading.OrderBook book)
        {
            this.calculator = calculator;
            this.book = book;
        }

        /// <summary>
        /// Every non-Auto mode shares defaultProfile, whose sizer is a PassThroughSizer. An unknown
        /// or null name in Auto gets a fresh TradeProfile, which is disabled and uses
        /// DisabledSizer, so Plan blocks it.
        /// </summary>
        public TradeProfile ProfileFor(MpTradeMode mode, string name)
        {
            if (mode != MpTradeMode.Auto)
            {
                return defaultProfile;
            }

            TradeProfile profile;
            if (name != null && profiles.TryGetValue(name, out profile))
            {
                return profile;
            }

            return new TradeProfile { Label = name ?? StringResources.EmptyText() };
        }

        /// <summary>
        /// Plan keys its states by this string, so the same strategy with different accounts gets
        /// separate states.
        /// </summary>
        public static string BuildKey(string strategy, string account)
        {
            return StringResources.StateKeyPrefix() + strategy + StringResources.KeySeparator() + account;
        }

        public ScaleState FindByKey(string key)
        {
            foreach (ScaleState state in states)
            {
                if (state.Key == key)
                {
                    return state;
                }
            }

            return null;
        }

        /// <summary>
        /// Exact OrderId matches across all states are checked before any Tags match, so an order
        /// id takes precedence over a tag. Null or empty ids return null without scanning.
        /// </summary>
        public ScaleState FindByOrderId(string orderId)
        {
            if (string.IsNullOrEmpty(orderId))
            {
                return null;
            }

            foreach (ScaleState state in states)
            {
                if (state.OrderId == orderId)
                {
                    return state;
                }
            }

            foreach (ScaleState state in states)
            {
                if (state.Tags.Contains(orderId))
                {
                    return state;
                }
            }

            return null;
        }

        /// <summary>
        /// ScaleState.Account holds the position's strategy (set by Plan), not the request account.
        /// The first pending or partial state of that strategy is returned.
        /// </summary>
        public ScaleState FindActiveState(string strategy)
        {
            foreach (ScaleState state in states)
            {
                if (state.Account == strategy && state.ReservesRisk)
                {
                    return state;
                }
            }

            return null;
        }

        /// <summary>
        /// Consumed, filled, pending and partial states count toward the strategy's order limit in
        /// Plan. Blocked, allowed, rejected and cancelled states do not.
        /// </summary>
        public int CountLive(string strategy)
        {
            int count = 0;
            foreach (ScaleState state in states)
            {
                if (state.Account == strategy)
                {
                    if (state.State == MpScaleState.Consumed || state.State == MpScaleState.Filled || state.ReservesRisk)
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// The checks run in this order: a null or closed position reports Disabled, then a
        /// risk-reserving state wins, then in Auto an unusable profile reports Disabled. After that
        /// the last state for the strategy is reported unless it is locked; a locked one (for
        /// example Filled) reports Armed instead.
        /// </summary>
        public MpScaleState StateFor(Position2 position, MpTradeMode mode, string profileName)
        {
            if (position == null || !position.IsOpen)
            {
                return MpScaleState.Disabled;
            }

            ScaleState active = FindActiveState(position.Strategy);
            if (active != null)
            {
                return active.State;
            }

            TradeProfile profile = ProfileFor(mode, profileName);
            if (mode == MpTradeMode.Auto)
            {
                if (!profile.Enabled || profile.Sizer == null || !profile.Sizer.ApprovedForAuto)
                {
                    return MpScaleState.Disabled;
                }
            }

            ScaleState latest = null;
            foreach (ScaleState state in states)
            {
                if (state.Account == position.Strategy)
                {
                    latest = state;
                }
            }

            if (latest != null && !latest.Locked)
            {
                return latest.State;
            }

            return MpScaleState.Armed;
        }

        /// <summary>
        /// blockCode defaults to the disabled code, and it is only used when blocked is true.
        /// </summary>
        public ScaleState Plan(Position2 position, ScaleRequest request, bool blocked, string blockDetail, double limitPrice)
        {
            return Plan(position, request, blocked, blockDetail, limitPrice, StringResources.DisabledCode());
        }

        public ScaleState Plan(Position2 position, ScaleRequest request, bool blocked, string blockDetail,
                               double limitPrice, string blockCode)
        {
            // A null position still gets a key, so the closed-position check below can record the
            // block on a state.
            string strategy = position != null ? position.Strategy : StringResources.NoPositionKey();
            string key = BuildKey(strategy, request.Account ?? StringResources.EmptyText());
            ScaleState state = FindByKey(key);
            // Locked states come back untouched, so re-planning never overwrites a submitted or
            // finished scale-in.
            if (state != null && state.Locked)
            {
                return state;
            }

            if (state == null)
            {
                // Created is set only when the state is first made. The MaxAge deadline below is
                // measured from the first plan for this key, not from the latest request.
                state = new ScaleState();
                state.Key = key;
                state.Account = strategy;
                state.Created = request.Timestamp;
                states.Add(state);
            }

            // Reset the candidate before re-evaluating it.
            state.Request = request;
            state.Mode = request.Mode;
            state.Venue = request.Strategy;
            state.Note = request.Venue ?? StringResources.EmptyText();
            state.Symbol = request.Symbol ?? StringResources.EmptyText();
            state.BlockReason = StringResources.EmptyText();
            state.BlockDetail = StringResources.EmptyText();
            // Clearing Preview keeps Block from marking a stale preview from an earlier
            // evaluation.
            state.Preview = null;
            state.Quantity = 0;
            state.OrderSymbol = StringResources.EmptyText();
            state.PrimaryQty = 0;
            state.HedgeQty = 0;

            RiskProfile riskProfile = request.Profile;
            // Approval and code are recorded before any check, so they show even on blocked
            // states.
            state.Approved = riskProfile != null && riskProfile.Approved;
            state.ProfileCode = riskProfile != null ? riskProfile.Code : StringResources.EmptyText();
            state.State = MpScaleState.Candidate;

            TradeProfile profile = ProfileFor(request.Mode, request.Venue);
            // The request's target overrides the risk profile's. If both are NaN, the NaN is kept
            // and blocked later by the no-target check.
            double targetPrice = !double.IsNaN(request.TargetPrice)
                ? request.TargetPrice
                : riskProfile != null ? riskProfile.TargetPrice : double.NaN;
            state.MinPrice = targetPrice;
            // This value is compared directly with position.Sign below. Zero skips the check, and
            // any other value must equal Sign exactly: RequestedQty 2 against Sign 1 blocks.
            int expectedSign = request.RequestedQty != 0
                ? request.RequestedQty
                : riskProfile != null ? riskProfile.MaxQty : 0;

            // Checks run in order and the first failure returns, so BlockReason always reflects
            // the earliest failing check.
            if (position == null || !position.IsOpen || position.Status == MpPositionStatus.Closing)
            {
                return Block(state, StringResources.PositionClosedCode(), StringResources.PositionClosedText());
            }

            // A non-empty request symbol must match the position's instrument. An empty one adopts
            // the instrument in the next step.
            if (state.Symbol.Length > 0 && state.Symbol != position.Instrument)
            {
                return Block(state, StringResources.MismatchCode(),
                    state.Symbol + StringResources.MismatchSeparator() + position.Instrument);
            }

            if (state.Symbol.Length == 0)
            {
                state.Symbol = position.Instrument;
            }

            if (riskProfile != null && riskProfile.Account.Length > 0 && riskProfile.Account != position.Instrument)
            {
                return Block(state, StringResources.MismatchCode(), StringResources.ProfileAccountMismatchText());
            }

            // The caller's block flag is honoured only after the identity checks and before the
            // direction and approval checks. An empty code falls back to the disabled code.
            if (blocked)
            {
                return Block(state, string.IsNullOrEmpty(blockCode) ? StringResources.DisabledCode() : blockCode, blockDetail);
            }

            if (expectedSign != 0 && expectedSign != position.Sign)
            {
                return Block(state, StringResources.DirectionCode(), StringResources.DirectionMismatchText());
            }

            // Auto needs an enabled profile, an approved sizer and a risk profile that is approved
            // and confirmed. Assisted checks approval only when a risk profile is supplied, and
            // other modes skip these checks.
            if (request.Mode == MpTradeMode.Auto)
            {
                if (!profile.Enabled)
                {
                    return Block(state, StringResources.BlockedCode(),
                        StringResources.ProfileDisabledPrefix()
                        + (profile.Label.Length > 0 ? profile.Label : StringResources.UnnamedProfileText())
                        + StringResources.CloseBracket());
                }

                if (profile.Sizer == null || !profile.Sizer.ApprovedForAuto)
                {
                    return Block(state, StringResources.BlockedCode(), StringResources.SizerNotApprovedText());
                }

                if (riskProfile == null || !riskProfile.Approved)
                {
                    return Block(state, StringResources.ApprovalCode(), StringResources.NotApprovedText());
                }

                if (!riskProfile.Confirmed)
                {
                    return Block(state, StringResources.ApprovalCode(), StringResources.NotConfirmedText());
                }
            }
            else if (request.Mode == MpTradeMode.Assisted && riskProfile != null)
            {
                if (!riskProfile.Approved || !riskProfile.Confirmed)
                {
                    return Block(state, StringResources.ApprovalCode(), StringResources.AssistedNotApprovedText());
                }
            }

            // The deadline is the earlier of the profile expiry and Created plus MaxAge. For
            // example, Created at t, MaxAge 30 minutes and expiry t plus 2 hours give t plus 30
            // minutes. A zero MaxAge or an unset Created leaves the expiry alone.
            state.Deadline = riskProfile != null ? riskProfile.Expiry : DateTime.MaxValue;
            if (profile.MaxAge > TimeSpan.Zero && state.Created != DateTime.MinValue
                && state.Created + profile.MaxAge < state.Deadline)
            {
                state.Deadline = state.Created + profile.MaxAge;
            }

            // A request with a MinValue timestamp skips the expiry check entirely.
            if (request.Timestamp != DateTime.MinValue && request.Timestamp > state.Deadline)
            {
                return Block(state, StringResources.ApprovalCode(), StringResources.ExpiredText());
            }

            // A negative limit means unlimited, and when both limits are set the smaller one wins.
            // Profile -1 with risk 3 gives 3, profile 2 with risk 3 gives 2, and 2 used against 2
            // blocks.
            int used = CountLive(position.Strategy);
            int maxOrders = profile.MaxOrders;
            if (riskProfile != null && riskProfile.MaxOrders >= 0)
            {
                maxOrders = maxOrders < 0 ? riskProfile.MaxOrders : Math.Min(maxOrders, riskProfile.MaxOrders);
            }

            if (maxOrders >= 0 && used >= maxOrders)
            {
                return Block(state, StringResources.LimitReachedCode(),
                    string.Concat(used, StringResources.OfSeparator(), maxOrders));
            }

            // The competing active state and the working entry order are gathered here but acted
            // on only after sizing, so a pending conflict still leaves a sized preview on the
            // state.
            ScaleState active = FindActiveState(position.Strategy);
            bool otherActive = active != null && active.Key != state.Key;
            Order2 workingEntry = null;
            // When several live entry orders have quantity remaining, the last one in book order
            // is kept.
            foreach (Order2 order in book.GetLive(position.Strategy))
            {
                if (order.Role == MpOrderRole.Entry && order.Remaining > 0)
                {
                    workingEntry = order;
                }
            }

            if (double.IsNaN(position.LastPrice))
            {
                return Block(state, StringResources.ApprovalCode(), StringResources.NoLastPriceText());
            }

            // The reference price must be within half a tick of the last price. With tick 0.25,
            // reference 100.00 and last 100.25 differ by 0.25, which is more than 0.125, so the
            // request blocks.
            if (riskProfile != null && !double.IsNaN(riskProfile.ReferencePrice)
                && Math.Abs(riskProfile.ReferencePrice - position.LastPrice) > position.TickSize * 0.5)
            {
                return Block(state, StringResources.ApprovalCode(),
                    StringResources.ReferenceDriftPrefix()
                    + NumberFormat.FormatToTick(riskProfile.ReferencePrice, position.TickSize)
                    + StringResources.LastPriceText()
                    + NumberFormat.FormatToTick(position.LastPrice, position.TickSize)
                    + StringResources.ReferenceDriftSuffix());
            }

            // Multiplying by Sign makes a long position need a limit above the last price and a
            // short one a limit below it. Equality blocks: for a long at last 100, a limit of 99
            // gives -1 and blocks.
            if (!double.IsNaN(limitPrice) && (limitPrice - position.LastPrice) * position.Sign <= 0)
            {
                return Block(state, StringResources.ApprovalCode(), StringResources.PriceWrongSideText());
            }

            if (double.IsNaN(targetPrice))
            {
                return Block(state, StringResources.ApprovalCode(), StringResources.NoTargetText());
            }

            // The same side rule as the limit applies to the target, which is also the price used
            // for sizing and previews.
            if ((targetPrice - position.LastPrice) * position.Sign <= 0)
            {
                return Block(state, StringResources.ApprovalCode(), StringResources.TargetWrongSideText());
            }

            // A NaN PriceCap leaves the full capital as the budget. Otherwise the smaller of the
            // two is used.
            double budget = calculator.Capital;
            if (!double.IsNaN(profile.PriceCap))
            {
                budget = Math.Min(budget, profile.PriceCap);
            }

            state.PrimaryQty = calculator.MaxAddableQuantity(position, book.PrimaryLeg, targetPrice, budget, profile.DepthLimit);
            // With the hedge disabled, HedgeQty is zero, so every sizer sees no hedge room.
            state.HedgeQty = book.HedgeEnabled
                ? calculator.MaxAddableQuantity(position, book.HedgeLeg, targetPrice, budget, profile.DepthLimit)
                : 0;

            SizingRequest sizing = new SizingRequest();
            sizing.Position = position;
            sizing.Profile = riskProfile;
            sizing.Mode = request.Mode;
            sizing.Price = targetPrice;
            sizing.Limit = budget;
            sizing.PrimaryQty = state.PrimaryQty;
            sizing.HedgeQty = state.HedgeQty;
            sizing.Margin = calculator.EvaluatePosition(position);
            sizing.Tag = request.Note;
            sizing.Cap = request.MaxQty;
            sizing.Book = book;

            IApprovalRule sizer;
            // Custom sizers are honoured only outside Auto, and a null custom sizer falls back to
            // PairedSizer. Auto always uses profile.Sizer, which has already passed the approval
            // check above.
            if (request.Mode != MpTradeMode.Auto && request.UseCustomSizer)
            {
                sizer = request.CustomSizer ?? new PairedSizer();
            }
            else
            {
                sizer = profile.Sizer;
            }

            state.SizerName = sizer.Name;
            SizingResult result = sizer.Evaluate(sizing);
            // A null result is treated like the default SizingResult, with zero quantity.
            if (result == null)
            {
                result = new SizingResult();
            }

            state.OrderSymbol = result.Symbol;
            state.Quantity = result.Quantity;
            // ResolveLeg returns null for any symbol that matches neither leg, which blocks below
            // just like a zero quantity.
            ContractSpec leg = book.ResolveLeg(result.Symbol);
            if (result.Quantity <= 0 || leg == null)
            {
                // && binds tighter than ||, so this branch runs when nothing is affordable on
                // either leg or the sizer is AutoPairSizer. It previews one hedge contract for
                // display and uses the over-limit code.
                if (state.PrimaryQty == 0 && state.HedgeQty == 0 || sizer is AutoPairSizer)
                {
                    state.Preview = calculator.EvaluateExit(position, book.HedgeLeg, 1, targetPrice, budget);
                    return Block(state, StringResources.OverLimitCode(),
                        sizer is AutoPairSizer
                            ? result.Message
                            : StringResources.NoQuantityPrefix() + book.HedgeLeg.Symbol);
                }

                return Block(state, StringResources.BlockedCode(), result.Message);
            }

            // Preview is set before the remaining checks. Any later Block overwrites it with
            // Blocked and marks the preview unfilled.
            state.State = MpScaleState.Preview;
            state.Preview = calculator.EvaluateExit(position, leg, result.Quantity, targetPrice, budget);
            // Another strategy key already pending or partial takes precedence over a working
            // entry order, and its key becomes the detail.
            if (otherActive)
            {
                return Block(state, StringResources.PendingCode(), active.Key);
            }

            if (workingEntry != null)
            {
                return Block(state, StringResources.PendingCode(),
                    StringResources.WorkingOrderPrefix() + workingEntry.FilledQuantity
                    + StringResources.OfSeparator() + workingEntry.Quantity
                    + StringResources.OpenBracket() + workingEntry.ClientOrderId
                    + StringResources.CloseBracket());
            }

            // An unfilled preview means the exit would not fit the budget. The shortfall and the
            // budget are reported rounded.
            if (!state.Preview.IsFilled)
            {
                return Block(state, StringResources.OverLimitCode(),
                    StringResources.ShortfallPrefix() + NumberFormat.FormatRounded(state.Preview.ExitShortfall)
                    + StringResources.VersusText() + NumberFormat.FormatRounded(budget)
                    + StringResources.ShortfallSuffix());
            }

            // Precheck reports failures with a code in Account and detail in Group, which Block
            // stores as the reason and detail.
            RiskLimits check = book.Precheck(profile.Category, result.Symbol, result.Quantity, state.PrimaryQty, state.HedgeQty);
            if (!check.IsEnabled)
            {
                return Block(state, check.Account, check.Group);
            }

            state.State = MpScaleState.Allowed;
            return state;
        }

        /// <summary>
        /// Block returns the same instance it mutates, so callers return its result directly. A
        /// null detail becomes empty text, and an existing preview is flipped to unfilled with the
        /// code as its reason.
        /// </summary>
        private static ScaleState Block(ScaleState state, string code, string detail)
        {
            state.State = MpScaleState.Blocked;
            state.BlockReason = code;
            state.BlockDetail = detail ?? StringResources.EmptyText();
            if (state.Preview != null)
            {
                state.Preview.IsFilled = false;
                state.Preview.Reason = code;
            }

            return state;
        }
    }

    public sealed class ScaleNote
    {
        public string Message = StringResources.EmptyText();
        public string Detail = StringResources.EmptyText();
    }
}
