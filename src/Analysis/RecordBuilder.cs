/*
 * Turns a pair of semicolon-separated strings, one of keys and one of values, into an EventInfo.
 * ParsePairs zips them into a dictionary. BuildRecord then chooses a branch by kind: CreateEvent
 * sets the common properties, and CopyField, CopyIfPresent and CopyNumber move the branch-specific
 * fields. Remaining fields go into an extras dictionary stored on the record. Empty input or an
 * unrecognised kind yields null. Notifier forwards messages to an optional callback, and
 * BuildFlags holds channel constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Licensing2;
using Resources;

namespace Analysis
{
    public static class RecordBuilder
    {
        /// <summary>
        /// Never returns null: a missing key and a null value both give StringResources.B().
        /// </summary>
        private static string GetField(Dictionary<string, string> fields, string key)
        {
            string value;
            if (!fields.TryGetValue(key, out value))
            {
                return StringResources.B();
            }
            return value ?? StringResources.B();
        }

        /// <summary>
        /// Returns a boxed double, the original text, or null. Commas become dots before the
        /// invariant parse, so "1,5" gives 1.5, but "1,234.5" becomes "1.234.5", fails, and is
        /// returned as text. "NaN" and infinities parse but are rejected and also come back as
        /// text. Null or empty input gives null.
        /// </summary>
        private static object ParseValue(string text)
        {
            double number;
            string normalized = (text ?? StringResources.B()).Replace(',', '.');
            if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && !double.IsNaN(number) && !double.IsInfinity(number))
            {
                return number;
            }
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static bool IsTruthy(string text)
        {
            // Two accepted values are compared ignoring case and two must match exactly.
            return string.Equals(text, StringResources.NH(), StringComparison.OrdinalIgnoreCase)
                || text == StringResources.Br()
                || string.Equals(text, StringResources.xt(), StringComparison.OrdinalIgnoreCase)
                || text == StringResources.abs();
        }

        /// <summary>
        /// Keys and values pair by position, and pairing stops at the shorter list. Empty keys are
        /// skipped and the first occurrence of a key wins: keys "a;b;a" with values "1;2;3" give
        /// a=1, b=2. Null input gives an empty dictionary, which BuildRecord turns into null.
        /// </summary>
        public static Dictionary<string, string> ParsePairs(string keys, string values)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (keys == null || values == null)
            {
                return result;
            }
            string[] keyParts = keys.Split(';');
            string[] valueParts = values.Split(';');
            for (int i = 0; i < keyParts.Length && i < valueParts.Length; i++)
            {
                if (keyParts[i].Length > 0 && !result.ContainsKey(keyParts[i]))
                {
                    result[keyParts[i]] = valueParts[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Chart and instrument are written only when non-empty, so their absence means the
        /// record's Properties lacks those keys. The instrument is also stored in the form returned
        /// by ChartNames.NormalizeCode. A null account becomes StringResources.B().
        /// </summary>
        private static EventInfo CreateEvent(string kind, string id, string origin, string chartId, string instrument, string account, string timestamp)
        {
            var record = new EventInfo { Kind = kind };
            record.Properties[StringResources.aaf()] = id;
            record.Properties[StringResources.aah()] = timestamp;
            record.Properties[StringResources.aak()] = origin;
            record.Properties[StringResources.aai()] = StringResources.abT();
            record.Properties[StringResources.aaK()] = account ?? StringResources.B();
            if (!string.IsNullOrEmpty(chartId))
            {
                record.Properties[StringResources.aaI()] = chartId;
            }
            if (!string.IsNullOrEmpty(instrument))
            {
                record.Properties[StringResources.aaJ()] = instrument;
                record.Properties[StringResources.aaj()] = ChartNames.NormalizeCode(instrument);
            }
            return record;
        }

        private static void CopyField(EventInfo record, Dictionary<string, string> fields, string key)
        {
            // Always writes the property, using StringResources.B() when the field is absent.
            record.Properties[key] = GetField(fields, key);
        }

        private static void CopyIfPresent(EventInfo record, Dictionary<string, string> fields, string sourceKey, string targetKey)
        {
            // Writes only non-empty values and may store them under a different property name.
            string value = GetField(fields, sourceKey);
            if (value.Length > 0)
            {
                record.Properties[targetKey] = value;
            }
        }

        private static void CopyNumber(EventInfo record, Dictionary<string, string> fields, string sourceKey, string targetKey)
        {
            // Always writes, so the property may hold a double, the raw text, or null.
            record.Properties[targetKey] = ParseValue(GetField(fields, sourceKey));
        }

        public static EventInfo BuildRecord(string kind, string keys, string values, string chartId, string instrument, string account)
        {
            Dictionary<string, string> fields = ParsePairs(keys, values);
            if (fields.Count == 0)
            {
                return null;
            }

            string timestamp = GetField(fields, StringResources.abt());
            string id = GetField(fields, StringResources.aaf());
            // Computed once and used by both the first and the third branch.
            string alias = LicenseAliases.ResolveAlias(instrument ?? StringResources.B());

            if (kind == StringResources.abU() || kind == StringResources.abu())
            {
                // Without an id, the hash of the raw values string is used, so identical payloads
                // produce the same record name.
                string recordId = id.Length > 0 ? id : EventCodec.ComputeHash(values);
                string name = (kind == StringResources.abU() ? StringResources.abv() : StringResources.abV()) + recordId;
                // The abu kind appends two more fields, each preceded by StringResources.LA(), to
                // distinguish records that share an id.
                name += kind == StringResources.abu()
                    ? StringResources.LA() + GetField(fields, StringResources.aaN()) + StringResources.LA() + GetField(fields, StringResources.abW())
                    : StringResources.B();

                EventInfo record = CreateEvent(StringResources.aaH(), name, StringResources.TL(), chartId, instrument, account, timestamp);
                CopyIfPresent(record, fields, StringResources.aaL(), StringResources.aaL());
                CopyField(record, fields, StringResources.aaQ());
                CopyField(record, fields, StringResources.aaq());
                CopyField(record, fields, StringResources.aaS());
                CopyField(record, fields, StringResources.aaT());
                record.Properties[StringResources.aas()] = alias;
                record.Properties[StringResources.aat()] = true;
                record.Properties[StringResources.aau()] = IsTruthy(GetField(fields, StringResources.aau()));
                // Both properties come from the same source field aau.
                record.Properties[StringResources.aaU()] = IsTruthy(GetField(fields, StringResources.aau()));
                CopyIfPresent(record, fields, StringResources.aav(), StringResources.aav());
                CopyIfPresent(record, fields, StringResources.aaW(), StringResources.aaW());
                CopyIfPresent(record, fields, StringResources.abw(), StringResources.aaV());

                var extras = new Dictionary<string, object>(StringComparer.Ordinal);
                extras[StringResources.abX()] = kind;
                foreach (KeyValuePair<string, string> pair in fields)
                {
                    // Fields already written to Properties, plus the three consumed keys, are left
                    // out of extras. A field whose key equals a property name set above is
                    // therefore skipped even if its value differs.
                    if (!record.Properties.ContainsKey(pair.Key) && pair.Key != StringResources.aau() && pair.Key != StringResources.abt() && pair.Key != StringResources.aaf())
                    {
                        extras[pair.Key] = ParseValue(pair.Value);
                    }
                }
                record.Properties[StringResources.aaw()] = extras;
                return record;
            }

            if (kind == StringResources.abx())
            {
                string recordId = id.Length > 0 ? id : EventCodec.ComputeHash(values);
                string reference = GetField(fields, StringResources.aax());
                // This branch passes the reference field as CreateEvent's timestamp argument
                // instead of the timestamp field, and builds the name from the id and the
                // reference.
                EventInfo record = CreateEvent(StringResources.aaG(), StringResources.abY() + recordId + StringResources.LA() + reference, StringResources.TL(), chartId, instrument, account, reference);
                CopyField(record, fields, StringResources.aaQ());
                CopyField(record, fields, StringResources.aaq());
                CopyField(record, fields, StringResources.aaT());
                CopyField(record, fields, StringResources.aaX());
                CopyField(record, fields, StringResources.aax());
                CopyNumber(record, fields, StringResources.aby(), StringResources.aaY());
                CopyNumber(record, fields, StringResources.abZ(), StringResources.aay());
                CopyNumber(record, fields, StringResources.abz(), StringResources.aaZ());
                CopyNumber(record, fields, StringResources.aCA(), StringResources.aaz());
                CopyNumber(record, fields, StringResources.aBA(), StringResources.aBA());
                CopyNumber(record, fields, StringResources.aBC(), StringResources.aBC());
                CopyNumber(record, fields, StringResources.aBc(), StringResources.aBc());
                CopyNumber(record, fields, StringResources.aBD(), StringResources.aBD());
                CopyNumber(record, fields, StringResources.aBd(), StringResources.aBd());
                CopyField(record, fields, StringResources.aBe());
                // Copies a differently named source field verbatim, without numeric parsing.
                record.Properties[StringResources.aBF()] = GetField(fields, StringResources.aCa());

                var extras = new Dictionary<string, object>(StringComparer.Ordinal);
                string[] extraKeys = new string[]
                {
                    StringResources.aaS(),
                    StringResources.aCB(),
                    StringResources.aCb(),
                    StringResources.aCC(),
                    StringResources.aCc(),
                    StringResources.aCD(),
                    StringResources.aaJ()
                };
                // Only listed keys with a non-empty value enter extras, each passed through
                // ParseValue.
                foreach (string key in extraKeys)
                {
                    if (GetField(fields, key).Length > 0)
                    {
                        extras[key] = ParseValue(GetField(fields, key));
                    }
                }
                record.Properties[StringResources.aaw()] = extras;
                return record;
            }

            if (kind == StringResources.vm())
            {
                string recordId = id.Length > 0 ? id : EventCodec.ComputeHash(values);
                EventInfo record = CreateEvent(StringResources.aBj(), StringResources.aCd() + recordId, StringResources.TL(), chartId, instrument, account, timestamp);
                record.Properties[StringResources.aas()] = alias;
                CopyField(record, fields, StringResources.aaQ());

                var extras = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> pair in fields)
                {
                    if (pair.Key == StringResources.abt() || pair.Key == StringResources.aaf() || pair.Key == StringResources.aaQ())
                    {
                        continue;
                    }
                    string key = pair.Key;
                    // The first key enumerated that contains aCE (ignoring case) fills aBK.
                    // Otherwise the first key containing aCe fills aBk. A key containing both only
                    // fills aBK, and every field still goes into extras.
                    if (key.IndexOf(StringResources.aCE(), StringComparison.OrdinalIgnoreCase) >= 0 && !record.Properties.ContainsKey(StringResources.aBK()))
                    {
                        record.Properties[StringResources.aBK()] = pair.Value;
                    }
                    else if (key.IndexOf(StringResources.aCe(), StringComparison.OrdinalIgnoreCase) >= 0 && !record.Properties.ContainsKey(StringResources.aBk()))
                    {
                        record.Properties[StringResources.aBk()] = pair.Value;
                    }
                    extras[key] = ParseValue(pair.Value);
                }
                // This branch stores its extras under aBO, while the other two use aaw.
                record.Properties[StringResources.aBO()] = extras;
                record.Properties[StringResources.aBn()] = false;
                return record;
            }

            // Any other kind produces no record.
            return null;
        }
    }

    public static class Notifier
    {
        /// <summary>
        /// Volatile so that every Send reads the callback most recently assigned from any thread;
        /// null disables notifications.
        /// </summary>
        public static volatile Action<string, string, string, string, string> Callback;

        public static void Send(string category, string title, string message, string source, string detail)
        {
            // Reading the field once into a local means a concurrent reset to null between the
            // check and the call cannot cause a NullReferenceException.
            Action<string, string, string, string, string> callback = Callback;
            if (callback == null)
            {
                return;
            }
            try
            {
                callback(category, title, message, source, detail);
            }
            catch
            {
            }
        }
    }

    public static class BuildFlags
    {
        public const string BetaChannel = "INTERNAL_BETA";
        public static readonly string ChannelLabel = StringResources.aCF();
    }
}
