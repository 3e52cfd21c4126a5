using System;
using App.Protection;
using VelneFenLib;
using VelneFenLib.MCEPro;

namespace Licensing
{
    /// <summary>Licence state as the order panel shows it.</summary>
    public sealed class LicenseStatus
    {
        public MpLicCode Code = MpLicCode.Validating;
        public bool IsLicensed;
        public string Summary = string.Empty;
        public string Detail = string.Empty;
        /// <summary>Short code of the licence id, or null without one.</summary>
        public string LicenseKey;
    }

    public static class LicenseValidator
    {
        /// <summary>
        /// Reads the shared licence record for one product module. With no record yet, or while
        /// it is being checked, the status is Validating. Only a Valid record whose features hold
        /// the module counts as licensed; anything else is refused with the manager's description.
        /// </summary>
        public static LicenseStatus Validate(string id, string key, LicenseRecord record, string module)
        {
            var s = new LicenseStatus { LicenseKey = string.IsNullOrEmpty(id) ? null : LicenseStore.GetShortCode(id) };
            string text = Licensing2.LicenseManager.Describe(record, id);
            if (record == null || record.State == ScLicenseState.None || record.State == ScLicenseState.Checking)
            {
                s.Code = MpLicCode.Validating; s.Summary = text; s.Detail = text;
                return s;
            }
            s.IsLicensed = record.State == ScLicenseState.Valid && record.Features.Contains(module ?? string.Empty);
            s.Code = s.IsLicensed ? MpLicCode.Valid : MpLicCode.Invalid;
            s.Summary = s.IsLicensed ? LicenseReporter.DescribeLicenseNow(record) : text;
            s.Detail = s.IsLicensed ? string.Empty : text;
            return s;
        }
    }
}
