/*
 * Wraps an existing form's main TabControl in a sidebar shell. Attach finds the tab control, moves
 * it into a content panel between a header and a footer, shrinks its tab strip to nothing and
 * builds a side menu whose item keys map to tab pages. Navigation runs both ways: a menu click
 * calls Navigate, which selects the page's whole chain of ancestor tabs, and tab selection changes
 * call SyncFromSelection to update the menu and header. The syncing flag stops the first path from
 * feeding the second. A two-second timer rereads an account label on the form to keep the footer
 * current.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Annotations;

namespace Annotations
{
    internal sealed class ShellHost
    {
        /// <summary>
        /// Set only after a shell has been built, so any later Attach call returns at once.
        /// </summary>
        private static bool attached;
        /// <summary>
        /// Holds the built shell; it stays null until Attach succeeds.
        /// </summary>
        private static ShellHost instance;

        private readonly Form form;
        /// <summary>
        /// Maps menu keys to pages, using ordinal key comparison. CollectPages fills it from
        /// registered pages and from recognised tab captions.
        /// </summary>
        private readonly Dictionary<string, TabPage> pages = new Dictionary<string, TabPage>(System.StringComparer.Ordinal);
        private TabControl tabControl;
        private SideMenu sideMenu;
        private PageHeader header;
        private FooterBar footer;
        private Panel contentPanel;
        /// <summary>
        /// True while SelectPath changes selections, so the SelectedIndexChanged events it raises
        /// do not re-enter SyncFromSelection.
        /// </summary>
        private bool syncing;
        private string currentKey = Localization.Strings.e();
        /// <summary>
        /// Polls the account label every two seconds. Nothing here stops it.
        /// </summary>
        private System.Windows.Forms.Timer refreshTimer;
        /// <summary>
        /// Last account text shown. RefreshFooter compares against it to skip footer updates when
        /// nothing changed.
        /// </summary>
        private string accountText = Localization.Strings.e();

        private ShellHost(Form hostForm)
        {
            form = hostForm;
        }

        public static ShellHost GetInstance()
        {
            return instance;
        }

        private static void SetInstance(ShellHost value)
        {
            instance = value;
        }

        public SideMenu GetSideNav()
        {
            return sideMenu;
        }

        /// <summary>
        /// Returns true when the shell should attach. It first looks for a settings file directly
        /// under an EW subfolder, then one folder deeper. It returns true when neither file exists,
        /// when the file lacks the aGR marker, when none of three values follows the marker, or
        /// when anything throws.
        /// </summary>
        public static bool NeedsActivation(string baseDirectory)
        {
            try
            {
                string primaryPath = Path.Combine(baseDirectory, Localization.Strings.EW(), Localization.Strings.aGq());
                string nestedPath = Path.Combine(baseDirectory, Localization.Strings.EW(), Localization.Strings.vO(), Localization.Strings.aGq());
                string settingsPath = File.Exists(primaryPath) ? primaryPath : (File.Exists(nestedPath) ? nestedPath : null);
                if (settingsPath == null)
                {
                    return true;
                }
                string content = File.ReadAllText(settingsPath, System.Text.Encoding.UTF8);
                if (content.IndexOf(Localization.Strings.aGR(), System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return true;
                }
                int index = content.IndexOf(Localization.Strings.aGR(), System.StringComparison.OrdinalIgnoreCase);
                // Only up to 40 characters from the marker are checked, lowercased. For example, a
                // marker at index 100 in a 120-character file yields Min(40, 20) = 20 characters.
                string snippet = content.Substring(index, System.Math.Min(40, content.Length - index)).ToLowerInvariant();
                return !snippet.Contains(Localization.Strings.aGr()) && !snippet.Contains(Localization.Strings.aGS()) && !snippet.Contains(Localization.Strings.aGs());
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// force skips the settings check. Exceptions are swallowed; attached stays false after a
        /// failure, so a later call can try again.
        /// </summary>
        public static void Attach(Form target, bool force = false)
        {
            try
            {
                if (attached || target == null)
                {
                    return;
                }
                string baseDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
                if (!force && !NeedsActivation(baseDirectory))
                {
                    return;
                }
                ShellHost host = new ShellHost(target);
                // State is recorded only when Build found a tab control. Otherwise the form is
                // left untouched.
                if (host.Build())
                {
                    attached = true;
                    SetInstance(host);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Order matters. Pages are collected while tab captions are still intact. The tab control
        /// is then moved into contentPanel. sideMenu is added after contentPanel, so it docks first
        /// and claims its left strip before the Fill panel takes the rest.
        /// </summary>
        private bool Build()
        {
            tabControl = FindMainTabControl(form);
            if (tabControl == null)
            {
                return false;
            }
            // Must run before the tab control moves or its strip is restyled, because keys come
            // from the tab captions.
            CollectPages();
            form.SuspendLayout();
            form.Controls.Remove(tabControl);
            contentPanel = new Panel()
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
            };
            contentPanel.Controls.Add(tabControl);
            header = new PageHeader()
            {
                Dock = DockStyle.Top,
            };
            footer = new FooterBar()
            {
                Dock = DockStyle.Bottom,
            };
            // The tab control is undocked later and placed by hand between these two docked bars.
            contentPanel.Controls.Add(footer);
            contentPanel.Controls.Add(header);
            sideMenu = new SideMenu()
            {
                Dock = DockStyle.Left,
            };
            BuildMenu();
            form.Controls.Add(contentPanel);
            form.Controls.Add(sideMenu);
            form.BackColor = Theme.Background;
            HideTabStrip();
            footer.AddLinkClicked(new System.EventHandler(OnFooterLinkClicked));
            try
            {
                // If the timer cannot be created or started, the error is ignored; the shell still
                // builds, just without footer refresh.
                refreshTimer = new System.Windows.Forms.Timer()
                {
                    Interval = 2000,
                };
                refreshTimer.Tick += new System.EventHandler(OnRefreshTick);
                refreshTimer.Start();
            }
            catch
            {
            }
            tabControl.SelectedIndexChanged += new System.EventHandler(OnMainTabChanged);
            // Hooks every TabControl nested below the main one, so switching inner tabs also
            // updates the menu and header.
            HookNestedTabs(tabControl);
            form.ResumeLayout(true);
            TabLayoutHelper.ApplyDpiScaling(tabControl);
            form.Shown += new System.EventHandler(OnFormShown);
            // Opens the GJ page if it was collected, otherwise the first enumerated key. Navigate
            // ignores a key missing from pages.
            Navigate(pages.ContainsKey(Localization.Strings.GJ()) ? Localization.Strings.GJ() : GetFirstKey());
            return true;
        }

        /// <summary>
        /// Adds seven sections, each with one item whose key is one of MapTabText's results. Items
        /// whose page was not found still appear; Navigate ignores their keys. The navigation
        /// handler is attached after layout.
        /// </summary>
        private void BuildMenu()
        {
            sideMenu.AddSection(Localization.Strings.aGT());
            sideMenu.AddItem(Localization.Strings.Jo(), Localization.Strings.GJ(), IconKind.a, false);
            sideMenu.AddSection(Localization.Strings.aGt());
            sideMenu.AddItem(Localization.Strings.jJ(), Localization.Strings.Gj(), IconKind.B, false);
            sideMenu.AddSection(Localization.Strings.aGU());
            sideMenu.AddItem(Localization.Strings.Ke(), Localization.Strings.GK(), IconKind.b, false);
            sideMenu.AddSection(Localization.Strings.aGp());
            sideMenu.AddItem(Localization.Strings.ku(), Localization.Strings.Gk(), IconKind.C, false);
            sideMenu.AddSection(Localization.Strings.bF());
            sideMenu.AddItem(Localization.Strings.bF(), Localization.Strings.GL(), IconKind.c, false);
            sideMenu.AddSection(Localization.Strings.H());
            sideMenu.AddItem(Localization.Strings.H(), Localization.Strings.Gl(), IconKind.c, false);
            sideMenu.AddSection(Localization.Strings.aGP());
            sideMenu.AddItem(Localization.Strings.Kl(), Localization.Strings.GM(), IconKind.D, false);
            sideMenu.LayoutItems();
            sideMenu.AddNavigated(new System.EventHandler<string>(OnNavigated));
        }

        /// <summary>
        /// Static registry shared by all instances. CollectPages reads it only inside Build, so
        /// pages registered after Attach never appear.
        /// </summary>
        private static readonly Dictionary<string, TabPage> registeredPages = new Dictionary<string, TabPage>(System.StringComparer.Ordinal);

        /// <summary>
        /// An empty key or null page is ignored, and a repeated key replaces the earlier page.
        /// </summary>
        public static void RegisterPage(string key, TabPage page)
        {
            if (string.IsNullOrEmpty(key) || page == null)
            {
                return;
            }
            registeredPages[key] = page;
        }

        /// <summary>
        /// Registered pages take priority, because captions only fill keys that are still free.
        /// Registered pages with no parent are appended to the main tab control. Backgrounds are
        /// then applied to every main tab and every mapped page.
        /// </summary>
        private void CollectPages()
        {
            foreach (System.Collections.Generic.KeyValuePair<string, TabPage> registered in registeredPages)
            {
                pages[registered.Key] = registered.Value;
            }
            foreach (TabPage page in tabControl.TabPages)
            {
                // The caption is trimmed before matching. A null caption is replaced by the e
                // value.
                string key = MapTabText((page.Text ?? Localization.Strings.e()).Trim());
                if (key != null && !pages.ContainsKey(key))
                {
                    pages[key] = page;
                }
            }
            foreach (System.Collections.Generic.KeyValuePair<string, TabPage> entry in pages)
            {
                TabPage page = entry.Value;
                // Pages that already sit inside some control, including a nested tab control, stay
                // where they are.
                if (page != null && page.Parent == null)
                {
                    try
                    {
                        tabControl.TabPages.Add(page);
                    }
                    catch
                    {
                    }
                }
            }
            foreach (object tab in tabControl.TabPages)
            {
                ApplyPageBackground((Control)tab);
            }
            // This second pass covers mapped pages that live inside nested tab controls or could
            // not be added above.
            foreach (System.Collections.Generic.KeyValuePair<string, TabPage> entry in pages)
            {
                ApplyPageBackground(entry.Value);
            }
        }

        /// <summary>
        /// Compares the trimmed caption exactly and case-sensitively against the menu labels and
        /// returns that item's key. Unrecognised captions return null, so those tabs get no menu
        /// entry.
        /// </summary>
        private static string MapTabText(string text)
        {
            if (text == Localization.Strings.Jo())
            {
                return Localization.Strings.GJ();
            }
            if (text == Localization.Strings.jJ())
            {
                return Localization.Strings.Gj();
            }
            if (text == Localization.Strings.Ke())
            {
                return Localization.Strings.GK();
            }
            if (text == Localization.Strings.ku())
            {
                return Localization.Strings.Gk();
            }
            if (text == Localization.Strings.bF())
            {
                return Localization.Strings.GL();
            }
            if (text == Localization.Strings.H())
            {
                return Localization.Strings.Gl();
            }
            if (text == Localization.Strings.Kl())
            {
                return Localization.Strings.GM();
            }
            return null;
        }

        /// <summary>
        /// Only TabPages are recoloured. The method recurses only through TabControls that are
        /// direct children of a page; deeper controls keep their own colours.
        /// </summary>
        private static void ApplyPageBackground(Control control)
        {
            try
            {
                if (control is TabPage)
                {
                    control.BackColor = Theme.Background;
                    foreach (Control child in control.Controls)
                    {
                        if (child is TabControl)
                        {
                            foreach (object nested in ((TabControl)child).TabPages)
                            {
                                ApplyPageBackground((Control)nested);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flat buttons with a fixed 1x1 item size make the tab headers effectively invisible,
        /// leaving the side menu as the page switcher. Each style step may throw and is ignored, so
        /// the tab control is still undocked and laid out afterwards.
        /// </summary>
        private void HideTabStrip()
        {
            try
            {
                tabControl.Appearance = TabAppearance.FlatButtons;
                tabControl.SizeMode = TabSizeMode.Fixed;
                try
                {
                    tabControl.ItemSize = new Size(1, 1);
                }
                catch
                {
                }
                tabControl.Multiline = false;
            }
            catch
            {
            }
            tabControl.Dock = DockStyle.None;
            LayoutTabControl();
            // Keeps the manual bounds in step with the panel size, since the tab control is no
            // longer docked.
            contentPanel.SizeChanged += new System.EventHandler(OnContentSizeChanged);
        }

        /// <summary>
        /// Fills the gap between header and footer, with a minimum height of 120. A 500-pixel
        /// client height with a 60 header and a 30 footer gives 410. A 150-pixel client height
        /// gives 120 rather than 60.
        /// </summary>
        private void LayoutTabControl()
        {
            if (contentPanel == null || tabControl == null)
            {
                return;
            }
            try
            {
                tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                int top = header != null ? header.Height : 0;
                int bottom = footer != null ? footer.Height : 0;
                int height = System.Math.Max(120, contentPanel.ClientSize.Height - top - bottom);
                tabControl.SetBounds(0, top, contentPanel.ClientSize.Width, height);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first key the dictionary enumerates, or the e value when pages is empty.
        /// </summary>
        private string GetFirstKey()
        {
            foreach (System.Collections.Generic.KeyValuePair<string, TabPage> entry in pages)
            {
                return entry.Key;
            }
            return Localization.Strings.e();
        }

        /// <summary>
        /// Empty keys, unknown keys and null pages are ignored, leaving the selection and header
        /// unchanged. A failure while styling or resetting the page does not stop the header
        /// update.
        /// </summary>
        private void Navigate(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            TabPage page;
            if (!pages.TryGetValue(key, out page) || page == null)
            {
                return;
            }
            SelectPath(page);
            currentKey = key;
            sideMenu.SelectItem(key);
            try
            {
                TabLayoutHelper.StyleTabPageButtons(page);
            }
            catch
            {
            }
            try
            {
                TabLayoutHelper.ResetTabPage(page);
            }
            catch
            {
            }
            UpdateHeader(key, page);
        }

        /// <summary>
        /// Gathers the page and every TabPage ancestor, innermost first, then selects them
        /// outermost first. For example, page P in a tab control on main page Q gives the chain [P,
        /// Q]: Q is selected in the main control, then P in the nested one. syncing is reset in
        /// finally, even if a selection throws.
        /// </summary>
        private void SelectPath(TabPage page)
        {
            syncing = true;
            try
            {
                List<TabPage> chain = new List<TabPage>();
                for (Control current = page; current != null; current = current.Parent)
                {
                    TabPage tab = current as TabPage;
                    if (tab != null)
                    {
                        chain.Add(tab);
                    }
                }
                for (int index = chain.Count - 1; index >= 0; index--)
                {
                    TabPage tab = chain[index];
                    TabControl owner = tab.Parent as TabControl;
                    if (owner != null && owner.SelectedTab != tab)
                    {
                        owner.SelectedTab = tab;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                syncing = false;
            }
        }

        /// <summary>
        /// Reads only the main tab control's selection, even when a nested control raised the
        /// event. FindKey resolves which mapped page that selection holds.
        /// </summary>
        private void SyncFromSelection()
        {
            if (syncing)
            {
                return;
            }
            try
            {
                TabPage selected = tabControl.SelectedTab;
                if (selected == null)
                {
                    return;
                }
                string key = FindKey(selected);
                // A tab with no mapped key leaves the menu highlight and header as they were.
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }
                currentKey = key;
                sideMenu.SelectItem(key);
                // Prefers the mapped page, which may be a nested one, so the header shows that
                // page's caption rather than the outer tab's.
                UpdateHeader(key, pages.ContainsKey(key) ? pages[key] : selected);
            }
            catch
            {
            }
        }

        /// <summary>
        /// First looks for an exact match. Otherwise it returns the key of a mapped page nested
        /// somewhere inside the given page. If several qualify, the first enumerated one wins.
        /// </summary>
        private string FindKey(TabPage page)
        {
            foreach (System.Collections.Generic.KeyValuePair<string, TabPage> entry in pages)
            {
                if (entry.Value == page)
                {
                    return entry.Key;
                }
            }
            foreach (System.Collections.Generic.KeyValuePair<string, TabPage> entry in pages)
            {
                for (Control current = entry.Value; current != null; current = current.Parent)
                {
                    if (current == page)
                    {
                        return entry.Key;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Walks the whole subtree recursively. Only controls that exist at this point are hooked.
        /// </summary>
        private void HookNestedTabs(Control parent)
        {
            try
            {
                foreach (Control child in parent.Controls)
                {
                    TabControl nested = child as TabControl;
                    if (nested != null && nested != tabControl)
                    {
                        nested.SelectedIndexChanged += new System.EventHandler(OnNestedTabChanged);
                    }
                    HookNestedTabs(child);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Groups each menu key, plus several further keys, under one of the section names used in
        /// BuildMenu. Any other key gets the agb value.
        /// </summary>
        private static string GetSectionTitle(string key)
        {
            if (key == Localization.Strings.GJ() || key == Localization.Strings.aGu() || key == Localization.Strings.aGW() || key == Localization.Strings.aGx())
            {
                return Localization.Strings.aGT();
            }
            if (key == Localization.Strings.Gj() || key == Localization.Strings.aGV() || key == Localization.Strings.aGY() || key == Localization.Strings.aGy())
            {
                return Localization.Strings.aGt();
            }
            if (key == Localization.Strings.GK() || key == Localization.Strings.aGv() || key == Localization.Strings.aGZ() || key == Localization.Strings.aGz())
            {
                return Localization.Strings.aGU();
            }
            if (key == Localization.Strings.Gk() || key == Localization.Strings.aGw() || key == Localization.Strings.aGX() || key == Localization.Strings.agA() || key == Localization.Strings.aga() || key == Localization.Strings.agB())
            {
                return Localization.Strings.aGp();
            }
            if (key == Localization.Strings.GL())
            {
                return Localization.Strings.bF();
            }
            if (key == Localization.Strings.Gl())
            {
                return Localization.Strings.H();
            }
            if (key == Localization.Strings.GM())
            {
                return Localization.Strings.aGP();
            }
            return Localization.Strings.agb();
        }

        /// <summary>
        /// The version text is the agC value followed by ProductVersion, or stays the e value if
        /// reading the version throws. The account text is cached here, so the timer only reacts to
        /// later changes.
        /// </summary>
        private void UpdateHeader(string key, TabPage page)
        {
            string versionText = Localization.Strings.e();
            try
            {
                versionText = Localization.Strings.agC() + System.Windows.Forms.Application.ProductVersion;
            }
            catch
            {
            }
            string statusText = Localization.Strings.e();
            accountText = GetAccountText();
            // When statusText is non-empty, the account text is prepended with the agc separator
            // if there is any; otherwise the account text alone is shown.
            statusText = statusText.Length > 0 ? (accountText.Length > 0 ? accountText + Localization.Strings.agc() + statusText : statusText) : accountText;
            header.SetText(GetSectionTitle(key), page != null ? page.Text : Localization.Strings.e());
            footer.SetText(statusText, versionText);
        }

        /// <summary>
        /// Only a Form1 host supplies an account label; any other form, a missing label or an
        /// exception yields the e value. The result is trimmed.
        /// </summary>
        private string GetAccountText()
        {
            try
            {
                if (form == null)
                {
                    return Localization.Strings.e();
                }
                产品图片生成.Form1 mainForm = form as 产品图片生成.Form1;
                ToolStripStatusLabel label = mainForm != null ? mainForm.GetAccountStatusLabel() : null;
                string text;
                if (label == null)
                {
                    text = Localization.Strings.e();
                }
                else
                {
                    text = label.Text ?? Localization.Strings.e();
                }
                return text.Trim();
            }
            catch
            {
                return Localization.Strings.e();
            }
        }

        /// <summary>
        /// Runs on every timer tick but rewrites only the footer, and only when the account text
        /// differs from the last text shown.
        /// </summary>
        private void RefreshFooter()
        {
            try
            {
                string latest = GetAccountText();
                if (latest == accountText)
                {
                    return;
                }
                accountText = latest;
                string statusText = Localization.Strings.e();
                statusText = statusText.Length > 0 ? (latest.Length > 0 ? latest + Localization.Strings.agc() + statusText : statusText) : latest;
                string versionText = Localization.Strings.e();
                try
                {
                    versionText = Localization.Strings.agC() + System.Windows.Forms.Application.ProductVersion;
                }
                catch
                {
                }
                footer.SetText(statusText, versionText);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the EW folder if needed and writes the agD value to the aGq file as UTF-8
        /// without a byte order mark. This is the primary path NeedsActivation checks first. Write
        /// errors are ignored, and the message box is shown either way.
        /// </summary>
        private void WriteLayoutSetting()
        {
            try
            {
                string directory = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Localization.Strings.EW());
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(Path.Combine(directory, Localization.Strings.aGq()), Localization.Strings.agD(), new System.Text.UTF8Encoding(false));
            }
            catch
            {
            }
            MessageBox.Show(form, Localization.Strings.agd(), Localization.Strings.agE(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Searches the whole control tree breadth-first. A TabControl named with the Jn value
        /// wins, and if several match, the last one visited is kept. Otherwise the first one
        /// visited with at least four pages is used, or null if none.
        /// </summary>
        private static TabControl FindMainTabControl(Control root)
        {
            System.Collections.Generic.Queue<Control> queue = new System.Collections.Generic.Queue<Control>();
            queue.Enqueue(root);
            TabControl named = null;
            TabControl fallback = null;
            while (queue.Count > 0)
            {
                Control current = queue.Dequeue();
                TabControl candidate = current as TabControl;
                if (candidate != null)
                {
                    if (string.Equals(candidate.Name, Localization.Strings.Jn(), System.StringComparison.Ordinal))
                    {
                        named = candidate;
                    }
                    if (fallback == null && candidate.TabPages.Count >= 4)
                    {
                        fallback = candidate;
                    }
                }
                foreach (Control child in current.Controls)
                {
                    queue.Enqueue(child);
                }
            }
            return named ?? fallback;
        }

        private void OnFooterLinkClicked(object sender, System.EventArgs e)
        {
            WriteLayoutSetting();
        }

        private void OnRefreshTick(object sender, System.EventArgs e)
        {
            RefreshFooter();
        }

        private void OnMainTabChanged(object sender, System.EventArgs e)
        {
            SyncFromSelection();
        }

        /// <summary>
        /// Styling waits for Shown, when controls have handles and their final sizes.
        /// </summary>
        private void OnFormShown(object sender, System.EventArgs e)
        {
            TabLayoutHelper.StyleTabPages(tabControl);
            TabLayoutHelper.RefreshTabLayouts(tabControl);
        }

        private void OnNavigated(object sender, string key)
        {
            Navigate(key);
        }

        private void OnContentSizeChanged(object sender, System.EventArgs e)
        {
            LayoutTabControl();
        }

        /// <summary>
        /// Shares the main control's handler, because SyncFromSelection always reads the main
        /// control's selection.
        /// </summary>
        private void OnNestedTabChanged(object sender, System.EventArgs e)
        {
            SyncFromSelection();
        }
    }
}
