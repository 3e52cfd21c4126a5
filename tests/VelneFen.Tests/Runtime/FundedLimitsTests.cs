using Resources;
using System;
using System.IO;
using Analysis;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Runtime
{
    public class FundedLimitsTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vf-funded-" + Guid.NewGuid().ToString("N"));

        public FundedLimitsTests()
        {
            // As the strategy's SuiteFundedDir does before each check (with the user-data folder).
            FundedSourceCache.SetStoreRoot(FundedSourceCache.BuildFilePath(dir));
        }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        [Fact]
        public void TrailingDrawdownFollowsTheStoredPeakAndBlocksOnBreach()
        {
            var rule = new DrawdownRule { AccountDrawdown = 2000, Mode = ScDrawdownMode.Trailing, Enabled = true };
            var et = new DateTime(2026, 3, 2, 10, 0, 0);
            LimitResult first = FundedSourceCache.EvaluateForTag("Sim101", rule, LimitEvaluator.ResolveLimit(52000, 51000, 1000), 51000, 0, DateTime.UtcNow, et, "MNQ");
            Assert.False(first.DrawdownBreached);
            Assert.Null(first.Messages);
            Assert.Equal(50000, first.DrawdownLevel);

            // The peak of 52000 was kept on disk, so 49900 is under the floor.
            LimitResult second = FundedSourceCache.EvaluateForTag("Sim101", rule, 49900, 49900, -100, DateTime.UtcNow, et.AddHours(1), "MNQ");
            Assert.True(second.DrawdownBreached);
            Assert.True(second.IsBlocked);
            Assert.Equal(StringResources.afd(), second.Messages);
            Assert.Equal(52000, FundedSourceCache.FindRecord("Sim101").PeakBalance);
            Assert.Equal(ScFundedSource.None, second.FundedSource);
        }

        [Fact]
        public void TargetsBlockAndAnUnreadableRecordIsReported()
        {
            var rule = DrawdownRule.Parse(new DrawdownRule { DayTarget = 500, EvaluationTarget = 3000, DrawdownLimit = 50000 }.ToSettingsText());
            Assert.True(rule.Any);
            LimitResult day = LimitEvaluator.Evaluate(rule, null, 50600, 50600, 600, DateTime.Today);
            Assert.True(day.DayTargetReached);
            Assert.False(day.EvaluationTargetReached);
            Assert.True(day.FundingMissing);
            Assert.Equal(StringResources.afe(), day.Messages);
            Assert.True(LimitEvaluator.Evaluate(rule, null, 53000, 53000, 0, DateTime.Today).EvaluationTargetReached);

            string failure;
            Assert.True(FundedSourceCache.TryUpdateMinimum("Broken", 1, DateTime.UtcNow, out failure));
            File.WriteAllText(Directory.GetFiles(FundedSourceCache.BuildFilePath(dir), "Broken*")[0], "not a record");
            ScFundedSource source;
            Assert.Null(FundedSourceCache.LoadRecord("Broken", out source));
            Assert.Equal(ScFundedSource.Unreadable, source);
        }
    }
}
