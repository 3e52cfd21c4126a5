using Resources;

namespace VelneFen
{
    /// <summary>
    /// Chart variant codes offered when a chart is launched, each with its roll code. The texts
    /// are hidden: each member reads its own StringResources slot (11945 to 11952, a range no
    /// accessor uses) the way the accessors in src/Resources do, so no plain text stands here.
    /// </summary>
    internal static class ScSecureCSuite
    {
        public static string VariantWatching { get { return StringResources.Cache[11945] ?? StringResources.oaa(11945, 0, 0); } }
        public static string VariantRoll { get { return StringResources.Cache[11946] ?? StringResources.oaa(11946, 0, 0); } }
        public static string VariantCritical { get { return StringResources.Cache[11947] ?? StringResources.oaa(11947, 0, 0); } }
        public static string VariantCriticalRoll { get { return StringResources.Cache[11948] ?? StringResources.oaa(11948, 0, 0); } }
        public static string VariantAlert { get { return StringResources.Cache[11949] ?? StringResources.oaa(11949, 0, 0); } }
        public static string VariantAlertRoll { get { return StringResources.Cache[11950] ?? StringResources.oaa(11950, 0, 0); } }
        public static string VariantCaution { get { return StringResources.Cache[11951] ?? StringResources.oaa(11951, 0, 0); } }
        public static string VariantCautionRoll { get { return StringResources.Cache[11952] ?? StringResources.oaa(11952, 0, 0); } }
    }
}
