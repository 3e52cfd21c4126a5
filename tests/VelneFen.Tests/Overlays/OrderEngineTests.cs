using Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using AccountBridge;
using Overlays;
using NinjaTrader.Cbi;
using Trading;
using VelneFenLib.MCEPro;
using Xunit;

namespace VelneFen.Tests.Overlays
{
    public class OrderEngineTests
    {
        sealed class Sink : ISignalSink
        {
            public readonly List<OrderChange> Changes = new List<OrderChange>();
            public readonly List<Execution2> Fills = new List<Execution2>();
            public void Handle(OrderChange change) { Changes.Add(change); }
            public void Process(Execution2 execution) { Fills.Add(execution); }
            public void SetEnabled(bool enabled) { }
        }

        readonly Account account = new Account("Sim101");
        readonly AccountGateway gateway;
        readonly Sink sink = new Sink();

        public OrderEngineTests()
        {
            gateway = new AccountGateway(account) { IsLive = true, TracksPositions = true, Sink = sink };
            gateway.AccountNameProvider = () => "Sim101";
            gateway.RegisterInstrument("MNQ", new Instrument { FullName = "MNQ 03-26", MasterInstrument = new MasterInstrument { Name = "MNQ", TickSize = 0.25, PointValue = 2 } });
            gateway.Hook();
        }

        static string Tagged(string id)
        {
            return StringResources.acJ() + id;
        }

        static Order2 Request(string id, MpOrderRole role, MpSide side, MpOrderType type, double price)
        {
            return new Order2 { ClientOrderId = Tagged(id), Role = role, Side = side, OrderType = type, Quantity = 2, LimitPrice = price, StopPrice = price, Instrument = "MNQ", Strategy = "oco-1" };
        }

        [Fact]
        public void GatewaySendsOrdersToTheAccountAndHandsItsUpdatesToTheEngine()
        {
            Order2 entry = Request("entry", MpOrderRole.Entry, MpSide.Buy, MpOrderType.Limit, 20000);
            Assert.NotNull(gateway.GetReasonText(entry));
            Order placed = account.Orders.Single();
            Assert.Equal(OrderAction.Buy, placed.OrderAction);
            Assert.Equal(OrderType.Limit, placed.OrderType);
            Assert.Equal(20000, placed.LimitPrice);
            Assert.Equal(0, placed.StopPrice);
            Assert.Equal(TimeInForce.Day, placed.TimeInForce);
            Assert.Equal("oco-1", placed.Oco);

            account.SetState(placed, OrderState.Working);
            account.AddExecution(new Execution { Order = placed, Price = 20000, Quantity = 2, Time = DateTime.UtcNow });
            account.SetState(placed, OrderState.Filled);
            // Updates wait in the gateway's queue until the engine's thread drains it.
            Assert.Empty(sink.Changes);
            Assert.Equal(2, gateway.DispatchEvents());
            Assert.Equal(MpOrderState.Working, sink.Changes.Single().NewState);
            Assert.Equal(2, sink.Fills.Single().Quantity);
            Assert.Equal(entry.ClientOrderId, sink.Fills.Single().ExecutionId);

            // Orders the gateway did not send are ignored.
            Order foreign = account.CreateOrder(null, OrderAction.Sell, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, 1, 0, 0, "", "manual", DateTime.MaxValue, null);
            account.Submit(new[] { foreign });
            Assert.Equal(0, gateway.DispatchEvents());
        }

        [Fact]
        public void ARejectedStopReachesTheEngineAsRejected()
        {
            Order2 stop = Request("stop", MpOrderRole.Stop, MpSide.Sell, MpOrderType.StopMarket, 19990);
            Assert.NotNull(gateway.GetReasonText(stop));
            Order placed = account.Orders.Single();
            Assert.Equal(TimeInForce.Gtc, placed.TimeInForce);
            Assert.Equal(19990, placed.StopPrice);
            account.SetState(placed, OrderState.Rejected, ErrorCode.OrderRejected, "stop price above market");
            gateway.DispatchEvents();
            OrderChange change = sink.Changes.Single();
            Assert.Equal(MpOrderState.Rejected, change.NewState);
            Assert.Contains("stop price above market", change.Message);
        }

        [Fact]
        public void AChangeRefusedAfterChangeSubmittedReachesTheEngineAsRejected()
        {
            Order2 stop = Request("move", MpOrderRole.Stop, MpSide.Sell, MpOrderType.StopMarket, 19990);
            gateway.GetReasonText(stop);
            Order placed = account.Orders.Single();
            account.SetState(placed, OrderState.Working);
            // Change raises ChangeSubmitted; the broker then refuses the change and the order works on.
            Assert.True(gateway.CanScaleIn(stop, 2, double.NaN, 19995));
            account.SetState(placed, OrderState.Working, ErrorCode.UnableToChangeOrder, "too close");
            gateway.DispatchEvents();
            Assert.Equal(MpChangeEvent.None, sink.Changes[1].EventKind);
            Assert.Equal(MpChangeEvent.Rejected, sink.Changes.Last().EventKind);
        }

        [Fact]
        public void ASubmittedOrderReplacesAStoredUnsentOrderWithTheSameId()
        {
            var book = new global::Trading.OrderBook { broker = gateway };
            book.Add(Request("entry", MpOrderRole.Entry, MpSide.Buy, MpOrderType.Limit, 20000));
            Order2 entry = Request("entry", MpOrderRole.Entry, MpSide.Buy, MpOrderType.Limit, 20000);
            Assert.Same(entry, book.Submit(entry));
            Assert.Same(entry, book.FindById(entry.ClientOrderId));
            Assert.Same(entry, book.Orders.Single());
        }

        [Fact]
        public void GatewayRefusesOrdersItMustNotSend()
        {
            gateway.ExposureMessage = "foreign position";
            Order2 entry = Request("e1", MpOrderRole.Entry, MpSide.Buy, MpOrderType.Market, double.NaN);
            Assert.Null(gateway.GetReasonText(entry));
            Assert.Equal("foreign position", entry.Comment);
            // Orders that reduce exposure still pass the exposure block.
            Assert.NotNull(gateway.GetReasonText(Request("t1", MpOrderRole.Target, MpSide.Sell, MpOrderType.Limit, 20010)));

            Order2 other = Request("x1", MpOrderRole.Target, MpSide.Sell, MpOrderType.Limit, 20010);
            other.Instrument = "ES";
            Assert.Null(gateway.GetReasonText(other));
            gateway.AccountNameProvider = () => "Sim102";
            Assert.Null(gateway.GetReasonText(Request("t2", MpOrderRole.Target, MpSide.Sell, MpOrderType.Limit, 20010)));
            gateway.IsLive = false;
            Assert.Null(gateway.GetReasonText(Request("t3", MpOrderRole.Target, MpSide.Sell, MpOrderType.Limit, 20010)));
            Assert.Equal(4, gateway.RejectionCount);
            Assert.Single(account.Orders);
        }

        [Fact]
        public void AfterARestartTheBrokerStopAndHoldingRebuildThePosition()
        {
            Order2 stop = Request("|S1|" + Order2.RoleText(MpOrderRole.Stop) + "|3", MpOrderRole.Stop, MpSide.Sell, MpOrderType.StopMarket, 19990);
            gateway.GetReasonText(stop);
            account.SetState(account.Orders.Single(), OrderState.Working);
            Instrument mnq = account.Orders.Single().Instrument;
            account.SetPosition(new Position { Instrument = mnq, MarketPosition = MarketPosition.Long, Quantity = 3, AveragePrice = 20000 });

            OrderRequestState restored = new PositionEvaluator(new global::Trading.OrderBook()).Evaluate(gateway.GetSnapshot(), null);
            Assert.Equal(3, restored.Attempts);
            Assert.Equal(MpOrderRole.Stop, restored.WorkingOrders.Single().Role);
            Assert.True(restored.IsComplete);
            // Only the quantity the live stop covers (2 of 3) becomes the rebuilt long.
            Assert.Equal(1, restored.Request.Sign);
            Assert.Equal(2, restored.Request.TotalQty);
            Assert.Equal(20000, restored.Request.Lots.Single().EntryPrice);
        }

        [Fact]
        public void ASavedShortKeepsItsSignUnderALocalMinusSign()
        {
            var saved = System.Threading.Thread.CurrentThread.CurrentCulture;
            var local = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
            local.NumberFormat.NegativeSign = "\u2212";
            System.Threading.Thread.CurrentThread.CurrentCulture = local;
            try
            {
                string[] fields = PositionCodec.Serialize(new Position2 { Strategy = "S1", Instrument = "I1", Sign = -1 }, null).Split('\n')[0].Split('\t');
                Assert.Equal("-1", fields[Array.IndexOf(fields, "I1") + 1]);   // the sign follows the instrument
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = saved; }
        }

        [Fact]
        public void OneChartOwnsAnAccountAndInstrumentPair()
        {
            string key = KeyRegistry.BuildKey("Sim101", "MNQ-reg");
            string owner;
            Assert.True(KeyRegistry.TryRegister(key, "chart-A", out owner));
            Assert.False(KeyRegistry.TryRegister(key, "chart-B", out owner));
            Assert.Equal("chart-A", owner);
            KeyRegistry.Unregister(key, "chart-B");
            Assert.Equal("chart-A", KeyRegistry.Find(key));
            KeyRegistry.Unregister(key, "chart-A");
            Assert.True(KeyRegistry.TryRegister(key, "chart-B", out owner));
            KeyRegistry.Unregister(key, "chart-B");
        }
    }
}
