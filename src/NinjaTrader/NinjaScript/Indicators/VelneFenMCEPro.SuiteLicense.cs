/*
 * Gets the active license identity and status from the Licensing2 manager, starts a license check
 * through the Licensing manager, and points SuiteStorage at a folder under NinjaTrader's user data
 * directory. ResolveEffectiveLicense also stores the identity's source in licSrc.
 * LicenseSourceText passes licSrc and the id to SuiteStorage.DescribeSessionSource.
 */
#region Using declarations

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

using NinjaTrader.Cbi;
using SharpDX;
using SharpDX.DirectWrite;
using VelneFenLib.MCEPro;
using App.Protection;
using Licensing;
using Resources;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class VelneFenMCEPro
    {
        private static void SuiteRoot()
        {
            SuiteStorage.DefaultDirectory = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg());
        }
        /// <summary>
        /// Each get resolves the identity afresh and refreshes licSrc as a side effect.
        /// </summary>
        private string EffectiveLicenseId { get { string id, k; ResolveEffectiveLicense(out id, out k); return id; } }
        private string EffLicKey { get { string id, k; ResolveEffectiveLicense(out id, out k); return k; } }
        private void ResolveEffectiveLicense(out string id, out string key)
        {
            string src; global::Licensing2.LicenseManager.GetActiveIdentity(out id, out key, out src); licSrc = src;
        }

        private LicenseRecord SuiteLicStatus()
        {
            string _; return global::Licensing2.LicenseManager.GetStatusWithKey(out _);
        }
        private void SuiteOpenDownload(Action<string> report)
        {
            string id, key; ResolveEffectiveLicense(out id, out key);
            global::Licensing.LicenseManager.CheckLicenseAsync(id, key, report);
        }
        void ResolveLicense()
        {
            vaultMsg = StringResources.B();
            // Any failure here is swallowed: the storage directory stays as it was and vaultMsg
            // stays empty.
            try { SuiteRoot(); }
            catch { }
        }

        void VaultAfterValidation(LicenseRecord res) { }

        string LicenseSourceText()
        {
            string id, key; ResolveEffectiveLicense(out id, out key);
            key = null; // availability shows the KEY-ID only, never the license key text
            return SuiteStorage.DescribeSessionSource(licSrc, id);
        }

        /// <summary>
        /// XmlIgnore and Browsable(false) keep this flag out of saved settings and out of the
        /// property grid.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public bool OlvidarLicenciaGuardada { get; set; }
    }
}
