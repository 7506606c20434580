/*
 * Shows the configuration entries stored for a program directory, lets the user edit them, and
 * syncs them with a server. The constructor builds the controls and then calls LoadFromDisk, which
 * fills the root label, the entry list and the save-mode combo from WELNEREXAppCfg. Double-click
 * edits and combo changes both go through ApplyChange, which writes the value, reloads the form
 * and then tries a push. Changing the root rebuilds the entries from a template for the new root,
 * keeping a few local values. Push, pull, the subs dialog and the ledger dialog each need a
 * positive user id from WELNEREXServerConfig first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Localization;

namespace 产品图片生成
{
    /// <summary>
    /// 文件管家的设置界面：展示当前根目录与配置表，
    /// 支持修改所选项、推送/拉取服务端配置、补齐目录结构。
    /// </summary>
    public class WELNEREXSettingsForm : Form
    {
        /// <summary>
        /// Directory passed to every WELNEREXAppCfg and WELNEREXServerConfig call; when the
        /// argument is null or empty, the application base directory is used instead.
        /// </summary>
        private readonly string exeDir;

        private Label lblRoot;
        private ListView lv;
        private Button btnChange, btnPush, btnPull, btnDirs, btnClose, btnSubs, btnLedger;
        private ComboBox cbSave;
        private Label lblSaveTip;
        /// <summary>
        /// True only while LoadFromDisk sets the combo's selection, so OnSaveModeChanged ignores
        /// that programmatic change instead of writing the config and reloading again.
        /// </summary>
        private bool loadingSave;

        /// <summary>
        /// Returns true for null or empty keys, for one exact key, and for any key that contains a
        /// second text, ignoring case; such entries are left out of the list, so they can't be
        /// edited by double-click.
        /// </summary>
        private static bool IsHiddenKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return true;
            if (key == Strings.ob() || key.IndexOf(Strings.adi(), StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// BuildControls has to run before LoadFromDisk, because LoadFromDisk writes to lblRoot, lv
        /// and cbSave, which are still null until BuildControls creates them.
        /// </summary>
        public WELNEREXSettingsForm(string exeDir)
        {
            this.exeDir = string.IsNullOrEmpty(exeDir)
                ? AppDomain.CurrentDomain.BaseDirectory : exeDir;
            Text = Strings.adJ();
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font(Strings.h(), 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(640, 520);
            BackColor = Color.White;
            BuildControls();
            LoadFromDisk();
        }

        /// <summary>
        /// Controls are placed at fixed pixel positions inside the 640x520 client area set in the
        /// constructor, so a new control needs free coordinates, not a layout panel.
        /// </summary>
        private void BuildControls()
        {
            Label title = new Label { Text = Strings.adj(), Left = 20, Top = 16, Width = 400, Height = 20,
                ForeColor = Color.FromArgb(90, 90, 90) };
            Controls.Add(title);

            lblRoot = new Label { Left = 20, Top = 40, Width = 470, Height = 24,
                Font = new Font(Strings.Cj(), 11f, FontStyle.Bold), ForeColor = Color.FromArgb(20, 90, 160) };
            Controls.Add(lblRoot);

            btnChange = new Button { Text = Strings.adK(), Left = 500, Top = 36, Width = 116, Height = 30 };
            btnChange.Click += OnChange;
            Controls.Add(btnChange);

            btnDirs = new Button { Text = Strings.adk(), Left = 20, Top = 74, Width = 160, Height = 28 };
            btnDirs.Click += OnInitDirs;
            Controls.Add(btnDirs);

            Label saveLbl = new Label { Text = Strings.iB(), Left = 200, Top = 79, Width = 100, Height = 20,
                ForeColor = Color.FromArgb(90, 90, 90) };
            Controls.Add(saveLbl);

            cbSave = new ComboBox { Left = 305, Top = 74, Width = 150, Height = 28,
                DropDownStyle = ComboBoxStyle.DropDownList };
            // Item order is the mapping: indexes 0, 1 and 2 stand for three save-mode values in
            // both LoadFromDisk and OnSaveModeChanged, so reordering or adding items means
            // updating both places.
            cbSave.Items.Add(Strings.adL());
            cbSave.Items.Add(Strings.adl());
            cbSave.Items.Add(Strings.adM());
            cbSave.SelectedIndexChanged += OnSaveModeChanged;
            Controls.Add(cbSave);

            Label hintLbl = new Label { Text = Strings.adm(), Left = 20, Top = 112, Width = 596, Height = 20,
                ForeColor = Color.FromArgb(90, 90, 90) };
            Controls.Add(hintLbl);

            lv = new ListView { Left = 20, Top = 134, Width = 596, Height = 280, View = View.Details,
                FullRowSelect = true, GridLines = true, HideSelection = false,
                Font = new Font(Strings.Cj(), 9f) };
            lv.Columns.Add(Strings.adN(), 200);
            lv.Columns.Add(Strings.yN(), 380);
            lv.DoubleClick += OnEdit;
            Controls.Add(lv);

            btnPush = new Button { Text = Strings.adn(), Left = 20, Top = 426, Width = 170, Height = 32 };
            btnPush.Click += OnPush;
            Controls.Add(btnPush);

            btnPull = new Button { Text = Strings.adO(), Left = 200, Top = 426, Width = 140, Height = 32 };
            btnPull.Click += OnPull;
            Controls.Add(btnPull);

            btnSubs = new Button { Text = Strings.ado(), Left = 350, Top = 426, Width = 120, Height = 32 };
            btnSubs.Click += OnSubsClick;
            Controls.Add(btnSubs);

            btnLedger = new Button { Text = Strings.adP(), Left = 480, Top = 426, Width = 136, Height = 32 };
            btnLedger.Click += OnLedgerClick;
            Controls.Add(btnLedger);

            btnClose = new Button { Text = Strings.MI(), Left = 528, Top = 470, Width = 88, Height = 30 };
            btnClose.Click += OnClose;
            Controls.Add(btnClose);

            lblSaveTip = new Label { Left = 20, Top = 466, Width = 490, Height = 34,
                ForeColor = Color.FromArgb(150, 90, 20) };
            Controls.Add(lblSaveTip);
        }

        /// <summary>
        /// Swaps one specific key for a display label and returns every other key unchanged;
        /// because the shown text can differ from the key, each row keeps the real key in its Tag.
        /// </summary>
        private static string DisplayName(string key)
        {
            if (string.Equals(key, Strings.gc(), StringComparison.Ordinal))
                return Strings.Pe();
            return key;
        }

        /// <summary>
        /// Rebuilds the root label, the list and the combo from what is stored now; every write
        /// path calls it afterwards, so the form always shows the stored state and not the typed
        /// input.
        /// </summary>
        private void LoadFromDisk()
        {
            string root = WELNEREXAppCfg.RootOf(exeDir);
            lblRoot.Text = string.IsNullOrEmpty(root) ? Strings.adp() : root;

            lv.BeginUpdate(); lv.Items.Clear();
            foreach (KeyValuePair<string, string> kv in WELNEREXAppCfg.Load(exeDir))
            {
                if (IsHiddenKey(kv.Key)) continue;
                ListViewItem it = new ListViewItem(DisplayName(kv.Key));
                // OnEdit reads this Tag first, so edits target the real key even when the row text
                // is a display label.
                it.Tag = kv.Key;
                it.SubItems.Add(kv.Value ?? Strings.e());
                lv.Items.Add(it);
            }
            lv.EndUpdate();

            // 同步保存方式 ComboBox（不触发事件，避免循环写入配置文件）
            string sm = (WELNEREXAppCfg.Get(exeDir, Strings.GZ(), Strings.gB()) ?? Strings.e()).Trim();
            // Anything that matches neither of the first two values, including an unknown or blank
            // value, selects index 2; that is the same value passed as the default to Get just
            // above.
            int idx = sm == Strings.Gz() ? 0 : sm == Strings.gA() ? 1 : 2;
            loadingSave = true;
            // The finally block clears the flag even if setting the index throws, so later user
            // changes to the combo are still handled.
            try { cbSave.SelectedIndex = idx; } finally { loadingSave = false; }
        }

        private void OnSaveModeChanged(object sender, EventArgs e)
        {
            if (loadingSave) return;
            string val = cbSave.SelectedIndex == 0 ? Strings.Gz()
                : cbSave.SelectedIndex == 1 ? Strings.gA() : Strings.gB();
            // The stored value is trimmed before comparing, so picking the mode that is already
            // saved causes no write and no push.
            string cur = (WELNEREXAppCfg.Get(exeDir, Strings.GZ(), Strings.e()) ?? Strings.e()).Trim();
            if (cur == val) return;
            ApplyChange(Strings.GZ(), val);
        }

        /// <summary>
        /// The steps run in order: write, reload, push. The push reads the config after the write,
        /// so the server gets the new value. A failed push doesn't undo the local write; it only
        /// changes the tip text and shows the box with a warning icon.
        /// </summary>
        private void ApplyChange(string key, string val)
        {
            WELNEREXAppCfg.Set(exeDir, key, val);
            LoadFromDisk();
            string msg;
            bool pushed = TryPushToServer(out msg);
            lblSaveTip.Text = key + Strings.adQ() + val + Strings.HW() + msg +
                (pushed ? Strings.adq() : Strings.e());
            MessageBox.Show(this, Strings.adR() + key + Strings.adr() + val +
                Strings.adS() + (pushed ? Strings.av() : Strings.ads() + msg) +
                Strings.MY() +
                (pushed ? Strings.adt() : Strings.adT()),
                pushed ? Strings.adu() : Strings.adU(),
                MessageBoxButtons.OK, pushed ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        // 双击一行便可修改对应值 —— 这正是"设置器"应该有的最最基本操作
        private void OnEdit(object sender, EventArgs e)
        {
            if (lv.SelectedItems.Count == 0) return;
            // Falls back to the row text when the Tag holds no string.
            string key = (lv.SelectedItems[0].Tag as string) ?? lv.SelectedItems[0].Text;

            // The save-mode key skips the general path: only the three values the combo uses are
            // accepted, and anything else is refused with a warning and not written.
            if (key == Strings.GZ())
            {
                string cur0 = WELNEREXAppCfg.Get(exeDir, key, Strings.e());
                string val0 = Ask(Strings.adV(), cur0 ?? Strings.e());
                // Ask returns null when the dialog is cancelled, which ends the edit with nothing
                // written.
                if (val0 == null) return;
                val0 = val0.Trim();
                if (val0 != Strings.Gz() && val0 != Strings.gA() && val0 != Strings.gB())
                {
                    MessageBox.Show(this, Strings.adv(),
                        Strings.adW(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Both sides are trimmed before comparing, so a value that differs only in outer
                // spaces is treated as unchanged.
                if (val0 == (cur0 ?? Strings.e()).Trim()) return;
                ApplyChange(key, val0);
                return;
            }

            string old = WELNEREXAppCfg.Get(exeDir, key, Strings.e());
            string val = Ask(Strings.adw() + DisplayName(key) + Strings.XA(), old ?? Strings.e());
            if (val == null) return;
            val = val.Trim();
            if (val == (old ?? Strings.e()).Trim()) return;  // 内容没变，不必写盘
            // For the key that has a display label, the trimmed value must start with one of two
            // prefixes; otherwise a warning is shown and nothing is saved.
            if (key == Strings.gc() && !val.StartsWith(Strings.adX()) && !val.StartsWith(Strings.adx()))
            {
                MessageBox.Show(this, Strings.adY(),
                    Strings.adW(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ApplyChange(key, val);
        }

        /// <summary>
        /// Modal one-line input box: returns the text exactly as typed when OK or Enter closes it,
        /// and null on Cancel, Escape or closing the window; callers do their own trimming.
        /// </summary>
        private static string Ask(string title, string value)
        {
            using (Form f = new Form())
            {
                f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent; f.MinimizeBox = f.MaximizeBox = false;
                f.ClientSize = new Size(480, 96);
                TextBox tb = new TextBox { Left = 12, Top = 14, Width = 452, Text = value ?? Strings.e() };
                Button ok = new Button { Text = Strings.Tz(), Left = 296, Top = 52, Width = 80, Height = 28,
                    DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = Strings.lj(), Left = 384, Top = 52, Width = 80, Height = 28,
                    DialogResult = DialogResult.Cancel };
                f.Controls.Add(tb); f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
            }
        }

        private void OnChange(object sender, EventArgs e)
        {
            string curRoot = WELNEREXAppCfg.RootOf(exeDir);
            using (WELNEREXFirstRunForm dlg = new WELNEREXFirstRunForm(Strings.NY(), curRoot))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string newRoot = dlg.Root;
                // Case is ignored, so a root that differs only in letter case counts as unchanged
                // and nothing is rewritten.
                if (string.Equals(newRoot, curRoot, StringComparison.OrdinalIgnoreCase))
                { MessageBox.Show(this, Strings.aED(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; }

                // Merge rule: template entries come first, in template order, with template
                // values, except that a key in _truthSafeKeys that already exists locally keeps
                // its local value; local keys missing from the template are then appended.
                // Example: local {A:1, X:9, S:p} and template {A:2, S:d}, with S protected, give
                // {A:2, S:p, X:9}.
                List<KeyValuePair<string, string>> cur = WELNEREXAppCfg.Load(exeDir);
                var curMap = new Dictionary<string, string>(StringComparer.Ordinal);
                // If a key appears twice in the local list, the later value wins here; duplicates
                // of keys missing from the template are all appended by the loop below.
                foreach (KeyValuePair<string, string> kv in cur) curMap[kv.Key] = kv.Value;
                var tpl = WELNEREXAppCfg.BuildTemplate(newRoot, null);
                var keep = new List<KeyValuePair<string, string>>();
                var tplKeys = new HashSet<string>(tpl.Select(x => x.Key), StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> kv in tpl)
                {
                    string val = kv.Value;
                    if (_truthSafeKeys.Contains(kv.Key) && curMap.ContainsKey(kv.Key)) val = curMap[kv.Key];
                    keep.Add(new KeyValuePair<string, string>(kv.Key, val));
                }
                foreach (KeyValuePair<string, string> kv in cur)
                    if (!tplKeys.Contains(kv.Key)) keep.Add(kv);
                // The merged list is saved and the form reloaded before the confirmation appears,
                // so the list already shows the new root's entries.
                WELNEREXAppCfg.Save(exeDir, keep);
                LoadFromDisk();
                MessageBox.Show(this, Strings.aEd() + newRoot + Strings.aEE(),
                    Strings.aEe(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Needs a stored root. EnsureDirs returns a count plus the created directories, and the
        /// message has three cases: some were created (at most five are listed), none were created
        /// but the count is above zero, or the count is zero.
        /// </summary>
        private void OnInitDirs(object sender, EventArgs e)
        {
            string root = WELNEREXAppCfg.RootOf(exeDir);
            if (string.IsNullOrEmpty(root))
            { MessageBox.Show(this, Strings.adz(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            List<string> created;
            int n = WELNEREXAppCfg.EnsureDirs(root, out created);
            MessageBox.Show(this, created.Count > 0
                    ? Strings.aEb() + n + Strings.aEC() + string.Join(Strings.CA(), created.Take(5).ToArray())
                    : (n > 0 ? Strings.aEa() + n + Strings.aEB() : Strings.aEA()),
                Strings.aEc(), MessageBoxButtons.OK, created.Count > 0 ? MessageBoxIcon.Hand : MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// These handlers just forward, so the push and pull logic stays in PushNow and PullNow.
        /// </summary>
        private void OnPush(object sender, EventArgs e) => PushNow();

        private void OnPull(object sender, EventArgs e) => PullNow();

        private void OnClose(object sender, EventArgs e) => Close();

        /// <summary>
        /// 推送 = 以本机配置为准覆盖服务端。
        /// </summary>
        private void PushNow()
        {
            // The message from the push attempt is shown whether it succeeds or fails; only the
            // title and icon change.
            string msg;
            bool ok = TryPushToServer(out msg);
            MessageBox.Show(this, msg, ok ? Strings.aEF() : Strings.pT(),
                MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }

        /// <summary>
        /// Shared by PushNow and ApplyChange. Without a positive user id it returns false with a
        /// message and contacts nothing. Exceptions from ApiSession.Configure are ignored and Push
        /// still runs. The HTTP status and emptied-root outputs are not used.
        /// </summary>
        private bool TryPushToServer(out string msg)
        {
            int http;
            bool emptiedRoot;
            WELNEREXServerConfig sc = WELNEREXServerConfig.Load(exeDir);
            if (sc.UserId <= 0)
            {
                msg = Strings.aEf();
                return false;
            }
            try { ApiSession.Configure(sc); } catch { }
            return WELNEREXAppCfg.Push(ApiSession.Send, sc.UserId, exeDir, out msg, out http, out emptiedRoot);
        }

        /// <summary>
        /// 拉取 = 以服务端服务器上的配置为准覆盖本地。
        /// </summary>
        private void PullNow()
        {
            // Asks for confirmation first, since pulling replaces the local config with the
            // server's.
            if (MessageBox.Show(this, Strings.aEG(), Strings.aEg(),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            string msg; int http;
            WELNEREXServerConfig sc = WELNEREXServerConfig.Load(exeDir);
            if (sc.UserId <= 0)
            { MessageBox.Show(this, Strings.aEH(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try { ApiSession.Configure(sc); } catch { }
            bool ok = WELNEREXAppCfg.Pull(ApiSession.Send, sc.UserId, exeDir, out msg, out http, true);
            // Reloads whether or not the pull succeeded, so the form matches whatever is now on
            // disk.
            LoadFromDisk();
            if (ok)
                MessageBox.Show(this, msg + Strings.aEh(), Strings.aEI(),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            else if (msg != null && msg.StartsWith(Strings.aEi(), StringComparison.Ordinal)) // 用户取消
                MessageBox.Show(this, msg, Strings.Co(),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(this, msg,
                    Strings.aEJ(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Keys whose local values are kept over template values when OnChange switches roots; one
        /// of them is the save-mode key.
        /// </summary>
        private static readonly string[] _truthSafeKeys = { Strings.gQ(), Strings.gM(), Strings.GZ() };

        /// <summary>
        /// Checks for a positive user id and configures ApiSession, ignoring exceptions, before
        /// opening the subs dialog modally.
        /// </summary>
        private void OnSubsClick(object sender, EventArgs e)
        {
            WELNEREXServerConfig cfg = WELNEREXServerConfig.Load(exeDir);
            if (cfg.UserId <= 0)
            { MessageBox.Show(this, Strings.ady(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try { ApiSession.Configure(cfg); } catch { }
            using (WELNEREXSubForm f = new WELNEREXSubForm()) f.ShowDialog(this);
        }

        /// <summary>
        /// Checks only for a positive user id and does not configure ApiSession before opening the
        /// ledger dialog.
        /// </summary>
        private void OnLedgerClick(object sender, EventArgs e)
        {
            if (WELNEREXServerConfig.Load(exeDir).UserId <= 0)
            { MessageBox.Show(this, Strings.adZ(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            using (WELNEREXLedgerForm f = new WELNEREXLedgerForm()) f.ShowDialog(this);
        }
    }
}
