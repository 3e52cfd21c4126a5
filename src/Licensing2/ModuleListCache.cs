using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Resources;

namespace Licensing2 // ======================== shared persistent data ========================
{
    public static class ModuleListCache
    {
        private static long sequence;
        public static System.Action<string, string> WriteCallback;
        // ── cache -- immutable set + version; GET is a lock + dictionary read, no disk.
        private static readonly object cacheLock = new object();
        private static readonly Dictionary<string, SymbolFilter> cache = new Dictionary<string, SymbolFilter>(StringComparer.OrdinalIgnoreCase);
        // master switch for reading and writing the per-module files.
        public static bool PersistEnabled = true;
        // cache key -> (Module, Instrument, CtxSuffix) provenance for the flush; swapped
        // under cacheLock in tandem with cache so a flush always labels its own keys.
        private static readonly Dictionary<string, string[]> provenance = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // seq -> (Module, Instrument, CtxSuffix) recorded by SetOrigin.
        private static readonly Dictionary<string, string[]> origins = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // coordination keys -> the token that claimed them; compared by reference identity.
        private static readonly Dictionary<string, object> claims = new Dictionary<string, object>(StringComparer.Ordinal);
        // ── state ──
        public static string Dir {
            // Any failure resolving the storage directory yields the empty-string result. Callers
            // treat a zero length as "do not persist".
            get { try { string dir = global::App.Protection.SuiteStorage.DefaultDirectory; return string.IsNullOrEmpty(dir) ? StringResources.B() : Path.Combine(global::App.Protection.SuiteStorage.SuiteDir, StringResources.ws()); } catch { return StringResources.B(); } }
        }
        // cache key of a (module, instrument) pair
        private static string BuildKey(VelneFenLib.ScSuiteModule m, string inst)
        {
            return m.ToString() + StringResources.p() + (inst ?? StringResources.B()).Trim();
        }
        public static string GetKeyPath(string contextId)              // context suffix for a context id
        {
            if (string.IsNullOrEmpty(contextId)) return StringResources.B();
            string fp = UserSettings.GetValue(contextId);
            // A context id with no stored value is used as its own suffix. A stored value is
            // prefixed so that resolved suffixes cannot collide with raw ids.
            if (fp == null) return contextId;   // nothing stored for this id -- used as-is
            return StringResources.wT() + fp;
        }
        private static string BuildContextKey(VelneFenLib.ScSuiteModule m, string inst, string contextId)
        {
            string suffix = GetKeyPath(contextId);
            if (suffix.Length > 0) return BuildKey(m, inst) + StringResources.p() + suffix;         // per-context row
            return BuildKey(m, inst);                                                   // no-context fallback
        }
        private static string GetContextFilePath(VelneFenLib.ScSuiteModule m, string inst, string ctxSuffix)       // per-(module,instrument,context) filename
        {
            string basePath = GetModuleFilePath(m, inst);
            if (basePath.Length == 0 || string.IsNullOrEmpty(ctxSuffix)) return basePath;             // no ctx suffix => same path as the module file
            var sb = new StringBuilder();
            foreach (char ch in ctxSuffix) sb.Append(char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_');
            // Drops the last four characters of the module path, which assumes a four-character
            // extension. The context name goes in between, with every character other than a
            // letter, digit or '-' turned into '_'.
            return basePath.Substring(0, basePath.Length - 4) + StringResources.wt() + sb + StringResources.wU();
        }
        // one opaque coordination key per visible chart.
        public static string NewUniqueId()
        {
            return StringResources.wu() + Guid.NewGuid().ToString(StringResources.Ur()).Substring(0, 12);
        }
        // Atomic claim (first claimer wins, the SAME token keeps it). true = we own it now.
        public static bool TryClaim(string seq, object token)
        {
            if (string.IsNullOrEmpty(seq) || token == null) return false;
            lock (cacheLock)
            {
                object existing;
                // A second claim with the same token returns true, while any other token is
                // refused until Release. Tokens are compared by reference, so an equal but
                // distinct object does not match.
                if (claims.TryGetValue(seq, out existing)) return object.ReferenceEquals(existing, token);
                claims[seq] = token; return true;
            }
        }
        public static void Release(string seq, object token)                              // release a key iff we still hold it
        {
            if (string.IsNullOrEmpty(seq)) return;
            // Only the holding token can release a key. A release with a different token, or for
            // an unclaimed key, does nothing.
            lock (cacheLock) { object t; if (claims.TryGetValue(seq, out t) && object.ReferenceEquals(t, token)) claims.Remove(seq); }
        }
        public static void SetOrigin(string seq, VelneFenLib.ScSuiteModule module, string instrument, string ctxSuffix)   // a producer resolved this seq -> (Module,Instrument,CtxSuffix)
        {
            if (string.IsNullOrEmpty(seq)) return;
            lock (cacheLock) { origins[seq] = new[] { module.ToString(), instrument ?? StringResources.B(), ctxSuffix ?? StringResources.B() }; }
        }
        public static string GetOriginValue(string seq)       // the CtxSuffix recorded for that seq's producer
        {
            if (string.IsNullOrEmpty(seq)) return StringResources.B();
            string[] v;
            lock (cacheLock) { return origins.TryGetValue(seq, out v) ? v[2] : StringResources.B(); }
        }
        private static List<string> ReadHiddenLines(string p, out bool sharedFile)      // trimmed lines of one file; sharedFile = file existed
        {
            // Any read or IO failure is swallowed, so an unreadable file yields an empty list with
            // sharedFile possibly already true, which stops the caller from falling back to the
            // module set.
            var list = new List<string>(); sharedFile = false;
            try
            {
                if (PersistEnabled && p.Length > 0 && File.Exists(p))
                {
                    sharedFile = true;
                    foreach (string l in File.ReadAllLines(p, Encoding.UTF8))
                    { string t = l.Trim(); if (t.Length > 0 && !t.StartsWith(StringResources.uE(), StringComparison.Ordinal)) list.Add(t); }
                }
            }
            catch { }
            return list;
        }
        // per-context read: per-context file first, else fallback to the per-(module,instrument) set.
        public static SymbolFilter GetPathSet(VelneFenLib.ScSuiteModule m, string inst, string ctxSuffix)
        {
            if (string.IsNullOrEmpty(ctxSuffix)) return LoadModuleSet(m, inst);
            string key = BuildContextKey(m, inst, ctxSuffix), bare = GetKeyPath(ctxSuffix);
            SymbolFilter hit; lock (cacheLock) { if (cache.TryGetValue(key, out hit)) return hit; }
            bool sharedFile; List<string> merged = ReadHiddenLines(GetContextFilePath(m, inst, bare), out sharedFile);
            // The cache key and file name use the resolved suffix. When it differs from the raw
            // one, a set cached or saved under the raw suffix is tried before seeding from the
            // module set.
            if (!sharedFile && bare != ctxSuffix)
            {                                                // fallback: entries cached under the raw context suffix
                SymbolFilter alt; lock (cacheLock) { cache.TryGetValue(BuildKey(m, inst) + StringResources.p() + ctxSuffix, out alt); }
                if (alt != null) { merged = new List<string>(alt.Hidden); sharedFile = true; }
                else merged = ReadHiddenLines(GetContextFilePath(m, inst, ctxSuffix), out sharedFile);
            }
            // When no per-context data exists, the context starts as a copy of the module set
            // minus the prefixed rows, so prefixed rows are never inherited from the module level.
            if (!sharedFile) { SymbolFilter legacy = LoadModuleSet(m, inst); merged = new List<string>(legacy.Hidden); merged.RemoveAll(HasHiddenPrefix); }   // seed from the module set, dropping prefixed rows
            lock (cacheLock)
            {
                // a concurrent per-ctx cold read may have populated it while we waited on the file read; reuse to keep reference-identity
                SymbolFilter cur; if (cache.TryGetValue(key, out cur)) return cur;
                SymbolFilter v = new SymbolFilter(merged, Interlocked.Increment(ref sequence));
                cache[key] = v; provenance[key] = new[] { m.ToString(), inst ?? StringResources.B(), bare };   // flush provenance
                return v;
            }
        }

        public static SymbolFilter PeekPathSet(VelneFenLib.ScSuiteModule m, string inst, string ctxSuffix)
        {
            if (string.IsNullOrEmpty(ctxSuffix)) return PeekModuleSet(m, inst);
            lock (cacheLock) { SymbolFilter cur; return cache.TryGetValue(BuildContextKey(m, inst, ctxSuffix), out cur) ? cur : SymbolFilter.Empty; }
        }   // this ctx's immutable set, or the empty set
        // Set a single key. Builds a NEW set tagged with the next seq and SWAPS the instance under the lock; then flushes it.
        public static void SetHiddenEntry(VelneFenLib.ScSuiteModule m, string inst, string ctxSuffix, string suffix, bool hide)
        {
            if (string.IsNullOrEmpty(ctxSuffix)) { SetHiddenItem(m, inst, suffix, hide); return; }   // no ctx suffix => module-level path
            string k = BuildContextKey(m, inst, ctxSuffix); SymbolFilter nv; List<string> cur;
            lock (cacheLock)
            {
                if (!cache.TryGetValue(k, out nv)) nv = SymbolFilter.Empty;       // seed from empty when this ctx hasn't been touched yet
                cur = new List<string>(nv.Hidden);
                // Default module ids are stored with a marker prefix and the logic is inverted. A
                // default id is listed when hidden, while a non-default id is listed when shown,
                // so for it an absent row means hidden.
                string key = global::App.Protection.ModuleCatalog.IsDefaultModuleId(suffix) ? StringResources.HK() + suffix : suffix;
                // Example: hide=true on a default id adds the prefixed row, but hide=true on a
                // non-default id removes the bare id.
                bool wantHidden = global::App.Protection.ModuleCatalog.IsDefaultModuleId(suffix) ? hide : !hide;
                if (wantHidden) { if (!cur.Contains(key)) cur.Add(key); }
                else cur.Remove(key);
                nv = new SymbolFilter(cur, Interlocked.Increment(ref sequence));
                cache[k] = nv; provenance[k] = new[] { m.ToString(), inst ?? StringResources.B(), GetKeyPath(ctxSuffix) };   // flush provenance
            }
            WriteContextFile(m, inst, GetKeyPath(ctxSuffix), k, nv);                       // flush this ctx's immutable set only
            try { global::App.Protection.CommandTracker.NotifyEntries(StringResources.wV()); } catch { }
        }
        public static void KeepHiddenPrefixed(VelneFenLib.ScSuiteModule m, string inst, string ctxSuffix)
        {
            if (string.IsNullOrEmpty(ctxSuffix)) { ResetModule(m, inst); return; }
            string key = BuildContextKey(m, inst, ctxSuffix); SymbolFilter nv, cur;
            lock (cacheLock)
            {
                cache.TryGetValue(key, out cur);
                var kept = new List<string>();
                // Only prefixed rows survive. When the context has never been cached, the result
                // is an empty set that is still written to disk.
                if (cur != null) foreach (string r in cur.Hidden) if (r.StartsWith(StringResources.wv(), StringComparison.Ordinal)) kept.Add(r);   // prefixed rows preserved
                nv = new SymbolFilter(kept, Interlocked.Increment(ref sequence));
                cache[key] = nv; provenance[key] = new[] { m.ToString(), inst ?? StringResources.B(), GetKeyPath(ctxSuffix) };   // flush provenance
            }
            WriteContextFile(m, inst, GetKeyPath(ctxSuffix), key, nv);                     // flush this ctx's immutable set only
            try { global::App.Protection.CommandTracker.NotifyEntries(StringResources.wV()); } catch { }
        }
        public static void ReplaceHidden(VelneFenLib.ScSuiteModule m, string inst, string ctxSuffix, List<string> rows)   // swap this ctx's prefixed rows for the given ones
        {
            string key = BuildContextKey(m, inst, ctxSuffix); SymbolFilter cur, nv;
            lock (cacheLock)
            {
                if (!cache.TryGetValue(key, out cur)) cur = SymbolFilter.Empty;
                var kept = new List<string>();
                foreach (string r in cur.Hidden) if (!r.StartsWith(StringResources.wv(), StringComparison.Ordinal)) kept.Add(r);  // non-prefixed rows preserved
                // The incoming rows are appended without any duplicate check.
                kept.AddRange(rows);
                nv = new SymbolFilter(kept, Interlocked.Increment(ref sequence));
                cache[key] = nv; provenance[key] = new[] { m.ToString(), inst ?? StringResources.B(), GetKeyPath(ctxSuffix) };
            }
            WriteContextFile(m, inst, GetKeyPath(ctxSuffix), key, nv);
        }
        // rows = (module, instrument, context); each touched ctx set is rebuilt from the module's entries, merged and flushed.
        public static void ApplyBatch(List<string[]> rows, bool hide)
        {
            foreach (string[] r in rows)
            {
                // Rows whose module name does not parse are skipped without any error.
                VelneFenLib.ScSuiteModule module; try { module = (VelneFenLib.ScSuiteModule)Enum.Parse(typeof(VelneFenLib.ScSuiteModule), r[0]); } catch { continue; }
                string key = BuildContextKey(module, r[1], r[2]);
                SymbolFilter v;
                lock (cacheLock)
                {
                    SymbolFilter cur; if (!cache.TryGetValue(key, out cur)) cur = SymbolFilter.Empty;
                    var kept = new List<string>();                                        // special entries and prefixed rows preserved
                    // Special entries and prefixed rows survive the rebuild. Every other row is
                    // recomputed from the module's entries for the requested mode.
                    foreach (string h in cur.Hidden) if (global::App.Protection.ModuleCatalog.IsSpecialModule(module, h) || h.StartsWith(StringResources.wv(), StringComparison.Ordinal)) kept.Add(h);
                    foreach (global::App.Protection.ModuleEntry m in global::App.Protection.ModuleCatalog.GetEntries(module))
                    { if (global::App.Protection.ModuleCatalog.IsSpecialEntry(m)) continue; bool isDefault = global::App.Protection.ModuleCatalog.IsDefaultModuleId(m.Id);
                      if (hide){ if (!isDefault && !kept.Contains(m.Id)) kept.Add(m.Id); }
                      else     { if (isDefault && !kept.Contains(StringResources.HK() + m.Id)) kept.Add(StringResources.HK() + m.Id); } }
                    v = new SymbolFilter(kept, Interlocked.Increment(ref sequence));
                    cache[key] = v; provenance[key] = new[] { module.ToString(), r[1], GetKeyPath(r[2]) };   // flush provenance
                }
                WriteContextFile(module, r[1], GetKeyPath(r[2]), key, v);                 // flush each touched ctx's set
            }
            try { global::App.Protection.CommandTracker.NotifyEntries(StringResources.wV()); } catch { }
        }
        public static string GetModuleFilePath(VelneFenLib.ScSuiteModule m, string inst)          // per-(module,instrument) filename
        {
            string dir = Dir;
            if (dir.Length == 0) return StringResources.B();
            var sb = new StringBuilder(); string s = (inst ?? StringResources.B()).Trim();
            foreach (char ch in s) sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            // Instrument characters other than letters and digits become '_'. An empty or blank
            // instrument uses a fixed placeholder name instead.
            return Path.Combine(dir, StringResources.wW() + m.ToString().ToUpperInvariant() + StringResources.Bb() + (sb.Length > 0 ? sb.ToString() : StringResources.ww()) + StringResources.wU());
        }

        // COLD READ: per-(module,instrument) file, lazy-populated; without a file the module defaults seed the set.
        public static SymbolFilter LoadModuleSet(VelneFenLib.ScSuiteModule m, string inst)
        {
            string key = BuildKey(m, inst);
            SymbolFilter hit; lock (cacheLock) { if (cache.TryGetValue(key, out hit)) return hit; }
            var list = new List<string>(); bool hadFile = false;
            try
            {
                string p = PersistEnabled ? GetModuleFilePath(m, inst) : StringResources.B();
                if (p.Length > 0 && File.Exists(p))
                {
                    hadFile = true;
                    foreach (string l in File.ReadAllLines(p, Encoding.UTF8))
                    { string t = l.Trim(); if (t.Length > 0 && !t.StartsWith(StringResources.uE(), StringComparison.Ordinal)) list.Add(t); }
                }
            }
            catch { }
            // With no module file, the set is seeded with every non-special, non-default entry id.
            // This only happens when the protection-state check passes, otherwise the set starts
            // empty.
            if (!hadFile && global::App.Protection.ProtectionState.MatchesClean(true))
                foreach (global::App.Protection.ModuleEntry r in global::App.Protection.ModuleCatalog.GetEntries(m)) { if (global::App.Protection.ModuleCatalog.IsSpecialEntry(r)) continue; if (!global::App.Protection.ModuleCatalog.IsDefaultModuleId(r.Id)) list.Add(r.Id); }
            lock (cacheLock)
            {
                // a concurrent cold read may have populated it while we waited on the file read; reuse to keep reference-identity
                SymbolFilter cur; if (cache.TryGetValue(key, out cur)) return cur;
                SymbolFilter v = new SymbolFilter(list, Interlocked.Increment(ref sequence)); cache[key] = v; return v;
            }
        }

        // READ-ONLY lookup: the cached set WITHOUT triggering a cold disk read; a miss is reported as the empty set.
        public static SymbolFilter PeekModuleSet(VelneFenLib.ScSuiteModule m, string inst) { lock (cacheLock) { SymbolFilter v; return cache.TryGetValue(BuildKey(m, inst), out v) ? v : SymbolFilter.Empty; } }

        // Set: build a NEW set tagged with the next seq, SWAP it in under the lock, then flush only this IMMUTABLE
        // snapshot (off-lock) to the module file.
        public static void SetHiddenItem(VelneFenLib.ScSuiteModule m, string inst, string suffix, bool hide)
        {
            string key = BuildKey(m, inst);
            SymbolFilter nv;
            lock (cacheLock)
            {
                SymbolFilter cur; if (!cache.TryGetValue(key, out cur)) cur = SymbolFilter.Empty;
                var list = new System.Collections.Generic.List<string>(cur.Hidden);
                bool isDefault = global::App.Protection.ModuleCatalog.IsDefaultModuleId(suffix);
                string row = isDefault ? StringResources.HK() + suffix : suffix;
                // Same inverted rule as SetHiddenEntry: the row's presence means hidden for
                // default ids and shown for the others.
                bool wantHidden = isDefault ? hide : !hide;
                if (wantHidden) { if (!list.Contains(row)) list.Add(row); }
                else list.Remove(row);
                nv = new SymbolFilter(list, Interlocked.Increment(ref sequence));
                cache[key] = nv;
            }
            WriteModuleFile(m, inst, nv);                        // file <- ONLY this immutable snapshot (off-lock), never the live object
            try { global::App.Protection.CommandTracker.NotifyEntries(StringResources.wV()); } catch { }
        }
        /// <summary>
        /// Re-stamps every cached set with a new sequence number without changing its rows. Any
        /// queued writes for the old numbers then fail their generation check and are dropped.
        /// </summary>
        public static void TouchAll() { lock (cacheLock) { foreach (string k in new System.Collections.Generic.List<string>(cache.Keys)) cache[k] = new SymbolFilter(cache[k].Hidden, Interlocked.Increment(ref sequence)); } try { global::App.Protection.CommandTracker.NotifyEntries(StringResources.wV()); } catch { } }

        // Rebuilds every cached set from its module's entries for the given mode, then flushes each staged set.
        public static void ApplyHiddenToAll(bool apply)
        {
            var staged = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, SymbolFilter>>();   // (key, staged set) under the lock; flushed off it
            lock (cacheLock)
            {
                var keys = new System.Collections.Generic.List<string>(cache.Keys);
                foreach (string key in keys)
                {
                    VelneFenLib.ScSuiteModule m;
                    if (!TryParseModule(key, out m)) continue;
                    var nv = new System.Collections.Generic.List<string>();
                    foreach (string r in cache[key].Hidden) if (global::App.Protection.ModuleCatalog.IsSpecialModule(m, r) || r.StartsWith(StringResources.wv(), StringComparison.Ordinal)) nv.Add(r);
                    foreach (global::App.Protection.ModuleEntry rec in global::App.Protection.ModuleCatalog.GetEntries(m)) { if (global::App.Protection.ModuleCatalog.IsSpecialEntry(rec)) continue; bool rh = global::App.Protection.ModuleCatalog.IsDefaultModuleId(rec.Id);
                        if (apply) { if (!rh && !nv.Contains(rec.Id)) nv.Add(rec.Id); } else { if (rh && !nv.Contains(StringResources.HK() + rec.Id)) nv.Add(StringResources.HK() + rec.Id); } }
                    SymbolFilter v = new SymbolFilter(nv, Interlocked.Increment(ref sequence)); cache[key] = v;              // STAGE
                    staged.Add(new System.Collections.Generic.KeyValuePair<string, SymbolFilter>(key, v)); // keep the staged set for its OWN flush
                }
            }
            // flush ONLY the staged sets (their immutable snapshots), never re-read the cache
            string[] rec2;
            foreach (System.Collections.Generic.KeyValuePair<string, SymbolFilter> sk in staged)
            { lock (cacheLock) { provenance.TryGetValue(sk.Key, out rec2); }
              VelneFenLib.ScSuiteModule sm;
              // Only the staged snapshots are written. If a newer change replaced a key in the
              // meantime, the generation check in the writer skips this stale one.
              if (TryParseModule(sk.Key, out sm)) { if (rec2 != null) WriteContextFile(sm, rec2[1], rec2[2], sk.Key, sk.Value); else WriteModuleFile(sm, sk.Key.Substring(sk.Key.IndexOf('|') + 1), sk.Value); } }
            try { global::App.Protection.CommandTracker.NotifyEntries(StringResources.wV()); } catch { }
        }
        private static bool TryParseModule(string k, out VelneFenLib.ScSuiteModule m)                     // module name in front of the first '|' of a cache key
        { m = VelneFenLib.ScSuiteModule.Auto; int i = k == null ? -1 : k.IndexOf('|'); if (i <= 0) return false;
          try { m = (VelneFenLib.ScSuiteModule)Enum.Parse(typeof(VelneFenLib.ScSuiteModule), k.Substring(0, i)); return true; } catch { return false; } }

        // RESET: replaces the module set with an empty one and flushes it.
        public static void ResetModule(VelneFenLib.ScSuiteModule m, string inst)
        { SymbolFilter v = new SymbolFilter(null, Interlocked.Increment(ref sequence));
          lock (cacheLock) { cache[BuildKey(m, inst)] = v; }
          WriteModuleFile(m, inst, v);                                               // flush the empty set to this instrument's file
          try { global::App.Protection.CommandTracker.NotifyEntries(StringResources.wV()); } catch { } }

        // Off-lock file write of one context's set; skipped if a newer set replaced it meanwhile.
        private static void WriteContextFile(VelneFenLib.ScSuiteModule m, string inst, string ctxSuffix, string key, SymbolFilter v)
        {
            string path = GetContextFilePath(m, inst, ctxSuffix);
            var sb = new StringBuilder(StringResources.wX());
            foreach (string s in v.Hidden) sb.Append(s).Append('\n');
            string text = sb.ToString();
            System.Action<string, string> sink = WriteCallback;
            // With a callback installed the text goes to it synchronously, and PersistEnabled and
            // the generation check are bypassed entirely.
            if (sink != null) { sink(path, text); return; }
            if (!PersistEnabled || path.Length == 0) return;
            // Capture the set's sequence number now. The queued work compares it against whatever
            // is cached when it runs, not when it was queued.
            long gen = v.Timestamp;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // publish under the cache lock, and only while this set is still the current one.
                    bool entered = false;
                    object gate = cacheLock;
                    try
                    {
                        Monitor.Enter(gate, ref entered);
                        SymbolFilter current;
                        // The generation check runs under cacheLock, so a newer set swapped in
                        // after this write was queued makes this write a no-op. A missing cache
                        // entry (for example after ClearAll) still lets the write go ahead.
                        if (cache.TryGetValue(key, out current) && current.Timestamp != gen) return;
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllText(path, text, Encoding.UTF8);
                    }
                    finally
                    {
                        if (entered) Monitor.Exit(gate);
                    }
                }
                catch { }
            });
        }
        // write ONE instrument's immutable snapshot off-lock; a stale write can't clobber a newer one
        private static void WriteModuleFile(VelneFenLib.ScSuiteModule m, string inst, SymbolFilter v)
        {
            string path = GetModuleFilePath(m, inst);
            var sb = new StringBuilder(StringResources.wx()); foreach (string s in v.Hidden) sb.Append(s).Append('\n');
            string text = sb.ToString();
            System.Action<string, string> sink = WriteCallback;                                  // callback reroutes the write
            if (sink != null) { sink(path, text); return; }
            if (!PersistEnabled || path.Length == 0) return;
            string key = BuildKey(m, inst);                         // close over THIS write's values (stable)
            long gen = v.Timestamp;                                                  // close over THIS write's set id  (stable)
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // same publication gate as the context file.
                    bool entered = false;
                    object gate = cacheLock;
                    try
                    {
                        Monitor.Enter(gate, ref entered);
                        SymbolFilter current;
                        // Same stale-write guard as the context file. Because both check and write
                        // happen under the lock, two queued writes for one key can never both
                        // land, and the surviving file always matches the newest set.
                        if (cache.TryGetValue(key, out current) && current.Timestamp != gen) return;
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllText(path, text, Encoding.UTF8);
                    }
                    finally
                    {
                        if (entered) Monitor.Exit(gate);
                    }
                }
                catch { }                                                              // best-effort
            });
        }

        // ── internals ──
        public static void ClearAll()
        {
            // Only the cached sets are dropped. Provenance, origins and claims remain, and the
            // next read reloads the sets from disk.
            lock (cacheLock) { cache.Clear(); }
        }
        private static bool HasHiddenPrefix(string h) { return h.StartsWith(StringResources.wv(), StringComparison.Ordinal); }
    }
}
