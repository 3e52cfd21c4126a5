/*
 * Holds one release note's fields and item list. ParseBody fills Heading and Items from a text
 * body, and DateText renders DateRaw as a local-time string.
 */
using System;
using Resources;

namespace Runtime {
    public sealed class ChangeNote {
        public string Version = StringResources.B();
        public long SortKey;
        public string DateRaw = StringResources.B();
        public string Heading = StringResources.B();
        public string Category = StringResources.B();
        public string Label = StringResources.B();
        public readonly System.Collections.Generic.List<string> Items = new System.Collections.Generic.List<string>();
        public string DateText {
            get {
                System.DateTime parsed;
                // DateRaw is read as UTC with the invariant culture and then shown in local time
                // with the am() pattern. Text that does not parse yields the B() value instead of
                // throwing.
                if (!System.DateTime.TryParse(DateRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out parsed)) return StringResources.B();
                return parsed.ToLocalTime().ToString(StringResources.am(), System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Appends to the note rather than resetting it, so a second call keeps an existing heading
        /// and adds items only up to the same cap.
        /// </summary>
        public static void ParseBody(string text, ChangeNote note) {
            string normalized = (text ?? StringResources.B()).Replace(StringResources.uj(), StringResources.B());
            foreach (string rawLine in normalized.Split('\n')) {
                string line = rawLine.Trim(); if (line.Length == 0) continue;
                // Lines starting with the uE() prefix never become items. Only the first one sets
                // Heading, with its leading '#' characters trimmed.
                if (line.StartsWith(StringResources.uE())) { if (note.Heading.Length == 0) note.Heading = line.TrimStart('#').Trim(); continue; }
                line = line.TrimStart('-', '•', '*', ' ').Trim(); if (line.Length == 0 || note.Items.Count >= 40) continue;
                // Items are capped at 40. For example, a 300-character line is cut to its first
                // 237 characters plus the Bpi() suffix.
                note.Items.Add(line.Length > 240 ? line.Substring(0, 237) + StringResources.Bpi() : line);
            }
        }
    }
}
