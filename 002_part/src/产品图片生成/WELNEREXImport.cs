using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace 产品图片生成
{
    /// <summary>
    /// Reads a scheme's template list file (written by WELNEREXSchemeForm in code page 936: a header
    /// line, then "file,tath,wbth" per template).
    /// </summary>
    public static class WELNEREXImport
    {
        public class Row
        {
            public string Name = "";
            public string Tath = "";
            public string Notes = "";
        }

        /// <summary>UTF-8 unless that decoding hits invalid bytes, then code page 936; src names the encoding used.</summary>
        public static string ReadFileAsText(string path, out string src)
        {
            byte[] bytes = File.ReadAllBytes(path);
            string text = new UTF8Encoding(false).GetString(bytes);
            src = Encoding.UTF8.WebName;
            if (text.IndexOf('\uFFFD') >= 0)
            {
                Encoding gbk = Encoding.GetEncoding(936);
                text = gbk.GetString(bytes);
                src = gbk.WebName;
            }
            return text.TrimStart('\uFEFF');
        }

        /// <summary>
        /// One row per non-blank line; the header line (first cell Kh()) is skipped. A line without a
        /// file name is reported in errors. accept (null keeps all) filters the rows.
        /// </summary>
        public static List<Row> Parse(string text, Func<Row, bool> accept, out List<string> errors)
        {
            var rows = new List<Row>();
            errors = new List<string>();
            string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0) continue;
                string[] cells = lines[i].Split(',');
                string name = cells[0].Trim();
                if (name == Localization.Strings.Kh()) continue;
                if (name.Length == 0) { errors.Add(Localization.Strings.vV() + (i + 1)); continue; }
                var row = new Row { Name = name, Tath = cells.Length > 1 ? cells[1].Trim() : "", Notes = cells.Length > 2 ? cells[2].Trim() : "" };
                if (accept == null || accept(row)) rows.Add(row);
            }
            return rows;
        }
    }
}
