using Resources;
using System;
using Indicators;
using Trading2;
using Xunit;

namespace VelneFen.Tests.Overlays
{
    public class GuardianBridgeTests : IDisposable
    {
        public GuardianBridgeTests()
        {
            GuardianBridge.DirectInvoker = null;
            GuardianBridge.ResetCache();
        }

        public void Dispose()
        {
            GuardianBridge.DirectInvoker = null;
            GuardianBridge.ResetCache();
        }

        [Fact]
        public void WithoutTheGuardianAddOnNothingIsApplied()
        {
            PositionSizing sizing = new PositionSizing { MaxLoss = 700, Stop = 0 };
            bool active; string warning, why;
            Assert.False(GuardianBridge.Present);
            Assert.Null(GuardianBridge.GetGuardianStatus("Sim101"));
            Assert.False(GuardianBridge.ApplyGuardianSettings(sizing, "Sim101", out active, out warning, out why));
            Assert.Equal(StringResources.bVG(), why);
            Assert.False(active);
            Assert.Equal(700, sizing.MaxLoss);
            Assert.Equal(0, sizing.Stop);
        }

        [Fact]
        public void DisarmedProfileLeavesTheSizingAlone()
        {
            GuardianBridge.DirectInvoker = (method, args) =>
                method == StringResources.buS() ? "{}" : null;
            PositionSizing sizing = new PositionSizing { MaxLoss = 700 };
            bool active; string warning, why;
            Assert.False(GuardianBridge.ApplyGuardianSettings(sizing, "Apex-2", out active, out warning, out why));
            Assert.Equal(StringResources.bVH(), why);
            Assert.Equal(700, sizing.MaxLoss);
        }
    }
}
