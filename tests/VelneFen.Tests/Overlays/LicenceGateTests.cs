using Resources;
using Overlays;
using Xunit;

namespace VelneFen.Tests.Overlays
{
    public class LicenceGateTests
    {
        [Fact]
        public void TheOverlayGateRefusesUnknownProductsOtherBoardsInvalidLicencesAndMissingAddOns()
        {
            bool licensed, live;
            string product = StringResources.BXk(), canonical = ProductAliases.Canonicalize(product);
            string[] addOns = { StringResources.xB(), StringResources.TE() };

            Assert.Equal(StringResources.BXl() + "other", ProductAliases.EvaluateRequest("other", canonical, true, addOns, out licensed, out live));
            Assert.StartsWith(StringResources.BXM(), ProductAliases.EvaluateRequest(product, "another-board", true, addOns, out licensed, out live));
            Assert.Equal(StringResources.BXN(), ProductAliases.EvaluateRequest(product, canonical, false, addOns, out licensed, out live));
            Assert.False(licensed);
            Assert.False(live);
            Assert.Equal(StringResources.BXn(), ProductAliases.EvaluateRequest(StringResources.BXL(), canonical, true, new[] { StringResources.TE() }, out licensed, out live));
            Assert.False(licensed);
            Assert.False(live);
        }
    }
}
