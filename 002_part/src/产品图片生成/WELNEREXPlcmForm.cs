/*
 * Shows the product list in an editable grid and moves it between the grid and the store. On open
 * the grid fills from the store's local file. Pulling asks the store to replace that file with the
 * server's list and then refills the grid. Saving turns the rows back into records and hands them
 * to the store. Each row's Tag keeps the record it came from, so fields that have no column
 * survive an edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace 产品图片生成
{
    /// <summary>
    /// Product editor: one row per product of the store's list (columns are the product file's
    /// JSON names). ↻ pulls the server's list, + / − add and remove rows, ✓ saves (file + server).
    /// </summary>
    public class WELNEREXPlcmForm : Form
    {
        /// <summary>
        /// The column order is fixed: Fill adds values in this order and Collect reads cells by
        /// these indexes (0 is the name, 5 the picture count), so all three must change together.
        /// </summary>
        private static readonly string[] Cols = { "cpmc", "bl", "plname", "cpdm", "tpbl", "cptpsl" };
        private readonly WELNEREXPlcmStore store;
        internal readonly DataGridView Grid = new DataGridView();
        internal readonly Label Status = new Label();

        public static DialogResult Open(IWin32Window owner, WELNEREXPlcmStore store)
        {
            using (WELNEREXPlcmForm f = new WELNEREXPlcmForm(store)) return f.ShowDialog(owner);
        }

        public WELNEREXPlcmForm(WELNEREXPlcmStore store)
        {
            this.store = store;
            Text = "WELNEREX plcm";
            Size = new Size(900, 560);
            StartPosition = FormStartPosition.CenterParent;
            Grid.Dock = DockStyle.Fill;
            // New rows come only from the + button, so the grid shows no blank placeholder row.
            Grid.AllowUserToAddRows = false;
            Grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            foreach (string c in Cols) Grid.Columns.Add(c, c);
            Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            bar.Controls.Add(MakeButton("↻", (s, e) => Pull()));
            bar.Controls.Add(MakeButton("+", (s, e) => Grid.Rows.Add()));
            bar.Controls.Add(MakeButton("−", (s, e) => { foreach (DataGridViewRow r in Grid.SelectedRows) Grid.Rows.Remove(r); }));
            bar.Controls.Add(MakeButton("✓", (s, e) => SaveAll()));
            Status.AutoSize = true; Status.Padding = new Padding(8, 8, 0, 0);
            bar.Controls.Add(Status);
            Controls.Add(Grid);
            Controls.Add(bar);
            Fill(store.LoadLocal());
        }

        private static Button MakeButton(string text, EventHandler click)
        {
            Button b = new Button { Text = text, Width = 44, Height = 28 };
            b.Click += click;
            return b;
        }

        internal void Fill(List<ProductRecord3> list)
        {
            Grid.Rows.Clear();
            foreach (ProductRecord3 p in list)
            {
                // Null entries are skipped here, so they are dropped from the list on the next
                // save.
                if (p == null) continue;
                int i = Grid.Rows.Add(p.ProductName, p.Ratio, p.plname, p.ProductCode, p.ImageRatio, p.ProductImageCount.ToString());
                Grid.Rows[i].Tag = p;
            }
            Status.Text = Grid.Rows.Count.ToString();
        }

        /// <summary>The rows as products; a row keeps the fields the grid does not show (sizes, extras).</summary>
        internal List<ProductRecord3> Collect()
        {
            List<ProductRecord3> list = new List<ProductRecord3>();
            foreach (DataGridViewRow r in Grid.Rows)
            {
                string name = Cell(r, 0);
                // Rows with a blank name are left out of the saved list, so clearing a name
                // removes that product on save.
                if (name.Length == 0) continue;
                // Rows added with + have no Tag and start from a new record.
                ProductRecord3 p = r.Tag as ProductRecord3 ?? new ProductRecord3();
                p.ProductName = name; p.Ratio = Cell(r, 1); p.plname = Cell(r, 2); p.ProductCode = Cell(r, 3); p.ImageRatio = Cell(r, 4);
                // An unparsable count such as "abc", or an empty cell, becomes 0.
                int n; p.ProductImageCount = int.TryParse(Cell(r, 5), out n) ? n : 0;
                list.Add(p);
            }
            return list;
        }

        private static string Cell(DataGridViewRow r, int i)
        {
            return Convert.ToString(r.Cells[i].Value ?? "").Trim();
        }

        internal void Pull()
        {
            string msg;
            bool ok = store.RefreshRunCache(out msg);
            // On success the grid is rebuilt from the refreshed file, which discards unsaved
            // edits; on failure the grid is left as it was.
            if (ok) Fill(store.LoadLocal());
            Status.Text = msg;
        }

        internal void SaveAll()
        {
            string msg;
            bool ok = store.Save(Collect(), out msg);
            // On success the count shown is the grid's row count, which can exceed the number
            // saved when some rows had blank names.
            Status.Text = ok ? Grid.Rows.Count.ToString() : msg;
        }
    }
}
