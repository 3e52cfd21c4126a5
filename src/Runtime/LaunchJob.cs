using System;
using System.Collections.Generic;
using Licensing2;
using Resources;
using VelneFenLib;

namespace Runtime
{
    /// <summary>
    /// One launch the launcher window queued: the request, the plan it was made under and how far
    /// it got. A Focus plan is carried out at once; the other plans open a new chart and wait
    /// until a chart that runs the requested module for the requested instrument shows up among
    /// the hosts.
    /// </summary>
    internal sealed class LaunchJob
    {
        public LaunchRequest Request;
        public LaunchResult Plan;
        public DateTime CreatedUtc;
        public string StatusMessage = StringResources.B();
        /// <summary>The requested module now runs on a chart (or the chart was brought to front).</summary>
        public bool IsResolved;
        /// <summary>The job ended without being resolved (timed out or the chart could not be found).</summary>
        public bool IsHandled;
    }

    internal static class LaunchJobQueue
    {
        /// <summary>How long a job waits for its chart before it is given up.</summary>
        internal static TimeSpan Timeout = TimeSpan.FromMinutes(5);
        private static readonly object Sync = new object();
        private static readonly List<LaunchJob> pending = new List<LaunchJob>();

        internal static LaunchJob Enqueue(LaunchRequest request, LaunchResult plan, List<AccountGroup> groups)
        {
            LaunchJob job = new LaunchJob { Request = request, Plan = plan, CreatedUtc = DateTime.UtcNow, StatusMessage = plan.Message };
            if (plan.Kind == ScLaunchKind.Focus)
            {
                job.IsResolved = ChartLauncher.FocusWindow(plan.ChartId);
                job.IsHandled = !job.IsResolved;
                job.StatusMessage = plan.Title;
                return job;
            }
            // Every other plan asks for a new chart: the platform's own New > Chart item opens it
            // (UiInvoker.Target is the menu the add-on found). When that fails the job still waits,
            // for a chart the user opens by hand.
            string error = UiInvoker.ActivateMatchingItem();
            if (error != null) job.StatusMessage = plan.Message + StringResources.a() + error;
            lock (Sync) pending.Add(job);
            MatchJobs(groups);
            return job;
        }

        /// <summary>Resolves the waiting jobs whose chart now runs the module; gives up those past the timeout.</summary>
        internal static void MatchJobs(List<AccountGroup> groups)
        {
            lock (Sync)
            {
                DateTime now = DateTime.UtcNow;
                foreach (LaunchJob job in pending)
                {
                    foreach (AccountGroup group in LaunchPlanner.FindMatchingCharts(groups ?? new List<AccountGroup>(), job.Request))
                    {
                        if (group.IsEnabled && group.HasModule(job.Request.Module) && (job.Request.TargetChartId.Length == 0 || job.Request.TargetChartId == group.Id || job.Plan.Kind == ScLaunchKind.NewChart))
                        {
                            job.IsResolved = true;
                            job.StatusMessage = job.Plan.Title + StringResources.a() + group.Label;
                            break;
                        }
                    }
                    if (!job.IsResolved && now - job.CreatedUtc > Timeout) job.IsHandled = true;
                }
                pending.RemoveAll(j => j.IsResolved || j.IsHandled);
            }
        }
    }
}
