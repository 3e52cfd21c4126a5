using Trading2;
using VelneFenLib.Auto;
using Xunit;

namespace VelneFen.Tests.Trading
{
    public class PositionSizingTests
    {
        [Fact]
        public void MergeKeepsTheTightestLimitOfEveryAccountAndIgnoresAccountsWithoutData()
        {
            var a = new PositionSizing { HasData = true, MaxLoss = 2000, Target = 0, MinQuantity = 1, MaxQuantity = 10, DrawdownMode = ScRpcDdModo.PARADA, DrawdownCalc = ScRpcDdCalculo.INTRADIA };
            var b = new PositionSizing { HasData = true, MaxLoss = 1500, Target = 3000, MinQuantity = 0, MaxQuantity = 5, DrawdownMode = ScRpcDdModo.MOVIL_HASTA_CAPITAL, DrawdownCalc = ScRpcDdCalculo.FIN_DIA };
            PositionSizing merged = PositionSizing.Merge(new[] { null, new PositionSizing { MaxLoss = 1 }, a, b });
            Assert.Equal(1500, merged.MaxLoss);
            // 0 means the account sets no bound, so the other account's target applies.
            Assert.Equal(3000, merged.Target);
            Assert.Equal(0, merged.MinQuantity);
            Assert.Equal(5, merged.MaxQuantity);
            Assert.Equal(ScRpcDdModo.MOVIL_HASTA_CAPITAL, merged.DrawdownMode);
            Assert.Equal(ScRpcDdCalculo.INTRADIA, merged.DrawdownCalc);
            Assert.Equal(2000, a.MaxLoss);
            Assert.Null(PositionSizing.Merge(new[] { new PositionSizing() }));
        }

        [Fact]
        public void MergingEndOfDayAccountsKeepsEndOfDayCalculation()
        {
            var a = new PositionSizing { HasData = true, DrawdownCalc = ScRpcDdCalculo.FIN_DIA };
            var b = new PositionSizing { HasData = true, DrawdownCalc = ScRpcDdCalculo.FIN_DIA };
            Assert.Equal(ScRpcDdCalculo.FIN_DIA, PositionSizing.Merge(new[] { a, b }).DrawdownCalc);
        }
    }
}
