using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Resources;

namespace Runtime
{
    /// <summary>
    /// The user's choice about sharing usage data, kept in a file under the platform's user-data
    /// folder. OptOutCached is -1 until the file was read, 0 while sharing is on, 1 once the user
    /// opted out.
    /// </summary>
    internal static class TelemetryConsent
    {
        private static readonly object Sync = new object();
        private static int optOut = -1;

        internal static int OptOutCached { get { lock (Sync) return optOut; } }

        internal static string FilePath
        {
            get { return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, StringResources.afg(), "telemetry.txt"); }
        }

        /// <summary>Reads the stored choice in the background; a missing or unreadable file counts as sharing on.</summary>
        internal static void Load()
        {
            ThreadPool.QueueUserWorkItem(delegate { LoadNow(); });
        }

        internal static void LoadNow()
        {
            int value = 0;
            try
            {
                string path = FilePath;
                int stored;
                if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out stored) && stored > 0) value = 1;
            }
            catch { }
            lock (Sync) optOut = value;
        }

        /// <summary>Stores the choice in the background, then calls done (also after a failed write).</summary>
        internal static void SetOptOut(bool optOut, Action done)
        {
            lock (Sync) TelemetryConsent.optOut = optOut ? 1 : 0;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, optOut ? "1" : "0");
                }
                catch { }
                if (done != null) done();
            });
        }
    }
}
