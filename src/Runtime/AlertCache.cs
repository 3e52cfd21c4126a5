using System;
using System.Collections.Generic;
using Analysis;
using App.Protection;
using Resources;
using VelneFenLib;

namespace Runtime
{
    internal sealed class AlertEntry
    {
        public DateTime Timestamp;
        public ScSev Severity;
        public string Category = StringResources.B();
        public string Subject = StringResources.B();
        public string Message = StringResources.B();
        public string State = StringResources.B();
    }

    /// <summary>
    /// The alert history: the issues of each background scan (kept with the time they were first
    /// seen, and kept after they clear until the history is full) together with the recent log.
    /// </summary>
    internal static class AlertCache
    {
        internal const int MaxIssues = 300;
        private static readonly object Sync = new object();
        private static readonly List<AlertEntry> issues = new List<AlertEntry>();

        private static ScSev SeverityFor(int code)
        {
            return code >= 3 ? ScSev.Critica : code == 2 ? ScSev.Warning : code == 1 ? ScSev.Operativa : ScSev.Info;
        }

        /// <summary>
        /// Takes the issues of one scan: new ones are added as active, known ones stay active with
        /// their first time, and active ones that are no longer reported are marked cleared.
        /// </summary>
        internal static void Refresh(List<ErrorDetail> current, DateTime now)
        {
            lock (Sync)
            {
                HashSet<AlertEntry> seen = new HashSet<AlertEntry>();
                foreach (ErrorDetail issue in current ?? new List<ErrorDetail>())
                {
                    AlertEntry entry = issues.Find(a => a.State == StringResources.cI() && a.Subject == issue.Message && a.Message == issue.Source && a.Severity == SeverityFor(issue.Code));
                    if (entry == null)
                    {
                        entry = new AlertEntry { Timestamp = now, Severity = SeverityFor(issue.Code), Category = issue.Hint, Subject = issue.Message, Message = issue.Source, State = StringResources.cI() };
                        issues.Add(entry);
                    }
                    seen.Add(entry);
                }
                foreach (AlertEntry entry in issues)
                    if (entry.State == StringResources.cI() && !seen.Contains(entry)) entry.State = StringResources.It();
                while (issues.Count > MaxIssues) issues.RemoveAt(0);
            }
        }

        /// <summary>
        /// The scan issues and the log records at or above the severity, newest first, at most
        /// max. Records of the user-action category count as operational, the others as info.
        /// </summary>
        internal static List<AlertEntry> Snapshot(List<LogRecord> records, ScSev minimum, int max)
        {
            List<AlertEntry> all = new List<AlertEntry>();
            lock (Sync) all.AddRange(issues);
            foreach (LogRecord record in records ?? new List<LogRecord>())
                all.Add(new AlertEntry { Timestamp = record.Timestamp, Severity = record.Category == StringResources.UT() ? ScSev.Operativa : ScSev.Info, Category = record.Category, Subject = record.Message, Message = record.Detail + (record.Extra.Length > 0 ? StringResources.a() + record.Extra : StringResources.B()) });
            all.RemoveAll(a => a.Severity < minimum);
            all.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
            if (all.Count > max) all.RemoveRange(max, all.Count - max);
            return all;
        }

        /// <summary>The level (colour) of a severity: critical 3, warning 2, operational 4, info 0.</summary>
        internal static int RankFor(ScSev severity)
        {
            return severity == ScSev.Critica ? 3 : severity == ScSev.Warning ? 2 : severity == ScSev.Operativa ? 4 : 0;
        }

        /// <summary>The caption of the severity, the one its filter chip shows.</summary>
        internal static string LabelFor(ScSev severity)
        {
            return severity == ScSev.Critica ? StringResources.BNX() : severity == ScSev.Warning ? StringResources.BNw() : severity == ScSev.Operativa ? StringResources.BNW() : StringResources.BNv();
        }
    }
}
