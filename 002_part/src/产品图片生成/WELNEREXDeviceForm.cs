/*
 * A dialog that lets the user add, edit, delete, reorder and test the device server addresses kept
 * by WELNEREXDevices. The constructor loads the list into _items. Every action changes that
 * in-memory list and then calls RefreshList to rebuild the ListView. Nothing reaches disk until OK
 * runs DoSave, which filters and writes the list and closes with DialogResult.OK; Cancel closes
 * without writing. An optional quota caps how many entries may be added.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace 产品图片生成
{
    // ================== 设备服务器地址列表窗口 ==================

    public class WELNEREXDeviceForm : Form
    {
        /// <summary>
        /// Folder handed to Load and Save; an empty exeDir falls back to the application base
        /// directory.
        /// </summary>
        private readonly string _dir;
        /// <summary>
        /// Working copy of the list. Its order is the order written to the file, and index 0 is the
        /// entry RefreshList marks in the third column.
        /// </summary>
        private readonly List<WELNEREXDevices.Item> _items;

        private ListView _lv;
        private Button _btnAdd, _btnEdit, _btnDel, _btnUp, _btnDown, _btnTest, _btnOk, _btnCancel;

        /// <summary>
        /// Largest entry count DoAdd allows; 0 or less means no limit, and a positive value is also
        /// shown in the title.
        /// </summary>
        private readonly int _asstQuota;

        public WELNEREXDeviceForm(string exeDir, int asstQuota = 0)
        {
            _dir = string.IsNullOrEmpty(exeDir) ? AppDomain.CurrentDomain.BaseDirectory : exeDir;
            _items = WELNEREXDevices.Load(_dir);
            _asstQuota = asstQuota;
            Text = Localization.Strings.T11() + (_asstQuota > 0 ? Localization.Strings.T12() + _asstQuota.ToString() + Localization.Strings.T13() : "");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;            // 可调整大小
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(620, 400);
            MinimumSize = new Size(560, 340);
            Font = new Font(Localization.Strings.Font1(), 9f);
            ShowIcon = false;
            // BuildUi must run before RefreshList, which uses the ListView and the buttons it
            // creates.
            BuildUi();
            RefreshList();
        }

        private void BuildUi()
        {
            var lblTip = new Label { Text = Localization.Strings.T14(), Left = 12, Top = 12, Width = 596, Height = 38, ForeColor = Color.FromArgb(80, 80, 80) };
            Controls.Add(lblTip);

            _lv = new ListView
            {
                Left = 12,
                Top = 56,
                Width = 470,
                Height = 288,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                GridLines = true,
                HideSelection = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _lv.Columns.Add(Localization.Strings.T15(), 110);
            _lv.Columns.Add(Localization.Strings.T16(), 220);
            _lv.Columns.Add(Localization.Strings.T17(), 130);
            // Double-clicking a row opens the same editor as the Edit button.
            _lv.DoubleClick += delegate { DoEdit(); };
            Controls.Add(_lv);

            // Buttons stack down the right edge 34 pixels apart, with extra offsets of 8 and 12
            // added to the move and test buttons.
            int bx = 494, by = 56, gap = 34;
            _btnAdd = BtnRight(Localization.Strings.T18(), bx, by, delegate { DoAdd(); });
            _btnEdit = BtnRight(Localization.Strings.T19(), bx, by + gap, delegate { DoEdit(); });
            _btnDel = BtnRight(Localization.Strings.T20(), bx, by + gap * 2, delegate { DoDelete(); });
            _btnUp = BtnRight(Localization.Strings.T21(), bx, by + gap * 3 + 8, delegate { DoMove(-1); });
            _btnDown = BtnRight(Localization.Strings.T22(), bx, by + gap * 4 + 8, delegate { DoMove(1); });
            _btnTest = BtnRight(Localization.Strings.T23(), bx, by + gap * 5 + 12, delegate { DoTest(); });

            _btnOk = new Button { Text = Localization.Strings.T24(), Left = 400, Top = 356, Width = 90, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            // OK calls DoSave instead of carrying a DialogResult, so the dialog stays open when
            // saving is refused or fails.
            _btnOk.Click += delegate { DoSave(); };
            // Cancel carries DialogResult.Cancel and closes the form without saving.
            _btnCancel = new Button { Text = Localization.Strings.T25(), Left = 500, Top = 356, Width = 90, Height = 30, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Controls.Add(_btnOk);
            Controls.Add(_btnCancel);
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
        }

        /// <summary>
        /// Creates a top-right-anchored button, wires its click handler and adds it to the form.
        /// </summary>
        private Button BtnRight(string text, int left, int top, EventHandler onClick)
        {
            var b = new Button { Text = text, Left = left, Top = top, Width = 96, Height = 30, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            b.Click += onClick;
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Rebuilds every row from _items after each change, so the list indexes stored in row Tags
        /// always match current positions.
        /// </summary>
        private void RefreshList()
        {
            _lv.Items.Clear();
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                var row = new ListViewItem(it.Name);
                row.SubItems.Add(it.Addr);
                // Only the first entry gets the T26 text in the third column.
                row.SubItems.Add(i == 0 ? Localization.Strings.T26() : "");
                row.Tag = i;
                _lv.Items.Add(row);
            }
            // Selecting the first row lets Edit and Delete act at once; moving needs at least two
            // entries.
            if (_lv.Items.Count > 0) _lv.Items[0].Selected = true;
            _btnDel.Enabled = _btnEdit.Enabled = _lv.Items.Count > 0;
            _btnUp.Enabled = _btnDown.Enabled = _lv.Items.Count > 1;
        }

        private int SelectedIndex()
        {
            if (_lv.SelectedItems.Count == 0) return -1;
            // The Tag holds the _items index set in RefreshList, mapping the selection back to its
            // entry.
            return Convert.ToInt32(_lv.SelectedItems[0].Tag);
        }

        private void DoAdd()
        {
            // Example: quota 3 with 3 entries gives 3 + 1 > 3, so the add is refused before the
            // editor opens.
            if (_asstQuota > 0 && _items.Count + 1 > _asstQuota)   // 设备数不可超授权数
            {
                MessageBox.Show(this, Localization.Strings.T27() + _asstQuota.ToString() + Localization.Strings.T28(), Localization.Strings.T29(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The name is numbered from the count, e.g. a fourth entry ends in 4. The item joins
            // the list only if the editor returns true.
            var it = new WELNEREXDevices.Item { Name = Localization.Strings.T30() + (_items.Count + 1).ToString(), Addr = Localization.Strings.DefaultAddr() };
            if (!EditItem(it)) return;
            _items.Add(it);
            RefreshList();
        }

        private void DoEdit()
        {
            int idx = SelectedIndex();
            if (idx < 0) return;
            // The editor writes into the list item directly, so nothing needs copying back.
            if (!EditItem(_items[idx])) return;
            RefreshList();
        }

        private void DoDelete()
        {
            int idx = SelectedIndex();
            if (idx < 0) return;
            if (MessageBox.Show(this, Localization.Strings.T31() + _items[idx].Name + Localization.Strings.T32() + _items[idx].Addr + Localization.Strings.T33(), Localization.Strings.T34(), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            _items.RemoveAt(idx);
            RefreshList();
        }

        private void DoMove(int delta)
        {
            int idx = SelectedIndex();
            int to = idx + delta;
            // Example: selected index 2 with delta -1 swaps entries 2 and 1; a move past either
            // end does nothing.
            if (idx < 0 || to < 0 || to >= _items.Count) return;
            var t = _items[idx]; _items[idx] = _items[to]; _items[to] = t;
            RefreshList();
            // RefreshList selected row 0; with MultiSelect off, selecting the moved row replaces
            // that, so the selection follows the entry.
            _lv.Items[to].Selected = true;
        }

        /// <summary>增/改某条记录。校验失败提示后返回 false。</summary>
        private bool EditItem(WELNEREXDevices.Item it)
        {
            // Builds a fresh modal editor on each call; the using block disposes it on every
            // return path.
            using (Form f = new Form())
            {
                f.Text = Localization.Strings.T35();
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = f.MinimizeBox = false;
                f.ClientSize = new Size(440, 168);
                f.Font = Font;
                f.Controls.Add(new Label { Text = Localization.Strings.T36(), Left = 12, Top = 12, AutoSize = true });
                var tbName = new TextBox { Left = 12, Top = 34, Width = 410, Text = it.Name };
                f.Controls.Add(tbName);
                f.Controls.Add(new Label { Text = Localization.Strings.T37(), Left = 12, Top = 66, AutoSize = true });
                var tbAddr = new TextBox { Left = 12, Top = 88, Width = 410, Text = it.Addr };
                f.Controls.Add(tbAddr);
                var btnOk = new Button { Text = Localization.Strings.T38(), Left = 232, Top = 126, Width = 90, Height = 28, DialogResult = DialogResult.OK };
                var btnCancel = new Button { Text = Localization.Strings.T25(), Left = 332, Top = 126, Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
                f.Controls.Add(btnOk); f.Controls.Add(btnCancel);
                f.AcceptButton = btnOk; f.CancelButton = btnCancel;
                // Cancel leaves the item untouched and returns false.
                if (f.ShowDialog(this) != DialogResult.OK) return false;

                string name = (tbName.Text ?? "").Trim();
                if (name.Length == 0) { WarnEdit(Localization.Strings.T39()); return false; }
                // Dashes are swapped out because each saved line is split at its first '-', so a
                // dash in the name would shift part of it into the address.
                name = name.Replace("-", Localization.Strings.Dash());
                string why;
                // On a failed check the item keeps its old values; the user must reopen the editor
                // to retry.
                if (!WELNEREXDevices.ValidAddr(tbAddr.Text, out why)) { WarnEdit(why); return false; }
                it.Name = name;
                // The stored address is the NormalizeAddr form, the same form that Save writes and
                // ValidAddr checks.
                it.Addr = WELNEREXDevices.NormalizeAddr(tbAddr.Text);
                return true;
            }
        }

        private void WarnEdit(string msg)
        {
            MessageBox.Show(this, msg, Localization.Strings.T48(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void DoTest()
        {
            int idx = SelectedIndex();
            if (idx < 0) return;
            // Normalizing first means an address stored without its prefix is still tested.
            string addr = WELNEREXDevices.NormalizeAddr(_items[idx].Addr);
            string why;
            if (!WELNEREXDevices.ValidAddr(addr, out why)) { WarnEdit(why); return; }
            UseWaitCursor = true;
            // Lets pending messages, including the cursor change, be processed before the check
            // runs on this thread; the finally block restores the cursor even if the check throws.
            Application.DoEvents();
            try
            {
                bool ok = WELNEREXHelper.IsListening(addr);
                MessageBox.Show(this, ok
                    ? Localization.Strings.T40() + addr + Localization.Strings.T41()
                    : Localization.Strings.T42() + addr + Localization.Strings.T43() + WELNEREXHelper.PortOf(addr).ToString() + Localization.Strings.T44(),
                    Localization.Strings.T45(), MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally { UseWaitCursor = false; }
        }

        private void DoSave()
        {
            try
            {
                // Entries with an invalid address or a blank name are left out of what is written;
                // _items itself is not changed.
                var keep = new List<WELNEREXDevices.Item>();
                foreach (var it in _items)
                {
                    string why;
                    if (!WELNEREXDevices.ValidAddr(it.Addr, out why)) continue;   // 地址非法或名称为空的直接丢弃
                    if ((it.Name ?? "").Trim().Length == 0) continue;
                    keep.Add(it);
                }
                // When no valid entry remains, the form stays open and the file is not touched.
                if (keep.Count == 0) { WarnEdit(Localization.Strings.T46()); return; }
                WELNEREXDevices.Save(_dir, keep);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { AppGuard.Warn(this, Localization.Strings.T47(), ex); }
        }
    }
}
