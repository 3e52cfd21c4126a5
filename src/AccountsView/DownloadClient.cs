/*
 * Downloads text and package files over HTTP for the Runtime.IDownloader contract, and reads the
 * active licence identity. Fetch builds a query URL from an escaped product, key and version and
 * returns the response body as UTF-8 text. Extract takes an identity and key from
 * Licensing2.LicenseManager and passes them on to Licensing.LicenseManager.ValidateForUrl.
 * DownloadWithProgress streams one package to a file in chunks, reporting progress, checking for
 * cancellation and enforcing a size cap. Both network methods call EnableTls12 before creating
 * their request, and only Fetch uses the TimeoutMilliseconds field.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

using Resources;

#region Namespace
namespace AccountsView
{
    public sealed class DownloadClient : Runtime.IDownloader
    {
        /// <summary>
        /// Sets both Timeout and ReadWriteTimeout in Fetch only; DownloadWithProgress uses a fixed
        /// 30000 instead, so changing this field does not affect package downloads.
        /// </summary>
        public int TimeoutMilliseconds = 10000;
        
        public DownloadClient()
        {
        }

        /// <summary>
        /// ORs TLS 1.2 into the process-wide SecurityProtocol so protocols that are already enabled
        /// stay on, and repeating the call changes nothing. If the setter throws, the error is
        /// swallowed and the request goes ahead with the current protocol set.
        /// </summary>
        private static void EnableTls12()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch
            {
                // ignore
            }
        }

        // ============================================================
        //  Сервер
        // ============================================================

        public string Fetch(string product, string key, string version)
        {
            EnableTls12();
            // Each value goes through Uri.EscapeDataString, so characters such as '&', '=' or
            // spaces cannot break the query. For example, a version of "1.2 beta" is sent as
            // "1.2%20beta".
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                StringResources.CaP() + Uri.EscapeDataString(product) +
                StringResources.Che() + Uri.EscapeDataString(key) +
                StringResources.ChF() + Uri.EscapeDataString(version));
            request.Method = StringResources.BCu();
            request.Timeout = TimeoutMilliseconds;
            request.ReadWriteTimeout = TimeoutMilliseconds;
            // Unlike the URL, the user agent uses product and version unescaped.
            request.UserAgent = product + StringResources.bi() + version;
            // Any exception from GetResponse, such as a timeout or a WebException for an error
            // status, reaches the caller because Fetch catches nothing.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Clears error first so the caller never sees a stale value. When either the identity or
        /// the key is null or empty, it returns null with an error from StringResources. Otherwise
        /// both the result and the error come straight from ValidateForUrl.
        /// </summary>
        public string Extract(out string error)
        {
            error = null;
            string identity, key, extra;
            Licensing2.LicenseManager.GetActiveIdentity(out identity, out key, out extra);
            if (string.IsNullOrEmpty(identity) || string.IsNullOrEmpty(key))
            {
                error = StringResources.Chf();
                return null;
            }
            return Licensing.LicenseManager.ValidateForUrl(identity, key, out error);
        }

        // ============================================================
        //  Скачивание пакета
        // ============================================================

        public void DownloadWithProgress(string packageId, string targetPath, Action<long, long> progress, Func<bool> isCancelled)
        {
            EnableTls12();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StringResources.aR() + Uri.EscapeDataString(packageId));
            request.Method = StringResources.BCu();
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = StringResources.wy();
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream source = response.GetResponseStream())
            using (FileStream target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // ContentLength is -1 when the server sends no length, so the progress callback
                // can receive a total of -1.
                long total = response.ContentLength;
                long received = 0;
                byte[] buffer = new byte[64 * 1024];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked only between chunks. Throwing here closes the
                    // streams and leaves the partly written file at targetPath.
                    if (isCancelled != null && isCancelled()) throw new OperationCanceledException();
                    target.Write(buffer, 0, read);
                    received += read;
                    if (progress != null) progress(received, total);
                    // The cap is 200 × 1024 × 1024 = 209,715,200 bytes. The check runs after each
                    // write, so the file can exceed the cap by up to one 65,536-byte chunk before
                    // the exception.
                    if (received > 200L * 1024 * 1024)
                        throw new InvalidDataException(StringResources.ChG());
                }
            }
        }
    }
}
#endregion
