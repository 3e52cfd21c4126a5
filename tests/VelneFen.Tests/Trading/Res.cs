using System.Reflection;

namespace VelneFen.Tests.Trading
{
    /// <summary>
    /// Calls a hidden-string accessor of the suite by name (the class is internal and the suite's
    /// build writes no InternalsVisibleTo attribute), so tests compare with the accessor itself.
    /// </summary>
    internal static class Res
    {
        public static string S(string accessor)
        {
            return (string)typeof(global::Trading.PackageVerifier).Assembly.GetType("Resources.StringResources")
                .GetMethod(accessor, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }
    }
}
