using System;
using System.Linq;
using App.Protection;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.App
{
    public class FvgDetectorTests
    {
        private static DateTime t0 = new DateTime(2026, 3, 3, 10, 0, 0);
        private static int n;

        // One-minute bar the way the MCE Pro indicator hands it to the detector.
        private static void Bar(FvgDetector book, double o, double h, double l, double c)
        {
            DateTime start = t0.AddMinutes(n++), end = start.AddMinutes(1);
            book.ProcessBar(new DaySnapshot { StartTime = start, EndTime = end, ReviewTime = end.AddMinutes(-1), OpenPrice = o, HighPrice = h, LowPrice = l, ClosePrice = c, PivotPrice = 100 }, new FeatureVector { PriceHigh = c });
        }

        private static FvgDetector Detector()
        {
            n = 0;
            var book = new FvgDetector { BaseGapUnit = 0.25, RequireDisplacement = true, MinGapMultiplier = 4, MitigationThreshold = 0.5 };
            for (int i = 0; i < 20; i++) Bar(book, 100, 100.5, 99.5, 100);
            return book;
        }

        [Fact]
        public void DisplacedThreeBarGapIsTrackedUntilACloseBeyondItsFarEdge()
        {
            FvgDetector book = Detector();
            Bar(book, 100.3, 102.5, 100.2, 102.4);   // displacement candle
            Bar(book, 102.4, 103.0, 101.8, 102.8);   // leaves 100.5 .. 101.8 open
            FairValueGap gap = book.Gaps.Single(g => g.BarIndex == 1);
            Assert.Equal(1, gap.Direction);
            Assert.Equal(100.5, gap.Bottom);
            Assert.Equal(101.8, gap.Top);
            Assert.Contains(book.Zones, z => z.Direction == 1);

            Bar(book, 102.6, 102.7, 101.5, 102.0);   // first touch, under half filled
            Assert.Equal(MpFvgState.Touch1, gap.State);
            Bar(book, 101.9, 102.0, 99.6, 99.9);     // closes 0.6 below the bottom
            Assert.Equal(MpFvgState.Invalidado, gap.State);
        }

        [Fact]
        public void GapWithoutDisplacementOrBelowTheMinimumWidthIsIgnored()
        {
            FvgDetector book = Detector();
            Bar(book, 102.4, 102.5, 100.2, 100.4);   // wide bar closing against the move
            Bar(book, 100.6, 103.0, 101.8, 102.8);
            Assert.DoesNotContain(book.Gaps, g => g.BarIndex == 1);

            book = Detector();
            Bar(book, 100.3, 101.6, 100.2, 101.5);
            Bar(book, 101.5, 102.0, 101.2, 101.9);   // 0.7 wide, under 4 ticks
            Assert.DoesNotContain(book.Gaps, g => g.BarIndex == 1);
        }
    }
}
