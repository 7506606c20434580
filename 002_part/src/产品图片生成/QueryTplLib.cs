/*
 * Stores named prompt templates in a text file beside the program and provides a WinForms dialog
 * for editing them. Load parses the file into name/text items, and Save rewrites the whole list
 * each time. The dialog holds that list in items and keeps the ListBox rows in the same order, so
 * a selected index addresses the item directly. After every save or delete it rereads the file,
 * and a pick is reported through PickedName with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace 产品图片生成
{
    /// <summary>
    /// 标题要求库: named prompt templates kept in quick_query_templates.txt beside the program.
    /// Each template is a "[[name]]" line followed by its text lines.
    /// </summary>
    public static class QueryTplLib
    {
        public class Item { public string name; public string text; }

        internal static string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "quick_query_templates.txt");

        public static List<Item> Load()
        {
            var list = new List<Item>();
            // A missing file gives an empty list rather than an error, so the dialog opens with no
            // templates.
            if (!File.Exists(FilePath)) return list;
            Item cur = null; var sb = new StringBuilder();
            // Lines before the first header are dropped, because cur is still null when they are
            // read.
            foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                string t = line.Trim();
                // Length > 4 requires at least one character between the brackets; a bare "[[]]"
                // counts as text of the current template.
                if (t.StartsWith("[[") && t.EndsWith("]]") && t.Length > 4)
                {
                    // A new header closes the previous template, whose collected lines become its
                    // trimmed text.
                    if (cur != null) { cur.text = sb.ToString().Trim(); list.Add(cur); }
                    cur = new Item { name = t.Substring(2, t.Length - 4).Trim() }; sb.Clear();
                }
                else if (cur != null) sb.Append(line).Append("\r\n");
            }
            // The last template has no header after it, so it is closed here.
            if (cur != null) { cur.text = sb.ToString().Trim(); list.Add(cur); }
            return list;
        }

        /// <summary>Writes the whole library through a temp file (UTF-8 without BOM).</summary>
        public static void Save(List<Item> items)
        {
            var sb = new StringBuilder();
            // For example, name "A" with text "x" is written as "[[A]]\r\nx\r\n\r\n"; Load trims
            // the trailing blank line, so the text reads back unchanged.
            foreach (Item it in items) sb.Append("[[").Append(it.name).Append("]]\r\n").Append((it.text ?? "").Trim()).Append("\r\n\r\n");
            // The new content goes to a temp file first, so a failed write leaves the existing
            // library untouched.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }
    }

    /// <summary>
    /// Editor of QueryTplLib: add, change, delete templates and pick one (PickedName, DialogResult.OK).
    /// </summary>
    public class QueryTplEditForm : Form
    {
        public string PickedName;
        internal ListBox nameList;
        internal TextBox nameBox, textBox;
        internal Label statusLabel;
        List<QueryTplLib.Item> items;

        public QueryTplEditForm()
        {
            Text = "QTE_TITLE"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 420); MinimizeBox = false; ShowIcon = false;
            nameList = new ListBox { Left = 12, Top = 12, Width = 180, Height = 360, IntegralHeight = false };
            nameBox = new TextBox { Left = 204, Top = 12, Width = 424 };
            textBox = new TextBox { Left = 204, Top = 42, Width = 424, Height = 330, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
            statusLabel = new Label { Left = 12, Top = 388, Width = 180, Height = 20, AutoEllipsis = true };
            Controls.AddRange(new Control[] { nameList, nameBox, textBox, statusLabel });
            string[] caps = { "QTE_NEW", "QTE_SAVE", "QTE_DEL", "QTE_PICK", "QTE_CLOSE" };
            // Each handler pairs with the caption at the same index, so the two arrays must stay
            // in the same order.
            EventHandler[] acts = { (s, e) => NewItem(), (s, e) => SaveItem(), (s, e) => DeleteItem(), (s, e) => Pick(), (s, e) => Close() };
            for (int i = 0; i < caps.Length; i++)
            {
                var b = new Button { Text = caps[i], Left = 204 + i * 86, Top = 382, Width = 80, Height = 28 };
                b.Click += acts[i]; Controls.Add(b);
                // The fifth button is Close; making it the CancelButton lets Escape dismiss the
                // dialog with Cancel.
                if (i == 4) { b.DialogResult = DialogResult.Cancel; CancelButton = b; }
            }
            nameList.SelectedIndexChanged += (s, e) => ShowItem();
            nameList.DoubleClick += (s, e) => Pick();
            Reload(null);
        }

        void Reload(string select)
        {
            items = QueryTplLib.Load();
            nameList.Items.Clear();
            foreach (var it in items) nameList.Items.Add(it.name);
            // The requested name is reselected if it is found, otherwise the first template is
            // selected, and -1 (no selection) is used when the list is empty.
            int i = select == null ? -1 : items.FindIndex(x => x.name == select);
            if (i < 0 && items.Count > 0) i = 0;
            // Setting SelectedIndex raises SelectedIndexChanged, which runs ShowItem to fill both
            // boxes.
            nameList.SelectedIndex = i;
        }

        void ShowItem()
        {
            int i = nameList.SelectedIndex;
            // This guard covers the -1 that a cleared selection or an empty list produces.
            if (i < 0 || i >= items.Count) return;
            nameBox.Text = items[i].name; textBox.Text = items[i].text;
        }

        internal void NewItem() { nameList.ClearSelected(); nameBox.Text = ""; textBox.Text = ""; nameBox.Focus(); }

        /// <summary>Adds the template or replaces the one with the same name, then writes the file.</summary>
        internal bool SaveItem()
        {
            string name = (nameBox.Text ?? "").Trim();
            if (name.Length == 0 || (textBox.Text ?? "").Trim().Length == 0) { statusLabel.Text = "QTE_EMPTY"; return false; }
            try
            {
                // Matching is by exact name, so editing the name box and saving adds a copy under
                // the new name instead of renaming.
                var it = items.Find(x => x.name == name);
                if (it == null) items.Add(it = new QueryTplLib.Item { name = name });
                it.text = textBox.Text.Trim();
                QueryTplLib.Save(items);
                Reload(name); statusLabel.Text = "QTE_SAVED";
                return true;
            }
            catch (Exception ex) { AppGuard.Log("QTE_SAVE", ex); statusLabel.Text = ex.Message; return false; }
        }

        internal void DeleteItem()
        {
            int i = nameList.SelectedIndex;
            // Rows mirror items, so the list index removes the matching template.
            if (i < 0) return;
            try { items.RemoveAt(i); QueryTplLib.Save(items); Reload(null); statusLabel.Text = "QTE_DELETED"; }
            catch (Exception ex) { AppGuard.Log("QTE_DEL", ex); statusLabel.Text = ex.Message; }
        }

        /// <summary>Picks the selected saved template and closes with OK.</summary>
        internal void Pick()
        {
            int i = nameList.SelectedIndex;
            if (i < 0 || i >= items.Count) { statusLabel.Text = "QTE_NONE"; return; }
            PickedName = items[i].name;
            DialogResult = DialogResult.OK;
        }
    }
}
