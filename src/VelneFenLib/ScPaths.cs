using Resources;

namespace VelneFenLib
{
    /// <summary>
    /// Folder, file name and line texts of the shared view-state file. The texts are hidden: each member reads
    /// its own StringResources slot (11941 to 11944, a range no accessor uses) the way the accessors
    /// in src/Resources do, so no plain text stands here.
    /// </summary>
    internal static class ScPaths
    {
        public static string WatchDir { get { return StringResources.Cache[11941] ?? StringResources.oaa(11941, 0, 0); } }
        public static string SimVistaFile { get { return StringResources.Cache[11942] ?? StringResources.oaa(11942, 0, 0); } }
        public static string Linea { get { return StringResources.Cache[11943] ?? StringResources.oaa(11943, 0, 0); } }
        public static string AViejaA { get { return StringResources.Cache[11944] ?? StringResources.oaa(11944, 0, 0); } }
    }
}
