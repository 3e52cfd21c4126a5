/*
 * Keeps one process-wide license state and updates it by sending the active key and product to a
 * license server in the background. Refresh, ActivateAsync and StartPurchase each read the
 * identity from LicenseManager, claim their own busy flag under SyncRoot, and then queue a worker
 * (or run it inline when UseThreadPool is false) that calls Post and writes its results back under
 * the same lock. Validation responses go through ParseLicense, which checks a signature before
 * reading the payload into a ModuleSnapshot. Activation and purchase turn their responses into a
 * status text and level that callers read through GetStatus. ActivateAsync ends by forcing an
 * immediate validation, and Reset puts every shared field back to its starting value.
 */
using System;
using System.Collections.Generic;

namespace Licensing2
{
    /// <summary>
    /// All members are static, so every caller in the process shares one cache, one set of busy
    /// flags and one status.
    /// </summary>
    public static class LicenseService
    {
        public const string PurchaseUrl = "https://vendor.example/suite/comprar/";
        public const string TrialUrl = "https://vendor.example/suite/prueba/";
        public const string LegalUrl = "https://vendor.example/suite/legal/";

        /// <summary>
        /// Mutable license state, guarded by <see cref="SyncRoot"/>.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Stays null until a validation finishes, and is set back to null by Reset or by a Refresh
        /// that finds no key or product.
        /// </summary>
        private static ModuleSnapshot cachedLicense;
        /// <summary>
        /// Holds the key that cachedLicense was validated for. Refresh compares it
        /// case-insensitively, so a key that differs only in letter case counts as unchanged.
        /// </summary>
        private static string cachedKey = Resources.StringResources.B();
        /// <summary>
        /// Each busy flag is set under SyncRoot when its operation starts and cleared by its
        /// worker, or by the catch if queueing fails. While a flag is set, a second call to the
        /// same operation returns at once.
        /// </summary>
        private static bool isRefreshing;
        private static bool isActivating;
        private static bool isPurchasing;
        /// <summary>
        /// MinValue makes the elapsed time on the first check very large, so the first Refresh is
        /// never held back by the cooldown. ActivateAsync sets it back to MinValue for the same
        /// reason.
        /// </summary>
        private static System.DateTime lastRefresh = System.DateTime.MinValue;
        /// <summary>
        /// Only these levels are ever set: 0 after Reset, 2 while activation or purchase is
        /// running, 1 on success and 3 on failure.
        /// </summary>
        private static int statusLevel;
        private static string statusText = Resources.StringResources.B();
        /// <summary>
        /// When set, Post passes the path and body to this delegate and returns its result,
        /// skipping the TLS setup and the network request entirely.
        /// </summary>
        public static System.Func<string, string, string> HttpOverride;
        /// <summary>
        /// When false, Refresh, ActivateAsync and StartPurchase run their worker on the calling
        /// thread and return only after it finishes. OpenLink ignores this flag and always queues
        /// its work.
        /// </summary>
        public static bool UseThreadPool = true;

        /// <summary>
        /// Number of background validations started since the last reset.
        /// </summary>
        public static int RefreshCount;

        /// <summary>
        /// Returns the cached license snapshot and whether a validation is still running.
        /// </summary>
        public static ModuleSnapshot GetCachedInfo(out bool isChecking)
        {
            // Both values are read under one lock, so the snapshot and the flag always come from
            // the same moment.
            lock (SyncRoot)
            {
                isChecking = isRefreshing;
                return cachedLicense;
            }
        }

        /// <summary>
        /// Current status text and level for the UI.
        /// </summary>
        public static void GetStatus(out string text, out int level)
        {
            lock (SyncRoot)
            {
                text = statusText;
                level = statusLevel;
            }
        }

        /// <summary>
        /// Forgets the cached license and all status so the next refresh re-validates.
        /// </summary>
        public static void Reset()
        {
            // A validation that is already running is not stopped. When it finishes, it still
            // stores its result into cachedLicense.
            lock (SyncRoot)
            {
                cachedLicense = null;
                cachedKey = Resources.StringResources.B();
                isRefreshing = false;
                isActivating = false;
                isPurchasing = false;
                lastRefresh = System.DateTime.MinValue;
                statusText = Resources.StringResources.B();
                statusLevel = 0;
                RefreshCount = 0;
            }
        }

        /// <summary>
        /// Kicks off a background license validation without blocking the caller.
        /// <paramref name="immediate"/> uses a 20s cooldown instead of 120s (600s once a license is cached as valid).
        /// </summary>
        public static void Refresh(bool immediate)
        {
            string key, productId, identity;
            try
            {
                // Any exception from the identity lookup is handled like a missing key or product.
                LicenseManager.GetActiveIdentity(out key, out productId, out identity);
            }
            catch
            {
                key = Resources.StringResources.B();
                productId = Resources.StringResources.B();
            }

            // Without both values there is nothing to validate, so no request is sent.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(productId))
            {
                lock (SyncRoot)
                {
                    // The cache is cleared only when no validation is in flight.
                    if (!isRefreshing)
                    {
                        cachedLicense = null;
                        cachedKey = Resources.StringResources.B();
                    }
                }
                return;
            }

            lock (SyncRoot)
            {
                // Only one validation runs at a time, and a call made during one does not wait for
                // it.
                if (isRefreshing)
                {
                    return;
                }

                System.DateTime now = System.DateTime.UtcNow;
                // A changed key skips the cooldown, so switching accounts is validated right away.
                bool keyChanged = !string.Equals(cachedKey, key, System.StringComparison.OrdinalIgnoreCase);
                // Worked example: a saved license was validated at time t. A non-immediate call at
                // t+300s gets a cooldown of 600, and since 300 < 600 it returns without doing
                // anything. An immediate call at the same moment gets 20, and since 300 ≥ 20 it
                // proceeds.
                double cooldown = immediate ? 20 : cachedLicense != null && cachedLicense.IsSaved ? 600 : 120;
                if (!keyChanged && (now - lastRefresh).TotalSeconds < cooldown)
                {
                    return;
                }

                // The flag and the timestamp are set before the lock is released, so a concurrent
                // Refresh sees the busy state and stops at the check above.
                isRefreshing = true;
                lastRefresh = now;
                RefreshCount++;
            }

            string licenseKey = key;
            string product = productId;
            var work = new System.Threading.WaitCallback(delegate(object state)
            {
                ModuleSnapshot result = ValidateLicense(licenseKey, product);
                // ValidateLicense never throws, so this block always runs and isRefreshing is
                // always cleared.
                lock (SyncRoot)
                {
                    isRefreshing = false;
                    // A failed check (IsDirty is set only by ValidateLicense's catch) does not
                    // replace a saved license for the same key, so a network error or a bad
                    // signature keeps the last good result. A failure for a different key, or with
                    // nothing saved, is stored as is.
                    bool keepCached = result.IsDirty && cachedLicense != null && cachedLicense.IsSaved && string.Equals(cachedKey, licenseKey, System.StringComparison.OrdinalIgnoreCase);
                    if (!keepCached)
                    {
                        cachedLicense = result;
                        cachedKey = licenseKey;
                    }
                }
            });

            try
            {
                if (UseThreadPool)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(work);
                }
                else
                {
                    work(null);
                }
            }
            catch
            {
                // If queueing throws, the flag is cleared here; otherwise no later Refresh could
                // ever start a validation.
                lock (SyncRoot)
                {
                    isRefreshing = false;
                }
            }
        }

        /// <summary>
        /// POSTs a request body to the license server, or hands it to <see cref="HttpOverride"/> when set.
        /// </summary>
        private static string Post(string path, string body)
        {
            // The delegate is copied into a local first, so a concurrent change to HttpOverride
            // between the null check and the call has no effect.
            System.Func<string, string, string> handler = HttpOverride;
            if (handler != null)
            {
                return handler(path, body);
            }

            try
            {
                // TLS 1.2 is added to the enabled protocols without removing any others. A
                // platform that rejects the setting is ignored, and the request goes out with
                // whatever protocols it has.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
            }

            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Resources.StringResources.wY() + path);
            request.Method = Resources.StringResources.w();
            request.ContentType = Resources.StringResources.X();
            request.UserAgent = Resources.StringResources.wy();
            // Both the connect/response timeout and the stream read/write timeout are 10 seconds.
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
            // The length is the UTF-8 byte count, not the character count. For example, a
            // two-character value with one accented letter takes three bytes.
            request.ContentLength = data.Length;
            using (System.IO.Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(data, 0, data.Length);
            }

            try
            {
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (System.Net.WebException ex)
            {
                // HTTP error responses still carry a JSON body, which is returned to the caller.
                System.Net.HttpWebResponse errorResponse = ex.Response as System.Net.HttpWebResponse;
                // Failures with no HTTP response, such as a timeout or a name resolution error,
                // are rethrown to the caller's catch.
                if (errorResponse == null)
                {
                    throw;
                }

                using (System.IO.StreamReader errorReader = new System.IO.StreamReader(errorResponse.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    return errorReader.ReadToEnd();
                }
            }
        }

        private static string BuildRequestBody(string licenseKey, string productId)
        {
            // Both values are escaped with QuoteString before being joined with the fixed
            // fragments, so quotes or backslashes in a key cannot break the body.
            return Resources.StringResources.S() + global::Licensing.JsonReader.QuoteString(licenseKey) + Resources.StringResources.s() + global::Licensing.JsonReader.QuoteString(productId) + Resources.StringResources.v();
        }

        private static ModuleSnapshot ValidateLicense(string licenseKey, string productId)
        {
            try
            {
                // Exceptions from Post and from ParseLicense both end up in the catch below.
                string response = Post(Resources.StringResources.wZ(), BuildRequestBody(licenseKey, productId));
                ModuleSnapshot result = ParseLicense(response, licenseKey);
                return result;
            }
            catch (System.Exception ex)
            {
                // A failure is returned as data, not thrown. It is marked unsaved and dirty,
                // carries the exception message in Title, and keeps the key in Summary, which is
                // the shape Refresh's keepCached check looks for.
                return new ModuleSnapshot { IsSaved = false, IsDirty = true, Title = Resources.StringResources.wz() + ex.Message, LastModified = System.DateTime.UtcNow, Summary = licenseKey };
            }
        }

        private static System.Collections.Generic.Dictionary<string, object> GetObject(System.Collections.Generic.Dictionary<string, object> source, string name)
        {
            object value;
            // Returns null when the source is null, when the name is missing, or when the value is
            // not a JSON object.
            if (source == null || !source.TryGetValue(name, out value))
            {
                return null;
            }

            return value as System.Collections.Generic.Dictionary<string, object>;
        }

        private static string GetString(System.Collections.Generic.Dictionary<string, object> source, string name)
        {
            // Never returns null: a missing or non-string value becomes the fallback value.
            return global::Licensing.JsonReader.GetStringValue(source, name) ?? Resources.StringResources.B();
        }

        /// <summary>
        /// Verifies the signed server response and reads the license data from its payload.
        /// </summary>
        public static ModuleSnapshot ParseLicense(string response, string licenseKey)
        {
            var root = global::Licensing.JsonReader.Parse(response) as System.Collections.Generic.Dictionary<string, object>;
            string payload = global::Licensing.JsonReader.GetStringValue(root, Resources.StringResources.Z());
            string signature = global::Licensing.JsonReader.GetStringValue(root, Resources.StringResources.z());
            // The signature is checked over the raw payload string. Every field below is read from
            // the payload after this check, never from the outer object.
            if (payload == null || signature == null || !global::Licensing.LicenseManager.VerifySignature(payload, signature))
            {
                throw new System.Exception(Resources.StringResources.aA());
            }

            // The payload is parsed as its own JSON document. It must be an object whose marker
            // field has the expected value.
            var data = global::Licensing.JsonReader.Parse(payload) as System.Collections.Generic.Dictionary<string, object>;
            if (data == null || global::Licensing.JsonReader.GetStringValue(data, Resources.StringResources.aa()) != Resources.StringResources.XA())
            {
                throw new System.Exception(Resources.StringResources.ab());
            }
            // Rejects a validly signed response that was issued for a key other than the one
            // requested. The comparison ignores letter case.
            if (!string.Equals(global::Licensing.JsonReader.GetStringValue(data, Resources.StringResources.aC()), licenseKey, System.StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Exception(Resources.StringResources.ac());
            }

            ModuleSnapshot result = new ModuleSnapshot { LastModified = System.DateTime.UtcNow, Summary = licenseKey };
            // When the status flag is false or absent, the result stays unsaved with no license
            // details. Only Title is filled, and it falls back to a fixed text when the server
            // sends none.
            if (!global::Licensing.JsonReader.GetBoolValue(data, Resources.StringResources.kE()))
            {
                result.Title = GetString(data, Resources.StringResources.Xa());
                if (result.Title.Length == 0)
                {
                    result.Title = Resources.StringResources.Xa();
                }
                return result;
            }

            result.IsSaved = true;
            result.Owner = GetString(data, Resources.StringResources.XA());
            result.IsValid = global::Licensing.JsonReader.GetBoolValue(data, Resources.StringResources.XB());
            result.Group = GetString(data, Resources.StringResources.Xb());
            object value;
            // The number is used only if it was parsed as a double, and the cast truncates it, so
            // 3.9 becomes 3. A value of any other type leaves Revision unchanged.
            if (data.TryGetValue(Resources.StringResources.XC(), out value) && value is double)
            {
                result.Revision = (int)(double)value;
            }

            var plan = GetObject(data, Resources.StringResources.Xc());
            // A missing or non-object sub-object leaves these fields at their defaults instead of
            // failing the parse.
            if (plan != null)
            {
                result.Location = GetString(plan, Resources.StringResources.kg());
                result.Code = GetString(plan, Resources.StringResources.XD());
                result.Label = GetString(plan, Resources.StringResources.Xd());
            }

            var keyInfo = GetObject(data, Resources.StringResources.XE());
            if (keyInfo != null)
            {
                result.Kind = GetString(keyInfo, Resources.StringResources.Xe());
                result.Status = GetString(keyInfo, Resources.StringResources.XF());
                result.Notes = GetString(keyInfo, Resources.StringResources.Xf());
                result.Identifier = GetString(keyInfo, Resources.StringResources.XG());
                result.IsEnabled = global::Licensing.JsonReader.GetBoolValue(keyInfo, Resources.StringResources.Xg());
            }

            if (data.TryGetValue(Resources.StringResources.XH(), out value) && value is System.Collections.Generic.List<object>)
            {
                foreach (object item in (System.Collections.Generic.List<object>)value)
                {
                    System.Collections.Generic.Dictionary<string, object> entry = item as System.Collections.Generic.Dictionary<string, object>;
                    // Array elements that are not objects are skipped.
                    if (entry == null)
                    {
                        continue;
                    }

                    string link = GetString(entry, Resources.StringResources.Xh());
                    // A link that fails IsSafeLink is blanked, but the entry is still added, so
                    // the item count matches the server's list of objects.
                    if (!IsSafeLink(link))
                    {
                        link = Resources.StringResources.B();
                    }

                    result.Items.Add(new SettingsRecord { Key = GetString(entry, Resources.StringResources.XI()), Title = GetString(entry, Resources.StringResources.Xi()), Value = GetString(entry, Resources.StringResources.XJ()), Description = link, Category = GetString(entry, Resources.StringResources.Xj()) });
                }
            }

            if (data.TryGetValue(Resources.StringResources.XK(), out value) && value is System.Collections.Generic.List<object>)
            {
                foreach (object item in (System.Collections.Generic.List<object>)value)
                {
                    // Null warnings are dropped, and every other value is turned into text with
                    // ToString.
                    if (item != null)
                    {
                        result.Warnings.Add(item.ToString());
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Activates the license for this account off the UI thread, reports the outcome
        /// as status text and then triggers an immediate re-validation.
        /// </summary>
        public static void ActivateAsync()
        {
            string key, productId, identity;
            try
            {
                LicenseManager.GetActiveIdentity(out key, out productId, out identity);
            }
            catch
            {
                key = Resources.StringResources.B();
                productId = Resources.StringResources.B();
            }

            // A missing identity is reported as an error status, and no request is sent.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(productId))
            {
                SetStatus(Resources.StringResources.Xk(), 3);
                return;
            }

            lock (SyncRoot)
            {
                // A second call while an activation is running is ignored, and the in-progress
                // status stays as it is.
                if (isActivating)
                {
                    return;
                }

                isActivating = true;
                statusText = Resources.StringResources.XL();
                statusLevel = 2;
            }

            string licenseKey = key;
            string product = productId;
            var work = new System.Threading.WaitCallback(delegate(object state)
            {
                string message;
                int level;
                System.Collections.Generic.Dictionary<string, object> response;
                string error;
                try
                {
                    response = global::Licensing.JsonReader.Parse(Post(Resources.StringResources.CBi(), BuildRequestBody(licenseKey, product))) as System.Collections.Generic.Dictionary<string, object>;
                    if (response != null && global::Licensing.JsonReader.GetBoolValue(response, Resources.StringResources.kE()))
                    {
                        // On success the returned date goes through FormatDate, so an unparseable
                        // or missing date still produces a message.
                        message = Resources.StringResources.CBJ() + FormatDate(global::Licensing.JsonReader.GetStringValue(response, Resources.StringResources.CBj())) + Resources.StringResources.CBK();
                        level = 1;
                    }
                    else
                    {
                        string errorValue;
                        if (response == null)
                        {
                            errorValue = Resources.StringResources.B();
                        }
                        else
                        {
                            errorValue = global::Licensing.JsonReader.GetStringValue(response, Resources.StringResources.Xa()) ?? Resources.StringResources.B();
                        }

                        error = errorValue;
                        // Two specific server error codes map to fixed messages. Any other code is
                        // put into a generic message, and an empty code is replaced by a fallback
                        // text.
                        message = error == Resources.StringResources.CBk() ? Resources.StringResources.CBN() : error == Resources.StringResources.CBL() ? Resources.StringResources.CBm() : Resources.StringResources.CBl() + (error.Length > 0 ? error : Resources.StringResources.Xa()) + Resources.StringResources.CBM();
                        level = 3;
                    }
                }
                catch (System.Exception ex)
                {
                    // Network and parse exceptions become an error status with the exception's
                    // message. They do not reach the thread pool.
                    message = Resources.StringResources.CBn() + ex.Message;
                    level = 3;
                }

                lock (SyncRoot)
                {
                    isActivating = false;
                    statusText = message;
                    statusLevel = level;
                    // Clearing the timestamp means the Refresh below is not held back by the
                    // cooldown. It can still be skipped if a validation is already running.
                    lastRefresh = System.DateTime.MinValue;
                }

                // This call happens after the lock is released, so a validation that Refresh runs
                // inline (when UseThreadPool is false) does not run while SyncRoot is held.
                Refresh(true);
            });

            try
            {
                if (UseThreadPool)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(work);
                }
                else
                {
                    work(null);
                }
            }
            catch
            {
                // If queueing throws, the flag is cleared, but the in-progress status text and
                // level remain.
                lock (SyncRoot)
                {
                    isActivating = false;
                }
            }
        }

        /// <summary>
        /// Asks the server for a checkout link for this account off the UI thread and,
        /// when a safe link comes back, opens it in the default browser.
        /// </summary>
        public static void StartPurchase()
        {
            string key, productId, identity;
            try
            {
                LicenseManager.GetActiveIdentity(out key, out productId, out identity);
            }
            catch
            {
                key = Resources.StringResources.B();
                productId = Resources.StringResources.B();
            }

            // Same identity rule as ActivateAsync: without a key and product, only an error status
            // is set.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(productId))
            {
                SetStatus(Resources.StringResources.Xk(), 3);
                return;
            }

            lock (SyncRoot)
            {
                if (isPurchasing)
                {
                    return;
                }

                isPurchasing = true;
                statusText = Resources.StringResources.Xl();
                statusLevel = 2;
            }

            string licenseKey = key;
            string product = productId;
            var work = new System.Threading.WaitCallback(delegate(object state)
            {
                string message;
                int level;
                string checkoutUrl = null;
                System.Collections.Generic.Dictionary<string, object> response;
                string url, error;
                try
                {
                    response = global::Licensing.JsonReader.Parse(Post(Resources.StringResources.CBO(), BuildRequestBody(licenseKey, product))) as System.Collections.Generic.Dictionary<string, object>;
                    string urlValue;
                    if (response == null)
                    {
                        urlValue = Resources.StringResources.B();
                    }
                    else
                    {
                        urlValue = global::Licensing.JsonReader.GetStringValue(response, Resources.StringResources.CBo()) ?? Resources.StringResources.B();
                    }

                    url = urlValue;
                    // A link is opened only when the response is an object, its status flag is
                    // true and the link passes IsSafeLink. A success flag with an unsafe link is
                    // reported as a failure.
                    if (response != null && global::Licensing.JsonReader.GetBoolValue(response, Resources.StringResources.kE()) && IsSafeLink(url))
                    {
                        checkoutUrl = url;
                        message = Resources.StringResources.CBP();
                        level = 1;
                    }
                    else
                    {
                        string errorValue;
                        if (response == null)
                        {
                            errorValue = Resources.StringResources.B();
                        }
                        else
                        {
                            errorValue = global::Licensing.JsonReader.GetStringValue(response, Resources.StringResources.Xa()) ?? Resources.StringResources.B();
                        }

                        error = errorValue;
                        // Uses the same error-code mapping as ActivateAsync, but with
                        // purchase-specific texts for the first code and for the generic message.
                        message = error == Resources.StringResources.CBk() ? Resources.StringResources.CBQ() : error == Resources.StringResources.CBL() ? Resources.StringResources.CBm() : Resources.StringResources.CBp() + (error.Length > 0 ? error : Resources.StringResources.Xa()) + Resources.StringResources.CBM();
                        level = 3;
                    }
                }
                catch (System.Exception ex)
                {
                    message = Resources.StringResources.CBn() + ex.Message;
                    level = 3;
                }

                lock (SyncRoot)
                {
                    isPurchasing = false;
                    statusText = message;
                    statusLevel = level;
                }

                // The browser is started after the lock is released. If starting it fails, the
                // success status set above is replaced with an error status.
                if (checkoutUrl != null)
                {
                    try
                    {
                        // Non-blocking handoff to the OS: opens the browser and returns
                        System.Diagnostics.Process.Start(checkoutUrl);
                    }
                    catch
                    {
                        SetStatus(Resources.StringResources.CBq(), 3);
                    }
                }
            });

            try
            {
                if (UseThreadPool)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(work);
                }
                else
                {
                    work(null);
                }
            }
            catch
            {
                lock (SyncRoot)
                {
                    isPurchasing = false;
                }
            }
        }

        /// <summary>
        /// Sets the status text and level shown by the UI.
        /// </summary>
        private static void SetStatus(string text, int level)
        {
            // Both fields are written under one lock, so GetStatus never returns text from one
            // update with the level from another.
            lock (SyncRoot)
            {
                statusText = text;
                statusLevel = level;
            }
        }

        /// <summary>
        /// True only for a link with the expected secure prefix and no embedded quotes, spaces or line breaks.
        /// </summary>
        public static bool IsSafeLink(string url)
        {
            // Null returns false. The prefix check is ordinal and case-sensitive. For example, a
            // link with the right prefix but containing "a b" fails because of the space.
            return url != null && url.StartsWith(Resources.StringResources.XM(), System.StringComparison.Ordinal) && url.IndexOfAny(new[] { '"', ' ', '\n', '\r' }) < 0;
        }

        /// <summary>
        /// Opens a safe link in the default browser, off the UI thread.
        /// </summary>
        public static void OpenLink(string url)
        {
            // The work is created before the check but is queued only when the link passes
            // IsSafeLink. Errors from starting the browser are swallowed, so nothing is reported.
            var work = new System.Threading.WaitCallback(delegate(object state)
            {
                try
                {
                    System.Diagnostics.Process.Start(url);
                }
                catch
                {
                }
            });
            if (!IsSafeLink(url))
            {
                return;
            }

            System.Threading.ThreadPool.QueueUserWorkItem(work);
        }

        /// <summary>
        /// Converts a UTC ISO-8601 date into local time for display.
        /// </summary>
        public static string FormatDate(string value)
        {
            System.DateTime date;
            // AssumeUniversal treats a value without an offset as UTC, and AdjustToUniversal
            // converts a value with an offset, such as +02:00, to UTC. ToLocalTime then shifts the
            // result to the machine's zone.
            if (!string.IsNullOrEmpty(value) && System.DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out date))
            {
                return date.ToLocalTime().ToString(Resources.StringResources.am(), System.Globalization.CultureInfo.InvariantCulture);
            }

            // An empty, null or unparseable value returns this fixed text instead of throwing.
            return Resources.StringResources.Ba();
        }
    }

    /// <summary>
    /// Plain mutable field holder with no behaviour of its own. Its string fields start from fixed
    /// resource values, and its numbers and flags start at zero and false.
    /// </summary>
    public sealed class LicenseSettings
    {
        /// <summary>
        /// The field is readonly, so the list instance cannot be replaced, but its contents can
        /// still be changed by any holder of the object.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Features = new System.Collections.Generic.List<string>();
        public bool IsEnabled;
        public global::Licensing.LicenseRecord Profile;
        public string Email = Resources.StringResources.It();
        public string Company = Resources.StringResources.B();
        public string LicenseKey = Resources.StringResources.kp();
        public string Token = Resources.StringResources.B();
        public string Phone = Resources.StringResources.B();
        public string Region = Resources.StringResources.It();
        public string Website = Resources.StringResources.U();
        public string Locale = Resources.StringResources.It();
        public bool IsActive;
        public string Comment = Resources.StringResources.B();
        public int Seats;
        public int SeatsUsed;
        public int DaysLeft;
        public bool IsTrial;
        public bool IsExpired;
    }
}
