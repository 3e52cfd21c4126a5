using Resources;
using System;
using System.Collections.Generic;
using Analysis;
using Licensing2;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Licensing
{
    public class LaunchPlannerTests
    {
        static SessionReport Setup(string id, string instrument, string period, params SourceEntry[] rows)
        {
            var report = new SessionReport { Title = id, Summary = "Chart " + id, Footer = instrument, Footnote = period };
            report.Rows.AddRange(rows);
            return report;
        }

        static SourceEntry Module(string code, string account, string key)
        {
            return new SourceEntry { Code = code + "1", Kind = account, Note = key };
        }

        // Two saved setups: an NQ chart on one contract, an Auto chart bound to variant X on
        // another contract of the same family.
        static List<AccountGroup> Charts()
        {
            return ChartNames.BuildCharts(new[]
            {
                Setup("setup-1", "NQ MR26", "1 Minute", Module(StringResources.YB(), "", "nq-key")),
                Setup("setup-2", "NQ JN26", "5 Minute", Module(StringResources.YC(), "X", "auto-key"))
            }, null);
        }

        static LaunchResult Plan(ScSuiteModule module, string name, string period, string variant = "", string target = "", Func<string, bool> pending = null)
        {
            return LaunchPlanner.PlanLaunch(Charts(), new LaunchRequest { Module = module, Name = name, Period = period, Description = variant, TargetChartId = target }, pending);
        }

        [Fact]
        public void PlannerFocusesAddsRefusesOrOpensANewChart()
        {
            LaunchResult focus = Plan(ScSuiteModule.NQ, "NQ MR26", "1 Minute");
            Assert.Equal(ScLaunchKind.Focus, focus.Kind);
            Assert.Equal("setup-1", focus.ChartId);
            Assert.Empty(focus.Notes);

            LaunchResult add = Plan(ScSuiteModule.MCEPro, "NQ MR26", "1 Minute");
            Assert.Equal(ScLaunchKind.AddToHost, add.Kind);
            Assert.Equal("setup-1", add.ChartId);
            Assert.NotEmpty(add.Notes);

            LaunchResult fresh = Plan(ScSuiteModule.MCEPro, "ES MR26", "1 Minute");
            Assert.Equal(ScLaunchKind.NewChart, fresh.Kind);
            Assert.Equal("", fresh.ChartId);

            // "-ninguno-" asks for a new chart even where a host would take the module.
            Assert.Equal(ScLaunchKind.NewChart, Plan(ScSuiteModule.MCEPro, "NQ MR26", "1 Minute", "", "-ninguno-").Kind);
        }

        [Fact]
        public void PlannerRefusesBadRequestsAndDoubleAutos()
        {
            Assert.Equal(ScLaunchKind.Refuse, Plan(ScSuiteModule.NQ, "", "1 Minute").Kind);
            Assert.Equal(ScLaunchKind.Refuse, Plan(ScSuiteModule.Auto, "NQ MR26", "1 Minute").Kind);
            Assert.Equal(ScLaunchKind.Refuse, Plan(ScSuiteModule.Auto, "NQ MR26", "1 Minute", "Y", "", v => v == "Y").Kind);
            Assert.Equal(ScLaunchKind.Refuse, Plan(ScSuiteModule.NQ, "NQ MR26", "1 Minute", "", "gone").Kind);
            // Variant X already runs on another chart of the family.
            LaunchResult bound = Plan(ScSuiteModule.Auto, "NQ MR26", "1 Minute", "X");
            Assert.Equal(ScLaunchKind.Refuse, bound.Kind);
            Assert.Equal("setup-2", bound.ChartId);
            Assert.Equal("", bound.Button);
            // Another variant goes next to the NQ module.
            Assert.Equal(ScLaunchKind.AddToHost, Plan(ScSuiteModule.Auto, "NQ MR26", "1 Minute", "Y").Kind);
        }

        [Fact]
        public void NewChartContractsRollEightDaysBeforeTheThirdFriday()
        {
            Assert.Equal(new[] { "NQ MR25", "NQ JN25" }, LaunchPlanner.BuildUpcomingCodes("nq", new DateTime(2025, 3, 12)));
            Assert.Equal(new[] { "NQ JN25", "NQ ST25" }, LaunchPlanner.BuildUpcomingCodes("NQ", new DateTime(2025, 3, 13)));
            Assert.Equal(new[] { "NQ MR26", "NQ JN26" }, LaunchPlanner.BuildUpcomingCodes("NQ", new DateTime(2025, 12, 20)));
            Assert.Empty(LaunchPlanner.BuildUpcomingCodes("", new DateTime(2025, 3, 12)));
        }
    }
}
