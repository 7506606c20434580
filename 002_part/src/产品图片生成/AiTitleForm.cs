/*
 * Lists every subfolder of a configured image library that holds a "主图-" image as one style entry,
 * filters those entries by date folder, style group and done state, and sends them one by one or
 * several at a time through AiTitlePipeline.RunOne on background threads. ReloadItems fills
 * allItems, ApplyFilter derives filteredItems and the list rows from it, and checkedKeys keeps
 * tick state across refilters. StartGeneration records the points balance, starts worker threads
 * that share a lock-protected cursor into the work list, and the last worker to exit restores the
 * controls and calls SettlePoints. Worker threads never touch controls themselves; every UI change
 * is queued through PostToUi.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace 产品图片生成
{
    /// <summary>
    /// allItems, filteredItems and checkedKeys are changed only from UI event handlers and the UI
    /// timer, while worker threads change TitleItem.IsDone and the run counters and queue every
    /// control update through PostToUi.
    /// </summary>
    public class AiTitleForm : Form
    {
        /// <summary>
        /// Static, so the balance captured when a run starts is shared by every instance of this
        /// form. A value of -1 means no reading was available. SettlePoints passes it as the
        /// balance before the run for each queued draft.
        /// </summary>
        private static double pointsBeforeRun = -1.0;
        /// <summary>
        /// Records whether the synchronous balance refresh just before the latest run reported
        /// success; StartGeneration overwrites it at the start of every run.
        /// </summary>
        private static bool pointsSyncedBeforeRun = false;
        /// <summary>
        /// Draft ids returned by successful jobs in the current run. Worker threads add to it under
        /// a lock on the list itself, StartGeneration clears it when a run starts, and SettlePoints
        /// drains it after the last worker ends.
        /// </summary>
        private static readonly List<long> pendingDraftIds = new List<long>();
        private Button reloadButton;
        private Button startButton;
        private Button closeButton;
        private Button manageTemplatesButton;
        private Button checkAllButton;
        private Button invertButton;
        private Button checkRangeButton;
        private CheckBox preferWhiteBgCheckBox;
        private CheckBox regenerateCheckBox;
        private ComboBox templateCombo;
        private ComboBox groupCombo;
        private DateTimePicker fromDatePicker;
        private DateTimePicker toDatePicker;
        private ComboBox statusCombo;
        private NumericUpDown rangeFromUpDown;
        private NumericUpDown rangeToUpDown;
        private ListView itemList;
        private PictureBox previewBox;
        private TextBox promptTextBox;
        private TextBox outputTextBox;
        private ProgressBar progressBar;
        private Label statusLabel;
        private Label summaryLabel;
        private Label folderLabel;
        private Label previewTitleLabel;
        private Label fromLabel;
        private Label toLabel;
        private Label groupLabel;
        private Label statusFilterLabel;
        /// <summary>
        /// Reentrancy guard for LayoutTopPanel. That method sets topPanel.Height, which raises
        /// Resize and would call it again while the first pass is still running.
        /// </summary>
        private bool inTopLayout = false;
        private Panel topPanel;
        private ToolTip statusToolTip;
        private Label stepLabel;
        private ToolTip stepToolTip;
        /// <summary>
        /// Holds the splitter-sizing handler built in BuildUi, so RelayoutNow and InvokeRelayout
        /// can run it outside the form events it is attached to.
        /// </summary>
        private EventHandler relayoutHandler;
        private Label detailLabel;
        private NumericUpDown intervalUpDown;
        private NumericUpDown concurrencyUpDown;
        /// <summary>
        /// Points per style number taken from AI history. LoadPointsHistory rebuilds it, and
        /// CostText and UpdateSummary read it by trimmed title.
        /// </summary>
        private readonly Dictionary<string, double> pointsByStyle = new Dictionary<string, double>();
        /// <summary>
        /// Every style folder found by the last scan, whatever the current filters are.
        /// </summary>
        private readonly List<TitleItem> allItems = new List<TitleItem>();
        /// <summary>
        /// The subset of allItems that passes the current filters, in the same order as the
        /// itemList rows. ShowPreview indexes it with the selected row index, so the two must stay
        /// aligned.
        /// </summary>
        private readonly List<TitleItem> filteredItems = new List<TitleItem>();
        /// <summary>
        /// Ticked style titles. Keyed by Title rather than by row, so ticks survive ApplyFilter
        /// rebuilding the rows; two folders that strip to the same title therefore share one tick
        /// state.
        /// </summary>
        private readonly HashSet<string> checkedKeys = new HashSet<string>();
        /// <summary>
        /// Set by the stop request on the UI thread and read by workers before claiming an item and
        /// during the interval wait. A job already sent to the pipeline is not cut short by it.
        /// </summary>
        private volatile bool stopRequested = false;
        /// <summary>
        /// True from the confirmed start of a run until the cleanup posted by the last worker.
        /// While true, StartGeneration only handles stop requests and OnDayTimerTick skips its
        /// rescan.
        /// </summary>
        private volatile bool running = false;
        /// <summary>
        /// While true, the ItemChecked handler ignores events, so code that sets Checked in bulk
        /// updates checkedKeys itself and calls UpdateSummary once at the end.
        /// </summary>
        private bool suppressCheckEvents = false;
        /// <summary>
        /// While true, ApplyFilter returns at once and date picker changes are not recorded in
        /// dateRangeTouched.
        /// </summary>
        private bool suppressFilter = false;
        private bool dateRangeTouched = false;
        /// <summary>
        /// Calendar date of the last scan. OnDayTimerTick rescans once the current date differs
        /// from it.
        /// </summary>
        private DateTime loadedDate;
        private System.Windows.Forms.Timer dayTimer;
        private readonly List<TemplateEntry> templates = new List<TemplateEntry>();
        /// <summary>
        /// Set while ApplySelectedTemplate writes the prompt box, so OnPromptEdited does not treat
        /// that write as a user edit and reset the template choice.
        /// </summary>
        private bool suppressPromptSync = false;
        /// <summary>
        /// Root folder scanned for style folders, read from the img_dir setting by LoadSettings.
        /// </summary>
        private string imageFolder = "";
        /// <summary>
        /// Root folder for result text files, read from the prompt_dir setting. Each result goes to
        /// a group subfolder here, and the existence of that file is what marks a style as done.
        /// </summary>
        private string outputFolder = "";
        /// <summary>
        /// First line of detailLabel; SetDetail replaces it and clears the second line.
        /// </summary>
        private string detailMain = "";
        /// <summary>
        /// Second line of detailLabel, written by SetDetailExtra for progress and countdown text.
        /// </summary>
        private string detailExtra = "";
        private const string DescWriteFailed = "desc_write_failed";

        /// <summary>
        /// One style folder. Title is the folder name with a leading number stripped, FileName the
        /// raw folder name, Category the first folder under the root, Group the second (or the
        /// first when there is only one level), ImagePath the chosen main image, and IsDone whether
        /// a result file exists.
        /// </summary>
        private class TitleItem
        {
            public string Title;
            public string FileName;
            public string SubPath;
            public string Category;
            public string Group;
            public string ImagePath;
            public bool IsDone;
            public double Points;
        }

        /// <summary>
        /// A named prompt template loaded from QueryTplLib. The entry at index i in templates
        /// appears as item i+1 in templateCombo, because item 0 is manual entry.
        /// </summary>
        private class TemplateEntry
        {
            public string Name;
            public string Text;
        }

        /// <summary>
        /// Exception whose Message returns the text passed to its constructor rather than the fixed
        /// text handed to the base constructor.
        /// </summary>
        private sealed class JobException : AiJobClient.WELNEREXAiJobException
        {
            private readonly string message;

            public override string Message
            {
                get { return message; }
            }

            public JobException(string text)
                : base("本地图片库对应文件夹不存在")
            {
                message = text;
            }
        }

        /// <summary>
        /// The order of these calls matters: BuildUi creates the controls the later calls write to,
        /// and ReloadItems loads outputFolder through LoadSettings before CleanupOldLogs searches
        /// it. The timer checks once a minute whether the date has changed.
        /// </summary>
        public AiTitleForm()
        {
            BuildUi();
            LoadTemplates(null);
            ReloadItems();
            CleanupOldLogs();
            loadedDate = DateTime.Now.Date;
            dayTimer = new System.Windows.Forms.Timer();
            dayTimer.Interval = 60000;
            dayTimer.Tick += OnDayTimerTick;
            dayTimer.Start();
            Disposed += OnDisposed;
        }

        /// <summary>
        /// Returns the per-user log folder, creating it when missing. A failure to create it is
        /// ignored and the path is still returned; WriteLog then falls back to the temp folder when
        /// its write fails.
        /// </summary>
        private static string LogFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "产品图片生成助手\\AI起标题日志");
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch
            {
            }
            return folder;
        }

        /// <summary>
        /// Appends one line per call to a file named after the current day, encoded as UTF-8
        /// without a byte order mark. If writing to the log folder fails it writes the same file
        /// name in the temp folder, and only when that also fails is the error passed to
        /// AppGuard.Note.
        /// </summary>
        private static void WriteLog(string tag, string message)
        {
            string fileName = "AI起标题_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            // The tag follows the timestamp in brackets and the message is appended directly after
            // the closing bracket.
            string prefix = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] [" + tag + "]";
            try
            {
                File.AppendAllText(Path.Combine(LogFolder(), fileName), prefix + message + "\r\n", new UTF8Encoding(false));
            }
            catch
            {
                try
                {
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), fileName), prefix + message + "\r\n", new UTF8Encoding(false));
                }
                catch (Exception ex3)
                {
                    AppGuard.Note("AI起标题日志写入失败: " + ex3.Message);
                }
            }
        }

        /// <summary>
        /// Deletes this form's daily log files last written more than 30 days ago, from the output
        /// folder, the log folder and the temp folder. Each file is tried on its own so one locked
        /// file does not stop the rest; an empty or missing folder is skipped.
        /// </summary>
        private void CleanupOldLogs()
        {
            try
            {
                foreach (string folder in new string[3] { (outputFolder ?? "").Trim(), LogFolder(), Path.GetTempPath() })
                {
                    if (folder.Length == 0 || !Directory.Exists(folder))
                    {
                        continue;
                    }
                    foreach (string file in Directory.GetFiles(folder, "AI起标题_*.txt"))
                    {
                        try
                        {
                            if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-30.0))
                            {
                                File.Delete(file);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the whole control tree and wires all handlers. The layout relies on WinForms dock
        /// order: among docked siblings, the one with the highest child index is docked first and
        /// takes the outer edge, and a Fill control at index 0 receives the space left over.
        /// </summary>
        private void BuildUi()
        {
            Text = "AI起标题 · 萤火虫POD图片管家";
            StartPosition = FormStartPosition.CenterScreen;
            // Fits the window to the primary working area less 80 pixels, clamped to 1000..1180
            // wide and 660..780 high; without a primary screen a 1366x768 area is assumed.
            // Example: a 1280x720 area gives 1180 wide (1200 capped) and 660 high (640 raised).
            Rectangle rectangle = ((Screen.PrimaryScreen != null) ? Screen.PrimaryScreen.WorkingArea : new Rectangle(0, 0, 1366, 768));
            int width = Math.Min(1180, Math.Max(1000, rectangle.Width - 80));
            int height = Math.Min(780, Math.Max(660, rectangle.Height - 80));
            ClientSize = new Size(width, height);
            MinimumSize = new Size(980, 640);
            BackColor = Color.White;
            Font = new Font("微软雅黑", 9f);
            topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 100,
                BackColor = Color.FromArgb(247, 248, 250),
            };
            // The click handler rescans the image library through ReloadItems, which also rereads
            // the settings file first.
            reloadButton = MakeButton("打开Excel", 8, 8, 92, 30, Color.FromArgb(0, 120, 212), Color.White);
            reloadButton.AutoSize = true;
            reloadButton.Click += delegate
            {
                ReloadItems();
            };
            topPanel.Controls.Add(reloadButton);
            topPanel.Controls.Add(MakeLabel("创建时间", 112, 14, 34));
            // MakeLabel hands back a new label without keeping a reference, so the label just
            // added is read back from the end of the collection; LayoutTopPanel needs it to place
            // the date row.
            fromLabel = (Label)topPanel.Controls[topPanel.Controls.Count - 1];
            fromDatePicker = new DateTimePicker
            {
                Left = 150,
                Top = 8,
                Width = 112,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd",
            };
            // Each date change refilters at once. A change made while suppressFilter is set is not
            // recorded in dateRangeTouched.
            fromDatePicker.ValueChanged += delegate
            {
                if (!suppressFilter)
                {
                    dateRangeTouched = true;
                }
                ApplyFilter();
            };
            topPanel.Controls.Add(fromDatePicker);
            topPanel.Controls.Add(MakeLabel("至", 268, 14, 18));
            toLabel = (Label)topPanel.Controls[topPanel.Controls.Count - 1];
            toDatePicker = new DateTimePicker
            {
                Left = 288,
                Top = 8,
                Width = 112,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd",
            };
            toDatePicker.ValueChanged += delegate
            {
                if (!suppressFilter)
                {
                    dateRangeTouched = true;
                }
                ApplyFilter();
            };
            topPanel.Controls.Add(toDatePicker);
            topPanel.Controls.Add(MakeLabel("款式号关键字", 8, 54, 70));
            groupLabel = (Label)topPanel.Controls[topPanel.Controls.Count - 1];
            groupCombo = new ComboBox
            {
                Left = 78,
                Top = 50,
                Width = 118,
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            // Changing the style group refilters the list; index 0 is the all-groups entry and
            // applies no group filter.
            groupCombo.SelectedIndexChanged += delegate
            {
                ApplyFilter();
            };
            topPanel.Controls.Add(groupCombo);
            topPanel.Controls.Add(MakeLabel("有效状态", 202, 54, 70));
            statusFilterLabel = (Label)topPanel.Controls[topPanel.Controls.Count - 1];
            statusCombo = new ComboBox
            {
                Left = 272,
                Top = 50,
                Width = 112,
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            // Item order matters: ApplyFilter reads index 1 as pending only and index 2 as done
            // only.
            statusCombo.Items.Add("全部");
            statusCombo.Items.Add("待处理");
            statusCombo.Items.Add("已处理");
            statusCombo.SelectedIndex = 0;
            statusCombo.SelectedIndexChanged += delegate
            {
                ApplyFilter();
            };
            topPanel.Controls.Add(statusCombo);
            folderLabel = new Label
            {
                Left = 8,
                Top = 74,
                Width = 400,
                Height = 16,
                AutoSize = false,
                AutoEllipsis = true,
                ForeColor = Color.FromArgb(120, 120, 120),
            };
            topPanel.Controls.Add(folderLabel);
            // Resize and HandleCreated both run LayoutTopPanel, which may change the panel height
            // and raise Resize again; inTopLayout keeps that from recursing.
            topPanel.Resize += delegate
            {
                LayoutTopPanel();
            };
            topPanel.HandleCreated += delegate
            {
                LayoutTopPanel();
            };
            Panel panel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 78,
                BackColor = Color.FromArgb(250, 250, 251),
            };
            Controls.Add(panel);
            // Calls StartGeneration(false): one style, taken from the selected row or else the
            // first ticked row.
            startButton = MakeButton("开始生成", 16, 11, 104, 32, Color.FromArgb(0, 120, 212), Color.White);
            startButton.Click += delegate
            {
                StartGeneration(false);
            };
            panel.Controls.Add(startButton);
            closeButton = MakeButton("关闭", 130, 11, 104, 32, Color.FromArgb(240, 242, 245), Color.FromArgb(30, 30, 30));
            // Calls StartGeneration(true). With no run active it starts a batch over the ticked
            // rows; during a run, when its text reads stop, it only requests the stop.
            closeButton.Click += delegate
            {
                StartGeneration(true);
            };
            panel.Controls.Add(closeButton);
            panel.Controls.Add(MakeLabel("每张间隔(秒)", 240, 16, 70));
            // Seconds each worker waits after finishing a style before claiming the next, from 0
            // to 120; 0 skips the wait entirely.
            intervalUpDown = new NumericUpDown
            {
                Left = 314,
                Top = 12,
                Width = 44,
                Minimum = 0m,
                Maximum = 120m,
                Value = 1m,
            };
            panel.Controls.Add(intervalUpDown);
            panel.Controls.Add(MakeLabel("路并发", 362, 16, 18));
            panel.Controls.Add(MakeLabel("(每路约需3个积分)", 388, 16, 36));
            // Number of worker threads, 1 to 6. StartGeneration never starts more workers than
            // there are styles in the work list.
            concurrencyUpDown = new NumericUpDown
            {
                Left = 426,
                Top = 12,
                Width = 40,
                Minimum = 1m,
                Maximum = 6m,
                Value = 2m,
            };
            panel.Controls.Add(concurrencyUpDown);
            progressBar = new ProgressBar
            {
                Left = 474,
                Top = 18,
                Width = 170,
                Height = 18,
            };
            panel.Controls.Add(progressBar);
            // Shows the per-style points configured in AiProjects for the title project; the value
            // is read once when the form is built.
            Label pointsLabel = new Label
            {
                Left = 16,
                Top = 46,
                Width = 430,
                Height = 18,
                AutoSize = false,
                Text = "本地积分是参考显示，扣费实性以服务器为准；每张标题服务器最终约扣 " + AiProjects.Get("ai_title_batch").Points.ToString("0.#") + " 个积分。",
                ForeColor = Color.FromArgb(160, 100, 0),
                AutoEllipsis = true,
            };
            panel.Controls.Add(pointsLabel);
            statusLabel = new Label
            {
                Left = 700,
                Top = 46,
                Width = 200,
                Height = 18,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(100, 100, 100),
                AutoEllipsis = true,
            };
            panel.Controls.Add(statusLabel);
            try
            {
                ToolTip toolTip = (statusToolTip = new ToolTip());
                toolTip.SetToolTip(pointsLabel, pointsLabel.Text);
                // Keeps the status label at the right edge: its width is a quarter of the panel
                // clamped to 120..240, and the points label stretches up to 24 pixels before it,
                // never narrower than 160. Example: a 1000-wide panel gives a 240-wide status
                // label at 744 and a 704-wide points label.
                panel.Resize += delegate
                {
                    try
                    {
                        int clientWidth = panel.ClientSize.Width;
                        int statusWidth = Math.Min(240, Math.Max(120, clientWidth / 4));
                        int statusLeft = clientWidth - statusWidth - 16;
                        if (statusLabel.Left != statusLeft)
                        {
                            statusLabel.Left = statusLeft;
                        }
                        if (statusLabel.Width != statusWidth)
                        {
                            statusLabel.Width = statusWidth;
                        }
                        int pointsWidth = Math.Max(160, statusLeft - 24 - 16);
                        if (pointsLabel.Width != pointsWidth)
                        {
                            pointsLabel.Width = pointsWidth;
                        }
                    }
                    catch
                    {
                    }
                };
            }
            catch
            {
            }
            // The left pane holds the filters and the list and keeps its width when the window
            // resizes; the right pane holds the preview and the text boxes.
            SplitContainer mainSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterWidth = 6,
                BackColor = Color.FromArgb(235, 237, 240),
                FixedPanel = FixedPanel.Panel1,
            };
            Controls.Add(mainSplit);
            // BringToFront moves the split to child index 0, so it is docked last and fills the
            // space left by the bottom panel and the top bars.
            mainSplit.BringToFront();
            mainSplit.Panel1.Controls.Add(topPanel);
            AiProjects.Proj proj = AiProjects.Get("ai_title_batch");
            // A missing project or an empty notice falls back to a hint text.
            string text = ((proj != null) ? proj.Notice : "") ?? "";
            Label noticeLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                Text = (string.IsNullOrEmpty(text) ? "参数请在管理员端配置" : ("通知:" + text)),
                BackColor = Color.FromArgb(255, 250, 230),
                ForeColor = Color.FromArgb(130, 90, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                AutoEllipsis = true,
            };
            // Added after the split, so it sits at a higher child index and docks above it at the
            // top of the form.
            Controls.Add(noticeLabel);
            summaryLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 30,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                ForeColor = Color.FromArgb(60, 60, 60),
                AutoEllipsis = true,
                Text = "就绪 · 把图片按款式号归类到文件夹-下面时间与文件夹名,勾选要生成标题的款式→开始生成(每路并发1.5秒防封号,失败自动再试1次)",
            };
            // Goes into the left pane; its final dock position is fixed by the SetChildIndex calls
            // after the list is added.
            mainSplit.Panel1.Controls.Add(summaryLabel);
            Panel panel2 = new Panel
            {
                Dock = DockStyle.Top,
                Height = 34,
                BackColor = Color.White,
            };
            mainSplit.Panel1.Controls.Add(panel2);
            checkAllButton = MakeButton("全选", 4, 5, 52, 24, Color.FromArgb(240, 242, 245), Color.FromArgb(30, 30, 30));
            checkAllButton.AutoSize = true;
            checkAllButton.Click += delegate
            {
                // Ticks every visible row, 1 through the row count; rows hidden by the filter keep
                // their state in checkedKeys.
                CheckRange(1, itemList.Items.Count, true);
            };
            panel2.Controls.Add(checkAllButton);
            invertButton = MakeButton("全不选", 56, 5, 52, 24, Color.FromArgb(240, 242, 245), Color.FromArgb(30, 30, 30));
            invertButton.AutoSize = true;
            invertButton.Click += delegate
            {
                // Flips each visible row rather than clearing it, through InvertChecks.
                InvertChecks();
            };
            panel2.Controls.Add(invertButton);
            Label rangeFromLabel = MakeLabel("从第", 110, 10, 14);
            panel2.Controls.Add(rangeFromLabel);
            // Maximum starts at 1; ApplyFilter raises it to the visible row count after each
            // refilter.
            rangeFromUpDown = new NumericUpDown
            {
                Left = 124,
                Top = 6,
                Width = 42,
                Minimum = 1m,
                Maximum = 1m,
                Value = 1m,
            };
            panel2.Controls.Add(rangeFromUpDown);
            Label rangeToLabel = MakeLabel("至", 170, 10, 14);
            panel2.Controls.Add(rangeToLabel);
            rangeToUpDown = new NumericUpDown
            {
                Left = 190,
                Top = 6,
                Width = 42,
                Minimum = 1m,
                Maximum = 1m,
                Value = 1m,
            };
            panel2.Controls.Add(rangeToUpDown);
            checkRangeButton = MakeButton("行勾选", 238, 5, 52, 24, Color.FromArgb(240, 242, 245), Color.FromArgb(30, 30, 30));
            checkRangeButton.AutoSize = true;
            checkRangeButton.Click += delegate
            {
                // The values are 1-based row numbers. Reversed bounds are swapped here, and
                // CheckRange clamps them to the list.
                int first = (int)rangeFromUpDown.Value;
                int last = (int)rangeToUpDown.Value;
                if (first > last)
                {
                    int swap = first;
                    first = last;
                    last = swap;
                }
                CheckRange(first, last, true);
            };
            panel2.Controls.Add(checkRangeButton);
            // Lays the row out left to right from each control's actual width, because the buttons
            // are AutoSize and their text decides how wide they end up.
            panel2.Resize += delegate
            {
                try
                {
                    int left = 4;
                    checkAllButton.Left = left;
                    left += checkAllButton.Width + 8;
                    invertButton.Left = left;
                    left += invertButton.Width + 12;
                    rangeFromLabel.Left = left;
                    left += rangeFromLabel.Width + 4;
                    rangeFromUpDown.Left = left;
                    left += rangeFromUpDown.Width + 4;
                    rangeToLabel.Left = left;
                    left += rangeToLabel.Width + 4;
                    rangeToUpDown.Left = left;
                    left += rangeToUpDown.Width + 8;
                    checkRangeButton.Left = left;
                }
                catch
                {
                }
            };
            itemList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                CheckBoxes = true,
                GridLines = false,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
            };
            itemList.Columns.Add("款式号", 136);
            itemList.Columns.Add("图数", 44);
            itemList.Columns.Add("状态", 52);
            itemList.Columns.Add("费用", 62);
            // Sizes the four columns to fill the client width. Above the minimums 150, 56, 64 and
            // 54, the surplus goes 46%, 16% and 20% to the first three and the remainder to cost.
            // Example: 500 available leaves 176 surplus, giving 230, 84, 99 and 87. Below the
            // minimums, fixed small widths are used and the first column takes the rest, at least
            // 70; under 120 nothing changes.
            itemList.Resize += delegate
            {
                try
                {
                    int available = itemList.ClientSize.Width - 2;
                    if (available < 120)
                    {
                        return;
                    }
                    int titleMin = 150;
                    int countMin = 56;
                    int statusMin = 64;
                    int costMin = 54;
                    int titleWidth;
                    int countWidth;
                    int statusWidth;
                    int costWidth;
                    if (available >= titleMin + countMin + statusMin + costMin)
                    {
                        int extra = available - (titleMin + countMin + statusMin + costMin);
                        titleWidth = titleMin + (int)((double)extra * 0.46);
                        countWidth = countMin + (int)((double)extra * 0.16);
                        statusWidth = statusMin + (int)((double)extra * 0.2);
                        costWidth = available - titleWidth - countWidth - statusWidth;
                    }
                    else
                    {
                        countWidth = 44;
                        statusWidth = 50;
                        costWidth = 44;
                        titleWidth = Math.Max(70, available - countWidth - statusWidth - costWidth);
                    }
                    if (itemList.Columns[0].Width != titleWidth)
                    {
                        itemList.Columns[0].Width = titleWidth;
                    }
                    if (itemList.Columns[1].Width != countWidth)
                    {
                        itemList.Columns[1].Width = countWidth;
                    }
                    if (itemList.Columns[2].Width != statusWidth)
                    {
                        itemList.Columns[2].Width = statusWidth;
                    }
                    if (itemList.Columns[3].Width != costWidth)
                    {
                        itemList.Columns[3].Width = costWidth;
                    }
                }
                catch
                {
                }
            };
            itemList.SelectedIndexChanged += delegate
            {
                ShowPreview();
            };
            // Records user ticks in checkedKeys by title, so they survive refiltering. Skipped
            // while suppressCheckEvents is set, because bulk code updates the set itself.
            itemList.ItemChecked += delegate(object sender, ItemCheckedEventArgs e)
            {
                if (!suppressCheckEvents)
                {
                    TitleItem checkedItem = e.Item.Tag as TitleItem;
                    if (checkedItem != null)
                    {
                        if (e.Item.Checked)
                        {
                            checkedKeys.Add(checkedItem.Title);
                        }
                        else
                        {
                            checkedKeys.Remove(checkedItem.Title);
                        }
                        UpdateSummary();
                    }
                }
            };
            mainSplit.Panel1.Controls.Add(itemList);
            // Child indexes fix dock order in the left pane: topPanel at 3 docks first at the top,
            // then the summary label and the button row, and the list at 0 fills what remains.
            Control.ControlCollection controls = mainSplit.Panel1.Controls;
            controls.SetChildIndex(itemList, 0);
            controls.SetChildIndex(panel2, 1);
            controls.SetChildIndex(summaryLabel, 2);
            controls.SetChildIndex(topPanel, 3);
            // The right column (Panel2) keeps its width when resizing; the preview side absorbs
            // the change.
            SplitContainer previewSplit = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterWidth = 6,
                BackColor = Color.FromArgb(235, 237, 240),
                FixedPanel = FixedPanel.Panel2,
            };
            mainSplit.Panel2.Controls.Add(previewSplit);
            Panel panel3 = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
            };
            previewSplit.Panel1.Controls.Add(panel3);
            previewTitleLabel = MakeHeader("图片预览", DockStyle.Top, 26);
            panel3.Controls.Add(previewTitleLabel);
            Panel panel4 = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(8),
            };
            panel3.Controls.Add(panel4);
            // Moved to index 0 so the padded picture panel fills the space between the header and
            // the bottom labels.
            panel4.BringToFront();
            previewBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(248, 248, 248),
            };
            panel4.Controls.Add(previewBox);
            Label value2 = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                BackColor = Color.FromArgb(250, 250, 251),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                ForeColor = Color.FromArgb(120, 120, 120),
                Text = "说明:每个款式号名下的图片按文件名最前的数字排序,优先取\"主图-XXX\"文件生成标题(该款式号旁会标注)。没有\"主图-\"文件则忽略文件名取首图。生成结果会实时显示在下方大文本框(可全选复制),同时自动保存到\"本次输出文件夹\"。",
            };
            panel3.Controls.Add(value2);
            detailLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 42,
                BackColor = Color.FromArgb(245, 249, 254),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 8, 0),
                ForeColor = Color.FromArgb(0, 88, 156),
                Font = new Font("微软雅黑", 9f),
                Text = "让AI先看图写2-3句详细产品描述(可直接填到亚马逊 Description)后再给标题。描述先显示在右侧说明下方的\"产品描述\"框,生成完成后与标题一起保存到同一输出文件夹的 描述-款式号.txt。",
            };
            panel3.Controls.Add(detailLabel);
            Panel panel5 = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
            };
            previewSplit.Panel2.Controls.Add(panel5);
            outputTextBox = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                WordWrap = true,
                BackColor = Color.FromArgb(252, 252, 252),
                Font = new Font("微软雅黑", 9f),
            };
            panel5.Controls.Add(outputTextBox);
            panel5.Controls.Add(MakeHeader("产品描述(先看图写再给标题;⚪备用 · 可编辑)", DockStyle.Top, 24));
            promptTextBox = new TextBox
            {
                Dock = DockStyle.Top,
                Height = 104,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
            };
            // Every text change goes through OnPromptEdited, which may switch the template combo
            // back to manual entry.
            promptTextBox.TextChanged += delegate
            {
                OnPromptEdited();
            };
            panel5.Controls.Add(promptTextBox);
            Panel panel6 = new Panel
            {
                Dock = DockStyle.Top,
                Height = 28,
                BackColor = Color.White,
            };
            panel5.Controls.Add(panel6);
            Label label = MakeLabel("标题要求(发给AI,要求可直接贴进去,编辑会自动保存)", 8, 7, 320);
            label.AutoSize = false;
            label.AutoEllipsis = true;
            label.Dock = DockStyle.Fill;
            panel6.Controls.Add(label);
            Panel optionsPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = Color.White,
            };
            panel5.Controls.Add(optionsPanel);
            templateCombo = new ComboBox
            {
                Left = 8,
                Top = 6,
                Width = 130,
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            // Choosing a template copies its text into the prompt box through
            // ApplySelectedTemplate.
            templateCombo.SelectedIndexChanged += delegate
            {
                ApplySelectedTemplate();
            };
            optionsPanel.Controls.Add(templateCombo);
            manageTemplatesButton = MakeButton("管理库", 146, 5, 48, 22, Color.FromArgb(240, 242, 245), Color.FromArgb(30, 30, 30));
            manageTemplatesButton.AutoSize = true;
            manageTemplatesButton.Click += delegate
            {
                OpenTemplateEditor();
            };
            optionsPanel.Controls.Add(manageTemplatesButton);
            preferWhiteBgCheckBox = new CheckBox
            {
                Left = 202,
                Top = 9,
                Width = 92,
                Text = "标题优先白底",
                AutoSize = true,
            };
            optionsPanel.Controls.Add(preferWhiteBgCheckBox);
            regenerateCheckBox = new CheckBox
            {
                Left = 272,
                Top = 9,
                Width = 90,
                Text = "重新生成",
                AutoSize = true,
            };
            optionsPanel.Controls.Add(regenerateCheckBox);
            // Places the template combo, manage button and two check boxes on one 36-pixel row
            // when the panel fits a 160-wide combo plus the other controls' actual widths and
            // gaps; otherwise the panel grows to 64 pixels and the check boxes move to a second
            // row at top 34. In both layouts the combo width stays within 88..160.
            Action reflow = delegate
            {
                try
                {
                    int buttonWidth = manageTemplatesButton.Width;
                    int whiteBgWidth = preferWhiteBgCheckBox.Width;
                    int regenerateWidth = regenerateCheckBox.Width;
                    int needed = templateCombo.Left + 160 + 8 + buttonWidth + 10 + whiteBgWidth + 14 + regenerateWidth + 10;
                    bool oneRow = optionsPanel.Width >= needed;
                    int rowHeight = (oneRow ? 36 : 64);
                    if (optionsPanel.Height != rowHeight)
                    {
                        optionsPanel.Height = rowHeight;
                    }
                    if (oneRow)
                    {
                        int comboWidth = optionsPanel.Width - templateCombo.Left - 8 - buttonWidth - 10 - whiteBgWidth - 14 - regenerateWidth - 10;
                        if (comboWidth < 88)
                        {
                            comboWidth = 88;
                        }
                        if (comboWidth > 160)
                        {
                            comboWidth = 160;
                        }
                        templateCombo.Width = comboWidth;
                        templateCombo.Top = 6;
                        manageTemplatesButton.Left = templateCombo.Right + 8;
                        manageTemplatesButton.Top = 4;
                        preferWhiteBgCheckBox.Left = manageTemplatesButton.Right + 10;
                        preferWhiteBgCheckBox.Top = 9;
                        regenerateCheckBox.Left = preferWhiteBgCheckBox.Right + 14;
                        regenerateCheckBox.Top = 9;
                    }
                    else
                    {
                        int comboWidth = Math.Max(88, optionsPanel.Width - templateCombo.Left - 8 - buttonWidth);
                        if (comboWidth > 160)
                        {
                            comboWidth = 160;
                        }
                        templateCombo.Width = comboWidth;
                        templateCombo.Top = 6;
                        manageTemplatesButton.Left = templateCombo.Right + 8;
                        manageTemplatesButton.Top = 4;
                        preferWhiteBgCheckBox.Left = templateCombo.Left;
                        preferWhiteBgCheckBox.Top = 34;
                        regenerateCheckBox.Left = preferWhiteBgCheckBox.Right + 14;
                        regenerateCheckBox.Top = 34;
                    }
                }
                catch
                {
                }
            };
            optionsPanel.Resize += delegate
            {
                reflow();
            };
            // The manage button is AutoSize, so a change in its width also triggers the reflow.
            manageTemplatesButton.SizeChanged += delegate
            {
                reflow();
            };
            // Minimum pane sizes are scaled by DpiScale once the form loads, before the first
            // splitter placement that reads them.
            Load += delegate
            {
                try
                {
                    float scale = DpiScale();
                    mainSplit.Panel1MinSize = (int)(260f * scale);
                    mainSplit.Panel2MinSize = (int)(300f * scale);
                    previewSplit.Panel1MinSize = (int)(180f * scale);
                    previewSplit.Panel2MinSize = (int)(280f * scale);
                }
                catch
                {
                }
            };
            // Places both splitters. The left pane gets 34% of the unscaled width, clamped to
            // 300..420 and then scaled; the right text column gets 26%, clamped to 280..320. Each
            // result is kept within the split's minimum sizes before it is assigned. Example at
            // scale 1: a 1000-wide main split gives 340, and a 700-wide preview split gives a 280
            // column, so the distance is 700-280-6 = 414.
            EventHandler eventHandler = delegate
            {
                try
                {
                    float scale = DpiScale();
                    int mainWidth = mainSplit.Width;
                    if (mainWidth > 0)
                    {
                        int logicalWidth = Math.Max(400, (int)(mainWidth / scale));
                        int distance = (int)(Math.Min(420, Math.Max(300, (int)(logicalWidth * 0.34))) * scale);
                        int maxDistance = mainWidth - mainSplit.SplitterWidth - mainSplit.Panel2MinSize;
                        // When the wanted distance would push the right pane under its minimum, it
                        // drops to the largest allowed value, but not below the left minimum.
                        if (maxDistance < distance)
                        {
                            distance = Math.Max(mainSplit.Panel1MinSize, maxDistance);
                        }
                        if (distance >= mainSplit.Panel1MinSize && mainSplit.SplitterDistance != distance)
                        {
                            mainSplit.SplitterDistance = distance;
                        }
                    }
                    int previewWidth = previewSplit.Width;
                    if (previewWidth > 0)
                    {
                        int logicalWidth = Math.Max(300, (int)(previewWidth / scale));
                        int rightWidth = Math.Min(320, Math.Max(280, (int)(logicalWidth * 0.26)));
                        int distance = previewWidth - (int)(rightWidth * scale) - previewSplit.SplitterWidth;
                        int maxDistance = previewWidth - previewSplit.SplitterWidth - previewSplit.Panel2MinSize;
                        // The cap only applies when the split is wide enough for both minimums;
                        // the left minimum then takes precedence below.
                        if (maxDistance > previewSplit.Panel1MinSize && distance > maxDistance)
                        {
                            distance = maxDistance;
                        }
                        if (distance < previewSplit.Panel1MinSize)
                        {
                            distance = previewSplit.Panel1MinSize;
                        }
                        if (distance >= previewSplit.Panel1MinSize && previewSplit.SplitterDistance != distance)
                        {
                            previewSplit.SplitterDistance = distance;
                        }
                    }
                }
                catch
                {
                }
            };
            // Saved so RelayoutNow can run it on demand. It runs on Load, Resize, Shown and
            // whenever the form becomes visible.
            relayoutHandler = eventHandler;
            base.Load += eventHandler;
            base.Resize += eventHandler;
            base.Shown += eventHandler;
            base.VisibleChanged += delegate
            {
                if (Visible)
                {
                    eventHandler(null, EventArgs.Empty);
                }
            };
            // The first call creates the step banner at the top of the form.
            SetStepText("就绪 - 界面布局：AI起标题单个文件，生成规则和文案可自行设定");
        }

        /// <summary>
        /// Shows text in a banner at the top of the form, creating the label and its tooltip on
        /// first use; empty text leaves the banner as it is. The label is moved to the highest
        /// child index, so it docks before and above every other top-docked control.
        /// </summary>
        public void SetStepText(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                if (stepLabel == null)
                {
                    stepLabel = new Label
                    {
                        Dock = DockStyle.Top,
                        Height = 36,
                        BackColor = Color.FromArgb(232, 240, 254),
                        ForeColor = Color.FromArgb(40, 80, 140),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Padding = new Padding(10, 0, 10, 0),
                        AutoEllipsis = true,
                    };
                    Controls.Add(stepLabel);
                    try
                    {
                        Controls.SetChildIndex(stepLabel, Controls.Count - 1);
                    }
                    catch
                    {
                    }
                    try
                    {
                        ToolTip toolTip = (stepToolTip = new ToolTip());
                        toolTip.SetToolTip(stepLabel, text);
                    }
                    catch
                    {
                    }
                }
                stepLabel.Text = text;
                try
                {
                    if (stepToolTip != null)
                    {
                        stepToolTip.SetToolTip(stepLabel, text);
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Estimates the display scale as the font height over 15, falls back to the width of
        /// CurrentAutoScaleDimensions over 96 when that is below 1, and clamps the result to 1..3;
        /// any error gives 1.
        /// </summary>
        private float DpiScale()
        {
            try
            {
                float scale = (float)Font.Height / 15f;
                if (scale < 1f)
                {
                    scale = CurrentAutoScaleDimensions.Width / 96f;
                }
                if (scale < 1f)
                {
                    scale = 1f;
                }
                if (scale > 3f)
                {
                    scale = 3f;
                }
                return scale;
            }
            catch
            {
                return 1f;
            }
        }

        /// <summary>
        /// Runs the splitter layout now, and once more when the message queue reaches a posted
        /// call; the second run is queued only after the handle exists.
        /// </summary>
        public void RelayoutNow()
        {
            try
            {
                if (relayoutHandler != null)
                {
                    relayoutHandler(null, EventArgs.Empty);
                }
            }
            catch
            {
            }
            try
            {
                if (IsHandleCreated)
                {
                    BeginInvoke(new MethodInvoker(InvokeRelayout));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flows the filter controls into rows whose height is the tallest control, at least 24:
        /// the reload button and the date range on the first row when they fit, then the style
        /// group and status, then the folder path. topPanel height is set to the space used. Widths
        /// shrunk by an earlier pass are first restored to their defaults, so each pass starts from
        /// the same sizes.
        /// </summary>
        private void LayoutTopPanel()
        {
            if (inTopLayout)
            {
                return;
            }
            Panel panel = topPanel;
            if (panel == null || reloadButton == null || fromLabel == null || folderLabel == null)
            {
                return;
            }
            int clientWidth = panel.ClientSize.Width;
            if (clientWidth < 80)
            {
                return;
            }
            inTopLayout = true;
            try
            {
                if (fromDatePicker.Width < 112)
                {
                    fromDatePicker.Width = 112;
                }
                if (toDatePicker.Width < 112)
                {
                    toDatePicker.Width = 112;
                }
                if (groupCombo.Width < 118)
                {
                    groupCombo.Width = 118;
                }
                if (statusCombo.Width < 112)
                {
                    statusCombo.Width = 112;
                }
                int available = clientWidth - 8 - 8;
                if (available < 120)
                {
                    available = 120;
                }
                int rowHeight = Math.Max(Math.Max(reloadButton.Height, fromDatePicker.Height), groupCombo.Height);
                if (rowHeight < 24)
                {
                    rowHeight = 24;
                }
                int x = 8;
                int y = 8;
                reloadButton.SetBounds(x, y + (rowHeight - reloadButton.Height) / 2, reloadButton.Width, reloadButton.Height);
                x += reloadButton.Width + 12;
                // Width of the date block: from label, picker, to label and picker, with fixed
                // gaps of 4, 6 and 6.
                int dateBlock = TextWidth(fromLabel) + 4 + fromDatePicker.Width + 6 + TextWidth(toLabel) + 6 + toDatePicker.Width;
                if (x + dateBlock > 8 + available)
                {
                    x = 8;
                    y = y + rowHeight + 8;
                }
                int room = 8 + available - x;
                // With at least 150 pixels of room but still too little, both pickers shrink by
                // the same amount, never below 92 each. Example: pickers at 112 and 30 pixels
                // short gives min(30, 40)/2 = 15, so each becomes 97.
                if (dateBlock > room && room >= 150)
                {
                    int shrink = Math.Min(dateBlock - room, 2 * Math.Max(0, fromDatePicker.Width - 92)) / 2;
                    fromDatePicker.Width -= shrink;
                    toDatePicker.Width -= shrink;
                    dateBlock = TextWidth(fromLabel) + 4 + fromDatePicker.Width + 6 + TextWidth(toLabel) + 6 + toDatePicker.Width;
                }
                // If the shrunk block still does not fit, it wraps to a new row at the left
                // margin.
                if (dateBlock > room)
                {
                    x = 8;
                    y += rowHeight + 8;
                }
                fromLabel.SetBounds(x, y + (rowHeight - fromLabel.Height) / 2, TextWidth(fromLabel), fromLabel.Height);
                x += TextWidth(fromLabel) + 4;
                fromDatePicker.SetBounds(x, y + (rowHeight - fromDatePicker.Height) / 2, fromDatePicker.Width, fromDatePicker.Height);
                x += fromDatePicker.Width + 6;
                toLabel.SetBounds(x, y + (rowHeight - toLabel.Height) / 2, TextWidth(toLabel), toLabel.Height);
                x += TextWidth(toLabel) + 6;
                toDatePicker.SetBounds(x, y + (rowHeight - toDatePicker.Height) / 2, toDatePicker.Width, toDatePicker.Height);
                x += toDatePicker.Width;
                y += rowHeight + 8;
                x = 8;
                if (TextWidth(groupLabel) + 4 + groupCombo.Width > available)
                {
                    groupCombo.Width = Math.Max(80, available - TextWidth(groupLabel) - 4);
                }
                groupLabel.SetBounds(x, y + (rowHeight - groupLabel.Height) / 2, TextWidth(groupLabel), groupLabel.Height);
                x += TextWidth(groupLabel) + 4;
                groupCombo.SetBounds(x, y + (rowHeight - groupCombo.Height) / 2, groupCombo.Width, groupCombo.Height);
                x += groupCombo.Width + 12;
                // The status block needs its label plus 88 pixels; if that does not fit on the
                // group row, it wraps.
                int statusBlock = TextWidth(statusFilterLabel) + 4 + 88;
                if (x + statusBlock > 8 + available)
                {
                    x = 8;
                    y = y + rowHeight + 8;
                }
                statusFilterLabel.SetBounds(x, y + (rowHeight - statusFilterLabel.Height) / 2, TextWidth(statusFilterLabel), statusFilterLabel.Height);
                x += TextWidth(statusFilterLabel) + 4;
                int statusWidth = statusCombo.Width;
                // The status combo is narrowed to the room left on its row, but not below 80.
                if (x + statusWidth > 8 + available)
                {
                    statusWidth = Math.Max(80, 8 + available - x);
                }
                statusCombo.SetBounds(x, y + (rowHeight - statusCombo.Height) / 2, statusWidth, statusCombo.Height);
                y += rowHeight + 8;
                folderLabel.SetBounds(8, y, available, 16);
                y += 22;
                // Setting Height raises Resize; the nested LayoutTopPanel call returns at once
                // because inTopLayout is still true.
                if (panel.Height != y)
                {
                    panel.Height = y;
                }
            }
            catch
            {
            }
            finally
            {
                inTopLayout = false;
            }
        }

        /// <summary>
        /// Width of the control's text as rendered in its font; if measuring fails, the control's
        /// current width is used.
        /// </summary>
        private static int TextWidth(Control control)
        {
            try
            {
                Size size = TextRenderer.MeasureText(control.Text, control.Font);
                return size.Width;
            }
            catch
            {
                return control.Width;
            }
        }

        /// <summary>
        /// AutoSize is on, so the given width only holds until the label sizes itself to its text.
        /// </summary>
        private static Label MakeLabel(string text, int left, int top, int width)
        {
            return new Label
            {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = 18,
                AutoSize = true,
                ForeColor = Color.FromArgb(70, 70, 70),
            };
        }

        private static Label MakeHeader(string text, DockStyle dock, int height)
        {
            return new Label
            {
                Text = text,
                Dock = dock,
                Height = height,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                ForeColor = Color.FromArgb(70, 70, 70),
                BackColor = Color.White,
                AutoEllipsis = true,
            };
        }

        /// <summary>
        /// Flat button with the shared font; only white buttons get a 1-pixel border, all others
        /// none.
        /// </summary>
        private static Button MakeButton(string text, int left, int top, int width, int height, Color backColor, Color foreColor)
        {
            return new Button
            {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                FlatStyle = FlatStyle.Flat,
                BackColor = backColor,
                ForeColor = foreColor,
                Font = new Font("微软雅黑", 9f),
                FlatAppearance =
                {
                    BorderSize = (backColor == Color.White) ? 1 : 0,
                },
            };
        }

        /// <summary>
        /// Reads the image and output roots from ai_config.ini. Missing keys become empty strings,
        /// and any error resets both to empty, which ReloadItems then reports as an unavailable
        /// library.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                WELNEREXConfig welneRexConfig = new WELNEREXConfig("ai_config.ini");
                imageFolder = (welneRexConfig.get("img_dir") ?? "").Trim();
                outputFolder = (welneRexConfig.get("prompt_dir") ?? "").Trim();
            }
            catch (Exception ex)
            {
                AppGuard.Log("读取AI设置失败,使用默认", ex);
                imageFolder = "";
                outputFolder = "";
            }
        }

        /// <summary>
        /// Rebuilds the combo with manual entry at index 0 and the templates in load order after
        /// it. When selectName equals a template name exactly, that template is selected at index
        /// i+1; otherwise index 0. Setting SelectedIndex fires ApplySelectedTemplate, so a matched
        /// template replaces the prompt text, while index 0 leaves the box as it was.
        /// </summary>
        private void LoadTemplates(string selectName = null)
        {
            templateCombo.Items.Clear();
            templates.Clear();
            templateCombo.Items.Add("(手输标题要求)");
            List<QueryTplLib.Item> list = QueryTplLib.Load();
            int selectedIndex = 0;
            for (int i = 0; i < list.Count; i++)
            {
                templates.Add(new TemplateEntry
                {
                    Name = list[i].name,
                    Text = list[i].text,
                });
                templateCombo.Items.Add(list[i].name);
                if (!string.IsNullOrEmpty(selectName) && string.Equals(list[i].name, selectName, StringComparison.Ordinal))
                {
                    selectedIndex = i + 1;
                }
            }
            if (templateCombo.Items.Count > 0)
            {
                templateCombo.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Opens the template library editor modally. On OK with a picked name, the templates are
        /// reloaded and that entry is selected; errors are logged and the user is pointed to the
        /// template file to edit by hand.
        /// </summary>
        private void OpenTemplateEditor()
        {
            try
            {
                using (QueryTplEditForm queryTplEditForm = new QueryTplEditForm())
                {
                    if (queryTplEditForm.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(queryTplEditForm.PickedName))
                    {
                        LoadTemplates(queryTplEditForm.PickedName);
                    }
                }
            }
            catch (Exception ex)
            {
                AppGuard.Log("打开提问库管理失败", ex);
                MessageBox.Show(this, "无法打开标题要求库管理 可手动编辑文件:quick_query_templates.txt", "AI起标题", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Index 0 (manual entry) or an index past the list leaves the prompt unchanged. Otherwise
        /// the template text is copied in and the caret moves to the start.
        /// </summary>
        private void ApplySelectedTemplate()
        {
            int index = templateCombo.SelectedIndex;
            if (index <= 0 || index > templates.Count)
            {
                return;
            }
            suppressPromptSync = true;
            try
            {
                promptTextBox.Text = templates[index - 1].Text;
                promptTextBox.SelectionStart = 0;
            }
            finally
            {
                suppressPromptSync = false;
            }
        }

        /// <summary>
        /// When a template is selected and the user's text no longer equals it, the combo drops
        /// back to manual entry; that fires ApplySelectedTemplate, which does nothing for index 0.
        /// Text identical to the template keeps the template selected.
        /// </summary>
        private void OnPromptEdited()
        {
            if (suppressPromptSync)
            {
                return;
            }
            int selectedIndex = templateCombo.SelectedIndex;
            string text = ((selectedIndex > 0 && selectedIndex <= templates.Count) ? templates[selectedIndex - 1].Text : null);
            if (selectedIndex > 0)
            {
                string text2 = promptTextBox.Text ?? "";
                if (text2 != text)
                {
                    templateCombo.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// A style counts as done when outputFolder\group\styleNo.txt exists, the same path
        /// WriteOutputFile writes; an empty group maps to (未分档). No output folder or no style
        /// number means not done.
        /// </summary>
        private bool HasOutputFile(string styleNo, string folderName)
        {
            if (string.IsNullOrEmpty(outputFolder) || string.IsNullOrEmpty(styleNo))
            {
                return false;
            }
            if (string.IsNullOrEmpty(folderName))
            {
                folderName = "(未分档)";
            }
            try
            {
                return File.Exists(Path.Combine(Path.Combine(outputFolder, folderName), styleNo + ".txt"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rescans from scratch: rereads settings, clears allItems and records the scan date. A
        /// missing root still runs ApplyFilter so the list empties. A scan error is logged and the
        /// items found before it are kept.
        /// </summary>
        internal void ReloadItems()
        {
            loadedDate = DateTime.Now.Date;
            LoadSettings();
            allItems.Clear();
            if (string.IsNullOrEmpty(imageFolder) || !Directory.Exists(imageFolder))
            {
                folderLabel.Text = "本地图片库文件夹不可用" + (string.IsNullOrEmpty(imageFolder) ? "请先点击图片菜单:本地-AI批量起标题 设定图片所在文件夹后再进入" : ("\"" + imageFolder + "\"文件夹不存在或未设定 请确认图片在本地images文件夹,然后点击图片菜单:本地-AI批量起标题"));
                summaryLabel.Text = "未找到图片,无法生成标题";
                ApplyFilter();
                return;
            }
            folderLabel.Text = "本地图片库文件夹:" + imageFolder;
            try
            {
                // Every nested directory is visited, the date folders included; a directory
                // becomes an item only when FindMainImage finds a "主图-" file in it.
                string[] directories = Directory.GetDirectories(imageFolder, "*", SearchOption.AllDirectories);
                foreach (string directory in directories)
                {
                    string imagePath = FindMainImage(directory);
                    if (!string.IsNullOrEmpty(imagePath))
                    {
                        string fileName = Path.GetFileName(directory);
                        // Strips a leading number and an optional separator. Example: "12、ABC"
                        // becomes "ABC"; a name made only of digits strips to empty and keeps the
                        // full name.
                        string title = Regex.Replace(fileName, "^\\s*\\d+[\\.、．]?\\s*", "");
                        if (title.Length == 0)
                        {
                            title = fileName;
                        }
                        // Path relative to the root. Example: root\D\S gives Category D, Group S
                        // and SubPath S; root\D\S\X gives Group S and SubPath "S/X"; a folder
                        // directly under the root gets its own name for all three.
                        string relative = directory.Substring(imageFolder.Length).Trim(new char[2]
                        {
                            '\\',
                            '/'
                        });
                        string[] parts = relative.Split(new char[2]
                        {
                            '\\',
                            '/'
                        });
                        string subPath = ((parts.Length > 1) ? string.Join("/", parts, 1, parts.Length - 1) : relative);
                        string category = ((parts.Length != 0) ? parts[0] : "");
                        string group = ((parts.Length > 1) ? parts[1] : ((parts.Length != 0) ? parts[0] : ""));
                        // The done check uses the group name, so nested folders under one group
                        // share its output folder.
                        bool isDone = HasOutputFile(title, group);
                        allItems.Add(new TitleItem
                        {
                            Title = title,
                            FileName = fileName,
                            SubPath = subPath,
                            Category = category,
                            Group = group,
                            ImagePath = imagePath,
                            IsDone = isDone,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                AppGuard.Log("扫描图片库文件夹失败: " + imageFolder, ex);
            }
            RebuildGroupCombo();
            ApplyFilter();
        }

        /// <summary>
        /// Rebuilds the group combo from the distinct non-empty groups in ordinal order, after the
        /// all-groups entry at 0, then reselects the previous group if it still exists. Each
        /// SelectedIndex change fires ApplyFilter through the combo handler.
        /// </summary>
        private void RebuildGroupCombo()
        {
            suppressFilter = true;
            try
            {
            }
            finally
            {
                suppressFilter = false;
            }
            // Read before Items.Clear wipes the selection; null when all groups were shown.
            string previous = ((groupCombo.SelectedIndex > 0) ? groupCombo.Text : null);
            SortedSet<string> sortedSet = new SortedSet<string>(StringComparer.Ordinal);
            foreach (TitleItem item in allItems)
            {
                if (!string.IsNullOrEmpty(item.Group))
                {
                    sortedSet.Add(item.Group);
                }
            }
            groupCombo.Items.Clear();
            groupCombo.Items.Add("(全部款式号)");
            foreach (string group in sortedSet)
            {
                groupCombo.Items.Add(group);
            }
            groupCombo.SelectedIndex = 0;
            SelectComboText(groupCombo, previous);
        }

        /// <summary>
        /// Selects the first item after index 0 whose text equals value exactly. An empty value or
        /// no match leaves the selection unchanged.
        /// </summary>
        private static void SelectComboText(ComboBox combo, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            for (int i = 1; i < combo.Items.Count; i++)
            {
                if (string.Equals(combo.Items[i].ToString(), value, StringComparison.Ordinal))
                {
                    combo.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Rebuilds filteredItems and the list rows from allItems, restores ticks from checkedKeys,
        /// resets the range boxes to the full list and selects the first row when none is selected.
        /// Returns early while controls are still being built.
        /// </summary>
        private void ApplyFilter()
        {
            if (suppressFilter)
            {
                return;
            }
            if (fromDatePicker == null || toDatePicker == null || itemList == null || statusCombo == null)
            {
                return;
            }
            // Dates are compared as yyyy-MM-dd strings, where ordinal order matches calendar
            // order; a reversed range is swapped.
            string from = fromDatePicker.Value.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            string to = toDatePicker.Value.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            if (string.CompareOrdinal(from, to) > 0)
            {
                string swap = from;
                from = to;
                to = swap;
            }
            string group = ((groupCombo.SelectedIndex > 0) ? groupCombo.Text : null);
            int statusFilter = statusCombo.SelectedIndex;
            if (statusFilter < 0)
            {
                statusFilter = 0;
            }
            filteredItems.Clear();
            foreach (TitleItem item in allItems)
            {
                // An item's date is its Category, the top folder name, only when that has
                // yyyy-MM-dd form. Because from and to are always set here, an item whose top
                // folder is not such a date never passes the filter.
                string date = item.Category;
                if (date == null || !Regex.IsMatch(date, "^\\d{4}-\\d{2}-\\d{2}$"))
                {
                    date = null;
                }
                if (from != null && (date == null || string.CompareOrdinal(date, from) < 0))
                {
                    continue;
                }
                if (to != null && (date == null || string.CompareOrdinal(date, to) > 0))
                {
                    continue;
                }
                if (group != null && !string.Equals(item.Group, group, StringComparison.Ordinal))
                {
                    continue;
                }
                // Status filter 1 keeps pending items only, 2 keeps done items only, 0 keeps all.
                if (statusFilter == 1 && item.IsDone)
                {
                    continue;
                }
                if (statusFilter == 2 && !item.IsDone)
                {
                    continue;
                }
                filteredItems.Add(item);
            }
            // The cost cells below read pointsByStyle, so history is reloaded first.
            LoadPointsHistory();
            // Adding rows with Checked set would raise ItemChecked; suppressing it keeps
            // checkedKeys unchanged while the rows are rebuilt.
            suppressCheckEvents = true;
            itemList.BeginUpdate();
            itemList.Items.Clear();
            foreach (TitleItem item2 in filteredItems)
            {
                // Columns: folder name (the title when empty), SubPath, state text and cost text.
                ListViewItem listViewItem = new ListViewItem(new string[4]
                {
                    (string.IsNullOrEmpty(item2.FileName) ? item2.Title : item2.FileName),
                    item2.SubPath,
                    item2.IsDone ? "已处理" : "待处理",
                    CostText(item2),
                });
                if (item2.IsDone)
                {
                    listViewItem.ForeColor = Color.FromArgb(150, 150, 150);
                }
                listViewItem.Tag = item2;
                listViewItem.Checked = checkedKeys.Contains(item2.Title);
                itemList.Items.Add(listViewItem);
            }
            itemList.EndUpdate();
            suppressCheckEvents = false;
            // Maximum is raised before Value is set, so setting Value to count stays in range; an
            // empty list still gets a range of 1.
            int count = Math.Max(1, filteredItems.Count);
            rangeFromUpDown.Maximum = count;
            rangeToUpDown.Maximum = count;
            rangeFromUpDown.Value = 1m;
            rangeToUpDown.Value = count;
            UpdateSummary();
            // The empty-library message only appears when the scan found nothing at all, not when
            // filters hide everything.
            statusLabel.Text = ((allItems.Count == 0) ? "当前本地图片库文件夹下没有提取到任何款式号" : "");
            if (itemList.Items.Count > 0 && itemList.SelectedItems.Count == 0)
            {
                itemList.Items[0].Selected = true;
            }
        }

        /// <summary>
        /// Returns the first open Form1, or null when none is open or the enumeration throws.
        /// </summary>
        private static Form1 FindMainForm()
        {
            try
            {
                foreach (object openForm in Application.OpenForms)
                {
                    Form1 form = openForm as Form1;
                    if (form != null)
                    {
                        return form;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// The main form's session balance, or -1 when there is no main form, no session or an
        /// error.
        /// </summary>
        private static double CurrentPoints()
        {
            try
            {
                Form1 form = FindMainForm();
                return (form != null && form.Session != null) ? form.Session.Points : (-1.0);
            }
            catch
            {
                return -1.0;
            }
        }

        /// <summary>
        /// After a run, writes the starting and current balance to every queued draft id, reports
        /// the estimated spend (count times configured points), refreshes the cost column on the UI
        /// thread and asks the main form to refresh its balance. Runs on the last worker thread.
        /// When count is 0 or the configured price is not positive it returns early, and the draft
        /// queue stays filled until the next run clears it.
        /// </summary>
        private void SettlePoints(int count)
        {
            try
            {
                if (count <= 0)
                {
                    return;
                }
                double pointsEach = 0.0;
                try
                {
                    pointsEach = AiProjects.Get("ai_title_batch").Points;
                }
                catch
                {
                }
                if (pointsEach <= 0.0)
                {
                    return;
                }
                double beforePoints = pointsBeforeRun;
                double afterPoints = CurrentPoints();
                long[] draftIds;
                lock (pendingDraftIds)
                {
                    // Copied and cleared under the lock; the AIHistory calls then run outside it.
                    draftIds = pendingDraftIds.ToArray();
                    pendingDraftIds.Clear();
                }
                foreach (long draftId in draftIds)
                {
                    try
                    {
                        AIHistory.SetBalance(draftId, beforePoints, afterPoints);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    AppGuard.Note("AI起标题成功写回标题 " + count + " 张,每张约扣 " + pointsEach.ToString("0.#") + " 个积分;服务器记录为准。");
                }
                catch
                {
                }
                try
                {
                    // Example: 4 successes at 2.5 points each reports 10.
                    AppendOutput("AI起标题成功:" + count + " 张,每张约扣 " + pointsEach.ToString("0.#") + " 积分/个 = " + (pointsEach * (double)count).ToString("0.#") + " 积分;服务器任务记录为准。");
                }
                catch
                {
                }
                try
                {
                    // Queued to the UI thread, since this method runs on a worker thread and
                    // RefreshCosts touches the list.
                    PostToUi(RefreshCostsNow);
                }
                catch
                {
                }
                Form1 form = FindMainForm();
                if (form != null)
                {
                    try
                    {
                        form.RefreshPointsFromServer();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps style number to points using history rows whose Status is 4 and whose Points are
        /// positive. The first row met for a style wins and later ones are ignored; an error leaves
        /// whatever was added before it.
        /// </summary>
        private void LoadPointsHistory()
        {
            pointsByStyle.Clear();
            try
            {
                foreach (AIHistoryRow item in AIHistory.All())
                {
                    if (item != null && item.Status == 4 && !(item.Points <= 0.0))
                    {
                        string text = (item.PatternNo ?? "").Trim();
                        if (text.Length != 0 && !pointsByStyle.ContainsKey(text))
                        {
                            pointsByStyle[text] = item.Points;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cost text only for done items with a positive recorded cost, formatted with at most one
        /// decimal; otherwise empty.
        /// </summary>
        private string CostText(TitleItem item)
        {
            if (item == null || !item.IsDone)
            {
                return "";
            }
            double result;
            if (pointsByStyle.TryGetValue((item.Title ?? "").Trim(), out result) && result > 0.0)
            {
                return result.ToString("0.#");
            }
            return "";
        }

        /// <summary>
        /// Reloads history and rewrites the cost cell of each visible row in place without
        /// rebuilding the list, then refreshes the summary.
        /// </summary>
        private void RefreshCosts()
        {
            try
            {
                LoadPointsHistory();
                foreach (ListViewItem row in itemList.Items)
                {
                    TitleItem item = row.Tag as TitleItem;
                    if (item != null && row.SubItems.Count >= 4)
                    {
                        row.SubItems[3].Text = CostText(item);
                    }
                }
                UpdateSummary();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts: done total from allItems, pending and spent points over filteredItems, ticked
        /// over visible rows. Returns early while controls are still being built.
        /// </summary>
        private void UpdateSummary()
        {
            if (summaryLabel == null || itemList == null || filteredItems == null || allItems == null)
            {
                return;
            }
            try
            {
                int pendingAll = 0;
                int pendingFiltered = 0;
                int checkedCount = 0;
                double spent = 0.0;
                foreach (TitleItem item in allItems)
                {
                    if (!item.IsDone)
                    {
                        pendingAll++;
                    }
                }
                foreach (TitleItem item2 in filteredItems)
                {
                    if (!item2.IsDone)
                    {
                        pendingFiltered++;
                    }
                }
                foreach (TitleItem item3 in filteredItems)
                {
                    if (item3.IsDone)
                    {
                        double value;
                        if (pointsByStyle.TryGetValue((item3.Title ?? "").Trim(), out value))
                        {
                            spent += value;
                        }
                    }
                }
                foreach (ListViewItem item4 in itemList.Items)
                {
                    if (item4.Checked)
                    {
                        checkedCount++;
                    }
                }
                summaryLabel.Text = "统计:本地款式号共" + allItems.Count + ",时间|状态筛选后共" + filteredItems.Count + " 已处理" + (allItems.Count - pendingAll) + " 费用约" + spent.ToString("0.#") + " 积分,之后" + pendingFiltered + " 待生成,已勾选" + checkedCount;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ticks or unticks rows first through last, 1-based and inclusive, clamped to the list,
        /// and mirrors each change into checkedKeys. An empty list or an empty range does nothing.
        /// Example: 3..99 on a 10-row list covers rows 3 to 10.
        /// </summary>
        private void CheckRange(int first, int last, bool check)
        {
            if (itemList.Items.Count == 0)
            {
                return;
            }
            if (first < 1)
            {
                first = 1;
            }
            if (last > itemList.Items.Count)
            {
                last = itemList.Items.Count;
            }
            if (first > last)
            {
                return;
            }
            suppressCheckEvents = true;
            for (int i = first - 1; i <= last - 1; i++)
            {
                itemList.Items[i].Checked = check;
                TitleItem item = itemList.Items[i].Tag as TitleItem;
                if (item != null)
                {
                    if (check)
                    {
                        checkedKeys.Add(item.Title);
                    }
                    else
                    {
                        checkedKeys.Remove(item.Title);
                    }
                }
            }
            suppressCheckEvents = false;
            UpdateSummary();
        }

        /// <summary>
        /// Flips every visible row's tick and mirrors it into checkedKeys; rows hidden by the
        /// filter are untouched.
        /// </summary>
        private void InvertChecks()
        {
            suppressCheckEvents = true;
            foreach (ListViewItem row in itemList.Items)
            {
                row.Checked = !row.Checked;
                TitleItem item = row.Tag as TitleItem;
                if (item != null)
                {
                    if (row.Checked)
                    {
                        checkedKeys.Add(item.Title);
                    }
                    else
                    {
                        checkedKeys.Remove(item.Title);
                    }
                }
            }
            suppressCheckEvents = false;
            UpdateSummary();
        }

        /// <summary>
        /// Picks the main image among files whose name contains "主图-": the lowest first run of
        /// digits in the name wins, ties go to the ordinally smaller name, and a name without
        /// digits ranks last. Example: "主图-3.jpg" beats "主图-12.jpg". No such file, or a listing
        /// error, gives null and ReloadItems skips the folder.
        /// </summary>
        private static string FindMainImage(string folder)
        {
            try
            {
                string result = null;
                int bestNumber = int.MaxValue;
                string bestName = null;
                string[] files = Directory.GetFiles(folder);
                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);
                    if (fileName.IndexOf("主图-", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        int number = int.MaxValue;
                        Match match = Regex.Match(fileName, "(\\d+)");
                        if (match.Success)
                        {
                            // A digit run too long for int fails to parse, and TryParse then
                            // leaves number at 0, which ranks first.
                            int.TryParse(match.Groups[1].Value, out number);
                        }
                        string right = fileName;
                        if (result == null || number < bestNumber || (number == bestNumber && string.CompareOrdinal(right, bestName) < 0))
                        {
                            result = file;
                            bestNumber = number;
                            bestName = right;
                        }
                    }
                }
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The selected row index maps straight into filteredItems because ApplyFilter adds rows in
        /// that order.
        /// </summary>
        private void ShowPreview()
        {
            if (itemList.SelectedItems.Count == 0)
            {
                return;
            }
            int index = itemList.SelectedIndices[0];
            if (index < 0 || index >= filteredItems.Count)
            {
                return;
            }
            if (previewTitleLabel != null)
            {
                previewTitleLabel.Text = "图片预览:" + filteredItems[index].Title + "(按文件名最前数字排序,填\"主图-\"优先)";
            }
            string imagePath = filteredItems[index].ImagePath;
            try
            {
                Image image = previewBox.Image;
                if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                {
                    previewBox.Image = null;
                    if (image != null)
                    {
                        try
                        {
                            image.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    return;
                }
                // The image is decoded from a read-only stream and copied into a new Bitmap, so
                // the file is closed once the using blocks end. The previous image is disposed
                // only after the new one is shown; a missing file clears the preview.
                using (FileStream stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (Image image2 = Image.FromStream(stream))
                    {
                        previewBox.Image = new Bitmap(image2);
                    }
                }
                if (image != null)
                {
                    try
                    {
                        image.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                previewBox.Image = null;
                AppGuard.Log("图片预览失败" + imagePath, ex);
            }
        }

        /// <summary>
        /// With batch set, works on ticked rows; otherwise on one style. While a run is active only
        /// a batch call acts, and it only requests a stop. Otherwise it checks login and prompt,
        /// builds the work list, confirms the estimated cost, records the starting balance and
        /// starts the worker threads.
        /// </summary>
        private void StartGeneration(bool batch)
        {
            if (running)
            {
                if (batch)
                {
                    stopRequested = true;
                    SetDetail("收到停止请求 正在停止...");
                    SetStatus("停止中...");
                }
                return;
            }
            if (ApiSession.Uid <= 0)
            {
                statusLabel.Text = "请先登录";
                return;
            }
            if (string.IsNullOrWhiteSpace(promptTextBox.Text))
            {
                statusLabel.Text = "请先填写标题要求";
                MessageBox.Show(this, "请先在右侧下方填写标题要求(返回什么、几个、禁用什么)", "AI起标题", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            List<TitleItem> list = new List<TitleItem>();
            if (batch)
            {
                foreach (ListViewItem row in itemList.Items)
                {
                    if (!row.Checked)
                    {
                        continue;
                    }
                    TitleItem rowItem = row.Tag as TitleItem;
                    // Done styles are left out unless regenerate is ticked.
                    if (rowItem != null && (!rowItem.IsDone || regenerateCheckBox.Checked))
                    {
                        list.Add(rowItem);
                    }
                }
                if (list.Count == 0)
                {
                    statusLabel.Text = "请至少勾选一个款式号";
                    return;
                }
            }
            else
            {
                TitleItem selected = null;
                if (itemList.SelectedItems.Count > 0)
                {
                    selected = itemList.SelectedItems[0].Tag as TitleItem;
                }
                if (selected == null)
                {
                    foreach (ListViewItem row2 in itemList.Items)
                    {
                        if (row2.Checked)
                        {
                            selected = row2.Tag as TitleItem;
                            break;
                        }
                    }
                }
                if (selected == null)
                {
                    statusLabel.Text = "请在列表中选中(或勾选)一个款式号";
                    return;
                }
                // A single done style needs regenerate ticked; otherwise nothing starts and the
                // status says why.
                if (selected.IsDone && !regenerateCheckBox.Checked)
                {
                    statusLabel.Text = selected.Title + "已生成标题 如需重跑请勾选重新生成";
                    return;
                }
                list.Add(selected);
            }
            string prompt = (promptTextBox.Text ?? "").Trim();
            int concurrency = 1;
            try
            {
                concurrency = (int)concurrencyUpDown.Value;
            }
            catch
            {
            }
            AiProjects.Img("ai_title_batch");
            AiProjects.Proj proj = AiProjects.Get("ai_title_batch");
            // A non-positive configured price is shown as 1 per style. Example: 8 styles at 2.5
            // points each shows an estimate of 20.
            double pointsEach = ((proj.Points > 0.0) ? proj.Points : 1.0);
            long projectId = proj.ProjectId;
            string projectName = "AI起标题(批量)";
            string styleList = "";
            // The confirmation names at most the first five styles and the first 60 characters of
            // the prompt.
            for (int j = 0; j < list.Count && j < 5; j++)
            {
                styleList = styleList + ((j > 0) ? " | " : "") + list[j].Title;
            }
            string promptPreview = ((prompt.Length > 60) ? (prompt.Substring(0, 60) + "...") : prompt);
            string message = "将按款式号算费:\n\n共 " + list.Count + " 个款式号 x " + pointsEach.ToString("0.#") + " 积分/个 = 预计约扣 " + (list.Count * pointsEach).ToString("0.#") + " 个积分\n(最终以余额变化为准)\n\n" + projectName + "\n每组 " + Math.Max(1, Math.Min(concurrency, list.Count)).ToString() + " 个\n含提示词:" + promptPreview + "\n款式号:" + styleList + ((list.Count > 5) ? ("等" + list.Count.ToString() + "个款式号") : "") + "\n\n确认继续?等待完毕才可以关闭窗口!";
            // The default button is Cancel; any answer other than OK returns before any state
            // changes.
            if (MessageBox.Show(this, message, "确认AI起标题", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                statusLabel.Text = "已取消";
                return;
            }
            // From here running is true, so start calls are ignored and the batch button only
            // requests a stop, until the final posted cleanup clears it.
            running = true;
            stopRequested = false;
            Form1 mainForm = FindMainForm();
            bool synced = false;
            if (mainForm != null)
            {
                try
                {
                    // Asks the main form to refresh the balance synchronously with 5000 as
                    // argument; pointsBeforeRun is read after it, so it includes the refresh when
                    // that succeeded.
                    synced = mainForm.RefreshPointsFromServerSync(5000);
                }
                catch
                {
                }
            }
            pointsSyncedBeforeRun = synced;
            pointsBeforeRun = CurrentPoints();
            // Drafts left from an earlier run are dropped so SettlePoints only sees this run's
            // ids.
            lock (pendingDraftIds)
            {
                pendingDraftIds.Clear();
            }
            startButton.Enabled = false;
            reloadButton.Enabled = false;
            fromDatePicker.Enabled = false;
            toDatePicker.Enabled = false;
            groupCombo.Enabled = false;
            closeButton.Text = "停止";
            int total = list.Count;
            // Example: concurrency 4 with 2 styles starts 2 workers.
            int workerCount = Math.Max(1, Math.Min(concurrency, total));
            PostToUi(delegate
            {
                progressBar.Value = 0;
                progressBar.Maximum = total;
            });
            SetDetail("开始批量 " + total.ToString() + " 个款式号 并发 " + workerCount.ToString() + " 路");
            // gate guards next and current; the counters change only through Interlocked; workers
            // counts live threads, and the one that brings it to 0 performs the final cleanup.
            object gate = new object();
            int next = 0;
            int succeeded = 0;
            int failed = 0;
            int canceled = 0;
            int processed = 0;
            int workers = workerCount;
            int hadError = 0;
            TitleItem current = null;
            // Worker loop: claim the next index under gate, run one job, record the result,
            // advance progress, wait the interval, and repeat until the list is used up or a stop
            // is requested.
            ThreadStart workerStart = delegate ()
            {
                int interval = 0;
                try
                {
                    // The interval is read once when each worker starts.
                    interval = (int)intervalUpDown.Value;
                }
                catch
                {
                }
                string currentTitle = "";
                bool inFlight = false;
                bool finished = false;
                try
                {
                    while (true)
                    {
                        int index;
                        lock (gate)
                        {
                            // Stop is checked only here and in the wait below; a job already
                            // submitted runs to the end.
                            if (stopRequested || next >= total)
                            {
                                return;
                            }
                            index = next;
                            next++;
                        }
                        TitleItem item = list[index];
                        int position = index + 1;
                        lock (gate)
                        {
                            current = item;
                        }
                        currentTitle = item.Title;
                        // inFlight and finished let the outer catch count an item as failed when
                        // an exception escapes before its finally block completes.
                        inFlight = true;
                        finished = false;
                        try
                        {
                            // Selecting the item also refreshes the preview; with several workers
                            // the selection follows whichever item was claimed last.
                            PostToUi(delegate
                            {
                                SelectItem(item, true);
                            });
                        }
                        catch
                        {
                        }
                        bool itemSucceeded = false;
                        try
                        {
                            try
                            {
                                SetStatus("[" + position + "/" + total + "]" + item.Title + " 请求中...");
                                SetDetail("[" + position + "/" + total + "]" + item.Title + " 请求提交");
                                // Progress callback. A negative server state reports a missing job
                                // and returns. Otherwise states 6, 0, 1 and the rest get different
                                // labels, with state 0 shown by elapsed seconds as under 5, under
                                // 20 or longer.
                                Action<AiTitleStage> onStage = delegate(AiTitleStage stage)
                                {
                                    if (stage.ServerState < 0)
                                    {
                                        SetDetail(" 任务 " + stage.JobId + " 不存在,跳级结束");
                                        return;
                                    }
                                    string state = ((stage.ServerState == 6) ? "已取消" : ((stage.ServerState == 0) ? ((stage.Seconds < 5) ? "排队中" : ((stage.Seconds < 20) ? "已排队" : "处理中")) : ((stage.ServerState == 1) ? "已完成(正在回收图片...)" : "已完成")));
                                    SetDetailExtra("[" + position + "/" + total + "]" + item.Title + " 请求中 " + stage.Seconds + "秒 (" + state + " 积分 " + stage.JobId);
                                    SetStatus("[" + position + "/" + total + "]" + item.Title + " 服务器任务 " + stage.Seconds + "秒 (积分 " + stage.JobId + ")");
                                };
                                // Called with the generated text, which is written to the output
                                // file; exceptions from the write propagate out of the callback.
                                Func<string, string> onText = delegate(string generated)
                                {
                                    WriteOutputFile(item, generated);
                                    return null;
                                };
                                // Blocks this worker thread until the job ends.
                                AiTitleRunResult result = AiTitlePipeline.RunOne(item.ImagePath, prompt, projectId, null, onStage, item.Title, onText);
                                // A positive job id switches the progress bar to marquee until the
                                // item's finally block restores it.
                                if (result.JobId > 0)
                                {
                                    SetDetail("[" + position + "/" + total + "]" + item.Title + " 已交给服务器 积分 " + result.JobId + " 不同尺寸批量可并发 请稍后...");
                                    PostToUi(delegate
                                    {
                                        try
                                        {
                                            progressBar.Style = ProgressBarStyle.Marquee;
                                        }
                                        catch
                                        {
                                        }
                                    });
                                }
                                // Success queues the draft id for SettlePoints and marks the item
                                // done; a failure while marking is logged, but the item still
                                // counts as a success.
                                if (result.Ok)
                                {
                                    itemSucceeded = true;
                                    if (result.DraftId > 0)
                                    {
                                        lock (pendingDraftIds)
                                        {
                                            pendingDraftIds.Add(result.DraftId);
                                        }
                                    }
                                    try
                                    {
                                        MarkItemDone(item, result.Title);
                                    }
                                    catch (Exception ex3)
                                    {
                                        AppGuard.Log("写图片SEO缓存失败" + item.Title, ex3);
                                    }
                                    AppendOutput("[成功] " + item.Title + ": " + result.Title + " (本次预计约扣" + AiProjects.Get("ai_title_batch").Points.ToString("0.#") + "积分 实扣以服务器任务为准)");
                                    SetDetail("[成功] " + item.Title + " 已保存 Amazon导出_" + (string.IsNullOrEmpty(item.Group) ? "(未分档)" : item.Group) + "\\" + item.Title + ".txt");
                                    SetStatus("[" + position + "/" + total + "]" + item.Title + " 成功 已保存 " + (string.IsNullOrEmpty(item.Group) ? "(未分档)" : item.Group) + "\\" + item.Title + ".txt");
                                }
                                else if (!string.IsNullOrEmpty(result.SaveError))
                                {
                                    // Text was generated but saving failed: counted as a failure,
                                    // and the generated text is shown and written to the daily log
                                    // under the style title.
                                    Interlocked.Increment(ref failed);
                                    AppendOutput("[失败] " + item.Title + ": " + result.SaveError + " (标题已生成 详见下方大文本框)");
                                    AppendOutput(result.Title);
                                    try
                                    {
                                        WriteLog(item.Title, result.Title);
                                    }
                                    catch (Exception ex4)
                                    {
                                        AppGuard.Note("保存生成内容失败 " + ex4.Message);
                                    }
                                    SetDetail("[失败] " + item.Title + ": " + result.SaveError);
                                }
                                else if (result.Canceled)
                                {
                                    // Canceled jobs are counted apart from failures and shown with
                                    // their error text.
                                    Interlocked.Increment(ref canceled);
                                    AppendOutput("[已取消] " + item.Title + ": " + result.Error);
                                    SetDetail("[已取消] " + item.Title + ": " + result.Error);
                                }
                                else
                                {
                                    Interlocked.Increment(ref failed);
                                    AppendOutput("[失败] " + item.Title + ": " + result.Error);
                                    SetDetail("[失败] " + item.Title + ": " + result.Error);
                                    // Failures without a server job id are also noted through
                                    // AppGuard.
                                    if (!string.IsNullOrEmpty(result.Error) && result.JobId <= 0)
                                    {
                                        AppGuard.Note("AI起标题无服务器记录失败 " + item.Title + ": " + result.Error);
                                    }
                                }
                            }
                            catch (Exception ex5)
                            {
                                // Exceptions from RunOne or from handling its result count as
                                // failures, and the loop moves on to the next item.
                                Interlocked.Increment(ref failed);
                                AppendOutput("[失败] " + item.Title + ": " + ex5.Message);
                                SetDetail("[失败] " + item.Title + ": " + ex5.Message);
                                AppGuard.Log("AI起标题无服务器记录失败 " + item.Title, ex5);
                            }
                        }
                        finally
                        {
                            // Runs for every claimed item whatever the outcome, so processed and
                            // the progress bar always advance by one per item.
                            if (itemSucceeded)
                            {
                                Interlocked.Increment(ref succeeded);
                            }
                            int progress = Interlocked.Increment(ref processed);
                            PostToUi(delegate
                            {
                                try
                                {
                                    progressBar.Style = ProgressBarStyle.Blocks;
                                }
                                catch
                                {
                                }
                                try
                                {
                                    progressBar.Value = Math.Min(progress, progressBar.Maximum);
                                }
                                catch
                                {
                                }
                            });
                            finished = true;
                            inFlight = false;
                            // Waits in 200 ms steps so a stop request cuts the wait short; the
                            // countdown updates on each whole second. Example: an interval of 3
                            // shows 3, then 2, then 1 second.
                            if (interval > 0 && !stopRequested)
                            {
                                for (int waited = 0; waited < interval * 1000 && !stopRequested; waited += 200)
                                {
                                    Thread.Sleep(200);
                                    if (waited % 1000 == 0)
                                    {
                                        SetDetailExtra("● 间隔等待" + (interval * 1000 - waited + 999) / 1000 + "秒后处理下一张款式号");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex8)
                {
                    // Reached only when an exception escapes the per-item handling; this worker
                    // then stops claiming items while the others continue.
                    AppGuard.Log("AI起标题工作线程异常", ex8);
                    if (inFlight && !finished)
                    {
                        Interlocked.Increment(ref failed);
                        int errorProgress = Interlocked.Increment(ref processed);
                        PostToUi(delegate
                        {
                            try
                            {
                                progressBar.Style = ProgressBarStyle.Blocks;
                            }
                            catch
                            {
                            }
                            try
                            {
                                progressBar.Value = Math.Min(errorProgress, progressBar.Maximum);
                            }
                            catch
                            {
                            }
                        });
                        AppendOutput("[失败] " + currentTitle + " 失败:" + ex8.Message + " (后续项目将继续处理)");
                    }
                    Interlocked.Exchange(ref hadError, 1);
                    AppendOutput("工作线程异常:" + ex8.Message);
                }
                finally
                {
                    // The last worker to exit builds the summary from the shared counters, posts
                    // the UI reset and settles points.
                    if (Interlocked.Decrement(ref workers) == 0)
                    {
                        int doneCount = succeeded;
                        int failedCount = failed;
                        int canceledCount = canceled;
                        TitleItem lastItem = current;
                        bool stopped = stopRequested;
                        // Items never processed because of a stop or worker errors. Example: 10
                        // total, 6 succeeded, 1 failed after a stop leaves 3, and the summary
                        // reads stopped.
                        int remaining = total - doneCount - failedCount - canceledCount;
                        if (remaining < 0)
                        {
                            remaining = 0;
                        }
                        string summary;
                        if (hadError == 0)
                        {
                            summary = ((remaining > 0) ? "已停止" : "全部完成") + ":成功" + doneCount + " 失败" + failedCount + ((canceledCount > 0) ? (" 已取消" + canceledCount) : "") + ((remaining > 0) ? (" 未处理" + remaining + " 个") : "");
                        }
                        else
                        {
                            summary = "工作线程异常结束:成功" + doneCount + " 失败" + failedCount + ((canceledCount > 0) ? (" 已取消" + canceledCount) : "") + " 未处理" + (total - doneCount - failedCount - canceledCount) + " 个";
                        }
                        if (stopped && remaining > 0)
                        {
                            summary = summary + " (已按要求停止)";
                        }
                        // Runs on the UI thread; clearing running here re-enables starting and the
                        // daily rescan.
                        PostToUi(delegate
                        {
                            try
                            {
                                running = false;
                                stopRequested = false;
                                startButton.Enabled = true;
                                reloadButton.Enabled = true;
                                fromDatePicker.Enabled = true;
                                toDatePicker.Enabled = true;
                                groupCombo.Enabled = true;
                                closeButton.Text = "关闭";
                                string nextTitle = null;
                                // In single mode, after an item that succeeded or failed, the next
                                // pending style is selected and its title shown.
                                if (!batch && lastItem != null && doneCount + failedCount > 0)
                                {
                                    nextTitle = SelectNextPending(lastItem);
                                }
                                statusLabel.Text = summary + ((nextTitle != null) ? (" 最近" + nextTitle) : "");
                                if (nextTitle != null)
                                {
                                    string tip = summary + " 最近" + nextTitle + " (已写入当前款、描述、图片缓存和Amazon导出_档位文件 可直接回次一路到此窗口 点:2.加载图片选款式号-加载图-改标题)";
                                    try
                                    {
                                        if (statusToolTip != null)
                                        {
                                            statusToolTip.SetToolTip(statusLabel, tip);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    SetDetail("● 本批全部完成:最近一个成功的" + nextTitle + " 标题已写入当前款式号、描述文案和图片SEO缓存 可到2. 加载图片选款式号查看 " + summary);
                                }
                            }
                            catch (Exception ex9)
                            {
                                AppGuard.Log("AI起标题完成界面更新失败", ex9);
                            }
                        });
                        // Called on this worker thread after the UI reset is queued, with the
                        // success count only.
                        SettlePoints(doneCount);
                    }
                }
            };
            // Background threads, so they do not keep the process alive if the application exits
            // mid-run.
            for (int i = 0; i < workerCount; i++)
            {
                Thread thread = new Thread(workerStart);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// Finds the row whose Tag is the item by reference, makes it the only selection, scrolls
        /// it into view and refreshes the preview; an item hidden by the filter changes nothing.
        /// </summary>
        private void SelectItem(TitleItem item, bool focus)
        {
            if (item == null)
            {
                return;
            }
            foreach (ListViewItem row in itemList.Items)
            {
                if (row.Tag == item)
                {
                    itemList.SelectedItems.Clear();
                    row.Selected = true;
                    if (focus)
                    {
                        row.Focused = true;
                    }
                    row.EnsureVisible();
                    ShowPreview();
                    break;
                }
            }
        }

        /// <summary>
        /// Searches rows after the given item for one not done, or any row when regenerate is
        /// ticked, then wraps round to the start; selects it and returns its title, or null.
        /// Example: with 5 rows and the item at index 3, index 4 is tried first, then 0 through 3.
        /// An item not in the list starts the search at 0.
        /// </summary>
        private string SelectNextPending(TitleItem after)
        {
            try
            {
                int count = itemList.Items.Count;
                if (count == 0)
                {
                    return null;
                }
                bool regenerate = regenerateCheckBox.Checked;
                int start = 0;
                if (after != null)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (itemList.Items[i].Tag == after)
                        {
                            start = i + 1;
                            break;
                        }
                    }
                }
                ListViewItem listViewItem = null;
                for (int pass = 0; pass < 2 && listViewItem == null; pass++)
                {
                    int from = ((pass == 0) ? start : 0);
                    int to = ((pass == 0) ? count : start);
                    for (int k = from; k < to; k++)
                    {
                        TitleItem candidate = itemList.Items[k].Tag as TitleItem;
                        if (candidate != null && (!candidate.IsDone || regenerate))
                        {
                            listViewItem = itemList.Items[k];
                            break;
                        }
                    }
                }
                if (listViewItem == null)
                {
                    return null;
                }
                TitleItem found = listViewItem.Tag as TitleItem;
                SelectItem(found, true);
                return (found != null) ? found.Title : null;
            }
            catch (Exception ex)
            {
                AppGuard.Log("跳到下一个款式号失败", ex);
                return null;
            }
        }

        /// <summary>
        /// Queues the action on the UI thread without waiting. When the form has no handle or is
        /// disposed, BeginInvoke throws and the action is dropped silently.
        /// </summary>
        private void PostToUi(Action action)
        {
            try
            {
                BeginInvoke(action);
            }
            catch
            {
            }
        }

        private void SetStatus(string text)
        {
            PostToUi(delegate
            {
                statusLabel.Text = text;
            });
        }

        /// <summary>
        /// Replaces the main line with a timestamped one and clears the extra line.
        /// </summary>
        private void SetDetail(string text)
        {
            detailMain = DateTime.Now.ToString("HH:mm:ss") + " " + text;
            detailExtra = "";
            ApplyDetail();
        }

        /// <summary>
        /// Sets a timestamped second line under the current main line.
        /// </summary>
        private void SetDetailExtra(string text)
        {
            detailExtra = DateTime.Now.ToString("HH:mm:ss") + " " + text;
            ApplyDetail();
        }

        /// <summary>
        /// Joins the two lines, skipping the newline when the main line is empty, and posts the
        /// result to detailLabel.
        /// </summary>
        private void ApplyDetail()
        {
            string text = detailMain;
            if (!string.IsNullOrEmpty(detailExtra))
            {
                text = ((text.Length > 0) ? (text + Environment.NewLine) : "") + detailExtra;
            }
            PostToUi(delegate
            {
                try
                {
                    if (detailLabel != null)
                    {
                        detailLabel.Text = text;
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Appends one line to the output box on the UI thread; ignored once the box is disposed.
        /// </summary>
        private void AppendOutput(string line)
        {
            PostToUi(delegate
            {
                try
                {
                    if (outputTextBox != null && !outputTextBox.IsDisposed)
                    {
                        outputTextBox.AppendText(line + Environment.NewLine);
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Writes outputFolder\group\title.txt, creating the folder and overwriting any earlier
        /// file, as UTF-8 without a byte order mark plus CRLF. Runs on a worker thread inside the
        /// onText callback; the file it leaves is what marks the style done on the next scan.
        /// </summary>
        private void WriteOutputFile(TitleItem item, string text)
        {
            string folderName = (string.IsNullOrEmpty(item.Group) ? "(未分档)" : item.Group);
            string path = Path.Combine(outputFolder, folderName);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, item.Title + ".txt"), text + "\r\n", new UTF8Encoding(false));
        }

        /// <summary>
        /// IsDone is set at once on the calling worker thread; the row texts and colour change
        /// later on the UI thread, for every row whose Tag is the item.
        /// </summary>
        private void MarkItemDone(TitleItem item, string title)
        {
            item.IsDone = true;
            PostToUi(delegate
            {
                foreach (ListViewItem row in itemList.Items)
                {
                    if (row.Tag as TitleItem == item)
                    {
                        row.SubItems[2].Text = "已处理";
                        row.SubItems[3].Text = "刚刚生成(见下方文本或本地图包.txt)";
                        row.ForeColor = Color.FromArgb(150, 150, 150);
                    }
                }
                UpdateSummary();
            });
        }

        /// <summary>
        /// Each minute, rescans when the date has changed and no run is active; a run that crosses
        /// midnight defers the rescan to the first tick after it ends.
        /// </summary>
        private void OnDayTimerTick(object sender, EventArgs e)
        {
            if (!running && DateTime.Now.Date != loadedDate)
            {
                ReloadItems();
            }
        }

        /// <summary>
        /// Disposes the day timer with the form so its ticks stop.
        /// </summary>
        private void OnDisposed(object sender, EventArgs e)
        {
            try
            {
                dayTimer.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Target of RelayoutNow's posted second layout run.
        /// </summary>
        private void InvokeRelayout()
        {
            try
            {
                if (relayoutHandler != null)
                {
                    relayoutHandler(null, EventArgs.Empty);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parameterless wrapper so RefreshCosts can be passed to PostToUi as an Action.
        /// </summary>
        private void RefreshCostsNow()
        {
            RefreshCosts();
        }
    }
}
