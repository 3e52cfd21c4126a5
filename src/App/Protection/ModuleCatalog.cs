/*
 * Defines per-suite tables of module entries and the lookups that map view keys and data-series
 * titles onto them. GetEntries picks one of three static arrays by suite, and the other lookups
 * search only that array. ResolveModuleName finds an entry by the longest matching prefix of a
 * series title. IsSpecialModule finds an entry by its exact id and reports whether it sits in the
 * tI category. NormalizeModuleName and IsDefaultModuleId work on plain keys and never consult the
 * tables.
 */
using System;
using Resources;
using VelneFenLib;

namespace App.Protection
{
    /// <summary>
    /// Pure metadata: an id, a category heading, a display name and the
    /// data-series prefixes the module is matched under.
    /// </summary>
    public sealed class ModuleEntry
    {
        public readonly string Id;
        public readonly string Category;
        public readonly string DisplayName;
        /// <summary>
        /// Matched with an ordinal StartsWith in ResolveModuleName. An entry built with no prefixes
        /// gets an empty array, so it can be found by id but never resolved from a series title.
        /// </summary>
        public readonly string[] Prefixes;

        public ModuleEntry(string id, string category, string displayName, params string[] prefixes)
        {
            Id = id;
            Category = category;
            DisplayName = displayName;
            // Only an explicit null reaches this fallback, because omitting the params arguments
            // already yields an empty array. Either way, the loops in ResolveModuleName need no
            // null check.
            Prefixes = prefixes ?? new string[0];
        }
    }

    /// <summary>
    /// Module entries available for each suite.
    /// </summary>
    public static class ModuleCatalog
    {
        /// <summary>
        /// Canonical form of a view or module key: trimmed, and the default tab for a missing key.
        /// </summary>
        public static string NormalizeModuleName(string name)
        {
            // Whitespace-only input also trims to empty, so it gets the acg resource value just
            // like a blank key.
            string value = (name ?? StringResources.B()).Trim();
            return value.Length == 0 ? StringResources.acg() : value;
        }

        public static bool IsDefaultModuleId(string name)
        {
            // Ordinal equality against the ul resource value. Entries with that id exist in
            // AutoEntries and MceProEntries, inside their VE-category group, but not in
            // DefaultEntries.
            return name == StringResources.ul();
        }

        public static bool IsSpecialEntry(ModuleEntry module)
        {
            // A null entry returns false. Only AutoEntries has tI-category entries (three of
            // them), so this is false for every entry of the other two suites.
            return module != null && module.Category == StringResources.tI();
        }

        public static bool IsSpecialModule(ScSuiteModule suite, string seriesTitle)
        {
            if (string.IsNullOrEmpty(seriesTitle)) return false;

            // Only one character is removed when the title starts with the HK resource value,
            // whatever that value's length. The rest is then compared to ids exactly, not by
            // prefix.
            string series = seriesTitle.StartsWith(StringResources.HK(), StringComparison.Ordinal)
                ? seriesTitle.Substring(1) : seriesTitle;

            // The first entry whose id matches decides the result. A title that matches no id
            // falls through to false.
            foreach (ModuleEntry module in GetEntries(suite))
                if (module.Id == series) return IsSpecialEntry(module);

            return false;
        }

        /// <summary>Longest-prefix match.</summary>
        public static string ResolveModuleName(ScSuiteModule suite, string seriesTitle)
        {
            if (string.IsNullOrEmpty(seriesTitle)) return null;

            string best = null;
            int bestLen = 0;
            // Every prefix of every entry in the suite's table is tried. The strict greater-than
            // keeps the earlier entry when two matches are equally long, and it means an empty
            // prefix never matches. For example, prefixes "AB" and "ABC" tested against "ABCD"
            // pick the entry owning "ABC", with bestLen 3. The result stays null when nothing
            // matches.
            foreach (ModuleEntry module in GetEntries(suite))
                foreach (string prefix in module.Prefixes)
                    if (prefix.Length > bestLen
                        && seriesTitle.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        best = module.Id;
                        bestLen = prefix.Length;
                    }

            return best;
        }

        public static ModuleEntry[] GetEntries(ScSuiteModule suite)
        {
            // Any suite other than MCEPro and Auto, including an undefined enum value, gets
            // DefaultEntries. The shared static array itself is returned, so a change to its
            // elements is seen by every later lookup.
            switch (suite)
            {
                case ScSuiteModule.MCEPro: return MceProEntries;
                case ScSuiteModule.Auto:   return AutoEntries;
                default:                   return DefaultEntries;
            }
        }

        /// <summary>
        /// Order matters: IsSpecialModule stops at the first id match, and ResolveModuleName keeps
        /// the earlier entry on a tie. Only the uU and ux entries carry prefixes, so
        /// ResolveModuleName for the Auto suite can return only those two ids. The nine VE-category
        /// entries at the end repeat exactly in MceProEntries, and editing one copy leaves the
        /// other unchanged.
        /// </summary>
        public static readonly ModuleEntry[] AutoEntries = new[]
        {
            new ModuleEntry(StringResources.uM(), StringResources.um(), StringResources.uN()),
            new ModuleEntry(StringResources.un(), StringResources.um(), StringResources.uO()),
            new ModuleEntry(StringResources.uo(), StringResources.um(), StringResources.uP()),
            new ModuleEntry(StringResources.up(), StringResources.um(), StringResources.uQ()),
            new ModuleEntry(StringResources.uq(), StringResources.uR(), StringResources.ur()),
            new ModuleEntry(StringResources.uS(), StringResources.uR(), StringResources.us()),
            new ModuleEntry(StringResources.uT(), StringResources.tI(), StringResources.ut()),
            new ModuleEntry(StringResources.uU(), StringResources.tI(), StringResources.uu(),
                  StringResources.uV(), StringResources.uv(), StringResources.uW(),
                  StringResources.uw(), StringResources.uX()),
            new ModuleEntry(StringResources.ux(), StringResources.tI(), StringResources.uY(),
                  StringResources.uy()),
            new ModuleEntry(StringResources.uZ(), StringResources.uz(), StringResources.VA()),
            new ModuleEntry(StringResources.Va(), StringResources.uz(), StringResources.VB()),
            new ModuleEntry(StringResources.Vb(), StringResources.uz(), StringResources.VC()),
            new ModuleEntry(StringResources.Vc(), StringResources.uz(), StringResources.VD()),
            new ModuleEntry(StringResources.Vd(), StringResources.VE(), StringResources.Ve()),
            new ModuleEntry(StringResources.VF(), StringResources.VE(), StringResources.Vf()),
            new ModuleEntry(StringResources.VG(), StringResources.VE(), StringResources.Vg()),
            new ModuleEntry(StringResources.ul(), StringResources.VE(), StringResources.VH()),
            new ModuleEntry(StringResources.Vh(), StringResources.VE(), StringResources.VI()),
            new ModuleEntry(StringResources.Vi(), StringResources.VE(), StringResources.VJ()),
            new ModuleEntry(StringResources.Vj(), StringResources.VE(), StringResources.VK()),
            new ModuleEntry(StringResources.Vk(), StringResources.VE(), StringResources.VL()),
            new ModuleEntry(StringResources.Vl(), StringResources.VE(), StringResources.VM()),
        };

        /// <summary>
        /// The uM id appears here with the VN category and no prefixes, while the other tables give
        /// it different categories or prefixes. The nine VE-category entries match those in
        /// AutoEntries.
        /// </summary>
        public static readonly ModuleEntry[] MceProEntries = new[]
        {
            new ModuleEntry(StringResources.Vm(), StringResources.VN(), StringResources.Vn()),
            new ModuleEntry(StringResources.VO(), StringResources.VN(), StringResources.Vo()),
            new ModuleEntry(StringResources.VP(), StringResources.VN(), StringResources.Vp()),
            new ModuleEntry(StringResources.uM(), StringResources.VN(), StringResources.VQ()),
            new ModuleEntry(StringResources.Vq(), StringResources.VN(), StringResources.VR()),
            new ModuleEntry(StringResources.Vr(), StringResources.VN(), StringResources.VS(),
                  StringResources.Vs()),
            new ModuleEntry(StringResources.VT(), StringResources.Vt(), StringResources.VU()),
            new ModuleEntry(StringResources.Vu(), StringResources.Vt(), StringResources.VV()),
            new ModuleEntry(StringResources.Vv(), StringResources.Vt(), StringResources.VW()),
            new ModuleEntry(StringResources.Vw(), StringResources.Vt(), StringResources.VX()),
            new ModuleEntry(StringResources.mG(), StringResources.tR(), StringResources.Vx()),
            new ModuleEntry(StringResources.VY(), StringResources.tR(), StringResources.Vy(),
                  StringResources.VZ(), StringResources.Vz()),
            new ModuleEntry(StringResources.hV(), StringResources.tR(), StringResources.vA(),
                  StringResources.va()),
            new ModuleEntry(StringResources.vB(), StringResources.tR(), StringResources.vb(),
                  StringResources.vC()),
            new ModuleEntry(StringResources.DF(), StringResources.tR(), StringResources.vc(),
                  StringResources.vD()),
            new ModuleEntry(StringResources.vd(), StringResources.tR(), StringResources.vE(),
                  StringResources.ve(), StringResources.vF()),
            new ModuleEntry(StringResources.vf(), StringResources.UK(), StringResources.vG(),
                  StringResources.vg(), StringResources.vH(), StringResources.vh(),
                  StringResources.vI(), StringResources.vi()),
            new ModuleEntry(StringResources.vJ(), StringResources.UK(), StringResources.vj(),
                  StringResources.vK(), StringResources.vk()),
            new ModuleEntry(StringResources.vL(), StringResources.UK(), StringResources.vl(),
                  StringResources.vM()),
            new ModuleEntry(StringResources.vm(), StringResources.uR(), StringResources.vN()),
            new ModuleEntry(StringResources.vn(), StringResources.uR(), StringResources.vO()),
            new ModuleEntry(StringResources.vo(), StringResources.uR(), StringResources.vP()),
            new ModuleEntry(StringResources.Vd(), StringResources.VE(), StringResources.Ve()),
            new ModuleEntry(StringResources.VF(), StringResources.VE(), StringResources.Vf()),
            new ModuleEntry(StringResources.VG(), StringResources.VE(), StringResources.Vg()),
            new ModuleEntry(StringResources.ul(), StringResources.VE(), StringResources.VH()),
            new ModuleEntry(StringResources.Vh(), StringResources.VE(), StringResources.VI()),
            new ModuleEntry(StringResources.Vi(), StringResources.VE(), StringResources.VJ()),
            new ModuleEntry(StringResources.Vj(), StringResources.VE(), StringResources.VK()),
            new ModuleEntry(StringResources.Vk(), StringResources.VE(), StringResources.VL()),
            new ModuleEntry(StringResources.Vl(), StringResources.VE(), StringResources.VM()),
            new ModuleEntry(StringResources.vp(), StringResources.uR(), StringResources.vQ(),
                  StringResources.vq()),
        };

        /// <summary>
        /// Every entry here has at least one prefix, so each can be resolved from a series title.
        /// The table has no tI, VE or ul-id entries, so IsSpecialModule is always false and
        /// IsDefaultModuleId matches no id in it.
        /// </summary>
        public static readonly ModuleEntry[] DefaultEntries = new[]
        {
            new ModuleEntry(StringResources.vR(), StringResources.vr(), StringResources.vS(),
                  StringResources.vs(), StringResources.vT()),
            new ModuleEntry(StringResources.vt(), StringResources.vr(), StringResources.vU(),
                  StringResources.vu()),
            new ModuleEntry(StringResources.vV(), StringResources.vr(), StringResources.vv(),
                  StringResources.vW(), StringResources.vw()),
            new ModuleEntry(StringResources.hV(), StringResources.tR(), StringResources.vX(),
                  StringResources.vx()),
            new ModuleEntry(StringResources.vY(), StringResources.tR(), StringResources.vy(),
                  StringResources.vZ(), StringResources.vz()),
            new ModuleEntry(StringResources.WA(), StringResources.tR(), StringResources.Wa(),
                  StringResources.WB()),
            new ModuleEntry(StringResources.Wb(), StringResources.tR(), StringResources.WC(),
                  StringResources.Wc()),
            new ModuleEntry(StringResources.un(), StringResources.tR(), StringResources.WD(),
                  StringResources.Wd()),
            new ModuleEntry(StringResources.uM(), StringResources.VN(), StringResources.WE(),
                  StringResources.We()),
            new ModuleEntry(StringResources.WF(), StringResources.Wf(), StringResources.WG(),
                  StringResources.Wg()),
            new ModuleEntry(StringResources.DF(), StringResources.Wf(), StringResources.WH(),
                  StringResources.Wh(), StringResources.WI()),
            new ModuleEntry(StringResources.Wi(), StringResources.Wf(), StringResources.WJ(),
                  StringResources.Wj()),
            new ModuleEntry(StringResources.WK(), StringResources.Wf(), StringResources.Wk(),
                  StringResources.WL()),
            new ModuleEntry(StringResources.Wl(), StringResources.uR(), StringResources.WM(),
                  StringResources.Wm(), StringResources.WN()),
        };
    }
}
