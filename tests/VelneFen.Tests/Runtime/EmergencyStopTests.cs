using System;
using System.Collections.Generic;
using Analysis;
using App.Protection;
using Licensing2;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Runtime
{
    public class EmergencyStopTests
    {
        private static ScanSession Session(string id, ScSuiteModule module, params ScSuiteCommandKind[] enabled)
        {
            var session = new ScanSession { Target = new ScanIdentity(id, module, "Sim101", "MNQ 03-26", "1 Min", "", DateTime.UtcNow) };
            foreach (ScSuiteCommandKind kind in enabled) session.EnabledCommands.Add(kind);
            return session;
        }

        [Fact]
        public void CopierFlattenComesFirstThenAutoStopsThenMceCloseAndAFailingStepDoesNotStopTheRest()
        {
            // As the settings window's emergency close builds and runs the plan.
            var sessions = new[]
            {
                Session("mce", ScSuiteModule.MCEPro, ScSuiteCommandKind.CloseAll),
                Session("auto1", ScSuiteModule.Auto, ScSuiteCommandKind.StopAutomation),
                Session("auto2", ScSuiteModule.Auto)
            };
            List<CloseStep> steps = EmergencyCloser.BuildCloseSteps(sessions, true);
            Assert.Equal(new[] { ScCloseStepKind.CopierFlatten, ScCloseStepKind.AutoStop, ScCloseStepKind.Skip, ScCloseStepKind.MceProClose }, steps.ConvertAll(s => s.Kind).ToArray());
            Assert.Equal(3, EmergencyCloser.CountActions(steps));

            var calls = new List<string>();
            CloseResult result = EmergencyCloser.ExecuteCloseSteps(steps, (id, kind) =>
            {
                calls.Add(id + ":" + kind);
                if (id == "mce") throw new InvalidOperationException("disconnected");
                return new CommandEntry("cmd1", id, kind, ScCommandStatus.Queued, "queued", DateTime.UtcNow);
            }, () => calls.Add("flatten"));

            Assert.Equal(new[] { "flatten", "auto1:" + ScSuiteCommandKind.StopAutomation, "mce:" + ScSuiteCommandKind.CloseAll }, calls.ToArray());
            Assert.True(result.flattenRequested);
            Assert.Equal(2, result.succeeded);
            Assert.Equal(1, result.failed);
            Assert.Equal(1, result.skipped);
            Assert.Equal(new[] { "cmd1" }, result.orderIds.ToArray());

            // While the stop command is pending, a second emergency close is refused.
            DateTime now = DateTime.UtcNow;
            ActivationTracker.RecordActivation(now, result.orderIds);
            Assert.NotNull(ActivationTracker.BuildStatusMessage(now.AddSeconds(30), id => ScCommandStatus.Queued));
            Assert.Null(ActivationTracker.BuildStatusMessage(now.AddSeconds(30), id => ScCommandStatus.Executed));
            ActivationTracker.Reset();
        }
    }
}
