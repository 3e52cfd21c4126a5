using Resources;
using System;
using System.IO;
using App.Protection;
using Licensing;
using Licensing2;
using VelneFenLib;
using Xunit;
using SuiteLicence = Licensing2.LicenseManager;

namespace VelneFen.Tests.Licensing
{
    [Collection("SuiteLicence")]
    public class SuiteLicenceTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "vf-suite-" + Guid.NewGuid().ToString("N"));
        readonly string savedDir = SuiteStorage.DefaultDirectory;

        public SuiteLicenceTests()
        {
            Directory.CreateDirectory(dir);
            SuiteStorage.DefaultDirectory = dir;
            SuiteStorage.ClearActiveSession();
            SuiteLicence.PollingEnabled = false;
            SuiteLicence.Reset();
        }

        public void Dispose()
        {
            SuiteLicence.Validator = null;
            LicenseService.HttpOverride = null;
            LicenseService.UseThreadPool = true;
            SuiteStorage.ClearActiveSession();
            SuiteStorage.DefaultDirectory = savedDir;
            SuiteLicence.Reset();
            try { Directory.Delete(dir, true); } catch { }
        }

        static LicenseRecord Refused() { return new LicenseRecord { State = ScLicenseState.Invalid, Key = StringResources.ak() }; }

        [Fact]
        public void ARefusedKeyIsSetAsideAndNotAskedAgain()
        {
            int calls = 0;
            SuiteLicence.Validator = (id, key) => { if (key == "KEY-1") calls++; return Refused(); };
            SuiteLicence.Register("user@example.test", "KEY-1");
            Assert.Equal(ScLicenseState.NotConfigured, SuiteLicence.GetStatus().State);
            SuiteLicence.Publish();
            LicenseSettings report = SuiteLicence.BuildReport();
            Assert.False(report.IsActive);
            Assert.Equal(2, report.Seats);
            Assert.Single(report.Features);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void AnotherInvalidAnswerStaysActiveAsInvalid()
        {
            SuiteLicence.Validator = (id, key) => new LicenseRecord { State = ScLicenseState.Invalid, Key = "expired" };
            SuiteLicence.Register("user@example.test", "KEY-1");
            LicenseSettings report = SuiteLicence.BuildReport();
            Assert.True(report.IsEnabled);
            Assert.Equal(3, report.Seats);
            Assert.False(SuiteLicence.IsValidResult(SuiteLicence.GetStatus()));
        }

        [Fact]
        public void ActivationWaitsWhileOfflineAndEndsOnARefusal()
        {
            SuiteLicence.Validator = (id, key) => { throw new InvalidOperationException("offline"); };
            Assert.NotNull(SuiteLicence.Activate("", "KEY-1"));
            Assert.Null(SuiteLicence.Activate("user@example.test", "KEY-1"));
            SuiteLicence.Publish();
            Assert.Equal(2, SuiteLicence.BuildReport().DaysLeft);
            SuiteLicence.Validator = (id, key) => Refused();
            SuiteLicence.Publish();
            LicenseSettings report = SuiteLicence.BuildReport();
            Assert.Equal(3, report.DaysLeft);
            Assert.False(report.IsEnabled);
            SuiteLicence.Publish();
            Assert.Equal(3, SuiteLicence.BuildReport().DaysLeft);
        }

        [Fact]
        public void ValidIsNotEnoughWithoutTheSuiteFeature()
        {
            var answer = new LicenseRecord { State = ScLicenseState.Valid };
            SuiteLicence.Validator = (id, key) => answer;
            SuiteLicence.Register("user@example.test", "KEY-1");
            Assert.Equal(ScLicenseState.Valid, SuiteLicence.GetStatus().State);
            Assert.False(SuiteLicence.IsValidResult(SuiteLicence.GetStatus()));
            answer.Features.Add(StringResources.xB());
            Assert.True(SuiteLicence.IsValidResult(SuiteLicence.GetStatus()));
        }

        [Fact]
        public void DeactivationLeavesTheMarkerAndForgetsTheSession()
        {
            SuiteLicence.Validator = (id, key) => new LicenseRecord { State = ScLicenseState.Checking };
            SuiteLicence.Register("user@example.test", "KEY-1");
            Assert.True(SuiteLicence.BuildReport().IsEnabled);
            SuiteLicence.Deactivate();
            LicenseSettings report = SuiteLicence.BuildReport();
            Assert.True(report.IsExpired);
            string id;
            SuiteLicence.GetStatusWithKey(out id);
            Assert.NotEqual("user@example.test", id);
        }

        [Fact]
        public void ServiceKeepsNothingFromAnUnsignedOrMissingAnswer()
        {
            SuiteLicence.Validator = (id, key) => new LicenseRecord { State = ScLicenseState.Checking };
            SuiteLicence.Register("user@example.test", "KEY-1");
            LicenseService.UseThreadPool = false;
            LicenseService.Reset();
            string forged = "{\"" + StringResources.Z() + "\":\"{}\",\"" + StringResources.z() + "\":\"AAAA\"}";
            LicenseService.HttpOverride = (path, body) => forged;
            LicenseService.Refresh(true);
            bool checking;
            ModuleSnapshot snapshot = LicenseService.GetCachedInfo(out checking);
            Assert.False(checking);
            Assert.True(snapshot.IsDirty);
            Assert.False(snapshot.IsSaved);
            // Within the cooldown the same key is not validated again.
            LicenseService.Refresh(true);
            Assert.Equal(1, LicenseService.RefreshCount);
            LicenseService.Reset();
            LicenseService.HttpOverride = (path, body) => { throw new System.Net.WebException("offline"); };
            LicenseService.Refresh(false);
            Assert.True(LicenseService.GetCachedInfo(out checking).IsDirty);
        }

        [Fact]
        public void PublishWakesRegisteredModulesOnlyWhenTheLicenceChanges()
        {
            object owner = new object();
            int wakes = 0;
            ScanIdentity session = CommandTracker.Register(owner, ScSuiteModule.NQ, "", "NQ MR26", "1 Minute", "", null, o => wakes++);
            try
            {
                SuiteLicence.Validator = (id, key) => new LicenseRecord { State = ScLicenseState.Checking };
                SuiteLicence.Publish();
                int first = wakes;
                SuiteLicence.Publish();
                Assert.Equal(first, wakes);
                SuiteLicence.Register("user@example.test", "KEY-1");
                SuiteLicence.Publish();
                Assert.Equal(first + 1, wakes);
            }
            finally
            {
                CommandTracker.Unregister(session.Id);
                GC.KeepAlive(owner);
            }
        }

        [Fact]
        public void ActivationAndCheckoutReportTheServerRefusal()
        {
            SuiteLicence.Validator = (id, key) => new LicenseRecord { State = ScLicenseState.Checking };
            SuiteLicence.Register("user@example.test", "KEY-1");
            LicenseService.UseThreadPool = false;
            LicenseService.Reset();
            string refusal = "{\"" + StringResources.Xa() + "\":\"" + StringResources.CBk() + "\"}";
            LicenseService.HttpOverride = (path, body) => refusal;
            string text;
            int level;
            LicenseService.ActivateAsync();
            LicenseService.GetStatus(out text, out level);
            Assert.Equal(StringResources.CBN(), text);
            Assert.Equal(3, level);
            LicenseService.StartPurchase();
            LicenseService.GetStatus(out text, out level);
            Assert.Equal(StringResources.CBQ(), text);
            Assert.Equal(3, level);
            Assert.False(LicenseService.IsSafeLink(StringResources.XM() + "x y"));
            Assert.False(LicenseService.IsSafeLink("file:///x"));
        }
    }
}
