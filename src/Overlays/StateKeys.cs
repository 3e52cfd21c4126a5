using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Overlays
{
    /// <summary>Lines and file names of the operations audit log.</summary>
    public static class StateKeys
    {
        /// <summary>One audit line: the account, then the journal line.</summary>
        public static string BuildKey(string account, string line)
        {
            return (account ?? string.Empty) + ";" + (line ?? string.Empty);
        }

        /// <summary>One audit line from a journal row: the account, then key=value pairs in key order.</summary>
        public static string BuildKey(string account, Dictionary<string, string> row)
        {
            var sb = new StringBuilder();
            if (row != null)
            {
                var keys = new List<string>(row.Keys);
                keys.Sort(StringComparer.Ordinal);
                foreach (string k in keys) { if (sb.Length > 0) sb.Append(';'); sb.Append(k).Append('=').Append(row[k]); }
            }
            return BuildKey(account, sb.ToString());
        }

        /// <summary>File name of the audit log: one file per local day.</summary>
        public static string FormatTimestamp(DateTime local)
        {
            return "audit_" + local.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";
        }

        /// <summary>First line of a new audit file: machine, system and runtime it was written on.</summary>
        public static string BuildEnvironmentKey()
        {
            return "#" + Environment.MachineName + ";" + Environment.OSVersion + ";" + Environment.Version;
        }
    }
}
