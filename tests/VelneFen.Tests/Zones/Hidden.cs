using System.Reflection;
using App.Trading.Zones;

namespace VelneFen.Tests.Zones
{
    // Calls a hidden-string accessor of the suite, so tests compare with the accessor itself.
    internal static class Hidden
    {
        public static string Text(string accessor)
        {
            return (string)typeof(TradeMirror).Assembly.GetType("Resources.StringResources")
                .GetMethod(accessor, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
        }
    }
}
