using Licensing;
using Xunit;

namespace VelneFen.Tests.Licensing
{
    public class VersionParserTests
    {
        [Fact]
        public void ComparesReleaseNumbersNumerically()
        {
            Assert.Equal(new long[] { 1, 2, 10, 0, 0 }, VersionParser.ParseVersionParts("1.2.10"));
            Assert.True(VersionParser.CompareVersions("1.2.10", "1.2.9") > 0);
            Assert.True(VersionParser.CompareVersions("1.2.3.1", "1.2.3") > 0);
        }

        [Fact]
        public void RejectsMalformedVersionsAndRanksThemBelowValidOnes()
        {
            Assert.Null(VersionParser.ParseVersionParts("1.2"));
            Assert.Null(VersionParser.ParseVersionParts("1.-2.3"));
            Assert.Null(VersionParser.ParseVersionParts("1.2.3.4-x"));
            Assert.True(VersionParser.CompareVersions("garbage", "0.0.1") < 0);
            Assert.Equal(0, VersionParser.CompareVersions("a", "b"));
        }
    }
}
