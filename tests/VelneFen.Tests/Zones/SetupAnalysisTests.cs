using System;
using System.Collections.Generic;
using App.Trading.Zones;
using Trading3;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Zones
{
    public class SetupAnalysisTests
    {
        private static ZoneRecord Candidate(string id, int direction, double score)
        {
            return new ZoneRecord
            {
                OpportunityId = id, Direction = direction, ZoneScore = score, Time = new DateTime(2026, 3, 2, 10, 0, 0),
                EntryPrice = 20010, StopPrice = 19995.5, TargetPrice = 20100, Zone = new ZoneSnapshot(),
            };
        }

        [Fact]
        public void BestCandidatePerSideBecomesAPortfolioSetupWithItsStopAndTarget()
        {
            var candidates = new List<ZoneRecord>
            {
                Candidate("b", 1, 72), Candidate("a", 1, 72), Candidate("c", 1, 69.9),
                Candidate("s", -1, 40), Candidate("x", 0, 99),
            };
            var why = new List<KeyValuePair<ZoneRecord, string>>();

            List<ZoneRecord> picked = SetupAnalysis.PickTopResults(candidates, why);

            Assert.Equal(new[] { "a", "s" }, picked.ConvertAll(p => p.OpportunityId));   // grade, score, then id
            Assert.Equal(new[] { "b", "c" }, why.ConvertAll(w => w.Key.OpportunityId));
            TradeSetup setup = SetupAnalysis.ToSetupRecord(picked[0]);
            Assert.Equal(MpSetupKind.Motor, setup.SetupKind);
            Assert.Equal(1, setup.Rank);
            Assert.Equal(20010, setup.Entry);
            Assert.Equal(19995.5, setup.Risk);        // entries read the stop from Risk
            Assert.Equal(19995.5, setup.StopLoss);
            Assert.Equal(20100, setup.TakeProfit);
            Assert.True(setup.IsValid);
        }

        [Fact]
        public void GradeCutoffsAreInclusive()
        {
            Assert.Equal('A', SetupAnalysis.GradeOf(Candidate("a", 1, 70)));
            Assert.Equal('B', SetupAnalysis.GradeOf(Candidate("b", 1, 50)));
            Assert.Equal('C', SetupAnalysis.GradeOf(Candidate("c", 1, 49.9)));
            Assert.Equal('C', SetupAnalysis.GradeOf(null));
        }
    }
}
