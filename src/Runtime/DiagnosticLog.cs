/*
 * Records one diagnostic entry at a time. While logging is enabled, WriteLogEntry first passes
 * five of its fields to the optional LogSink delegate. It then builds a single line from a
 * timestamp, the managed thread id and every field, and adds it to the bounded in-memory
 * RecentEntries list. Unless file output is off or capped, it also appends the line to a file in
 * LogDirectory whose name carries the current formatted time. Exceptions from the sink and from
 * formatting or file I/O are swallowed, so a failed log write never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Resources;

namespace Runtime
{
    public static class DiagnosticLog
    {
        /// <summary>
        /// Counts successful file appends. Once it passes 200000, lines still go to RecentEntries
        /// but file writing stops. It is read and written only under syncRoot.
        /// </summary>
        private static int writeCount;
        /// <summary>
        /// The sink receives area, source, operation, subject and message; context, state and
        /// number are not passed to it.
        /// </summary>
        public static volatile Action<string, string, string, string, string> LogSink;
        /// <summary>
        /// A null or empty value turns off file output only; the sink and RecentEntries are still
        /// fed.
        /// </summary>
        public static string LogDirectory = StringResources.B();
        public static bool IsEnabled = true;
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Entries are added and trimmed under syncRoot. Once the count exceeds 2000, the oldest
        /// 1000 are dropped: for example, at 2001 entries it shrinks to 1001.
        /// </summary>
        public static readonly List<string> RecentEntries = new List<string>();

        public static void WriteLogEntry(string area, string source, string operation, string context, string state, string subject, long number, string message)
        {
            // When disabled, the method returns before the sink call, the buffer and the file.
            if (!IsEnabled) return;
            // Copies the volatile field into a local so that a concurrent change to null between
            // the check and the call cannot cause a null invocation.
            Action<string, string, string, string, string> sink = LogSink;
            if (sink != null)
            {
                try { sink(area, source, operation, subject, message); }
                catch { }
            }
            try
            {
                // Null fields are replaced by a resource string. The message has both the BL
                // sequence and the uj sequence replaced by the Bs sequence. BL is also the
                // terminator appended on write, so a message cannot break one entry across lines.
                string line = string.Concat(new string[]
                {
                    DateTime.Now.ToString(StringResources.yf(), CultureInfo.InvariantCulture),
                    StringResources.BMo(),
                    Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture),
                    StringResources.uK(),
                    area ?? StringResources.B(),
                    StringResources.BMP(),
                    source ?? StringResources.B(),
                    StringResources.BMp(),
                    operation ?? StringResources.B(),
                    StringResources.BMQ(),
                    context ?? StringResources.B(),
                    StringResources.BMq(),
                    state ?? StringResources.B(),
                    StringResources.BMR(),
                    subject ?? StringResources.B(),
                    StringResources.BMr(),
                    number.ToString(CultureInfo.InvariantCulture),
                    StringResources.uK(),
                    (message ?? StringResources.B()).Replace(StringResources.uj(), StringResources.Bs()).Replace(StringResources.BL(), StringResources.Bs())
                });
                lock (syncRoot)
                {
                    RecentEntries.Add(line);
                    if (RecentEntries.Count > 2000) RecentEntries.RemoveRange(0, 1000);
                    // This return sits inside the lock, after the line has already been buffered,
                    // so a disabled or capped file still keeps the in-memory history.
                    if (string.IsNullOrEmpty(LogDirectory) || writeCount > 200000) return;
                    Directory.CreateDirectory(LogDirectory);
                    // The file name is prefix, formatted current time and suffix, so a new file
                    // starts whenever the formatted time changes. UTF8Encoding(false) writes no
                    // byte-order mark.
                    File.AppendAllText(
                        Path.Combine(LogDirectory, StringResources.BMS() + DateTime.Now.ToString(StringResources.mW(), CultureInfo.InvariantCulture) + StringResources.uJ()),
                        line + StringResources.BL(),
                        new UTF8Encoding(false));
                    // Incremented only after the append succeeds; an I/O failure jumps to the
                    // outer catch and is not counted.
                    writeCount++;
                }
            }
            catch { }
        }
    }
}
