using System.Reflection;
using Overlays;
using Xunit;

namespace VelneFen.Tests.Overlays
{
    public class LicenceGateTests
    {
        static string S(string accessor)
        {
            return (string)typeof(ProductAliases).Assembly.GetType("Resources.StringResources").GetMethod(accessor, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void TheOverlayGateRefusesUnknownProductsOtherBoardsInvalidLicencesAndMissingAddOns()
        {
            bool licensed, live;
            string product = S("BXk"), canonical = ProductAliases.Canonicalize(product);
            string[] addOns = { S("xB"), S("TE") };

            Assert.Equal(S("BXl") + "other", ProductAliases.EvaluateRequest("other", canonical, true, addOns, out licensed, out live));
            Assert.StartsWith(S("BXM"), ProductAliases.EvaluateRequest(product, "another-board", true, addOns, out licensed, out live));
            Assert.Equal(S("BXN"), ProductAliases.EvaluateRequest(product, canonical, false, addOns, out licensed, out live));
            Assert.False(licensed);
            Assert.False(live);
            Assert.Equal(S("BXn"), ProductAliases.EvaluateRequest(S("BXL"), canonical, true, new[] { S("TE") }, out licensed, out live));
            Assert.False(licensed);
            Assert.False(live);
        }
    }
}
