/*
 * Keeps an in-memory list of the latest 3000 trace records. When Enabled is true and a storage
 * directory is known, it also appends each record as a pipe-separated line to a file for each
 * local day. Every field passes through Sanitize first, so the memory copy and the file line both
 * have line breaks flattened and the active token masked. One lock serialises the numbering, the
 * list and all file access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using VelneFenLib;

namespace App.Protection {
/// <summary>
/// Immutable trace entry; null fields are stored as empty strings.
/// </summary>
public sealed class LogRecord {
    public readonly long Sequence;
    public readonly DateTime Timestamp;
    public readonly string Category, Message, Detail, Extra;
    public LogRecord(long sequence, DateTime timestamp, string category, string message, string detail, string extra) {
        Sequence = sequence;
        Timestamp = timestamp;
        Category = category ?? ""; Message = message ?? ""; Detail = detail ?? ""; Extra = extra ?? "";
    }

    /// <summary>
    /// Shows the time only, with the category padded to 8 characters.
    /// </summary>
    public override string ToString() {
        return Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " +
               Category.PadRight(8) + " " + Message + " | " + Detail + " | " + Extra;
    }
}

public static class TraceLog {
    public const int MaxRecords = 3000;
    private static readonly object Sync = new object();
    private static readonly LinkedList<LogRecord> Records = new LinkedList<LogRecord>();
    /// <summary>
    /// Starts at 0, so the first record gets sequence 1.
    /// </summary>
    private static long sequence; // guarded by Sync
    public static bool Enabled = true;

    public static long Seq { get { lock (Sync) return sequence; } }

    // Shared persistence root under the suite directory.
    public static string Dir {
        // Empty when no default directory is configured, and an empty Dir disables file output
        // through PathFor.
        get {
            string di = SuiteStorage.DefaultDirectory;
            return String.IsNullOrEmpty(di) ? String.Empty : Path.Combine(SuiteStorage.SuiteDir, "data");
        }
    }

    public static string PathFor(DateTime day) {
        string dir = Dir;
        // One file per local day, named from the day as yyyyMMdd.
        return dir.Length == 0 ? string.Empty
                              : Path.Combine(dir, "Diagnostics_" +
                                  day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".txt");
    }

    // Single-line field, then redact the currently shared integration token,
    // read freshly on every call.
    public static string Sanitize(string text) {
        // CRLF is replaced first, so it becomes one space rather than two.
        string result = (text ?? "")
            .Replace("\r\n", " ").Replace("\r", " ")
            .Replace("\n", " ");
        try {
            string session, token;
            // Tokens shorter than four characters are not masked.
            if (SuiteStorage.TryGetActiveSession(out session, out token) && token.Length >= 4)
                result = result.Replace(token, "[TOKEN]");
        } catch { /* redaction is best-effort */ }
        return result;
    }

    /// <summary>
    /// Never throws. The record is kept in memory even when Enabled is false; only the file append
    /// is skipped.
    /// </summary>
    public static void Write(string category, string message, string detail, string extra) {
        try {
            DateTime now = DateTime.Now;
            LogRecord record;
            lock (Sync) {
                record = new LogRecord(++sequence, now, category, Sanitize(message), Sanitize(detail), Sanitize(extra));
                Records.AddLast(record);
                while (Records.Count > MaxRecords) Records.RemoveFirst();
            }
            if (!Enabled) return;
            String path = PathFor(now);
            if (path.Length == 0) return;
            // Appends under the same lock, so concurrent writers cannot interleave lines and
            // ReadLastLines cannot read during an append.
            lock (Sync) {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path,
                    now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "|" +
                    record.Category + "|" + record.Message + "|" + record.Detail + "|" + record.Extra + Environment.NewLine,
                    new UTF8Encoding(false));
            }
        } catch { }
    }

    // Newest-first filter, up to maxCount entries.
    public static List<LogRecord> GetRecent(string category, int maxCount) {
        var result = new List<LogRecord>();
        lock (Sync) {
            // Walks from the newest record and stops after maxCount matches; a null or empty
            // category matches all, and a maxCount of zero or less returns nothing.
            for (var node = Records.Last; node != null && result.Count < maxCount; node = node.Previous)
                if (string.IsNullOrEmpty(category) || node.Value.Category == category) result.Add(node.Value);
        }
        // Reversed so the caller gets the matches oldest first.
        result.Reverse();
        return result;
    }

    // Most recent today's lines (any module) from the persistent file.
    public static List<string> ReadLastLines(int count) {
        var result = new List<string>();
        try {
            string path = PathFor(DateTime.Now);
            if (path.Length == 0 || !File.Exists(path)) return result;
            string[] lines;
            lock (Sync) lines = File.ReadAllLines(path, Encoding.UTF8);
            // A count larger than the file returns every line; a count of zero or less returns
            // none.
            for (int i = Math.Max(0, lines.Length - count); i < lines.Length; i++) result.Add(lines[i]);
        } catch { /* never fail the caller */ }
        return result;
    }

    /// <summary>
    /// Clears only the memory list; the sequence keeps counting, and files are kept.
    /// </summary>
    public static void Clear() { lock (Sync) Records.Clear(); }
}
}
