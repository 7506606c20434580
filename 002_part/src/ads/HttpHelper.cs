using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ads
{
    /// <summary>
    /// Base of TemuHttp and Form1's file helper: the cookie and token TemuHttp sends, a fragment cut
    /// between two markers, and UTF-8 text files (read back with Encoding.UTF8 by their callers).
    /// </summary>
    public class HttpHelper
    {
        /// <summary>Cookie string sent with every TemuHttp call.</summary>
        public string Code = "";
        /// <summary>Optional token header; not sent while empty.</summary>
        public string Vtk = "";

        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Text after the first <paramref name="from"/> up to the next <paramref name="to"/>; to the end
        /// when <paramref name="to"/> does not follow; "" when <paramref name="from"/> is absent.
        /// </summary>
        public string JieQu(string s, string from, string to)
        {
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(from)) return "";
            int i = s.IndexOf(from, StringComparison.Ordinal);
            if (i < 0) return "";
            i += from.Length;
            int j = string.IsNullOrEmpty(to) ? -1 : s.IndexOf(to, i, StringComparison.Ordinal);
            return j < 0 ? s.Substring(i) : s.Substring(i, j - i);
        }

        /// <summary>Writes (or appends) text as UTF-8, creating the folder when missing.</summary>
        public void SaveWB(string path, string text, bool append)
        {
            EnsureDir(path);
            if (append) File.AppendAllText(path, text ?? "", Utf8);
            else File.WriteAllText(path, text ?? "", Utf8);
        }

        /// <summary>Writes (or appends) one line per entry as UTF-8, creating the folder when missing.</summary>
        public void SaveWBList(string path, List<string> lines, bool append)
        {
            EnsureDir(path);
            if (append) File.AppendAllLines(path, lines ?? new List<string>(), Utf8);
            else File.WriteAllLines(path, lines ?? new List<string>(), Utf8);
        }

        private static void EnsureDir(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }
    }
}
