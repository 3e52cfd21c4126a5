using Resources;
using System;
using System.Collections.Generic;
using Analysis;
using App.Protection;
using Licensing2;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Runtime
{
    // ScanMonitor.Scan walks WPF chart windows and cannot run here; these follow its report step:
    // the state it collects goes through ReportBuilder and the sound planner as in Scan.
    public class ScanMonitorTests
    {
        private static CatalogState State(params ProductRecord[] positions)
        {
            var state = new CatalogState();
            state.Markets.Add(new MarketSnapshot { Symbol = "Sim101", OpenPrice = 50000, LowPrice = 48900, ClosePrice = -150, HighPrice = 40 });
            state.Products.AddRange(positions);
            // The Auto strategy's heartbeat carries its funded rules under the limits key.
            var report = new ScanReportBuilder("s1", ScSuiteModule.Auto);
            report.values[StringResources.ack()] = new DrawdownRule { AccountDrawdown = 1000, Mode = ScDrawdownMode.Trailing }.ToSettingsText();
            state.Offers.Add(new ScanSession { Target = new ScanIdentity("s1", ScSuiteModule.Auto, "Sim101", "MNQ 03-26", "", "", DateTime.UtcNow), Report = report.Build() });
            // As Scan preloads the funding records of the accounts with rules (none stored here).
            state.ZonesByKey = new Dictionary<string, FundingState>();
            state.FundingByKey = new Dictionary<string, ScFundedSource>();
            state.LastUpdated = new DateTime(2026, 3, 2, 10, 0, 0);
            return state;
        }

        [Fact]
        public void ReportCarriesTheAccountTotalAndFundedLimitsAndANewPositionSoundsEntry()
        {
            AnalysisResult before = ReportBuilder.BuildAnalysis(State(), StringResources.Yd());
            TradeSettings account = Assert.Single(before.Items);
            Assert.Equal("Sim101", account.Code);
            Assert.Equal(-110, before.Total);
            // No stored peak: the floor trails the equity seen now (48900 - 1000), and the missing
            // record is flagged.
            Assert.NotNull(account.Mode);
            Assert.Equal(47900, account.Mode.DrawdownLevel);
            Assert.True(account.Mode.FundingMissing);

            AnalysisResult after = ReportBuilder.BuildAnalysis(State(new ProductRecord { Title = "MNQ 03-26", Description = "Sim101", Priority = 1, MinValue = 21000, MaxValue = 35 }), StringResources.Yd());
            Assert.Single(after.Rows);
            var sounds = new SoundSettings { Enabled = true, EntrySound = true };
            Assert.Equal(new[] { ScSoundEvent.Entry }, SoundEventPlanner.DetectSoundEvents(before, after, sounds).ToArray());
            Assert.Empty(SoundEventPlanner.DetectSoundEvents(after, after, sounds));
        }
    }
}
