using Resources;
using System;
using Trading3;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class NewsWindowTests
    {
        private static readonly DateTime Release = new DateTime(2026, 3, 10, 10, 30, 0);

        private static TradeEngine Engine(EventCalendar news)
        {
            return new TradeEngine { DirectionMode = MpDireccion.Ambos, NewsMode = MpNewsModo.Completo, VolatilityMode = MpVolMode.NewsOnly, News = news };
        }

        private static EventCalendar Calendar()
        {
            var news = new EventCalendar { IsLoaded = true, LastUpdated = Release.AddDays(1) };
            news.AddEvents(new[] { new EconomicEvent { EventTime = Release, Title = "CPI", MinutesBefore = 15, MinutesAfter = 30 } });
            return news;
        }

        private static string Block(TradeEngine engine, DateTime now, out bool hold)
        {
            var context = new SessionContext { CurrentTime = now, LastTime = now.AddMinutes(-1) };
            return engine.ResolveEntryBlock(context, now, true, 1, out hold);
        }

        [Fact]
        public void EntriesAreBlockedFromBeforeTheReleaseUntilItsWindowEndsThenWaitForAFreshSwing()
        {
            TradeEngine engine = Engine(Calendar());
            bool hold;
            Assert.Null(Block(engine, Release.AddMinutes(-16), out hold));
            Assert.Equal(StringResources.Pq() + "CPI" + StringResources.aN(), Block(engine, Release.AddMinutes(-15), out hold));
            Assert.False(hold);
            Assert.Equal(StringResources.PR() + "CPI" + StringResources.aN(), Block(engine, Release.AddMinutes(29), out hold));
            // After the window a new swing must confirm first; none exists here.
            Assert.Equal(StringResources.Pr(), Block(engine, Release.AddMinutes(30), out hold));

            TradeEngine noRecheck = Engine(Calendar());
            noRecheck.RequireNewsRecheck = false;
            Block(noRecheck, Release.AddMinutes(5), out hold);
            Assert.Null(Block(noRecheck, Release.AddMinutes(30), out hold));
        }

        [Fact]
        public void StaleOrMissingCalendarHoldsEntriesAndTheHighImpactFilterSkipsMinorEvents()
        {
            bool hold;
            Assert.Equal(StringResources.PQ(), Block(Engine(null), Release, out hold));
            Assert.True(hold);
            EventCalendar stale = Calendar();
            stale.LastUpdated = Release.AddMinutes(-1);
            Assert.Equal(StringResources.PQ(), Block(Engine(stale), Release, out hold));

            TradeEngine majorOnly = Engine(Calendar());
            majorOnly.NewsMode = MpNewsModo.SoloGrandes;
            Assert.Null(Block(majorOnly, Release, out hold));
            Assert.Equal(1, Engine(Calendar()).News.FindActiveWindow(Release.AddMinutes(-1), out EconomicEvent item, out DateTime end));
            Assert.Equal(Release.AddMinutes(30), end);
        }
    }
}
