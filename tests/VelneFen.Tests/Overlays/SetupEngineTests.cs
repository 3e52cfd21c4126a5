using Resources;
using System;
using System.Collections.Generic;
using Analytics;
using Indicators;
using Xunit;

namespace VelneFen.Tests.Overlays
{
    public class SetupEngineTests
    {
        static readonly DateTime Open = new DateTime(2026, 1, 5, 9, 31, 0);

        [Fact]
        public void TradeBookBuildsTheSetupTimeframesFromMinuteBars()
        {
            TradeBook book = new TradeBook { Tick = 0.25 };
            book.Upsert(new SetupProfile { Code = "u1", Label = "Usr", IntervalMinutes = 5 });
            for (int i = 0; i < 10; i++)
                book.GetMatchingSignals(Open.AddMinutes(i), 100 + i, 101 + i, 99 + i, 100.5 + i, 10);

            List<Bar> fives = book.Calendar.Periods[5].Bars;
            Assert.Equal(2, fives.Count);
            Assert.Equal(Open.AddMinutes(4), fives[0].Time);
            Assert.Equal(100, fives[0].Open);
            Assert.Equal(105, fives[0].High);
            Assert.Equal(99, fives[0].Low);
            Assert.Equal(104.5, fives[0].Close);
            Assert.Equal(50, fives[0].Volume);
            // The first regular-hours bar's open is the session open.
            Assert.Equal(100, book.Calendar.CurrentBucket.Highest);

            // A bar that is not newer than the last one is ignored.
            book.GetMatchingSignals(Open, 1, 1, 1, 1, 1);
            Assert.Equal(10, book.Calendar.BarCount);

            // Saving under the same code replaces the generator in place.
            book.Upsert(new SetupProfile { Code = "u1", Label = "Usr 2", IntervalMinutes = 5 });
            Assert.Single(book.Positions);
            Assert.Equal("Usr 2", book.Positions[0].Config.Label);
        }

        [Fact]
        public void TheBarEndingAtMidnightIsNotARegularHoursBar()
        {
            // The midnight bar covers 23:59-24:00 and opens the same session day as 09:31.
            TradeBook book = new TradeBook { Tick = 0.25 };
            book.GetMatchingSignals(new DateTime(2026, 1, 6), 50, 51, 49, 50.5, 10);
            book.GetMatchingSignals(Open.AddDays(1), 100, 101, 99, 100.5, 10);
            Assert.Equal(100, book.Calendar.CurrentBucket.Highest);
        }

        [Fact]
        public void AnInvalidProfileHaltsItsGeneratorAndEmitsNothing()
        {
            TradeBook book = new TradeBook { Tick = 0.25 };
            SignalGenerator generator = book.Upsert(new SetupProfile { Code = "", Label = " ", IntervalMinutes = 7 });
            Assert.NotEqual(StringResources.B(), generator.HaltReason);
            for (int i = 0; i < 20; i++)
                Assert.Empty(book.GetMatchingSignals(Open.AddMinutes(i), 100, 101, 99, 100, 10));
            Assert.Equal(0, generator.EmittedCount);
        }

        [Fact]
        public void TradingWindowsNeedHoursAndMinutesOnBothEnds()
        {
            string error;
            List<KeyValuePair<TimeSpan, TimeSpan>> ranges = SetupProfile.ParseTimeRanges("09:30-11:00; 22:00-02:00", out error);
            Assert.Equal(2, ranges.Count);
            Assert.Equal(new TimeSpan(22, 0, 0), ranges[1].Key);
            Assert.Null(SetupProfile.ParseTimeRanges("9-11", out error));
            Assert.NotEqual(StringResources.B(), error);
            Assert.Null(SetupProfile.ParseTimeRanges("", out error));
        }

        static TradeRecord Signal(string code, int side, double stop, double target, DateTime time)
        {
            // Zone "fixed" keeps the signal's own target; EntryPrice is the level the tracker
            // stops on.
            return new TradeRecord { Instrument = new SetupProfile { Code = code, Zone = "fixed" }, Side = side, EntryPrice = stop, TargetPrice = target, Timestamp = time };
        }

        [Fact]
        public void TrackedSignalsCloseAtTargetOrStopAndAreScoredInR()
        {
            TradeTracker tracker = new TradeTracker { TickSize = 0.25, Size = 1 };
            tracker.AddSignal(Signal("long", 1, 99, 102, Open));
            tracker.AddSignal(Signal("long", 1, 98, 110, Open));
            tracker.AddSignal(Signal("short", -1, 101, 95, Open));
            tracker.AddSignal(Signal("late", 1, 100.5, 103, Open));
            Assert.Equal(3, tracker.OpenTrades.Count);

            // Fills at the next open plus one tick of slippage; "late" would fill below its stop
            // and is dropped without a result.
            Assert.Single(tracker.ProcessTrades(Open.AddMinutes(1), 100, 101.25, 99.5, 101));
            tracker.ProcessTrades(Open.AddMinutes(2), 101, 102.5, 100.5, 102);
            Assert.Empty(tracker.OpenTrades);
            Trade won = tracker.ClosedTrades.Find(t => t.Signal.Instrument.Code == "long");
            Trade lost = tracker.ClosedTrades.Find(t => t.Signal.Instrument.Code == "short");
            Assert.Equal(1.4, won.ResultR, 6);
            Assert.Equal(-1.2, lost.ResultR, 6);
            Assert.Equal(2, tracker.ClosedTrades.Count);

            TradeStats stats = TradeStats.FromTrades(tracker.ClosedTrades);
            Assert.Equal(2, stats.Count);
            Assert.Equal(1, stats.Wins);
            Assert.Equal(1.2, stats.MaxDrawdown, 6);
            Assert.Equal(1.4 / 1.2, stats.ProfitFactor, 6);
            Assert.Equal(1, stats.MaxLosingStreak);
        }
    }
}
