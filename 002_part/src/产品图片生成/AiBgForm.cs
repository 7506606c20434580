/*
 * Builds a window for sending one page image from each product pattern folder to a remote AI job
 * and saving the returned image back into that folder. RefreshPatterns scans the configured root
 * into allPatterns, and ApplyFilter narrows that list into visiblePatterns and the check list;
 * selecting a row fills the page buttons and preview. StartGeneration checks the targets and asks
 * for confirmation, then starts worker threads that take indexes from a shared GenerationJob under
 * its lock, plus one monitor thread that restores the buttons when the job ends. Each worker
 * scales, uploads, submits and waits for a job, downloads the result, then calls SaveResult and
 * writes a marker file that flags the folder as done. Background threads reach controls only
 * through SetStatus and RunOnUi.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace 产品图片生成 {
    /// <summary>
    /// Every field below is touched on the UI thread, except the ones named in their own comments,
    /// which worker threads also read or write.
    /// </summary>
    public class AiBgForm : Form {
        private Button refreshButton;
        private Button runSingleButton;
        private Button runAllButton;
        private Button selectAllButton;
        private Button invertButton;
        private CheckBox redoDoneCheckBox;
        private ComboBox categoryCombo;
        private ComboBox statusCombo;
        private DateTimePicker dateFromPicker;
        private DateTimePicker dateToPicker;
        private ListView patternList;
        private FlowLayoutPanel pageButtonPanel;
        private PictureBox previewBox;
        private PictureBox resultBox;
        private ComboBox saveModeCombo;
        private ProgressBar progressBar;
        private Label statusLabel;
        private Label previewLabel;
        private Label pagesLabel;
        private Label resultLabel;
        private Label infoLabel;
        private ListView historyList;
        private const string MarkerFileName = "AI换背景标记.txt";
        private Panel leftPanel;
        private Panel centerPanel;
        private Panel rightPanel;
        private NumericUpDown delayUpDown;
        private NumericUpDown threadsUpDown;
        /// <summary>
        /// Shared with worker and monitor threads without a lock, which is why they are volatile.
        /// running makes a second StartGeneration call act as a stop request instead of starting
        /// again. stopRequested tells workers not to take another index.
        /// </summary>
        private volatile bool running;
        private volatile bool stopRequested;
        /// <summary>
        /// Set while code checks or rebuilds list rows itself, so the ItemChecked handler leaves
        /// checkedNames alone during those bulk changes.
        /// </summary>
        private bool suppressCheckEvents;
        /// <summary>
        /// Page shown in the preview. RunWorker reads it live in single mode, so changing pages
        /// while a job runs changes which page later steps use.
        /// </summary>
        private int currentPageIndex;
        /// <summary>
        /// Result of the most recent single-pattern run. A worker sets these under the job lock,
        /// and they are cleared again once SaveResult succeeds, so UpdateInfo only uses them
        /// between download and save.
        /// </summary>
        private byte[] lastResultBytes;
        private PatternFolder lastResultPattern;
        private int lastResultPageIndex;
        /// <summary>
        /// The marker file sits directly inside the pattern folder. RefreshPatterns and the toggle
        /// menu decide a folder's done state only by whether this file exists.
        /// </summary>
        private static string MarkerPath(string i) { return Path.Combine(i, Localization.Strings.A()); }
        /// <summary>
        /// Writes a UTF-8 text file with the pattern name, the current time, the save mode and the
        /// points value. Any IO error is swallowed, so a missing marker never turns a saved result
        /// into a failure.
        /// </summary>
        private static void WriteMarker(string i, string j, string k, double l) {
            try {
                StringBuilder m = new StringBuilder();
                m.AppendLine(Localization.Strings.a());
                m.AppendLine(Localization.Strings.B() + j);
                m.AppendLine(Localization.Strings.b() + DateTime.Now.ToString(Localization.Strings.C()));
                m.AppendLine(Localization.Strings.c() + k);
                // A negative points value, as the manual toggle passes with -1, writes the
                // placeholder string instead of a number.
                m.AppendLine(Localization.Strings.D() + (l >= 0 ? l.ToString(Localization.Strings.E()) : Localization.Strings.d()));
                File.WriteAllText(MarkerPath(i), m.ToString(), Encoding.UTF8);
            } catch { }
        }
        private double lastPointsCharged = -1;
        /// <summary>
        /// Measured charge per pattern Name, filled by workers only when a balance drop was
        /// detected. UpdateInfo reads it for the last result pattern.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, double> pointsByPattern = new System.Collections.Generic.Dictionary<string, double>();
        /// <summary>
        /// Held around the balance read, job submit and second balance read, so two workers never
        /// submit between each other's balance reads and each difference belongs to one job.
        /// </summary>
        private readonly object pointsLock = new object();
        /// <summary>
        /// allPatterns is the full scan result. visiblePatterns is the part that passed the current
        /// filters, in list order.
        /// </summary>
        private readonly System.Collections.Generic.List<PatternFolder> allPatterns = new System.Collections.Generic.List<PatternFolder>();
        private readonly System.Collections.Generic.List<PatternFolder> visiblePatterns = new System.Collections.Generic.List<PatternFolder>();
        /// <summary>
        /// Check state kept by pattern Name rather than by list row, so checks survive ApplyFilter
        /// rebuilding the rows. Folders that share a leaf name share one entry.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> checkedNames = new System.Collections.Generic.HashSet<string>();
        private string rootFolder = Localization.Strings.e();
        private string secondaryPath = Localization.Strings.e();
        /// <summary>
        /// Config must load before RefreshPatterns, because the scan reads rootFolder; BuildUi must
        /// run before the scan, because it writes to statusLabel and the list.
        /// </summary>
        public AiBgForm() { this.LoadConfig(); this.BuildUi(); RefreshPatterns(); }
        /// <summary>
        /// Reads two keys from the named config, trimming whitespace. A missing key falls back to
        /// Strings.e(). Any exception is logged and resets both fields to that same value.
        /// </summary>
        private void LoadConfig() {
            try {
                WELNEREXConfig i = new WELNEREXConfig(Localization.Strings.F());
                rootFolder = (i.get(Localization.Strings.f()) ?? Localization.Strings.e()).Trim();
                secondaryPath = (i.get(Localization.Strings.G()) ?? Localization.Strings.e()).Trim();
            } catch (Exception ex) {
                try { AppGuard.Log(Localization.Strings.g(), ex); } catch { }
                rootFolder = Localization.Strings.e(); secondaryPath = Localization.Strings.e();
            }
        }
        private static Label MakeLabel(string i, int j, int k, int l) { return new Label { Text = i, Left = j, Top = k, Width = l, Height = 20, AutoSize = false }; }
        private static Button MakeButton(string i, int j, int k, int l, int m, Color n, Color o) { return new Button { Text = i, Left = j, Top = k, Width = l, Height = m, BackColor = n, ForeColor = o, FlatStyle = FlatStyle.Flat }; }
        private void BuildUi() {
            this.Text = Localization.Strings.H(); StartPosition = FormStartPosition.CenterScreen;
            // With no primary screen a 1366x768 work area is assumed. The client size is the
            // smaller of 1180x810 and the work area minus 60, then raised by the 1000x680 minimum
            // size; for example a 1280x720 area gives 1180x660, lifted to 680 high.
            var wa = Screen.PrimaryScreen != null ? Screen.PrimaryScreen.WorkingArea : new Rectangle(0, 0, 1366, 768);
            int w = Math.Min(1180, wa.Width - 60), hh = Math.Min(810, wa.Height - 60);
            ClientSize = new Size(w, hh); MinimumSize = new Size(1000, 680);
            BackColor = Color.White; Font = new Font(Localization.Strings.h(), 9f);
            // Bottom bars are added before the grid. Docked controls are laid out in reverse
            // z-order, so the grid is brought to front below to take only the space the bars
            // leave.
            Panel barB = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.FromArgb(250, 250, 251) };
            this.Controls.Add(barB);
            // The single-run button passes false and the batch button passes true to
            // StartGeneration. While a run is active, the batch button becomes the stop control.
            runSingleButton = MakeButton(Localization.Strings.I(), 12, 10, 100, 30, Color.FromArgb(0, 120, 212), Color.White); runSingleButton.Click += (s, e) => StartGeneration(false); barB.Controls.Add(runSingleButton);
            runAllButton = MakeButton(Localization.Strings.i(), 120, 10, 100, 30, Color.FromArgb(240, 242, 245), Color.FromArgb(30, 30, 30)); runAllButton.Click += (s, e) => StartGeneration(true); barB.Controls.Add(runAllButton);
            barB.Controls.Add(MakeLabel(Localization.Strings.J(), 230, 14, 64));
            // Delay in seconds that each worker sleeps after finishing an item. Zero skips the
            // sleep.
            delayUpDown = new NumericUpDown { Left = 296, Top = 10, Width = 44, Minimum = 0, Maximum = 120, Value = 1 }; barB.Controls.Add(delayUpDown);
            barB.Controls.Add(MakeLabel(Localization.Strings.j(), 344, 14, 18));
            barB.Controls.Add(MakeLabel(Localization.Strings.K(), 370, 14, 36));
            // Upper bound on worker threads. StartGeneration never starts more threads than there
            // are targets.
            threadsUpDown = new NumericUpDown { Left = 408, Top = 10, Width = 40, Minimum = 1, Maximum = 6, Value = 2 }; barB.Controls.Add(threadsUpDown);
            progressBar = new ProgressBar { Left = w - 200, Top = 14, Width = 188, Height = 18, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            barB.Controls.Add(progressBar);
            statusLabel = new Label { Left = 460, Top = 16, Width = w - 668, Height = 20, AutoSize = false, ForeColor = Color.FromArgb(100, 100, 100), AutoEllipsis = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            barB.Controls.Add(statusLabel);
            Panel barK = new Panel { Dock = DockStyle.Bottom, Height = 38, BackColor = Color.FromArgb(247, 248, 250) };
            this.Controls.Add(barK);
            var fl = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = false, Padding = new Padding(10, 4, 10, 0), BackColor = Color.FromArgb(247, 248, 250) };
            barK.Controls.Add(fl);
            redoDoneCheckBox = new CheckBox { Text = Localization.Strings.k(), AutoSize = true, Margin = new Padding(4, 6, 16, 0) }; fl.Controls.Add(redoDoneCheckBox);
            var kname = MakeLabel(Localization.Strings.L(), 0, 0, 56); kname.AutoSize = true; kname.Margin = new Padding(0, 6, 4, 0); fl.Controls.Add(kname);
            saveModeCombo = new ComboBox { Width = 188, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 0, 0) };
            saveModeCombo.Items.AddRange(new object[] { Localization.Strings.l(), Localization.Strings.M() }); saveModeCombo.SelectedIndex = 0; fl.Controls.Add(saveModeCombo);
            var grid = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.FromArgb(235, 237, 240), Padding = new Padding(6)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 41));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Brought to front so that, as the last docked control, it fills the area between the
            // window top and the two bottom bars.
            this.Controls.Add(grid); grid.BringToFront();
            leftPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(6) }; grid.Controls.Add(leftPanel, 0, 0);
            refreshButton = MakeButton(Localization.Strings.m(), 6, 6, 92, 28, Color.FromArgb(0, 120, 212), Color.White); refreshButton.Click += (s, e) => RefreshPatterns(); leftPanel.Controls.Add(refreshButton);
            selectAllButton = MakeButton(Localization.Strings.N(), 104, 6, 52, 28, Color.White, Color.FromArgb(30, 30, 30)); selectAllButton.Click += (s, e) => SetAllChecked(true); leftPanel.Controls.Add(selectAllButton);
            invertButton = MakeButton(Localization.Strings.n(), 162, 6, 52, 28, Color.White, Color.FromArgb(30, 30, 30)); invertButton.Click += (s, e) => InvertChecked(); leftPanel.Controls.Add(invertButton);
            var flK = new FlowLayoutPanel { Left = 6, Top = 38, Height = 30, Width = 280, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.White, Padding = new Padding(0), Margin = new Padding(0) };
            var flT = new FlowLayoutPanel { Left = 6, Top = 70, Height = 30, Width = 280, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.White, Padding = new Padding(0), Margin = new Padding(0) };
            leftPanel.Controls.Add(flK); leftPanel.Controls.Add(flT);
            // Keeps both filter rows as wide as the panel and sizes each date picker to half of
            // what remains after the labels, clamped to 104..150. For example a 312-wide panel
            // gives cw 300 and (300-78)/2 = 111 per picker.
            leftPanel.Resize += (s, e) => { int cw = Math.Max(160, leftPanel.ClientSize.Width - 12); flK.Width = cw; flT.Width = cw; int half = Math.Max(104, Math.Min(150, (cw - 30 - 16 - 8 - 24) / 2)); dateFromPicker.Width = half; dateToPicker.Width = half; };
            var slbl = MakeLabel(Localization.Strings.O(), 0, 0, 30); slbl.AutoSize = true; slbl.Margin = new Padding(0, 6, 4, 0); flK.Controls.Add(slbl);
            dateFromPicker = new DateTimePicker { Width = 112, Format = DateTimePickerFormat.Custom, CustomFormat = Localization.Strings.o(), Value = DateTime.Today, Margin = new Padding(0, 2, 6, 0) };
            dateFromPicker.ValueChanged += (s, e) => this.ApplyFilter(); flK.Controls.Add(dateFromPicker);
            var elbl = MakeLabel(Localization.Strings.P(), 0, 0, 16); elbl.AutoSize = true; elbl.Margin = new Padding(0, 6, 4, 0); flK.Controls.Add(elbl);
            dateToPicker = new DateTimePicker { Width = 112, Format = DateTimePickerFormat.Custom, CustomFormat = Localization.Strings.o(), Value = DateTime.Today, Margin = new Padding(0, 2, 6, 0) };
            dateToPicker.ValueChanged += (s, e) => this.ApplyFilter(); flK.Controls.Add(dateToPicker);
            var plbl = MakeLabel(Localization.Strings.p(), 0, 0, 30); plbl.AutoSize = true; plbl.Margin = new Padding(0, 6, 4, 0); flT.Controls.Add(plbl);
            categoryCombo = new ComboBox { Width = 104, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 8, 0) }; flT.Controls.Add(categoryCombo);
            var flbl = MakeLabel(Localization.Strings.Q(), 0, 0, 30); flbl.AutoSize = true; flbl.Margin = new Padding(0, 6, 4, 0); flT.Controls.Add(flbl);
            statusCombo = new ComboBox { Width = 88, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 0, 0) };
            statusCombo.Items.AddRange(new object[] { Localization.Strings.q(), Localization.Strings.R(), Localization.Strings.r() }); statusCombo.SelectedIndex = 0; flT.Controls.Add(statusCombo);
            // Checkboxes mark batch targets, while the single selected row drives the preview and
            // single runs. Each row's Tag holds its PatternFolder.
            patternList = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, MultiSelect = false, Columns = { new ColumnHeader { Text = Localization.Strings.S(), Width = 176 }, new ColumnHeader { Text = Localization.Strings.Q(), Width = 56 }, new ColumnHeader { Text = Localization.Strings.s(), Width = 48 } } };
            // Below 120 pixels the columns are left as they are. From 268 pixels up, the spare
            // width goes 60% to the name, 20% to status and the rest to points; for example cw 368
            // gives 210, 84 and 74. Between those, status and points are fixed at 50 and 44 and
            // the name gets the remainder, at least 70.
            patternList.Resize += (s, e) => { try { int cw = patternList.ClientSize.Width - 2; if (cw < 120) return; const int K = 150, G = 64, T = 54; int kw, gw, tw; if (cw >= K + G + T) { int extra = cw - (K + G + T); kw = K + (int)(extra * 0.6); gw = G + (int)(extra * 0.2); tw = cw - kw - gw; } else { gw = 50; tw = 44; kw = Math.Max(70, cw - gw - tw); } if (patternList.Columns[0].Width != kw) patternList.Columns[0].Width = kw; if (patternList.Columns[1].Width != gw) patternList.Columns[1].Width = gw; if (patternList.Columns[2].Width != tw) patternList.Columns[2].Width = tw; } catch { } };
            // Mirrors user check changes into checkedNames by pattern Name; ignored while
            // suppressCheckEvents is set.
            patternList.ItemChecked += (s, e) => { if (!suppressCheckEvents && e.Item != null) { PatternFolder bg = e.Item.Tag as PatternFolder; if (bg != null) { if (e.Item.Checked) checkedNames.Add(bg.Name); else checkedNames.Remove(bg.Name); } } };
            patternList.SelectedIndexChanged += (s, e) => ShowSelectedPattern();
            // The context menu item flips the marker file of the selected pattern by hand.
            var cm = new ContextMenuStrip(); var tog = new ToolStripMenuItem(Localization.Strings.T()); tog.Click += new System.EventHandler(this.OnToggleResultClick); cm.Items.Add(tog); patternList.ContextMenuStrip = cm;
            // The 100-pixel top padding leaves room for the button row at 6 and the two filter
            // rows at 38 and 70, which sit on leftPanel above the list.
            Panel listP = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 100, 0, 0) }; listP.Controls.Add(patternList); leftPanel.Controls.Add(listP);
            centerPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White }; grid.Controls.Add(centerPanel, 1, 0);
            pagesLabel = new Label { Left = 6, Top = 6, Width = 400, Height = 22, Text = Localization.Strings.t(), ForeColor = Color.FromArgb(80, 80, 80) }; centerPanel.Controls.Add(pagesLabel);
            pageButtonPanel = new FlowLayoutPanel { Left = 6, Top = 30, Width = 460, Height = 112, AutoScroll = true, WrapContents = true, Padding = new Padding(2), BackColor = Color.FromArgb(247, 248, 250) }; centerPanel.Controls.Add(pageButtonPanel);
            previewLabel = new Label { Left = 6, Top = 148, Width = 400, Height = 22, Text = Localization.Strings.U(), ForeColor = Color.FromArgb(80, 80, 80) }; centerPanel.Controls.Add(previewLabel);
            previewBox = new PictureBox { Left = 6, Top = 172, Width = 460, Height = 400, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(250, 250, 251) }; centerPanel.Controls.Add(previewBox);
            // Called once right away so the first layout doesn't wait for a resize event.
            centerPanel.Resize += (s, e) => this.LayoutCenterPanel(); this.LayoutCenterPanel();
            rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White }; grid.Controls.Add(rightPanel, 2, 0);
            resultLabel = new Label { Left = 6, Top = 6, Width = 300, Height = 20, Text = Localization.Strings.u(), ForeColor = Color.FromArgb(80, 80, 80) }; rightPanel.Controls.Add(resultLabel);
            resultBox = new PictureBox { Left = 6, Top = 30, Width = 300, Height = 300, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(250, 250, 251) }; rightPanel.Controls.Add(resultBox);
            infoLabel = new Label { Left = 6, Top = 334, Width = 300, Height = 22, Text = Localization.Strings.e(), ForeColor = Color.FromArgb(90, 90, 90) }; rightPanel.Controls.Add(infoLabel);
            // Read-only view of recent history rows; LoadHistory fills it and LayoutRightPanel
            // sizes its four columns.
            historyList = new ListView { Left = 6, Top = 382, Width = 300, Height = 180, View = View.Details, FullRowSelect = true, MultiSelect = false, BackColor = Color.White, GridLines = false, Columns = { new ColumnHeader { Text = Localization.Strings.V(), Width = 116 }, new ColumnHeader { Text = Localization.Strings.Q(), Width = 52 }, new ColumnHeader { Text = Localization.Strings.v(), Width = 48 }, new ColumnHeader { Text = Localization.Strings.L(), Width = 80 } } };
            rightPanel.Controls.Add(historyList);
            rightPanel.Resize += (s, e) => { this.LayoutRightPanel(); };
            this.LayoutRightPanel(); UpdateInfo();
            this.LoadHistory();
        }
        /// <summary>
        /// If the marker exists it is deleted and the pattern becomes not done; otherwise a marker
        /// is written with -1 points and the pattern becomes done. ApplyFilter then redraws, so
        /// under a status filter the row can disappear.
        /// </summary>
        private void OnToggleResultClick(object sender, EventArgs e) {
            PatternFolder bg = patternList.SelectedItems.Count > 0 ? patternList.SelectedItems[0].Tag as PatternFolder : null;
            if (bg == null) { SetStatus(Localization.Strings.agL()); return; }
            try {
                if (File.Exists(MarkerPath(bg.FullPath))) {
                    File.Delete(MarkerPath(bg.FullPath));
                    bg.IsDone = false;
                    SetStatus(bg.Name + Localization.Strings.agl());
                } else {
                    WriteMarker(bg.FullPath, bg.Name, Localization.Strings.agM(), -1);
                    bg.IsDone = true;
                    SetStatus(bg.Name + Localization.Strings.agm());
                }
                ApplyFilter();
            } catch (Exception ex) { SetStatus(Localization.Strings.agN() + ex.Message); }
        }
        /// <summary>
        /// Lays out the right column top to bottom: label, result image, info line, history list.
        /// It returns early until the controls exist, because the resize handler can fire during
        /// BuildUi.
        /// </summary>
        private void LayoutRightPanel() {
            if (rightPanel == null || resultBox == null || infoLabel == null) return;
            int w = Math.Max(160, rightPanel.ClientSize.Width - 12);
            int h = Math.Max(300, rightPanel.ClientSize.Height - 12);
            resultLabel.Width = w;
            resultBox.Left = 6; resultBox.Top = 30; resultBox.Width = w;
            // The image gets what is left after the label, the info line, margins and 140 pixels
            // kept for history, with at least 100. For example h 600 with a 22-high info line
            // gives 600-30-4-22-4-140 = 400.
            int imgH = h - 30 - 4 - infoLabel.Height - 4 - 140;
            if (imgH < 100) imgH = 100;
            FitResultHeight(imgH);
            int tailY = resultBox.Top + resultBox.Height + 4;
            // The info line follows the image but never goes lower than h-22-146 for a 22-high
            // label, so the history list keeps its room.
            infoLabel.Left = 6; infoLabel.Top = Math.Min(tailY, h - infoLabel.Height - 146);
            infoLabel.Width = w;
            if (historyList != null) {
                historyList.Left = 6; historyList.Top = infoLabel.Bottom + 2; historyList.Width = w;
                int rest = h - historyList.Top - 2;
                historyList.Height = Math.Max(80, rest);
                // The name column takes 40% of the width (at least 260 assumed) and the last
                // column takes what is left after the two fixed columns, at least 60. For example
                // cw 300 gives 120, 52, 48 and 80.
                if (historyList.Columns.Count == 4) {
                    int cw = Math.Max(260, historyList.ClientSize.Width - 2);
                    historyList.Columns[0].Width = (int)(cw * 0.40);
                    historyList.Columns[1].Width = 52;
                    historyList.Columns[2].Width = 48;
                    historyList.Columns[3].Width = Math.Max(60, cw - historyList.Columns[0].Width - 100);
                }
            }
        }
        /// <summary>
        /// Shows at most the first 50 rows in the order AIHistory.All returns them, skipping null
        /// rows. Any error leaves the list as filled so far, and EndUpdate runs in finally so
        /// painting always resumes.
        /// </summary>
        private void LoadHistory() {
            if (historyList == null) return;
            try {
                historyList.BeginUpdate();
                historyList.Items.Clear();
                System.Collections.Generic.List<AIHistoryRow> rows = AIHistory.All();
                int max = Math.Min(50, rows.Count);
                for (int i = 0; i < max; i++) {
                    AIHistoryRow r = rows[i];
                    if (r == null) continue;
                    string name = r.PatternNo ?? Localization.Strings.d();
                    ListViewItem it = new ListViewItem(name);
                    it.SubItems.Add(r.StatusText);
                    // Zero or negative points and an empty save mode show the placeholder string.
                    it.SubItems.Add(r.Points > 0 ? r.Points.ToString(Localization.Strings.E()) : Localization.Strings.d());
                    it.SubItems.Add(string.IsNullOrEmpty(r.SaveMode) ? Localization.Strings.d() : r.SaveMode);
                    historyList.Items.Add(it);
                }
            } catch {
            } finally {
                try { historyList.EndUpdate(); } catch { }
            }
        }
        /// <summary>
        /// With no image the box is capped at 300. With an image, the height follows the aspect
        /// ratio at the current width, clamped to 100..y; for example a 300-wide box and a
        /// 1000x1500 image give 450, cut to 400 when y is 400.
        /// </summary>
        private void FitResultHeight(int y) {
            y = Math.Max(100, y);
            if (resultBox.Image == null) { resultBox.Height = Math.Min(300, y); return; }
            int hh = (int)((double)Math.Max(100, resultBox.Width) * resultBox.Image.Height / Math.Max(1, resultBox.Image.Width));
            resultBox.Height = Math.Min(Math.Max(100, hh), y);
        }
        /// <summary>
        /// Shows the pattern name, the current project price and the charge measured for the last
        /// result. The last result pattern wins over the list selection, and the measured charge
        /// shows only for that pattern.
        /// </summary>
        private void UpdateInfo() {
            if (infoLabel == null) return;
            PatternFolder bg = this.lastResultPattern ?? this.SelectedPattern();
            string name = bg != null ? bg.Name : Localization.Strings.d();
            double points = 0;
            try { points = AiProjects.Get(Localization.Strings.W()).Points; } catch { }
            // A missing, failing or non-positive price is shown as 1, the same default
            // StartGeneration uses.
            if (points <= 0) points = 1;
            string rem = Localization.Strings.w();
            double p;
            if (lastResultPattern != null && pointsByPattern.TryGetValue(lastResultPattern.Name, out p) && p >= 0) rem = p.ToString(Localization.Strings.X());
            infoLabel.Text = Localization.Strings.B() + name + Localization.Strings.x() + points.ToString(Localization.Strings.X()) + Localization.Strings.Y() + rem;
        }
        /// <summary>
        /// Returns the points held by the main form's session, or -1 when there is no main form, no
        /// session, or any error. Callers treat negative values as unknown.
        /// </summary>
        private double GetBalance() {
            try {
                Form1 f = this.FindMainForm();
                if (f == null || f.Session == null) return -1;
                return f.Session.Points;
            } catch { return -1; }
        }
        /// <summary>
        /// Asks the main form to reload points from the server synchronously, passing 5000 as the
        /// timeout argument. Errors are ignored, so GetBalance then returns the previous value.
        /// </summary>
        private void RefreshBalance() { try { Form1 f = this.FindMainForm(); if (f != null) f.RefreshPointsFromServerSync(5000); } catch { } }
        /// <summary>
        /// Sizes the page button block for the current page count, then gives the preview the rest
        /// of the height.
        /// </summary>
        private void LayoutCenterPanel() {
            if (centerPanel == null || previewBox == null || pageButtonPanel == null) return;
            int w = Math.Max(200, centerPanel.ClientSize.Width - 12);
            int h = Math.Max(300, centerPanel.ClientSize.Height - 12);
            // Each page button takes about 40 pixels including margins, so a 460-wide panel fits
            // (460-8)/40 = 11 per row, and 25 pages need 3 rows.
            int perRow = Math.Max(1, (w - 8) / 40); // approx width per thumb button
            int rows = (Math.Max(1, pageButtonPanel.Controls.Count) + perRow - 1) / perRow;
            // Block height is rows*34+10, but at most the larger of 300 and half the panel; 3 rows
            // give 112, and scrolling covers anything taller.
            int thumbBlockH = Math.Min(Math.Max(300, h / 2), rows * 34 + 10);
            pagesLabel.Width = w;
            pageButtonPanel.Left = 6; pageButtonPanel.Top = 30; pageButtonPanel.Width = w; pageButtonPanel.Height = thumbBlockH;
            previewLabel.Width = w; previewLabel.Top = 30 + thumbBlockH + 4; previewLabel.Height = 20;
            previewBox.Left = 6; previewBox.Top = previewLabel.Top + 22; previewBox.Width = w; previewBox.Height = Math.Max(120, h - 6 - previewBox.Top);
            FitPreviewHeight();
        }
        /// <summary>
        /// Shrinks the preview to the image's aspect ratio at the current width, clamped between
        /// 100 and the space left below its top edge. Does nothing when no image is loaded.
        /// </summary>
        private void FitPreviewHeight() {
            if (previewBox == null || centerPanel == null || previewBox.Image == null) return;
            int w = Math.Max(100, previewBox.Width);
            int maxH = Math.Max(100, centerPanel.ClientSize.Height - 12 - 6 - previewBox.Top);
            double ratio = (double)w * previewBox.Image.Height / Math.Max(1, previewBox.Image.Width);
            int hh = (int)ratio;
            if (hh < 100) hh = 100;
            if (hh > maxH) hh = maxH;
            previewBox.Height = hh;
        }
        /// <summary>
        /// Changes every row with events suppressed, then rebuilds checkedNames from
        /// visiblePatterns only, so checks held for patterns hidden by the filter are cleared too.
        /// </summary>
        private void SetAllChecked(bool i) { suppressCheckEvents = true; foreach (ListViewItem it in patternList.Items) it.Checked = i; suppressCheckEvents = false; checkedNames.Clear(); if (i) foreach (PatternFolder bg in visiblePatterns) checkedNames.Add(bg.Name); }
        /// <summary>
        /// Flips every visible row, then rebuilds checkedNames from the rows now checked; patterns
        /// hidden by the filter lose their checks.
        /// </summary>
        private void InvertChecked() { suppressCheckEvents = true; foreach (ListViewItem it in patternList.Items) it.Checked = !it.Checked; suppressCheckEvents = false; checkedNames.Clear(); foreach (ListViewItem it in patternList.Items) { PatternFolder bg = it.Tag as PatternFolder; if (bg != null && it.Checked) checkedNames.Add(bg.Name); } }
        /// <summary>
        /// Rebuilds allPatterns from disk, then refreshes categories and the list. If the root is
        /// missing or the scan throws, the message goes to the status label and the method returns
        /// before FillCategories and ApplyFilter.
        /// </summary>
        private void RefreshPatterns() {
            allPatterns.Clear(); visiblePatterns.Clear();
            try {
                if (!Directory.Exists(rootFolder)) { statusLabel.Text = Localization.Strings.y() + rootFolder; return; }
                foreach (string brandDir in Directory.GetDirectories(rootFolder)) {
                    string brand = Path.GetFileName(brandDir);
                    // Only first-level folders whose names match regex Z are scanned. That folder
                    // name becomes ParentFolder, which the date filter later parses.
                    if (!Regex.IsMatch(brand, Localization.Strings.Z()))
                        continue;
                    // Any folder at any depth under the first-level folder whose name matches the
                    // search pattern z is a candidate pattern.
                    foreach (string folder in Directory.GetDirectories(brandDir, Localization.Strings.z(), SearchOption.AllDirectories)) {
                        System.Collections.Generic.List<string> files = new System.Collections.Generic.List<string>();
                        // Page files are the ones whose name contains Strings.aA(), ignoring case.
                        // Folders with no such file are skipped.
                        foreach (string f in Directory.GetFiles(folder)) if (Path.GetFileName(f).IndexOf(Localization.Strings.aA(), StringComparison.OrdinalIgnoreCase) >= 0) files.Add(f);
                        if (files.Count == 0) continue;
                        files.Sort(delegate (string a, string b) { return ComparePageFiles(a, b); });
                        // Path below the first-level folder, with leading separators trimmed.
                        string rel = folder.Substring(brandDir.Length).TrimStart('\\', '/');
                        // Category is the first segment of that relative path; for a candidate
                        // directly under the first-level folder this is the folder's own name.
                        // Done state comes only from the marker file.
                        PatternFolder m = new PatternFolder(); m.Name = Path.GetFileName(folder); m.DisplayName = Path.GetFileName(folder); m.FullPath = folder; m.ParentFolder = brand; m.RelativePath = rel; m.Category = rel.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length > 0 ? rel.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)[0] : Localization.Strings.e(); m.PagePaths = files; m.IsDone = File.Exists(MarkerPath(folder));
                        allPatterns.Add(m);
                    }
                }
            } catch (Exception ex) { statusLabel.Text = Localization.Strings.aa() + ex.Message; return; }
            FillCategories();
            ApplyFilter();
        }
        /// <summary>
        /// Orders page files by the number captured in group 1 of regex aB, so pages 2 and 10 sort
        /// as 2, 10. Names with no match get int.MaxValue and sort after numbered ones. Equal
        /// numbers fall back to an ordinal name compare.
        /// </summary>
        private static int ComparePageFiles(string a, string b) {
            int x = int.MaxValue, y = int.MaxValue;
            Match ma = Regex.Match(Path.GetFileName(a), Localization.Strings.aB()), mb = Regex.Match(Path.GetFileName(b), Localization.Strings.aB());
            // If the regex matches but the digits don't fit an int, TryParse sets the number to 0,
            // so that file sorts first.
            if (ma.Success) int.TryParse(ma.Groups[1].Value, out x);
            if (mb.Success) int.TryParse(mb.Groups[1].Value, out y);
            if (x != y) return x.CompareTo(y);
            return string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b));
        }
        /// <summary>
        /// Fills the category box with the "all" entry plus each distinct category in sorted order.
        /// The previous choice is kept if it still exists; otherwise index 0 is selected.
        /// </summary>
        private void FillCategories() {
            try {
                object o = categoryCombo.SelectedItem;
                categoryCombo.Items.Clear(); categoryCombo.Items.Add(Localization.Strings.ab());
                System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
                foreach (PatternFolder m in allPatterns) if (!list.Contains(m.Category)) list.Add(m.Category);
                list.Sort();
                foreach (string s in list) categoryCombo.Items.Add(s);
                categoryCombo.SelectedIndex = o != null && categoryCombo.Items.Contains(o) ? categoryCombo.Items.IndexOf(o) : 0;
            } catch { }
        }
        /// <summary>
        /// Rebuilds visiblePatterns and the list rows from allPatterns using category, status and
        /// date range. Checked state comes from checkedNames, so a re-shown pattern keeps its
        /// check.
        /// </summary>
        private void ApplyFilter() {
            if (patternList == null || categoryCombo == null || statusCombo == null) return;
            visiblePatterns.Clear();
            string bf = categoryCombo.SelectedIndex > 0 ? categoryCombo.SelectedItem.ToString() : Localization.Strings.e();
            string st = statusCombo.SelectedIndex > 0 ? statusCombo.SelectedItem.ToString() : Localization.Strings.e();
            bool hasRange = false;
            DateTime dF = DateTime.MinValue, dT = DateTime.MaxValue;
            // hasRange is true whenever both pickers exist, so after BuildUi the date filter
            // always applies. Both pickers start at today.
            try { hasRange = dateFromPicker != null && dateToPicker != null; if (hasRange) { dF = dateFromPicker.Value.Date; dT = dateToPicker.Value.Date; } } catch { }
            foreach (PatternFolder m in allPatterns) {
                if (!string.IsNullOrEmpty(bf) && m.Category != bf) continue;
                bool did = m.IsDone;
                // Status index 0 means no filter. The label shown for done rows keeps only done
                // patterns, and the other label keeps only pending ones.
                if (!string.IsNullOrEmpty(st)) { if (st == Localization.Strings.r() && !did) continue; if (st == Localization.Strings.R() && did) continue; }
                // The first-level folder name must parse exactly with format aC and fall inside
                // the range, both ends included. Folders whose names don't parse are hidden
                // whenever the range applies.
                if (hasRange) { DateTime dt; if (!DateTime.TryParseExact(m.ParentFolder, Localization.Strings.aC(), null, System.Globalization.DateTimeStyles.None, out dt) || dt < dF || dt > dT) continue; }
                visiblePatterns.Add(m);
            }
            // Suppression stays on while rows are cleared and re-added with their Checked values,
            // so those changes don't edit checkedNames.
            suppressCheckEvents = true;
            patternList.BeginUpdate();
            patternList.Items.Clear();
            foreach (PatternFolder m in visiblePatterns) {
                ListViewItem it = new ListViewItem(new string[] { m.DisplayName, m.IsDone ? Localization.Strings.r() : Localization.Strings.R(), m.Points > 0 ? m.Points.ToString(Localization.Strings.E()) : Localization.Strings.d() });
                it.Tag = m; it.Checked = checkedNames.Contains(m.Name);
                patternList.Items.Add(it);
            }
            patternList.EndUpdate();
            suppressCheckEvents = false;
        }
        private PatternFolder SelectedPattern() { if (patternList.SelectedItems.Count > 0) return patternList.SelectedItems[0].Tag as PatternFolder; return null; }
        /// <summary>
        /// Resets to page 0 and creates one numbered button per page, with the first highlighted.
        /// With no selection it clears the preview and updates the info line only.
        /// </summary>
        private void ShowSelectedPattern() {
            PatternFolder bg = SelectedPattern(); currentPageIndex = 0; pageButtonPanel.Controls.Clear();
            if (bg == null) { previewBox.Image = null; previewLabel.Text = Localization.Strings.U(); UpdateInfo(); return; }
            for (int i = 0; i < bg.PagePaths.Count; i++) {
                int idx = i; var b = new Button { Text = (i + 1).ToString(), Width = 34, Height = 28, BackColor = i == 0 ? Color.FromArgb(0, 120, 212) : Color.White, ForeColor = i == 0 ? Color.White : Color.FromArgb(30, 30, 30), FlatStyle = FlatStyle.Flat }; b.Click += (s, e) => SelectPage(idx); pageButtonPanel.Controls.Add(b);
            }
            // The layout runs after the buttons exist, so the block height matches the new page
            // count.
            LayoutCenterPanel(); ShowPage(0); UpdateInfo();
        }
        /// <summary>
        /// Ignores out-of-range indexes and indexes from a pattern that is no longer selected, then
        /// moves the highlight and loads that page.
        /// </summary>
        private void SelectPage(int idx) {
            PatternFolder bg = SelectedPattern(); if (bg == null || idx < 0 || idx >= bg.PagePaths.Count) return; currentPageIndex = idx;
            for (int i = 0; i < pageButtonPanel.Controls.Count; i++) { Button b = pageButtonPanel.Controls[i] as Button; if (b == null) continue; b.BackColor = i == idx ? Color.FromArgb(0, 120, 212) : Color.White; b.ForeColor = i == idx ? Color.White : Color.FromArgb(30, 30, 30); }
            ShowPage(idx);
        }
        /// <summary>
        /// Loads the page through a stream and keeps a Bitmap copy, so the stream closes right
        /// after decoding and the file isn't kept open. The old image is disposed only after the
        /// new one is set; any load error leaves the preview empty.
        /// </summary>
        private void ShowPage(int idx) {
            PatternFolder bg = SelectedPattern(); if (bg == null || idx >= bg.PagePaths.Count) { previewBox.Image = null; return; }
            string p = bg.PagePaths[idx]; previewLabel.Text = Localization.Strings.ac() + (idx + 1) + Localization.Strings.aD() + bg.PagePaths.Count + Localization.Strings.ad();
            try { Image old = previewBox.Image; using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read)) using (Image img = Image.FromStream(fs)) previewBox.Image = new Bitmap(img); if (old != null) old.Dispose(); FitPreviewHeight(); } catch { previewBox.Image = null; }
        }
        /// <summary>
        /// Returns null when the file opens and decodes as an image, otherwise an error message
        /// with the exception text. StartGeneration uses it to stop before anything is charged.
        /// </summary>
        private string CheckImage(string p) {
            try { using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read)) using (Image im = Image.FromStream(fs)) { return null; } }
            catch (Exception ex) { return Localization.Strings.aE() + ex.Message; }
        }
        /// <summary>
        /// sel true runs every checked row; false runs the selected row only. Targets that are done
        /// are skipped unless the redo box is checked. Nothing starts until a login, at least one
        /// target, readable pages and the user's confirmation are all present.
        /// </summary>
        private void StartGeneration(bool sel) {
            // During a run only the batch button requests a stop; the single-run button is
            // disabled then, so other calls just return.
            if (this.running) {
                if (sel) { stopRequested = true; SetStatus(Localization.Strings.ae()); }
                return;
            }
            if (ApiSession.Uid <= 0) { SetStatus(Localization.Strings.aF()); return; }
            var targets = new System.Collections.Generic.List<PatternFolder>();
            if (sel) {
                foreach (ListViewItem it in patternList.Items) if (it.Checked) { PatternFolder bg = it.Tag as PatternFolder; if (bg != null) { if (bg.IsDone && !redoDoneCheckBox.Checked) continue; targets.Add(bg); } }
                if (targets.Count == 0) { SetStatus(Localization.Strings.af()); return; }
            } else {
                PatternFolder bg = SelectedPattern(); if (bg == null) { SetStatus(Localization.Strings.aG()); return; }
                if (bg.IsDone && !redoDoneCheckBox.Checked) { SetStatus(bg.Name + Localization.Strings.ag()); return; }
                targets.Add(bg);
            }
            // Batch runs use page 0 of each target and single runs use the current page, falling
            // back to 0 when that page doesn't exist, the same rule RunWorker applies. The first
            // unreadable page stops the whole start.
            foreach (PatternFolder bg in targets) { int ii = sel ? 0 : currentPageIndex; if (ii >= bg.PagePaths.Count) ii = 0; string ep = this.CheckImage(bg.PagePaths[ii]); if (ep != null) { SetStatus(Localization.Strings.aH() + bg.Name + Localization.Strings.ah() + ep); return; } }
            string prompt = Localization.Strings.e();
            string mode = saveModeCombo == null || saveModeCombo.SelectedIndex == 0 ? Localization.Strings.l() : Localization.Strings.M();
            var pinfo = AiProjects.Get(Localization.Strings.W()); double pts = pinfo.Points > 0 ? pinfo.Points : 1; long pid = pinfo.ProjectId;
            int thr = (int)threadsUpDown.Value;
            // The confirmation shows the count, unit price, total and thread count; for example 4
            // targets at price 2 show a total of 8 and min(threads, 4) threads.
            string confirm = Localization.Strings.aI() + targets.Count + Localization.Strings.ai() + pts.ToString(Localization.Strings.X()) + Localization.Strings.aJ() + (targets.Count * pts).ToString(Localization.Strings.X()) + Localization.Strings.aj() + Math.Max(1, Math.Min(thr, targets.Count)) + Localization.Strings.aK() + (sel ? Localization.Strings.ak() : Localization.Strings.e());
            // Cancel is the default button, so pressing Enter does not start a paid run.
            if (MessageBox.Show(this, confirm, Localization.Strings.aL(), MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) { SetStatus(Localization.Strings.al()); return; }
            SetStatus(Localization.Strings.aM());
            // UI flags are set here on the UI thread before any worker exists; the monitor thread
            // resets them through RunOnUi when the job ends.
            this.running = true; this.stopRequested = false; runSingleButton.Enabled = false; runAllButton.Text = Localization.Strings.am();
            this.RunOnUi(delegate { progressBar.Value = 0; progressBar.Maximum = targets.Count; });
            GenerationJob job = new GenerationJob { Patterns = targets, runAll = sel, prompt = prompt, projectId = pid, pointsCost = pts, saveMode = mode, total = targets.Count };
            int nThreads = Math.Max(1, Math.Min(thr, job.total));
            Form1 held = this.FindMainForm();
            // The balance is refreshed once before workers start, so the first worker's balance
            // read is current.
            if (held != null) { try { held.RefreshPointsFromServerSync(5000); } catch { } }
            // All workers share one job object and take indexes from it, so each target is
            // processed by exactly one thread.
            for (int ti = 0; ti < nThreads; ti++) { new Thread(new ThreadStart(delegate { this.RunWorker(job); })) { IsBackground = true }.Start(); }
            // Monitor loop: polls every 500 ms until all targets are counted, a stop has been
            // requested and every claimed item has finished, or the count hasn't changed for more
            // than 600000 ms of polling. Then it restores the buttons and reports done and failed
            // counts.
            new Thread(delegate () {
                int lastDone = -1, stallMs = 0;
                while (true) {
                    // On a stop, nextIndex is moved to total under the lock so no worker can take
                    // another item.
                    int done; bool halted; lock (job.lockObject) { done = job.doneCount + job.failCount; halted = stopRequested && done >= job.nextIndex; if (halted) job.nextIndex = job.total; }
                    if (done >= job.total || halted) break;
                    if (done != lastDone) { lastDone = done; stallMs = 0; }
                    Thread.Sleep(500); stallMs += 500;
                    // The wait counter restarts whenever the finished count changes, so only a
                    // stall ends the loop; workers still running are not interrupted.
                    if (stallMs > 600000) break;
                }
                this.RunOnUi(delegate () { this.running = false; runSingleButton.Enabled = true; runAllButton.Text = Localization.Strings.i(); SetStatus(Localization.Strings.agr() + job.doneCount + Localization.Strings.agS() + job.failCount + Localization.Strings.ags()); });
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Worker loop: takes the next index under the job lock, runs the full upload, job,
        /// download and save sequence for it, counts success or failure, then sleeps the configured
        /// delay. It returns when stopped or when no index remains; any escaping exception ends the
        /// thread silently.
        /// </summary>
        private void RunWorker(GenerationJob job) {
            try { while (true) {
                int i;
                // Stop and exhaustion are checked under the same lock that hands out indexes, so
                // an item is either claimed and fully processed or not claimed at all.
                lock (job.lockObject) { if (stopRequested || job.nextIndex >= job.total) return; i = job.nextIndex++; }
                PatternFolder bg = job.Patterns[i];
                // In single mode the page index is read from the form at this moment, not the
                // value checked in StartGeneration.
                int ii = job.runAll ? 0 : currentPageIndex; if (ii >= bg.PagePaths.Count) ii = 0;
                long hid = 0;
                try {
                    this.SetStatus(Localization.Strings.hp() + (i+1) + Localization.Strings.CT() + job.total + Localization.Strings.pI() + bg.Name + Localization.Strings.agn());
                    string up, upErr;
                    // The page is scaled to a temp file using the project's image setting; a null
                    // path carries the reason in upErr.
                    up = AiTitlePipeline.ScaleToTemp(bg.PagePaths[ii], AiProjects.Get(Localization.Strings.W()).Img, out upErr);
                    if (up == null) throw new Exception(upErr ?? Localization.Strings.agO());
                    this.SetStatus(Localization.Strings.hp() + (i+1) + Localization.Strings.CT() + job.total + Localization.Strings.pI() + bg.Name + Localization.Strings.ago());
                    string imageUrl, upStatus;
                    try {
                        imageUrl = AiTitlePipeline.UploadImage(up, ApiSession.Uid, (int)AiProjects.Get(Localization.Strings.W()).ProjectId, out upStatus);
                    } finally {
                        // The scaled temp file is deleted whether or not the upload succeeds.
                        if (up != null) { try { File.Delete(up); } catch { } }
                    }
                    if (string.IsNullOrEmpty(imageUrl)) throw new Exception(Localization.Strings.cp());
                    // A history row is opened before submitting; if that fails, hid stays 0 and
                    // all later history calls are skipped.
                    try { AIHistory.BeginTask(ApiSession.Uid, Localization.Strings.bb(), job.prompt, null, bg.Name, Localization.Strings.e(), out hid); } catch { }
                    double pPost = -1, pPre = -1, pPostDeduct = -1;
                    long jobId;
                    // The charge is measured as the drop in balance across the submit. For example
                    // 120.0 before and 115.5 after gives pPost 4.5, rounded to one decimal. An
                    // unknown balance or no drop leaves pPost at -1.
                    lock (pointsLock) {
                        this.RefreshBalance();
                        double pNow = this.GetBalance(); pPre = pNow;
                        jobId = AiJobClient.SubmitThenRun(ApiSession.Uid, Localization.Strings.bb(), job.prompt, imageUrl, Localization.Strings.e(), job.projectId);
                        try { if (hid > 0) AIHistory.AttachJobId(hid, jobId); } catch { }
                        this.RefreshBalance(); double pAfter = this.GetBalance(); pPostDeduct = pAfter;
                        if (pNow >= 0 && pAfter >= 0 && pAfter < pNow) pPost = Math.Round(pNow - pAfter, 1);
                    }
                    // Blocks this worker until the remote job finishes; the callback reports phase
                    // and elapsed time to the status bar.
                    var jobResult = AiJobClient.WaitJob(ApiSession.Uid, jobId, null, delegate(int phase, long elapsed, int pct) {
                        this.SetStatus(Localization.Strings.hp() + (i+1) + Localization.Strings.CT() + job.total + Localization.Strings.pI() + bg.Name + Localization.Strings.agT() + phase + Localization.Strings.agt() + elapsed + Localization.Strings.ao());
                    });
                    string content = AiTitlePipeline.ExtractContent(jobResult);
                    Match mu = Regex.Match(content ?? Localization.Strings.e(), Localization.Strings.rh(), RegexOptions.IgnoreCase);
                    if (!mu.Success) throw new Exception(Localization.Strings.agP());
                    // The first match of regex rh in the job content is used as the download
                    // address, with trailing ASCII and full-width punctuation trimmed.
                    byte[] pixels = AIHistory.DownloadImage(mu.Value.TrimEnd('.', ',', ';', '。', '，'), 15000, 8388608);
                    // Rejects results shorter than 12 bytes or without a known image header, so
                    // text or error pages are never saved as pages.
                    if (pixels == null || pixels.Length < 12 || !IsImageData(pixels)) throw new Exception(Localization.Strings.agp());
                    double chargedPts = job.pointsCost;
                    // The current project price overrides the job's price when positive; it is
                    // what bg.Points and the marker record.
                    try { AiProjects.Proj pp = AiProjects.Get(Localization.Strings.W()); if (pp.Points > 0) chargedPts = pp.Points; } catch { }
                    if (hid > 0) {
                        // History records the measured charge when there is one, otherwise the
                        // listed price.
                        double d = pPost >= 0 ? pPost : chargedPts;
                        try { AIHistory.FinishOkImage(hid, pixels, content, d); } catch { }
                        try { AIHistory.SetBalance(hid, pPre, pPostDeduct); } catch { }
                        try { AIHistory.SetSaveMode(hid, job.saveMode); } catch { }
                    }
                    string ext = AIHistory.ExtOfImage(pixels);
                    string tmp = Path.Combine(Path.GetTempPath(), Localization.Strings.agQ() + Guid.NewGuid().ToString(Localization.Strings.@as()) + Localization.Strings.Bl() + ext);
                    File.WriteAllBytes(tmp, pixels);
                    // Stored under the job lock rather than pointsLock; UpdateInfo on the UI
                    // thread reads the dictionary without a lock.
                    if (pPost >= 0) lock (job.lockObject) { pointsByPattern[bg.Name] = pPost; }
                    // Batch mode counts an item done only after SaveResult succeeds. Single mode
                    // counts it done as soon as the image arrives, so a failed save there adds to
                    // neither count.
                    if (job.runAll) {
                        string er;
                        // The save mode is read from the combo box at save time, while the marker
                        // and history use the mode captured when the job started.
                        bool ok = SaveResult(bg, ii, tmp, pixels, saveModeCombo == null || saveModeCombo.SelectedIndex == 0, out er);
                        try { File.Delete(tmp); } catch { }
                        if (ok) {
                            if (chargedPts > 0) bg.Points = chargedPts;
                            AiBgForm.WriteMarker(bg.FullPath, bg.Name, job.saveMode, chargedPts);
                            lock (job.lockObject) { job.doneCount++; }
                            this.SetStatus(Localization.Strings.pp() + bg.Name + Localization.Strings.bZ() + er);
                            this.RunOnUi(delegate { ApplyFilter(); DisplayResultImage(pixels); LayoutRightPanel(); UpdateInfo(); LoadHistory(); });
                        } else { lock (job.lockObject) { job.failCount++; } this.SetStatus(Localization.Strings.pR() + bg.Name + Localization.Strings.bZ() + er); }
                    } else {
                        // The result is kept in the form fields before saving so the info line can
                        // show it even if the save fails.
                        lock (job.lockObject) { lastResultBytes = pixels; lastResultPattern = bg; lastResultPageIndex = ii; lastPointsCharged = pPost; job.doneCount++; }
                        this.RunOnUi(delegate { DisplayResultImage(pixels); });
                        string er;
                        bool ok = SaveResult(bg, ii, tmp, pixels, saveModeCombo == null || saveModeCombo.SelectedIndex == 0, out er);
                        try { File.Delete(tmp); } catch { }
                        if (ok) {
                            if (chargedPts > 0) bg.Points = chargedPts;
                            AiBgForm.WriteMarker(bg.FullPath, bg.Name, job.saveMode, chargedPts);
                            lock (job.lockObject) { lastResultBytes = null; lastResultPattern = null; }
                            this.RunOnUi(delegate () { ApplyFilter(); LayoutRightPanel(); UpdateInfo(); LoadHistory(); });
                            this.SetStatus(Localization.Strings.pp() + bg.Name + Localization.Strings.bZ() + er);
                        } else { this.SetStatus(Localization.Strings.pR() + bg.Name + Localization.Strings.bZ() + er + Localization.Strings.agq()); }
                    }
                } catch (Exception ex) {
                    // Any failure in the steps above closes the history row with status 5 and
                    // counts the item as failed.
                    try { if (hid > 0) AIHistory.FinishFail(hid, 5, Localization.Strings.agR(), ex.Message); } catch { }
                    lock (job.lockObject) { job.failCount++; }
                    this.SetStatus(Localization.Strings.pR() + bg.Name + Localization.Strings.de() + ex.Message);
                }
                // The bar is set to this item's position i+1, not to a count, so with several
                // threads finishing out of order it shows the position of the last item to finish.
                lock (job.lockObject) { this.RunOnUi(delegate { try { progressBar.Value = i + 1; } catch { } }); }
                // The spinner value is in seconds; a value of 3 sleeps 3000 ms before this worker
                // takes its next index.
                int delayMs = (int)delayUpDown.Value;
                if (delayMs > 0) Thread.Sleep(delayMs * 1000);
            } } catch { }
        }
        /// <summary>
        /// Decodes from memory and keeps a Bitmap copy, then disposes the previous image; decode
        /// errors leave the old image in place.
        /// </summary>
        private void DisplayResultImage(byte[] pixels) {
            try { Image old = resultBox.Image; using (MemoryStream ms = new MemoryStream(pixels)) using (Image img = Image.FromStream(ms)) resultBox.Image = new Bitmap(img); if (old != null) old.Dispose(); } catch { }
        }
        /// <summary>
        /// Checks well-known file signatures: JPEG (FF D8 FF), PNG (89 then "PNG") and WebP ("RIF"
        /// at offset 0, "WEBP" at offset 8). At least 12 bytes are required so the WebP check stays
        /// in bounds.
        /// </summary>
        private static bool IsImageData(byte[] b) {
            if (b == null || b.Length < 12) return false;
            if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return true;
            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return true;
            if (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return true;
            return false;
        }
        /// <summary>
        /// keep true overwrites the chosen page with the result. keep false shifts every page
        /// number up by one and adds the result as a new file. On success PagePaths is rescanned
        /// and the pattern is marked done; on failure the renames are rolled back and msg carries
        /// the error.
        /// </summary>
        private bool SaveResult(PatternFolder bg, int ii, string tmp, byte[] pix, bool keep, out string msg) {
            System.Collections.Generic.List<string[]> undo = new System.Collections.Generic.List<string[]>();
            System.Collections.Generic.List<string> spill = new System.Collections.Generic.List<string>();
            try {
                if (keep) {
                    // Overwrite mode backs up the page under the suffix aN, copies the result over
                    // the page, then deletes the backup.
                    string target = bg.PagePaths[ii]; string bak = target + Localization.Strings.aN(); File.Copy(target, bak, true);
                    // If the copy fails, the backup is copied back and removed before rethrowing,
                    // so the page is left as it was.
                    try { File.Copy(tmp, target, true); File.Delete(bak); } catch { File.Copy(bak, target, true); File.Delete(bak); throw; }
                    msg = Localization.Strings.an() + Path.GetFileName(target) + Localization.Strings.aO() + bg.PagePaths.Count + Localization.Strings.ao();
                } else {
                    // The new file's extension comes from the downloaded bytes, not from the
                    // existing pages.
                    string extNew = AIHistory.ExtOfImage(pix);
                    // The base for the new file name comes from the first page in sort order.
                    string bNum = BaseName(bg.PagePaths[0]);
                    // The undo list is built before any file moves. Each entry holds a page's
                    // original path and its renumbered path, listed from the last page to the
                    // first. The rollback uses these entries and the pages still under the
                    // temporary suffix.
                    for (int k = bg.PagePaths.Count - 1; k >= 0; k--) { undo.Add(new string[] { Localization.Strings.aP(), bg.PagePaths[k], AiBgForm.NumberedPath(bg.PagePaths[k], NextNumber(bg.PagePaths[k], k + 1)) }); }
                    // Every page is first renamed with the suffix aN so the renumbered names below
                    // can't collide with pages not yet moved. If any rename fails, undo is
                    // cleared, so the rollback only renames the suffixed files back.
                    for (int i = 0; i < bg.PagePaths.Count; i++) { string dst = bg.PagePaths[i] + Localization.Strings.aN(); try { File.Move(bg.PagePaths[i], dst); } catch { undo.Clear(); throw; } spill.Add(dst); }
                    // Each suffixed page moves to its number plus one; for example page 3 becomes
                    // 4, and a page with no number at list position i becomes i+2.
                    for (int i = 0; i < spill.Count; i++) { File.Move(spill[i], AiBgForm.NumberedPath(bg.PagePaths[i], NextNumber(bg.PagePaths[i], i + 1))); }
                    // The copy does not overwrite, so an existing file with the new name fails the
                    // save and starts the rollback.
                    string newPath = Path.Combine(bg.FullPath, Localization.Strings.ap() + bNum + Localization.Strings.aQ() + extNew); File.Copy(tmp, newPath, false);
                    msg = Localization.Strings.aq() + Path.GetFileName(newPath) + Localization.Strings.aR() + bg.PagePaths.Count + Localization.Strings.ar() + (bg.PagePaths.Count + 1) + Localization.Strings.ao();
                }
                try {
                    System.Collections.Generic.List<string> resc = new System.Collections.Generic.List<string>();
                    // Suffixed leftovers are excluded from the rescan. If the rescan fails,
                    // PagePaths keeps its old list while the pattern is still marked done.
                    foreach (string fp in Directory.GetFiles(bg.FullPath)) if (Path.GetFileName(fp).IndexOf(Localization.Strings.aA(), StringComparison.OrdinalIgnoreCase) >= 0 && !fp.EndsWith(Localization.Strings.aN(), StringComparison.OrdinalIgnoreCase)) resc.Add(fp);
                    resc.Sort(delegate (string a, string b) { return ComparePageFiles(a, b); }); bg.PagePaths = resc;
                } catch { }
                bg.IsDone = true; return true;
            } catch (Exception ex) {
                // The rollback first moves each renumbered file that still exists to a unique
                // temporary name, then onto its original path. Doing it in two steps means a
                // restored page never lands on another renumbered page. Pages still under the temporary
                // suffix then take their own names back. Errors during rollback are
                // swallowed so the save error is the one reported.
                try { System.Collections.Generic.List<string[]> t = new System.Collections.Generic.List<string[]>(); for (int k = 0; k < undo.Count; k++) { string[] r = undo[k]; if (r[0] != Localization.Strings.aP()) continue; if (File.Exists(r[2])) { string tmp2 = r[1] + Localization.Strings.aS() + Guid.NewGuid().ToString(Localization.Strings.@as()); File.Move(r[2], tmp2); t.Add(new string[] { tmp2, r[1] }); } } foreach (string[] r in t) { if (File.Exists(r[1])) File.Delete(r[1]); File.Move(r[0], r[1]); } } catch { }
                // A suffixed page gets its own name back only if it still exists and nothing else
                // now holds that name.
                foreach (string s in spill) { try { string o = s.Substring(0, s.Length - Localization.Strings.aN().Length); if (File.Exists(s) && !File.Exists(o)) File.Move(s, o); } catch { } }
                msg = Localization.Strings.aT() + ex.Message; return false;
            }
        }
        /// <summary>
        /// Number from group 1 of regex aB, or int.MaxValue when the name doesn't match; digits
        /// that don't fit an int give 0.
        /// </summary>
        private static int PageNumber(string f) { Match mt = Regex.Match(Path.GetFileName(f), Localization.Strings.aB()); int n = int.MaxValue; if (mt.Success) int.TryParse(mt.Groups[1].Value, out n); return n; }
        /// <summary>
        /// Returns the page number plus one; for example 5 gives 6. With no number, or a number at
        /// int.MaxValue-1 or above where adding one would overflow, it returns fallback plus one.
        /// </summary>
        private static int NextNumber(string hero, int fallback) { int m = PageNumber(hero); if (m == int.MaxValue || m == int.MinValue) return fallback + 1; if (m < int.MaxValue - 1) return m + 1; return fallback + 1; }
        /// <summary>
        /// Cuts the name at the first occurrence of Strings.aA() when that occurrence is not at the
        /// start, then applies the same regex replacement NumberedPath uses on its stem.
        /// </summary>
        private static string BaseName(string file) {
            string bn = Path.GetFileNameWithoutExtension(file);
            int jx = bn.IndexOf(Localization.Strings.aA(), StringComparison.OrdinalIgnoreCase);
            if (jx > 0) bn = bn.Substring(0, jx);
            bn = Regex.Replace(bn, Localization.Strings.at(), Localization.Strings.e());
            return bn;
        }
        /// <summary>
        /// Despite its name, the parameter is a file path. The result keeps the folder and
        /// extension and puts n and the separator aU in front of the cleaned stem.
        /// </summary>
        private static string NumberedPath(string dir, int n) {
            string folder = Path.GetDirectoryName(dir);
            string name = Path.GetFileName(dir);
            string ext = Path.GetExtension(name);
            string stem = Path.GetFileNameWithoutExtension(name);
            stem = Regex.Replace(stem, Localization.Strings.at(), Localization.Strings.e());
            return Path.Combine(folder, n + Localization.Strings.aU() + stem + ext);
        }
        /// <summary>
        /// Returns the first open Form1, or null; balance reads and refreshes rely on it.
        /// </summary>
        private Form1 FindMainForm() { foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms) { if (f is Form1) return (Form1)f; } return null; }
        /// <summary>
        /// Calls from other threads are posted with BeginInvoke instead of blocking the worker.
        /// Posting errors, such as those raised after the window closes, are swallowed.
        /// </summary>
        private void SetStatus(string s) { if (this.InvokeRequired) { try { this.BeginInvoke(new Action<string>(this.SetStatus), new object[] { s }); } catch { } return; } statusLabel.Text = s; }
        /// <summary>
        /// Off the UI thread the delegate is posted and this call returns at once; on the UI thread
        /// it runs directly. Exceptions are swallowed in both cases.
        /// </summary>
        private void RunOnUi(Action d) { if (this.InvokeRequired) { try { this.BeginInvoke(d); } catch { } return; } try { d(); } catch { } }
        /// <summary>
        /// One scanned pattern folder. Name is the folder's leaf name and is the key used by
        /// checkedNames, pointsByPattern and the ItemChecked handler. PagePaths is kept sorted by
        /// ComparePageFiles and is replaced after a save.
        /// </summary>
        class PatternFolder { public string Name; public string DisplayName; public string RelativePath; public string ParentFolder; public string Category; public string FullPath; public System.Collections.Generic.List<string> PagePaths = new System.Collections.Generic.List<string>(); public bool IsDone; public double Points; }
        /// <summary>
        /// State shared by all threads of one run. nextIndex, doneCount and failCount change only
        /// under lockObject. Patterns and the settings fields are set once before the threads
        /// start.
        /// </summary>
        class GenerationJob {
            public System.Collections.Generic.List<PatternFolder> Patterns;
            public readonly object lockObject = new object();
            public int nextIndex;
            public int total;
            public bool runAll;
            public string prompt;
            public long projectId;
            public double pointsCost;
            public string saveMode;
            public int doneCount;
            public int failCount;
        }
    }
}
