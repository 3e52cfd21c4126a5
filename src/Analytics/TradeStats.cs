/*
 * Summarizes closed trades into R-multiple statistics, and keeps a folder of setup files plus a
 * folder of result JSON files. TradeStats.FromTrades makes one pass over the trades and skips any
 * whose ResultR is NaN. ToReport then turns the totals into a dictionary of rounded numbers, lists
 * and strings. SetupStore builds every path under the static RootDir, which must be set first:
 * with an empty root, Scan returns nothing and Save returns an error. Scan caches its list under a
 * lock, and Save and MoveToTrash clear that cache so the next Scan rereads the disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Indicators;
using Resources;

namespace Analytics
{
    public sealed class TradeStats
    {
        public int Count;
        public int Wins;
        public int Losses;
        public double SumR;
        public double GrossProfit;
        public double GrossLoss;
        /// <summary>
        /// Largest fall, in R, from the running peak of cumulative R. The peak starts at zero, so
        /// losses before any win also count as drawdown.
        /// </summary>
        public double MaxDrawdown;
        /// <summary>
        /// Holds a running sum during FromTrades and becomes an average only at the end, when it is
        /// divided by Count; AvgMaxAdverse works the same way.
        /// </summary>
        public double AvgMaxFavorable;
        /// <summary>
        /// BestR and WorstR stay NaN until the first counted trade, so FromTrades can tell "no
        /// value yet" apart from a real result.
        /// </summary>
        public double BestR = double.NaN;
        public double AvgMaxAdverse;
        public double WorstR = double.NaN;
        public int MaxLosingStreak;
        /// <summary>
        /// Keyed by entry hour, 0 to 23. Each array holds trade count, summed R and win count, in
        /// that order.
        /// </summary>
        public readonly SortedDictionary<int, double[]> ByHour = new SortedDictionary<int, double[]>();
        /// <summary>
        /// Uses the same three slots as the ByHour buckets: count, summed R and wins. Trades with
        /// Direction greater than zero land here and all others in ShortStats.
        /// </summary>
        public double[] LongStats = new double[3];
        public double[] ShortStats = new double[3];
        /// <summary>
        /// Sentinels that the first trade's entry time replaces in both fields. They stay as they
        /// are when Count is zero, which ToReport checks before formatting.
        /// </summary>
        public DateTime FirstTime = DateTime.MaxValue;
        public DateTime LastTime = DateTime.MinValue;

        public double WinRate
        {
            // A percentage, not a fraction: 3 wins out of 4 trades gives 75. It is NaN when
            // nothing was counted.
            get { return Count > 0 ? 100.0 * Wins / Count : double.NaN; }
        }

        public double ProfitFactor
        {
            // With GrossProfit 3.0 and GrossLoss 1.5 this gives 2. With no losses but some profit
            // it is positive infinity, and with neither it is NaN; ToReport turns both of those
            // into null.
            get { return GrossLoss > 0 ? GrossProfit / GrossLoss : (GrossProfit > 0 ? double.PositiveInfinity : double.NaN); }
        }

        public double AvgR
        {
            get { return Count > 0 ? SumR / Count : double.NaN; }
        }

        /// <summary>
        /// Trades are used in the order they are enumerated, which matters for MaxDrawdown and
        /// MaxLosingStreak.
        /// </summary>
        public static TradeStats FromTrades(IEnumerable<Trade> trades)
        {
            TradeStats stats = new TradeStats();
            double equity = 0;
            double peak = 0;
            int streak = 0;
            foreach (Trade trade in trades)
            {
                // NaN marks a trade that never got a result, such as one TradeTracker rejected at
                // fill. It is left out of every total, including Count.
                if (double.IsNaN(trade.ResultR))
                {
                    continue;
                }
                stats.Count++;
                double result = trade.ResultR;
                stats.SumR += result;
                // A result of exactly zero takes the else branch, so it counts as a loss and
                // lengthens the losing streak.
                if (result > 0)
                {
                    stats.Wins++;
                    stats.GrossProfit += result;
                    streak = 0;
                }
                else
                {
                    stats.Losses++;
                    stats.GrossLoss += -result;
                    streak++;
                    stats.MaxLosingStreak = Math.Max(stats.MaxLosingStreak, streak);
                }
                // Example: results +1, -2, +0.5 give equity 1, -1, -0.5 and a peak of 1, so
                // MaxDrawdown ends at 2.
                equity += result;
                peak = Math.Max(peak, equity);
                stats.MaxDrawdown = Math.Max(stats.MaxDrawdown, peak - equity);
                stats.AvgMaxFavorable += trade.MaxFavorableR;
                stats.AvgMaxAdverse += trade.MaxAdverseR;
                // The first counted result seeds both BestR and WorstR, replacing their NaN start
                // values.
                stats.BestR = double.IsNaN(stats.BestR) ? result : Math.Max(stats.BestR, result);
                stats.WorstR = double.IsNaN(stats.WorstR) ? result : Math.Min(stats.WorstR, result);
                int hour = trade.EntryTime.Hour;
                double[] bucket;
                // Creates an hour's bucket the first time a trade enters in that hour. The
                // SortedDictionary keeps the hours in ascending order for ToReport.
                if (!stats.ByHour.TryGetValue(hour, out bucket))
                {
                    bucket = new double[3];
                    stats.ByHour[hour] = bucket;
                }
                bucket[0]++;
                bucket[1] += result;
                if (result > 0) { bucket[2]++; }
                // Picks the array by reference, so the increments below update LongStats or
                // ShortStats directly.
                double[] side = (trade.Direction > 0) ? stats.LongStats : stats.ShortStats;
                side[0]++;
                side[1] += result;
                if (result > 0) { side[2]++; }
                if (trade.EntryTime < stats.FirstTime) { stats.FirstTime = trade.EntryTime; }
                if (trade.EntryTime > stats.LastTime) { stats.LastTime = trade.EntryTime; }
            }
            // Turns the two sums into averages. When Count is zero both stay 0 rather than
            // dividing by zero.
            if (stats.Count > 0) { stats.AvgMaxFavorable /= stats.Count; stats.AvgMaxAdverse /= stats.Count; }
            return stats;
        }

        public Dictionary<string, object> ToReport()
        {
            // Maps NaN and infinities to null and rounds everything else to 3 decimals, so
            // properties that are undefined on empty input serialize as null.
            System.Func<double, object> round = delegate(double value)
            {
                return (double.IsNaN(value) || double.IsInfinity(value)) ? (object)null : Math.Round(value, 3);
            };
            Dictionary<string, object> byHour = new Dictionary<string, object>();
            foreach (KeyValuePair<int, double[]> entry in ByHour)
            {
                // Hour keys are formatted with a resource pattern in the invariant culture. Each
                // value is a list of count, summed R rounded to 3 places, and wins.
                byHour[entry.Key.ToString(StringResources.yK(), CultureInfo.InvariantCulture)] = new List<object> { entry.Value[0], Math.Round(entry.Value[1], 3), entry.Value[2] };
            }
            // Counts are boxed as doubles, so every number in the report has one numeric type. The
            // first and last entry times are formatted only when Count > 0, which leaves the
            // DateTime sentinels out.
            return new Dictionary<string, object> {
                { StringResources.abx(), (double)Count },
                { StringResources.bZI(), (double)Wins },
                { StringResources.bZi(), (double)Losses },
                { StringResources.bZJ(), round(WinRate) },
                { StringResources.bZj(), round(ProfitFactor) },
                { StringResources.bZK(), round(AvgR) },
                { StringResources.bZk(), round(SumR) },
                { StringResources.bZL(), round(MaxDrawdown) },
                { StringResources.bZl(), (double)MaxLosingStreak },
                { StringResources.bZM(), round(AvgMaxFavorable) },
                { StringResources.bZm(), round(AvgMaxAdverse) },
                { StringResources.bZN(), round(BestR) },
                { StringResources.bZn(), round(WorstR) },
                { StringResources.bZO(), new List<object> { LongStats[0], Math.Round(LongStats[1], 3), LongStats[2] } },
                { StringResources.bZo(), new List<object> { ShortStats[0], Math.Round(ShortStats[1], 3), ShortStats[2] } },
                { StringResources.bZP(), byHour },
                { StringResources.bWj(), Count > 0 ? FirstTime.ToString(StringResources.LB(), CultureInfo.InvariantCulture) : StringResources.B() },
                { StringResources.bWm(), Count > 0 ? LastTime.ToString(StringResources.LB(), CultureInfo.InvariantCulture) : StringResources.B() }
            };
        }
    }

    // ==================================================================
    // Biblioteca de .scsetup: persistencia JSON + carpeta de resultados
    // JSON. Los .scsetup del sistema se siembran si faltan.
    // ==================================================================
    public sealed class SetupEntry
    {
        /// <summary>
        /// Null when the file could not be parsed or its Code repeats one from an earlier file in
        /// the scan; Error then holds the reason.
        /// </summary>
        public SetupProfile Setup;
        /// <summary>
        /// UTC write time from the file system, left at its default if reading it failed.
        /// </summary>
        public DateTime LastWrite;
        public string Path = StringResources.B();
        public string Error = StringResources.B();
    }

    public static class SetupStore
    {
        public const string Extension = ".scsetup";

        public static string Trash
        {
            get { return Path.Combine(RootDir, StringResources.bZp()); }
        }

        public static string ResultsDir
        {
            get { return Path.Combine(RootDir, StringResources.BCi()); }
        }

        /// <summary>
        /// Empty by default. Scan, Save and EnsureDefaults check for an empty value; the other
        /// methods combine paths onto it as it is.
        /// </summary>
        public static string RootDir = StringResources.B();

        /// <summary>
        /// Guards cachedEntries, cachedSignature and lastScanUtc between concurrent callers of
        /// Scan, Save and MoveToTrash.
        /// </summary>
        private static readonly object Sync = new object();
        private static List<SetupEntry> cachedEntries;
        /// <summary>
        /// File names joined with their UTC write ticks, in sorted order. If it is unchanged, the
        /// cached list is reused without reading any file.
        /// </summary>
        private static string cachedSignature = StringResources.B();
        private static DateTime lastScanUtc = DateTime.MinValue;
        /// <summary>
        /// Goes up only when files are actually read and parsed, not when a cached list is
        /// returned.
        /// </summary>
        public static long ScanCount;

        /// <summary>
        /// Lista la carpeta desde disco. Si se listo hace menos de un segundo, o si
        /// nada cambio en los archivos (mismo nombre + marca de tiempo), devuelve la
        /// ultima lista en vez de releer los JSON. <paramref name="force"/>
        /// ignora el cache. ScanCount = listados reales (para logs).
        /// </summary>
        public static List<SetupEntry> Scan(bool force)
        {
            lock (Sync)
            {
                // Throttle: within one second of the last scan, the cached list is returned
                // without even listing the folder.
                if (!force && cachedEntries != null && (DateTime.UtcNow - lastScanUtc).TotalSeconds < 1)
                {
                    // Hands out a new List each time so callers can add or remove items without
                    // changing the cache. The SetupEntry objects inside are still shared.
                    return new List<SetupEntry>(cachedEntries);
                }
                // Updated before the root check, so an empty root also restarts the one-second
                // window.
                lastScanUtc = DateTime.UtcNow;
                if (string.IsNullOrEmpty(RootDir))
                {
                    return new List<SetupEntry>();
                }
                try { Directory.CreateDirectory(RootDir); } catch { }
                string[] files;
                // A listing failure is treated as an empty folder rather than an error.
                try { files = Directory.GetFiles(RootDir, StringResources.bZQ()); } catch { files = new string[0]; }
                // Sorting makes the signature stable and decides which of two files with the same
                // Code comes first and is kept.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                StringBuilder signature = new StringBuilder();
                foreach (string file in files)
                {
                    DateTime written;
                    // An unreadable write time becomes MinValue in the signature instead of
                    // stopping the scan.
                    try { written = File.GetLastWriteTimeUtc(file); } catch { written = DateTime.MinValue; }
                    signature.Append(file).Append('|').Append(written.Ticks).Append(';');
                }
                if (!force && cachedEntries != null && signature.ToString() == cachedSignature)
                {
                    return new List<SetupEntry>(cachedEntries);
                }
                // Stored before parsing, so a failed parse is not retried until a file's name or
                // write time changes.
                cachedSignature = signature.ToString();
                ScanCount++;
                List<SetupEntry> entries = new List<SetupEntry>();
                foreach (string file in files)
                {
                    SetupEntry entry = new SetupEntry { Path = file };
                    try { entry.LastWrite = File.GetLastWriteTimeUtc(file); } catch { }
                    try
                    {
                        string error;
                        entry.Setup = SetupProfile.Load(File.ReadAllText(file, Encoding.UTF8), out error);
                        // Notes receives the full file path, which Save also does after writing.
                        if (entry.Setup == null) { entry.Error = error; }
                        else { entry.Setup.Notes = file; }
                    }
                    catch (Exception ex)
                    {
                        entry.Error = ex.Message;
                    }
                    // Only the first file, in sorted order, that yields a given Code keeps its
                    // Setup. Later ones stay in the list with an error and a null Setup.
                    if (entry.Setup != null && entries.Exists(delegate(SetupEntry other) { return other.Setup != null && other.Setup.Code == entry.Setup.Code; }))
                    {
                        entry.Error = StringResources.bZq() + entry.Setup.Code + StringResources.bZR();
                        entry.Setup = null;
                    }
                    entries.Add(entry);
                }
                cachedEntries = entries;
                return new List<SetupEntry>(entries);
            }
        }

        public static string GetSetupPath(string code)
        {
            // The code goes through ToFileName first, so characters not allowed in file names
            // cannot reach the path.
            return Path.Combine(RootDir, ToFileName(code) + StringResources.bZr());
        }

        /// <summary>
        /// Replaces each character in Path.GetInvalidFileNameChars with '_'; for example "a/b"
        /// becomes "a_b". A null name is handled through the resource fallback.
        /// </summary>
        private static string ToFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder result = new StringBuilder();
            foreach (char ch in name ?? StringResources.B())
            {
                result.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            }
            return result.ToString();
        }

        /// <summary>Guarda (copia de respaldo del anterior si existia). null si OK.</summary>
        public static string Save(SetupProfile profile, bool checkExisting)
        {
            try
            {
                if (string.IsNullOrEmpty(RootDir))
                {
                    return StringResources.bZS();
                }
                Directory.CreateDirectory(RootDir);
                // Code falls back to a slug of Label. If that is also empty, the save is refused
                // with an error message.
                if (profile.Code.Length == 0) { profile.Code = SetupProfile.ToSlug(profile.Label); }
                if (profile.Code.Length == 0) { return StringResources.bZs(); }
                string path = GetSetupPath(profile.Code);
                if (checkExisting && File.Exists(path))
                {
                    // Si lo guardado bajo este codigo tiene otro hash, se toma la
                    // siguiente version a partir de la del archivo en disco.
                    string prev;
                    SetupProfile existing = SetupProfile.Load(File.ReadAllText(path, Encoding.UTF8), out prev);
                    // If the file on disk cannot be parsed, existing is null, no version bump
                    // happens, and the file is overwritten.
                    if (existing != null && existing.ComputeHash() != profile.ComputeHash())
                    {
                        // The bump starts from the Owner on disk, not the incoming one: "1.4" on
                        // disk gives "1.5" whatever profile.Owner held.
                        profile.Owner = NextVersionName(existing.Owner);
                    }
                }
                // Set before ToJson so the timestamp is written into the file.
                profile.UpdatedAt = DateTime.UtcNow;
                // Escritura atomica: temp en la misma carpeta + rename.
                string tmp = path + StringResources.Bl();
                File.WriteAllText(tmp, profile.ToJson(), new UTF8Encoding(false));
                // The previous file is first copied aside under a resource suffix, replacing any
                // older backup, and then deleted, because File.Move will not overwrite an existing
                // target.
                if (File.Exists(path))
                {
                    File.Copy(path, path + StringResources.aGf(), true);
                    File.Delete(path);
                }
                File.Move(tmp, path);
                // Notes receives the saved path, as Scan does.
                profile.Notes = path;
                lock (Sync)
                {
                    // A null list defeats both shortcuts in Scan, so the next call rereads the
                    // disk even within the one-second window.
                    cachedEntries = null;
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>Siguiente version de un texto "mayor.menor"; si no lo es, se anade un sufijo.</summary>
        public static string NextVersionName(string version)
        {
            // Only the first two dot-separated parts are read: "1.4" gives "1.5", "2.9" gives
            // "2.10", and "1.4.7" gives "1.5". Text that is not numeric keeps its value and gets
            // the suffix instead.
            string[] parts = (version ?? StringResources.BLH()).Split('.');
            int major, minor;
            if (parts.Length >= 2 && int.TryParse(parts[0], out major) && int.TryParse(parts[1], out minor))
            {
                return major + StringResources.F() + (minor + 1);
            }
            return (version ?? StringResources.Br()) + StringResources.bZT();
        }

        /// <summary>Mueve el .scsetup a Trash.</summary>
        public static string MoveToTrash(SetupProfile profile)
        {
            try
            {
                // Resolves the path from the profile's Code through GetSetupPath, so the code is
                // sanitized the same way Save sanitized it.
                string path = GetSetupPath(profile.Code);
                if (!File.Exists(path))
                {
                    return StringResources.bZt();
                }
                Directory.CreateDirectory(Trash);
                // The trashed name is the sanitized code plus a local-time stamp in a resource
                // format, so the original file name in RootDir becomes free again.
                File.Move(path, Path.Combine(Trash, ToFileName(profile.Code) + StringResources.Bb() + DateTime.Now.ToString(StringResources.aeZ(), CultureInfo.InvariantCulture) + StringResources.bZr()));
                lock (Sync)
                {
                    cachedEntries = null;
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>Primer indice libre a partir de uno existente + sufijo N.</summary>
        public static string UniquePath(string code)
        {
            // Returns a code, not a path, despite the name; callers pass it on to GetSetupPath.
            if (!File.Exists(GetSetupPath(code)))
            {
                return code;
            }
            // Tries suffixes 2 to 998. If "abc" and "abc" with suffix 2 both exist, the code with
            // suffix 3 is returned.
            for (int number = 2; number < 999; number++)
            {
                string candidate = code + StringResources.Ba() + number;
                if (!File.Exists(GetSetupPath(candidate)))
                {
                    return candidate;
                }
            }
            // When all 997 numbered candidates are taken, six characters of a new GUID make the
            // code unique instead.
            return code + StringResources.Ba() + Guid.NewGuid().ToString(StringResources.Ur()).Substring(0, 6);
        }

        /// <summary>
        /// Imports an outside file into RootDir. It returns null with setup set on success, or a
        /// message with setup null on failure.
        /// </summary>
        public static string Load(string file, out SetupProfile setup)
        {
            setup = null;
            try
            {
                string error;
                SetupProfile loaded = SetupProfile.Load(File.ReadAllText(file, Encoding.UTF8), out error);
                if (loaded == null)
                {
                    return error;
                }
                if (loaded.Code.Length == 0) { loaded.Code = SetupProfile.ToSlug(loaded.Label); }
                // Sanitizing here makes the Code match the name of the file it will be saved
                // under.
                loaded.Code = ToFileName(loaded.Code);
                string path = GetSetupPath(loaded.Code);
                if (File.Exists(path))
                {
                    string existingError;
                    SetupProfile existing = SetupProfile.Load(File.ReadAllText(path, Encoding.UTF8), out existingError);
                    if (existing != null && existing.ComputeHash() == loaded.ComputeHash())
                    {
                        // Identical content already exists, so setup is set to the copy on disk
                        // even though a non-null message is returned. Callers must check setup as
                        // well as the return value.
                        setup = existing;
                        return StringResources.bZU() + loaded.ComputeHash() + StringResources.aN();
                    }
                    // A different setup already holds this code, so the import gets a free code
                    // and a marked label rather than overwriting it.
                    loaded.Code = UniquePath(loaded.Code);
                    loaded.Label += StringResources.bZu();
                }
                loaded.Status = VelneFenLib.Auto.ScUsEstado.REGISTRO;
                loaded.Reference = StringResources.bZV() + DateTime.Now.ToString(StringResources.am(), CultureInfo.InvariantCulture);
                // checkExisting is false because the code is now free or newly chosen; Save also
                // clears the Scan cache.
                string saveError = Save(loaded, false);
                if (saveError != null)
                {
                    return saveError;
                }
                setup = loaded;
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Writes to any path the caller gives, without a temp file, a backup or clearing the Scan
        /// cache.
        /// </summary>
        public static string SaveTo(SetupProfile profile, string path)
        {
            try
            {
                File.WriteAllText(path, profile.ToJson(), new UTF8Encoding(false));
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static string ResultPath(string setupName, string key)
        {
            StringBuilder safe = new StringBuilder();
            string text = key ?? StringResources.B();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // Every character that is not a letter or digit becomes '_', so "ES 5m/x" gives
                // "ES_5m_x". The setup name only has invalid file name characters replaced.
                safe.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            }
            return Path.Combine(ResultsDir, ToFileName(setupName) + StringResources.wt() + safe + StringResources.BC());
        }

        /// <summary>
        /// Replaces the result file through a temp file as Save does, but keeps no backup. Any
        /// failure is silently ignored.
        /// </summary>
        public static void SaveResult(string setupName, string key, string json)
        {
            try
            {
                Directory.CreateDirectory(ResultsDir);
                string path = ResultPath(setupName, key);
                string tmp = path + StringResources.Bl();
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tmp, path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Todos los JSON de resultado cuyo archivo empieza por el nombre dado.
        /// </summary>
        public static List<Dictionary<string, object>> LoadResults(string setupName)
        {
            // Returns an empty list if the folder is missing. A file that cannot be read or
            // parsed, or whose top-level JSON is not an object, is skipped.
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
            try
            {
                if (!Directory.Exists(ResultsDir))
                {
                    return results;
                }
                foreach (string file in Directory.GetFiles(ResultsDir, ToFileName(setupName) + StringResources.bZv()))
                {
                    try
                    {
                        Dictionary<string, object> result = Licensing.JsonReader.Parse(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
                        if (result != null)
                        {
                            results.Add(result);
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return results;
        }

        /// <summary>
        /// Siembra los .scsetup del sistema si no existen; un archivo de marca
        /// indica cada siembra ya hecha.
        /// </summary>
        public static void EnsureDefaults()
        {
            try
            {
                if (string.IsNullOrEmpty(RootDir))
                {
                    return;
                }
                Directory.CreateDirectory(RootDir);
                // Each seeding pass has its own marker file, so a profile the user later deletes
                // is not seeded again.
                string marker = Path.Combine(RootDir, StringResources.bZW());
                if (!File.Exists(marker))
                {
                    foreach (SetupProfile profile in StrategyTemplates.GetAllStrategies())
                    {
                        // Existing files are never overwritten, so user edits to a seeded code
                        // survive.
                        if (!File.Exists(GetSetupPath(profile.Code)))
                        {
                            Save(profile, false);
                        }
                    }
                    // The marker is written even if some Save calls returned errors, so failed
                    // profiles are not retried on later runs.
                    File.WriteAllText(marker, DateTime.UtcNow.ToString(StringResources.BqR(), CultureInfo.InvariantCulture));
                }
            }
            catch { }
            // Segunda siembra, con su propia marca.
            {
                // Runs even if the first pass threw. When RootDir is empty, the return above has
                // already skipped it.
                try
                {
                    string marker = Path.Combine(RootDir, StringResources.bZw());
                    if (File.Exists(marker))
                    {
                        return;
                    }
                    foreach (SetupProfile profile in StrategyTemplates.GetSecondaryStrategies())
                    {
                        if (!File.Exists(GetSetupPath(profile.Code)))
                        {
                            Save(profile, false);
                        }
                    }
                    File.WriteAllText(marker, DateTime.UtcNow.ToString(StringResources.BqR(), CultureInfo.InvariantCulture));
                }
                catch { }
            }
        }
    }
}
