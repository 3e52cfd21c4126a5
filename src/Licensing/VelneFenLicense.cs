/*
 * Parses JSON text into plain .NET objects with a hand-written recursive-descent reader, and
 * offers lookup helpers over the resulting dictionaries next to a mutable license record type.
 * Parse starts at position zero, and every private parse method takes that position by reference.
 * Each one consumes its own token and leaves the index just past it, so the methods chain without
 * copying text. Objects become Dictionary<string, object>, arrays become List<object>, numbers
 * become double, and literals become bool or null. Malformed input ends in an exception rather
 * than a partial result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Resources;
using VelneFenLib;

namespace Licensing
{
    public static class JsonReader
    {
        public static object Parse(string json)
        {
            var position = 0;
            var result = ParseValue(json, ref position);
            SkipWhitespace(json, ref position);
            // Only whitespace may follow the top-level value; any other leftover character rejects
            // the whole input.
            if (position != json.Length) throw new FormatException(StringResources.f());
            return result;
        }

        private static void SkipWhitespace(string json, ref int position)
        {
            while (position < json.Length && char.IsWhiteSpace(json[position])) position++;
        }

        private static object ParseValue(string json, ref int position)
        {
            SkipWhitespace(json, ref position);
            if (position >= json.Length) throw new FormatException(StringResources.G());
            char first = json[position];
            if (first == '{') return ParseObject(json, ref position);
            if (first == '[') return ParseArray(json, ref position);
            if (first == '"') return ParseString(json, ref position);
            // Each literal must match its full resource text at this position, compared ordinally
            // over four or five characters, before the index moves past it.
            if (first == 't' && string.CompareOrdinal(json, position, StringResources.g(), 0, 4) == 0) { position += 4; return true; }
            if (first == 'f' && string.CompareOrdinal(json, position, StringResources.H(), 0, 5) == 0) { position += 5; return false; }
            if (first == 'n' && string.CompareOrdinal(json, position, StringResources.h(), 0, 4) == 0) { position += 4; return null; }
            // Anything not recognized as an object, array, string or literal falls through to
            // number parsing, which throws if no number character starts here.
            return ParseNumber(json, ref position);
        }

        private static Dictionary<string, object> ParseObject(string json, ref int position)
        {
            var result = new Dictionary<string, object>();
            position++;
            SkipWhitespace(json, ref position);
            if (position < json.Length && json[position] == '}') { position++; return result; }
            while (true)
            {
                SkipWhitespace(json, ref position);
                var key = ParseString(json, ref position);
                SkipWhitespace(json, ref position);
                if (position >= json.Length || json[position] != ':') throw new FormatException(StringResources.I());
                position++;
                // Assigning through the indexer means a repeated key keeps its last value instead
                // of throwing.
                result[key] = ParseValue(json, ref position);
                SkipWhitespace(json, ref position);
                if (position >= json.Length) throw new FormatException(StringResources.i());
                if (json[position] != ',') break;
                position++;
            }
            // The loop exits on the first non-comma after a value, so that character must close
            // the object.
            if (json[position] == '}') { position++; return result; }
            throw new FormatException(StringResources.J());
        }

        private static List<object> ParseArray(string json, ref int position)
        {
            var result = new List<object>();
            position++;
            SkipWhitespace(json, ref position);
            if (position < json.Length && json[position] == ']') { position++; return result; }
            while (true)
            {
                result.Add(ParseValue(json, ref position));
                SkipWhitespace(json, ref position);
                if (position >= json.Length) throw new FormatException(StringResources.j());
                if (json[position] != ',') break;
                position++;
            }
            // As with objects, the first non-comma after an element must be the closing bracket.
            if (json[position] == ']') { position++; return result; }
            throw new FormatException(StringResources.K());
        }

        private static string ParseString(string json, ref int position)
        {
            if (json[position] != '"') throw new FormatException(StringResources.k());
            position++;
            var builder = new StringBuilder();
            while (position < json.Length)
            {
                char escaped;
                char current = json[position++];
                if (current == '"') return builder.ToString();
                if (current != '\\') { builder.Append(current); continue; }
                if (position >= json.Length) throw new FormatException(StringResources.l());
                escaped = json[position++];
                switch (escaped)
                {
                    case '"': builder.Append('"'); break;
                    case '\\': builder.Append('\\'); break;
                    case '/': builder.Append('/'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'u': builder.Append((char)int.Parse(json.Substring(position, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); position += 4; break;
                    default: throw new FormatException(StringResources.L());
                }
            }
            // Running out of input before a closing quote means the string was never terminated.
            throw new FormatException(StringResources.l());
        }

        private static object ParseNumber(string json, ref int position)
        {
            int start = position;
            while (position < json.Length && StringResources.M().IndexOf(json[position]) >= 0) position++;
            if (start == position) throw new FormatException(StringResources.m());
            // Consumes the longest run of characters from the resource character set and hands it
            // whole to double.Parse with invariant culture, so every number, integral or not,
            // comes back as a boxed double.
            return double.Parse(json.Substring(start, position - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Quote and backslash get their escape text, and characters below space become an escape
        /// prefix plus their code in the resource format; all other characters pass through
        /// unchanged. Null yields the same resource text that ParseValue accepts as the null
        /// literal.
        /// </summary>
        public static string QuoteString(string value)
        {
            if (value == null) return StringResources.h();
            var builder = new StringBuilder(StringResources.N());
            foreach (char ch in value)
            {
                if (ch == '"') builder.Append(StringResources.n());
                else if (ch == '\\') builder.Append(StringResources.O());
                else if (ch < ' ') builder.Append(StringResources.o()).Append(((int)ch).ToString(StringResources.P()));
                else builder.Append(ch);
            }
            return builder.Append('"').ToString();
        }

        public static string GetStringValue(Dictionary<string, object> values, string key)
        {
            object value;
            // Returns null for a null dictionary, a missing key or a stored null; other values go
            // through Convert.ToString with invariant culture, so a parsed number 3 becomes "3".
            return values != null && values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        public static bool GetBoolValue(Dictionary<string, object> values, string key)
        {
            object value;
            // Only a boxed true counts; a string value, whatever its text, yields false.
            return values != null && values.TryGetValue(key, out value) && value is bool && (bool)value;
        }
    }

    /// <summary>
    /// A plain mutable holder with public fields and no validation; Features starts as an empty set
    /// so callers can add to it without a null check.
    /// </summary>
    public sealed class LicenseRecord
    {
        public ScLicenseState State;
        public string Licensee;
        public string Key;
        public DateTime IssuedOn;
        public bool IsTrial;
        public string Edition;
        public string ProductCode;
        public DateTime ExpiresOn;
        public bool IsActive;
        public DateTime LastCheckedOn;
        public string MachineId;
        public HashSet<string> Features = new HashSet<string>();
    }
}
