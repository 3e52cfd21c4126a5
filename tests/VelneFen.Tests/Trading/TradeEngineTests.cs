using System;
using System.Collections.Generic;
using Licensing;
using Trading3;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class TradeEngineTests
    {
        private static readonly DateTime Open = new DateTime(2026, 3, 10, 10, 0, 0);

        private static TradeEngine Engine(MpAutoModo mode)
        {
            var engine = new TradeEngine { DirectionMode = MpDireccion.Ambos, AutoMode = mode, NewsMode = MpNewsModo.Desactivado, StopMode = MpStopModo.Estructural, ContractsMode = MpContratosModo.PorRiesgo };
            engine.TradeTemplate.UseBreakeven = true;
            engine.TradeTemplate.ProtectAtrMultiple = 2;
            return engine;
        }

        // One bar as the per-bar pipeline hands it over, with the detected level setups.
        private static SessionContext Bar(DateTime time, double high, double low, double close, params TradeSetup[] levels)
        {
            return new SessionContext
            {
                CurrentTime = time, LastTime = time.AddMinutes(-1), Ceiling = close,
                CurrentBar = new SlopeWindow { Primary = close, Secondary = high, Tertiary = low, Quaternary = close },
                Levels = new List<TradeSetup>(levels)
            };
        }

        private static TradeSetup LongLevel(string headline)
        {
            return new TradeSetup { SetupKind = MpSetupKind.P2, Rank = 1, Entry = 100, Risk = 95, StopLoss = 95, IsValid = true, Headline = headline };
        }

        // EvaluateSignals labels its candidates by splitting the hidden stamp text, which the
        // stand-in texts cannot be split into; so the entry is prepared and parked the way
        // EvaluateSignals does it, and the bars after it carry no new setups.
        private static TradeCommand Park(TradeEngine engine, SessionContext bar)
        {
            TradeCommand command = engine.PrepareEntry(bar, LongLevel("h1"));
            if (engine.AutoMode == MpAutoModo.ConConfirmacion) engine.AwaitingConfirmation = command; else engine.PendingEntry = command;
            return command;
        }

        [Fact]
        public void ASizedEntryWhoseFillOpensATradeThatMovesItsStopToBreakEven()
        {
            TradeEngine engine = Engine(MpAutoModo.Automatico);
            TradeCommand entry = Park(engine, Bar(Open, 100.5, 99.5, 100));
            Assert.Equal(MpCmdKind.Enter, entry.Kind);
            Assert.Equal(1, entry.Index);
            Assert.Equal(100, entry.StopLevel);
            Assert.Equal(95, entry.MovedStop);
            // 5 points x 2.0 = 10 per contract against a budget of 100, capped at MaxContracts.
            Assert.Equal(engine.MaxContracts, entry.Lots);

            engine.ConfirmFill(entry.Tag, 100, entry.Lots, Open.AddSeconds(30), Open);
            Assert.Single(engine.OpenTrades);
            Assert.Null(engine.PendingEntry);
            Assert.Equal(1, engine.Ledger.TradeCount);

            // Price runs 6 points (more than 1 R of 5): the stop goes to entry plus 2 ticks.
            List<TradeCommand> commands = engine.EvaluateSignals(Bar(Open.AddMinutes(1), 106, 100, 105.5), Open.AddMinutes(1), true, true, true);
            TradeCommand move = Assert.Single(commands, c => c.Kind == MpCmdKind.MoveStop);
            Assert.Equal(100.5, move.MovedStop);
            Assert.Equal(entry.Tag, move.Tag);
            Assert.Equal(MpTradePhase.Protegida, engine.Trade.Phase);
            // A flat platform position drops the trade.
            engine.EvaluateSignals(Bar(Open.AddMinutes(2), 106, 105, 105.5), Open.AddMinutes(2), false, true, true);
            Assert.Empty(engine.OpenTrades);
        }

        [Fact]
        public void WithoutALicenceThePendingEntryIsCancelledAndNothingElseIsIssued()
        {
            TradeEngine engine = Engine(MpAutoModo.Automatico);
            TradeCommand entry = Park(engine, Bar(Open, 100.5, 99.5, 100));
            List<TradeCommand> commands = engine.EvaluateSignals(Bar(Open.AddMinutes(1), 100.5, 99.5, 100), Open.AddMinutes(1), false, false, true);
            TradeCommand cancel = Assert.Single(commands);
            Assert.Equal(MpCmdKind.CancelEntry, cancel.Kind);
            Assert.Equal(entry.Tag, cancel.Tag);
            Assert.Equal(MpAutoEstado.SinLicencia, engine.AutoState);
            Assert.Null(engine.PendingEntry);
        }

        [Fact]
        public void InConfirmationModeTheEntryWaitsAndExpiresAfterItsWindow()
        {
            TradeEngine engine = Engine(MpAutoModo.ConConfirmacion);
            Park(engine, Bar(Open, 100.5, 99.5, 100));
            TradeCommand confirmed = engine.TakeConfirmedEntry(Open.AddSeconds(20));
            Assert.Same(confirmed, engine.PendingEntry);
            Assert.Null(engine.AwaitingConfirmation);

            TradeEngine late = Engine(MpAutoModo.ConConfirmacion);
            Park(late, Bar(Open, 100.5, 99.5, 100));
            for (int bar = 1; bar <= late.MaxPendingBars; bar++)
            {
                late.EvaluateSignals(Bar(Open.AddMinutes(bar), 100.5, 99.5, 100), Open.AddMinutes(bar), false, true, true);
                Assert.NotNull(late.AwaitingConfirmation);
            }
            late.EvaluateSignals(Bar(Open.AddMinutes(late.MaxPendingBars + 1), 100.5, 99.5, 100), Open.AddMinutes(late.MaxPendingBars + 1), false, true, true);
            Assert.Null(late.AwaitingConfirmation);
            Assert.Null(late.TakeConfirmedEntry(Open.AddMinutes(5)));
        }

        [Fact]
        public void ManagedTradesTakeThePartialThenLockProfitWhileFixedTargetTradesWaitForTheFlatTime()
        {
            TradeEngine engine = Engine(MpAutoModo.Automatico);
            engine.TradeTemplate.UseBreakeven = false;
            engine.TradeTemplate.UsePartialExit = true;
            engine.TradeTemplate.eiv = true;
            TradeCommand entry = engine.PrepareEntry(Bar(Open, 100.5, 99.5, 100), LongLevel("h1"));
            TradePosition trade = engine.CreateTrade(entry, entry.Tag, 100, 2, Open, Open);
            // 1 R (5 points) reached: half the position is taken off once.
            TradeCommand partial = trade.Evaluate(Bar(Open.AddMinutes(1), 105, 100, 104), null);
            Assert.Equal(MpCmdKind.Partial, partial.Kind);
            Assert.Equal(1, partial.Lots);
            Assert.Null(trade.Evaluate(Bar(Open.AddMinutes(2), 105, 103, 104), null));
            // 1.5 R reached: the stop locks 0.5 R.
            TradeCommand lockStop = trade.Evaluate(Bar(Open.AddMinutes(3), 107.5, 104, 107), null);
            Assert.Equal(MpCmdKind.MoveStop, lockStop.Kind);
            Assert.Equal(102.5, lockStop.MovedStop);
            Assert.Equal(MpTradePhase.ProfitLock, trade.Phase);
            Assert.Equal(0.5, trade.LockedR);
            // A pre-close message closes any trade.
            Assert.Equal(MpCmdKind.Exit, trade.Evaluate(Bar(Open.AddMinutes(4), 107, 106, 106.5), "close").Kind);

            entry.Score = 2;
            TradePosition fixedTarget = engine.CreateTrade(entry, entry.Tag, 100, 2, Open, Open);
            Assert.True(fixedTarget.UseSessionWindow);
            Assert.Null(fixedTarget.Evaluate(Bar(Open.AddMinutes(1), 110, 100, 109), null));
            Assert.Equal(MpCmdKind.Exit, fixedTarget.Evaluate(Bar(Open.Date.AddHours(16), 110, 100, 109), null).Kind);
        }
    }
}
