using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using App.Guard;
using Resources;

namespace Runtime
{
    /// <summary>
    /// Holds the copier's audit journal (the daily files TradeMirror writes into
    /// MarketDataCache.Dir), loaded on the thread pool; readers take Last without waiting.
    /// </summary>
    internal static class LogEntryCache
    {
        internal static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(10);
        private static long _seq;
        private static int busy;
        private static DateTime issued = DateTime.MinValue;
        internal static volatile List<TradeRecord> Last;
        internal static volatile string Range = StringResources.B();
        internal static long Seq { get { return Interlocked.Read(ref _seq); } }
        internal static bool Busy { get { return busy != 0; } }

        /// <summary>
        /// Starts one background load unless one is running or, without force, the last one
        /// started less than RefreshInterval ago.
        /// </summary>
        internal static bool TryRefresh(bool force)
        {
            if (!force && DateTime.UtcNow - issued < RefreshInterval) return false;
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return false;
            issued = DateTime.UtcNow;
            Interlocked.Increment(ref _seq);
            ThreadPool.QueueUserWorkItem(state => Load());
            return true;
        }

        private static void Load()
        {
            try
            {
                var rows = new List<TradeRecord>();
                string dir = MarketDataCache.Dir;
                string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, StringResources.Bcq() + "*" + StringResources.aVC()) : new string[0];
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                    foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        TradeRecord row = TradeLogParser.ParseLine(line);
                        if (row != null) rows.Add(row);
                    }
                Range = files.Length == 0 ? StringResources.B() : Path.GetFileName(files[0]) + " - " + Path.GetFileName(files[files.Length - 1]) + " (" + rows.Count + ")";
                Last = rows;
            }
            catch { }
            finally { Interlocked.Exchange(ref busy, 0); Interlocked.Increment(ref _seq); }
        }
    }
}
