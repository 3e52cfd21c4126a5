using Resources;
using System;
using Overlays;
using OrderBook = Trading.OrderBook;
using Trading;
using VelneFenLib.MCEPro;
using Xunit;

namespace VelneFen.Tests.Overlays
{
    public class ScaleInRulesTests
    {
        static readonly DateTime Now = new DateTime(2026, 1, 5, 15, 0, 0);
        readonly OrderBook book = new OrderBook();
        readonly ScaleManager scaleIns;

        public ScaleInRulesTests()
        {
            scaleIns = new ScaleManager(new PositionMath(), book);
        }

        // Request and profile name the position's instrument (an unset one is not empty here).
        Position2 LongOne()
        {
            Position2 position = new Position2 { Strategy = "s1", Instrument = "MNQ", Sign = 1, Status = MpPositionStatus.Open, LastPrice = 20000, TickSize = 0.25 };
            position.Lots.Add(new PositionLot { Symbol = book.HedgeLeg.Symbol, Quantity = 1, InitialQuantity = 1, EntryPrice = 19990, PointValue = 2, TickSize = 0.25 });
            return position;
        }

        ScaleState Plan(Position2 position, ScaleRequest request, double limit = double.NaN)
        {
            return scaleIns.Plan(position, request, false, "", limit);
        }

        [Fact]
        public void ScaleInsAreRefusedForClosedOrOppositePositionsAndUnapprovedProfiles()
        {
            Position2 closing = LongOne();
            closing.Status = MpPositionStatus.Closing;
            ScaleState state = Plan(closing, new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Manual, Account = "a", TargetPrice = 20010 });
            Assert.Equal(MpScaleState.Blocked, state.State);
            Assert.Equal(StringResources.PositionClosedCode(), state.BlockReason);

            Assert.Equal(StringResources.DirectionCode(), Plan(LongOne(), new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Manual, Account = "b", RequestedQty = -1, TargetPrice = 19990 }).BlockReason);
            Assert.Equal(StringResources.MismatchCode(), Plan(LongOne(), new ScaleRequest { Symbol = "ES", Mode = MpTradeMode.Manual, Account = "c", TargetPrice = 20010 }).BlockReason);

            // Auto needs an enabled profile with an auto-approved sizer; assisted needs an approved
            // and confirmed signal.
            Assert.Equal(StringResources.BlockedCode(), Plan(LongOne(), new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Auto, Account = "d", Venue = "unknown", TargetPrice = 20010 }).BlockReason);
            Assert.Equal(StringResources.ApprovalCode(), Plan(LongOne(), new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Assisted, Account = "e", Profile = new RiskProfile { Account = "MNQ", Approved = false }, TargetPrice = 20010 }).BlockReason);
            ScaleState expired = Plan(LongOne(), new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Assisted, Account = "f", Profile = new RiskProfile { Account = "MNQ", Approved = true, Expiry = Now }, TargetPrice = 20010, Timestamp = Now.AddMinutes(1) });
            Assert.Equal(StringResources.ExpiredText(), expired.BlockDetail);
        }

        [Fact]
        public void ScaleInTargetAndLimitMustLieBeyondTheLastPrice()
        {
            Assert.Equal(StringResources.TargetWrongSideText(), Plan(LongOne(), new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Manual, Account = "a", TargetPrice = 19995 }).BlockDetail);
            Assert.Equal(StringResources.PriceWrongSideText(), Plan(LongOne(), new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Manual, Account = "b", TargetPrice = 20010 }, 19999).BlockDetail);
            Assert.Equal(StringResources.NoTargetText(), Plan(LongOne(), new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Manual, Account = "c" }).BlockDetail);
            Position2 noPrice = LongOne();
            noPrice.LastPrice = double.NaN;
            Assert.Equal(StringResources.NoLastPriceText(), Plan(noPrice, new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Manual, Account = "d", TargetPrice = 20010 }).BlockDetail);
        }

        [Fact]
        public void TheOrderLimitCountsLiveAndFilledScaleIns()
        {
            ScaleState filled = Plan(LongOne(), new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Manual, Account = "a", TargetPrice = 19995 });
            filled.State = MpScaleState.Filled;
            Assert.Equal(1, scaleIns.CountLive("s1"));
            ScaleState limited = Plan(LongOne(), new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Manual, Account = "b", Profile = new RiskProfile { Account = "MNQ", Approved = true, MaxOrders = 1 }, TargetPrice = 20010 });
            Assert.Equal(StringResources.LimitReachedCode(), limited.BlockReason);
        }

        [Fact]
        public void AManualScaleInWithinBudgetIsAllowed()
        {
            ScaleState state = Plan(LongOne(), new ScaleRequest { Symbol = "MNQ", Mode = MpTradeMode.Manual, Account = "a", RequestedQty = 1, MaxQty = 1, TargetPrice = 20010, Note = book.HedgeLeg.Symbol });
            Assert.Equal(MpScaleState.Allowed, state.State);
            Assert.True(state.Quantity > 0);
            Assert.Same(state, scaleIns.FindByKey(state.Key));
        }
    }
}
