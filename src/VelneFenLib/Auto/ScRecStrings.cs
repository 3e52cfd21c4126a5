using Resources;

namespace VelneFenLib.Auto
{
    /// <summary>
    /// Recovery status texts shown when an orphan order cancel ends. The texts are hidden: each member reads
    /// its own StringResources slot (11938 to 11940, a range no accessor uses) the way the accessors
    /// in src/Resources do, so no plain text stands here.
    /// </summary>
    internal static class ScRecStrings
    {
        public static string OrphanCancelNoConfirm() { return StringResources.Cache[11938] ?? StringResources.oaa(11938, 0, 0); }
        public static string OrphanCancelFilled() { return StringResources.Cache[11939] ?? StringResources.oaa(11939, 0, 0); }
        public static string CancelNoFill() { return StringResources.Cache[11940] ?? StringResources.oaa(11940, 0, 0); }
    }
}
