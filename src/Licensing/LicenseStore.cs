/*
 * Stores one owner and license key pair per product as a file under a given directory. SaveLicense
 * joins the two values, encodes them through the replaceable Validator with product-derived
 * entropy, prefixes FileHeader and writes via a temporary file; TryLoadLicense reverses each step
 * and splits at the first newline. ReadLicenseStatus chooses between supplied and stored values,
 * and NeedsRevalidation checks supplied values against the stored file. Saving reports failures as
 * message strings, while loading, checking and deleting return false instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using Resources;

namespace Licensing {
    public static class LicenseStore {
        public const string CannotRememberMessage = "no se puede recordar la licencia en este equipo";
        /// <summary>
        /// Null becomes the fallback resource string before trimming, so callers can compare
        /// lengths without null checks.
        /// </summary>
        private static string NormalizeValue(string value) {
            return (value ?? StringResources.B()).Trim();
        }
        /// <summary>
        /// The file name is a prefix, the sanitized product id and a suffix from resources, placed
        /// under directory.
        /// </summary>
        public static string GetLicensePath(string directory, string productId) {
            return Path.Combine(directory ?? StringResources.B(),
                StringResources.Bh() + SanitizeName(productId) + StringResources.BI());
        }
        /// <summary>
        /// Each character that is not a letter or digit becomes '_', so "My App-2" gives
        /// "My_App_2"; an empty result uses a fixed resource name.
        /// </summary>
        private static string SanitizeName(string value) {
            var builder = new StringBuilder();
            string text = value ?? StringResources.B();
            for (var i = 0; i < text.Length; i++) {
                char ch = text[i];
                builder.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            }

            return builder.Length == 0 ? StringResources.Bi() : builder.ToString();
        }
        /// <summary>
        /// Encode and Decode receive the same bytes for the same product id, tying a stored file to
        /// the id it was written with.
        /// </summary>
        private static byte[] BuildEntropy(string productId) {
            return Encoding.UTF8.GetBytes(StringResources.BJ() + (productId ?? StringResources.B()));
        }
        /// <summary>
        /// At least three trailing characters stay hidden: a 10-character key shows its first 6, a
        /// 7-character key its first 4, a 5-character key its first 2, each followed by a suffix;
        /// keys of 4 or fewer map to a fixed string.
        /// </summary>
        public static string GetShortCode(string key) {
            key = NormalizeValue(key);
            return key.Length > 4
                ? key.Substring(0, Math.Min(6, key.Length - 3)) + StringResources.aP()
                : StringResources.ap();
        }
        /// <summary>
        /// Returns null on success and a message string otherwise.
        /// </summary>
        public static string SaveLicense(string directory, string productId, string owner, string licenseKey) {
            owner = NormalizeValue(owner);
            licenseKey = NormalizeValue(licenseKey);
            if (owner.Length == 0 || licenseKey.Length == 0) {
                return StringResources.Bj();
            }

            IByteTransform transform = Validator;
            if (transform == null || !transform.Available) {
                return StringResources.BK();
            }

            // Newlines are rejected because TryLoadLicense splits the decoded text at the first
            // '\n'.
            if (owner.IndexOf('\n') >= 0 || licenseKey.IndexOf('\n') >= 0) {
                return StringResources.Bk();
            }

            byte[] plain = Encoding.UTF8.GetBytes(owner + StringResources.BL() + licenseKey);
            byte[] encrypted = transform.Encode(plain, BuildEntropy(productId));
            Array.Clear(plain, 0, plain.Length);
            if (encrypted == null || encrypted.Length == 0) {
                return StringResources.BK();
            }

            try {
                Directory.CreateDirectory(directory);
                string path = GetLicensePath(directory, productId);
                string tempPath = path + StringResources.Bl();
                // Header and payload go to a temporary file first, so a failure while writing
                // leaves the existing license file untouched.
                using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write)) {
                    stream.Write(FileHeader, 0, FileHeader.Length);
                    stream.Write(encrypted, 0, encrypted.Length);
                }

                if (File.Exists(path)) {
                    File.Delete(path);
                }

                File.Move(tempPath, path);
                return null;
            }
            catch (Exception ex) {
                // Any exception becomes a message carrying only the exception type name.
                return StringResources.BM() + ex.GetType().Name + StringResources.aN();
            }
        }
        /// <summary>
        /// Outputs are set before any check, so every false return leaves them at the fallback
        /// value.
        /// </summary>
        public static bool TryLoadLicense(string directory, string productId, out string owner, out string licenseKey) {
            owner = StringResources.B();
            licenseKey = StringResources.B();
            try {
                string path = GetLicensePath(directory, productId);
                if (!File.Exists(path)) {
                    return false;
                }

                IByteTransform transform = Validator;
                if (transform == null || !transform.Available) {
                    return false;
                }

                byte[] data = File.ReadAllBytes(path);
                // The file must be longer than the header, and its leading bytes must match it
                // byte for byte before anything is decoded.
                if (data.Length <= FileHeader.Length) {
                    return false;
                }

                int i;
                for (i = 0; i < FileHeader.Length; i++) {
                    if (data[i] != FileHeader[i]) {
                        return false;
                    }
                }

                var payload = new byte[data.Length - FileHeader.Length];
                Array.Copy(data, FileHeader.Length, payload, 0, payload.Length);
                byte[] decrypted = transform.Decode(payload, BuildEntropy(productId));
                if (decrypted == null) {
                    return false;
                }

                string text = Encoding.UTF8.GetString(decrypted);
                Array.Clear(decrypted, 0, decrypted.Length);
                int separator = text.IndexOf('\n');
                // The separator must be neither first nor last, and both halves must still be
                // non-empty after trimming for the load to succeed.
                if (separator <= 0 || separator >= text.Length - 1) {
                    return false;
                }

                owner = text.Substring(0, separator).Trim();
                licenseKey = text.Substring(separator + 1).Trim();
                return owner.Length > 0 && licenseKey.Length > 0;
            }
            catch {
                owner = StringResources.B();
                licenseKey = StringResources.B();
                return false;
            }
        }
        /// <summary>
        /// Path errors and missing files both give false.
        /// </summary>
        public static bool LicenseExists(string directory, string productId) {
            try {
                return File.Exists(GetLicensePath(directory, productId));
            }
            catch {
                return false;
            }
        }
        public static bool DeleteLicense(string directory, string productId) {
            try {
                string path = GetLicensePath(directory, productId);
                if (!File.Exists(path)) {
                    return false;
                }

                File.Delete(path);
                return true;
            }
            catch {
                return false;
            }
        }
        /// <summary>
        /// Supplied values win if either is non-empty, even when the other is empty; otherwise the
        /// stored license is used; otherwise both come back empty. source records which case
        /// applied.
        /// </summary>
        public static void ReadLicenseStatus(string directory, string productId, string owner, string licenseKey, out string resolvedOwner, out string resolvedKey, out string source) {
            owner = NormalizeValue(owner);
            licenseKey = NormalizeValue(licenseKey);
            if (owner.Length > 0 || licenseKey.Length > 0) {
                resolvedOwner = owner;
                resolvedKey = licenseKey;
                source = StringResources.Bm();
                return;
            }

            string storedOwner, storedKey;
            if (TryLoadLicense(directory, productId, out storedOwner, out storedKey)) {
                resolvedOwner = storedOwner;
                resolvedKey = storedKey;
                source = StringResources.BN();
                return;
            }

            resolvedOwner = StringResources.B();
            resolvedKey = StringResources.B();
            source = StringResources.Bn();
        }
        /// <summary>
        /// Only supplied values are checked: true when nothing loads or the stored pair differs,
        /// with the owner compared case-insensitively and the key exactly.
        /// </summary>
        public static bool NeedsRevalidation(string directory, string productId, string source, string owner, string licenseKey) {
            if (source != StringResources.Bm()) {
                return false;
            }

            if (!TryLoadLicense(directory, productId, out string storedOwner, out string storedKey)) {
                return true;
            }

            return !string.Equals(storedOwner, NormalizeValue(owner), StringComparison.OrdinalIgnoreCase) ||
                   !string.Equals(storedKey, NormalizeValue(licenseKey), StringComparison.Ordinal);
        }

        /// <summary>
        /// Public and replaceable; SaveLicense and TryLoadLicense fail when it is null or reports
        /// itself unavailable.
        /// </summary>
        public static IByteTransform Validator = new Analytics.ProtectedDataBridge();
        private static readonly byte[] FileHeader = Encoding.ASCII.GetBytes(StringResources.BO());
    }
}
