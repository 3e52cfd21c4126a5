using Resources;
using App.Guard;
using Xunit;
using static VelneFen.Tests.App.MarketAnalyticsTests;

namespace VelneFen.Tests.App
{
    public class TradeSelectionTests
    {
        [Fact]
        public void EvaluatorReadsTheMarketModelsDecisionForEachCandidate()
        {
            // AutoTrader evaluates each candidate against its market model (the analyzer).
            var radio = new OpeningRangeAnalyzer(null) { MinZoneWidth = 0.25 };
            Feed(radio, 1, false);
            SignalScore score = SignalEvaluator.Evaluate(radio, new SignalInput { Side = 1, RawTrend = StringResources.StringAt6263() + " A" }, new ScoreSettings(), false);

            Assert.Equal(StringResources.LongDecision(), score.Instrument);
            Assert.Equal(StringResources.StringAt6264(), score.Category);
            Assert.InRange(score.Score, 0d, 100d);
            Assert.Equal(SignalEvaluator.Headers.Length, SignalEvaluator.BuildRow(radio, new SignalInput { Side = 1 }, score).Length);
        }

        [Fact]
        public void ContractSizerRoundsDownInsideTheRiskBudget()
        {
            Assert.Equal(3, ContractSizer.ContractCount(3, 100, 900, 10));   // exactly three
            Assert.Equal(2, ContractSizer.ContractCount(3, 100, 899, 10));
            Assert.Equal(2, ContractSizer.ContractCount(1, 100, 900, 2));    // capped
            Assert.Equal(1, ContractSizer.ContractCount(1, 100, 900, 0));    // a cap of 0 means 1
            Assert.Equal(0, ContractSizer.ContractCount(10, 100, 900, 5));   // one contract is too much
            Assert.Equal(0, ContractSizer.ContractCount(0, 100, 900, 5));
        }

        [Fact]
        public void PeakTargetsFollowTheKindTiers()
        {
            Assert.True(double.IsNaN(PeakCalculator.PeakScore(StringResources.StringAt4340(), 5)));
            Assert.True(double.IsNaN(PeakCalculator.PeakScore(StringResources.StringAt6374(), 0.9)));
            Assert.Equal(0.5, PeakCalculator.PeakScore(StringResources.StringAt6374(), 1.8));
            Assert.Equal(1.5, PeakCalculator.PeakScore(StringResources.StringAt6374(), 3, 0.5));
            Assert.Equal(0.5, PeakCalculator.PeakScore(StringResources.StringAt6375(), 2.4, 0.5));
            Assert.Equal(2.4, PeakCalculator.PeakScore(StringResources.StringAt6376(), 4), 6);
        }
    }
}
