/*
 * Keeps process-wide state behind one lock: a reference count per scope key, plus bounded memories
 * of signal ids and object references already handled. Callers pair Increment with Decrement to
 * hold a scope open and query it with Contains or GetKeys. They check IsRegistered before acting
 * and call Register afterwards, so the same signal or object is not processed twice. Clear drops
 * all three collections.
 */
using System;
using System.Collections.Generic;

namespace App.Trading.Zones
{
    /// <summary>
    /// Registro liviano, compartido por el proceso, de claves activas (con conteo) y de señales/referencias ya marcadas.
    /// </summary>
    public static class KeyRegistry
    {
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Keys compare case-insensitively, and a key exists only while its count is at least one.
        /// </summary>
        private static readonly Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> notifiedSignals = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Matched by reference identity with a linear scan; beyond 3000 entries the oldest is
        /// evicted.
        /// </summary>
        private static readonly List<object> paintedReferences = new List<object>();

        public static void Increment(string scope)
        {
            if (string.IsNullOrEmpty(scope)) return;
            // A missing key leaves current at 0, so the first call stores 1.
            lock (syncRoot) { int current; counts.TryGetValue(scope, out current); counts[scope] = current + 1; }
        }

        public static void Decrement(string scope)
        {
            if (string.IsNullOrEmpty(scope)) return;
            lock (syncRoot)
            {
                int current;
                if (!counts.TryGetValue(scope, out current)) return;
                // Unknown keys are ignored, so counts never go negative: two increments followed
                // by three decrements remove the key on the second decrement and ignore the third.
                if (current <= 1) counts.Remove(scope); else counts[scope] = current - 1;
            }
        }

        public static bool Contains(string scope)
        {
            if (string.IsNullOrEmpty(scope)) return false;
            lock (syncRoot) { return counts.ContainsKey(scope); }
        }

        public static List<string> GetKeys()
        {
            // Returns a copy, so callers can iterate without holding the lock.
            lock (syncRoot) { return new List<string>(counts.Keys); }
        }

        /// <summary>Marca la referencia y/o el Id de señal como ya vistos. Los conjuntos se acotan para no crecer sin límite.</summary>
        public static void Register(object owner, string signalId)
        {
            if (owner == null && string.IsNullOrEmpty(signalId)) return;
            lock (syncRoot)
            {
                if (!string.IsNullOrEmpty(signalId)) notifiedSignals.Add(signalId);
                if (owner != null)
                {
                    bool known = false;
                    foreach (object existing in paintedReferences)
                    {
                        if (ReferenceEquals(existing, owner)) { known = true; break; }
                    }
                    if (!known)
                    {
                        paintedReferences.Add(owner);
                        if (paintedReferences.Count > 3000) paintedReferences.RemoveAt(0);
                    }
                }
                // Past 20000 entries the id set is emptied all at once, after which earlier ids
                // read as unseen.
                if (notifiedSignals.Count > 20000) notifiedSignals.Clear();
            }
        }

        public static bool IsRegistered(object owner, string signalId)
        {
            lock (syncRoot)
            {
                // A known id or a known reference is enough on its own.
                if (!string.IsNullOrEmpty(signalId) && notifiedSignals.Contains(signalId)) return true;
                if (owner != null)
                {
                    foreach (object existing in paintedReferences)
                    {
                        if (ReferenceEquals(existing, owner)) return true;
                    }
                }
                return false;
            }
        }

        public static void Clear()
        {
            lock (syncRoot) { counts.Clear(); notifiedSignals.Clear(); paintedReferences.Clear(); }
        }
    }
}
