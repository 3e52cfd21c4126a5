/*
 * Holds the fixed version and product name, a resource-backed label, and a helper that replaces
 * one resource substring with another, returning null or empty text unchanged.
 */
using Resources;

namespace Trading2
{
    public static class AppInfo
    {
        public const string Version = "3.0.0.35";
        public const string ProductName = "VelneFen";

        public static string Label
        {
            get { return StringResources.appLabel(); }
        }

        public static string CleanLabel(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string search = StringResources.labelSearch();
            return text.Replace(search, StringResources.labelReplace());
        }
    }
}
