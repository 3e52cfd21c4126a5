using Resources;
using System;
using System.IO;
using App.Protection;
using Licensing;
using Trading;
using VelneFenLib;
using Xunit;
using SuiteLicence = Licensing2.LicenseManager;

namespace VelneFen.Tests.Trading
{
    [Collection("SuiteLicence")]
    public class ExpiryTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vf-exp-" + Guid.NewGuid().ToString("N"));
        private readonly string savedDir = SuiteStorage.DefaultDirectory;

        public ExpiryTests()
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
            SuiteStorage.ClearActiveSession();
            SuiteStorage.DefaultDirectory = savedDir;
            SuiteLicence.Reset();
            try { Directory.Delete(dir, true); } catch { }
        }

        [Fact]
        public void AnExpiredLicenceBlocksWithItsDescriptionAndNoLicenceIsNotReportedAsExpired()
        {
            Assert.Null(ExpiryCalculator.GetExpiredMessage());
            Assert.Equal(StringResources.B(), ExpiryCalculator.GetStatusText());

            // The licence service answers with the record it gives a licence past its deadline.
            SuiteLicence.Validator = (id, key) => new LicenseRecord { State = ScLicenseState.Invalid, Key = StringResources.al(), IsActive = true, LastCheckedOn = new DateTime(2026, 1, 1) };
            SuiteLicence.Register("user@example.test", "KEY-1");
            LicenseRecord status = SuiteLicence.GetStatus();
            Assert.Equal(ScLicenseKind.Expired, LicenseReporter.GetLicenseKind(status));
            Assert.Equal(LicenseReporter.DescribeLicenseNow(status), ExpiryCalculator.GetExpiredMessage());
            Assert.Equal(LicenseReporter.DescribeLicenseNow(status), ExpiryCalculator.GetStatusText());
        }
    }
}
