using System;
using System.Collections.Generic;
using System.Linq;
using Licensing;
using Trading3;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class SetupEvaluatorTests
    {
        [Fact]
        public void LevelSetupsPassOnlyWhereTheirSlotAndDirectionAreAllowed()
        {
            var evaluator = new SetupEvaluator();
            var p2 = new TradeSetup { SetupKind = MpSetupKind.P2, Rank = 1, Headline = "p2" };
            var p11Long = new TradeSetup { SetupKind = MpSetupKind.P11, Rank = 1, Headline = "p11" };
            var p15Short = new TradeSetup { SetupKind = MpSetupKind.P15, Rank = -1, Headline = "p15" };
            var p15Long = new TradeSetup { SetupKind = MpSetupKind.P15, Rank = 1, Headline = "p15l" };
            var context = new SessionContext
            {
                CurrentTime = new DateTime(2026, 3, 10, 10, 0, 0), Ceiling = 100,
                CurrentBar = new SlopeWindow { Primary = 100, Secondary = 100.5, Tertiary = 99.5, Quaternary = 100 },
                Levels = new List<TradeSetup> { p2, p11Long, p15Short, p15Long }
            };
            List<TradeSetup> found = evaluator.Evaluate(context);
            Assert.Contains(p2, found);
            Assert.Contains(p15Short, found);
            // Slot 11 takes no longs and slot 15 no longs: they are held back as preparing.
            Assert.DoesNotContain(p11Long, found);
            Assert.DoesNotContain(p15Long, found);
            Assert.Equal(MpSetupPhase.Preparando, evaluator.setupsByKind[MpSetupKind.P11].Phase);

            evaluator.slotEnabled[2] = false;
            Assert.DoesNotContain(p2, evaluator.Evaluate(context));
        }
    }
}
