using Resources;
using System;
using Licensing;
using Trading3;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class VolatilityGuardTests
    {
        private static readonly DateTime Start = new DateTime(2026, 3, 10, 9, 45, 0);

        private static SessionContext Bar(DateTime time, double range)
        {
            return new SessionContext { CurrentTime = time, LastTime = time.AddMinutes(-1), Ceiling = 100, CurrentBar = new SlopeWindow { Secondary = 100 + range, Tertiary = 100, Quaternary = 100 } };
        }

        [Fact]
        public void ABarFarWiderThanTheRecentMedianBlocksEntriesForTheBlockMinutes()
        {
            var engine = new TradeEngine { DirectionMode = MpDireccion.Ambos, NewsMode = MpNewsModo.Desactivado, VolatilityMode = MpVolMode.StrategyFilter };
            DateTime t = Start;
            // 30 ordinary bars build the baseline the guard needs without same-minute history.
            for (int i = 0; i < 30; i++, t = t.AddMinutes(1)) engine.EvaluateSignals(Bar(t, 1), t, false, true, true);
            bool hold;
            Assert.Null(engine.ResolveEntryBlock(Bar(t, 1), t, true, 1, out hold));
            // 4.4 stays under (3 + 1.5) x the median of 1; 5 goes over it.
            engine.EvaluateSignals(Bar(t, 4.4), t, false, true, true);
            Assert.False(engine.Volatility.IsBlocked(t));
            t = t.AddMinutes(1);
            engine.EvaluateSignals(Bar(t, 5), t, false, true, true);
            Assert.Equal(5, engine.Volatility.CurrentRatio, 6);
            Assert.Equal(StringResources.OW() + engine.Volatility.BlockReason + StringResources.aN(), engine.ResolveEntryBlock(Bar(t.AddMinutes(14), 1), t.AddMinutes(14), true, 1, out hold));
            Assert.Null(engine.ResolveEntryBlock(Bar(t.AddMinutes(15), 1), t.AddMinutes(15), true, 1, out hold));
        }
    }
}
