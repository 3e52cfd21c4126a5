using Resources;
using System;
using System.Collections.Generic;
using App.Protection;
using Licensing;
using Trading3;
using VelneFenLib;
using Xunit;
using SetupDetector = App.Protection.SetupDetector;

namespace VelneFen.Tests.App
{
    public class SetupDetectorTests
    {
        private static List<Trading3.TradeSetup> Bar(SetupDetector detector, DateTime stamp, double o, double h, double l, double c)
        {
            var bar = new SlopeWindow { StartStamp = stamp, Primary = o, Secondary = h, Tertiary = l, Quaternary = c };
            return detector.Evaluate(new PriceBar { Timestamp = stamp, Bar = bar, HasData = true, Level = 90, High = 4 });
        }

        // 9:30-9:45 opening range of 100-102 on one-minute bars.
        private static SetupDetector Opened(Action<SetupDetector> configure)
        {
            var detector = new SetupDetector();
            configure(detector);
            DateTime open = new DateTime(2026, 3, 10, 9, 31, 0);
            for (int i = 0; i < 15; i++) Bar(detector, open.AddMinutes(i), 101, 102, 100, 101);
            return detector;
        }

        [Fact]
        public void FifteenSlotsAndAnOpeningRangeBreakoutConfirmsOnTheRetest()
        {
            SetupDetector detector = Opened(d => { });
            Assert.Null(detector.Slots[0]);
            for (int slot = 1; slot <= SetupDetector.SlotCount; slot++) Assert.Equal(SetupDetector.SlotNames[slot], detector.Slots[slot].Header);
            Assert.Equal(MpSetupPhase.Preaviso, detector.Slots[2].SetupPhase);

            Assert.Empty(Bar(detector, new DateTime(2026, 3, 10, 9, 46, 0), 101.5, 104.5, 101.5, 104));   // closes above the range
            List<Trading3.TradeSetup> alerts = Bar(detector, new DateTime(2026, 3, 10, 9, 47, 0), 104, 104.2, 102.5, 103.5);
            Trading3.TradeSetup setup = alerts.Find(a => a.StopLoss == 102);
            Assert.NotNull(setup);
            Assert.Equal(1, setup.Rank);
            Assert.Equal(103.5, setup.Entry);
            Assert.Equal(MpSetupPhase.Confirmado, detector.Slots[2].SetupPhase);
            Assert.Contains(SetupDetector.SlotNames[2], detector.JustConfirmed);
            // A confirmation lasts one bar.
            Bar(detector, new DateTime(2026, 3, 10, 9, 48, 0), 103.5, 104, 103, 103.8);
            Assert.NotEqual(MpSetupPhase.Confirmado, detector.Slots[2].SetupPhase);
        }

        [Fact]
        public void DisabledSlotStaysQuietWhileTheOthersRun()
        {
            SetupDetector detector = Opened(d => d.SlotEnabled[2] = false);
            Assert.Equal(MpSetupPhase.NoDetectado, detector.Slots[2].SetupPhase);
            Assert.Equal(StringResources.MM(), detector.Slots[2].Footer);
            Bar(detector, new DateTime(2026, 3, 10, 9, 46, 0), 101.5, 104.5, 101.5, 104);
            Assert.DoesNotContain(Bar(detector, new DateTime(2026, 3, 10, 9, 47, 0), 104, 104.2, 102.5, 103.5), a => a.StopLoss == 102 && a.Entry == 103.5);
            Assert.Empty(detector.Errors);
        }

        // Drive up 100-112 from 9:30, pull back to 107 (0.42 of the drive), then close above the previous bar's high: stop at the pullback low.
        [Fact]
        public void OpeningDriveConfirmsWithTheStopAtThePullbackLow()
        {
            var detector = new SetupDetector();
            DateTime open = new DateTime(2026, 3, 10, 9, 31, 0);
            Bar(detector, open, 100, 104, 100, 104);
            Bar(detector, open.AddMinutes(1), 104, 108, 104, 108);
            Bar(detector, open.AddMinutes(2), 108, 112, 108, 112);
            Bar(detector, open.AddMinutes(3), 109, 109, 107, 108);
            Trading3.TradeSetup setup = Bar(detector, open.AddMinutes(4), 108, 110, 108, 109.5).Find(a => a.SetupKind == SetupDetector.ToSetupKind(4));
            Assert.NotNull(setup);
            Assert.Equal(1, setup.Rank);
            Assert.Equal(107, setup.StopLoss);
            Assert.True(setup.StopLoss < setup.Entry);
        }

        // Day two has overnight bars but no 3:00 bar: its pre-market range starts afresh at 110-112, not from day one's 100-102.
        [Fact]
        public void PreMarketRangeStartsAfreshWhenTheThreeOClockBarIsMissing()
        {
            var detector = new SetupDetector();
            Bar(detector, new DateTime(2026, 3, 10, 3, 1, 0), 101, 102, 100, 101);
            Bar(detector, new DateTime(2026, 3, 10, 20, 1, 0), 105, 106, 104, 105);
            Bar(detector, new DateTime(2026, 3, 11, 1, 1, 0), 105, 106, 104, 105);
            Bar(detector, new DateTime(2026, 3, 11, 3, 6, 0), 111, 112, 110, 111);
            Bar(detector, new DateTime(2026, 3, 11, 9, 31, 0), 110.2, 110.8, 109.5, 110.5);   // dips below 110 and closes back above
            Assert.Equal(MpSetupPhase.Confirmado, detector.Slots[3].SetupPhase);
            Assert.Equal(110, detector.Slots[3].Ratio);
        }
    }
}
