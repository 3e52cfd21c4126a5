using Resources;
using Trading;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class RiskModelTests
    {
        [Fact]
        public void ShortfallOfANewLotCountsPointValueCommissionAndSlippage()
        {
            ContractSpec nq = ContractSpec.CreateStandard(), mnq = ContractSpec.CreateMini();
            var math = new PositionMath { Capital = 500 };
            math.Costs.Commissions[nq.Symbol] = 2;
            math.Costs.MarketSlippageTicks = 1;

            // Long 1 NQ at 100, price 98: -2 points x 20 = -40, 1 tick of slippage (5), and the
            // commission twice, entry and protective exit (4).
            ScenarioOutcome nqOutcome = math.EvaluateNewLots(nq, 1, 100, 98, 97, 1);
            Assert.True(nqOutcome.IsValid);
            Assert.Equal(49, nqOutcome.Shortfall, 6);
            Assert.Equal(451, nqOutcome.RemainingBudget, 6);
            Assert.Equal(-8, nqOutcome.ScenarioRatio, 6);
            Assert.Equal(-64, nqOutcome.NetPnlAtStop, 6);

            // The micro contract moves 2 per point and has no commission configured here.
            Assert.Equal(4 + 0.5, math.ShortfallIfAdded(mnq, 1, 100, 98, 1), 6);
            Assert.Equal(double.PositiveInfinity, math.ShortfallIfAdded(mnq, 0, 100, 98, 1));
        }

        [Fact]
        public void OneTickIsWorthTickSizeTimesPointValue()
        {
            Assert.Equal(5, ContractSpec.CreateStandard().ValueForTicks(1), 6);
            Assert.Equal(0.5, ContractSpec.CreateMini().ValueForTicks(1), 6);
        }

        [Fact]
        public void AConfiguredMarginReplacesTheCommissionAndAnEmptyScenarioIsInvalid()
        {
            var math = new PositionMath { Capital = 500, Costs = CostModel.CreateWithMargins(10, 1) };
            math.Costs.Commissions[ContractSpec.CreateStandard().Symbol] = 2;
            ScenarioOutcome outcome = math.EvaluateNewLots(ContractSpec.CreateStandard(), 2, 100, 101, double.NaN, 1);
            // +1 point x 20 x 2 = 40 gain, cost 2 x 10 margin.
            Assert.Equal(20, outcome.NetOutcome, 6);
            Assert.Equal(0, outcome.Shortfall);
            ScenarioOutcome empty = math.EvaluateNewLots(ContractSpec.CreateStandard(), 0, 100, 101, double.NaN, 1);
            Assert.False(empty.IsValid);
            Assert.Equal(500, empty.RemainingBudget);
        }

        [Fact]
        public void TheBookTakesOneNqWhenItFitsElseTheMnqBundleElseNothing()
        {
            var book = new OrderBook();
            // 4 points: 1 NQ risks 80, 3 MNQ risk 24.
            RiskLimits nq = book.Evaluate(100, 96, 80);
            Assert.True(nq.IsEnabled);
            Assert.Same(book.PrimaryLeg, nq.Contract);
            Assert.Equal(1, nq.MaxContracts);
            RiskLimits mnq = book.Evaluate(100, 96, 79);
            Assert.Same(book.HedgeLeg, mnq.Contract);
            Assert.Equal(3, mnq.MaxContracts);
            Assert.Equal(24, mnq.WarnLevel, 6);
            Assert.False(book.Evaluate(100, 96, 23).IsEnabled);
            book.HedgeEnabled = false;
            RiskLimits disabled = book.Evaluate(100, 96, 79);
            Assert.False(disabled.IsEnabled);
            Assert.Equal(StringResources.HedgeDisabledText(), disabled.Account);
            Assert.False(book.Evaluate(100, 100, 500).IsEnabled);
        }
    }
}
