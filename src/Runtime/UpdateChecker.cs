/*
 * Turns a JSON release document into a ReleaseEntry. The outer object holds a payload string and a
 * signature. When requireSignature is set, the signature is checked over the raw payload text
 * before that text is parsed as JSON. The parsed payload must carry two fields equal to expected
 * values. Its change notes are read through ParseNote, filtered by VersionParser.IsValidVersion
 * and sorted. Each failure writes a status string into result.Version instead of throwing, and
 * IsLatest is set to true only when every step succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Licensing;
using Resources;

#region Namespace
namespace Runtime
{
    public static class UpdateChecker
    {
        public static ReleaseEntry CheckForUpdate(string json, bool requireSignature)
        {
            // ReleaseDate is the time of parsing, not a value taken from the JSON.
            ReleaseEntry result = new ReleaseEntry { ReleaseDate = DateTime.UtcNow };
            try
            {
                // The as-cast gives null when the JSON root is not an object.
                Dictionary<string, object> root = JsonReader.Parse(json) as Dictionary<string, object>;
                string payload = JsonReader.GetStringValue(root, StringResources.Z());
                string signature = JsonReader.GetStringValue(root, StringResources.z());
                if (payload == null) { result.Version = StringResources.BSN(); return result; }
                // When requireSignature is false, any signature that is present is ignored.
                if (requireSignature)
                {
                    // Verification covers the exact payload string that is parsed next, so the
                    // checked text and the used data are the same.
                    if (signature == null || !LicenseManager.VerifySignature(payload, signature))
                        { result.Version = StringResources.BSn(); return result; }
                }
                Dictionary<string, object> data = JsonReader.Parse(payload) as Dictionary<string, object>;
                // Both fields must match exactly, using ordinal string comparison. A missing field
                // yields null, which fails the check.
                if (data == null || JsonReader.GetStringValue(data, StringResources.aa()) != StringResources.aq() || JsonReader.GetStringValue(data, StringResources.aG()) != StringResources.U())
                    { result.Version = StringResources.BSO(); return result; }
                object noteValue;
                if (data.TryGetValue(StringResources.aQ(), out noteValue) && noteValue is Dictionary<string, object>)
                    result.Note = ParseNote((Dictionary<string, object>)noteValue);
                // A single note with an invalid version is dropped rather than treated as an
                // error.
                if (result.Note != null && !VersionParser.IsValidVersion(result.Note.Version))
                    result.Note = null;
                object notesValue;
                if (data.TryGetValue(StringResources.XH(), out notesValue) && notesValue is List<object>)
                    foreach (object item in (List<object>)notesValue)
                    {
                        Dictionary<string, object> values = item as Dictionary<string, object>;
                        // List items that are not objects are skipped silently, and notes with
                        // invalid versions are also left out.
                        if (values == null) continue;
                        ChangeNote note = ParseNote(values);
                        if (VersionParser.IsValidVersion(note.Version))
                            result.Notes.Add(note);
                    }
                // The comparison arguments are passed as (right, left), which reverses the order,
                // so the highest version comes first. The sort is not stable, so notes with equal
                // versions can appear in any order.
                result.Notes.Sort(delegate(ChangeNote left, ChangeNote right) { return VersionParser.CompareVersions(right.Version, left.Version); });
                result.Title = JsonReader.GetStringValue(data, StringResources.BSo()) ?? StringResources.B();
                string updatedRaw = JsonReader.GetStringValue(data, StringResources.BSP());
                DateTime updated;
                // AssumeUniversal treats a time without an offset as UTC, and AdjustToUniversal
                // converts a time with an offset. For example, 10:00 with a +02:00 offset is
                // stored as 08:00 UTC. A value that cannot be parsed leaves LastUpdated unchanged.
                if (!String.IsNullOrEmpty(updatedRaw) && DateTime.TryParse(updatedRaw, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out updated))
                    result.LastUpdated = updated;
                result.IsLatest = true;
            }
            catch (Exception ex) { result.Version = StringResources.BSp() + ex.GetType().Name + StringResources.aN(); }
            return result;
        }

        /// <summary>
        /// String fields that are missing fall back to StringResources.B, and Category is
        /// lowercased with the invariant culture.
        /// </summary>
        private static ChangeNote ParseNote(Dictionary<string, object> values)
        {
            ChangeNote note = new ChangeNote
            {
                Version = JsonReader.GetStringValue(values, StringResources.aq()) ?? StringResources.B(),
                DateRaw = JsonReader.GetStringValue(values, StringResources.BSQ()) ?? StringResources.B(),
                Category = (JsonReader.GetStringValue(values, StringResources.BSq()) ?? StringResources.B()).ToLowerInvariant(),
                Label = JsonReader.GetStringValue(values, StringResources.BSR()) ?? StringResources.B(),
            };
            object sizeValue;
            double size;
            // Size may arrive as a number or as a string. It is formatted with the invariant
            // culture and parsed with the Float style, so "1.5e3" gives 1500. The cast to long
            // truncates, so 1234.9 becomes 1234.
            if (values.TryGetValue(StringResources.BSr(), out sizeValue) && sizeValue != null &&
                double.TryParse(Convert.ToString(sizeValue, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out size))
                note.SortKey = (long)size;
            // ChangeNote.ParseBody fills the note in place from the body string.
            ChangeNote.ParseBody(JsonReader.GetStringValue(values, StringResources.BSS()), note);
            return note;
        }
    }
}
#endregion
