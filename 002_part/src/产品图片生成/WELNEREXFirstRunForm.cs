/*
 * A modal dialog picks a root folder, either a local drive plus folder name or a network share
 * plus folder name, and creates the seed subfolders there before handing it back through Root. The
 * constructor builds the controls and then seeds the drive and name from currentRoot, or from
 * WELNEREXAppCfg.DefaultRoot when there is none. Every drive or name change runs UpdatePreview,
 * which rebuilds the target with ComposeRoot, shows up to three warnings and enables or disables
 * OK. The networkRoot field is the mode switch that ComposeRoot, UpdatePreview and Confirm all
 * read, and ToggleNetworkRoot sets or clears it. Confirm repeats the hard checks and calls
 * EnsureDirs before closing with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace 产品图片生成
{
    public class WELNEREXFirstRunForm : Form
    {
        private ComboBox driveCombo;
        private TextBox folderNameBox;
        private Label previewLabel;
        private Label warningLabel;
        private Label seedDirsLabel;
        private Button okButton;
        private Button cancelButton;
        private Button networkButton;
        private string root;

        /// <summary>
        /// Assigned only in Confirm, after every check and EnsureDirs succeed, so callers should
        /// read it only when ShowDialog returns OK.
        /// </summary>
        public string Root 
        { 
            get { return root; } 
            private set { root = value; } 
        }

        public WELNEREXFirstRunForm() : this(Localization.Strings.te()) { }
        public WELNEREXFirstRunForm(string title) : this(title, null) { }

        /// <summary>
        /// When its length is nonzero the dialog is in network mode: ComposeRoot ignores the drive,
        /// and UpdatePreview and Confirm switch to share checks. It is set by ToggleNetworkRoot or
        /// parsed from previousRoot.
        /// </summary>
        private string networkRoot = Localization.Strings.e();
        /// <summary>
        /// Also used by UpdatePreview to flag a new target that would sit inside the current root.
        /// </summary>
        private readonly string previousRoot = Localization.Strings.e();

        public WELNEREXFirstRunForm(string title, string currentRoot)
        {
            // Trailing '\' and '/' are removed so the nested test in UpdatePreview can append
            // exactly one FW() separator; for example, "D:\Data\" is stored as "D:\Data".
            previousRoot = (currentRoot ?? Localization.Strings.e()).Trim().TrimEnd(new[] { '\\', '/' });
            this.Text = title;
            StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font(Localization.Strings.h(), 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(560, 380);
            this.BackColor = Color.White;
            // BuildLayout must run first, because LoadInitialSelection fills driveCombo and
            // folderNameBox and calls UpdatePreview, which writes to the labels and okButton.
            BuildLayout();
            LoadInitialSelection();
        }

        private void BuildLayout()
        {
            Label titleLabel = new Label { Text = Localization.Strings.tF(), Font = new Font(Localization.Strings.h(), 13f, FontStyle.Bold), ForeColor = Color.FromArgb(32, 32, 32), Left = 24, Top = 20, Width = 500, Height = 30 };
            this.Controls.Add(titleLabel);
            Label introLabel = new Label { Text = Localization.Strings.tf(), ForeColor = Color.FromArgb(110, 110, 110), Left = 26, Top = 54, Width = 510, Height = 44 };
            this.Controls.Add(introLabel);

            Label driveLabel = new Label { Text = Localization.Strings.tG(), Left = 26, Top = 106, Width = 60, Height = 22 };
            this.Controls.Add(driveLabel);
            driveCombo = new ComboBox { Left = 96, Top = 102, Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
            // Setting SelectedIndex in LoadInitialSelection also fires this handler, so a preview
            // is already computed while the initial selection is applied.
            driveCombo.SelectedIndexChanged += OnDriveChanged;
            this.Controls.Add(driveCombo);
            networkButton = new Button { Text = Localization.Strings.tg(), Left = 244, Top = 101, Width = 86, Height = 25 };
            networkButton.Click += OnNetworkClick;
            this.Controls.Add(networkButton);

            Label nameLabel = new Label { Text = Localization.Strings.tH(), Left = 344, Top = 106, Width = 50, Height = 22 };
            this.Controls.Add(nameLabel);
            // The box is read-only and skipped by Tab, so the user cannot type a name. Assignments
            // from code still raise TextChanged and refresh the preview.
            folderNameBox = new TextBox { Left = 396, Top = 102, Width = 134, Text = Localization.Strings.th(), ReadOnly = true, BackColor = Color.FromArgb(242, 242, 242), TabStop = false };
            folderNameBox.TextChanged += OnNameChanged;
            this.Controls.Add(folderNameBox);

            previewLabel = new Label { Left = 26, Top = 140, Width = 510, Height = 24, Font = new Font(Localization.Strings.Cj(), 10f, FontStyle.Bold), ForeColor = Color.FromArgb(20, 90, 160), Text = Localization.Strings.e() };
            this.Controls.Add(previewLabel);
            warningLabel = new Label { Left = 26, Top = 166, Width = 510, Height = 52, ForeColor = Color.FromArgb(180, 60, 30), Text = Localization.Strings.e() };
            this.Controls.Add(warningLabel);

            Label seedTitleLabel = new Label { Text = Localization.Strings.tI(), Left = 26, Top = 222, Width = 400, Height = 20, ForeColor = Color.FromArgb(90, 90, 90) };
            this.Controls.Add(seedTitleLabel);
            // Each SEED_DIRS entry at index 4, 8 and so on gets the CA() prefix before the entries
            // are joined with ti(). In a nine-entry list, entries 4 and 8 are prefixed, which
            // groups the names four at a time.
            seedDirsLabel = new Label { Left = 40, Top = 244, Width = 500, Height = 76, Font = new Font(Localization.Strings.Cj(), 9.5f), ForeColor = Color.FromArgb(70, 70, 70), Text = String.Join(Localization.Strings.ti(), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(WELNEREXAppCfg.SEED_DIRS, (dir, i) => (i > 0 && i % 4 == 0 ? Localization.Strings.CA() : Localization.Strings.e()) + dir))) };
            this.Controls.Add(seedDirsLabel);

            // The OK caption follows the window title: titles starting with tJ() get tj(), all
            // others get Tz().
            okButton = new Button { Text = this.Text.StartsWith(Localization.Strings.tJ()) ? Localization.Strings.tj() : Localization.Strings.Tz(), Left = 330, Top = 330, Width = 100, Height = 32 };
            cancelButton = new Button { Text = Localization.Strings.tK(), Left = 440, Top = 330, Width = 90, Height = 32 };
            okButton.Click += OnOkClick; cancelButton.Click += OnCancelClick;
            this.Controls.Add(okButton); this.Controls.Add(cancelButton);
            // Enter and Esc go through the same click handlers, so Enter cannot skip Confirm's
            // checks. A disabled okButton also ignores Enter.
            AcceptButton = okButton; CancelButton = cancelButton;
        }

        private void LoadInitialSelection()
        {
            // The drives list and driveCombo.Items are kept parallel so that an index found in one
            // selects the same drive in the other. The appends below add to both lists.
            List<string> drives = WELNEREXAppCfg.Drives();
            driveCombo.Items.Clear();
            foreach (string drive in drives) driveCombo.Items.Add(drive);

            if (previousRoot.Length > 0)
            {
                // Network branch: if the parent of the last segment still starts with Fw() and has
                // a '\' at index 3 or later, the parent becomes the share and the last segment
                // becomes the folder name. Otherwise the whole path is the share and the name
                // stays e().
                if (previousRoot.StartsWith(Localization.Strings.Fw()))
                {
                    string trimmed = previousRoot.TrimEnd('\\');
                    string share = trimmed, name = Localization.Strings.e();
                    int sep = trimmed.LastIndexOf('\\');
                    if (sep > 2)
                    {
                        string parent = trimmed.Substring(0, sep), leaf = trimmed.Substring(sep + 1);
                        if (parent.StartsWith(Localization.Strings.Fw()) && parent.IndexOf('\\', 2) >= 3) { share = parent; name = leaf; }
                    }
                    // networkRoot is assigned before folderNameBox.Text, so the UpdatePreview
                    // fired by TextChanged already builds a network target.
                    networkRoot = share;
                    driveCombo.Enabled = false;
                    folderNameBox.Enabled = true; folderNameBox.Text = name;
                    networkButton.Text = Localization.Strings.tk();
                }
                else
                {
                    // Local branch: the first two characters are taken as the drive, for example
                    // "E:" from "E:\Pics". A drive missing from Drives() is appended so the
                    // previous root can still be shown and selected.
                    string prefix = previousRoot.Length >= 2 ? previousRoot.Substring(0, 2) : Localization.Strings.e();
                    int index = drives.FindIndex(dr => string.Equals(dr, prefix, StringComparison.OrdinalIgnoreCase));
                    if (index < 0 && prefix.Length == 2) { drives.Add(prefix); driveCombo.Items.Add(prefix); index = driveCombo.Items.Count - 1; }
                    driveCombo.SelectedIndex = index >= 0 ? index : 0;
                    string dirName = WELNEREXAppCfg.DirNameOf(previousRoot);
                    if (dirName.Length > 0) folderNameBox.Text = dirName;
                }
                // Returning here skips the default-root logic below.
                UpdatePreview(); return;
            }

            // With no previous root, the drive is taken from DefaultRoot for the app's base
            // directory. If that drive is not listed, the first drive that already has a th()
            // folder at its root is used. The fallback is index 0.
            string defaultRoot = WELNEREXAppCfg.DefaultRoot(AppDomain.CurrentDomain.BaseDirectory);
            string defaultDrive = defaultRoot.Length > 2 ? defaultRoot.Substring(0, 2) : Localization.Strings.e();
            int idx = drives.FindIndex(dr => string.Equals(dr, defaultDrive, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) idx = drives.FindIndex(dr =>
            {
                // A drive whose existence check throws counts as no match rather than aborting the
                // search.
                try { return System.IO.Directory.Exists(System.IO.Path.Combine(dr + Localization.Strings.FW(), Localization.Strings.th())); }
                catch { return false; }
            });
            driveCombo.SelectedIndex = idx >= 0 ? idx : 0;
            if (!string.IsNullOrEmpty(WELNEREXAppCfg.DirNameOf(defaultRoot))) folderNameBox.Text = WELNEREXAppCfg.DirNameOf(defaultRoot);
            UpdatePreview();
        }

        /// <summary>
        /// In network mode the result is networkRoot alone when the name is blank, or networkRoot +
        /// FW() + name otherwise. In local mode both the drive and the name are needed, or e() is
        /// returned, and UpdatePreview treats a zero-length result as nothing to show. For example,
        /// drive "D:" with name N yields "D:" + FW() + N.
        /// </summary>
        private string ComposeRoot()
        {
            string str = (folderNameBox.Text ?? Localization.Strings.e()).Trim();
            if (!string.IsNullOrEmpty(networkRoot))
                return string.IsNullOrEmpty(str) ? networkRoot : networkRoot + Localization.Strings.FW() + str;
            string drv = (driveCombo.SelectedItem as string ?? Localization.Strings.e()).Trim();
            if (drv.Length == 0 || str.Length == 0) return Localization.Strings.e();
            return drv + Localization.Strings.FW() + str;
        }

        /// <summary>
        /// Works as a toggle: the first branch leaves network mode and re-enables the drive list;
        /// otherwise a small modal dialog asks for a share path.
        /// </summary>
        private void ToggleNetworkRoot()
        {
            if (networkRoot.Length > 0)
            {
                networkRoot = Localization.Strings.e();
                driveCombo.Enabled = true;
                networkButton.Text = Localization.Strings.tg();
                UpdatePreview();
                return;
            }

            using (Form dialog = new Form())
            {
                dialog.Text = Localization.Strings.tL(); dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent; dialog.MinimizeBox = dialog.MaximizeBox = false;
                dialog.ClientSize = new Size(460, 190); dialog.Font = this.Font;
                Label hintLabel = new Label { Text = Localization.Strings.tl(), Left = 12, Top = 12, AutoSize = true };
                dialog.Controls.Add(hintLabel);
                TextBox txt = new TextBox { Left = 12, Top = 38, Width = 430, Text = networkRoot.Length > 0 ? networkRoot : Localization.Strings.tM() };
                dialog.Controls.Add(txt);
                Label pre = new Label { Left = 12, Top = 66, Width = 430, Height = 34, ForeColor = Color.FromArgb(20, 90, 160) };
                dialog.Controls.Add(pre);
                Label msg = new Label { Left = 12, Top = 104, Width = 430, Height = 34, ForeColor = Color.Firebrick };
                dialog.Controls.Add(msg);
                Button ok = new Button { Text = Localization.Strings.Tz(), Left = 250, Top = 145, Width = 90, Height = 28, DialogResult = DialogResult.OK };
                Button no = new Button { Text = Localization.Strings.lj(), Left = 352, Top = 145, Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
                dialog.Controls.Add(ok); dialog.Controls.Add(no);
                dialog.AcceptButton = ok; dialog.CancelButton = no;
                // Shows the combined path the dialog would produce: the aIH() text while the path
                // box is blank, or the path plus aIg() while the folder name is blank.
                Action refreshPreview = () =>
                {
                    string t = (txt.Text ?? Localization.Strings.e()).Trim().TrimEnd('\\', '/');
                    string nm = (folderNameBox.Text ?? Localization.Strings.e()).Trim();
                    pre.Text = Localization.Strings.aIG() + (t.Length == 0 ? Localization.Strings.aIH() : nm.Length == 0 ? t + Localization.Strings.aIg() : t + Localization.Strings.FW() + nm);
                };
                // Runs on every keystroke with create=false, so it only checks and never creates
                // folders. OK also stays disabled while the folder name is blank.
                EventHandler revalidate = (s, ea) =>
                {
                    string err;
                    bool okp = ValidateNetworkPath(txt.Text, out err, false);
                    ok.Enabled = okp && (folderNameBox.Text ?? Localization.Strings.e()).Trim().Length > 0;
                    msg.Text = !okp ? err : (folderNameBox.Text ?? Localization.Strings.e()).Trim().Length == 0 ? Localization.Strings.aIh() : Localization.Strings.e();
                    refreshPreview();
                };
                txt.TextChanged += revalidate;
                refreshPreview();
                // TextChanged does not fire for the initial text, so the OK state is computed once
                // here. The initial error text is discarded, so msg stays blank until the first
                // edit.
                ok.Enabled = ValidateNetworkPath(txt.Text, out string initialError, false) && (folderNameBox.Text ?? Localization.Strings.e()).Trim().Length > 0;
                // Cancel leaves networkRoot and the rest of the form unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string path = txt.Text.Trim().TrimEnd('\\', '/');
                string err2;
                // The second validation uses create=true: a missing share folder is created and a
                // write probe runs, so only a writable path is accepted.
                if (!ValidateNetworkPath(path, out err2, true))
                {
                    MessageBox.Show(this, err2, Localization.Strings.tm(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
                }
                networkRoot = path;
                driveCombo.Enabled = false;
                folderNameBox.Enabled = true;
                networkButton.Text = Localization.Strings.tk();
                UpdatePreview();
            }
        }

        /// <summary>
        /// Checks run in this order: Fw() prefix, at least five characters, a share separator, then
        /// existence. With create=false a missing folder fails with tP(). With create=true the
        /// folder is created and a probe subfolder is written and deleted to prove write access.
        /// Exception messages are appended to the error text, and success leaves error at e().
        /// </summary>
        private static bool ValidateNetworkPath(string path, out string error, bool create)
        {
            error = Localization.Strings.e();
            path = (path ?? Localization.Strings.e()).Trim();
            if (!path.StartsWith(Localization.Strings.Fw())) { error = Localization.Strings.tN(); return false; }
            if (path.Length < 5) { error = Localization.Strings.tn(); return false; }
            // The search starts at index 2, so the result is -1 (no separator after the server
            // part) or at least 2. A value of 2 means the separator comes straight after the
            // prefix with no server name. Both cases are rejected.
            if (path.IndexOf('\\', 2) < 3) { error = Localization.Strings.tO(); return false; }
            if (!System.IO.Directory.Exists(path))
            {
                if (create)
                {
                    try { System.IO.Directory.CreateDirectory(path); }
                    catch (Exception ex) { error = Localization.Strings.to() + ex.Message; return false; }
                }
                else { error = Localization.Strings.tP(); return false; }
            }
            if (create)
            {
                // Taking six characters of a new Guid gives the probe folder a fresh name on each
                // call. Deleting it recursively leaves the target as it was.
                string probe = System.IO.Path.Combine(path, Localization.Strings.tp() + Guid.NewGuid().ToString(Localization.Strings.@as()).Substring(0, 6));
                try { System.IO.Directory.CreateDirectory(probe); System.IO.Directory.Delete(probe, true); }
                catch (Exception ex) { error = Localization.Strings.tQ() + ex.Message; return false; }
            }
            return true;
        }

        /// <summary>
        /// A blank target clears both labels and disables OK. Otherwise every problem is collected,
        /// but only the first three are shown after tv(). Only an invalid name, a run-directory
        /// target or a nested target disable OK; the rest are warnings.
        /// </summary>
        private void UpdatePreview()
        {
            string target = ComposeRoot();
            string reason = Localization.Strings.e();
            bool nameOk = WELNEREXAppCfg.ValidDirName(folderNameBox.Text, out reason);
            if (target.Length == 0)
            {
                previewLabel.Text = Localization.Strings.e();
                warningLabel.Text = Localization.Strings.e();
                okButton.Enabled = false;
                return;
            }
            previewLabel.Text = Localization.Strings.tq() + target;

            List<string> probs = new List<string>();
            if (!nameOk) probs.Add(reason);

            bool inRunDir = target.Length > 0 && WELNEREXAppCfg.IsRunDirPath(target, AppDomain.CurrentDomain.BaseDirectory);
            if (inRunDir) probs.Add(Localization.Strings.tR());

            // A folder name other than the th() default adds a warning but does not block OK.
            if (!String.Equals((folderNameBox.Text ?? Localization.Strings.e()).Trim(), Localization.Strings.th(), StringComparison.OrdinalIgnoreCase))
                probs.Add(Localization.Strings.tr());

            try
            {
                string drive = System.IO.Path.GetPathRoot(target);
                // The drive-root test applies only in local mode. In network mode a target that
                // does not exist yet is reported through tt() instead.
                if (networkRoot.Length == 0 && !String.IsNullOrEmpty(drive) && !System.IO.Directory.Exists(drive)) probs.Add(Localization.Strings.tS() + drive);
                else if (System.IO.Directory.Exists(target))
                {
                    int cnt = 0;
                    // If listing fails, the count stays 0 and no non-empty warning is shown.
                    try { cnt = System.IO.Directory.GetFileSystemEntries(target).Length; } catch { }
                    if (cnt > 0) probs.Add(Localization.Strings.ts() + cnt.ToString() + Localization.Strings.tT());
                }
                else if (networkRoot.Length > 0) probs.Add(Localization.Strings.tt());
            }
            catch (Exception ex) { probs.Add(Localization.Strings.tU() + ex.Message); }

            // A target equal to previousRoot is not nested. The length test requires target to
            // exceed previousRoot by at least two characters, so a bare trailing separator never
            // counts.
            bool nested = previousRoot.Length > 0 && target.Length > previousRoot.Length + 1 && target.StartsWith(previousRoot + Localization.Strings.FW(), StringComparison.OrdinalIgnoreCase);
            if (nested) probs.Add(Localization.Strings.tu() + target + Localization.Strings.tV());

            warningLabel.Text = (probs.Count == 0) ? Localization.Strings.e() : Localization.Strings.tv() + String.Join(Localization.Strings.tW(), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(probs, 3)));
            okButton.Enabled = nameOk && !nested && !inRunDir;
        }

        /// <summary>
        /// Repeats the checks that can fail at the moment of commit: folder name, local drive root,
        /// and for network mode a create-and-probe of the full target. It then creates the seed
        /// folders. Nested and run-directory targets are not rechecked here; they are blocked only
        /// by okButton.Enabled from UpdatePreview.
        /// </summary>
        private void Confirm()
        {
            string target = ComposeRoot();
            string reason;
            if (!WELNEREXAppCfg.ValidDirName(folderNameBox.Text, out reason))
            {
                MessageBox.Show(this, reason, Localization.Strings.sa(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
            }
            // Path.GetPathRoot gives the drive part, for example "D:\" for "D:\Name". The message
            // shows the full target.
            if (networkRoot.Length == 0 && !System.IO.Directory.Exists(System.IO.Path.GetPathRoot(target)))
            {
                MessageBox.Show(this, Localization.Strings.tS() + target, Localization.Strings.tw(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
            }
            // Here the full share-plus-name target is validated with create=true, so the folder is
            // created on the share before EnsureDirs runs.
            if (networkRoot.Length > 0 && !ValidateNetworkPath(target, out reason, true))
            {
                MessageBox.Show(this, reason, Localization.Strings.tm(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
            }
            List<string> fails;
            WELNEREXAppCfg.EnsureDirs(target, out fails);
            if (fails.Count > 0)
            {
                // At most the first five failed paths are listed, joined with CA(). The dialog
                // stays open so the user can choose again.
                MessageBox.Show(this, Localization.Strings.tX() + String.Join(Localization.Strings.CA(), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(fails, 5))) + Localization.Strings.tx(),
                    Localization.Strings.tY(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Root = target;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void OnDriveChanged(object sender, EventArgs e) { UpdatePreview(); }
        private void OnNetworkClick(object sender, EventArgs e) { ToggleNetworkRoot(); }
        private void OnNameChanged(object sender, EventArgs e) { UpdatePreview(); }
        private void OnOkClick(object sender, EventArgs e) { Confirm(); }
        /// <summary>
        /// Cancel leaves Root unassigned.
        /// </summary>
        private void OnCancelClick(object sender, EventArgs e) { DialogResult = DialogResult.Cancel; Close(); }
    }
}
