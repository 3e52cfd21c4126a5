using System;
using System.Collections.Generic;
using System.Linq;
using Analysis;
using App.Protection;
using NinjaTrader.Cbi;
using Overlays;
using Trading;
using Trading2;
using Trading3;
using VelneFenLib;
using VelneFenLib.MCEPro;
using Xunit;
using OrderRecord = Trading.OrderRecord;

namespace VelneFen.Tests.Indicators
{
    public class MceProEnginesTests
    {
        static readonly DateTime Bar = new DateTime(2026, 3, 10, 10, 30, 0);

        static ExecutionInfo Decision(MpExec mode, double stop, double target)
        {
            return new ExecutionInfo { Mode = mode, IsSent = true, Account = "ENTRAR", Projection = new ProjectionData { HighPrice = stop, LowPrice = target } };
        }

        [Fact]
        public void AnEnterDecisionBecomesAProposalUntilTheArbiterReportsIt()
        {
            // OnMceProDecision hands the decision to the source; the arbiter (TradeController) scans
            // GetBarsSince, checks HasBarAt and reports the outcome through WriteEntry. A
            // PositionManager cannot be built here (its id format is a hidden text), so the
            // source is driven the way the arbiter calls it.
            var source = new EntryEngine { ExpiryMinutes = 5 };
            OrderRecord offer = source.CreateOrder(Bar, Decision(MpExec.LongConfirmado, 19990, 20020), 20000, true);
            Assert.NotNull(offer);
            Assert.Null(source.BlockReason);
            Assert.Equal(new object[] { 1, 20000d, 19990d, 20020d, Bar.AddMinutes(5) }, new object[] { offer.Revision, offer.BidPrice, offer.AskPrice, offer.LastPrice, offer.ExpiresAt });
            Assert.Same(offer, source.GetBarsSince(Bar).Single());
            Assert.True(source.HasBarAt(offer, Bar));

            source.WriteEntry(offer, "SENT", "o1", "");
            Assert.Equal("SENT", source.LastNote);
            Assert.Empty(source.GetBarsSince(Bar));
            Assert.False(source.HasBarAt(offer, Bar));
        }

        [Fact]
        public void DecisionsThatCannotBeProposedAreRefusedOrNeverOffered()
        {
            var source = new EntryEngine();
            Assert.Null(source.CreateOrder(Bar, Decision(MpExec.PrepararLong, 19990, 20020), 20000, true));
            Assert.NotNull(source.BlockReason);
            // A stop on the winning side of the price is no stop.
            Assert.Null(source.CreateOrder(Bar, Decision(MpExec.ShortConfirmado, 19990, 19950), 20000, true));
            // Unarmed (history, no licence): made but not offered.
            Assert.NotNull(source.CreateOrder(Bar, Decision(MpExec.ShortConfirmado, 20010, 19950), 20000, false));
            Assert.Empty(source.GetBarsSince(Bar));

            OrderRecord armed = source.CreateOrder(Bar, Decision(MpExec.ShortConfirmado, 20010, 19950), 20000, true);
            Assert.Equal(-1, armed.Revision);
            Assert.True(source.HasBarAt(armed, Bar.AddMinutes(4)));
            source.AddBar(Bar.AddMinutes(5), 0, 0, 0, 0, 0);
            Assert.Empty(source.GetBarsSince(Bar));
        }

        [Fact]
        public void SharedAccountLimitsCloseAndCancelOnThePlatformAccount()
        {
            // As Mce23Rpc hands the chart's account to the shared limits.
            var inst = new Instrument { FullName = "NQ 03-26", MasterInstrument = new MasterInstrument { Name = "NQ", PointValue = 20 } };
            var account = new Account("Sim101");
            account.SetPosition(new Position { Instrument = inst, MarketPosition = MarketPosition.Long, Quantity = 2, AveragePrice = 20000 });
            Order working = account.CreateOrder(inst, OrderAction.Buy, OrderType.Limit, OrderEntry.Manual, TimeInForce.Day, 1, 19900, 0, "", "Entry", DateTime.MaxValue, null);
            account.Submit(new[] { working });
            account.SetState(working, OrderState.Working);
            account.SetItem(AccountItem.NetLiquidation, Currency.UsDollar, 9100);

            var reader = new global::Indicators.AccountReader(account);
            Assert.Equal(2, reader.GetOpenOrders().Single().Quantity);
            Assert.Equal(9100, reader.GetTotalExposure());

            DateTime now = DateTime.UtcNow;
            string key = "grp-" + Guid.NewGuid().ToString("N");
            global::Indicators.CacheManager.RecordCall(key, "lead", new PositionSizing { HasData = true, MaxLoss = 1000, Capital = 200, UseCapital = false }, 0, 0, 0, now);
            global::Indicators.CacheManager.EvaluateQuote(key, 10000, "S1", now, false);
            Assert.NotEqual("", global::Indicators.CacheManager.ProcessQuote(key, "lead", reader, "S1", now, false));

            Assert.Equal(OrderState.CancelSubmitted, working.OrderState);
            Order close = account.Orders.Single(o => o != working);
            Assert.Equal(OrderAction.Sell, close.OrderAction);
            Assert.Equal(OrderType.Market, close.OrderType);
            Assert.Equal(2, close.Quantity);
            global::Indicators.CacheManager.ClearKey(key);
        }

        [Fact]
        public void TheEmergencyStopSendsCloseAllToAChartRegisteredAsTheIndicatorRegisters()
        {
            // As SuiteCcRegister registers (CloseAll allowed) and the settings window plans and
            // submits; the wake-up drains it into SuiteCcExec, whose order panel close cannot run
            // here (the position engine formats its ids with a hidden text).
            object chart = new object();
            int wakes = 0;
            ScanIdentity session = CommandTracker.Register(chart, ScSuiteModule.MCEPro, "Sim101", "MNQ 03-26", "1 Min", "", new[] { ScSuiteCommandKind.CloseAll }, o => wakes++);
            try
            {
                List<CloseStep> steps = EmergencyCloser.BuildCloseSteps(CommandTracker.GetSnapshots(null), false);
                Assert.Equal(ScCloseStepKind.MceProClose, steps.Single(s => s.target == session.Id).Kind);
                EmergencyCloser.ExecuteCloseSteps(steps, (id, kind) => CommandTracker.Submit(id, kind, null, "settings"), null);
                Assert.Equal(1, wakes);
                Assert.Equal(1, CommandTracker.PendingCount(session.Id));
            }
            finally { CommandTracker.Unregister(session.Id); GC.KeepAlive(chart); }
        }

        [Fact]
        public void PanelPlacementSurvivesASaveAndALoad()
        {
            var p = OverlayPlacement.Parse(null);
            Assert.True(double.IsNaN(p.Left));
            p.Left = 120.5; p.Top = 40; p.Width = 320; p.Scale = 1.2; p.Extra = "Sim101";
            var q = OverlayPlacement.Parse(p.Serialize());
            Assert.Equal(new object[] { 120.5, 40d, 320d, 1.2, "Sim101" }, new object[] { q.Left, q.Top, q.Width, q.Scale, q.Extra });
            Assert.Equal(OverlayPlacement.BuildKeyTrimmed("NQ 03-26", "1 Minute"), OverlayPlacement.BuildKey("NQ 03-26", "1 Minute").Substring(0, OverlayPlacement.BuildKey("NQ 03-26", "1 Minute").Length - 4));
            Assert.DoesNotContain(' ', OverlayPlacement.BuildKey("NQ 03-26", "1 Minute"));
        }

        [Fact]
        public void AccountAdvicePicksAFreeConnectedAccount()
        {
            var list = new List<ProductCodes.ProductEntry>
            {
                new ProductCodes.ProductEntry { Code = "Sim101", IsPrimary = true },
                new ProductCodes.ProductEntry { Code = "Sim102", IsHidden = true, IsPrimary = true },
                new ProductCodes.ProductEntry { Code = "Sim103" },
                new ProductCodes.ProductEntry { Code = "Sim104", IsPrimary = true },
            };
            Assert.Equal("Sim104", ProductCodes.FindReplacement("Sim101", list).Code);
            list.RemoveAt(3);
            Assert.Equal("Sim103", ProductCodes.FindReplacement("Sim101", list).Code);
            var names = new List<string> { "Sim101", "Sim103" };
            Assert.Equal(ProductCodes.DescribeCode(null, names), ProductCodes.DescribeCode(new ProductCodes.ProductEntry { Code = "Gone" }, names));
            Assert.NotEqual(ProductCodes.DescribeCode(null, names), ProductCodes.DescribeCode(list[2], names));
            Assert.Equal(LayoutMath.MaxWidth, LayoutMath.ClampWidth(900, 0));
            Assert.Equal(300d, LayoutMath.ClampWidth(400, 600));
        }
    }
}
