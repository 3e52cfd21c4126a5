/*
 * Holds two unrelated static utilities. KeyRegistry builds normalized scope-and-name keys and
 * keeps a process-wide, lock-guarded map from each key to the owner that claimed it.
 * TimeZoneHelper picks the first available of three system time zones, converts times into it, and
 * formats a date that rolls forward after an evening cutoff. Calling ConvertToZone on the
 * FindTimeZone result before FormatBusinessDate applies that cutoff on the zone's clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;

namespace Overlays
{
    public static class KeyRegistry
    {
        /// <summary>
        /// Both parts are trimmed and upper-cased invariantly, with null read as B(). A name equal
        /// to CF() or PY() after normalization is replaced by aHW(), so those two names share one
        /// key.
        /// </summary>
        public static string BuildKey(string scope, string name)
        {
            string normalized = (name ?? StringResources.B()).Trim().ToUpperInvariant();
            string part = normalized == StringResources.CF() || normalized == StringResources.PY() ? StringResources.aHW() : normalized;
            return (scope ?? StringResources.B()).Trim().ToUpperInvariant() + StringResources.p() + part;
        }

        /// <summary>
        /// The first claim wins. Registering again with the same owner succeeds, while a different
        /// owner fails and receives the current holder in currentOwner. A null key throws from the
        /// dictionary lookup.
        /// </summary>
        public static bool TryRegister(string key, string owner, out string currentOwner)
        {
            lock (sync)
            {
                string existing;
                if (owners.TryGetValue(key, out existing) && existing != owner)
                {
                    currentOwner = existing;
                    return false;
                }
                owners[key] = owner;
                currentOwner = owner;
                return true;
            }
        }

        /// <summary>
        /// Only the owner recorded for a key can release it; other owners and null keys leave the
        /// map unchanged.
        /// </summary>
        public static void Unregister(string key, string owner)
        {
            lock (sync)
            {
                string existing;
                if (key != null && owners.TryGetValue(key, out existing) && existing == owner)
                    owners.Remove(key);
            }
        }

        public static string Find(string key)
        {
            lock (sync)
            {
                string existing;
                return owners.TryGetValue(key ?? StringResources.B(), out existing) ? existing : null;
            }
        }

        private static readonly object sync = new object();
        private static readonly Dictionary<string, string> owners = new Dictionary<string, string>();
    }

    public static class TimeZoneHelper
    {
        /// <summary>
        /// Tries the ids in order and returns the first one the system knows. Lookup exceptions are
        /// swallowed, and UTC is the fallback.
        /// </summary>
        public static TimeZoneInfo FindTimeZone()
        {
            string[] ids = new[] { StringResources.acl(), StringResources.acM(), StringResources.BXO() };
            foreach (string id in ids)
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(id);
                }
                catch
                {
                }
            }
            return TimeZoneInfo.Utc;
        }

        /// <summary>
        /// Local times go to UTC first, and Unspecified ones are read as UTC. A null zone means
        /// UTC, and a failed conversion returns the time as it stands after the Local step instead
        /// of throwing.
        /// </summary>
        public static DateTime ConvertToZone(DateTime time, TimeZoneInfo zone)
        {
            if (time.Kind == DateTimeKind.Local)
                time = time.ToUniversalTime();
            try
            {
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(time, DateTimeKind.Utc), zone ?? TimeZoneInfo.Utc);
            }
            catch
            {
                return time;
            }
        }

        /// <summary>
        /// Hours 18 and later count toward the next day, so 18:00 on the 5th formats as the 6th
        /// while 17:59 stays the 5th. The hour is read from the value exactly as given.
        /// </summary>
        public static string FormatBusinessDate(DateTime time)
        {
            if (time.Hour >= 18)
                time = time.AddDays(1d);
            return time.ToString(StringResources.LB(), CultureInfo.InvariantCulture);
        }
    }
}
