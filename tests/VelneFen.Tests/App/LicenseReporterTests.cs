using Resources;
using System;
using System.Linq;
using App.Protection;
using Licensing;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.App
{
    public class LicenseReporterTests
    {
        [Fact]
        public void RecordsAreReportedAsFullTrialExpiredOrNone()
        {
            var full = new LicenseRecord { State = ScLicenseState.Valid, IsActive = true };
            full.Features.Add(StringResources.TE());
            var trial = new LicenseRecord { State = ScLicenseState.Valid };
            var expired = new LicenseRecord { State = ScLicenseState.Invalid, Key = StringResources.al() };
            var refused = new LicenseRecord { State = ScLicenseState.Invalid, Key = "x" };

            Assert.Equal(ScLicenseKind.Full, LicenseReporter.GetLicenseKind(full));
            Assert.Equal(ScLicenseKind.Trial, LicenseReporter.GetLicenseKind(trial));
            Assert.Equal(ScLicenseKind.Expired, LicenseReporter.GetLicenseKind(expired));
            Assert.Equal(ScLicenseKind.None, LicenseReporter.GetLicenseKind(refused));
            Assert.Equal(ScLicenseKind.None, LicenseReporter.GetLicenseKind(null));
            Assert.True(LicenseReporter.IsTrial(trial));
            Assert.Equal(new[] { 1, 2, 3, 0 }, new[] { full, trial, expired, refused }.Select(LicenseReporter.GetLicenseRank));
        }

        [Fact]
        public void DaysLeftCountCalendarDaysAndTrialsAreLimitedToSimAccounts()
        {
            DateTime now = new DateTime(2026, 3, 10, 23, 0, 0);
            Assert.Equal(3, LicenseReporter.DaysRemaining(new LicenseRecord { IsActive = true, LastCheckedOn = new DateTime(2026, 3, 13, 1, 0, 0) }, now));
            Assert.Equal(0, LicenseReporter.DaysRemaining(new LicenseRecord { IsActive = true, LastCheckedOn = now.AddDays(-1) }, now));
            Assert.Equal(-1, LicenseReporter.DaysRemaining(new LicenseRecord { IsActive = false, LastCheckedOn = now.AddDays(5) }, now));

            Assert.Equal(StringResources.TJ(), LicenseReporter.GetRestrictionNotice(true, false, false));
            Assert.Null(LicenseReporter.GetRestrictionNotice(true, true, false));
            Assert.Null(LicenseReporter.GetRestrictionNotice(false, false, false));
        }
    }
}
