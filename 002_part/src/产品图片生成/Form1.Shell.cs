/*
 * Handles the form's start-up, menu, status bar, login and session recovery, device list reloads,
 * product and template folder lookup, run counters with their end-of-run summary, and the buttons
 * that open folders. OnShown calls Initialize, and the initialized flag keeps that to a single
 * run. Initialize builds the menu and status labels, points the login transport at
 * ApiSession.Send, configures the session and render client, hides legacy controls, queues idle
 * work, and starts a 30-second poll timer. The status text always follows the first entry of
 * Rotation. The counters and pendingKeys are shared with worker threads, so pendingKeys is only
 * touched under its lock.
 */
using System;

using System.Windows.Forms;

using System.IO;

using System.Collections.Generic;

using System.Text;


using System.Threading;

using Microsoft.Web.WebView2.Core;

using System.Diagnostics;

using Newtonsoft.Json;

using Newtonsoft.Json.Linq;

using System.Linq;


using System.Collections;

using System.Drawing;



namespace 产品图片生成

{
    public partial class Form1 : Form

    {

        // ==========================================================================

        //  窗口生命周期 / 启动 / 菜单 / 状态栏

        // ==========================================================================



        /// <summary>窗口显示后执行一次启动流程，然后在空闲时运行启动检查。</summary>
        protected override void OnShown(EventArgs e)
        {
            // base.OnShown raises the Shown event. It is wrapped so that a handler that throws
            // cannot stop Initialize from running.
            try { base.OnShown(e); } catch { }
            Initialize();
            // BeginInvoke puts RunStartupCheck on the message queue, so it runs after the current
            // Shown processing has finished.
            try { this.BeginInvoke((Action)RunStartupCheck); } catch { }
        }

        private void Initialize()
        {
            // Guard flag. A second call would otherwise add another menu, another status label
            // pair and another poll timer.
            if (initialized) return;
            initialized = true;

            BuildMenu();
            AddStatusLabels();

            try
            {
                // The login transport is set before the session is configured, so login calls go
                // through ApiSession.Send. If loading the server config throws, the rest of this
                // block is skipped silently and start-up carries on.
                WELNEREXLogin.Transport = ApiSession.Send;
                ApiSession.Configure(WELNEREXServerConfig.Load(Application.StartupPath));
                WELNEREXRenderClient.Configure(Application.StartupPath);
            }
            catch { }

            HideLegacyControls();
            QueueBackgroundWork();
            StartPollTimer();
        }

        private void BuildMenu()
        {
            // mainMenu also serves as the built flag. It is assigned only after the strip has been
            // added to the form.
            if (mainMenu != null) return;
            try
            {
                MenuStrip menu = new MenuStrip
                {
                    Dock = DockStyle.Top,
                    Name = Localization.Strings.LS(),
                    Font = new System.Drawing.Font(Localization.Strings.h(), 9f),
                    BackColor = Color.FromArgb(250, 250, 250)
                };
                ToolStripMenuItem root = new ToolStripMenuItem(Localization.Strings.Ls());
                root.DropDownItems.Add(CreateMenuItem(Localization.Strings.LT(), Localization.Strings.Lt(), OnSchemeButtonClick));
                root.DropDownItems.Add(CreateMenuItem(Localization.Strings.LU(), Localization.Strings.Lu(), OnPlcmButtonClick));
                root.DropDownItems.Add(CreateMenuItem(Localization.Strings.Gr(), Localization.Strings.LV(), OnDevicesButtonClick));
                root.DropDownItems.Add(CreateMenuItem(Localization.Strings.ay(), Localization.Strings.az(), OnAiTitleFoldersClick));
                menu.Items.Add(root);
                this.Controls.Add(menu);
                // WinForms docks controls starting from the highest child index. Moving the strip
                // to the last index docks it first, so it takes the top edge above any other
                // Dock=Top controls.
                try { this.Controls.SetChildIndex(menu, this.Controls.Count - 1); } catch { }
                // Registers the strip as the form's main menu, which WinForms uses for menu
                // keyboard handling.
                try { MainMenuStrip = menu; } catch { }
                mainMenu = menu;
            }
            catch { }
        }

        private static ToolStripMenuItem CreateMenuItem(string text, string tip, EventHandler onClick)
        {
            // Each entry carries a tooltip and one click handler. The menu builder creates four
            // entries, all under a single root item.
            ToolStripMenuItem item = new ToolStripMenuItem(text) { ToolTipText = tip };
            item.Click += onClick;
            return item;
        }

        private void AddStatusLabels()
        {
            try
            {
                // Does nothing before the designer's status strip exists. SetStatusText then
                // silently has no label to write to.
                if (statusBar == null) return;
                foreach (ToolStripItem item in statusBar.Items)
                {
                    ToolStripStatusLabel label = item as ToolStripStatusLabel;
                    // Adding stops as soon as any existing status label's text equals the first
                    // menu entry's text.
                    if (label != null && label.Text == Localization.Strings.LT()) return;
                }
                // menuStatusLabel3 is the label SetStatusText writes to. Both new labels are
                // inserted at indexes 0 and 1, ahead of the strip's existing items.
                menuStatusLabel3 = new ToolStripStatusLabel { Text = Localization.Strings.Lv(), ToolTipText = Localization.Strings.LW() };
                statusBar.Items.Insert(0, menuStatusLabel3);
                statusBar.Items.Insert(1, new ToolStripStatusLabel { Text = Localization.Strings.Lw() });
            }
            catch { }
        }

        private void StartPollTimer()
        {
            if (pollTimer != null) return;
            // 30000 ms is 30 seconds. Each tick calls OnRefreshButtonClick with the timer as
            // sender. The null check means a later EnsureAssistant success does not start a second
            // timer.
            pollTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            pollTimer.Tick += OnRefreshButtonClick;
            pollTimer.Start();
            // Sets the status at once instead of waiting 30 seconds for the first tick.
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            try
            {
                // Three outcomes. With no device address the label shows Lv. If the address is
                // listening it shows LX. Otherwise it shows LY when the assistant is retired, or
                // Lx when it is not. An exception leaves the previous text in place.
                string address = PrimaryServerAddress();
                if (string.IsNullOrEmpty(address))
                {
                    SetStatusText(Localization.Strings.Lv());
                    return;
                }
                if (WELNEREXHelper.IsListening(address))
                {
                    SetStatusText(Localization.Strings.LX());
                    return;
                }
                SetStatusText(WELNEREXHelper.AssistantRetired ? Localization.Strings.LY() : Localization.Strings.Lx());
            }
            catch { }
        }

        private void TryStartListener()
        {
            // The worker is created before any check runs, but a thread is started for it only
            // after every check passes.
            LoginWorker worker = new LoginWorker();
            worker.Owner = this;
            // isRefreshing stops a second background start while one is pending. Nothing in this
            // method resets it, so once set it blocks every later call here.
            if (isRefreshing) return;
            // Until EnsureAssistant has succeeded once, assistantRunning is false and this method
            // only refreshes the label.
            if (!assistantRunning)
            {
                RefreshStatus();
                return;
            }
            try
            {
                // These checks repeat RefreshStatus's order: no address, already listening,
                // assistant retired. Each one sets the label and returns without starting a
                // thread.
                worker.ServerUrl = PrimaryServerAddress();
                if (string.IsNullOrEmpty(worker.ServerUrl))
                {
                    SetStatusText(Localization.Strings.Lv());
                    return;
                }
                if (WELNEREXHelper.IsListening(worker.ServerUrl))
                {
                    SetStatusText(Localization.Strings.LX());
                    return;
                }
                if (WELNEREXHelper.AssistantRetired)
                {
                    SetStatusText(Localization.Strings.LY());
                    return;
                }
                isRefreshing = true;
                // It is a background thread, so a start that is still running does not keep the
                // process alive when the form closes.
                new Thread(worker.EnsureServiceRunning) { IsBackground = true }.Start();
            }
            catch { }
        }

        private void SetStatusText(string text)
        {
            try
            {
                // Before AddStatusLabels has created the label, calls here are ignored.
                if (menuStatusLabel3 != null) menuStatusLabel3.Text = text;
            }
            catch { }
        }

        private bool EnsureAssistant(out string message)
        {
            // With no device address, it reports success with message e() and starts nothing. The
            // poll timer is left untouched in that case.
            string address = PrimaryServerAddress();
            if (string.IsNullOrEmpty(address))
            {
                message = Localization.Strings.e();
                return true;
            }
            // On failure the helper's message is appended to the error log after the Ly prefix.
            // The caller still receives that message through the out parameter.
            bool ok = WELNEREXHelper.EnsureRunning(address, out message, null);
            if (!ok)
            {
                WELNEREXHelper.AppendError(Localization.Strings.Ly() + message);
            }
            if (ok)
            {
                // Sets the flag that TryStartListener requires before it will start a worker.
                // StartPollTimer does nothing if the timer already exists.
                assistantRunning = true;
                StartPollTimer();
            }
            return ok;
        }

        private string PrimaryServerAddress()
        {
            try
            {
                // The first rotation entry's DeviceKey is used as the address. The method returns
                // null when Rotation is null or empty, and callers test for that with
                // IsNullOrEmpty.
                if (Rotation != null && Rotation.Count > 0) return Rotation[0].DeviceKey;
            }
            catch { }
            return null;
        }

        public void OpenWelnerexScheme()
        {
            try
            {
                // The scheme form opens only once EnsureLoggedIn has found a user id. Otherwise a
                // warning box is shown.
                if (!EnsureLoggedIn())
                {
                    MessageBox.Show(this, Localization.Strings.LZ(), Localization.Strings.Lz(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                WELNEREXStore store = new WELNEREXStore(ApiSession.Send, null);
                string root = TextOf(rootPathBox);
                long uid = 0L;
                try
                {
                    // If the config cannot be loaded, uid stays 0 and the form is still opened.
                    uid = WELNEREXServerConfig.Load(Application.StartupPath).UserId;
                }
                catch { }
                using (WELNEREXSchemeForm form = new WELNEREXSchemeForm(root, uid, store))
                {
                    form.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                AppGuard.Warn(this, Localization.Strings.lA(), ex);
            }
        }

        public void OpenWelnerexPlcm()
        {
            try
            {
                // Same login gate as the scheme form. Here the store is built from the transport
                // and the startup path.
                if (!EnsureLoggedIn())
                {
                    MessageBox.Show(this, Localization.Strings.la(), Localization.Strings.Lz(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                WELNEREXPlcmStore store = new WELNEREXPlcmStore(ApiSession.Send, Application.StartupPath);
                WELNEREXPlcmForm.Open(this, store);
            }
            catch (Exception ex)
            {
                AppGuard.Warn(this, Localization.Strings.lB(), ex);
            }
        }

        public void OpenDataRoot()
        {
            try
            {
                string startup = Application.StartupPath;
                using (WELNEREXFirstRunForm form = new WELNEREXFirstRunForm(Localization.Strings.lb(), WELNEREXAppCfg.RootOf(startup)))
                {
                    // A cancelled dialog saves nothing.
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                    // The server setting is read back with lC as its default, so rebuilding the
                    // template keeps the current server and only changes the root.
                    string server = WELNEREXAppCfg.Get(startup, Localization.Strings.gQ(), Localization.Strings.lC());
                    WELNEREXAppCfg.Save(startup, WELNEREXAppCfg.BuildTemplate(form.Root, server));
                    // A failed sync is ignored, so the saved root stands and the confirmation box
                    // still appears.
                    try { WELNEREXFirstRun.SyncUpQuiet(startup); } catch { }
                    MessageBox.Show(this, Localization.Strings.lc() + form.Root + Localization.Strings.lD(), Localization.Strings.EX(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                AppGuard.Warn(this, Localization.Strings.lb(), ex);
            }
        }

        public void OpenDevices()
        {
            try
            {
                // The quota passed to the form is Session.AsstQuota, or 0 when there is no
                // session. Devices are reloaded only when the dialog returns OK.
                using (WELNEREXDeviceForm form = new WELNEREXDeviceForm(Application.StartupPath, Session != null ? Session.AsstQuota : 0))
                {
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                    ReloadDevices();
                }
            }
            catch (Exception ex)
            {
                AppGuard.Warn(this, Localization.Strings.ld(), ex);
            }
        }

        /// <summary>
        /// Rebuilds the device rotation from the devices file. The list is replaced, not merged, so
        /// devices removed from the file drop out. Only lines with a '-' count, and each is split
        /// at the first '-' as WELNEREXDevices.Load does: "a-b-c" gives "a" and "b-c".
        /// </summary>
        private void ReloadDevices()
        {
            try
            {
                // A fresh list is assigned before reading, so if the read throws, Rotation is left
                // empty rather than holding the old devices.
                Rotation = new List<ProductRecord>();
                string path = WELNEREXDevices.PathOf(Application.StartupPath);
                if (System.IO.File.Exists(path))
                {
                    foreach (string raw in System.IO.File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string line = (raw ?? Localization.Strings.e()).Trim();
                        // Removes a leading U+FEFF that may remain at the start of the text.
                        if (line.Length > 0 && line[0] == '\uFEFF') line = line.Substring(1);
                        if (line.IndexOf('-') != -1)
                        {
                            // The record number is the 1-based position among accepted lines. For
                            // example, the third line that contains '-' gets number 3.
                            Rotation.Add(new ProductRecord(Rotation.Count + 1, line.Split(new[] { '-' }, 2)));
                        }
                    }
                }
                if (Rotation.Count == 0)
                {
                    // If the file is missing or has no usable lines, a single fallback entry is
                    // added. That way Rotation[0] in the log line below, and in
                    // PrimaryServerAddress, always has an entry after a successful reload.
                    Rotation.Add(new ProductRecord(1, new string[] { Localization.Strings.lE(), Localization.Strings.lC() }));
                }
                AppGuard.Note(Localization.Strings.le() + Rotation.Count.ToString() + Localization.Strings.lF() + Rotation[0].Name + Localization.Strings.CQ() + Rotation[0].DeviceKey + Localization.Strings.ao());
                // The status label is recomputed for the new first device.
                RefreshStatus();
            }
            catch (Exception ex)
            {
                AppGuard.Warn(this, Localization.Strings.lf(), ex);
            }
        }

        private void QueueBackgroundWork()
        {
            try
            {
                // ReleaseWhenIdle runs on a thread-pool thread. If queuing fails, start-up
                // continues without it.
                ThreadPool.QueueUserWorkItem(DelegateCache.Instance.ReleaseWhenIdle);
            }
            catch { }
        }

        private static bool TryAutoLogin(bool force)
        {
            // Re-entrancy flag, cleared in the finally block on every exit path. A call made while
            // another is inside returns false at once.
            if (isRefreshing2) return false;
            isRefreshing2 = true;
            try
            {
                WELNEREXServerConfig config = WELNEREXServerConfig.Load(Application.StartupPath);
                ApiSession.Configure(config);
                string userName, password;
                try
                {
                    userName = Properties.Settings.Default.RememberedUsername ?? Localization.Strings.e();
                    // If reading or unprotecting the remembered password throws, auto login is
                    // abandoned rather than attempted with partial credentials.
                    password = LogForm.UnprotectPassword(Properties.Settings.Default.RememberedPassword ?? Localization.Strings.e());
                }
                catch
                {
                    return false;
                }
                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)) return false;
                bool sameUser = !string.IsNullOrEmpty(config.User) && string.Equals(config.User, userName, StringComparison.OrdinalIgnoreCase);
                // When the config already holds this same user (name compared case-insensitively)
                // with a positive id and force is false, no network login is made and the method
                // returns false.
                if (sameUser && config.UserId > 0 && !force) return false;
                WELNEREXLogin.Transport = ApiSession.Send;
                WELNEREXLoginResult result = WELNEREXLogin.Login(userName, password);
                if (result == null || !result.Ok || result.Uid <= 0)
                {
                    // A failed login clears the stored session only when the remembered user
                    // differs from the config's user. The same user's existing session is kept.
                    if (!sameUser) ClearSession(config);
                    return false;
                }
                // The server's user name is preferred, falling back to the typed name. The config
                // is saved before the session is reconfigured, so later Load calls see the new id.
                config.User = string.IsNullOrEmpty(result.UserName) ? userName : result.UserName;
                config.UserId = result.Uid;
                config.Save(Application.StartupPath);
                ApiSession.Configure(config);
                // A failure to write the client session does not undo the successful login.
                try { ClientSession.Write(result); } catch { }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                isRefreshing2 = false;
            }
        }

        private static void ClearSession(WELNEREXServerConfig config)
        {
            try
            {
                config.User = Localization.Strings.e();
                config.UserId = 0;
                config.Save(Application.StartupPath);
                ApiSession.Configure(config);
                ClientSession.Clear();
            }
            catch { }
        }

        private static bool EnsureLoggedIn()
        {
            try
            {
                // Checks are tried in order: a positive UserId already in the config, then a
                // restored client session, then a forced auto login with the remembered
                // credentials. Each later step runs only if the one before it fails. Any exception
                // counts as not logged in.
                WELNEREXServerConfig config = WELNEREXServerConfig.Load(Application.StartupPath);
                ApiSession.Configure(config);
                if (config.UserId > 0) return true;
                if (TryRestoreSession()) return true;
                if (TryAutoLogin(true)) return true;
                AppGuard.Note(Localization.Strings.lG());
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryRestoreSession()
        {
            try
            {
                WELNEREXServerConfig config = WELNEREXServerConfig.Load(Application.StartupPath);
                if (config.UserId > 0) return true;
                int uid;
                string userName;
                // A restored uid of zero or less is treated as no session.
                if (!ClientSession.TryRestore(out uid, out userName) || uid <= 0) return false;
                config.UserId = uid;
                if (!string.IsNullOrEmpty(userName)) config.User = userName;
                // Saving the restored id means the next EnsureLoggedIn succeeds at its first check
                // without touching the client session again.
                config.Save(Application.StartupPath);
                ApiSession.Configure(config);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void HideLegacyControls()
        {
            try
            {
                HideControlsNamed(Localization.Strings.KS());
                HideControlsNamed(Localization.Strings.Kr());
                HideControlsNamed(Localization.Strings.lg());
                HideControlsNamed(Localization.Strings.lH());
            }
            catch { }
        }

        private void HideControlsNamed(string name)
        {
            try
            {
                // Find with searchAllChildren set to true also reaches controls nested inside
                // panels and tabs. Every match with the given name is hidden.
                Control[] arr = this.Controls.Find(name, true);
                if (arr == null) { return; }
                foreach (Control c in arr)
                {
                    c.Visible = false;
                }
            }
            catch { }
        }

        // ----------------------------------------------------------------------
        //  产品目录 / 模板目录
        // ----------------------------------------------------------------------

        private string ResolveProductFolder()
        {
            try
            {
                ExistingFolderCollector collector = new ExistingFolderCollector();
                // Returns e() when the root box is empty or its folder is missing. The same
                // happens when the customer is blank, starts with HD(), or has no folder under the
                // root.
                string root = rootPathBox == null ? Localization.Strings.e() : (rootPathBox.Text ?? Localization.Strings.e()).Trim();
                if (root.Length == 0 || !Directory.Exists(root)) return Localization.Strings.e();
                string customer = CustomerBox == null ? Localization.Strings.e() : (CustomerBox.Text ?? Localization.Strings.e()).Trim();
                if (customer.Length == 0 || customer.StartsWith(Localization.Strings.HD())) return Localization.Strings.e();
                string customerDir = Path.Combine(root, customer);
                if (!Directory.Exists(customerDir)) return Localization.Strings.e();

                string productName = Localization.Strings.e();
                try
                {
                    // The first checked product with a non-empty name decides the folder, and
                    // later checked items are ignored.
                    foreach (ListViewItem item in ProductList.Items)
                    {
                        if (!item.Checked) continue;
                        ProductRecord3 product = item.Tag as ProductRecord3;
                        if (product != null && !string.IsNullOrEmpty(product.ProductName))
                        {
                            productName = product.ProductName;
                            break;
                        }
                    }
                }
                catch { }

                collector.Folders = new List<string>();
                Action<string> add = collector.AddExistingFolder;
                if (productName.Length > 0)
                {
                    // With a product chosen, only root\customer\product is offered, and it is
                    // passed through the collector's AddExistingFolder.
                    add(Path.Combine(customerDir, productName));
                }
                else
                {
                    try
                    {
                        // With no product chosen, each customer subfolder that has a template-set
                        // folder within the search depth of FindTemplateSetDir is offered.
                        foreach (string dir in Directory.GetDirectories(customerDir))
                        {
                            if (FindTemplateSetDir(dir, 0).Length > 0) add(dir);
                        }
                    }
                    catch { }
                }
                // With no candidate the method returns e(). A single candidate is returned without
                // asking. Two or more open the picker.
                if (collector.Folders.Count == 0) return Localization.Strings.e();
                if (collector.Folders.Count == 1) return collector.Folders[0];
                return PickFolderDialog(collector.Folders, customer);
            }
            catch
            {
                return Localization.Strings.e();
            }
        }

        private string PickFolderDialog(List<string> folders, string customer)
        {
            // The closer holds the dialog, so the list's double-click handler can close it. The
            // finally block disposes it on every exit path.
            DialogCloser closer = new DialogCloser();
            closer.Dialog = new Form();
            try
            {
                FocusHandler focus = new FocusHandler();
                focus.Closer = closer;
                Form dialog = closer.Dialog;
                dialog.Text = Localization.Strings.lh();
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ClientSize = new Size(560, 300);
                dialog.Font = new System.Drawing.Font(Localization.Strings.h(), 9f);
                dialog.TopMost = true;

                Label label = new Label { Text = Localization.Strings.lI() + customer + Localization.Strings.li(), Location = new Point(12, 12), AutoSize = true };
                focus.ListBox = new ListBox { Location = new Point(12, 40), Size = new Size(536, 200), IntegralHeight = false };
                // At most the first 200 folders are listed. With 250 candidates, the last 50
                // cannot be picked.
                foreach (string folder in folders.Take(200))
                {
                    focus.ListBox.Items.Add(folder);
                }
                // The first folder is preselected, so pressing OK at once returns it.
                if (focus.ListBox.Items.Count > 0) focus.ListBox.SelectedIndex = 0;

                Button ok = new Button { Text = Localization.Strings.lJ(), DialogResult = DialogResult.OK, Location = new Point(380, 252), Width = 80 };
                Button cancel = new Button { Text = Localization.Strings.lj(), DialogResult = DialogResult.Cancel, Location = new Point(468, 252), Width = 80 };
                dialog.Controls.Add(label);
                dialog.Controls.Add(focus.ListBox);
                dialog.Controls.Add(ok);
                dialog.Controls.Add(cancel);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                focus.ListBox.DoubleClick += closer.CloseDialog;
                // When the dialog is shown, the focus handler activates it and focuses the list.
                dialog.Shown += focus.ActivateAndFocus;

                // Cancel or closing the window returns e(). OK returns the selected folder text.
                if (dialog.ShowDialog(this) != DialogResult.OK) return Localization.Strings.e();
                return focus.ListBox.SelectedItem as string ?? Localization.Strings.e();
            }
            finally
            {
                if (closer.Dialog != null) closer.Dialog.Dispose();
            }
        }

        private string ResolveTemplateRoot()
        {
            List<string> candidates = new List<string>();
            // Candidates are tried in the order root box, fallback box, startup folder. The first
            // one under which a template-set folder is found wins.
            AddIfExists(candidates, TextOf(rootPathBox));
            AddIfExists(candidates, TextOf(fallbackPathBox));
            AddIfExists(candidates, Application.StartupPath);
            foreach (string candidate in candidates)
            {
                string found = FindTemplateSetDir(candidate, 0);
                if (!string.IsNullOrEmpty(found)) return found;
            }
            return Localization.Strings.e();
        }

        private static void AddIfExists(List<string> list, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Trailing backslashes are removed, so a path given with and without a trailing
            // backslash is added only once. The duplicate check is case-sensitive.
            path = path.TrimEnd('\\');
            if (path.Length == 0 || !Directory.Exists(path)) return;
            if (!list.Contains(path)) list.Add(path);
        }

        /// <summary>
        /// Searches for a folder whose name is in WELNEREX.TEMPLATE_SETS. The folder itself is tested
        /// first, then its direct children in TEMPLATE_SETS order, then subfolders depth first in
        /// the order GetDirectories returns them.
        /// </summary>
        private static string FindTemplateSetDir(string dir, int depth)
        {
            try
            {
                // Tested in order: the folder's own trimmed name, then its children named in
                // TEMPLATE_SETS, then each subfolder recursively with depth plus one.
                if (!Directory.Exists(dir)) return Localization.Strings.e();
                if (Array.IndexOf(WELNEREX.TEMPLATE_SETS, Path.GetFileName(dir).Trim()) >= 0) return dir;
                // Recursion stops at depth 4. Starting from depth 0, a set folder can be found at
                // most four levels below the start folder.
                if (depth >= 4) return Localization.Strings.e();
                foreach (string set in WELNEREX.TEMPLATE_SETS)
                {
                    string child = Path.Combine(dir, set);
                    // The child check uses Directory.Exists on each listed name instead of
                    // scanning the listing. Because of that, the TEMPLATE_SETS order decides which
                    // set wins when several are present.
                    if (Directory.Exists(child)) return child;
                }
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    string found = FindTemplateSetDir(sub, depth + 1);
                    if (!string.IsNullOrEmpty(found)) return found;
                }
                return Localization.Strings.e();
            }
            catch
            {
                // An exception, such as an unreadable folder, gives up only on that call. A parent
                // call moves on to its next subfolder.
                return Localization.Strings.e();
            }
        }

        private static string TextOf(TextBox box)
        {
            try
            {
                // A null box gives e(). Otherwise the text is trimmed, so a box holding only
                // spaces gives an empty string.
                return box == null ? Localization.Strings.e() : (box.Text ?? Localization.Strings.e()).Trim();
            }
            catch
            {
                return Localization.Strings.e();
            }
        }

        private static T GetOrDefault<T>(Dictionary<string, T> map, string key) where T : class
        {
            // A null map or key gives null instead of throwing. The class constraint means
            // default(T) is null.
            if (map == null || key == null) return default(T);
            T value;
            if (!map.TryGetValue(key, out value)) return default(T);
            return value;
        }

        private ImageEntry PickRandomEntry(TaskBatch batch)
        {
            if (batch == null || batch.TaskMap == null) return null;
            // The list under key fJ() is preferred. If it is missing or empty, the first non-empty
            // list in the dictionary's enumeration order is used instead.
            List<ImageEntry> entries = GetOrDefault(batch.TaskMap, Localization.Strings.fJ());
            if (entries == null || entries.Count == 0)
            {
                foreach (KeyValuePair<string, List<ImageEntry>> pair in batch.TaskMap)
                {
                    if (pair.Value != null && pair.Value.Count > 0)
                    {
                        entries = pair.Value;
                        break;
                    }
                }
            }
            if (entries == null || entries.Count == 0) return null;
            // Next's upper bound is exclusive. With 3 entries the index is 0, 1 or 2.
            return entries[random.Next(0, entries.Count)];
        }

        // ----------------------------------------------------------------------
        //  运行统计
        // ----------------------------------------------------------------------

        private void ResetCounters()
        {
            // BaseIndex rises by one each time the counters are reset. The counters themselves all
            // return to zero.
            BaseIndex++;
            ProductTotal = CheckedCount = infoCount = uploadCount = 0;
            MissingConfigCount = MissingDirCount = MismatchedCount = MissingFilesCount = NoSpecCount = errorLineCount = 0;
            // pendingKeys is locked here and in AddRecent and ReportProgress, because these
            // methods may run on different threads.
            lock (pendingKeys)
            {
                pendingKeys.Clear();
            }
        }

        private void AddRecent(string key)
        {
            try
            {
                lock (pendingKeys)
                {
                    // Only the first five keys since the last reset are kept, and later ones are
                    // dropped.
                    if (pendingKeys.Count < 5) pendingKeys.Add(key);
                }
            }
            catch { }
        }

        private void OnLogLine(string line)
        {
        }

        private void ReportProgress(string prefix)
        {
            ErrorMessageShower shower = new ErrorMessageShower();
            shower.Owner = this;
            string summary = prefix
                + Localization.Strings.lK() + ProductTotal
                + Localization.Strings.lk() + CheckedCount
                + Localization.Strings.lL() + uploadCount
                + Localization.Strings.ll() + infoCount
                + Localization.Strings.lM() + MissingConfigCount
                + Localization.Strings.lm() + errorLineCount
                + Localization.Strings.lN() + MissingDirCount
                + Localization.Strings.ln() + MissingFilesCount
                + Localization.Strings.lO() + MismatchedCount
                + (downloadCount > 0 ? Localization.Strings.lo() + downloadCount.ToString() : Localization.Strings.e())
                + Localization.Strings.lP() + NoSpecCount;
            string keys;
            lock (pendingKeys)
            {
                // The keys are copied under the lock, so a concurrent AddRecent cannot change the
                // list while it is being joined.
                keys = string.Join(Localization.Strings.HW(), pendingKeys.ToArray());
            }
            if (keys.Length > 0) summary = summary + Localization.Strings.lp() + keys;
            OnLogLine(summary);
            // A run that uploaded anything ends here and shows no message box.
            if (uploadCount > 0) return;

            // The message follows the counters. No products gives lQ. Products but none checked
            // gives lq with the total. Otherwise it reports the checked count followed by the
            // summary, with its HW separators replaced by ls.
            if (ProductTotal == 0)
            {
                shower.Message = Localization.Strings.lQ();
            }
            else if (CheckedCount == 0)
            {
                shower.Message = Localization.Strings.lq() + ProductTotal.ToString() + Localization.Strings.lR();
            }
            else
            {
                shower.Message = Localization.Strings.lr() + CheckedCount.ToString() + Localization.Strings.lS() + summary.Replace(Localization.Strings.HW(), Localization.Strings.ls());
            }
            try
            {
                // Marshalled to the UI thread with BeginInvoke, so this method can be called from
                // a worker thread. Nothing is shown if the form has no handle yet.
                if (this.IsHandleCreated) this.BeginInvoke(new Action(shower.ShowErrorMessage));
            }
            catch { }
        }

        // ----------------------------------------------------------------------
        //  打开目录
        // ----------------------------------------------------------------------

        private void OpenProductFolder(object sender, EventArgs e)
        {
            try
            {
                string root = rootPathBox == null ? Localization.Strings.e() : (rootPathBox.Text ?? Localization.Strings.e()).Trim();
                string header = headerLabel != null ? (headerLabel.Text ?? Localization.Strings.e()) : Localization.Strings.e();
                header = header.Trim();
                string target = root;
                // The header is joined to the root unless it is empty or equals aU() or d(). If
                // Path.Combine throws, for example on an invalid character, the root alone is
                // opened.
                if (root.Length > 0 && header.Length > 0 && header != Localization.Strings.aU() && header != Localization.Strings.d())
                {
                    try { target = Path.Combine(root, header); }
                    catch { target = root; }
                }
                // When OpenFolder returns a zero-length string, a message naming the target is
                // shown. If the target itself is empty, lt is named in its place.
                if (WELNEREXPaths.OpenFolder(target, root).Length == 0)
                {
                    MessageBox.Show(this, Localization.Strings.lT() + (target.Length > 0 ? target : Localization.Strings.lt()) + Localization.Strings.lU(), Localization.Strings.Jq());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Localization.Strings.lu() + ex.Message, Localization.Strings.Jq());
            }
        }

        private void OpenSourceFolder(object sender, EventArgs e)
        {
            try
            {
                string root = SourceDirBox == null ? Localization.Strings.e() : (SourceDirBox.Text ?? Localization.Strings.e()).Trim();
                string customer = CustomerBox != null ? (CustomerBox.Text ?? Localization.Strings.e()) : Localization.Strings.e();
                customer = customer.Trim();
                string target = root;
                // The customer subfolder is joined only when both the source root and the customer
                // are non-blank.
                if (root.Length > 0 && customer.Length > 0)
                {
                    try { target = Path.Combine(root, customer); }
                    catch { target = root; }
                }
                if (WELNEREXPaths.OpenFolder(target, root).Length == 0)
                {
                    MessageBox.Show(this, Localization.Strings.lV() + (target.Length > 0 ? target : Localization.Strings.lv()) + Localization.Strings.lW(), Localization.Strings.Jr());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Localization.Strings.lw() + ex.Message, Localization.Strings.Jr());
            }
        }

        private void OpenOutputFolder(object sender, EventArgs e)
        {
            try
            {
                string target = TargetDirBox == null ? Localization.Strings.e() : (TargetDirBox.Text ?? Localization.Strings.e()).Trim();
                // The output folder is passed as both the target and the fallback.
                if (WELNEREXPaths.OpenFolder(target, target).Length == 0)
                {
                    MessageBox.Show(this, Localization.Strings.lX() + (target.Length > 0 ? target : Localization.Strings.lx()) + Localization.Strings.lY(), Localization.Strings.Js());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Localization.Strings.ly() + ex.Message, Localization.Strings.Js());
            }
        }

        private void RelayoutTitle(object sender, EventArgs e)
        {
            // Acts only while the AI title tab is selected. The tab's first control must be an
            // AiTitleForm, otherwise nothing happens.
            if (mainTabs.SelectedTab == aiTitleTab)
            {
                AiTitleForm form = aiTitleTab.Controls.Count > 0 ? aiTitleTab.Controls[0] as AiTitleForm : null;
                if (form != null) form.RelayoutNow();
            }
        }

        /// <summary>
        /// Sets the AI title page's picture folder (img_dir) and title folder (prompt_dir) in
        /// ai_config.ini, then shows that page with its list reloaded. A cancelled pick saves nothing.
        /// </summary>
        private void OnAiTitleFoldersClick(object sender, EventArgs e)
        {
            using (FolderBrowserDialog pictures = new FolderBrowserDialog())
            using (FolderBrowserDialog titles = new FolderBrowserDialog())
            {
                // The title folder picker opens only after the picture picker returns OK.
                // Cancelling either one leaves ai_config.ini unchanged.
                if (pictures.ShowDialog(this) != DialogResult.OK || titles.ShowDialog(this) != DialogResult.OK) return;
                WELNEREXConfig aiConfig = new WELNEREXConfig("ai_config.ini");
                aiConfig.set("img_dir", pictures.SelectedPath);
                aiConfig.set("prompt_dir", titles.SelectedPath);
                aiConfig.save();
            }
            mainTabs.SelectedTab = aiTitleTab;
            AiTitleForm form = aiTitleTab.Controls.Count > 0 ? aiTitleTab.Controls[0] as AiTitleForm : null;
            if (form != null) form.ReloadItems();
        }

        private void OnDevicesClicked(object sender, EventArgs e)
        {
            OpenDevices();
        }



        private void OpenSettings(object sender, EventArgs e)
        {
            using (WELNEREXSettingsForm form = new WELNEREXSettingsForm(Application.StartupPath))
            {
                form.ShowDialog(this);
                // The config is reloaded after the settings dialog closes, whichever button closed
                // it.
                LoadConfig();
            }
        }

        private void OnCategoryChanged(object sender, EventArgs e)
        {
            if (isSelectionUpdating) return;
            ComboBox combo = sender as ComboBox;
            if (combo == null) return;
            if (!this.IsHandleCreated) return;
            try
            {
                // BeginInvoke defers the work until the current selection change has finished. The
                // flag is checked again because it may have been set in the meantime.
                this.BeginInvoke((MethodInvoker)(() =>
                {
                    if (isSelectionUpdating) return;

                    // The index read before dropping the list down is assigned back afterwards, so
                    // opening the list leaves the selection unchanged. The caret is then placed
                    // after the text.
                    int previousScrollPos = combo.SelectedIndex;
                    this.ActiveControl = combo;
                    combo.DroppedDown = true;
                    combo.SelectedIndex = previousScrollPos;
                    combo.Select(Math.Max(0, combo.Text.Length), 0);
                }));
            }
            catch (Exception ex)
            {
                AppGuard.Log(Localization.Strings.lZ(), ex);
            }
        }

        private void OpenHelpLink(object sender, EventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the target with its associated program. A
                // failure shows a warning instead of throwing.
                Process.Start(new ProcessStartInfo(Localization.Strings.lz()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Localization.Strings.MA() + ex.Message, Localization.Strings.Ma(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void InvokeRefresh()
        {
            this.RefreshPointsDisplay();
        }

        private void OnRunClicked(object sender, EventArgs e)
        {
            // AppGuard.Run wraps the reload. The GY string is passed along with the reload
            // delegate.
            AppGuard.Run(this, Localization.Strings.GY(), delegate { RunWorker(); });
        }

        private void RunWorker()
        {
            ReloadAllData();
        }



        private void OnRelayoutClicked(object sender, EventArgs e)
        {
            try
            {
                // Recomputes the paths with true. Any exception is swallowed, so the click never
                // surfaces an error.
                this.RefreshPaths(true);
            }
            catch { }
        }

        // ----------------------------------------------------------------------
        //  产品列表
        // ----------------------------------------------------------------------

        private string GetProductCode(string productName)
        {
            foreach (ProductRecord3 product in Products)
            {
                if (product == null) continue;
                // Names are trimmed and compared case-insensitively, so " Cup " matches "cup". The
                // first matching product's code wins, and a null code gives e().
                if (string.Equals((product.ProductName ?? Localization.Strings.e()).Trim(), (productName ?? Localization.Strings.e()).Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return product.ProductCode ?? Localization.Strings.e();
                }
            }
            return Localization.Strings.e();
        }

        private IList<string> GetProductNames()
        {
            List<string> names = new List<string>();
            foreach (ProductRecord3 product in Products)
            {
                if (product == null) continue;
                string name = (product.ProductName ?? Localization.Strings.e()).Trim();
                // Names are trimmed and kept in first-seen order. List.Contains compares
                // case-sensitively, so "Cup" and "cup" are both kept, unlike the lookup in
                // GetProductCode.
                if (name.Length > 0 && !names.Contains(name)) names.Add(name);
            }
            return names;
        }

        private IList<string[]> GetProductPairs()
        {
            List<string[]> pairs = new List<string[]>();
            foreach (ProductRecord3 product in Products)
            {
                if (product == null) continue;
                string code = (product.ProductCode ?? Localization.Strings.e()).Trim();
                string name = (product.ProductName ?? Localization.Strings.e()).Trim();
                // Only the name must be non-empty, so a pair may carry an empty code. Duplicate
                // products give duplicate pairs.
                if (name.Length != 0) pairs.Add(new string[] { code, name });
            }
            return pairs;
        }

        private void TryLoginAndRefresh()
        {
            // The refresher carries the form and the login result over to ApplySession, which
            // later runs on the UI thread.
            LoginRefresher refresher = new LoginRefresher();
            refresher.Owner = this;
            refresher.LoginResult = null;
            try
            {
                string userName = Properties.Settings.Default.RememberedUsername ?? Localization.Strings.e();
                string password = LogForm.UnprotectPassword(Properties.Settings.Default.RememberedPassword ?? Localization.Strings.e());
                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)) return;
                ApiSession.Configure(WELNEREXServerConfig.Load(Application.StartupPath));
                WELNEREXLogin.Transport = ApiSession.Send;
                // The login runs on whichever thread calls this method. Any exception, including
                // one from unprotecting the password, ends the method quietly.
                refresher.LoginResult = WELNEREXLogin.Login(userName, password);
            }
            catch
            {
                return;
            }
            if (refresher.LoginResult == null || !refresher.LoginResult.Ok || refresher.LoginResult.Uid <= 0) return;
            try
            {
                // If the form is disposed or has no handle, the successful result is not applied.
                if (this.IsDisposed || !this.IsHandleCreated) return;
                this.BeginInvoke(new MethodInvoker(refresher.ApplySession));
            }
            catch { }
        }

        private void UpdateResultTab()
        {
            if (this.IsDisposed) return;
            // Tab 1 is selected when the image list has any items, otherwise tab 0.
            MainTabs.SelectedIndex = ImageListView.Items.Count > 0 ? 1 : 0;
        }
    }
}
