namespace Resources
{
    internal partial class StringResources
    {
        /// <summary>One slot per accessor; the highest slot is 12383.</summary>
        internal static readonly string[] Cache = new string[12384];

        /// <summary>
        /// The hidden data that offset and length point into is not part of this source, and no
        /// text is decoded here: the slot is filled with a text that names only the slot, so that
        /// two accessors never return the same text.
        /// </summary>
        internal static string oaa(int slot, int offset, int length)
        {
            string text = "#" + slot;
            Cache[slot] = text;
            return text;
        }
    }
}
