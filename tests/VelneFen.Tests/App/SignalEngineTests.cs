using System;
using System.Collections.Generic;
using App.Protection;
using VelneFenLib;
using Xunit;
using SignalEngine = App.Protection.SignalEngine;

namespace VelneFen.Tests.App
{
    public class SignalEngineTests
    {
        private static readonly DateTime Open = new DateTime(2026, 3, 10, 9, 30, 0);

        [Fact]
        public void FirstBarBreakGivesOneThreeRSignalPerDay()
        {
            // Configured the way the MCE Pro indicator sets it up: first leg only.
            var engine = new SignalEngine { MinGap = 0.25, EnableFirstLeg = true, EnableSecondLeg = false, EnableThirdLeg = false };
            Assert.Empty(engine.Process(Open.AddMinutes(1), 101, 102, 100, 101));
            List<Signal> signals = engine.Process(Open.AddMinutes(2), 101.5, 102.8, 101, 102.5);
            Signal signal = Assert.Single(signals);
            Assert.Equal(MpOsKind.E1, signal.Kind);
            Assert.Equal(1, signal.Direction);
            Assert.Equal(101, signal.ExitPrice);
            Assert.Equal(107, signal.Target);
            Assert.Empty(engine.Process(Open.AddMinutes(3), 102.5, 99.5, 99, 99.2));
            // The next session starts over.
            engine.Process(Open.AddDays(1).AddMinutes(1), 101, 102, 100, 101);
            Assert.Equal(-1, Assert.Single(engine.Process(Open.AddDays(1).AddMinutes(2), 100.5, 100.6, 99.5, 99.8)).Direction);
        }

        [Fact]
        public void FiveBarRangeBreakAndTooSmallRiskSpendTheLeg()
        {
            var engine = new SignalEngine { MinGap = 0.25, EnableFirstLeg = false };
            for (int i = 1; i <= 5; i++) engine.Process(Open.AddMinutes(i), 101, 102, 100, 101);
            Signal signal = Assert.Single(engine.Process(Open.AddMinutes(6), 101, 103.2, 101.5, 103));
            Assert.Equal(MpOsKind.E2, signal.Kind);
            Assert.Equal(103 + 1.5 * 2, signal.Target);

            engine = new SignalEngine { MinGap = 0.25 };
            engine.Process(Open.AddMinutes(1), 101, 102, 100, 101);
            Assert.Empty(engine.Process(Open.AddMinutes(2), 102, 102.2, 102.1, 102.2));   // risk 0.1
            Assert.Empty(engine.Process(Open.AddMinutes(3), 102, 103, 101, 102.9));       // leg already spent
        }
    }
}
