using System.Collections.Generic;
using Licensing2;
using Runtime;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Runtime
{
    public class LaunchJobTests
    {
        [Fact]
        public void QueuedNewChartIsResolvedOnceAChartRunsTheModule()
        {
            // As LaunchWindow.Execute plans the request against the hosts and queues a copy.
            var request = new LaunchRequest { Module = ScSuiteModule.NQ, Name = "MNQ 03-26", Period = "1 Min" };
            var hosts = new List<AccountGroup>();
            LaunchResult plan = LaunchPlanner.PlanLaunch(hosts, request, null);
            Assert.Equal(ScLaunchKind.NewChart, plan.Kind);
            LaunchJob job = LaunchJobQueue.Enqueue(request, plan, hosts);
            Assert.False(job.IsResolved);
            Assert.False(job.IsHandled);

            // The launcher's timer re-reads the hosts: a chart of another period does not count.
            var other = new AccountGroup { Id = "c1", DisplayName = "MNQ 03-26", Subtitle = "5 Min" };
            other.Modules.Add(new ModuleState { Module = ScSuiteModule.NQ });
            LaunchJobQueue.MatchJobs(new List<AccountGroup> { other });
            Assert.False(job.IsResolved);

            var chart = new AccountGroup { Id = "c2", DisplayName = "MNQ 03-26", Subtitle = "1 Min" };
            chart.Modules.Add(new ModuleState { Module = ScSuiteModule.NQ });
            LaunchJobQueue.MatchJobs(new List<AccountGroup> { other, chart });
            Assert.True(job.IsResolved);
            Assert.False(job.IsHandled);
        }
    }
}
