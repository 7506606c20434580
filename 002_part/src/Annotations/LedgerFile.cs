using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Annotations
{
    /// <summary>
    /// A ledger: a UTF-8 text file with one entry a line (the pattern numbers ScanAndIndexFiles
    /// writes, or the daily "cplb----cpmc----xlmc----tah" lines).
    /// </summary>
    public static class LedgerFile
    {
        /// <summary>The non-blank lines, trimmed; none when the file is missing.</summary>
        public static string[] ReadLines(string path)
        {
            if (!File.Exists(path)) return new string[0];
            return File.ReadAllLines(path, Encoding.UTF8).Select(l => l.Trim().TrimStart('\uFEFF')).Where(l => l.Length > 0).ToArray();
        }

        /// <summary>Rewrites the file without the lines that match; returns how many were removed.</summary>
        public static int RemoveMatching(string path, Func<string, bool> match)
        {
            if (!File.Exists(path)) return 0;
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            string[] keep = lines.Where(l => !match(l.TrimStart('\uFEFF'))).ToArray();
            int removed = lines.Length - keep.Length;
            if (removed > 0) File.WriteAllLines(path, keep, new UTF8Encoding(false));
            return removed;
        }
    }
}
