/*
 * Data classes for scale-in planning: the TradeProfile settings, the ScaleRequest input that
 * ScaleManager.Plan reads, and the ScaleState record it keeps per key. ScaleState's derived
 * properties read only its State field and decide whether a state is locked, reserves risk or
 * still has quantity pending.
 */
using System;
using System.Collections.Generic;
using AccountBridge;
using Resources;
using VelneFenLib.MCEPro;

namespace Trading
{
    /// <summary>
    /// A profile made with new is disabled, has MaxOrders 0 (so the limit check blocks any order)
    /// and uses DisabledSizer. Default() lifts the order limit and uses PassThroughSizer but stays
    /// disabled, which matters only in Auto mode.
    /// </summary>
    public sealed class TradeProfile
    {
        public bool Enabled;
        public int MaxOrders;
        public string Label = StringResources.EmptyText();
        public string Currency = StringResources.UnspecifiedText();
        public string Venue = StringResources.UnspecifiedText();
        public string Category = StringResources.DefaultCategory();
        /// <summary>
        /// NaN means no cap on the budget, and a zero MaxAge means no age deadline.
        /// </summary>
        public double PriceCap = double.NaN;
        public TimeSpan MaxAge = TimeSpan.Zero;
        public IApprovalRule Sizer = new DisabledSizer();
        /// <summary>
        /// Passed unchanged to PositionMath.MaxAddableQuantity for both legs.
        /// </summary>
        public int DepthLimit = 40;

        public static TradeProfile Default()
        {
            TradeProfile profile = new TradeProfile();
            profile.Label = StringResources.DefaultProfileLabel();
            profile.MaxOrders = -1;
            profile.Sizer = new PassThroughSizer();
            profile.Currency = StringResources.AnyText();
            profile.Venue = StringResources.AnyText();
            return profile;
        }
    }

    /// <summary>
    /// A NaN TargetPrice falls back to the risk profile, a RequestedQty of 0 skips the direction
    /// check, and a MinValue Timestamp skips the expiry check.
    /// </summary>
    public sealed class ScaleRequest
    {
        public MpTradeMode Mode;
        public int RequestedQty;
        public RiskProfile Profile;
        public int MaxQty;
        public bool UseCustomSizer;
        public IApprovalRule CustomSizer;
        public bool Urgent;
        public string Strategy = StringResources.AnyText();
        public string Account = StringResources.EmptyText();
        public string Symbol = StringResources.EmptyText();
        public string Venue = StringResources.EmptyText();
        public double TargetPrice = double.NaN;
        public string Note = StringResources.DefaultNote();
        public DateTime Timestamp = DateTime.MinValue;
    }

    public sealed class ScaleState
    {
        public MpTradeMode Mode;
        public int Quantity;
        public int FilledQty;
        public int PrimaryQty;
        public int HedgeQty;
        public ExitScenario Preview;
        public ScaleRequest Request;
        public bool Approved;
        public DateTime Created;
        public bool Reserved;
        public MpOrderType OrderType;
        public int Priority;

        public string Key = StringResources.EmptyText();
        public string Account = StringResources.EmptyText();
        public string Symbol = StringResources.EmptyText();
        public string Venue = StringResources.EmptyText();
        public string Note = StringResources.EmptyText();
        public string SizerName = StringResources.EmptyText();
        public string OrderId = StringResources.EmptyText();
        public string Detail = StringResources.EmptyText();
        public MpScaleState State = MpScaleState.Candidate;
        public string BlockReason = StringResources.EmptyText();
        public string BlockDetail = StringResources.EmptyText();
        public string ProfileCode = StringResources.EmptyText();
        public double MinPrice = double.NaN;
        public double LimitPrice = double.NaN;
        public string OrderSymbol = StringResources.EmptyText();
        public DateTime Deadline = DateTime.MaxValue;
        public string Group = StringResources.EmptyText();
        public double Reference = double.NaN;
        public readonly List<string> Tags = new List<string>();

        /// <summary>
        /// Nonzero only while pending or partial, and never negative: Quantity 5 with FilledQty 7
        /// gives 0.
        /// </summary>
        public int PendingQty
        {
            get
            {
                if (State != MpScaleState.Pending && State != MpScaleState.Partial)
                {
                    return 0;
                }

                return Math.Max(0, Quantity - FilledQty);
            }
        }

        /// <summary>
        /// Plan returns locked states unchanged, and StateFor reports Armed instead of a locked
        /// latest state.
        /// </summary>
        public bool Locked
        {
            get
            {
                return State == MpScaleState.Pending
                    || State == MpScaleState.Partial
                    || State == MpScaleState.Filled
                    || State == MpScaleState.Consumed
                    || State == MpScaleState.Rejected
                    || State == MpScaleState.Cancelled;
            }
        }

        /// <summary>
        /// A subset of Locked. FindActiveState and CountLive treat these states as still holding
        /// the strategy's risk.
        /// </summary>
        public bool ReservesRisk
        {
            get { return State == MpScaleState.Pending || State == MpScaleState.Partial; }
        }
    }
}
