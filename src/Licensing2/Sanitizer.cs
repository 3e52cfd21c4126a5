using System.Text.RegularExpressions;

namespace Licensing2
{
    /// <summary>
    /// Pattern of values that must not appear in a free-text licence field: control characters,
    /// markup and path or command separators.
    /// </summary>
    public static class Sanitizer
    {
        public static readonly Regex SensitiveValuePattern = new Regex(@"[\u0000-\u001F\u007F<>|;`\\]", RegexOptions.CultureInvariant);
    }
}
