using System;
using System.Collections.Generic;
using Analysis;
using Resources;

namespace App.Protection
{
    public static class AlertSummary
    {
        /// <summary>
        /// Known instrument families among the given names, each once, in KnownFamilies order.
        /// Names that resolve to the fallback family are left out.
        /// </summary>
        public static List<string> FilterKnownNames(List<string> names)
        {
            List<string> result = new List<string>();
            if (names == null) return result;
            HashSet<string> resolved = new HashSet<string>(StringComparer.Ordinal);
            foreach (string name in names) if (!string.IsNullOrEmpty(name)) resolved.Add(FamilyCatalog.ResolveKnownFamily(name));
            foreach (string family in FamilyCatalog.KnownFamilies)
                if (family != StringResources.aCG() && resolved.Contains(family)) result.Add(family);
            return result;
        }
    }
}
