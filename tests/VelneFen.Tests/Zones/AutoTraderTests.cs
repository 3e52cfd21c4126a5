using Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Guard;
using App.Trading.Zones;
using Licensing;
using Trading3;
using VelneFenLib;
using Xunit;
using TradeSetup = Trading3.TradeSetup;

namespace VelneFen.Tests.Zones
{
    public class AutoTraderTests
    {
        private static readonly DateTime Ten = new DateTime(2026, 3, 2, 10, 0, 0);

        // Set up as the strategy does from its settings: both sides, automatic entries, structural
        // stop, size from the risk budget.
        private static AutoTrader NewTrader()
        {
            return new AutoTrader
            {
                Direction = MpDireccion.Any,
                AutoMode = MpAutoModo.Automatico,
                StopMode = MpStopModo.Estructural,
                ContractsMode = MpContratosModo.PorRiesgo,
                PointValue = 20,
                MaxStopDistance = 500,
                MaxSizeUnits = 3,
            };
        }

        private static SessionContext Bar(DateTime t, double close)
        {
            return new SessionContext
            {
                CurrentTime = t, LastTime = t, Ceiling = close,
                CurrentBar = new SlopeWindow { StartStamp = t, Primary = close - 1, Secondary = close + 1, Tertiary = close - 2, Quaternary = close },
            };
        }

        private static TradeSetup Signal(int direction, double entry, double stop, double target, string key)
        {
            return AutoTrader.FromTradeSignal(new TradeSignal
            {
                Direction = direction, Price = entry, Level = stop, Target = target,
                ZoneHigh = stop, ZoneLow = stop, Key = key, Time = Ten, Summary = key,
            });
        }

        [Fact]
        public void PendingSignalBecomesAnEntrySizedFromTheRiskBudget()
        {
            AutoTrader auto = NewTrader();
            auto.PendingSignals.Add(Signal(1, 20001, 19991, 20031, "A"));

            List<TradeCommand> commands = auto.Process(Bar(Ten, 20001), Ten, true, true, true);

            TradeCommand entry = Assert.Single(commands);
            Assert.Equal(MpCmdKind.Enter, entry.Kind);
            Assert.Equal(1, entry.Index);
            Assert.Equal(20001, entry.StopLevel);     // entry price
            Assert.Equal(19991, entry.MovedStop);     // stop
            Assert.Equal(20031, entry.LimitPrice);    // target
            Assert.Equal(2, entry.Lots);              // floor(500 / (10 points x 20))
            Assert.Same(entry, auto.PendingEntry);
            Assert.Equal(MpAutoEstado.PendienteEntrada, auto.AutoState);
            Assert.Empty(auto.PendingSignals);
        }

        [Fact]
        public void SizeIsCappedAndAStopOverBudgetIsRefusedUnlessMinimumSizeIsAllowed()
        {
            AutoTrader capped = NewTrader();
            capped.PendingSignals.Add(Signal(-1, 20000, 20002, 19990, "B"));
            Assert.Equal(3, Assert.Single(capped.Process(Bar(Ten, 20000), Ten, true, true, true)).Lots);

            AutoTrader wide = NewTrader();
            wide.PendingSignals.Add(Signal(1, 20000, 19970, 20090, "C"));   // 30 points x 20 = 600 > 500
            Assert.Empty(wide.Process(Bar(Ten, 20000), Ten, true, true, true));
            Assert.Null(wide.PendingEntry);

            AutoTrader minimum = NewTrader();
            minimum.AllowMinimumSize = true;
            minimum.PendingSignals.Add(Signal(1, 20000, 19970, 20090, "C"));
            Assert.Equal(1, Assert.Single(minimum.Process(Bar(Ten, 20000), Ten, true, true, true)).Lots);
        }

        [Fact]
        public void ConfirmationModeParksTheOrderUntilTaken()
        {
            AutoTrader auto = NewTrader();
            auto.AutoMode = MpAutoModo.ConConfirmacion;
            auto.PendingSignals.Add(Signal(1, 20001, 19991, 20031, "A"));

            Assert.Empty(auto.Process(Bar(Ten, 20001), Ten, true, true, true));
            Assert.Equal(MpAutoEstado.PendienteConfirmacion, auto.AutoState);
            TradeCommand taken = auto.TakePendingOrder(Ten);
            Assert.Equal(MpCmdKind.Enter, taken.Kind);
            Assert.Same(taken, auto.PendingEntry);
            Assert.Null(auto.TakePendingOrder(Ten));
        }

        [Fact]
        public void NothingOpensWithoutLicenceOrAgainstTheChosenDirection()
        {
            AutoTrader unlicensed = NewTrader();
            unlicensed.PendingSignals.Add(Signal(1, 20001, 19991, 20031, "A"));
            Assert.Empty(unlicensed.Process(Bar(Ten, 20001), Ten, true, false, true));
            Assert.Equal(MpAutoEstado.SinLicencia, unlicensed.AutoState);
            Assert.Null(unlicensed.PendingEntry);

            AutoTrader shortsOnly = NewTrader();
            shortsOnly.Direction = MpDireccion.SoloCortos;
            shortsOnly.PendingSignals.Add(Signal(1, 20001, 19991, 20031, "A"));
            Assert.Empty(shortsOnly.Process(Bar(Ten, 20001), Ten, true, true, true));
            Assert.Null(shortsOnly.PendingEntry);
        }

        [Fact]
        public void SetupRankFollowsThePriorityListWithTheVariantOneAfter()
        {
            int first = AutoTrader.SetupRank(new TradeSetup { SetupKind = MpSetupKind.P9 });
            int second = AutoTrader.SetupRank(new TradeSetup { SetupKind = MpSetupKind.P10 });
            int variant = AutoTrader.SetupRank(new TradeSetup { SetupKind = MpSetupKind.P10, Timeframe = StringResources.lH() });
            int unlisted = AutoTrader.SetupRank(new TradeSetup { SetupKind = MpSetupKind.ORMNew });
            Assert.Equal(10, first);
            Assert.Equal(20, second);
            Assert.Equal(21, variant);
            Assert.Equal(320, unlisted);
        }

        [Fact]
        public void DryRunEntryKeepsTheTradeLogWrittenBeforeIt()
        {
            AutoTrader auto = NewTrader();
            auto.TradeLog.Add("earlier");
            Assert.NotNull(auto.TryBuildEntry(Bar(Ten, 20001), Signal(1, 20001, 19991, 20031, "A")));
            Assert.Equal(new[] { "earlier" }, auto.TradeLog);
        }
    }
}
