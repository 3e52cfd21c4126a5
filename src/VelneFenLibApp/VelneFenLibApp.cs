using Resources;

namespace VelneFenLibApp
{
    /// <summary>
    /// Texts of the strategy's recovery code: log kinds, messages and formats. The texts are
    /// hidden: each member reads its own StringResources slot (11900 to 11937, a range no
    /// accessor uses) the way the accessors in src/Resources do, so no plain text stands here.
    /// GHH, UjH and WLX are texts other code reads through an existing accessor, so they read
    /// that accessor; MKW starts with HHC, the prefix the code looks for to clear it.
    /// </summary>
    internal static class VelneFenLibApp
    {
        public static string AUI { get { return StringResources.Cache[11900] ?? StringResources.oaa(11900, 0, 0); } }
        public static string AoR { get { return StringResources.Cache[11901] ?? StringResources.oaa(11901, 0, 0); } }
        public static string BIC { get { return StringResources.Cache[11902] ?? StringResources.oaa(11902, 0, 0); } }
        public static string BW { get { return StringResources.Cache[11903] ?? StringResources.oaa(11903, 0, 0); } }
        public static string DVF { get { return StringResources.Cache[11904] ?? StringResources.oaa(11904, 0, 0); } }
        public static string FGC { get { return StringResources.Cache[11905] ?? StringResources.oaa(11905, 0, 0); } }
        public static string GAB { get { return StringResources.Cache[11906] ?? StringResources.oaa(11906, 0, 0); } }
        public static string GAJ { get { return StringResources.Cache[11907] ?? StringResources.oaa(11907, 0, 0); } }
        public static string GAL { get { return StringResources.Cache[11908] ?? StringResources.oaa(11908, 0, 0); } }
        // A new recovery record starts with the pending status RecordStore accepts.
        public static string GHH { get { return StringResources.ayL(); } }
        public static string GWA { get { return StringResources.Cache[11910] ?? StringResources.oaa(11910, 0, 0); } }
        public static string HGQ { get { return StringResources.Cache[11911] ?? StringResources.oaa(11911, 0, 0); } }
        public static string HHC { get { return StringResources.Cache[11912] ?? StringResources.oaa(11912, 0, 0); } }
        public static string HJF { get { return StringResources.Cache[11913] ?? StringResources.oaa(11913, 0, 0); } }
        public static string HJM { get { return StringResources.Cache[11914] ?? StringResources.oaa(11914, 0, 0); } }
        public static string HJN { get { return StringResources.Cache[11915] ?? StringResources.oaa(11915, 0, 0); } }
        public static string HKB { get { return StringResources.Cache[11916] ?? StringResources.oaa(11916, 0, 0); } }
        public static string HMC { get { return StringResources.Cache[11917] ?? StringResources.oaa(11917, 0, 0); } }
        public static string HMI { get { return StringResources.Cache[11918] ?? StringResources.oaa(11918, 0, 0); } }
        public static string HML { get { return StringResources.Cache[11919] ?? StringResources.oaa(11919, 0, 0); } }
        public static string HMT { get { return StringResources.Cache[11920] ?? StringResources.oaa(11920, 0, 0); } }
        public static string HMU { get { return StringResources.Cache[11921] ?? StringResources.oaa(11921, 0, 0); } }
        public static string HRM { get { return StringResources.Cache[11922] ?? StringResources.oaa(11922, 0, 0); } }
        public static string IED { get { return StringResources.Cache[11923] ?? StringResources.oaa(11923, 0, 0); } }
        public static string IGW { get { return StringResources.Cache[11924] ?? StringResources.oaa(11924, 0, 0); } }
        public static string ILA { get { return StringResources.Cache[11925] ?? StringResources.oaa(11925, 0, 0); } }
        public static string IPB { get { return StringResources.Cache[11926] ?? StringResources.oaa(11926, 0, 0); } }
        public static string JHG { get { return StringResources.Cache[11927] ?? StringResources.oaa(11927, 0, 0); } }
        public static string JID { get { return StringResources.Cache[11928] ?? StringResources.oaa(11928, 0, 0); } }
        public static string JIJ { get { return StringResources.Cache[11929] ?? StringResources.oaa(11929, 0, 0); } }
        public static string JJE { get { return StringResources.Cache[11930] ?? StringResources.oaa(11930, 0, 0); } }
        public static string JQC { get { return StringResources.Cache[11931] ?? StringResources.oaa(11931, 0, 0); } }
        // The no-stop critical message; RecAudit clears recCritical when it starts with HHC.
        public static string MKW { get { return HHC + (StringResources.Cache[11932] ?? StringResources.oaa(11932, 0, 0)); } }
        public static string OGE { get { return StringResources.Cache[11933] ?? StringResources.oaa(11933, 0, 0); } }
        public static string OGS { get { return StringResources.Cache[11934] ?? StringResources.oaa(11934, 0, 0); } }
        // The entry price format of the trade key, the same key RecClosedDuringOutage books.
        public static string UjH { get { return StringResources.Ll(); } }
        public static string UsL { get { return StringResources.Cache[11936] ?? StringResources.oaa(11936, 0, 0); } }
        // A resolved record gets the closed status, so it is not booked again.
        public static string WLX { get { return StringResources.axk(); } }
    }
}
