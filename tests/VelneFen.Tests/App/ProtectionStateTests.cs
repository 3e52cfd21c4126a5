using System;
using System.IO;
using App.Protection;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.App
{
    public class ProtectionStateTests
    {
        [Fact]
        public void ChartSwitchesAreKeptPerChartAndHideAllReachesEveryRegisteredChart()
        {
            NinjaTrader.Core.Globals.UserDataDir = Path.Combine(Path.GetTempPath(), "vf-app-" + Guid.NewGuid().ToString("N"));
            SuiteStorage.DefaultDirectory = NinjaTrader.Core.Globals.UserDataDir;
            object indicatorA = new object(), indicatorB = new object(), chartA = new object(), chartB = new object();
            // Indicators register their chart with instrument, chart key, instance id and visibility filter.
            ChartRegistry.RegisterChart(indicatorA, chartA, ScSuiteModule.MCEPro, "MNQ 03-26", "ka" + Guid.NewGuid().ToString("N"), "ia", k => k == "shown");
            ChartRegistry.RegisterChart(indicatorB, chartB, ScSuiteModule.NQ, "MES 03-26", "kb" + Guid.NewGuid().ToString("N"), "ib", k => false);
            try
            {
                ProtectionState.SetHidden(false);
                ProtectionState.SetHiddenFor(chartA, true);
                Assert.True(ProtectionState.IsHiddenFor(chartA));
                Assert.False(ProtectionState.IsHiddenFor(chartB));
                Assert.True(ChartRegistry.AnyChartHidden);

                ProtectionState.ApplyHiddenToAll(true);
                Assert.True(ProtectionState.IsHiddenFor(chartB));
                ProtectionState.ApplyHiddenToAll(false);
                Assert.False(ProtectionState.IsHiddenFor(chartA));
            }
            finally
            {
                ChartRegistry.RemoveOwner(indicatorA);
                ChartRegistry.RemoveOwner(indicatorB);
            }
        }
    }
}
