/*
 * Persists one order record per symbol and account as a text file of key and value lines, sealed
 * by a 32-bit FNV-1a digest of the body. Serialize and Parse are the two halves of the format:
 * Serialize writes a fixed line order with escaped text values, and Parse checks the header,
 * digest, required keys, version and field ranges before it rebuilds a TradeOrder. Save raises the
 * ticket above every stored copy, then writes and re-reads a temporary file before swapping it in
 * and keeping a backup. Load reads the live, backup and temporary copies and keeps the valid one
 * with the highest ticket. Both run under one shared lock, so calls from threads of the same
 * process do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using App.Guard;
using Resources;

namespace Runtime
{
    /// <summary>
    /// Stores one UTF-8 "key|value" text file per {symbol x account} under <see cref="StorageDirectory"/>,
    /// holding the newest order record. The content ends with an FNV-1a digest so a reader can verify it;
    /// writes go to a temporary file first, are verified, and then replace the live file while a backup is kept.
    /// </summary>
    public static class RecordStore
    {
        /// <summary>
        /// Invariant culture keeps numbers and tick counts formatted and parsed the same way
        /// whatever the current thread culture is.
        /// </summary>
        static readonly CultureInfo EN = CultureInfo.InvariantCulture;

        /// <summary>Directory that holds the record files.</summary>
        public static string StorageDirectory = StringResources.B();
        /// <summary>When set, every file read fails with an I/O error.</summary>
        public static bool ThrowOnRead;
        /// <summary>
        /// Serializes Load and Save within this process, so one thread's pick-the-best read and
        /// another's raise-write-replace sequence cannot overlap; it does not coordinate with other
        /// processes.
        /// </summary>
        static readonly object LockObj = new object();

        // Keys that every record must carry.
        static readonly string[] RequiredKeys = new string[] {
            StringResources.BMT(), StringResources.aGy(), StringResources.BlG(), StringResources.aGY(), StringResources.BMU(), StringResources.BMu(),
            StringResources.BMW(), StringResources.BMw(), StringResources.BMX(), StringResources.BMy(), StringResources.BmC(), StringResources.Bmc(),
            StringResources.BmD(), StringResources.Bmd(), StringResources.BmE(), StringResources.Bme(), StringResources.BmF(), StringResources.Bmf(),
            StringResources.BmG(), StringResources.Bmg(), StringResources.Bmi(), StringResources.Bml(), StringResources.BmN(), StringResources.Bmr()
        };

        // ---------------- digest + value hygiene ----------------

        static uint FNV(string s)
        {
            // FNV-1a with the standard 32-bit offset basis and prime: each UTF-8 byte is XORed in,
            // then the hash is multiplied with wraparound. For "a", 0x811C9DC5 ^ 0x61 =
            // 0x811C9DA4, and multiplying that by 16777619 leaves 0xE40C292C in 32 bits.
            uint h = 2166136261u;
            foreach (byte b in Encoding.UTF8.GetBytes(s)) { h ^= b; h = unchecked (h * 16777619u); }
            return h;
        }
        /// <summary>
        /// Keeps letters, digits, '-' and '_', and turns every other character into '_', so
        /// "EUR/USD" becomes "EUR_USD" and cannot add path separators. Different inputs can map to
        /// the same name, which ReadFile's symbol and account check covers.
        /// </summary>
        static string San(string v) { var b = new StringBuilder(); foreach (char c in (v ?? StringResources.B())) b.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'); return b.ToString(); }
        /// <summary>File-path helper for the record of one symbol and account. Both parts are sanitized.</summary>
        /// <param name="symbol">Instrument symbol.</param>
        /// <param name="account">Trading account name.</param>
        /// <returns>Full file path, or null when StorageDirectory is unset.</returns>
        public static string BuildFilePath(string symbol, string account) => string.IsNullOrEmpty(StorageDirectory) ? null : Path.Combine(StorageDirectory, San(symbol) + StringResources.Bb() + San(account) + StringResources.BMs());
        /// <summary>
        /// Applies four substitutions to a text value before it becomes part of a line. Vout below
        /// applies the inverse substitutions in the opposite order, so the last replacement made
        /// here is the first one undone on read.
        /// </summary>
        static string Vin(string v) => (v ?? StringResources.B()).Replace(StringResources.ip(), StringResources.YR()).Replace(StringResources.p(), StringResources.Yr()).Replace(StringResources.BL(), StringResources.aEx()).Replace(StringResources.uj(), StringResources.aEX());
        static string Vout(string v) => (v ?? StringResources.B()).Replace(StringResources.aEX(), StringResources.uj()).Replace(StringResources.aEx(), StringResources.BL()).Replace(StringResources.Yr(), StringResources.p()).Replace(StringResources.YR(), StringResources.ip());
        static string F(double v) => v.ToString(StringResources.Ll(), EN);
        /// <summary>
        /// Dates are stored as raw tick counts, so their DateTimeKind is not written. Parse
        /// rebuilds them with new DateTime(ticks), which yields Unspecified kind.
        /// </summary>
        static string F(DateTime v) => v.Ticks.ToString(EN);

        /// <summary>Serializes the record to UTF-8 "key|value\n" lines followed by the digest trailer.</summary>
        /// <param name="order">Record to serialize.</param>
        /// <returns>The on-disk text for one record.</returns>
        public static string Serialize(TradeOrder order)
        {
            // Lines are written in a fixed order with the version field first. Parse finds fields
            // by key, so the order matters only for the digest and for Save's exact comparison of
            // a re-serialized read-back with this text.
            var sb = new StringBuilder();
            void L(string k, string v) => sb.Append(k).Append('|').Append(v).Append('\n');
            // Format version: Parse rejects any file whose value for this key is not "1".
            L(StringResources.BMT(), 1.ToString(EN));
            L(StringResources.aGy(), order.Ticket.ToString(EN));
            L(StringResources.BlG(), Vin(order.Status));
            L(StringResources.BMt(), Vin(order.Comment));
            L(StringResources.aGY(), Vin(order.Symbol));
            L(StringResources.BMU(), Vin(order.Account));
            L(StringResources.BMu(), Vin(order.Side));
            L(StringResources.BMV(), Vin(order.OrderType));
            L(StringResources.BMv(), Vin(order.TimeInForce));
            L(StringResources.BMW(), order.RetryCount.ToString(EN));
            L(StringResources.BMw(), order.Priority.ToString(EN));
            L(StringResources.BMX(), order.Generation.ToString(EN));
            L(StringResources.Od(), Vin(order.Note));
            L(StringResources.BMx(), Vin(order.Exchange));
            L(StringResources.BMY(), Vin(order.Region));
            L(StringResources.BMy(), Vin(order.Tag));
            L(StringResources.BMZ(), Vin(order.Label));
            L(StringResources.BMz(), Vin(order.Source));
            L(StringResources.BmA(), F(order.OpenedAt));
            L(StringResources.Bma(), F(order.ClosedAt));
            L(StringResources.BmB(), F(order.SubmittedAt));
            L(StringResources.Bmb(), F(order.UpdatedAt));
            L(StringResources.BmC(), F(order.EntryPrice));
            L(StringResources.Bmc(), Vin(order.Broker));
            L(StringResources.BmD(), order.BrokerId.ToString(EN));
            // List fields are joined into a single value and escaped with Vin. Parse rebuilds each
            // list by splitting the decoded value on ',' and dropping empty items.
            L(StringResources.Bmd(), Vin(string.Join(StringResources.BS(), order.Events.ToArray())));
            L(StringResources.BmE(), Vin(order.Strategy));
            L(StringResources.Bme(), order.ParentId.ToString(EN));
            L(StringResources.BmF(), F(order.Limit));
            L(StringResources.Bmf(), F(order.Trigger));
            L(StringResources.BmG(), Vin(order.Route));
            L(StringResources.Bmg(), order.ClientId.ToString(EN));
            L(StringResources.BmH(), F(order.Average));
            L(StringResources.Bmh(), Vin(string.Join(StringResources.BS(), order.Warnings.ToArray())));
            L(StringResources.BmI(), Vin(string.Join(StringResources.BS(), order.Notes.ToArray())));
            L(StringResources.Bmi(), F(order.Ceiling));
            L(StringResources.BmJ(), F(order.Floor));
            L(StringResources.Bmj(), F(order.Spread));
            L(StringResources.BmK(), F(order.Volume));
            // Flags are written as one of two resource strings. Parse treats only Br as true, so
            // any other value, or a missing key, reads as false.
            L(StringResources.Bmk(), order.IsSimulated ? StringResources.Br() : StringResources.BR());
            L(StringResources.BmL(), order.IsFilled ? StringResources.Br() : StringResources.BR());
            L(StringResources.Bml(), F(order.StopPrice));
            L(StringResources.BmM(), F(order.TargetPrice));
            L(StringResources.Bmm(), F(order.Slippage));
            L(StringResources.BmN(), Vin(order.Kind));
            L(StringResources.Bmn(), order.IsCancelled ? StringResources.Br() : StringResources.BR());
            L(StringResources.BmO(), order.IsRejected ? StringResources.Br() : StringResources.BR());
            L(StringResources.Bmo(), order.IsExpired ? StringResources.Br() : StringResources.BR());
            L(StringResources.BmP(), order.IsBreakEven ? StringResources.Br() : StringResources.BR());
            L(StringResources.Bmp(), Vin(order.Venue));
            L(StringResources.BmQ(), Vin(order.Reason));
            L(StringResources.Bmq(), Vin(order.Tolerance));
            L(StringResources.BmR(), Vin(order.Detail));
            L(StringResources.Bmr(), F(order.ExpiresAt));
            string body = sb.ToString();
            // The trailer marker and the digest of everything before it follow the body. Parse
            // formats its recomputed digest with the same format string, so the check is a plain
            // text comparison.
            return body + StringResources.aGv() + FNV(body).ToString(StringResources.afi()) + StringResources.BL();
        }

        /// <summary>
        /// Parses the text and verifies header, digest, required keys, format version and field ranges.
        /// </summary>
        /// <param name="text">File content.</param>
        /// <param name="error">Reason for a rejection, empty on success.</param>
        /// <returns>The record, or null when the text is rejected.</returns>
        public static TradeOrder Parse(string text, out string error)
        {
            error = StringResources.B();
            // LastIndexOf takes the final marker, so a marker sequence inside the body does not
            // cut the body short.
            int trailer = text.LastIndexOf(StringResources.aGv(), StringComparison.Ordinal);
            if (!text.StartsWith(StringResources.BmS(), StringComparison.Ordinal) || trailer < 0) { error = StringResources.Bms(); return null; }
            string body = text.Substring(0, trailer);
            // The digest text starts four characters past the marker's start and is trimmed of
            // surrounding whitespace before the comparison.
            string readDigest = text.Substring(trailer + 4).Trim();
            // A body that was edited or truncated after writing almost always fails this
            // comparison, so such a file is rejected before any field is read.
            if (readDigest != FNV(body).ToString(StringResources.afi())) { error = StringResources.BmT(); return null; }
            var kv = new Dictionary<string, string>();
            foreach (var line in body.Split('\n'))
            {
                if (line.Length == 0) continue;
                // Splits on the first '|', so a value may itself contain '|'. A line with no '|'
                // or with an empty key rejects the whole file, and a repeated key keeps its last
                // value.
                int i = line.IndexOf('|'); if (i <= 0) { error = StringResources.Bmt(); return null; }
                kv[line.Substring(0, i)] = line.Substring(i + 1);
            }
            // Only RequiredKeys must be present. Missing optional fields fall back in the helpers
            // below: text to the B resource, doubles to NaN, integers to -1, dates to
            // DateTime.MinValue and flags to false.
            foreach (var k in RequiredKeys) if (!kv.ContainsKey(k)) { error = StringResources.BmU() + k; return null; }
            if (kv[StringResources.BMT()] != 1.ToString(EN)) { error = StringResources.Bmu() + kv[StringResources.BMT()] + StringResources.aN(); return null; }
            // Numeric parse failures, such as FormatException or OverflowException, land in the
            // catch below and become an error that names the exception type rather than
            // propagating.
            try
            {
                string G(string key) => kv.ContainsKey(key) ? Vout(kv[key]) : StringResources.B();
                double D(string key) => kv.ContainsKey(key) ? double.Parse(kv[key], NumberStyles.Float, EN) : double.NaN;
                long Lo(string key) => kv.ContainsKey(key) ? long.Parse(kv[key], NumberStyles.Integer, EN) : -1;
                // Tick counts outside 1 to DateTime.MaxValue.Ticks map to DateTime.MinValue. This
                // includes the 0 written for DateTime.MinValue, and it means a negative or
                // oversized count cannot make the constructor throw.
                DateTime T(string key) { long t = kv.ContainsKey(key) ? long.Parse(kv[key], NumberStyles.Integer, EN) : 0; if (t > 0 && t <= DateTime.MaxValue.Ticks) return new DateTime(t); return DateTime.MinValue; }
                bool Bo(string key) => kv.ContainsKey(key) && kv[key] == StringResources.Br();
                var order = new TradeOrder();
                order.Ticket = Lo(StringResources.aGy()); order.Status = G(StringResources.BlG()); order.Comment = G(StringResources.BMt());
                order.Symbol = G(StringResources.aGY()); order.Account = G(StringResources.BMU()); order.Side = G(StringResources.BMu());
                order.OrderType = G(StringResources.BMV()); order.TimeInForce = G(StringResources.BMv());
                order.RetryCount = (int)Lo(StringResources.BMW()); order.Priority = (int)Lo(StringResources.BMw()); order.Generation = (int)Lo(StringResources.BMX());
                order.Note = G(StringResources.Od()); order.Exchange = G(StringResources.BMx()); order.Region = G(StringResources.BMY());
                order.Tag = G(StringResources.BMy()); order.Label = G(StringResources.BMZ()); order.Source = G(StringResources.BMz());
                order.OpenedAt = T(StringResources.BmA()); order.ClosedAt = T(StringResources.Bma()); order.SubmittedAt = T(StringResources.BmB()); order.UpdatedAt = T(StringResources.Bmb());
                order.EntryPrice = D(StringResources.BmC()); order.Broker = G(StringResources.Bmc()); order.BrokerId = Lo(StringResources.BmD());
                order.Strategy = G(StringResources.BmE()); order.ParentId = Lo(StringResources.Bme());
                order.Limit = D(StringResources.BmF()); order.Trigger = D(StringResources.Bmf()); order.Route = G(StringResources.BmG());
                order.ClientId = Lo(StringResources.Bmg()); order.Average = D(StringResources.BmH());
                order.Ceiling = D(StringResources.Bmi()); order.Floor = D(StringResources.BmJ()); order.Spread = D(StringResources.Bmj()); order.Volume = D(StringResources.BmK());
                order.IsSimulated = Bo(StringResources.Bmk()); order.IsFilled = Bo(StringResources.BmL());
                order.StopPrice = D(StringResources.Bml()); order.TargetPrice = D(StringResources.BmM()); order.Slippage = D(StringResources.Bmm());
                order.Kind = G(StringResources.BmN());
                order.IsCancelled = Bo(StringResources.Bmn()); order.IsRejected = Bo(StringResources.BmO()); order.IsExpired = Bo(StringResources.Bmo()); order.IsBreakEven = Bo(StringResources.BmP());
                order.Venue = G(StringResources.Bmp()); order.Reason = G(StringResources.BmQ()); order.Tolerance = G(StringResources.Bmq()); order.Detail = G(StringResources.BmR());
                order.ExpiresAt = T(StringResources.Bmr());
                // Volume is not a required key and would read as NaN when absent; after this line
                // it is never NaN on a successful parse.
                if (double.IsNaN(order.Volume)) order.Volume = 0d;
                foreach (string item in G(StringResources.Bmd()).Split(',')) if (item.Length > 0) order.Events.Add(item);
                foreach (string item in G(StringResources.Bmh()).Split(',')) if (item.Length > 0) order.Warnings.Add(item);
                foreach (string item in G(StringResources.BmI()).Split(',')) if (item.Length > 0) order.Notes.Add(item);
                // Range rules: ticket, generation and priority must not be negative, the retry
                // count must be exactly 1 or -1, and the status must equal one of three resource
                // values. Any breach rejects the record with one generic error.
                if (order.Ticket < 0 || (order.RetryCount != 1 && order.RetryCount != -1) || order.Generation < 0 || order.Priority < 0
                    || (order.Status != StringResources.ayL() && order.Status != StringResources.axK() && order.Status != StringResources.axk()))
                {
                    error = StringResources.BmV();
                    return null;
                }
                return order;
            }
            catch (Exception e)
            {
                error = StringResources.Bmv() + e.GetType().Name + StringResources.aN();
                return null;
            }
        }

        static string ReadText(string path)
        {
            // With ThrowOnRead set, every ReadFile fails. In Save this makes the temporary-file
            // verification fail, so Save deletes the file, restores the ticket and returns false.
            if (ThrowOnRead) throw new IOException(StringResources.aGW());
            return File.ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>
        /// Chains reading, parsing and an identity check, and prefixes each error with the file
        /// name. Read exceptions are caught and returned as error text, and parse failures arrive
        /// through Parse's error output.
        /// </summary>
        static TradeOrder ReadFile(string path, string symbol, string account, out string error)
        {
            string text;
            try { text = ReadText(path); }
            catch (Exception e) { error = Path.GetFileName(path) + StringResources.aGw() + e.Message + StringResources.aN(); return null; }
            string parseError;
            TradeOrder order = Parse(text, out parseError);
            if (order == null) { error = Path.GetFileName(path) + StringResources.LP() + parseError; return null; }
            // Decoded names are compared with the unsanitized arguments. "EUR/USD" and "EUR.USD"
            // both sanitize to "EUR_USD" and share a file, so without this check one symbol could
            // load the other's record.
            if (order.Symbol != symbol || order.Account != account) { error = Path.GetFileName(path) + StringResources.BmW(); return null; }
            error = StringResources.B();
            return order;
        }

        /// <summary>
        /// Reads the live file, its backup and a leftover temporary file, and returns the valid copy with the highest ticket.
        /// </summary>
        /// <param name="symbol">Instrument symbol.</param>
        /// <param name="account">Trading account name.</param>
        /// <param name="found">True when any of the files exists.</param>
        /// <param name="error">Reasons for every copy that was rejected.</param>
        /// <returns>The newest valid record, or null.</returns>
        public static TradeOrder Load(string symbol, string account, out bool found, out string error)
        {
            lock (LockObj)
            {
                found = false; error = StringResources.B();
                string file = BuildFilePath(symbol, account);
                if (string.IsNullOrEmpty(file)) { error = StringResources.aGb(); return null; }
                TradeOrder best = null;
                var errors = new List<string>();
                // Candidates are tried in the order live, backup, temporary. Only a strictly
                // higher ticket replaces best, so on a tie the earlier candidate wins and the live
                // file beats its backup.
                foreach (string candidate in new string[] { file, file + StringResources.aGf(), file + StringResources.Bl() })
                {
                    bool exists;
                    // If the existence check itself throws, the copy is treated as present, so the
                    // read attempt records why it is unusable instead of skipping it silently.
                    try { exists = File.Exists(candidate); }
                    catch { exists = true; }
                    if (!exists) continue;
                    // found means a copy exists, not that one was valid. With only a corrupt live
                    // file, Load returns null, sets found to true and puts the parse error in
                    // error.
                    found = true;
                    string readError;
                    TradeOrder order = ReadFile(candidate, symbol, account, out readError);
                    if (order == null) errors.Add(readError);
                    else if (best == null || order.Ticket > best.Ticket) best = order;
                }
                error = string.Join(StringResources.a(), errors.ToArray());
                return best;
            }
        }

        /// <summary>
        /// Raises the ticket above every stored copy, writes a temporary file, verifies it and replaces the live file,
        /// keeping a backup.
        /// </summary>
        /// <param name="order">Record to store; its ticket is restored when saving fails.</param>
        /// <param name="error">Reason for a failure, empty on success.</param>
        /// <returns>True when the live file was replaced.</returns>
        public static bool Save(TradeOrder order, out string error)
        {
            lock (LockObj)
            {
                error = StringResources.B();
                string file = BuildFilePath(order.Symbol, order.Account);
                if (string.IsNullOrEmpty(file)) { error = StringResources.aGb(); return false; }
                string tmp = file + StringResources.Bl();
                string backup = file + StringResources.aGf();
                // Kept so the caller's object gets its old ticket back if any later step throws.
                // On success the object keeps the raised ticket.
                long originalTicket = order.Ticket;
                try
                {
                    long highest = originalTicket;
                    // Missing, unreadable or invalid copies are skipped, so only valid records for
                    // this symbol and account push the ticket up. Example: an order ticket of 5, a
                    // live copy at 7 and a backup at 6 give highest = 7 and a new ticket of 8.
                    foreach (string candidate in new string[] { file, backup, tmp })
                    {
                        try
                        {
                            if (File.Exists(candidate))
                            {
                                string ignored;
                                TradeOrder existing = ReadFile(candidate, order.Symbol, order.Account, out ignored);
                                if (existing != null && existing.Ticket > highest) highest = existing.Ticket;
                            }
                        }
                        catch { }
                    }
                    order.Ticket = highest + 1;
                    var payload = Serialize(order);
                    Directory.CreateDirectory(StorageDirectory);
                    // No byte-order mark is written, so the file begins directly with the header
                    // that Parse checks.
                    var bytes = new UTF8Encoding(false).GetBytes(payload);
                    // FileShare.None blocks other openers during the write. Flush(true) pushes the
                    // bytes to disk before the verification read.
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { fs.Write(bytes, 0, bytes.Length); fs.Flush(true); }
                    // Verify the temporary file before it replaces the live one.
                    string verifyError;
                    var verified = ReadFile(tmp, order.Symbol, order.Account, out verifyError);
                    // Reading back and re-serializing must reproduce the payload exactly. This
                    // catches a damaged write as well as a record that Parse rejects, such as a
                    // retry count other than 1 or -1, before the live file is touched.
                    if (verified == null || Serialize(verified) != payload)
                    {
                        try { File.Delete(tmp); } catch { }
                        throw new IOException(StringResources.Bmw() + verifyError + StringResources.aN());
                    }
                    string liveError;
                    // The live file is replaced in place only when it holds a valid record, so a
                    // corrupt live file never becomes the backup over a good one.
                    bool liveValid = File.Exists(file) && ReadFile(file, order.Symbol, order.Account, out liveError) != null;
                    if (liveValid)
                    {
                        // File.Replace moves the live file to the backup name and the temporary
                        // file to the live name in one call, with metadata errors ignored. If that
                        // call fails, the copy and delete steps below do the same work in separate
                        // steps.
                        try { File.Replace(tmp, file, backup, true); }
                        catch (Exception)
                        {
                            File.Copy(file, backup, true);
                            File.Copy(tmp, file, true);
                            File.Delete(tmp);
                        }
                    }
                    else
                    {
                        // An invalid live file is renamed aside with a UTC tick suffix instead of
                        // being deleted. Once it is gone from the live name, the temporary file
                        // can be moved onto that name.
                        if (File.Exists(file)) File.Move(file, file + StringResources.aGG() + DateTime.UtcNow.Ticks.ToString(EN));
                        File.Move(tmp, file);
                        string backupError;
                        // The backup is refreshed from the new live file only when it is missing
                        // or invalid, so a good older backup is left in place.
                        if (!File.Exists(backup) || ReadFile(backup, order.Symbol, order.Account, out backupError) == null) File.Copy(file, backup, true);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // Any failure, including the verification IOException thrown above, restores
                    // the ticket and reports the exception message instead of throwing.
                    order.Ticket = originalTicket;
                    error = e.Message;
                    return false;
                }
            }
        }
    }
}
