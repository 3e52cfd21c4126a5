/*
 * Groups scan sessions by product name and builds display titles for them. GroupByProduct buckets
 * sessions into SuiteGroup objects under a cleaned name, in case-insensitive sorted order, and
 * GroupNames lists those names. FilterByModule picks the sessions of one module whose product
 * matches a family, falling back to a comparison of known-family resolutions. PickName keeps the
 * current selection when it is still offered.
 */
using System;
using System.Collections.Generic;
using Analysis;
using App.Protection;
using Resources;
using VelneFenLib;

namespace Licensing2
{
    public static class SuiteGroups
    {
        public const string AllInstrumentsLabel = "(todos los instrumentos)";

        public static string ModuleTitle(ScSuiteModule module)
        {
            switch (module)
            {
                case ScSuiteModule.MCEPro: return StringResources.Yb();
                case ScSuiteModule.Auto: return StringResources.YC();
            }
            return StringResources.YB();
        }

        public static string GroupTitle(ScSuiteModule module, string name)
        {
            string trimmed = (name ?? StringResources.B()).Trim();
            // The name part becomes YE() when it is blank or equals Yd(); the default module adds
            // YF() and any other module adds Ye().
            return StringResources.Yc() + ModuleTitle(module) + StringResources.YD()
                + (trimmed.Length > 0 && trimmed != StringResources.Yd() ? trimmed : StringResources.YE())
                + (module == default(ScSuiteModule) ? StringResources.YF() : StringResources.Ye())
                + StringResources.Yf();
        }

        public static List<SuiteGroup> GroupByProduct(IEnumerable<ScanSession> sessions)
        {
            // Ordinal case-insensitive keys put "Abc" and "abc" in one group, named with the
            // spelling of the first session seen.
            SortedDictionary<string, SuiteGroup> groups = new SortedDictionary<string, SuiteGroup>(StringComparer.OrdinalIgnoreCase);
            if (sessions != null)
            {
                foreach (ScanSession session in sessions)
                {
                    // Sessions that are null or have no target are skipped.
                    if (session == null || session.Target == null) continue;
                    string name = CleanName(session.Target.Product);
                    SuiteGroup group;
                    if (!groups.TryGetValue(name, out group))
                    {
                        group = new SuiteGroup { Name = name };
                        groups[name] = group;
                    }
                    group.ModulesFor(session.Target.Module).Add(session);
                }
            }
            return new List<SuiteGroup>(groups.Values);
        }

        public static string CleanName(string name)
        {
            string trimmed = (name ?? StringResources.B()).Trim();
            // Blank or null product names all fall under YG(), so they form a single group.
            if (trimmed.Length <= 0) return StringResources.YG();
            return trimmed;
        }

        public static List<string> GroupNames(IEnumerable<ScanSession> sessions)
        {
            List<string> names = new List<string>();
            foreach (SuiteGroup group in GroupByProduct(sessions))
                names.Add(group.Name);
            return names;
        }

        public static List<ScanSession> FilterByModule(IEnumerable<ScanSession> sessions, ScSuiteModule module, string family)
        {
            List<ScanSession> result = new List<ScanSession>();
            if (sessions != null)
            {
                foreach (ScanSession session in sessions)
                {
                    if (session != null && session.Target != null && session.Target.Module == module && FamilyCatalog.MatchesFamily(family, session.Target.Product))
                        result.Add(session);
                }
            }
            // The fallback runs only when the direct pass found nothing and the family is neither
            // an empty key nor a family key. It then keeps sessions of the same module whose
            // product resolves to the same known family as the given text.
            if (result.Count == 0 && sessions != null && !FamilyCatalog.IsEmptyKey(family) && !FamilyCatalog.IsFamilyKey(family))
            {
                string known = FamilyCatalog.ResolveKnownFamily(family);
                foreach (ScanSession session in sessions)
                {
                    if (session != null && session.Target != null && session.Target.Module == module && FamilyCatalog.ResolveKnownFamily(session.Target.Product) == known)
                        result.Add(session);
                }
            }
            return result;
        }

        /// <summary>
        /// Yd() as the current value is returned even if it is not in names. Any other current
        /// value is matched case-insensitively and returned in the list's spelling; otherwise the
        /// first name is returned, or Yd() when the list is empty. names must not be null.
        /// </summary>
        public static string PickName(List<string> names, string current)
        {
            if (!string.IsNullOrEmpty(current))
            {
                if (current == StringResources.Yd()) return StringResources.Yd();
                foreach (string name in names)
                {
                    if (string.Equals(name, current, StringComparison.OrdinalIgnoreCase))
                        return name;
                }
            }
            if (names.Count <= 0) return StringResources.Yd();
            return names[0];
        }
    }
}
