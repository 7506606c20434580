/*
 * Lets the user edit product groups, each keyed by category and product and holding named schemes
 * whose template rows carry a file name, category and note. ReloadGroups, run on Shown and on
 * refresh, builds _groups from WELNEREXStore records, adds scheme subfolders found under the
 * template root, rates each group through WELNEREXTplGate, rewrites per-scheme config files from
 * the server copy and fills the filtered list grid. Opening a group shows a detail panel whose
 * grid edits one scheme; CommitTemplateGrid copies its rows back and cell edits set IsDirty.
 * Upload, import and export commit the open scheme, then work on _groups; _loading stops grid
 * filling from marking schemes dirty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace 产品图片生成
{
    /// <summary>
    /// A window with two views sharing one area: the group list (_groupGrid) and the detail panel
    /// for one group. Only one of them is visible at a time, and _currentGroup is non-null while
    /// the detail panel is in use.
    /// </summary>
    public class WELNEREXSchemeForm : Form
    {
        /// <summary>
        /// Trimmed root with no trailing slash or backslash. Category and product folders are built
        /// under it, and ReloadGroups scans its subfolders.
        /// </summary>
        private readonly string _templateRoot;
        /// <summary>
        /// Parent folder of _templateRoot, computed once in the constructor. ToRelativePath strips
        /// it from paths before they are stored in FolderPath or written to an export sheet.
        /// </summary>
        private readonly string _packageRoot;
        /// <summary>
        /// User id passed to every store call. A value of zero or less turns off loading, saving
        /// and deleting on the server, because each of those paths checks _uid &gt; 0.
        /// </summary>
        private readonly long _uid;
        /// <summary>
        /// May be null. Every server call is also gated on CanUpload, so a store that cannot upload
        /// leaves the window working on local folders only.
        /// </summary>
        private readonly WELNEREXStore _store;
        private ProductGroup _currentGroup;
        /// <summary>
        /// True while code fills grids or rebuilds groups. OnTemplateGridCellValueChanged ignores
        /// changes made in that window, so programmatic filling never marks a scheme dirty.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Number of records returned by the last successful LoadBlobServer, counted before blank
        /// records are skipped. The upload status reports it.
        /// </summary>
        private int _serverSchemeCount;
        /// <summary>
        /// True only after LoadBlobServer succeeded in the current ReloadGroups, or after a reload
        /// following a save. UploadSchemes refuses to save when it is false. DeleteGroup uses it to
        /// choose between a full-list save and per-scheme deletes.
        /// </summary>
        private bool _serverLoaded;
        /// <summary>
        /// Set by LoadDemoGroups and cleared by LeaveDemoMode or EnterOfflineMode. While it is set,
        /// _groups holds fixed sample data and upload is refused.
        /// </summary>
        private bool _demoMode;
        /// <summary>
        /// Set when the server answered with no schemes, or after ClearAll. Upload stays disabled
        /// until an import with at least one usable row calls LeaveOfflineMode.
        /// </summary>
        private bool _offlineMode;

        public WELNEREXSchemeForm(string templateRoot, long uid, WELNEREXStore store)
        {
            // Normalizes the root before anything derives from it. A null root becomes the e()
            // value, and trailing separators are removed, so C:\a\tpl\ becomes C:\a\tpl and its
            // parent resolves to C:\a rather than to the same folder.
            _templateRoot = (templateRoot ?? Localization.Strings.e()).Trim().TrimEnd('\\', '/');
            _packageRoot = GetParentFolder(_templateRoot);
            _uid = uid;
            _store = store;

            Text = Localization.Strings.abk();
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font(Localization.Strings.h(), 9F);
            MinimumSize = new Size(960, 720);
            Size = new Size(1040, 800);

            // Builds every control here, but loads no data until the form is first shown. The
            // server call and the folder scan in ReloadGroups therefore run with the window
            // already on screen.
            BuildLayout();
            Shown += OnShown;
        }

        /// <summary>
        /// Returns the parent folder without a trailing backslash, for example C:\a\tpl gives C:\a.
        /// A blank path, a drive root with no parent, or a path that Directory.GetParent rejects
        /// all give the e() value instead.
        /// </summary>
        private static string GetParentFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return Localization.Strings.e();
            }
            try
            {
                DirectoryInfo parent = Directory.GetParent(path.Trim().TrimEnd('\\', '/'));
                return parent == null ? Localization.Strings.e() : parent.FullName.TrimEnd('\\');
            }
            catch
            {
                return Localization.Strings.e();
            }
        }

        /// <summary>
        /// WELNEREXTplGate.ResolveRoot is tried first. An absolute FolderPath is used as-is, minus a
        /// trailing backslash, only when that returns nothing. Callers treat a zero-length result
        /// as "no folder".
        /// </summary>
        private string ResolveGroupFolder(ProductGroup group)
        {
            // A null group gives the e() value. This covers ShowScheme, which resolves
            // _currentGroup even though it can be null.
            if (group == null)
            {
                return Localization.Strings.e();
            }
            string resolved = WELNEREXTplGate.ResolveRoot(_templateRoot, group.CategoryCode, group.ProductCode, group.FolderPath);
            if (resolved.Length == 0)
            {
                if ((group.FolderPath ?? Localization.Strings.e()).Trim().Length > 0
                    && Path.IsPathRooted(group.FolderPath.Trim()))
                {
                    return group.FolderPath.Trim().TrimEnd('\\');
                }
            }
            return resolved;
        }

        /// <summary>
        /// Makes a path relative to _packageRoot by removing the root followed by the FW() string,
        /// compared ignoring case. A path outside that prefix comes back only trimmed. When
        /// _packageRoot itself starts with the Fw() string, every path is returned unchanged.
        /// </summary>
        private string ToRelativePath(string path)
        {
            path = (path ?? Localization.Strings.e()).Trim().TrimEnd('\\', '/');
            if (path.Length == 0)
            {
                return Localization.Strings.e();
            }
            if (_packageRoot.StartsWith(Localization.Strings.Fw(), StringComparison.Ordinal))
            {
                return path;
            }
            if (_packageRoot.Length > 0)
            {
                string prefix = _packageRoot.TrimEnd('\\') + Localization.Strings.FW();
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return path.Substring(prefix.Length);
                }
            }
            return path;
        }

        /// <summary>
        /// Folder text used in export rows: the resolved folder made relative to the package root,
        /// or the e() value when the group has no folder.
        /// </summary>
        private string GetRelativeFolder(ProductGroup group)
        {
            string folder = ResolveGroupFolder(group);
            if (folder.Length == 0)
            {
                return Localization.Strings.e();
            }
            return ToRelativePath(folder);
        }

        /// <summary>
        /// Used by the folder filter. A group with no resolved folder is compared through the abL()
        /// text, so a filter can still match groups that have no folder.
        /// </summary>
        private string GetFolderOrDefault(ProductGroup group)
        {
            string folder = ResolveGroupFolder(group);
            if (folder.Length != 0)
            {
                return folder;
            }
            return Localization.Strings.abL();
        }

        /// <summary>
        /// Lays out the header, filter bar, list grid, detail panel and footer. Controls are added
        /// fill-first and header-last because docking places the last-added control first: the
        /// header ends up above the filter bar, the footer at the bottom, and both fill controls
        /// share the remaining space.
        /// </summary>
        private void BuildLayout()
        {
            Panel header = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(10, 8, 10, 4) };
            _rootLabel = new Label { Dock = DockStyle.Top, Height = 18, ForeColor = Color.FromArgb(110, 110, 110), Text = Localization.Strings.abl() + _templateRoot };
            _cloudLabel = new Label { Dock = DockStyle.Top, Height = 18, ForeColor = Color.FromArgb(110, 110, 110), Text = Localization.Strings.abM() + _uid + Localization.Strings.abm() };
            header.Controls.Add(_rootLabel);
            header.Controls.Add(_cloudLabel);
            // The docking is reassigned after both labels are added. _cloudLabel, added later,
            // takes the top strip, and _rootLabel fills what is left of the header.
            _rootLabel.Dock = DockStyle.Fill;
            _cloudLabel.Dock = DockStyle.Top;

            _groupGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = true
            };
            // Four text columns receive the category, display name, template count and scheme
            // summary, in the order RefreshGroupGrid passes values to Rows.Add. The third and
            // fourth columns are weighted 40 and 60 so the summary gets the wider share.
            _groupGrid.Columns.Add(Localization.Strings.abN(), Localization.Strings.Cb());
            _groupGrid.Columns.Add(Localization.Strings.abn(), Localization.Strings.jw());
            _groupGrid.Columns.Add(Localization.Strings.abO(), Localization.Strings.abo());
            _groupGrid.Columns.Add(Localization.Strings.abP(), Localization.Strings.abp());
            _groupGrid.Columns[2].FillWeight = 40;
            _groupGrid.Columns[3].FillWeight = 60;
            // Readiness column. Its cell text is ReadinessState, and RefreshGroupGrid colours it
            // green or red by IsReady, looking it up by the abQ() name.
            DataGridViewTextBoxColumn stateColumn = new DataGridViewTextBoxColumn
            {
                Name = Localization.Strings.abQ(),
                HeaderText = Localization.Strings.iD(),
                FillWeight = 50,
                ReadOnly = true
            };
            _groupGrid.Columns.Add(stateColumn);
            // The open and delete buttons are told apart only by column Name in
            // OnGroupGridCellContentClick. Renaming either column means changing that handler too.
            DataGridViewButtonColumn openColumn = new DataGridViewButtonColumn
            {
                Name = Localization.Strings.abq(),
                HeaderText = Localization.Strings.abR(),
                Text = Localization.Strings.abr(),
                UseColumnTextForButtonValue = true,
                FlatStyle = FlatStyle.Flat,
                Width = 70
            };
            DataGridViewButtonColumn deleteColumn = new DataGridViewButtonColumn
            {
                Name = Localization.Strings.abS(),
                HeaderText = Localization.Strings.MH(),
                Text = Localization.Strings.MH(),
                UseColumnTextForButtonValue = true,
                FlatStyle = FlatStyle.Flat,
                Width = 70
            };
            _groupGrid.Columns.Add(openColumn);
            _groupGrid.Columns.Add(deleteColumn);
            _groupGrid.CellContentClick += OnGroupGridCellContentClick;

            // Starts hidden, so the list grid is the first view. OpenGroup shows it, and Back,
            // delete or reload hide it again.
            _detailPanel = new Panel { Dock = DockStyle.Fill, Visible = false, Padding = new Padding(0, 4, 0, 0) };
            Panel detailHeader = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(10, 2, 10, 2) };
            _groupTitleLabel = new Label { Dock = DockStyle.Top, Height = 20, Font = new Font(Localization.Strings.h(), 10F, FontStyle.Bold), Text = Localization.Strings.e() };
            // The folder label has no field of its own. It is found again by its abs() Name,
            // through FindFolderLabel and the loop in OpenGroup.
            Label folderLabel = new Label { Dock = DockStyle.Top, Height = 18, ForeColor = Color.FromArgb(110, 110, 110), Text = Localization.Strings.e(), Name = Localization.Strings.abs() };
            _schemeButtonPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, Padding = new Padding(0, 2, 0, 0) };
            // Right-docked strip holding the row-delete and Back buttons. It sits beside the
            // title, folder label and scheme buttons.
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 200, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(4, 4, 0, 0) };
            _deleteRowsButton = new Button { Text = Localization.Strings.abT(), Width = 64, Height = 26 };
            _deleteRowsButton.Click += OnDeleteRowsClick;
            Button backButton = new Button { Text = Localization.Strings.abt(), Width = 96, Height = 26 };
            backButton.Click += OnBackClick;
            actions.Controls.Add(_deleteRowsButton);
            actions.Controls.Add(backButton);
            detailHeader.Controls.Add(_groupTitleLabel);
            detailHeader.Controls.Add(folderLabel);
            detailHeader.Controls.Add(_schemeButtonPanel);
            detailHeader.Controls.Add(actions);
            folderLabel.Dock = DockStyle.Fill;
            _schemeButtonPanel.Dock = DockStyle.Top;
            _groupTitleLabel.Dock = DockStyle.Top;

            // AllowUserToAddRows keeps a blank new row at the bottom of the grid. Every loop over
            // these rows skips IsNewRow so that placeholder never becomes a template.
            _templateGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None
            };
            // Column order matters: CommitTemplateGrid, ShowScheme and CellText read cells 0, 1
            // and 2 as file name, category and note.
            DataGridViewTextBoxColumn fileColumn = new DataGridViewTextBoxColumn { Name = Localization.Strings.abU(), HeaderText = Localization.Strings.abu(), FillWeight = 34 };
            DataGridViewTextBoxColumn categoryColumn = new DataGridViewTextBoxColumn { Name = Localization.Strings.abV(), HeaderText = Localization.Strings.abv(), FillWeight = 38 };
            DataGridViewTextBoxColumn noteColumn = new DataGridViewTextBoxColumn { Name = Localization.Strings.abW(), HeaderText = Localization.Strings.abw(), FillWeight = 28 };
            _templateGrid.Columns.Add(fileColumn);
            _templateGrid.Columns.Add(categoryColumn);
            _templateGrid.Columns.Add(noteColumn);
            // Any cell edit marks the shown scheme dirty, subject to the _loading guard.
            _templateGrid.CellValueChanged += OnTemplateGridCellValueChanged;

            // The grid is added before detailHeader, so the header docks at the top first and the
            // grid fills the space below it.
            _detailPanel.Controls.Add(_templateGrid);
            _detailPanel.Controls.Add(detailHeader);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10, 8, 10, 8) };
            // Footer buttons use fixed Left positions rather than docking. Their widths and
            // offsets add up, for example 10 + 190 + 8 gives 208 for the export button.
            _importButton = new Button { Text = Localization.Strings.abX(), Width = 190, Height = 28, Left = 10, Top = 8 };
            _exportButton = new Button { Text = Localization.Strings.abx(), Width = 76, Height = 28, Left = 208, Top = 8 };
            _uploadButton = new Button { Text = Localization.Strings.Mg(), Width = 76, Height = 28, Left = 292, Top = 8 };
            _refreshButton = new Button { Text = Localization.Strings.SF(), Width = 76, Height = 28, Left = 376, Top = 8 };
            _clearButton = new Button { Text = Localization.Strings.abY(), Width = 76, Height = 28, Left = 460, Top = 8 };
            // Hidden until ReloadGroups finds offline or demo mode and shows it.
            _demoButton = new Button { Text = Localization.Strings.aby(), Width = 76, Height = 28, Left = 546, Top = 8, Visible = false };
            _demoButton.Click += OnDemoClick;
            _statusLabel = new Label { Left = 632, Top = 14, Width = 318, Height = 20, AutoEllipsis = true, ForeColor = Color.FromArgb(110, 110, 110), Text = Localization.Strings.e() };
            _importButton.Click += OnImportClick;
            _exportButton.Click += OnExportClick;
            _uploadButton.Click += OnUploadClick;
            _refreshButton.Click += OnRefreshClick;
            _clearButton.Click += OnClearClick;
            footer.Controls.Add(_importButton);
            footer.Controls.Add(_exportButton);
            footer.Controls.Add(_uploadButton);
            footer.Controls.Add(_refreshButton);
            footer.Controls.Add(_clearButton);
            footer.Controls.Add(_demoButton);
            footer.Controls.Add(_statusLabel);

            Controls.Add(_detailPanel);
            Controls.Add(_groupGrid);
            Controls.Add(footer);
            Controls.Add(BuildFilterBar());
            Controls.Add(header);
        }

        /// <summary>
        /// Colours the status red only when the text starts with the abZ() prefix, and grey
        /// otherwise. Null text counts as grey.
        /// </summary>
        private void SetStatus(string text)
        {
            _statusLabel.Text = text;
            bool red = text != null
                && text.StartsWith(Localization.Strings.abZ());
            _statusLabel.ForeColor = red
                ? Color.FromArgb(160, 60, 20)
                : Color.FromArgb(110, 110, 110);
        }

        /// <summary>
        /// Rebuilds every group from scratch in three passes: server records first, then a disk
        /// pass that only corrects ProductCode casing, then a pass that attaches scheme subfolders
        /// and rates readiness. It then writes server templates to config files and picks a status.
        /// Calling it throws away unsaved edits.
        /// </summary>
        private void ReloadGroups()
        {
            // Hides the detail panel and drops the current group before _groups is cleared, so no
            // view keeps pointing at a group that no longer exists.
            _loading = true;
            _detailPanel.Visible = false;
            _groupGrid.Visible = true;
            _currentGroup = null;
            _groups.Clear();

            List<WELNEREX> serverSchemes = new List<WELNEREX>();
            _serverLoaded = false;
            // The server is queried only when a store exists, can upload and _uid is positive. A
            // thrown error leaves serverSchemes empty and _serverLoaded false, which later makes
            // UploadSchemes refuse to save.
            if (_store != null && _store.CanUpload && _uid > 0)
            {
                try
                {
                    int total;
                    serverSchemes = _store.LoadBlobServer(_uid, out total, false);
                    _serverLoaded = true;
                }
                catch (Exception ex)
                {
                    SetStatus(Localization.Strings.abz() + ex.Message);
                }
            }
            _serverSchemeCount = serverSchemes.Count;
            foreach (WELNEREX scheme in serverSchemes)
            {
                string category = (scheme.ProductCategory ?? Localization.Strings.e()).Trim();
                string product = (scheme.ProductName ?? Localization.Strings.e()).Trim();
                string variant = (scheme.Variant ?? Localization.Strings.e()).Trim();
                // A record missing its category, product or variant cannot be placed in a group,
                // so it is dropped from the view. It still counts in _serverSchemeCount.
                if (category.Length == 0 || product.Length == 0 || variant.Length == 0)
                {
                    continue;
                }
                // keepName groups a record by its product name as stored on the server, without
                // passing it through WELNEREXSemantic.ResolveProductName.
                ProductGroup group = GetOrAddGroup(category, product, null, true);
                // Two records with the same variant in one group share one SchemeItem. The later
                // record overwrites SchemeId, ServerVersion and ServerRecord.
                SchemeItem item = group.Schemes.FirstOrDefault(new Func<SchemeItem, bool>(s => s.Name == variant));
                if (item == null)
                {
                    item = new SchemeItem { Name = variant };
                    group.Schemes.Add(item);
                }
                item.SchemeId = scheme.SchemeId;
                item.ServerVersion = scheme.ServerVersion;
                item.ServerRecord = scheme;
                // Templates are copied only into an empty scheme. With two records for variant A,
                // the first record's templates stay, while ServerRecord points at the second.
                if (item.Templates.Count == 0)
                {
                    item.Templates.AddRange(ToTemplateItems(scheme));
                }
            }

            try
            {
                // Folders never create groups here; they only adjust existing ones. FindGroup
                // compares product names ignoring case, so a server group named Mug found as
                // folder mug gets ProductCode mug, matching the folder on disk. An exception ends
                // the scan, and groups keep what was set so far.
                if (_templateRoot.Length > 0 && Directory.Exists(_templateRoot))
                {
                    foreach (string categoryDir in Directory.EnumerateDirectories(_templateRoot).OrderBy(new Func<string, string>(d => Path.GetFileName(d))))
                    {
                        string categoryName = Path.GetFileName(categoryDir);
                        foreach (string productDir in Directory.EnumerateDirectories(categoryDir).OrderBy(new Func<string, string>(d => Path.GetFileName(d))))
                        {
                            string productName = Path.GetFileName(productDir);
                            ProductGroup found = FindGroup(categoryName, productName);
                            if (found != null && !string.Equals(found.ProductCode, productName, StringComparison.Ordinal))
                            {
                                found.ProductCode = productName;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            foreach (ProductGroup group in _groups)
            {
                // A group with no folder yet gets root\category\product, but only if that folder
                // exists. It is stored in relative form through ToRelativePath.
                if (group.FolderPath.Length == 0)
                {
                    string candidate = CombineFolder(_templateRoot, group.CategoryCode, group.ProductCode);
                    if (candidate.Length > 0 && Directory.Exists(candidate))
                    {
                        group.FolderPath = ToRelativePath(candidate);
                    }
                }
                string folder = ResolveGroupFolder(group);
                try
                {
                    if (folder.Length > 0 && Directory.Exists(folder))
                    {
                        // Each subfolder of the group folder becomes a scheme, created when no
                        // server variant has that name. LoadLocalSchemeTemplates fills it only
                        // when it is still empty, so server templates win over local files.
                        foreach (string schemeDir in Directory.EnumerateDirectories(folder).OrderBy(new Func<string, string>(d => Path.GetFileName(d))))
                        {
                            string schemeName = Path.GetFileName(schemeDir);
                            SchemeItem item = group.Schemes.FirstOrDefault(new Func<SchemeItem, bool>(s => s.Name == schemeName));
                            if (item == null)
                            {
                                item = new SchemeItem { Name = schemeName };
                                group.Schemes.Add(item);
                            }
                            LoadLocalSchemeTemplates(group, item);
                        }
                    }
                }
                catch
                {
                }
                // Readiness is computed after schemes and templates are attached, because
                // CheckGroup sends every scheme\file path to WELNEREXTplGate.
                CheckGroup(group);
            }

            // Runs after the folder pass so each group has its FolderPath. SyncServerSchemesToDisk
            // skips groups whose folder does not exist.
            if (_serverLoaded && serverSchemes.Count > 0)
            {
                SyncServerSchemesToDisk(serverSchemes);
            }

            // Offline mode starts only when the server answered successfully with zero schemes. A
            // failed request leaves _serverLoaded false, so it does not switch the window offline.
            if (_serverLoaded && serverSchemes.Count == 0 && _groups.Count == 0 && !_demoMode)
            {
                EnterOfflineMode();
            }

            if (_demoButton != null)
            {
                _demoButton.Visible = _offlineMode || _demoMode;
            }

            RefreshGroupGrid();
            _loading = false;
            // The status follows a fixed priority: offline, then demo, then missing user id, then
            // no uploading store, then the normal count summary.
            if (_offlineMode)
            {
                SetStatus(Localization.Strings.aCA());
            }
            else if (_demoMode)
            {
                SetStatus(Localization.Strings.aCa());
            }
            else if (_uid <= 0)
            {
                SetStatus(Localization.Strings.aCB());
            }
            else if (_store == null || !_store.CanUpload)
            {
                SetStatus(Localization.Strings.aCb());
            }
            else
            {
                // For example, 5 groups with 2 not ready build a status from Cx(), 5, aCC(), then
                // aCD(), 2 and aCd(). With every group ready, aCc() replaces that middle part.
                int notReady = _groups.Count(new Func<ProductGroup, bool>(g => !g.IsReady));
                SetStatus(Localization.Strings.Cx() + _groups.Count + Localization.Strings.aCC()
                    + (notReady > 0 ? Localization.Strings.aCD() + notReady + Localization.Strings.aCd() : Localization.Strings.aCc())
                    + Localization.Strings.aCE());
            }
        }

        /// <summary>
        /// Converts a server record's templates to grid items in stored list order, without sorting
        /// by Order. Null templates and blank file names are left out, and a null record or list
        /// gives an empty result.
        /// </summary>
        private static List<TemplateItem> ToTemplateItems(WELNEREX scheme)
        {
            List<TemplateItem> items = new List<TemplateItem>();
            if (scheme == null || scheme.Templates == null)
            {
                return items;
            }
            foreach (SchemeTemplate template in scheme.Templates)
            {
                if (template == null)
                {
                    continue;
                }
                string fileName = (template.TemplateFileName ?? Localization.Strings.e()).Trim();
                if (fileName.Length == 0)
                {
                    continue;
                }
                items.Add(new TemplateItem
                {
                    FileName = fileName,
                    Category = template.Tathnrs ?? Localization.Strings.e(),
                    Note = template.WbthNumbers ?? Localization.Strings.e()
                });
            }
            return items;
        }

        /// <summary>
        /// Writes each usable server record's templates into its scheme config file, replacing
        /// whatever file was there, then puts the same list into the matching SchemeItem and clears
        /// IsDirty. Records with blank keys, no group or a missing group folder are skipped. A
        /// failure on one record does not stop the rest.
        /// </summary>
        private void SyncServerSchemesToDisk(List<WELNEREX> schemes)
        {
            int written = 0;
            int skipped = 0;
            foreach (WELNEREX scheme in schemes)
            {
                try
                {
                    string category = (scheme.ProductCategory ?? Localization.Strings.e()).Trim();
                    string product = (scheme.ProductName ?? Localization.Strings.e()).Trim();
                    string variant = (scheme.Variant ?? Localization.Strings.e()).Trim();
                    if (category.Length == 0 || product.Length == 0 || variant.Length == 0)
                    {
                        skipped++;
                        continue;
                    }
                    // Looks the group up by the record's product name. This matches the
                    // DisplayCategory that ReloadGroups stored with keepName.
                    ProductGroup group = FindGroup(category, product);
                    if (group == null || !Directory.Exists(ResolveGroupFolder(group)))
                    {
                        skipped++;
                        continue;
                    }
                    List<TemplateItem> items = ToTemplateItems(scheme);
                    string configPath = GetSchemeConfigPath(group, variant);
                    if (configPath == null)
                    {
                        skipped++;
                        continue;
                    }
                    WriteSchemeConfig(configPath, items);
                    SchemeItem item = group.Schemes.FirstOrDefault(new Func<SchemeItem, bool>(s => s.Name == variant));
                    if (item != null)
                    {
                        item.Templates = items;
                        item.IsDirty = false;
                    }
                    written++;
                }
                catch
                {
                    skipped++;
                }
            }
        }

        /// <summary>
        /// Drops all groups and grid rows and disables upload, leaving an empty list that only an
        /// import can refill. The demo button text is reset for the next demo toggle.
        /// </summary>
        private void EnterOfflineMode()
        {
            _offlineMode = true;
            _demoMode = false;
            _groups.Clear();
            _uploadButton.Enabled = false;
            if (_demoButton != null)
            {
                _demoButton.Text = Localization.Strings.aby();
            }
            _groupGrid.Rows.Clear();
        }

        /// <summary>
        /// Re-enables upload only. It neither reloads nor clears anything, so the groups an import
        /// is about to add stay in place.
        /// </summary>
        private void LeaveOfflineMode()
        {
            if (!_offlineMode)
            {
                return;
            }
            _offlineMode = false;
            _uploadButton.Enabled = true;
        }

        /// <summary>
        /// Replaces _groups with two fixed sample groups that have no FolderPath or
        /// DisplayCategory. The list therefore shows ProductCode, and folder resolution depends on
        /// WELNEREXTplGate alone. Upload is disabled, and UploadSchemes also checks _demoMode.
        /// </summary>
        private void LoadDemoGroups()
        {
            _demoMode = true;
            _groups.Clear();
            _groups.Add(new ProductGroup
            {
                CategoryCode = Localization.Strings.aCe(),
                ProductCode = Localization.Strings.aCF()
            });
            ProductGroup first = _groups[0];
            first.Schemes.Add(new SchemeItem
            {
                Name = Localization.Strings.qu(),
                Templates = new List<TemplateItem>
                {
                    new TemplateItem { FileName = Localization.Strings.aCf(), Category = Localization.Strings.aCG(), Note = Localization.Strings.e() },
                    new TemplateItem { FileName = Localization.Strings.aCg(), Category = Localization.Strings.aCG(), Note = Localization.Strings.e() },
                    new TemplateItem { FileName = Localization.Strings.aCH(), Category = Localization.Strings.aCh(), Note = Localization.Strings.aCI() }
                }
            });
            first.Schemes.Add(new SchemeItem
            {
                Name = Localization.Strings.qV(),
                Templates = new List<TemplateItem>
                {
                    new TemplateItem { FileName = Localization.Strings.aCi(), Category = Localization.Strings.aCG(), Note = Localization.Strings.aCJ() }
                }
            });
            _groups.Add(new ProductGroup
            {
                CategoryCode = Localization.Strings.aCj(),
                ProductCode = Localization.Strings.aCK()
            });
            _groups[1].Schemes.Add(new SchemeItem
            {
                Name = Localization.Strings.qu(),
                Templates = new List<TemplateItem>
                {
                    new TemplateItem { FileName = Localization.Strings.aCk(), Category = Localization.Strings.aCL(), Note = Localization.Strings.e() }
                }
            });
            _uploadButton.Enabled = false;
        }

        private void LeaveDemoMode()
        {
            if (!_demoMode)
            {
                return;
            }
            // Resets the view and data first, so ReloadGroups starts from the list view with no
            // sample group left in _groups.
            _demoMode = false;
            _currentGroup = null;
            _detailPanel.Visible = false;
            _groupGrid.Visible = true;
            _groups.Clear();
            _uploadButton.Enabled = true;
            // The real groups come back, so an upload after an import sends the whole list and
            // not only the imported schemes.
            ReloadGroups();
        }

        /// <summary>
        /// Trims text and turns null into the e() value.
        /// </summary>
        private static string Clean(string text)
        {
            return (text ?? Localization.Strings.e()).Trim();
        }

        /// <summary>
        /// Matches a group when CategoryCode equals category exactly (untrimmed, case-sensitive)
        /// and the trimmed DisplayCategory equals the trimmed product ignoring case. For example,
        /// FindGroup("A", " mug ") finds category A with display Mug, while FindGroup("a", "Mug")
        /// does not. A blank product gives null.
        /// </summary>
        private ProductGroup FindGroup(string category, string product)
        {
            string key = Clean(product);
            if (key.Length == 0)
            {
                return null;
            }
            return _groups.FirstOrDefault(new Func<ProductGroup, bool>(g => g.CategoryCode == category && string.Equals(Clean(g.DisplayCategory), key, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Finds or creates the group for a category and product. With keepName the key is the
        /// trimmed name and ProductCode stays equal to it. Otherwise the key comes from
        /// WELNEREXSemantic.ResolveProductName, falling back to the name when that is blank, and
        /// ProductCode follows the latest raw name. Blank product input gives null.
        /// </summary>
        private ProductGroup GetOrAddGroup(string category, string product, string folder, bool keepName = false)
        {
            string name = (product ?? Localization.Strings.e()).Trim();
            if (name.Length == 0)
            {
                return null;
            }
            string key = keepName ? Clean(name) : Clean(WELNEREXSemantic.ResolveProductName(name));
            if (key.Length == 0)
            {
                key = Clean(name);
            }
            ProductGroup group = FindGroup(category, key);
            if (group == null)
            {
                group = new ProductGroup { CategoryCode = category, DisplayCategory = key, ProductCode = keepName ? key : name };
                _groups.Add(group);
            }
            else if (!keepName && !string.Equals(group.ProductCode, name, StringComparison.Ordinal))
            {
                group.ProductCode = name;
            }
            // A folder is set only on a group that has none, and only when the text contains the
            // FW() or CT() string. Text without either is ignored here.
            if (group.FolderPath.Length == 0 && folder != null && folder.Trim().Length > 0)
            {
                string trimmed = folder.Trim();
                if (trimmed.Contains(Localization.Strings.FW()) || trimmed.Contains(Localization.Strings.CT()))
                {
                    group.FolderPath = trimmed;
                }
            }
            return group;
        }

        /// <summary>
        /// Joins root, category and product, for example C:\a\tpl, Cups and Mug give
        /// C:\a\tpl\Cups\Mug. Any null or empty part gives the e() value, so a group missing its
        /// category never resolves to the bare root.
        /// </summary>
        private static string CombineFolder(string root, string category, string product)
        {
            if (string.IsNullOrEmpty(root))
            {
                return Localization.Strings.e();
            }
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(product))
            {
                return Localization.Strings.e();
            }
            return Path.Combine(root, category, product);
        }

        /// <summary>
        /// Builds a list of scheme-relative file paths and stores the gate's verdict in IsReady and
        /// ReadinessState. With scheme A holding f1 and f2 the list is A\f1 and A\f2. A scheme with
        /// a blank name contributes bare file names.
        /// </summary>
        private void CheckGroup(ProductGroup group)
        {
            if (group == null)
            {
                return;
            }
            string folder = ResolveGroupFolder(group);
            List<string> files = new List<string>();
            foreach (SchemeItem scheme in group.Schemes)
            {
                if (scheme == null)
                {
                    continue;
                }
                string schemeName = (scheme.Name ?? Localization.Strings.e()).Trim();
                foreach (TemplateItem template in scheme.Templates)
                {
                    if (template == null)
                    {
                        continue;
                    }
                    string fileName = (template.FileName ?? Localization.Strings.e()).Trim();
                    if (fileName.Length == 0)
                    {
                        continue;
                    }
                    files.Add(schemeName.Length == 0 ? fileName : Path.Combine(schemeName, fileName));
                }
            }

            // A group with no schemes passes null rather than an empty list, so the gate receives
            // no file list at all for it.
            TplGateResult result = WELNEREXTplGate.Check(folder, group.Schemes.Count > 0 ? files : null);
            group.IsReady = result.Ready;
            group.ReadinessState = result.State;
        }

        /// <summary>
        /// Rebuilds the list grid from the groups that pass every filter. _visibleGroups is filled
        /// in the same order as the rows, so row i always stands for _visibleGroups[i], which the
        /// click handler relies on.
        /// </summary>
        private void RefreshGroupGrid()
        {
            _visibleGroups.Clear();
            _groupGrid.Rows.Clear();
            foreach (ProductGroup group in _groups)
            {
                if (!MatchesFilters(group))
                {
                    continue;
                }
                _visibleGroups.Add(group);
                int templateCount = group.Schemes.Sum(new Func<SchemeItem, int>(s => s.Templates.Count));
                // The summary joins each scheme name with bZ() and its template count. With
                // schemes A (3 templates) and B (1) it reads A, bZ(), 3, wg(), B, bZ(), 1. A group
                // with no schemes shows d() instead.
                string summary = string.Join(Localization.Strings.wg(), group.Schemes.Select(new Func<SchemeItem, string>(s => s.Name + Localization.Strings.bZ() + s.Templates.Count)).ToArray());
                if (group.Schemes.Count == 0)
                {
                    summary = Localization.Strings.d();
                }
                // Shows DisplayCategory, or ProductCode when it is empty. When the two differ,
                // ProductCode is appended between aCl() and ao() so both names are visible.
                string display = string.IsNullOrEmpty(group.DisplayCategory) ? group.ProductCode : group.DisplayCategory;
                if (!string.Equals(display, group.ProductCode, StringComparison.Ordinal))
                {
                    display = display + Localization.Strings.aCl() + group.ProductCode + Localization.Strings.ao();
                }
                int rowIndex = _groupGrid.Rows.Add(group.CategoryCode, display, templateCount.ToString(), summary, group.ReadinessState);
                _groupGrid.Rows[rowIndex].Cells[Localization.Strings.abQ()].Style.ForeColor = group.IsReady
                    ? Color.FromArgb(30, 120, 60)
                    : Color.FromArgb(180, 40, 30);
                _groupGrid.Rows[rowIndex].Cells[Localization.Strings.abO()].Style.ForeColor = group.IsReady
                    ? Color.FromArgb(30, 30, 30)
                    : Color.FromArgb(180, 40, 30);
            }
        }

        /// <summary>
        /// Applies all filters with AND. Each one is a case-insensitive substring test on the field
        /// named by its key. A scheme or template filter passes when any scheme or template
        /// matches. A null or unknown key passes. With no filters, every group is shown.
        /// </summary>
        private bool MatchesFilters(ProductGroup group)
        {
            foreach (KeyValuePair<string, string> filter in _filters)
            {
                string key = filter.Key;
                string value = filter.Value;
                bool hit;
                if (key == null)
                {
                    hit = true;
                }
                else if (key == Localization.Strings.Cb())
                {
                    hit = (group.CategoryCode ?? Localization.Strings.e()).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                else if (key == Localization.Strings.jw())
                {
                    hit = (group.ProductCode ?? Localization.Strings.e()).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                else if (key == Localization.Strings.aCM())
                {
                    // The folder filter tests GetFolderOrDefault, the resolved absolute folder,
                    // not the stored FolderPath text.
                    hit = (GetFolderOrDefault(group) ?? Localization.Strings.e()).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                else if (key == Localization.Strings.iD())
                {
                    hit = (group.ReadinessState ?? Localization.Strings.e()).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                else if (key == Localization.Strings.Jl())
                {
                    hit = group.Schemes.Any(new Func<SchemeItem, bool>(
                        s => (s.Name ?? Localization.Strings.e()).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0));
                }
                else if (key == Localization.Strings.Kh())
                {
                    hit = group.Schemes.Any(new Func<SchemeItem, bool>(
                        s => s.Templates.Any(new Func<TemplateItem, bool>(
                            t => (t.FileName ?? Localization.Strings.e()).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0))));
                }
                else if (key == Localization.Strings.UR())
                {
                    hit = group.Schemes.Any(new Func<SchemeItem, bool>(
                        s => s.Templates.Any(new Func<TemplateItem, bool>(
                            t => (t.Category ?? Localization.Strings.e()).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0))));
                }
                else if (key == Localization.Strings.Ut())
                {
                    hit = group.Schemes.Any(new Func<SchemeItem, bool>(
                        s => s.Templates.Any(new Func<TemplateItem, bool>(
                            t => (t.Note ?? Localization.Strings.e()).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0))));
                }
                else
                {
                    hit = true;
                }

                if (!hit)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the filter bar. The field list is ColumnHeaders, and the chosen header text
        /// becomes the filter key, so MatchesFilters compares keys against the same header strings.
        /// </summary>
        private Panel BuildFilterBar()
        {
            FlowLayoutPanel bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 36,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(10, 4, 10, 2)
            };
            bar.Controls.Add(new Label { Text = Localization.Strings.WH(), AutoSize = true, Margin = new Padding(3, 9, 3, 0) });
            _filterFieldCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 130
            };
            foreach (string field in ColumnHeaders)
            {
                _filterFieldCombo.Items.Add(field);
            }
            // ColumnHeaders has seven entries, so index 0 always exists and the combo never starts
            // without a selection.
            _filterFieldCombo.SelectedIndex = 0;
            bar.Controls.Add(_filterFieldCombo);
            _filterTextBox = new TextBox { Width = 180 };
            ToolTip tip = new ToolTip();
            tip.SetToolTip(_filterTextBox, Localization.Strings.aCm());
            bar.Controls.Add(_filterTextBox);
            Button addButton = new Button { Text = Localization.Strings.WK(), Width = 76, Height = 26 };
            addButton.Click += OnAddFilterClick;
            bar.Controls.Add(addButton);
            Button clearButton = new Button { Text = Localization.Strings.Wl(), Width = 56, Height = 26 };
            clearButton.Click += OnClearFiltersClick;
            bar.Controls.Add(clearButton);
            _filterSummaryLabel = new Label { Text = Localization.Strings.WM(), AutoSize = true, Margin = new Padding(6, 9, 3, 0), ForeColor = Color.FromArgb(30, 60, 120) };
            bar.Controls.Add(_filterSummaryLabel);
            return bar;
        }

        /// <summary>
        /// Shows WM() when there are no filters. Otherwise it shows WN() followed by each key,
        /// aII() and value, joined with Wn(), in the order the filters were added.
        /// </summary>
        private void UpdateFilterSummary()
        {
            _filterSummaryLabel.Text = _filters.Count == 0
                ? Localization.Strings.WM()
                : Localization.Strings.WN() + string.Join(Localization.Strings.Wn(), _filters.Select(new Func<KeyValuePair<string, string>, string>(f => f.Key + Localization.Strings.aII() + f.Value)).ToArray());
        }

        private void OnGroupGridCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks report row -1, and a row beyond _visibleGroups cannot be mapped to a
            // group. Both are ignored.
            if (e.RowIndex < 0 || e.RowIndex >= _visibleGroups.Count)
            {
                return;
            }
            DataGridViewColumn column = _groupGrid.Columns[e.ColumnIndex];
            ProductGroup group = _visibleGroups[e.RowIndex];
            if (column != null && column.Name == Localization.Strings.abq())
            {
                OpenGroup(group);
            }
            else if (column != null && column.Name == Localization.Strings.abS())
            {
                DeleteGroup(group);
            }
        }

        /// <summary>
        /// Makes the group current and rebuilds its scheme list from the existing schemes plus any
        /// new subfolders. It loads templates for each, replaces group.Schemes with that list,
        /// rates the group again, fills the header labels, shows the first scheme and swaps the
        /// detail panel in.
        /// </summary>
        private void OpenGroup(ProductGroup group)
        {
            _currentGroup = group;
            _loading = true;
            List<SchemeItem> schemes = new List<SchemeItem>();
            foreach (SchemeItem scheme in group.Schemes)
            {
                schemes.Add(scheme);
            }
            string folder = ResolveGroupFolder(group);
            try
            {
                if (folder.Length > 0 && Directory.Exists(folder))
                {
                    // Subfolders created since the last reload appear as empty schemes, and
                    // LoadSchemeTemplates fills them from their config file or files.
                    foreach (string schemeDir in Directory.EnumerateDirectories(folder).OrderBy(new Func<string, string>(d => Path.GetFileName(d))))
                    {
                        string folderName = Path.GetFileName(schemeDir);
                        if (!schemes.Any(new Func<SchemeItem, bool>(s => s.Name == folderName)))
                        {
                            schemes.Add(new SchemeItem { Name = folderName });
                        }
                    }
                }
            }
            catch
            {
            }

            foreach (SchemeItem scheme in schemes)
            {
                LoadSchemeTemplates(group, scheme);
            }
            // The list is replaced only after every scheme has its templates, so the scheme
            // buttons built next show final counts.
            group.Schemes = schemes;

            CheckGroup(group);
            _groupTitleLabel.Text = Localization.Strings.aCN() + group.CategoryCode + Localization.Strings.aCn() + group.ProductCode;
            foreach (Control control in FindFolderLabel().Parent.Controls)
            {
                if (control.Name == Localization.Strings.abs())
                {
                    // Shows the resolved folder, or the aCo() text when there is none, followed by
                    // the readiness state.
                    control.Text = Localization.Strings.aCO() + (folder.Length == 0 ? Localization.Strings.aCo() : folder) + Localization.Strings.aCP() + group.ReadinessState
                        + Localization.Strings.Hd();
                }
            }
            RebuildSchemeButtons();
            // Shows the first scheme, or an empty grid with a null Tag when the group has no
            // schemes.
            ShowScheme(schemes.Count > 0 ? schemes[0] : null);
            _groupGrid.Visible = false;
            _detailPanel.Visible = true;
            _loading = false;
        }

        /// <summary>
        /// _detailPanel.Controls[1] is detailHeader, because the template grid was added first. A
        /// different add order in BuildLayout changes that index.
        /// </summary>
        private Label FindFolderLabel()
        {
            foreach (Control control in _detailPanel.Controls[1].Controls)
            {
                if (control.Name == Localization.Strings.abs())
                {
                    return (Label)control;
                }
            }
            return new Label();
        }

        /// <summary>
        /// Fills an empty scheme from the first source that yields templates: the cached
        /// ServerRecord sorted by Order, then a LoadServer fetch by SchemeId, then the local
        /// folder. A scheme that already has templates is left alone, so unsaved edits survive
        /// reopening a group.
        /// </summary>
        private void LoadSchemeTemplates(ProductGroup group, SchemeItem scheme)
        {
            if (scheme.Templates.Count > 0)
            {
                return;
            }
            if (scheme.ServerRecord != null && scheme.ServerRecord.Templates.Count > 0)
            {
                foreach (SchemeTemplate template in scheme.ServerRecord.Templates.OrderBy(new Func<SchemeTemplate, int>(t => t.Order)))
                {
                    scheme.Templates.Add(new TemplateItem
                    {
                        FileName = template.TemplateFileName ?? Localization.Strings.e(),
                        Category = template.Tathnrs ?? Localization.Strings.e(),
                        Note = template.WbthNumbers ?? Localization.Strings.e()
                    });
                }
                return;
            }
            if (scheme.SchemeId > 0 && _store != null && _store.CanUpload)
            {
                try
                {
                    // Fetched only for schemes that carry a positive id and a store that can
                    // upload. A thrown error or an empty result falls through to the local files.
                    WELNEREX loaded = _store.LoadServer(scheme.SchemeId, group.CategoryCode, group.ProductCode, scheme.Name, 0, false, _uid);
                    if (loaded != null && loaded.Templates.Count > 0)
                    {
                        foreach (SchemeTemplate template in loaded.Templates.OrderBy(new Func<SchemeTemplate, int>(t => t.Order)))
                        {
                            scheme.Templates.Add(new TemplateItem
                            {
                                FileName = template.TemplateFileName ?? Localization.Strings.e(),
                                Category = template.Tathnrs ?? Localization.Strings.e(),
                                Note = template.WbthNumbers ?? Localization.Strings.e()
                            });
                        }
                        return;
                    }
                }
                catch
                {
                }
            }
            LoadLocalSchemeTemplates(group, scheme);
        }

        /// <summary>
        /// Fills an empty scheme from its config file when that yields rows. Otherwise it lists the
        /// files in the scheme folder matching IO(), sorted by name ignoring case, with only
        /// FileName set.
        /// </summary>
        private void LoadLocalSchemeTemplates(ProductGroup group, SchemeItem scheme)
        {
            if (scheme.Templates.Count > 0)
            {
                return;
            }
            string configPath = GetSchemeConfigPath(group, scheme.Name);
            if (configPath != null && File.Exists(configPath))
            {
                List<TemplateItem> items = ReadSchemeConfig(configPath);
                if (items.Count > 0)
                {
                    scheme.Templates.AddRange(items);
                    return;
                }
            }
            try
            {
                string folder = ResolveGroupFolder(group);
                string schemeFolder = folder.Length == 0 ? Localization.Strings.e() : Path.Combine(folder, scheme.Name);
                if (schemeFolder.Length > 0 && Directory.Exists(schemeFolder))
                {
                    foreach (string file in Directory.EnumerateFiles(schemeFolder, Localization.Strings.IO()).OrderBy(new Func<string, string>(f => Path.GetFileName(f)), StringComparer.OrdinalIgnoreCase))
                    {
                        scheme.Templates.Add(new TemplateItem
                        {
                            FileName = Path.GetFileName(file)
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns folder\scheme\Vt() without checking that it exists. Null means there is no
        /// folder or the scheme name is empty, and callers treat that as "cannot save here".
        /// </summary>
        private string GetSchemeConfigPath(ProductGroup group, string schemeName)
        {
            string folder = ResolveGroupFolder(group);
            if (folder.Length == 0 || string.IsNullOrEmpty(schemeName))
            {
                return null;
            }
            return Path.Combine(folder, schemeName, Localization.Strings.Vt());
        }

        /// <summary>
        /// Reads template rows from a scheme config file. Any read failure gives the rows collected
        /// so far, which is an empty list when the file cannot be opened.
        /// </summary>
        private static List<TemplateItem> ReadSchemeConfig(string path)
        {
            List<TemplateItem> items = new List<TemplateItem>();
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                string text;
                try
                {
                    text = Encoding.UTF8.GetString(bytes);
                }
                catch
                {
                    text = Encoding.GetEncoding(936).GetString(bytes);
                }
                // When the UTF-8 text contains the aCp() string, the same bytes are decoded again
                // with code page 936, the encoding WriteSchemeConfig uses.
                if (text.Contains(Localization.Strings.aCp()) && bytes.Length != 0)
                {
                    text = Encoding.GetEncoding(936).GetString(bytes);
                }
                foreach (string line in text.Replace(Localization.Strings.CA(), Localization.Strings.Bt()).Split('\n'))
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    // Splits on commas with no quoting. A row needs at least three cells: a,b,c,d
                    // gives file a, category b, note c and ignores d, while x,y is skipped. A
                    // first cell equal to Kh() is the header line and is skipped.
                    string[] cells = line.Split(',');
                    if (cells.Length < 3 || cells[0].Trim() == Localization.Strings.Kh())
                    {
                        continue;
                    }
                    items.Add(new TemplateItem
                    {
                        FileName = cells[0].Trim(),
                        Category = cells[1].Trim(),
                        Note = cells[2].Trim()
                    });
                }
            }
            catch
            {
            }
            return items;
        }

        /// <summary>
        /// Overwrites the file with the aCQ() header followed by one line per item, ended with
        /// CA(). Each field has FS() replaced by aCq() before joining. The folder is created first,
        /// so a scheme without a folder on disk still gets its file.
        /// </summary>
        private static void WriteSchemeConfig(string path, List<TemplateItem> items)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Localization.Strings.aCQ());
            foreach (TemplateItem item in items)
            {
                builder.Append(item.FileName.Replace(Localization.Strings.FS(), Localization.Strings.aCq()))
                    .Append(',')
                    .Append((item.Category ?? Localization.Strings.e()).Replace(Localization.Strings.FS(), Localization.Strings.aCq()))
                    .Append(',')
                    .Append((item.Note ?? Localization.Strings.e()).Replace(Localization.Strings.FS(), Localization.Strings.aCq()))
                    .Append(Localization.Strings.CA());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, builder.ToString(), Encoding.GetEncoding(936));
        }

        /// <summary>
        /// Creates one button per scheme, labelled with its name, bZ() and template count. Dirty
        /// schemes are highlighted, and Tag holds the scheme so MarkCurrentSchemeDirty can find its
        /// button.
        /// </summary>
        private void RebuildSchemeButtons()
        {
            _schemeButtonPanel.Controls.Clear();
            if (_currentGroup == null)
            {
                return;
            }
            foreach (SchemeItem scheme in _currentGroup.Schemes)
            {
                SchemeItem boundScheme = scheme;
                Button button = new Button
                {
                    Text = scheme.Name + Localization.Strings.bZ() + scheme.Templates.Count,
                    Width = 84,
                    Height = 26,
                    Tag = scheme
                };
                if (scheme.IsDirty)
                {
                    button.BackColor = Color.FromArgb(255, 242, 204);
                }
                // Commits the grid into the scheme shown now before switching, so edits carry over
                // to that scheme instead of being lost.
                button.Click += (sender, e) => { CommitTemplateGrid(); ShowScheme(boundScheme); };
                _schemeButtonPanel.Controls.Add(button);
            }
        }

        /// <summary>
        /// Fills the template grid from a scheme and stores it in Tag. Tag is the link
        /// CommitTemplateGrid, MarkCurrentSchemeDirty, DeleteSelectedRows and ImportRows use to
        /// find the shown scheme.
        /// </summary>
        private void ShowScheme(SchemeItem scheme)
        {
            _loading = true;
            _templateGrid.Rows.Clear();
            if (scheme != null)
            {
                foreach (TemplateItem item in scheme.Templates)
                {
                    _templateGrid.Rows.Add(item.FileName, item.Category, item.Note);
                }
            }
            _templateGrid.Tag = scheme;
            string folder = ResolveGroupFolder(_currentGroup);
            if (scheme != null && folder.Length > 0)
            {
                foreach (DataGridViewRow row in _templateGrid.Rows)
                {
                    if (row.IsNewRow)
                    {
                        continue;
                    }
                    string fileName = CellText(row, 0);
                    // Only names ending in Ur() are checked on disk. A row naming a missing file
                    // under folder\scheme turns all its cells red.
                    if (!fileName.EndsWith(Localization.Strings.Ur(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string filePath = Path.Combine(folder, scheme.Name, fileName);
                    if (!File.Exists(filePath))
                    {
                        foreach (DataGridViewCell cell in row.Cells)
                        {
                            cell.Style.ForeColor = Color.FromArgb(180, 40, 30);
                        }
                    }
                }
            }
            _loading = false;
        }

        /// <summary>
        /// Removes the selected template rows after confirmation, then commits, marks the scheme
        /// dirty and rebuilds the buttons so their counts update.
        /// </summary>
        private void DeleteSelectedRows()
        {
            if (!(_templateGrid.Tag is SchemeItem))
            {
                return;
            }
            // Indices are sorted descending so each removal leaves the remaining ones valid. With
            // rows 1 and 3 selected, row 3 goes first. Ascending order would remove row 1 and then
            // whatever had moved into index 3.
            List<int> indices = _templateGrid.SelectedRows.Cast<DataGridViewRow>()
                .Where(new Func<DataGridViewRow, bool>(r => !r.IsNewRow))
                .Select(new Func<DataGridViewRow, int>(r => r.Index))
                .Distinct().OrderByDescending(new Func<int, int>(i => i)).ToList();
            // With no full-row selection the row of the current cell is used, except the new-row
            // placeholder.
            if (indices.Count == 0 && _templateGrid.CurrentCell != null && !_templateGrid.CurrentCell.OwningRow.IsNewRow)
            {
                indices.Add(_templateGrid.CurrentCell.RowIndex);
            }
            if (indices.Count == 0)
            {
                SetStatus(Localization.Strings.aCR());
                return;
            }
            if (MessageBox.Show(this, Localization.Strings.aCr() + indices.Count + Localization.Strings.aCS(),
                    Localization.Strings.aCs(),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            foreach (int index in indices)
            {
                _templateGrid.Rows.RemoveAt(index);
            }
            CommitTemplateGrid();
            MarkCurrentSchemeDirty();
            RebuildSchemeButtons();
            SetStatus(Localization.Strings.aCT() + indices.Count + Localization.Strings.aCt());
        }

        /// <summary>
        /// Flags the scheme in the grid's Tag and highlights the button whose Tag is that same
        /// object.
        /// </summary>
        private void MarkCurrentSchemeDirty()
        {
            SchemeItem scheme = _templateGrid.Tag as SchemeItem;
            if (scheme != null)
            {
                scheme.IsDirty = true;
            }
            Button button = _schemeButtonPanel.Controls.OfType<Button>().FirstOrDefault(new Func<Button, bool>(b => b.Tag == scheme));
            if (button != null)
            {
                button.BackColor = Color.FromArgb(255, 242, 204);
            }
        }

        /// <summary>
        /// Removes a group after confirmation. Its config files are renamed with zf() and a
        /// timestamp rather than deleted. The group leaves _groups even when renames or server
        /// calls fail, and those failures are listed in the status.
        /// </summary>
        private void DeleteGroup(ProductGroup group)
        {
            int templateCount = group.Schemes.Sum(new Func<SchemeItem, int>(s => s.Templates.Count));
            if (MessageBox.Show(this, Localization.Strings.aCU() + group.CategoryCode + Localization.Strings.aCn()
                    + group.ProductCode + Localization.Strings.CQ() + templateCount + Localization.Strings.aCu(),
                    Localization.Strings.aCV(),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            List<string> errors = new List<string>();
            foreach (SchemeItem scheme in group.Schemes)
            {
                string configPath = GetSchemeConfigPath(group, scheme.Name);
                try
                {
                    if (configPath != null && File.Exists(configPath))
                    {
                        // File.Move throws when the target name already exists. That error is
                        // recorded per scheme and the loop continues.
                        File.Move(configPath, configPath + Localization.Strings.zf() + DateTime.Now.ToString(Localization.Strings.Hs()));
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(scheme.Name + Localization.Strings.aCv() + ex.Message);
                }
            }
            _groups.Remove(group);

            bool canSync = _store != null && _store.CanUpload && _uid > 0;
            try
            {
                if (canSync && _serverLoaded)
                {
                    // With a loaded server list, the remaining groups' ServerRecords are saved as
                    // the whole list, leaving out the deleted group's records. Only records that
                    // came from the server are included.
                    List<WELNEREX> remaining = new List<WELNEREX>();
                    foreach (ProductGroup other in _groups)
                    {
                        foreach (SchemeItem scheme in other.Schemes)
                        {
                            if (scheme.ServerRecord != null)
                            {
                                remaining.Add(scheme.ServerRecord);
                            }
                        }
                    }
                    if (remaining.Count > 0)
                    {
                        string message;
                        int added;
                        int updated;
                        int removed;
                        if (!_store.SaveBlobServer(_uid, remaining, out message, out added, out updated, out removed))
                        {
                            errors.Add(Localization.Strings.aCW() + message);
                        }
                    }
                    else
                    {
                        // When no other group holds a server record, each scheme with a positive
                        // SchemeId is deleted one by one instead.
                        foreach (SchemeItem scheme in group.Schemes)
                        {
                            if (scheme.SchemeId <= 0)
                            {
                                continue;
                            }
                            string message;
                            if (!_store.DeleteServer(scheme.SchemeId, group.CategoryCode, group.ProductCode, scheme.Name, out message, _uid))
                            {
                                errors.Add(scheme.Name + Localization.Strings.de() + message);
                            }
                        }
                    }
                }
                else if (canSync)
                {
                    // Without a loaded list, only per-scheme deletes are possible, again limited
                    // to schemes with a server id.
                    foreach (SchemeItem scheme in group.Schemes)
                    {
                        if (scheme.SchemeId <= 0)
                        {
                            continue;
                        }
                        string message;
                        if (!_store.DeleteServer(scheme.SchemeId, group.CategoryCode, group.ProductCode, scheme.Name, out message, _uid))
                        {
                            errors.Add(scheme.Name + Localization.Strings.de() + message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(Localization.Strings.aCW() + ex.Message);
            }

            if (_currentGroup == group)
            {
                _detailPanel.Visible = false;
                _groupGrid.Visible = true;
                _currentGroup = null;
            }
            RefreshGroupGrid();
            SetStatus(errors.Count > 0 ? Localization.Strings.aCX() + string.Join(Localization.Strings.HW(), errors.ToArray())
                : Localization.Strings.aCw());
        }

        /// <summary>
        /// Empties the in-memory list and enters offline mode. Config files and server data are
        /// left as they are, so a refresh brings the groups back.
        /// </summary>
        private void ClearAll()
        {
            int count = _groups.Count;
            if (count == 0)
            {
                SetStatus(Localization.Strings.aCx());
                return;
            }
            if (MessageBox.Show(this,
                    Localization.Strings.aCY() + count + Localization.Strings.aCy(),
                    Localization.Strings.aCZ(), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            _groups.Clear();
            _currentGroup = null;
            _detailPanel.Visible = false;
            _groupGrid.Visible = true;
            EnterOfflineMode();
            SetStatus(Localization.Strings.aCz());
        }

        /// <summary>
        /// Rebuilds the shown scheme's templates from the grid, trimming cells and dropping rows
        /// with a blank file name. Upload, import, export, row deletion, a scheme switch and Back
        /// call it first because the template list lags behind cell edits.
        /// </summary>
        private void CommitTemplateGrid()
        {
            SchemeItem scheme = _templateGrid.Tag as SchemeItem;
            if (scheme == null)
            {
                return;
            }
            // The scheme's list is rebuilt from the grid alone. A row with a category and note but
            // a blank file name is dropped, and every kept cell is trimmed.
            scheme.Templates.Clear();
            foreach (DataGridViewRow row in _templateGrid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                string fileName = CellText(row, 0);
                string category = CellText(row, 1);
                string note = CellText(row, 2);
                if (fileName.Trim().Length == 0)
                {
                    continue;
                }
                scheme.Templates.Add(new TemplateItem
                {
                    FileName = fileName.Trim(),
                    Category = category.Trim(),
                    Note = note.Trim()
                });
            }
        }

        /// <summary>
        /// Reads a cell as text, giving the e() value for an empty cell.
        /// </summary>
        private static string CellText(DataGridViewRow row, int column)
        {
            object value = row.Cells[column].Value;
            if (value == null)
            {
                return Localization.Strings.e();
            }
            return value.ToString();
        }

        /// <summary>
        /// Saves edits. With a server it sends the full scheme list, writes config files for the
        /// dirty schemes and reloads ids. Without one it only writes the dirty schemes' config
        /// files. It then clears dirty flags according to the rule below and reports counts.
        /// </summary>
        private void UploadSchemes()
        {
            if (_demoMode)
            {
                SetStatus(Localization.Strings.acA());
                return;
            }
            if (_currentGroup != null)
            {
                CommitTemplateGrid();
            }
            // With nothing dirty it reports aca() and contacts neither the server nor the disk.
            if (!_groups.Any(new Func<ProductGroup, bool>(g => g.Schemes.Any(new Func<SchemeItem, bool>(s => s.IsDirty)))))
            {
                SetStatus(Localization.Strings.aca());
                return;
            }
            List<string> messages = new List<string>();
            int written = 0;
            int failures = 0;
            List<KeyValuePair<ProductGroup, SchemeItem>> dirty = new List<KeyValuePair<ProductGroup, SchemeItem>>();
            List<WELNEREX> all = new List<WELNEREX>();
            List<WELNEREX> changed = new List<WELNEREX>();
            // all holds a rebuilt record for each dirty scheme and the cached ServerRecord for
            // each clean one. A clean scheme without a server record, such as a local-only folder,
            // is not sent.
            foreach (ProductGroup group in _groups)
            {
                foreach (SchemeItem scheme in group.Schemes)
                {
                    if (scheme.IsDirty)
                    {
                        dirty.Add(new KeyValuePair<ProductGroup, SchemeItem>(group, scheme));
                    }
                    if (scheme.IsDirty)
                    {
                        WELNEREX built = BuildScheme(group, scheme);
                        all.Add(built);
                        changed.Add(built);
                    }
                    else if (scheme.ServerRecord != null)
                    {
                        WELNEREX record = scheme.ServerRecord;
                        // A cached record whose ProductName has surrounding spaces is trimmed, and
                        // its RawJson is reset to the e() value, only when trimming changed the
                        // name.
                        string cleaned = Clean(record.ProductName);
                        if (!string.Equals((record.ProductName ?? Localization.Strings.e()).Trim(), cleaned, StringComparison.Ordinal))
                        {
                            record.ProductName = cleaned;
                            record.RawJson = Localization.Strings.e();
                        }
                        all.Add(record);
                    }
                }
            }

            bool canSync = _store != null && _store.CanUpload && _uid > 0;
            if (canSync)
            {
                // Without a loaded list the full list cannot be built from server data, so the
                // save is refused and counted as a failure.
                if (!_serverLoaded)
                {
                    failures++;
                    messages.Add(Localization.Strings.acB());
                }
                else if (all.Count == 0)
                {
                    messages.Add(Localization.Strings.acb());
                }
                else
                {
                    try
                    {
                        string message;
                        int added;
                        int updated;
                        int removed;
                        if (_store.SaveBlobServer(_uid, all, out message, out added, out updated, out removed))
                        {
                            messages.Add(message);
                            // After a successful save, each dirty scheme's config file is
                            // rewritten. In this branch a missing path or a write error adds a
                            // message but no failure, so it does not keep schemes dirty.
                            foreach (KeyValuePair<ProductGroup, SchemeItem> pair in dirty)
                            {
                                try
                                {
                                    string configPath = GetSchemeConfigPath(pair.Key, pair.Value.Name);
                                    if (configPath == null)
                                    {
                                        messages.Add(pair.Key.ProductCode + Localization.Strings.CT() + pair.Value.Name + Localization.Strings.acC());
                                        continue;
                                    }
                                    WriteSchemeConfig(configPath, pair.Value.Templates);
                                    written++;
                                }
                                catch (Exception ex)
                                {
                                    messages.Add(pair.Key.ProductCode + Localization.Strings.CT() + pair.Value.Name + Localization.Strings.acc() + ex.Message + Localization.Strings.acD());
                                }
                            }
                            try
                            {
                                int total;
                                // Reloads the server list so ApplyServerSchemes can give new
                                // schemes the ids and versions the save produced.
                                List<WELNEREX> reloaded = _store.LoadBlobServer(_uid, out total, false);
                                _serverSchemeCount = reloaded.Count;
                                ApplyServerSchemes(reloaded);
                            }
                            catch
                            {
                                // The records are stale now: the schemes stay dirty and the next
                                // upload is refused until a reload.
                                _serverLoaded = false;
                            }
                        }
                        else
                        {
                            failures++;
                            messages.Add(Localization.Strings.aCW() + message);
                        }
                    }
                    catch (Exception ex)
                    {
                        failures++;
                        messages.Add(Localization.Strings.aCW() + ex.Message);
                    }
                }
            }

            else
            {
                // Without a server the edits are kept in the dirty schemes' config files.
                foreach (KeyValuePair<ProductGroup, SchemeItem> pair in dirty)
                {
                    string configPath = GetSchemeConfigPath(pair.Key, pair.Value.Name);
                    try { if (configPath != null) { WriteSchemeConfig(configPath, pair.Value.Templates); written++; } else { failures++; messages.Add(pair.Key.ProductCode + Localization.Strings.CT() + pair.Value.Name + Localization.Strings.acC()); } }
                    catch (Exception ex) { failures++; messages.Add(pair.Key.ProductCode + Localization.Strings.CT() + pair.Value.Name + Localization.Strings.acc() + ex.Message + Localization.Strings.acD()); }
                }
            }

            // Dirty flags are cleared when the files were written without a server, or when the
            // save succeeded with a loaded list and no failures. Any failure keeps every scheme
            // dirty so the next upload retries.
            if ((!canSync && failures == 0) || (_serverLoaded && all.Count > 0 && failures == 0))
            {
                foreach (ProductGroup group in _groups)
                {
                    foreach (SchemeItem scheme in group.Schemes)
                    {
                        scheme.IsDirty = false;
                    }
                }
            }

            RebuildSchemeButtons();
            if (_currentGroup != null)
            {
                _detailPanel.Visible = true;
            }

            // Any failure shows every message in a box and puts the first two into the status.
            // Otherwise the status reports the server count and files written, or only files
            // written when no server was used.
            string status;
            if (failures > 0)
            {
                string details = string.Join(Localization.Strings.MY(), messages.ToArray());
                try
                {
                    MessageBox.Show(this, details, Localization.Strings.acd(),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch
                {
                }
                status = Localization.Strings.acE() + string.Join(Localization.Strings.HW(), messages.Take(2).ToArray()) + Localization.Strings.ace();
            }
            else if (canSync && _serverLoaded)
            {
                status = Localization.Strings.acF() + _serverSchemeCount + Localization.Strings.acf() + written + Localization.Strings.acG();
            }
            else
            {
                status = Localization.Strings.acg() + written + Localization.Strings.acH();
            }
            // Scheme folders are created only after a fully successful run, and the counts of
            // created and failed folders are appended to the status.
            if (failures == 0)
            {
                int[] folders = EnsureSchemeFolders();
                if (folders[0] > 0)
                {
                    status += Localization.Strings.ach() + folders[0] + Localization.Strings.acI();
                }
                if (folders[1] > 0)
                {
                    status += Localization.Strings.CQ() + folders[1] + Localization.Strings.aci();
                }
            }
            SetStatus(status);
        }

        /// <summary>
        /// Creates a folder for each named scheme in each group that has a folder, returning
        /// {created, failed}. With scheme A's folder present and B's missing the result is {1, 0}.
        /// Groups without a folder are skipped and not counted.
        /// </summary>
        internal int[] EnsureSchemeFolders()
        {
            int created = 0;
            int failed = 0;
            foreach (ProductGroup group in _groups)
            {
                string folder = ResolveGroupFolder(group);
                if (folder.Length == 0)
                {
                    continue;
                }
                foreach (SchemeItem scheme in group.Schemes)
                {
                    string name = (scheme.Name ?? Localization.Strings.e()).Trim();
                    if (name.Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        string schemeFolder = Path.Combine(folder, name);
                        if (!Directory.Exists(schemeFolder))
                        {
                            Directory.CreateDirectory(schemeFolder);
                            created++;
                        }
                    }
                    catch
                    {
                        failed++;
                    }
                }
            }
            return new int[] { created, failed };
        }

        /// <summary>
        /// Attaches each reloaded record to every scheme whose group category and ProductCode match
        /// it, trimmed and ignoring case, and whose name equals the variant exactly. Schemes with
        /// no matching record keep their old id and record.
        /// </summary>
        private void ApplyServerSchemes(List<WELNEREX> schemes)
        {
            if (schemes == null)
            {
                return;
            }
            foreach (WELNEREX record in schemes)
            {
                foreach (ProductGroup group in _groups)
                {
                    foreach (SchemeItem scheme in group.Schemes)
                    {
                        if (string.Equals((group.CategoryCode ?? Localization.Strings.e()).Trim(), (record.ProductCategory ?? Localization.Strings.e()).Trim(), StringComparison.OrdinalIgnoreCase)
                            && string.Equals((group.ProductCode ?? Localization.Strings.e()).Trim(), (record.ProductName ?? Localization.Strings.e()).Trim(), StringComparison.OrdinalIgnoreCase)
                            && scheme.Name == record.Variant)
                        {
                            scheme.SchemeId = record.SchemeId;
                            scheme.ServerVersion = record.ServerVersion;
                            scheme.ServerRecord = record;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the record to upload for one scheme. The version is ServerVersion, or 1 when that
        /// is zero or less. The product name is the trimmed DisplayCategory, or ProductCode when
        /// that is blank. Templates get Order 1, 2, 3 and so on in list order and pass through
        /// Normalize.
        /// </summary>
        private WELNEREX BuildScheme(ProductGroup group, SchemeItem scheme)
        {
            WELNEREX record = new WELNEREX
            {
                SchemeId = scheme.SchemeId,
                Version = scheme.ServerVersion > 0 ? scheme.ServerVersion : 1,
                ProductCategory = group.CategoryCode,
                ProductName = string.IsNullOrEmpty(Clean(group.DisplayCategory)) ? Clean(group.ProductCode) : Clean(group.DisplayCategory),
                Variant = scheme.Name,
                Uid = _uid
            };
            int order = 1;
            foreach (TemplateItem item in scheme.Templates)
            {
                SchemeTemplate template = new SchemeTemplate
                {
                    TemplateFileName = item.FileName,
                    Tathnrs = item.Category ?? Localization.Strings.e(),
                    WbthNumbers = item.Note ?? Localization.Strings.e(),
                    Order = order++,
                    Enabled = true
                };
                template.Normalize();
                record.Templates.Add(template);
            }
            return record;
        }

        /// <summary>
        /// Reads rows from a file whose name ends in XO() through SpreadsheetIo, using only the
        /// first sheet. Any other file is read as comma-separated text in code page 936. The rows
        /// then go to ImportRows.
        /// </summary>
        private void ImportFromFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = Localization.Strings.acM();
                dialog.Filter = Localization.Strings.acm();
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                List<string[]> rows;
                if (dialog.FileName.EndsWith(Localization.Strings.XO(), StringComparison.OrdinalIgnoreCase))
                {
                    string error;
                    List<SpreadsheetIo.Sheet> sheets = SpreadsheetIo.Read(dialog.FileName, out error);
                    if (sheets == null || sheets.Count == 0)
                    {
                        SetStatus(Localization.Strings.acN() + (error ?? Localization.Strings.acn()));
                        return;
                    }
                    rows = sheets[0].Rows;
                }
                else
                {
                    rows = new List<string[]>();
                    string text;
                    try
                    {
                        text = File.ReadAllText(dialog.FileName, Encoding.GetEncoding(936));
                    }
                    catch (Exception ex)
                    {
                        SetStatus(Localization.Strings.acN() + ex.Message);
                        return;
                    }
                    string[] lines = text.Replace(Localization.Strings.CA(), Localization.Strings.Bt()).Split('\n');
                    foreach (string line in lines)
                    {
                        if (line.Trim().Length == 0)
                        {
                            continue;
                        }
                        string[] cells = line.Split(',');
                        // A line that starts with Kh() is rebuilt as an eight-cell row: five e()
                        // cells, then Kh() and the next two cells, which become the sixth, seventh
                        // and eighth cells.
                        if (cells[0].Trim() == Localization.Strings.Kh())
                        {
                            rows.Add(new string[] { Localization.Strings.e(), Localization.Strings.e(), Localization.Strings.e(), Localization.Strings.e(), Localization.Strings.e(), cells[0].Trim(), cells.Length > 1 ? cells[1].Trim() : Localization.Strings.e(), cells.Length > 2 ? cells[2].Trim() : Localization.Strings.e() });
                        }
                        else
                        {
                            rows.Add(cells);
                        }
                    }
                }
                ImportRows(rows);
            }
        }

        /// <summary>
        /// Turns imported rows into schemes. With a header found in the first five rows, each row
        /// names its own category, product, folder, variant and template. Without one, every row is
        /// a template for the scheme shown now. Matching schemes are replaced, new ones added, and
        /// all of them marked dirty.
        /// </summary>
        private void ImportRows(List<string[]> rows)
        {
            if (_currentGroup != null)
            {
                CommitTemplateGrid();
            }
            int imported = 0;
            int replaced = 0;
            int added = 0;
            int headerIndex = -1;
            Dictionary<string, int> columns = null;
            List<string> missing = new List<string>();
            // The header is the first of at most five rows that MapHeader accepts. Files whose
            // header sits lower are treated as header-less.
            for (int i = 0; i < Math.Min(rows.Count, 5); i++)
            {
                Dictionary<string, int> mapped = MapHeader(rows[i], missing);
                if (mapped != null)
                {
                    headerIndex = i;
                    columns = mapped;
                    break;
                }
            }
            if (columns != null)
            {
                // A header missing any of the seven ColumnHeaders stops the import before any row
                // is applied.
                if (missing.Count > 0)
                {
                    string text = Localization.Strings.acO() + string.Join(Localization.Strings.cG(), missing.ToArray()) + Localization.Strings.aco();
                    MessageBox.Show(this, text, Localization.Strings.XK(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetStatus(Localization.Strings.acP() + string.Join(Localization.Strings.cG(), missing.ToArray()));
                    return;
                }
                List<string> problems = ValidateRows(rows, headerIndex, columns);
                if (problems.Count > 0)
                {
                    // Only the first 12 problems are listed. With 20 problems the message adds
                    // YS(), 8 and Ys(), and the status shows the first problem.
                    List<string> shown = problems.Take(12).ToList();
                    MessageBox.Show(this, Localization.Strings.Yr() + string.Join(Localization.Strings.ls(), shown.ToArray())
                            + (problems.Count > shown.Count ? Localization.Strings.YS() + (problems.Count - shown.Count) + Localization.Strings.Ys() : Localization.Strings.e()) + Localization.Strings.YT(),
                        Localization.Strings.XK(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetStatus(problems[0]);
                    return;
                }
            }
            Dictionary<string, List<TemplateItem>> byKey = new Dictionary<string, List<TemplateItem>>();
            Dictionary<string, string[]> keyParts = new Dictionary<string, string[]>();
            for (int i = 0; i < rows.Count; i++)
            {
                string[] row = rows[i];
                if (row == null || row.Length == 0 || i == headerIndex)
                {
                    continue;
                }
                string product;
                string category;
                string folder;
                string variant;
                string fileName;
                string templateCategory;
                string note;
                if (columns != null)
                {
                    // Header-mapped rows shorter than four cells are skipped. Cell returns the e()
                    // value for any column beyond a longer row's end.
                    if (row.Length < 4)
                    {
                        continue;
                    }
                    product = Cell(row, columns[Localization.Strings.bo()]);
                    category = Cell(row, columns[Localization.Strings.qh()]);
                    folder = Cell(row, columns[Localization.Strings.acp()]);
                    variant = Cell(row, columns[Localization.Strings.aao()]);
                    fileName = Cell(row, columns[Localization.Strings.DL()]);
                    templateCategory = Cell(row, columns[Localization.Strings.bR()]);
                    note = Cell(row, columns[Localization.Strings.acQ()]);
                }
                else
                {
                    // Header-less rows apply to the open group and its shown scheme. With no
                    // scheme shown they are all skipped.
                    if (_currentGroup == null || _templateGrid.Tag == null)
                    {
                        continue;
                    }
                    fileName = Cell(row, 0);
                    templateCategory = Cell(row, 1);
                    note = Cell(row, 2);
                    product = _currentGroup.ProductCode;
                    category = _currentGroup.CategoryCode;
                    folder = _currentGroup.FolderPath;
                    variant = ((SchemeItem)_templateGrid.Tag).Name;
                    if (fileName == Localization.Strings.Kh())
                    {
                        continue;
                    }
                }
                if (product.Length == 0 || category.Length == 0 || variant.Length == 0 || fileName.Length == 0)
                {
                    continue;
                }
                imported++;
                // Rows sharing category, product and variant collect into one list in file order,
                // and the first row's folder is the one kept. For example, (C,P,A,f1), (C,P,A,f2)
                // and (C,P,B,f3) give scheme A with two templates and B with one, with imported at
                // 3.
                string key = category + Localization.Strings.eM() + product + Localization.Strings.eM() + variant;
                List<TemplateItem> items;
                if (!byKey.TryGetValue(key, out items))
                {
                    items = new List<TemplateItem>();
                    byKey[key] = items;
                    keyParts[key] = new string[] { category, product, folder, variant };
                }
                items.Add(new TemplateItem
                {
                    FileName = fileName,
                    Category = templateCategory,
                    Note = note
                });
            }

            // Demo mode is left before groups are applied, so imports land in the real groups
            // reloaded from server and disk.
            if (_demoMode && byKey.Count > 0)
            {
                LeaveDemoMode();
            }

            if (byKey.Count > 0)
            {
                LeaveOfflineMode();
            }
            foreach (KeyValuePair<string, List<TemplateItem>> entry in byKey)
            {
                string[] parts = keyParts[entry.Key];
                // A folder given in the file overrides the group's folder. Otherwise a group
                // without one gets root\category\product as an absolute path.
                ProductGroup group = GetOrAddGroup(parts[0], parts[1], parts[2], true);
                if (parts[2].Trim().Length > 0)
                {
                    group.FolderPath = parts[2].Trim();
                }
                if (group.FolderPath.Length == 0)
                {
                    group.FolderPath = CombineFolder(_templateRoot, group.CategoryCode, group.ProductCode);
                }
                SchemeItem scheme = group.Schemes.FirstOrDefault(new Func<SchemeItem, bool>(s => s.Name == parts[3]));
                if (scheme == null)
                {
                    scheme = new SchemeItem { Name = parts[3] };
                    group.Schemes.Add(scheme);
                    added++;
                }
                else
                {
                    replaced++;
                }
                // The imported list replaces the scheme's templates entirely; rows are not merged.
                // replaced and added count schemes, while imported counts rows.
                scheme.Templates = entry.Value;
                scheme.IsDirty = true;
                group.IsNew = true;
            }

            // Every group is rated again, not only the imported ones, and the open scheme is shown
            // again with its new templates.
            foreach (ProductGroup group in _groups)
            {
                CheckGroup(group);
            }
            RefreshGroupGrid();
            if (_currentGroup != null)
            {
                RebuildSchemeButtons();
                ShowScheme(_templateGrid.Tag as SchemeItem);
            }
            // _demoMode can still be true here only when nothing usable was imported, because any
            // usable row left demo mode above.
            SetStatus(_demoMode ? Localization.Strings.acs() : Localization.Strings.acq() + imported + Localization.Strings.acR() + replaced + Localization.Strings.acr() + added + Localization.Strings.acS());
        }

        /// <summary>
        /// Checks each non-blank data row. It requires cells, allows folder to be blank when the
        /// category contains IC(), rejects path characters in category, product and variant,
        /// requires file names ending in Ur() or US(), and reports duplicate category, product,
        /// variant and file combinations.
        /// </summary>
        private List<string> ValidateRows(List<string[]> rows, int headerIndex, Dictionary<string, int> columns)
        {
            List<string> problems = new List<string>();
            Dictionary<string, int> seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rows.Count; i++)
            {
                if (i == headerIndex)
                {
                    continue;
                }
                string[] row = rows[i];
                if (row == null || row.All(new Func<string, bool>(c => (c ?? Localization.Strings.e()).Trim().Length == 0)))
                {
                    continue;
                }
                // Line numbers count from 1 and include the header row, so the third row of the
                // file is reported as 3.
                int lineNumber = i + 1;
                string category = Cell(row, columns[Localization.Strings.qh()]);
                string product = Cell(row, columns[Localization.Strings.bo()]);
                string folder = Cell(row, columns[Localization.Strings.acp()]);
                string variant = Cell(row, columns[Localization.Strings.aao()]);
                string fileName = Cell(row, columns[Localization.Strings.DL()]);
                string templateCategory = columns[Localization.Strings.bR()] >= 0 ? Cell(row, columns[Localization.Strings.bR()]) : Localization.Strings.e();
                if (columns[Localization.Strings.acQ()] >= 0)
                {
                    Cell(row, columns[Localization.Strings.acQ()]);
                }
                bool folderOptional = category.IndexOf(Localization.Strings.IC(), StringComparison.Ordinal) >= 0;
                string[] required = new string[] { category, product, folder, variant, fileName, templateCategory };
                for (int c = 0; c < required.Length; c++)
                {
                    if (required[c].Length <= 0 && (c != 2 || !folderOptional))
                    {
                        // The column letter and header come from the fixed ColumnHeaders order at
                        // position c, not from where the column sits in the imported file.
                        problems.Add(Localization.Strings.vV() + lineNumber + Localization.Strings.yF() + TemplateWorkbookIo.ColLetter(c) + Localization.Strings.yf() + ColumnHeaders[c]
                            + Localization.Strings.yG());
                    }
                }
                string[][] named = new string[][]
                {
                    new string[] { Localization.Strings.Cb(), category },
                    new string[] { Localization.Strings.jw(), product },
                    new string[] { Localization.Strings.Jl(), variant }
                };
                foreach (string[] pair in named)
                {
                    if (pair[1].Length > 0 && pair[1].IndexOfAny(InvalidFileNameChars) >= 0)
                    {
                        problems.Add(Localization.Strings.vV() + lineNumber + Localization.Strings.yF() + pair[0] + Localization.Strings.yf() + pair[1] + Localization.Strings.acT());
                    }
                }
                if (fileName.Length > 0 && !fileName.EndsWith(Localization.Strings.Ur(), StringComparison.OrdinalIgnoreCase)
                    && !fileName.EndsWith(Localization.Strings.US(), StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add(Localization.Strings.vV() + lineNumber + Localization.Strings.act() + fileName + Localization.Strings.ao());
                }
                if (category.Length > 0 && product.Length > 0 && variant.Length > 0 && fileName.Length > 0)
                {
                    string key = category + Localization.Strings.eM() + product + Localization.Strings.eM() + variant + Localization.Strings.eM() + fileName;
                    int firstLine;
                    if (seen.TryGetValue(key, out firstLine))
                    {
                        problems.Add(Localization.Strings.vV() + lineNumber + Localization.Strings.wx() + firstLine + Localization.Strings.acU());
                    }
                    else
                    {
                        seen[key] = lineNumber;
                    }
                }
            }
            return problems;
        }

        /// <summary>
        /// Maps a candidate header row to column positions under fixed keys, with -1 for optional
        /// columns that are absent. It returns null unless the Cb() and Jl() titles are present and
        /// a product column can be found. missing receives every ColumnHeaders title that the row
        /// lacks.
        /// </summary>
        private static Dictionary<string, int> MapHeader(string[] row, List<string> missing)
        {
            if (missing != null)
            {
                missing.Clear();
            }
            if (row == null)
            {
                return null;
            }
            Dictionary<string, int> positions = new Dictionary<string, int>();
            for (int i = 0; i < row.Length; i++)
            {
                string title = (row[i] ?? Localization.Strings.e()).Trim();
                if (title.Length == 0)
                {
                    continue;
                }
                // A plain title keeps its first column. The acu()-prefixed title is overwritten
                // each time, so it ends up holding the last column with that title.
                if (!positions.ContainsKey(title))
                {
                    positions[title] = i;
                }
                positions[Localization.Strings.acu() + title] = i;
            }
            if (!positions.ContainsKey(Localization.Strings.Cb()) || !positions.ContainsKey(Localization.Strings.Jl()))
            {
                return null;
            }
            if (missing != null)
            {
                foreach (string header in ColumnHeaders)
                {
                    if (!positions.ContainsKey(header))
                    {
                        missing.Add(header);
                    }
                }
            }
            int productColumn;
            // The product column falls back to the Kh() column. The file column falls back to the
            // product column, so header Cb, Kh, Jl maps both product and file to column 1, with
            // jw(), aCM(), UR() and Ut() listed as missing.
            if (!positions.TryGetValue(Localization.Strings.jw(), out productColumn))
            {
                productColumn = positions.ContainsKey(Localization.Strings.Kh()) ? positions[Localization.Strings.Kh()] : -1;
            }
            int fileColumn;
            if (!positions.TryGetValue(Localization.Strings.acV(), out fileColumn))
            {
                fileColumn = productColumn;
            }
            if (productColumn < 0 || fileColumn < 0)
            {
                return null;
            }
            int folderColumn = positions.ContainsKey(Localization.Strings.aCM()) ? positions[Localization.Strings.aCM()] : -1;
            int categoryColumn = positions.ContainsKey(Localization.Strings.UR()) ? positions[Localization.Strings.UR()] : -1;
            int noteColumn = positions.ContainsKey(Localization.Strings.Ut()) ? positions[Localization.Strings.Ut()] : -1;
            return new Dictionary<string, int>
            {
                { Localization.Strings.qh(), positions[Localization.Strings.Cb()] },
                { Localization.Strings.bo(), productColumn },
                { Localization.Strings.DL(), fileColumn },
                { Localization.Strings.aao(), positions[Localization.Strings.Jl()] },
                { Localization.Strings.acp(), folderColumn },
                { Localization.Strings.bR(), categoryColumn },
                { Localization.Strings.acQ(), noteColumn }
            };
        }

        /// <summary>
        /// Returns the trimmed cell, with null cells and positions past the row's end giving the
        /// e() value.
        /// </summary>
        private static string Cell(string[] row, int index)
        {
            if (index >= row.Length)
            {
                return Localization.Strings.e();
            }
            return (row[index] ?? Localization.Strings.e()).Trim();
        }

        /// <summary>
        /// Builds the export sheet. With WELNEREXSemantic.PlcmCodeNames entries, each [category,
        /// key] pair exports its matching group's templates, or placeholder rows when no group
        /// matches. Only when no entry produced rows are all groups written instead.
        /// </summary>
        internal SpreadsheetIo.Sheet BuildExportSheet()
        {
            SpreadsheetIo.Sheet sheet = new SpreadsheetIo.Sheet(Localization.Strings.acv());
            sheet.Add(new string[]
            {
                Localization.Strings.Cb(),
                Localization.Strings.jw(),
                Localization.Strings.aCM(),
                Localization.Strings.Jl(),
                Localization.Strings.Kh(),
                Localization.Strings.UR(),
                Localization.Strings.Ut()
            });
            IList<string[]> codeNames = WELNEREXSemantic.PlcmCodeNames == null
                ? null : WELNEREXSemantic.PlcmCodeNames.Invoke();
            int exported = 0;
            if (codeNames != null && codeNames.Count > 0)
            {
                foreach (string[] entry in codeNames)
                {
                    if (entry == null || entry.Length < 2)
                    {
                        continue;
                    }
                    string category = (entry[0] ?? Localization.Strings.e()).Trim();
                    string lookupKey = (entry[1] ?? Localization.Strings.e()).Trim();
                    if (lookupKey.Length == 0)
                    {
                        continue;
                    }
                    // Groups are matched by DisplayCategory or ProductCode ignoring case; the
                    // entry's category is not compared. A group matched by two entries is written
                    // twice.
                    ProductGroup group = _groups.FirstOrDefault(new Func<ProductGroup, bool>(g
                        => string.Equals(g.DisplayCategory, lookupKey, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(g.ProductCode, lookupKey, StringComparison.OrdinalIgnoreCase)));
                    if (group != null && group.Schemes.Count > 0)
                    {
                        bool any = false;
                        foreach (SchemeItem scheme in group.Schemes)
                        {
                            foreach (TemplateItem item in scheme.Templates)
                            {
                                sheet.Add(new string[]
                                {
                                    group.CategoryCode,
                                    group.DisplayCategory,
                                    GetRelativeFolder(group),
                                    scheme.Name,
                                    item.FileName,
                                    item.Category ?? Localization.Strings.e(),
                                    item.Note ?? Localization.Strings.e()
                                });
                                any = true;
                            }
                        }
                        if (any)
                        {
                            exported++;
                            continue;
                        }
                    }
                    // An entry with no matching templates gets two default schemes with ten
                    // placeholder rows each, named 1 to 10 followed by Ur(): 20 rows per entry.
                    string folder = ToRelativePath(CombineFolder(_templateRoot, category, lookupKey));
                    string[] defaultSchemes = new string[]
                    {
                        Localization.Strings.qu(),
                        Localization.Strings.qV()
                    };
                    foreach (string schemeName in defaultSchemes)
                    {
                        for (int i = 1; i <= 10; i++)
                        {
                            sheet.Add(new string[]
                            {
                                category,
                                lookupKey,
                                folder,
                                schemeName,
                                i + Localization.Strings.Ur(),
                                Localization.Strings.Gz(),
                                Localization.Strings.e()
                            });
                        }
                    }
                    exported++;
                }
            }

            if (exported == 0)
            {
                foreach (ProductGroup group in _groups)
                {
                    foreach (SchemeItem scheme in group.Schemes)
                    {
                        foreach (TemplateItem item in scheme.Templates)
                        {
                            sheet.Add(new string[]
                            {
                                group.CategoryCode,
                                group.DisplayCategory,
                                GetRelativeFolder(group),
                                scheme.Name,
                                item.FileName,
                                item.Category ?? Localization.Strings.e(),
                                item.Note ?? Localization.Strings.e()
                            });
                        }
                    }
                }
            }

            return sheet;
        }

        /// <summary>
        /// Commits the open scheme, builds the export sheet and writes it. A sheet holding only its
        /// header row is treated as a blank starter, gets three sample rows and, for XO() files, a
        /// second guide sheet. Write errors go to the status.
        /// </summary>
        private void ExportToFile()
        {
            if (_currentGroup != null)
            {
                CommitTemplateGrid();
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Localization.Strings.acW();
                dialog.Filter = Localization.Strings.acw();
                dialog.FileName = Localization.Strings.abk();
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                SpreadsheetIo.Sheet sheet = BuildExportSheet();
                // Only the header row present means that no code-name entry exported anything and
                // no group had templates.
                bool isTemplate = sheet.Rows.Count <= 1;
                SpreadsheetIo.Sheet guide = new SpreadsheetIo.Sheet(Localization.Strings.xm());
                if (isTemplate)
                {
                    sheet.Add(new string[]
                    {
                        Localization.Strings.acX(),
                        Localization.Strings.Xs(),
                        Localization.Strings.acx(),
                        Localization.Strings.qu(),
                        Localization.Strings.acY(),
                        Localization.Strings.aCG(),
                        Localization.Strings.e()
                    });
                    sheet.Add(new string[]
                    {
                        Localization.Strings.acX(),
                        Localization.Strings.Xs(),
                        Localization.Strings.acx(),
                        Localization.Strings.qu(),
                        Localization.Strings.acy(),
                        Localization.Strings.aCG(),
                        Localization.Strings.acZ()
                    });
                    sheet.Add(new string[]
                    {
                        Localization.Strings.acX(),
                        Localization.Strings.Xs(),
                        Localization.Strings.acx(),
                        Localization.Strings.qV(),
                        Localization.Strings.acz(),
                        Localization.Strings.aCh(),
                        Localization.Strings.aCJ()
                    });
                    guide.Add(new string[]
                    {
                        Localization.Strings.xO(),
                        Localization.Strings.xo(),
                        Localization.Strings.xP(),
                        Localization.Strings.xm(),
                        Localization.Strings.xp(),
                        Localization.Strings.xQ()
                    });
                    guide.Add(new string[]
                    {
                        Localization.Strings.aDA(),
                        Localization.Strings.Cb(),
                        Localization.Strings.xP(),
                        Localization.Strings.aDa(),
                        Localization.Strings.xT(),
                        Localization.Strings.aCe()
                    });
                    guide.Add(new string[]
                    {
                        Localization.Strings.cy(),
                        Localization.Strings.jw(),
                        Localization.Strings.xP(),
                        Localization.Strings.aDB(),
                        Localization.Strings.aDb(),
                        Localization.Strings.aDC()
                    });
                    guide.Add(new string[]
                    {
                        Localization.Strings.aDc(),
                        Localization.Strings.aCM(),
                        Localization.Strings.xP(),
                        Localization.Strings.aDD(),
                        Localization.Strings.aDd(),
                        Localization.Strings.acx()
                    });
                    guide.Add(new string[]
                    {
                        Localization.Strings.aDE(),
                        Localization.Strings.Jl(),
                        Localization.Strings.xP(),
                        Localization.Strings.aDe(),
                        Localization.Strings.aDF(),
                        Localization.Strings.qu()
                    });
                    guide.Add(new string[]
                    {
                        Localization.Strings.aDf(),
                        Localization.Strings.Kh(),
                        Localization.Strings.xP(),
                        Localization.Strings.aDG(),
                        Localization.Strings.aDg(),
                        Localization.Strings.aDH()
                    });
                    guide.Add(new string[]
                    {
                        Localization.Strings.aDh(),
                        Localization.Strings.UR(),
                        Localization.Strings.xP(),
                        Localization.Strings.aDI(),
                        Localization.Strings.aDi(),
                        Localization.Strings.aCh()
                    });
                    guide.Add(new string[]
                    {
                        Localization.Strings.aDJ(),
                        Localization.Strings.Ut(),
                        Localization.Strings.aDj(),
                        Localization.Strings.aDK(),
                        Localization.Strings.aDk(),
                        Localization.Strings.aCI()
                    });
                    guide.Add(new string[]
                    {
                        Localization.Strings.e(),
                        Localization.Strings.xR(),
                        Localization.Strings.e(),
                        Localization.Strings.aDL(),
                        Localization.Strings.xS(),
                        Localization.Strings.e()
                    });
                }
                try
                {
                    if (dialog.FileName.EndsWith(Localization.Strings.XO(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (isTemplate)
                        {
                            SpreadsheetIo.Write(dialog.FileName, new List<SpreadsheetIo.Sheet> { sheet, guide });
                        }
                        else
                        {
                            SpreadsheetIo.Write(dialog.FileName, sheet);
                        }
                    }
                    else
                    {
                        // Other extensions are written as CSV of the main sheet only, so the guide
                        // sheet is not written in that case.
                        SpreadsheetIo.WriteCsv(dialog.FileName, sheet.Rows, true);
                    }
                    SetStatus(isTemplate ? Localization.Strings.aDM()
                        : Localization.Strings.aDl() + dialog.FileName);
                }
                catch (Exception ex)
                {
                    SetStatus(Localization.Strings.aDm() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Master list of groups, in insertion order. Server records come first, then import
        /// additions. Grids, filters, upload and export all read from it.
        /// </summary>
        private readonly List<ProductGroup> _groups = new List<ProductGroup>();
        private System.Windows.Forms.DataGridView _groupGrid;
        private System.Windows.Forms.DataGridView _templateGrid;
        private System.Windows.Forms.Label _rootLabel;
        private System.Windows.Forms.Label _cloudLabel;
        private System.Windows.Forms.Label _groupTitleLabel;
        private System.Windows.Forms.Label _statusLabel;
        private System.Windows.Forms.Panel _detailPanel;
        private System.Windows.Forms.FlowLayoutPanel _schemeButtonPanel;
        private System.Windows.Forms.Button _importButton;
        private System.Windows.Forms.Button _exportButton;
        private System.Windows.Forms.Button _uploadButton;
        private System.Windows.Forms.Button _refreshButton;
        private System.Windows.Forms.Button _deleteRowsButton;
        private System.Windows.Forms.Button _clearButton;
        private System.Windows.Forms.Button _demoButton;
        private System.Windows.Forms.ComboBox _filterFieldCombo;
        private System.Windows.Forms.TextBox _filterTextBox;
        private System.Windows.Forms.Label _filterSummaryLabel;

        /// <summary>
        /// The seven column titles in fixed order. They are used as the export header, the filter
        /// field choices, the headers an import requires, and the names in validation messages.
        /// </summary>
        private static readonly string[] ColumnHeaders = new string[]
        {
            Localization.Strings.Cb(),
            Localization.Strings.jw(),
            Localization.Strings.aCM(),
            Localization.Strings.Jl(),
            Localization.Strings.Kh(),
            Localization.Strings.UR(),
            Localization.Strings.Ut()
        };

        /// <summary>
        /// Nine path characters rejected in imported category, product and variant names, since
        /// those names become folder names.
        /// </summary>
        internal static readonly char[] InvalidFileNameChars = new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// Active filters as (header, text) pairs, applied together. Adding the same header twice
        /// requires both texts to match.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> _filters
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

        /// <summary>
        /// Groups currently shown in _groupGrid, index for index with its rows. It is rebuilt by
        /// RefreshGroupGrid only.
        /// </summary>
        private readonly System.Collections.Generic.List<ProductGroup> _visibleGroups
            = new System.Collections.Generic.List<ProductGroup>();

        private void OnShown(object sender, System.EventArgs e)
        {
            ReloadGroups();
        }

        private void OnDeleteRowsClick(object sender, System.EventArgs e)
        {
            DeleteSelectedRows();
        }

        private void OnBackClick(object sender, System.EventArgs e)
        {
            // Commits before leaving, so edits stay in the scheme for a later upload or export.
            CommitTemplateGrid();
            _detailPanel.Visible = false;
            _groupGrid.Visible = true;
            _currentGroup = null;
        }

        private void OnTemplateGridCellValueChanged(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {
            // Ignores changes made while grids are filled, and changes made when no group is open.
            if (!_loading && _currentGroup != null)
            {
                MarkCurrentSchemeDirty();
            }
        }

        /// <summary>
        /// In demo mode a click leaves it and reloads the real groups. Otherwise the real groups
        /// are loaded and then replaced by the demo set.
        /// </summary>
        private void OnDemoClick(object sender, System.EventArgs e)
        {
            if (_demoMode)
            {
                LeaveDemoMode();
                return;
            }
            ReloadGroups();
            LoadDemoGroups();
            // LoadDemoGroups changes only _groups, so the grid is refreshed here.
            RefreshGroupGrid();
            SetStatus(Localization.Strings.aCa());
        }

        private void OnImportClick(object sender, System.EventArgs e)
        {
            ImportFromFile();
        }

        private void OnExportClick(object sender, System.EventArgs e)
        {
            ExportToFile();
        }

        private void OnUploadClick(object sender, System.EventArgs e)
        {
            UploadSchemes();
        }

        private void OnRefreshClick(object sender, System.EventArgs e)
        {
            ReloadGroups();
        }

        private void OnClearClick(object sender, System.EventArgs e)
        {
            ClearAll();
        }

        private void OnAddFilterClick(object sender, System.EventArgs e)
        {
            // Blank filter text is rejected with a status message. The key is the header text
            // selected in the combo.
            string text = (_filterTextBox.Text ?? Localization.Strings.e()).Trim();
            if (text.Length == 0)
            {
                SetStatus(Localization.Strings.aDN());
                return;
            }
            _filters.Add(new KeyValuePair<string, string>((string)_filterFieldCombo.SelectedItem, text));
            UpdateFilterSummary();
            RefreshGroupGrid();
        }

        private void OnClearFiltersClick(object sender, System.EventArgs e)
        {
            _filters.Clear();
            UpdateFilterSummary();
            RefreshGroupGrid();
        }

        /// <summary>
        /// One template row. The three fields are what the config file stores and the grid shows,
        /// in that order.
        /// </summary>
        private class TemplateItem
        {
            public string FileName = Localization.Strings.e();
            public string Category = Localization.Strings.e();
            public string Note = Localization.Strings.e();
        }

        /// <summary>
        /// SchemeId greater than zero marks a scheme known to the server; LoadServer and
        /// DeleteServer are used only then. ServerRecord is the last record loaded for it. IsDirty
        /// is set by edits and imports and cleared by successful syncs or uploads.
        /// </summary>
        private class SchemeItem
        {
            public long SchemeId;
            public int ServerVersion;
            public bool IsDirty;
            public WELNEREX ServerRecord;
            public string Name = Localization.Strings.e();
            public List<TemplateItem> Templates = new List<TemplateItem>();
        }

        /// <summary>
        /// CategoryCode plus DisplayCategory is the lookup key used by FindGroup. ProductCode is
        /// the name used for folders and shown in brackets when it differs. FolderPath may be
        /// relative or absolute. IsReady and ReadinessState come from CheckGroup.
        /// </summary>
        private class ProductGroup
        {
            public bool IsNew;
            public bool IsReady;
            public string CategoryCode = Localization.Strings.e();
            public string ProductCode = Localization.Strings.e();
            public string DisplayCategory = Localization.Strings.e();
            public string FolderPath = Localization.Strings.e();
            public List<SchemeItem> Schemes = new List<SchemeItem>();
            public string ReadinessState = Localization.Strings.e();
        }
    }
}
