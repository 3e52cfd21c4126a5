/*
 * Holds thirty-three string-to-integer maps as static fields of a single class with no methods, so
 * every caller in the assembly reads and writes the same shared instances directly by field name.
 */
using System.Collections.Generic;
/// <summary>
/// All members are static, so the maps are reached through the type name, not through an instance.
/// </summary>
internal class LookupTables
{
    /// <summary>
    /// No field has an initializer, so each map is null until assigned, and any read or add through
    /// it before then throws NullReferenceException.
    /// </summary>
    internal static Dictionary<string, int> IndexMap01;
    /// <summary>
    /// With the default string comparer, keys match ordinally and case-sensitively, so keys that
    /// differ only in letter case are separate entries.
    /// </summary>
    internal static Dictionary<string, int> IndexMap02;
    internal static Dictionary<string, int> IndexMap03;
    internal static Dictionary<string, int> IndexMap04;
    internal static Dictionary<string, int> IndexMap05;
    internal static Dictionary<string, int> IndexMap06;
    internal static Dictionary<string, int> IndexMap07;
    internal static Dictionary<string, int> IndexMap08;
    internal static Dictionary<string, int> IndexMap09;
    internal static Dictionary<string, int> IndexMap10;
    internal static Dictionary<string, int> IndexMap11;
    internal static Dictionary<string, int> IndexMap12;
    internal static Dictionary<string, int> IndexMap13;
    internal static Dictionary<string, int> IndexMap14;
    internal static Dictionary<string, int> IndexMap15;
    /// <summary>
    /// Reading a missing key through the indexer throws KeyNotFoundException, while TryGetValue
    /// returns false and sets its out value to 0.
    /// </summary>
    internal static Dictionary<string, int> IndexMap16;
    internal static Dictionary<string, int> IndexMap17;
    internal static Dictionary<string, int> IndexMap18;
    internal static Dictionary<string, int> IndexMap19;
    internal static Dictionary<string, int> IndexMap20;
    /// <summary>
    /// Add throws ArgumentException on a duplicate key, whereas assigning through the indexer
    /// overwrites the existing value.
    /// </summary>
    internal static Dictionary<string, int> IndexMap21;
    internal static Dictionary<string, int> IndexMap22;
    internal static Dictionary<string, int> IndexMap23;
    internal static Dictionary<string, int> IndexMap24;
    internal static Dictionary<string, int> IndexMap25;
    internal static Dictionary<string, int> IndexMap26;
    internal static Dictionary<string, int> IndexMap27;
    internal static Dictionary<string, int> IndexMap28;
    internal static Dictionary<string, int> IndexMap29;
    internal static Dictionary<string, int> IndexMap30;
    internal static Dictionary<string, int> IndexMap31;
    internal static Dictionary<string, int> IndexMap32;
    /// <summary>
    /// Dictionary rejects null keys with ArgumentNullException, so every lookup or insert key must
    /// be non-null.
    /// </summary>
    internal static Dictionary<string, int> IndexMap33;
}
