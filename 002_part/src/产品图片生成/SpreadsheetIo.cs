using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace 产品图片生成
{
    /// <summary>
    /// Plain workbook (xlsx) reader and writer over ZipArchive: cell text only, no styles. Also the
    /// CSV writer for the scheme export.
    /// </summary>
    public static class SpreadsheetIo
    {
        static readonly XNamespace M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";

        public class Sheet
        {
            public string Name;
            public List<string[]> Rows = new List<string[]>();
            public Sheet(string name) { Name = name; }
            public void Add(string[] row) { Rows.Add(row); }
        }

        /// <summary>All sheets in workbook order; null with error set when the file cannot be read.</summary>
        public static List<Sheet> Read(string path, out string error)
        {
            error = null;
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                {
                    var shared = new List<string>();
                    var ss = Load(zip, "xl/sharedStrings.xml");
                    if (ss != null)
                        foreach (var si in ss.Root.Elements(M + "si")) shared.Add(Text(si));
                    var rels = Load(zip, "xl/_rels/workbook.xml.rels");
                    var book = Load(zip, "xl/workbook.xml");
                    if (book == null) { error = "xl/workbook.xml"; return null; }
                    var list = new List<Sheet>();
                    foreach (var s in book.Root.Descendants(M + "sheet"))
                    {
                        string rid = (string)s.Attribute(R + "id");
                        var rel = rels?.Root.Elements(P + "Relationship").FirstOrDefault(x => (string)x.Attribute("Id") == rid);
                        string target = rel == null ? "worksheets/sheet" + (list.Count + 1) + ".xml" : (string)rel.Attribute("Target");
                        target = target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
                        var ws = Load(zip, target);
                        var sheet = new Sheet((string)s.Attribute("name"));
                        if (ws != null) ReadRows(ws, shared, sheet);
                        list.Add(sheet);
                    }
                    return list;
                }
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        static void ReadRows(XDocument ws, List<string> shared, Sheet sheet)
        {
            foreach (var row in ws.Root.Descendants(M + "row"))
            {
                int rn = (int?)row.Attribute("r") ?? sheet.Rows.Count + 1;
                while (sheet.Rows.Count < rn - 1) sheet.Add(new string[0]);
                var cells = new List<string>();
                foreach (var c in row.Elements(M + "c"))
                {
                    string refText = (string)c.Attribute("r");
                    int col = refText != null ? ColIndex(refText) : cells.Count;
                    while (cells.Count < col) cells.Add("");
                    string type = (string)c.Attribute("t"), v = (string)c.Element(M + "v");
                    string text;
                    if (type == "s") text = v != null && int.Parse(v) < shared.Count ? shared[int.Parse(v)] : "";
                    else if (type == "inlineStr") text = c.Element(M + "is") != null ? Text(c.Element(M + "is")) : "";
                    else text = v ?? "";
                    cells.Add(text);
                }
                sheet.Add(cells.ToArray());
            }
        }

        /// <summary>A string item's text: its plain t, or its runs' t (phonetic guides left out).</summary>
        static string Text(XElement si) => string.Concat(si.Elements(M + "t").Concat(si.Elements(M + "r").Elements(M + "t")).Select(t => t.Value));

        static int ColIndex(string cellRef)
        {
            int n = 0;
            foreach (char ch in cellRef) { if (!char.IsLetter(ch)) break; n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1); }
            return n - 1;
        }

        static XDocument Load(ZipArchive zip, string name)
        {
            var e = zip.GetEntry(name);
            if (e == null) return null;
            using (var s = e.Open()) return XDocument.Load(s);
        }

        public static void Write(string path, Sheet sheet) { Write(path, new List<Sheet> { sheet }); }

        /// <summary>Writes every sheet with inline string cells, replacing the file.</summary>
        public static void Write(string path, List<Sheet> sheets)
        {
            if (File.Exists(path)) File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
                var types = new XElement(ct + "Types",
                    new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    new XElement(ct + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")));
                var bookSheets = new XElement(M + "sheets");
                var bookRels = new XElement(P + "Relationships");
                for (int i = 0; i < sheets.Count; i++)
                {
                    string n = "sheet" + (i + 1);
                    types.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/worksheets/" + n + ".xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
                    bookSheets.Add(new XElement(M + "sheet", new XAttribute("name", sheets[i].Name ?? n), new XAttribute("sheetId", i + 1), new XAttribute(R + "id", "rId" + (i + 1))));
                    bookRels.Add(new XElement(P + "Relationship", new XAttribute("Id", "rId" + (i + 1)), new XAttribute("Type", R.NamespaceName + "/worksheet"), new XAttribute("Target", "worksheets/" + n + ".xml")));
                    var data = new XElement(M + "sheetData");
                    for (int r = 0; r < sheets[i].Rows.Count; r++)
                    {
                        var row = new XElement(M + "row", new XAttribute("r", r + 1));
                        var cells = sheets[i].Rows[r] ?? new string[0];
                        for (int c = 0; c < cells.Length; c++)
                            if (!string.IsNullOrEmpty(cells[c]))
                                row.Add(new XElement(M + "c", new XAttribute("r", TemplateWorkbookIo.ColLetter(c) + (r + 1)), new XAttribute("t", "inlineStr"),
                                    new XElement(M + "is", new XElement(M + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), cells[c]))));
                        data.Add(row);
                    }
                    Put(zip, "xl/worksheets/" + n + ".xml", new XElement(M + "worksheet", new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName), data));
                }
                Put(zip, "[Content_Types].xml", types);
                Put(zip, "_rels/.rels", new XElement(P + "Relationships", new XElement(P + "Relationship", new XAttribute("Id", "rId1"),
                    new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))));
                Put(zip, "xl/workbook.xml", new XElement(M + "workbook", new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName), bookSheets));
                Put(zip, "xl/_rels/workbook.xml.rels", bookRels);
            }
        }

        static void Put(ZipArchive zip, string name, XElement root)
        {
            using (var s = zip.CreateEntry(name).Open())
            using (var w = XmlWriter.Create(s, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(w);
        }

        /// <summary>
        /// One line per row, cells joined by plain commas without quoting, so the import's comma
        /// split reads it back. cp936 picks code page 936 (what the import reads), else UTF-8.
        /// </summary>
        public static void WriteCsv(string path, List<string[]> rows, bool cp936)
        {
            var sb = new StringBuilder();
            foreach (var row in rows) sb.Append(string.Join(",", row ?? new string[0])).Append("\r\n");
            File.WriteAllText(path, sb.ToString(), cp936 ? Encoding.GetEncoding(936) : new UTF8Encoding(false));
        }
    }

    /// <summary>Column letters of the template workbook.</summary>
    public static class TemplateWorkbookIo
    {
        /// <summary>0 gives "A", 25 "Z", 26 "AA".</summary>
        public static string ColLetter(int index)
        {
            string s = "";
            for (int n = index + 1; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }
    }
}
