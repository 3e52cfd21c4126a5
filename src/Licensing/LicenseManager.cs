/*
 * Keeps a license state per product and version in memory, backed by a signed server reply cached
 * on disk. GetLicense answers at once from memory, the disk cache or a placeholder, then queues
 * RefreshLicense on the thread pool. RefreshLicense calls RequestLicense and then
 * ParseLicenseResponse, and writes the result back under SyncRoot. License replies are parsed only
 * after VerifySignature accepts their signed data. RequestLicense and the ParseLicenseResponse
 * that follows must run on the same thread, because the nonce passes between them through a
 * thread-static field. ValidateForUrl and CheckLicenseAsync use the same request path, blocking or
 * with a callback, while MachineId supplies a hashed machine identifier and ProtectedDataBridge
 * supplies DPAPI byte protection.
 */
namespace Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using Resources;
    using VelneFenLib;

    /// <summary>Estado de licencia con caché y refresco en segundo plano.</summary>
    public static class LicenseManager
    {
        // =============================================================================================
        //  CONFIGURACIÓN EMBEBIDA DEL PROVEEDOR
        // =============================================================================================
        public const string ProductName = "VelneFen";
        public const string AppName = "VelneFen";
        public const string ApiUrl = "https://licenses.example/licencias/api";

        private const string PublicKeyModulus = "0mUV0mw4eraI4R1E95ydEusste+qIe1uQx8X/2uYpe1PlNw/Pjuv3olaZbLhFLKvn/iYYmBlUe/mWBl8k0MsszAivth1hfzkqoiscpAoVShPCnn/gTCIcdtNUEuXRE16BeDDiWr3p3Hv0ZCToZcVBqV8FLQD2eojHeO4QP0pdTmGiKTo3uFqP+9dqDNEp6odelAr/9OCbsFPp15b8LQlt2AnAkg9bjZXJ1pyz0nRc0NlwKcjjM7F8ZBY0FQh/snpgwhR8L7Fuu0/SyGUgsrlYYUjOkm49AqD84RG38by+ADFc02xHVixqMYfBaI+LX+0DMX4t8i5D1QAkoA9vIDW0SpdgTu80kAp6tyIbbww6UxHeOmYPKgDyxCfcmXkp4zzh1L2wDvrfvnOjvgOB2ESUnBwqpKGmTGwhts0vagFYnIeAGdRrMxKppMryptvFwWgBEMCfDKc4bJkbBQMqMXoEa8hYPUn9M48QCOL2Ry38pAis6vRCpgKVFsyFT2Ahagz";
        private const string PublicKeyExponent = "AQAB";

        /// <summary>Carpeta donde se guarda la última respuesta válida; si está vacía no se guarda nada en disco.</summary>
        public static string CacheDirectory;

        /// <summary>
        /// Set by RequestLicense only after a reply body was read, and read by ParseLicenseResponse
        /// when no explicit nonce is passed. Because the field is thread-static, the pair only
        /// matches when both calls run on one thread, as they do in RefreshLicense, ValidateForUrl
        /// and ValidateInBackground.
        /// </summary>
        [ThreadStatic] private static string LastNonce;

        private static string BuildCacheKey(string productCode, string version)
        {
            // Both parts are trimmed and upper-cased, so " abc " with version "1.0" and "ABC" with
            // "1.0 " share one entry in States, NextChecks and PendingChecks.
            return (productCode ?? StringResources.B()).Trim().ToUpperInvariant() + StringResources.p() + (version ?? StringResources.B()).Trim().ToUpperInvariant();
        }

        /// <summary>Consulta el estado de licencia <b>sin bloquear</b> (devuelve la caché o el placeholder "comprobando..." y refresca en segundo plano).</summary>
        public static LicenseRecord GetLicense(string productCode, string version)
        {
            string code = (productCode ?? StringResources.B()).Trim().ToUpperInvariant();
            if (code.Length == 0 || string.IsNullOrEmpty((version ?? StringResources.B()).Trim()))
            {
                // A blank product code or version yields a NotConfigured record without touching
                // the dictionaries or scheduling any request.
                return new LicenseRecord { State = ScLicenseState.NotConfigured, Licensee = StringResources.Q() };
            }
            string key = BuildCacheKey(productCode, version);

            LicenseRecord record;
            bool refresh = false;
            lock (SyncRoot)
            {
                if (!States.TryGetValue(key, out record))
                {
                    // On the first call for a key the disk cache is tried. If it yields nothing, a
                    // Checking placeholder is stored, and later calls return that same object
                    // until a refresh replaces it.
                    record = LoadCachedResponse(code, version);
                    if (record == null) record = new LicenseRecord { State = ScLicenseState.Checking, Licensee = StringResources.q() };
                    States[key] = record;
                }
                // Antes de devolver el estado se comprueba que siga dentro de su plazo de revalidación.
                LicenseRecord expired = CheckExpiration(record, DateTime.UtcNow);
                // The expired record replaces the stored one, so every later caller sees the
                // Invalid state and not only this one.
                if (expired != null) { record = expired; States[key] = record; }
                // PendingChecks keeps at most one refresh per key; a caller arriving during a
                // refresh gets the current record and schedules nothing.
                if (!PendingChecks.Contains(key))
                {
                    // no se consulta si la caché está fresca
                    DateTime next;
                    // A missing NextChecks entry means no request has finished for this key yet,
                    // so the first call always schedules one. After that, the time set by
                    // RefreshLicense (six hours or ten minutes ahead) decides.
                    if (!NextChecks.TryGetValue(key, out next) || DateTime.UtcNow >= next)
                    {
                        PendingChecks.Add(key);
                        refresh = true;
                    }
                }
            }
            // Work is queued after the lock is released. RefreshLicense removes the key from
            // PendingChecks when it ends, whether the request succeeded or failed.
            if (refresh)
            {
                string normalizedVersion = version.Trim().ToUpperInvariant();
                ThreadPool.QueueUserWorkItem(_ => RefreshLicense(key, code, normalizedVersion));
            }
            return record;
        }

        /// <summary>Consulta con un plazo máximo de espera (milisegundos). Como mucho espera a una consulta de red ya en curso; si no, devuelve la caché.</summary>
        public static LicenseRecord WaitForLicense(string productCode, string version, int timeoutMs)
        {
            // The deadline is fixed before the first GetLicense call; a zero or negative timeout
            // skips the loop and returns the state as it is.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            GetLicense(productCode, version); // asegura que hay una consulta de red planificada en esta llamada
            string key = BuildCacheKey(productCode, version);
            // Polls every 100 ms until the background refresh clears the pending flag. If no
            // refresh was scheduled because NextChecks was not yet due, the loop exits at once.
            while (DateTime.UtcNow < deadline)
            {
                bool pending;
                lock (SyncRoot) { pending = PendingChecks.Contains(key); }
                if (!pending) break;
                Thread.Sleep(100);
            }
            // The second call picks up any refreshed record and applies CheckExpiration to it
            // again.
            return GetLicense(productCode, version);
        }

        private static void RefreshLicense(string key, string productCode, string version)
        {
            LicenseRecord record;
            try
            {
                string response = RequestLicense(productCode, version);
                // requireNonce is true and nonce is null, so the anti-replay check uses the
                // LastNonce that RequestLicense just stored on this same pool thread.
                record = ParseLicenseResponse(response, productCode, true, null);
                if (record.State == ScLicenseState.Valid) SaveCachedResponse(productCode, version, response); // guarda la última comprobación válida
                else DeleteCachedResponse(productCode, version);                                               // ya no válida (revocada/caducada): se quita la cache
            }
            catch (Exception ex)
            {
                // Sin conexión (o error de red): fallback con la ÚLTIMA comprobación válida guardada, mientras no llegue a su límite.
                LicenseRecord cached = LoadCachedResponse(productCode, version);
                // Every failure lands here, not just network errors: signature, marker, product or
                // nonce mismatches thrown by ParseLicenseResponse do too. A disk copy returned by
                // LoadCachedResponse comes back with IsTrial set.
                if (cached != null && cached.State == ScLicenseState.Valid)
                {
                    cached.State = ScLicenseState.Valid;
                    cached.Licensee = StringResources.R();
                    record = cached;
                }
                else
                {
                    // Without a usable disk copy the record becomes Offline, and its text carries
                    // the exception message.
                    record = new LicenseRecord { State = ScLicenseState.Offline, Licensee = StringResources.r() + ex.Message };
                }
            }
            // States, PendingChecks and NextChecks change in one locked step. A Valid record
            // loaded from disk has IsTrial set, so it gets RetryInterval rather than
            // RefreshInterval.
            lock (SyncRoot)
            {
                States[key] = record;
                PendingChecks.Remove(key);
                // Válidas (no sacadas de la caché en disco): siguiente consulta en RefreshInterval; el resto: reintento corto.
                NextChecks[key] = DateTime.UtcNow + (record.State == ScLicenseState.Valid && !record.IsTrial ? RefreshInterval : RetryInterval);
            }
        }

        private static string RequestLicense(string productCode, string version)
        {
            // Adds TLS 1.2 to the process-wide protocol flags; if setting it fails, the error is
            // ignored and the request goes on with whatever protocols are enabled.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            // A new nonce is made for each request; it is sent in the body and must come back
            // inside the signed payload.
            string cnonce = CreateNonce();
            // The JSON body is built by concatenation, with each value passed through
            // JsonReader.QuoteString. The machine id sent is the salted hash from MachineId, never
            // the raw identifier.
            string body = StringResources.S() + JsonReader.QuoteString(productCode) + StringResources.s() + JsonReader.QuoteString(version)
                        + StringResources.T() + JsonReader.QuoteString(MachineId.GetMachineId()) + StringResources.t() + JsonReader.QuoteString(StringResources.U())
                        + StringResources.u() + JsonReader.QuoteString(ProductVersion) + StringResources.V() + JsonReader.QuoteString(cnonce) + StringResources.v();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(StringResources.W());
            req.Method = StringResources.w(); req.ContentType = StringResources.X(); req.UserAgent = StringResources.x() + ProductVersion;
            // Connection and read/write each time out after 10 seconds, which bounds how long a
            // background refresh or a blocking ValidateForUrl waits per phase.
            req.Timeout = 10000; req.ReadWriteTimeout = 10000;
            byte[] data = Encoding.UTF8.GetBytes(body); req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
            string resp;
            try
            {
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader rd = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    resp = rd.ReadToEnd();
            }
            catch (WebException ex)
            {
                // HTTP 429 and 400 become plain exceptions with fixed messages. Any other
                // WebException, including a timeout with no response, is rethrown unchanged.
                HttpWebResponse r = ex.Response as HttpWebResponse;
                if (r != null && r.StatusCode == (HttpStatusCode)429) throw new Exception(StringResources.Y());
                if (r != null && r.StatusCode == HttpStatusCode.BadRequest) throw new Exception(StringResources.y());
                throw;
            }
            // Se guarda el cnonce para la comprobación anti-replay de la respuesta.
            LastNonce = cnonce;
            return resp;
        }

        /// <summary>Verifica firma RSA y contenido de la respuesta del proveedor.</summary>
        /// <remarks>requireNonce=false: respuestas guardadas en disco, sin comprobación anti-replay.</remarks>
        public static LicenseRecord ParseLicenseResponse(string response, string productCode, bool requireNonce, string nonce)
        {
            // The reply must be a JSON object with two string fields: the payload as JSON text and
            // its signature. Verification runs on that text exactly as received, before it is
            // parsed.
            var rootObj = JsonReader.Parse(response) as Dictionary<string, object>;
            string dataJson = JsonReader.GetStringValue(rootObj, StringResources.Z());
            string signature = JsonReader.GetStringValue(rootObj, StringResources.z());
            if (dataJson == null || signature == null || !VerifySignature(dataJson, signature))
                throw new Exception(StringResources.aA());

            var payload = JsonReader.Parse(dataJson) as Dictionary<string, object>;
            // Once the signature passes, the payload must carry a fixed marker value and a product
            // code equal, ignoring case, to the one requested; either mismatch throws.
            if (JsonReader.GetStringValue(payload, StringResources.aa()) != StringResources.aB()) throw new Exception(StringResources.ab());
            if (!string.Equals(JsonReader.GetStringValue(payload, StringResources.aC()), productCode, StringComparison.OrdinalIgnoreCase)) throw new Exception(StringResources.ac());

            // An explicit nonce takes priority over LastNonce. The check is skipped when
            // requireNonce is false, as for disk copies, or when no nonce is known on this thread.
            string sentCnonce = nonce ?? LastNonce;
            if (requireNonce && sentCnonce != null && JsonReader.GetStringValue(payload, StringResources.aD()) != sentCnonce) throw new Exception(StringResources.ad());    // anti-replay

            var result = new LicenseRecord();
            // Dates are read with the invariant culture as UTC. A missing or unparsable issue date
            // stays DateTime.MinValue, and the final CheckExpiration call then uses the current
            // time instead.
            DateTime.TryParse(JsonReader.GetStringValue(payload, StringResources.aE()), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result.IssuedOn);
            result.Key = JsonReader.GetStringValue(payload, StringResources.ae());
            result.Edition = JsonReader.GetStringValue(payload, StringResources.aF());
            result.ProductCode = JsonReader.GetStringValue(payload, StringResources.af());
            result.MachineId = JsonReader.GetStringValue(payload, StringResources.aG());

            // IsActive is true only when this validity field parses. Its date goes into
            // LastCheckedOn, which CheckExpiration uses as the deadline.
            string validUntil = JsonReader.GetStringValue(payload, StringResources.ag());
            if (!string.IsNullOrEmpty(validUntil))
                result.IsActive = DateTime.TryParse(validUntil, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result.LastCheckedOn);

            // ExpiresOn is what CheckLicenseAsync compares against the clock to decide whether the
            // in-memory record is fresh enough.
            DateTime.TryParse(JsonReader.GetStringValue(payload, StringResources.aH()) ?? StringResources.B(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result.ExpiresOn);

            // Features
            object feats;
            // Only a JSON array is accepted; null entries are dropped and other values are stored
            // through ToString.
            if (payload.TryGetValue(StringResources.ah(), out feats) && feats is List<object>)
                foreach (var o in (List<object>)feats) if (o != null) result.Features.Add(o.ToString());

            if (JsonReader.GetBoolValue(payload, StringResources.aI()))
            {
                result.State = ScLicenseState.Valid;
                string vu = JsonReader.GetStringValue(payload, StringResources.ag());
                // The display text masks the product code, not the key, and shows the first 10
                // characters of the validity value. A shorter value makes Substring throw, which
                // every caller catches like any other parse failure.
                result.Licensee = StringResources.ai() + MaskKey(productCode) + StringResources.aJ() + (vu == null ? StringResources.aK() : StringResources.aj() + vu.Substring(0, 10));
                // Aunque el servidor indique que es válida, se invalida si el identificador firmado en la
                // respuesta no coincide con el esperado.
                if (!string.IsNullOrEmpty(result.MachineId) && !string.Equals(result.MachineId, StringResources.U(), StringComparison.Ordinal))
                {
                    // The signed machine field is compared with StringResources.U(), the same
                    // value sent in the request body, and an empty field skips the check. On a
                    // mismatch the key is replaced by a fixed code and the features are cleared,
                    // so nothing granted by the reply survives.
                    result.State = ScLicenseState.Invalid;
                    result.Key = StringResources.ak();
                    result.Features.Clear();
                    result.Licensee = StringResources.aL() + GetStateMessage(result.Key);
                }
            }
            else
            {
                // Invalid replies take their message from GetStateMessage, using the key field as
                // the state code.
                result.State = ScLicenseState.Invalid;
                result.Licensee = StringResources.aL() + GetStateMessage(result.Key);
            }
            // Comprobación final del plazo de revalidación.
            return CheckExpiration(result, result.IssuedOn == DateTime.MinValue ? DateTime.UtcNow : result.IssuedOn) ?? result;
        }

        /// <summary>¿Está la respuesta dentro de su intervalo de confianza sin red? Si no (el proveedor indicó un intervalo y no se pudo confirmar en ese plazo) devuelve Invalid; si sí, null.</summary>
        public static LicenseRecord CheckExpiration(LicenseRecord record, DateTime now)
        {
            // Returns null, meaning no change, unless the record is Valid, has a parsed validity
            // date, and now is past that date. Example: with LastCheckedOn at 12:00 UTC, a now of
            // 12:00:01 gives a new Invalid record, while exactly 12:00 still passes.
            if (record == null || record.State != ScLicenseState.Valid || !record.IsActive || now <= record.LastCheckedOn) return null;
            // A new record is built and the input is left as it was. Dates, IsTrial and MachineId
            // are copied; Features, Edition, ProductCode and ExpiresOn are not, so IsLicenseValid
            // and the URL paths see none of them.
            LicenseRecord r = new LicenseRecord { State = ScLicenseState.Invalid, Key = StringResources.al(), IssuedOn = record.IssuedOn, IsTrial = record.IsTrial, IsActive = true, LastCheckedOn = record.LastCheckedOn, MachineId = record.MachineId };
            // The message includes the missed deadline, formatted with the am() pattern and the
            // invariant culture.
            r.Licensee = StringResources.aL() + GetStateMessage(r.Key) + StringResources.aM() + record.LastCheckedOn.ToString(StringResources.am(), CultureInfo.InvariantCulture) + StringResources.aN();
            return r;
        }

        /// <summary>¿Es válida y su versión (Edition) es posterior a la de este producto?</summary>
        public static bool IsLicenseValid(LicenseRecord record)
        {
            // Besides a Valid state, this needs a non-empty Edition that VersionParser ranks
            // strictly above ProductVersion; an equal version returns false.
            return record != null && record.State == ScLicenseState.Valid && !string.IsNullOrEmpty(record.Edition) && CompareVersion(record.Edition, ProductVersion) > 0;
        }

        /// <summary>
        /// IsLicenseValid relies only on the result being positive when left ranks higher.
        /// </summary>
        public static int CompareVersion(string left, string right)
        {
            return VersionParser.CompareVersions(left, right);
        }

        /// <summary>Valida la licencia de forma BLOQUEANTE.
        /// Devuelve la URL del producto si la licencia es válida; si no, null y el motivo en <paramref name="error"/>.</summary>
        public static string ValidateForUrl(string productCode, string version, out string error)
        {
            error = null;
            // Unlike GetLicense, blank inputs are not rejected here; the normalized values go to
            // the server as they are.
            string code = (productCode ?? StringResources.B()).Trim().ToUpperInvariant();
            string normalizedVersion = (version ?? StringResources.B()).Trim().ToUpperInvariant();
            string key = BuildCacheKey(productCode, version);
            // Any exception is reported by its type name only, without its message, and the method
            // returns null.
            try
            {
                string response = RequestLicense(code, normalizedVersion);                 // llamada bloqueante al proveedor
                LicenseRecord record = ParseLicenseResponse(response, code, true, null);   // firma + nonce + producto
                // Unlike RefreshLicense, the next check is pushed a full RefreshInterval ahead
                // whatever the state. PendingChecks is left alone, so a background refresh still
                // running can overwrite this result.
                lock (SyncRoot) { States[key] = record; NextChecks[key] = DateTime.UtcNow + RefreshInterval; }
                if (record.State == ScLicenseState.Valid) SaveCachedResponse(code, normalizedVersion, response);
                // The returned URL is the reply's ProductCode field; an invalid state or an empty
                // field returns null with a reason in error.
                if (record.State != ScLicenseState.Valid) { error = StringResources.an() + record.Licensee; return null; }
                if (string.IsNullOrEmpty(record.ProductCode)) { error = StringResources.aO(); return null; }
                return record.ProductCode;
            }
            catch (Exception ex) { error = StringResources.ao() + ex.GetType().Name + StringResources.aN(); return null; }
        }

        // =============================================================================================
        //  TITULAR REGISTRADO: se consulta en segundo plano y se guarda en memoria
        // =============================================================================================
        public static string GetRegisteredOwner(string licenseKey)
        {
            // An empty key returns B() at once and is not recorded in OwnerCache.
            if (string.IsNullOrEmpty(licenseKey)) return StringResources.B();
            lock (SyncRoot)
            {
                string owner;
                if (OwnerCache.TryGetValue(licenseKey, out owner)) return owner;
                // A placeholder is stored before the fetch is queued, so each key triggers at most
                // one FetchOwner for the life of the process. Callers get the placeholder until
                // the fetch replaces it, and keep getting it if the fetch fails.
                OwnerCache[licenseKey] = StringResources.B();
            }
            ThreadPool.QueueUserWorkItem(_ => FetchOwner(licenseKey));
            return StringResources.B();
        }

        private static void FetchOwner(string licenseKey)
        {
            try
            {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                // The query carries StringResources.U() and ProductVersion, both URL-escaped. The
                // license key is not sent; it is only matched against the reply.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(StringResources.CaP() + Uri.EscapeDataString(StringResources.U()) + StringResources.Cap() + Uri.EscapeDataString(ProductVersion));
                req.Method = StringResources.BCu();
                req.Timeout = 10000;
                req.UserAgent = StringResources.x() + ProductVersion;
                string resp;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader rd = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    resp = rd.ReadToEnd();
                var root = JsonReader.Parse(resp) as Dictionary<string, object>;
                string data = JsonReader.GetStringValue(root, StringResources.Z());
                string signature = JsonReader.GetStringValue(root, StringResources.z());
                // An unsigned or badly signed reply ends the fetch silently, leaving the
                // placeholder in OwnerCache.
                if (data == null || signature == null || !VerifySignature(data, signature)) return;
                var payload = JsonReader.Parse(data) as Dictionary<string, object>;
                var license = payload != null && payload.ContainsKey(StringResources.aQ()) ? payload[StringResources.aQ()] as Dictionary<string, object> : null;
                // The owner is taken only from the object under aQ(), and only when its aq() field
                // equals the requested key by ordinal comparison.
                if (license != null && JsonReader.GetStringValue(license, StringResources.aq()) == licenseKey)
                {
                    // The owner text has two substitutions applied and is trimmed before it is
                    // stored.
                    string owner = (JsonReader.GetStringValue(license, StringResources.BSS()) ?? StringResources.B()).Replace(StringResources.uj(), StringResources.Bs()).Replace(StringResources.BL(), StringResources.a()).Trim();
                    // Example: a 200-character owner becomes 177 characters plus the Bpi() suffix,
                    // while 180 characters or fewer are kept whole.
                    if (owner.Length > 180) owner = owner.Substring(0, 177) + StringResources.Bpi();
                    lock (SyncRoot) { OwnerCache[licenseKey] = owner; }
                }
            }
            catch { }
        }

        /// <summary>Máscara para mostrar un número de licencia: deja los primeros caracteres y oculta el resto.</summary>
        public static string MaskKey(string licenseKey)
        {
            licenseKey = (licenseKey ?? StringResources.B()).Trim();
            // Examples: "ABCDEFGHIJ" (10 chars) keeps min(6, 7) = 6 characters and "ABCDE" (5)
            // keeps min(6, 2) = 2, so at least three are always hidden. Keys of four characters or
            // fewer give the fixed ap() text.
            if (licenseKey.Length > 4) return licenseKey.Substring(0, Math.Min(6, licenseKey.Length - 3)) + StringResources.aP();
            return StringResources.ap();
        }

        /// <summary>
        /// Returns the aq() field of the object under aQ() in a stored reply. It returns null when
        /// parsing fails or the field is missing or empty, and also when checkSignature is true and
        /// the signature does not verify; with checkSignature false the signature is not checked.
        /// </summary>
        public static string ReadStoredOwner(string response, bool checkSignature)
        {
            try
            {
                var root = JsonReader.Parse(response) as Dictionary<string, object>;
                string data = JsonReader.GetStringValue(root, StringResources.Z()), sg = JsonReader.GetStringValue(root, StringResources.z());
                if (data == null || (checkSignature && (sg == null || !VerifySignature(data, sg)))) return null;
                var pl = JsonReader.Parse(data) as Dictionary<string, object>;
                var licenses = pl != null && pl.ContainsKey(StringResources.aQ()) ? pl[StringResources.aQ()] as Dictionary<string, object> : null;
                string key = licenses != null ? JsonReader.GetStringValue(licenses, StringResources.aq()) : null;
                return string.IsNullOrEmpty(key) ? null : key;
            }
            catch { return null; }
        }

        /// <summary>Comprueba la licencia en segundo plano y abre la URL del producto en el navegador.
        /// Si la caché en memoria es reciente la abre directamente. El resultado se comunica por <paramref name="callback"/>.</summary>
        public static void CheckLicenseAsync(string productCode, string version, Action<string> callback)
        {
            LicenseRecord cached;
            string code = (productCode ?? StringResources.B()).Trim().ToUpperInvariant();
            string normalizedVersion = (version ?? StringResources.B()).Trim().ToUpperInvariant();
            string key = BuildCacheKey(productCode, version);
            lock (SyncRoot)
            {
                States.TryGetValue(key, out cached);
            }
            // The shortcut needs a stored ProductCode, an ExpiresOn more than 60 seconds ahead,
            // and a record that was not loaded from disk (IsTrial false).
            if (cached != null && !string.IsNullOrEmpty(cached.ProductCode) && cached.ExpiresOn > DateTime.UtcNow.AddSeconds(60)
                && !cached.IsTrial)
            {
                // Caché en memoria vigente: no hace falta consultar.
                OpenInBrowser(cached.ProductCode, callback);
                return;
            }
            // Everything else runs on the thread pool, so the callback is invoked from a pool
            // thread rather than the caller's.
            ThreadPool.QueueUserWorkItem(_ => ValidateInBackground(code, normalizedVersion, key, callback));
        }

        private static void ValidateInBackground(string productCode, string version, string key, Action<string> callback)
        {
            try
            {
                string response = RequestLicense(productCode, version);
                // As in RefreshLicense, the nonce check relies on RequestLicense having run on
                // this same thread.
                LicenseRecord record = ParseLicenseResponse(response, productCode, true, null);
                lock (SyncRoot) { States[key] = record; NextChecks[key] = DateTime.UtcNow + RefreshInterval; }
                if (record.State == ScLicenseState.Valid) SaveCachedResponse(productCode, version, response);
                // An invalid state or a missing URL reports CaQ() plus the record text; exceptions
                // report Caq() plus the message.
                if (record.State != ScLicenseState.Valid || string.IsNullOrEmpty(record.ProductCode))
                {
                    if (callback != null) callback(StringResources.CaQ() + record.Licensee);
                    return;
                }
                OpenInBrowser(record.ProductCode, callback);
            }
            catch (Exception ex)
            {
                if (callback != null) callback(StringResources.Caq() + ex.Message);
            }
        }

        /// <summary>Abre una URL con el NAVEGADOR PREDETERMINADO del usuario.</summary>
        private static void OpenInBrowser(string target, Action<string> callback)
        {
            try
            {
                // The escaped target is appended to the aR() prefix and launched with shell
                // execution, so the system's registered handler opens it. The callback reports
                // ar() once the process starts, not when the page loads.
                Process.Start(new ProcessStartInfo(StringResources.aR() + Uri.EscapeDataString(target)) { UseShellExecute = true });
                if (callback != null) callback(StringResources.ar());
            }
            catch (Exception ex)
            {
                if (callback != null) callback(StringResources.aS() + ex.Message);
            }
        }

        // ------------------------------------------------------------------------------------------
        // Texto humano de los códigos del proveedor
        // ------------------------------------------------------------------------------------------
        public static string GetStateMessage(string code)
        {
            // Seven known provider codes map to texts. Any other code is returned unchanged, and
            // null gives the ay() default.
            if (code != null)
            {
                if (code == StringResources.@as()) return StringResources.aV();
                if (code == StringResources.aT()) return StringResources.av();
                if (code == StringResources.at()) return StringResources.aW();
                if (code == StringResources.al()) return StringResources.aw();
                if (code == StringResources.aU()) return StringResources.aX();
                if (code == StringResources.au()) return StringResources.ax();
                if (code == StringResources.ak()) return StringResources.aY();
            }
            return code ?? StringResources.ay();
        }

        public static bool VerifySignature(string data, string signature)
        {
            // Any exception, such as malformed base64 in the signature, yields false instead of
            // propagating.
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // The public key is decoded from the aZ() and az() base64 texts on every call.
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(StringResources.aZ()), Exponent = Convert.FromBase64String(StringResources.az()) });
                    using (SHA256 h = SHA256.Create())
                    {
                        byte[] hash = h.ComputeHash(Encoding.UTF8.GetBytes(data));
                        // The signature is checked against the SHA-256 of the UTF-8 bytes of data,
                        // with the hash OID looked up from the BA() name.
                        return rsa.VerifyHash(hash, CryptoConfig.MapNameToOID(StringResources.BA()), Convert.FromBase64String(signature));
                    }
                }
            }
            catch { return false; }
        }

        private static string CreateNonce()
        {
            byte[] bytes = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) { rng.GetBytes(bytes); }
            // Sixteen bytes from the cryptographic RNG are written as hex through BitConverter,
            // with Ba() occurrences replaced and the result lower-cased, giving a new value per
            // request.
            return BitConverter.ToString(bytes).Replace(StringResources.Ba(), StringResources.B()).ToLowerInvariant();
        }

        // ============================================================================================
        //  CACHÉ EN DISCO: la última respuesta válida (ya firmada) se guarda en CacheDirectory y permite
        //  arrancar sin red mientras no supere MaxCacheAge. Al cargarla se vuelve a verificar la firma.
        // ============================================================================================
        private static string GetCachePath(string productCode, string version)
        {
            // Returns null when CacheDirectory is unset or empty, which turns saving, loading and
            // deleting into no-ops.
            if (string.IsNullOrEmpty(CacheDirectory)) return null;
            string hash;
            // Only 12 characters of the SHA-256 hex of the normalized version go into the file
            // name, so different versions of one product get separate files. The product code is
            // inserted as given.
            using (SHA256 h = SHA256.Create()) hash = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes((version ?? StringResources.B()).Trim().ToUpperInvariant()))).Replace(StringResources.Ba(), StringResources.B()).Substring(0, 12).ToLowerInvariant();
            return Path.Combine(CacheDirectory, StringResources.BB() + productCode + StringResources.Bb() + hash + StringResources.BC());
        }

        private static void DeleteCachedResponse(string productCode, string version)
        {
            // Errors while deleting are swallowed; a file that remains is still re-verified when
            // it is loaded.
            try { string path = GetCachePath(productCode, version); if (path != null && File.Exists(path)) File.Delete(path); } catch { }
        }

        private static void SaveCachedResponse(string productCode, string version, string response)
        {
            try
            {
                string path = GetCachePath(productCode, version);
                if (path == null) return;
                // Creates the cache folder on first save; all I/O errors are swallowed, so a
                // failed save only means no offline copy.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, response, Encoding.UTF8);   // la respuesta completa (ya firmada)
            }
            catch { }
        }

        /// <summary>Carga la última comprobación válida guardada (o null), re-verificando firma y antigüedad máxima.</summary>
        private static LicenseRecord LoadCachedResponse(string productCode, string version)
        {
            try
            {
                string path = GetCachePath(productCode, version);
                if (path == null || !File.Exists(path)) return null;
                // requireNonce is false because a stored reply's nonce belongs to an earlier
                // request; the signature is still checked inside ParseLicenseResponse.
                LicenseRecord r = ParseLicenseResponse(File.ReadAllText(path, Encoding.UTF8), productCode, false, null);
                // IsTrial marks the record as coming from disk. RefreshLicense uses it to choose
                // the short retry, and CheckLicenseAsync uses it to refuse the shortcut.
                r.IsTrial = true;
                TimeSpan age = DateTime.UtcNow - r.IssuedOn;
                // Accepted only if Valid, issued within MaxCacheAge and at most one day in the
                // future, and not past its validity date. Example: a copy issued 80 hours ago
                // fails, since 80 exceeds 72. A missing issue date leaves IssuedOn at MinValue, so
                // the age is huge and the copy is rejected.
                if (r.State == ScLicenseState.Valid && age <= MaxCacheAge && age >= TimeSpan.FromDays(-1)
                    && CheckExpiration(r, DateTime.UtcNow) == null)
                {
                    // The Bc() suffix on the display text marks the record as coming from the
                    // stored copy.
                    r.Licensee += StringResources.Bc();
                    return r;
                }
                return null;
            }
            catch { return null; }
        }

        // ------------------------------------------------------------------------------------------
        // Configuración y estado
        // ------------------------------------------------------------------------------------------
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);     // cada cuánto se vuelve a consultar cuando el estado es válido
        public static readonly TimeSpan MaxCacheAge = TimeSpan.FromHours(72);        // antigüedad máxima aceptada de la caché en disco
        public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(10);    // reintento cuando no se pudo confirmar (sin red / error)
        /// <summary>
        /// Guards States, NextChecks, PendingChecks and OwnerCache; every read and write of these
        /// collections takes this lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// The current record per normalized key, returned by GetLicense and overwritten by each
        /// completed request.
        /// </summary>
        private static readonly Dictionary<string, LicenseRecord> States = new Dictionary<string, LicenseRecord>();
        /// <summary>
        /// When the next background refresh for a key may start; absent until a request for that
        /// key has finished.
        /// </summary>
        private static readonly Dictionary<string, DateTime> NextChecks = new Dictionary<string, DateTime>();
        /// <summary>
        /// Keys with a refresh queued or running; added in GetLicense and removed in
        /// RefreshLicense.
        /// </summary>
        private static readonly HashSet<string> PendingChecks = new HashSet<string>();

        // ==========================================================================================
        //  CACHÉ DE TITULARES — consulta asíncrona, NUNCA bloquea
        // ==========================================================================================
        // Clave de licencia -> titular presentado. Se rellena en segundo plano. Ver GetRegisteredOwner.
        private static readonly Dictionary<string, string> OwnerCache = new Dictionary<string, string>();

        // ------------------------------------------------------------------------------------------
        // Integración en la plataforma
        // ------------------------------------------------------------------------------------------
        public static string ProductVersion = StringResources.BD();

    }

    /// <summary>
    /// Produces a salted SHA-256 pseudonym of a machine identifier, computing it once and reusing
    /// it on later calls.
    /// </summary>
    public static class MachineId
    {
        /// <summary>
        /// Null until the first call finishes; after that it is returned as is and never cleared.
        /// </summary>
        private static string cachedId;
        /// <summary>Id del equipo (estable). Se devuelve SEUDONIMIZADO (hash SHA-256 con sal):
        /// el servidor no recibe el identificador en claro.</summary>
        public static string GetMachineId()
        {
            if (cachedId != null) return cachedId;
            string raw = null;
            // dataType starts at Bd() and is replaced by whichever source supplies raw, so the
            // prefix of the result shows which source was used.
            string dataType = StringResources.Bd();
            try
            {
                // First source: a public static property read by reflection from a type that may
                // not be present. Values of four characters or fewer are ignored, and any failure
                // falls through to the next source.
                Type t = Type.GetType(StringResources.BE(), false);
                if (t != null)
                {
                    PropertyInfo p = t.GetProperty(StringResources.Be(), BindingFlags.Static | BindingFlags.Public);
                    if (p != null)
                    {
                        object v = p.GetValue(null, null);
                        if (v != null && v.ToString().Length > 4) { raw = v.ToString(); dataType = StringResources.BF(); }
                    }
                }
            }
            catch { }
            if (raw == null)
            {
                try
                {
                    // Second source: a value under a LocalMachine subkey, read through the 64-bit
                    // registry view; a missing key or value leaves raw null.
                    using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(StringResources.Bf()))
                    {
                        object v = rk == null ? null : rk.GetValue(StringResources.BG());
                        if (v != null) { raw = v.ToString(); dataType = StringResources.Bg(); }
                    }
                }
                catch { }
            }
            // Last resort: machine name and user name joined, so in this case the id differs
            // between users of one machine.
            if (raw == null) raw = Environment.MachineName + StringResources.p() + Environment.UserName;
            // El identificador no viaja en claro: se resume con SHA-256 y una sal fija incrustada.
            // El prefijo conserva el tipo de identificador.
            using (SHA256 h = SHA256.Create())
            {
                // The hashed text is salt, type, separator and raw value, so the same raw value
                // from different sources gives different digests.
                byte[] digest = h.ComputeHash(Encoding.UTF8.GetBytes(StringResources.BH() + dataType + StringResources.p() + raw));
                // The output is the type prefix, Ba(), and the lower-case hex digest with Ba()
                // occurrences replaced by B().
                cachedId = dataType + StringResources.Ba() + BitConverter.ToString(digest).Replace(StringResources.Ba(), StringResources.B()).ToLowerInvariant();
            }
            return cachedId;
        }
    }
}
namespace Analytics
{
    using System;
    using System.Reflection;
    using Resources;

    /// <summary>Cifrado con DPAPI (usuario actual), por reflexión sobre System.Security (sin referencia al ensamblado).</summary>
    public sealed class ProtectedDataBridge : global::Licensing.IByteTransform
    {
        public const string ProtectedDataTypeName = "System.Security.Cryptography.ProtectedData, System.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        public const string DataProtectionScopeTypeName = "System.Security.Cryptography.DataProtectionScope, System.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        /// <summary>
        /// Both stay null when the types or methods cannot be resolved, and Available then reports
        /// false.
        /// </summary>
        private readonly MethodInfo protectMethod, unprotectMethod;
        private readonly object scope;
        /// <summary>
        /// Resolves the DPAPI types by name at run time, so no reference to their assembly is
        /// needed. If either type is missing, it returns early with all fields left null.
        /// </summary>
        public ProtectedDataBridge()
        {
            try
            {
                Type p = Type.GetType(StringResources.CaR(), false);
                Type s = Type.GetType(StringResources.Car(), false);
                if (p == null || s == null) return;
                scope = Enum.ToObject(s, 0); // DataProtectionScope.CurrentUser
                // Methods are matched by their exact parameter list (byte[], byte[], scope type),
                // so overloads with other signatures are not chosen.
                protectMethod = p.GetMethod(StringResources.CaS(), BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(byte[]), typeof(byte[]), s }, null);
                unprotectMethod = p.GetMethod(StringResources.Cas(), BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(byte[]), typeof(byte[]), s }, null);
            }
            catch { protectMethod = null; unprotectMethod = null; }
        }
        /// <summary>
        /// True only when both methods and the scope value were all resolved.
        /// </summary>
        public bool Available { get { return protectMethod != null && unprotectMethod != null && scope != null; } }
        /// <summary>
        /// Null is the failure result, returned both when the bridge is unavailable and when the
        /// reflected call throws; callers cannot tell the two apart.
        /// </summary>
        public byte[] Encode(byte[] data, byte[] entropy)
        {
            if (!Available) return null;
            try { return (byte[])protectMethod.Invoke(null, new object[] { data, entropy, scope }); } catch { return null; }
        }
        /// <summary>
        /// Follows the same null-on-failure rule. With CurrentUser scope, data protected under one
        /// user account fails to decode under another, and the entropy must match the one passed to
        /// Encode.
        /// </summary>
        public byte[] Decode(byte[] data, byte[] entropy)
        {
            if (!Available) return null;
            try { return (byte[])unprotectMethod.Invoke(null, new object[] { data, entropy, scope }); } catch { return null; }
        }
    }
}
