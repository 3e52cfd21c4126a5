/*
 * Appends lines to UTF-8 text files that begin with a byte-order mark. On first use it creates the
 * file, its folder and an optional header line, and it adds the mark to existing files that lack
 * it. All appends share one lock. File errors in AppendLine reach the caller, while the mark
 * helpers return false.
 */
using System;
using System.IO;
using System.Text;
using Resources;

namespace App.Trading.Zones
{
    /// <summary>Escritura de archivos de texto UTF-8 con BOM.</summary>
    public static class Utf8FileHelper
    {
        private static readonly byte[] Bom = new byte[] { 239, 187, 191 };
        private static readonly object fileLock = new object();

        public static void AppendLine(string path, string header, string line)
        {
            lock (fileLock)
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // Encoding without a preamble, so the writer never adds a mark of its own; the
                // mark is written by hand.
                UTF8Encoding encoding = new UTF8Encoding(false);
                if (!File.Exists(path))
                {
                    using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    {
                        stream.Write(Bom, 0, 3);
                        byte[] headerBytes = encoding.GetBytes((header ?? StringResources.B()) + Environment.NewLine);
                        // A null or empty header writes nothing after the mark, not even a blank
                        // line.
                        if (!string.IsNullOrEmpty(header)) stream.Write(headerBytes, 0, headerBytes.Length);
                    }
                }
                else
                {
                    // An existing file gets the mark prepended, if missing, before the line is
                    // appended.
                    StripBom(path);
                }
                using (StreamWriter writer = new StreamWriter(path, true, encoding))
                {
                    writer.WriteLine(line);
                }
            }
        }

        /// <summary>Antepone el BOM UTF-8 al archivo si le falta. Devuelve true si lo reescribió.</summary>
        public static bool StripBom(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                byte[] head = new byte[3];
                int read;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    read = stream.Read(head, 0, 3);
                }
                // Files that already start with the mark are left alone; an empty file reads 0
                // bytes and is rewritten as the mark alone.
                if (read == 3 && head[0] == Bom[0] && head[1] == Bom[1] && head[2] == Bom[2]) return false;
                byte[] content = File.ReadAllBytes(path);
                // Writes the marked copy to a side file, then replaces the original by a delete
                // followed by a move.
                string tempPath = path + StringResources.aHv();
                using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                {
                    output.Write(Bom, 0, 3);
                    output.Write(content, 0, content.Length);
                }
                File.Delete(path);
                File.Move(tempPath, path);
                return true;
            }
            catch
            {
                // Any I/O failure is swallowed and reported as false, the same result as "nothing
                // changed".
                return false;
            }
        }

        public static bool HasBom(string path)
        {
            try
            {
                byte[] head = new byte[3];
                int read;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    read = stream.Read(head, 0, 3);
                }
                // Shorter files, missing files and read errors all give false.
                return read == 3 && head[0] == 239 && head[1] == 187 && head[2] == 191;
            }
            catch
            {
                return false;
            }
        }

        public static string NormalizeText(string text)
        {
            // Null becomes the default resource string; the three replacements run in order, so
            // text produced by one can be changed by a later one.
            return (text ?? StringResources.B())
                .Replace(StringResources.Bp(), StringResources.BS())
                .Replace(StringResources.uj(), StringResources.Bs())
                .Replace(StringResources.BL(), StringResources.Bs());
        }
    }
}
