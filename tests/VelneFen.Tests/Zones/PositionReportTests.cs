using System.Collections.Generic;
using App.Trading.Zones;
using Xunit;

namespace VelneFen.Tests.Zones
{
    public class PositionReportTests
    {
        private static PositionEntry Entry(string key, string symbol, int weight)
        {
            return new PositionEntry { Key = key, Symbol = symbol, Weight = weight };
        }

        [Fact]
        public void ActualWeightsAreSummedPerKeyBeforeComparing()
        {
            var expected = new List<PositionEntry> { Entry("NQ 03-27", "NQ", 3) };
            var actual = new List<PositionEntry> { Entry("NQ 03-27", "NQ", 2), Entry("NQ 03-27", "NQ", 1) };
            Assert.Null(PositionReport.BuildSummary(expected, actual, s => s == "NQ", "x"));
        }

        [Fact]
        public void MismatchesNameKeyAndActualWeightAndSkipFilteredOrZeroEntries()
        {
            var expected = new List<PositionEntry>
            {
                Entry("NQ 03-27", "NQ", -2),
                Entry("ES 03-27", "ES", 1),
                Entry("MNQ 03-27", "NQ", 0),
            };
            var actual = new List<PositionEntry> { Entry("NQ 03-27", "NQ", 1), Entry("MNQ 03-27", "NQ", 4) };
            string summary = PositionReport.BuildSummary(expected, actual, s => s == "NQ", "!");
            Assert.Contains("-2", summary);
            Assert.Contains("NQ 03-27", summary);
            Assert.DoesNotContain("ES 03-27", summary);
            Assert.DoesNotContain("MNQ", summary);
            Assert.EndsWith("!", summary);
            Assert.Null(PositionReport.BuildSummary(null, actual, null, null));
        }
    }
}
