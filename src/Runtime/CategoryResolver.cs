using Resources;

namespace Runtime
{
    /// <summary>The icon text of a detail row and the sections whose rows are placeholders.</summary>
    internal static class CategoryResolver
    {
        /// <summary>The first letter or digit of the row's label, upper-cased; the placeholder when there is none.</summary>
        internal static string Resolve(string label)
        {
            foreach (char c in label ?? "")
                if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
            return StringResources.It();
        }

        /// <summary>A section with no name or with the placeholder as its name holds placeholder rows.</summary>
        internal static bool IsPlaceholder(string sectionName)
        {
            return string.IsNullOrEmpty(sectionName) || sectionName.Trim() == StringResources.It();
        }
    }
}
