/*
 * Provides small helpers for overlay request handling. Static lookups map an MpIzeMode and a
 * toggle to a label or tag resource. A rule table is parsed from delimited text and queried field
 * by field. A plain record holds a timestamp and six label strings. The types share no state, and
 * a RuleSet keeps its parsed rows until the next Parse call replaces them.
 */
using System;
using System.Collections.Generic;
using Resources;
using VelneFenLib.MCEPro;

namespace Overlays
{
    public static class ModeLabels
    {
        public const bool TraceEnabled = false;

        /// <summary>
        /// False for null or empty input; otherwise a case-insensitive ordinal prefix test against
        /// the UN() resource.
        /// </summary>
        public static bool IsPrefixed(string sessionTagStr)
        {
            return !string.IsNullOrEmpty(sessionTagStr) && sessionTagStr.StartsWith(StringResources.UN(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// EXT and AUTO take precedence over the toggle. AUTO and toggle-off share one label, and
        /// any other mode with the toggle on yields null, so callers must handle a missing label.
        /// </summary>
        public static string GetModeLabel(MpIzeMode mode, bool toggleOn)
        {
            if (mode == MpIzeMode.EXT) return StringResources.BXo();
            if (mode == MpIzeMode.AUTO) return StringResources.BXP();
            if (!toggleOn) return StringResources.BXP();
            return null;
        }

        /// <summary>
        /// Uses the same precedence as GetModeLabel, mode first and then toggle, but every
        /// combination returns a tag resource.
        /// </summary>
        public static string GetModeTag(MpIzeMode mode, bool toggleOn)
        {
            if (mode == MpIzeMode.EXT) return StringResources.BXp();
            if (mode == MpIzeMode.AUTO) return StringResources.BXQ();
            if (!toggleOn) return StringResources.BXq();
            return StringResources.BXR();
        }
    }

    public sealed class RuleSet
    {
        public int Count => _sets.Count;

        /// <summary>
        /// Replaces all previous rows, with null read as B(). Entries split on comma, semicolon or
        /// newline, and entries that trim to nothing are dropped. Each remaining entry becomes a
        /// row of trimmed, colon-separated fields, so " a : b ;; c" gives rows [a,b] and [c].
        /// </summary>
        public void Parse(string csv)
        {
            _sets.Clear();
            Source = csv ?? StringResources.B();
            var parts = Source.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (t.Length == 0) continue;
                var fields = t.Split(':');
                for (int i = 0; i < fields.Length; i++)
                    fields[i] = fields[i].Trim();
                _sets.Add(fields);
            }
        }

        /// <summary>
        /// True when some row agrees with the values position by position, ignoring case. A row
        /// field equal to BXr(), or a position past the row's end, accepts anything, and row fields
        /// beyond the values are ignored. For example, row [X,Y] matches values (x, Y, Z). With no
        /// rows the result is false, and with no values any first row matches.
        /// </summary>
        public bool Matches(params string[] values)
        {
            foreach (var row in _sets)
            {
                bool match = true;
                for (int i = 0; i < values.Length && match; i++)
                {
                    var expected = i < row.Length ? row[i] : StringResources.BXr();
                    if (expected == StringResources.BXr()) continue;
                    // A null value is compared as B().
                    if (!string.Equals(expected, values[i] ?? StringResources.B(), StringComparison.OrdinalIgnoreCase))
                        match = false;
                }
                if (match) return true;
            }
            return false;
        }

        private readonly List<string[]> _sets = new List<string[]>();
        public string Source = StringResources.B();
    }

    /// <summary>
    /// Mutable holder whose labels start as B() rather than null.
    /// </summary>
    public sealed class RequestContext
    {
        public DateTime Timestamp;
        public string primaryLabel = StringResources.B();
        public string secondaryLabel = StringResources.B();
        public string tertiaryLabel = StringResources.B();
        public string quaternaryLabel = StringResources.B();
        public string quinaryLabel = StringResources.B();
        public string senaryLabel = StringResources.B();
    }
}
