using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace App.Trading.Zones
{
    /// <summary>
    /// Reads a zip package held in memory. Every entry is returned in archive order with its full
    /// name, duplicates included, so the caller can check names before anything is written.
    /// </summary>
    public static class ZipArchiver
    {
        public static List<KeyValuePair<string, byte[]>> ReadEntries(byte[] data)
        {
            List<KeyValuePair<string, byte[]>> entries = new List<KeyValuePair<string, byte[]>>();
            using (MemoryStream stream = new MemoryStream(data))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    using (Stream input = entry.Open())
                    using (MemoryStream output = new MemoryStream())
                    {
                        input.CopyTo(output);
                        entries.Add(new KeyValuePair<string, byte[]>(entry.FullName, output.ToArray()));
                    }
                }
            }
            return entries;
        }
    }
}
