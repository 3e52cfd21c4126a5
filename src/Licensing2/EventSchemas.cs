using System;
using System.Collections.Generic;

namespace Licensing2
{
    /// <summary>
    /// Registry of the licence schemas this build accepts, by key and level. It holds none, so no
    /// licence parsed against it is reported as registered.
    /// </summary>
    public static class EventSchemas
    {
        private static readonly HashSet<string> Registered = new HashSet<string>(StringComparer.Ordinal);

        public static bool IsRegistered(string key, int level)
        {
            if (string.IsNullOrEmpty(key)) return false;
            lock (Registered) return Registered.Contains(key + "|" + level);
        }
    }
}
