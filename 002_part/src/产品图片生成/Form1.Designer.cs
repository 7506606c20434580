using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Media;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ads;
using Image = System.Drawing.Image;
namespace 产品图片生成
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        private readonly System.Collections.Generic.Dictionary<string, System.Net.WebSockets.ClientWebSocket> webSocketsByKey = new System.Collections.Generic.Dictionary<string, System.Net.WebSockets.ClientWebSocket>();
        private readonly object syncLock = new object();

        private System.Collections.Generic.List<ads.PLDY> pictureItems = new System.Collections.Generic.List<ads.PLDY>();
        public WELNEREXConfig config = null;
        private System.Collections.Generic.List<ProductRecord3> Products = new System.Collections.Generic.List<ProductRecord3>();
        private System.Collections.Generic.List<ProductRecord3> runnablePlcms = new System.Collections.Generic.List<ProductRecord3>();
        private System.Collections.Generic.List<ProductRecord> Rotation = new System.Collections.Generic.List<ProductRecord>();
        private System.IO.DirectoryInfo rootDirectory = null;
        public ads.User user = null;
        public WELNEREXLoginResult Session = null;
        private System.Collections.Generic.Dictionary<string, string> schemeCategories = new System.Collections.Generic.Dictionary<string, string>();
        private System.Collections.Generic.List<string> imagePatterns = new System.Collections.Generic.List<string>();
        private int imageWidth = 400;
        private string exportMode = Localization.Strings.e();
        private string modeKey = Localization.Strings.e();
        private bool isSelectionUpdating = false;
        private System.EventHandler comboSelectionChanged = null;
        private System.Windows.Forms.Button openPlanEditorButton;
        private System.Collections.Generic.List<CategoryIndex> categories = new System.Collections.Generic.List<CategoryIndex>();
        private string dataFolderPath = WELNEREXPaths.DataPath(Localization.Strings.Gh());
        private bool isNameHandlerAttached = false;
        private WELNEREXConfig config2 = null;
        private TaskBatch currentBatch = null;
        private string blankText = Localization.Strings.e();
        private ProcessContext connectionState = null;
        private volatile bool isBusy = false;
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<BatchConfig>> batchesByKey = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<BatchConfig>>();
        private System.Collections.Generic.List<BatchConfig> batchItems = new System.Collections.Generic.List<BatchConfig>();
        private System.Net.WebSockets.ClientWebSocket webSocket;
        private string socketAddress;
        private System.Threading.CancellationTokenSource webSocketCancel;
        private ads.HttpHelper httpHelper = new ads.HttpHelper();
        private int pendingRequestCount = 0;
        private int completedRequestCount = 0;
        private System.Collections.Generic.List<ProductRecord2> jobList = new System.Collections.Generic.List<ProductRecord2>();
        private System.Collections.Generic.HashSet<string> processedKeys = new System.Collections.Generic.HashSet<string>();
        private System.Collections.Generic.List<ImageTaskSettings> sceneItems = new System.Collections.Generic.List<ImageTaskSettings>();
        private System.Collections.Generic.List<ImageTaskSettings> sceneBatch = new System.Collections.Generic.List<ImageTaskSettings>();
        private int runSequence = 0;
        private System.Collections.Generic.Dictionary<string, SchemeBundle> sceneByName = new System.Collections.Generic.Dictionary<string, SchemeBundle>();
        private System.Collections.Generic.List<SchemeBundle> sceneList = new System.Collections.Generic.List<SchemeBundle>();
        private System.Collections.Generic.List<BatchConfig> pendingBatch = new System.Collections.Generic.List<BatchConfig>();
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<BatchConfig>> batchesByName = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<BatchConfig>>();
        private System.Random random = new System.Random();
        private int outputSequence = 1;
        private int retryCount = 0;
        private int taskCounter = 0;

        private static bool isRefreshing2 = false;
        private static bool assistantRunning = false;

        private int ProductTotal = 0;
        private int CheckedCount = 0;
        private int infoCount = 0;

        private bool initialized = false;
        private bool isRefreshing = false;

        private readonly List<string> pendingKeys = new List<string>();

        private int uploadCount = 0;
        private int downloadCount = 0;
        private int BaseIndex = 0;
        private int MissingConfigCount = 0;
        private int MissingDirCount = 0;
        private int MismatchedCount = 0;
        private int MissingFilesCount = 0;
        private int NoSpecCount = 0;
        private int errorLineCount = 0;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox plcmComboBox;
        private System.Windows.Forms.Label productLabel;
        private System.Windows.Forms.Label styleLabel;
        private System.Windows.Forms.Label countLabel;
        private System.Windows.Forms.TextBox codeTextBox;
        private System.Windows.Forms.Button browseButton;
        private System.Windows.Forms.Label StatusLabel;
        private System.Windows.Forms.ListView FileList;
        private System.Windows.Forms.ColumnHeader resultHeader1;
        private System.Windows.Forms.ColumnHeader resultHeader2;
        private System.Windows.Forms.ColumnHeader resultHeader3;
        private System.Windows.Forms.ColumnHeader resultHeader4;
        private System.Windows.Forms.ColumnHeader resultHeader5;
        private System.Windows.Forms.Button startButton;
        private System.Windows.Forms.TabControl mainTabs;
        private System.Windows.Forms.TabPage aiTitleTab;
        private System.Windows.Forms.TabPage aiBackgroundTab;
        private System.Windows.Forms.TabPage secondaryTab;
        private System.Windows.Forms.TabPage thirdTab;
        private System.Windows.Forms.TabPage fourthTab;
        private System.Windows.Forms.TabPage modeTab;
        private System.Windows.Forms.ComboBox CustomerBox;
        private System.Windows.Forms.Label folderLabel;
        private System.Windows.Forms.Label sizeLabel;
        private System.Windows.Forms.Label styleHeadingLabel;
        private System.Windows.Forms.Label pathLabel;
        private System.Windows.Forms.TextBox TargetDirBox;
        private System.Windows.Forms.TextBox SourceDirBox;
        private System.Windows.Forms.TextBox rootPathBox;
        private System.Windows.Forms.Button openFolderButton;
        private System.Windows.Forms.Label headerLabel;
        private System.Windows.Forms.Label infoLabel2;
        private System.Windows.Forms.Label infoLabel3;
        private System.Windows.Forms.ListView fileListView;
        private System.Windows.Forms.ColumnHeader fileHeader1;
        private System.Windows.Forms.ColumnHeader fileHeader2;
        private System.Windows.Forms.ColumnHeader fileHeader3;
        private System.Windows.Forms.ColumnHeader fileHeader4;
        private System.Windows.Forms.ColumnHeader fileHeader5;
        private System.Windows.Forms.ColumnHeader fileHeader6;
        private System.Windows.Forms.ColumnHeader fileHeader7;
        private System.Windows.Forms.ColumnHeader fileHeader8;
        private System.Windows.Forms.ColumnHeader fileHeader9;
        private System.Windows.Forms.ColumnHeader fileHeader10;
        private System.Windows.Forms.Button addFileButton;
        private System.Windows.Forms.Button loadButton;
        private System.Windows.Forms.Button confirmButton;
        private System.Windows.Forms.TextBox NoteBox;
        private System.Windows.Forms.Label queryLabel;
        private System.Windows.Forms.DateTimePicker datePicker;
        private System.Windows.Forms.SplitContainer listSplitter;
        private System.Windows.Forms.Button runButton;
        private System.Windows.Forms.Label listLabel;
        private System.Windows.Forms.ListView ProductListView;
        private System.Windows.Forms.ColumnHeader detailHeader1;
        private System.Windows.Forms.ColumnHeader detailHeader2;
        private System.Windows.Forms.ColumnHeader detailHeader3;
        private System.Windows.Forms.ColumnHeader detailHeader4;
        private System.Windows.Forms.ColumnHeader detailHeader5;
        private System.Windows.Forms.Label quantityLabel;
        private System.Windows.Forms.TextBox filterBox;
        private System.Windows.Forms.Label priceLabel;
        private System.Windows.Forms.TextBox imagePathBox;
        private System.Windows.Forms.Button calculateButton;
        private System.Windows.Forms.Label remarkLabel;
        private System.Windows.Forms.ColumnHeader detailHeader6;
        private System.Windows.Forms.Label DetailLabel;
        private System.Windows.Forms.NumericUpDown detectLevelBox;
        private System.Windows.Forms.Label widthLabel;
        private System.Windows.Forms.Label heightLabel;
        private System.Windows.Forms.NumericUpDown LimitInput;
        private System.Windows.Forms.Label depthLabel;
        private System.Windows.Forms.Label offsetLabel;
        private System.Windows.Forms.TextBox MappingDirBox;
        private System.Windows.Forms.TextBox scaleTextBox;
        private System.Windows.Forms.Label scaleLabel;
        private System.Windows.Forms.DateTimePicker endDatePicker;
        private System.Windows.Forms.Button saveButton;
        private System.Windows.Forms.ColumnHeader detailHeader7;
        private System.Windows.Forms.Button exportButton;
        private System.Windows.Forms.Label exportLabel;
        private System.Windows.Forms.TextBox exportTextBox;
        private System.Windows.Forms.Button exportFolderButton;
        private System.Windows.Forms.TabControl MainTabs;
        private System.Windows.Forms.TabPage detailTab1;
        private System.Windows.Forms.TabPage detailTab2;
        private System.Windows.Forms.ListView ImageListView;
        private System.Windows.Forms.ColumnHeader historyHeader1;
        private System.Windows.Forms.ColumnHeader historyHeader2;
        private System.Windows.Forms.ColumnHeader historyHeader3;
        private System.Windows.Forms.ColumnHeader historyHeader4;
        private System.Windows.Forms.ColumnHeader historyHeader5;
        private System.Windows.Forms.ColumnHeader historyHeader6;
        private System.Windows.Forms.ColumnHeader historyHeader7;
        private System.Windows.Forms.Button historyButton;
        private System.Windows.Forms.TabPage historyTab;
        private System.Windows.Forms.ListView logListView;
        private System.Windows.Forms.ColumnHeader logHeader1;
        private System.Windows.Forms.ColumnHeader logHeader2;
        private System.Windows.Forms.ColumnHeader logHeader3;
        private System.Windows.Forms.ColumnHeader logHeader4;
        private System.Windows.Forms.ColumnHeader logHeader5;
        private System.Windows.Forms.ListView ProductList;
        private System.Windows.Forms.ColumnHeader errorHeader1;
        private System.Windows.Forms.ColumnHeader errorHeader2;
        private System.Windows.Forms.ColumnHeader errorHeader3;
        private System.Windows.Forms.ColumnHeader errorHeader4;
        private System.Windows.Forms.ColumnHeader errorHeader5;
        private System.Windows.Forms.Label errorLabel;
        private System.Windows.Forms.TextBox backgroundPathBox;
        private System.Windows.Forms.NumericUpDown PageCountInput;
        private System.Windows.Forms.Label retryLabel;
        private System.Windows.Forms.ColumnHeader retryHeader1;
        private System.Windows.Forms.ColumnHeader retryHeader2;
        private System.Windows.Forms.ColumnHeader retryHeader3;
        private System.Windows.Forms.Label timeoutLabel;
        private System.Windows.Forms.TextBox timeoutTextBox;
        private System.Windows.Forms.Label limitLabel;
        private System.Windows.Forms.TextBox limitTextBox;
        private System.Windows.Forms.StatusStrip statusBar;
        private System.Windows.Forms.ToolStripStatusLabel userStatusLabel;
        private System.Windows.Forms.ToolStripStatusLabel AccountStatusLabel;
        private System.Windows.Forms.ToolStripStatusLabel statusItem3;
        private System.Windows.Forms.ToolStripStatusLabel statusItem4;
        private System.Windows.Forms.ToolStripStatusLabel statusItem5;
        private System.Windows.Forms.Label vipLabel;
        private System.Windows.Forms.TextBox fontPathBox;
        private System.Windows.Forms.Label batchLabel;
        private System.Windows.Forms.Label widthInfoLabel;
        private System.Windows.Forms.TextBox fallbackPathBox;
        private System.Windows.Forms.TextBox heightTextBox;
        private System.Windows.Forms.Label marginLabel;
        private System.Windows.Forms.TextBox cachePathBox;
        private System.Windows.Forms.Button applyButton;
        private System.Windows.Forms.Label sizeInfoLabel;
        private System.Windows.Forms.TextBox CategoryBox;
        private System.Windows.Forms.ColumnHeader sizeHeader1;
        private System.Windows.Forms.ColumnHeader sizeHeader2;
        private System.Windows.Forms.TextBox placeholderTextBox;
        private System.Windows.Forms.Button placeholderButton;
        private System.Windows.Forms.Label placeholderLabel;
        private System.Windows.Forms.Button hiddenButton;
        private System.Windows.Forms.Panel previewPanel;
        private System.Windows.Forms.Label previewLabel;
        private System.Windows.Forms.TextBox previewTextBox;
        private System.Windows.Forms.Button previewButton;
        private System.Windows.Forms.Label previewInfoLabel;
        private System.Windows.Forms.ComboBox categoryComboBox;
        private System.Windows.Forms.TabPage previewTab;
        private System.Windows.Forms.SplitContainer mainSplitter;
        private System.Windows.Forms.ComboBox categoryComboBox2;
        private System.Windows.Forms.Label sourceLabel;
        private System.Windows.Forms.TextBox outputTextBox;
        private System.Windows.Forms.TextBox fileNameTextBox;
        private System.Windows.Forms.TextBox prefixTextBox;
        private System.Windows.Forms.Button generateButton;
        private System.Windows.Forms.Button stopButton;
        private System.Windows.Forms.Label timeLabel;
        private System.Windows.Forms.Label countInfoLabel;
        private System.Windows.Forms.Label totalLabel;
        private System.Windows.Forms.Button pauseButton;
        private System.Windows.Forms.Button resumeButton;
        private System.Windows.Forms.TextBox titleTextBox;
        private System.Windows.Forms.Label titleLabel;
        private System.Windows.Forms.Label subtitleLabel;
        private System.Windows.Forms.Label descriptionLabel;
        private System.Windows.Forms.Label keywordLabel;
        private System.Windows.Forms.TextBox exportRootTextBox;
        private System.Windows.Forms.TextBox descriptionTextBox;
        private System.Windows.Forms.SplitContainer resultSplitter;
        private System.Windows.Forms.ListView imageListView;
        private System.Windows.Forms.ColumnHeader imageHeader1;
        private System.Windows.Forms.ColumnHeader imageHeader2;
        private System.Windows.Forms.ColumnHeader imageHeader3;
        private System.Windows.Forms.ColumnHeader imageHeader4;
        private System.Windows.Forms.ColumnHeader imageHeader5;
        private System.Windows.Forms.ListView fileListView2;
        private System.Windows.Forms.ColumnHeader thumbnailHeader1;
        private System.Windows.Forms.ColumnHeader thumbnailHeader2;
        private System.Windows.Forms.ColumnHeader headerColumn;
        private System.Windows.Forms.ColumnHeader thumbnailHeader4;
        private System.Windows.Forms.ColumnHeader thumbnailHeader5;
        private System.Windows.Forms.ColumnHeader thumbnailHeader6;
        private System.Windows.Forms.ComboBox schemeComboBox;
        private System.Windows.Forms.Label targetLabel;
        private System.Windows.Forms.ColumnHeader thumbnailHeader7;
        private System.Windows.Forms.ColumnHeader TitleColumn;
        private System.Windows.Forms.Button moveUpButton;
        private System.Windows.Forms.Button moveDownButton;
        private System.Windows.Forms.Button deleteButton;
        private System.Windows.Forms.Button copyButton;
        private System.Windows.Forms.Button renameButton;
        private System.Windows.Forms.Button sortButton;
        private System.Windows.Forms.MenuStrip mainMenu;
        private System.Windows.Forms.ToolStripStatusLabel menuStatusLabel1;
        private System.Windows.Forms.ToolStripStatusLabel menuStatusLabel2;
        private System.Windows.Forms.ToolStripStatusLabel menuStatusLabel3;
        private System.Windows.Forms.Timer pollTimer;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Form1()
        {
            InitializeComponent();
            try
            {
                openPlanEditorButton = new System.Windows.Forms.Button
                {
                    Name = Localization.Strings.GI(),
                    Text = Localization.Strings.CL(),
                    TabIndex = 51,
                    FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                    BackColor = System.Drawing.Color.FromArgb(240, 242, 245),
                    ForeColor = System.Drawing.Color.FromArgb(30, 30, 30),
                    Font = new System.Drawing.Font(Localization.Strings.h(), 9F)
                };
                openPlanEditorButton.FlatAppearance.BorderSize = 1;
                openPlanEditorButton.Click += new System.EventHandler(this.OnPickPlanClick);
                mainSplitter.Panel1.Controls.Add(openPlanEditorButton);
            }
            catch (System.Exception ex) { AppGuard.Log(Localization.Strings.Gi(), ex); }
            try
            {
                System.Drawing.Rectangle wa = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
                WindowState = System.Windows.Forms.FormWindowState.Normal;
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                int borderWidth = Math.Max(0, Width - ClientSize.Width);
                int borderHeight = Math.Max(0, Height - ClientSize.Height);
                int outerWidth = Math.Min(1440 + borderWidth, wa.Width - 60);
                int outerHeight = Math.Min(880 + borderHeight, wa.Height - 60);
                ClientSize = new System.Drawing.Size(Math.Max(960, outerWidth - borderWidth), Math.Max(620, outerHeight - borderHeight));
                MinimumSize = new System.Drawing.Size(1000 + borderWidth, 660 + borderHeight);
            }
            catch { }
            Annotations.ShellHost.RegisterPage(Localization.Strings.GJ(), secondaryTab);
            Annotations.ShellHost.RegisterPage(Localization.Strings.Gj(), thirdTab);
            Annotations.ShellHost.RegisterPage(Localization.Strings.GK(), fourthTab);
            Annotations.ShellHost.RegisterPage(Localization.Strings.Gk(), previewTab);
            Annotations.ShellHost.RegisterPage(Localization.Strings.GL(), aiTitleTab);
            Annotations.ShellHost.RegisterPage(Localization.Strings.Gl(), aiBackgroundTab);
            Annotations.ShellHost.RegisterPage(Localization.Strings.GM(), modeTab);
            Annotations.ShellHost.Attach(this, false);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnFormLoad(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;
            try { WELNEREXRenderQueue.ScanAndOfferClean(); } catch (System.Exception qa) { AppGuard.Log(Localization.Strings.Gm(), qa); }
            try { WELNEREXHelper.CleanupLegacyLogs(); } catch { }
            Annotations.TimingLog.Log(Localization.Strings.GN());
            userStatusLabel.Text = Localization.Strings.Gn() + user.zh;
            try
            {
                AiTitleForm af = new AiTitleForm { TopLevel = false, Dock = System.Windows.Forms.DockStyle.Fill, FormBorderStyle = System.Windows.Forms.FormBorderStyle.None };
                aiTitleTab.Controls.Add(af);
                af.Show();
                try { mainTabs.SelectedIndexChanged += new System.EventHandler(this.RelayoutTitle); } catch { }
            }
            catch (System.Exception ex) { AppGuard.Log(Localization.Strings.GO(), ex); }
            Annotations.TimingLog.Log(Localization.Strings.Go());
            try
            {
                AiBgForm bf = new AiBgForm { TopLevel = false, Dock = System.Windows.Forms.DockStyle.Fill, FormBorderStyle = System.Windows.Forms.FormBorderStyle.None };
                aiBackgroundTab.Controls.Add(bf);
                bf.Show();
            }
            catch (System.Exception ex) { AppGuard.Log(Localization.Strings.GP(), ex); }
            Annotations.TimingLog.Log(Localization.Strings.Gp());
            bool zb = Session == null || !Session.Ok;
            string vip = user != null ? user.viptmshow : Localization.Strings.e();
            string pt = user != null ? user.point.ToString() : Localization.Strings.e();
            if (Session != null && Session.Ok)
            {
                zb = !this.IsSessionValid();
                if (!string.IsNullOrEmpty(Session.VipExpireTime)) vip = Session.VipExpireTime;
                pt = Session.Points.ToString(Localization.Strings.Bu());
            }
            if (!zb) AccountStatusLabel.Text = Localization.Strings.GQ() + vip + Localization.Strings.Gq() + pt;
            else { AccountStatusLabel.Text = Localization.Strings.GR(); mainTabs.Enabled = false; }
            imagePatterns.AddRange(WELNEREXImage.Patterns);
            config = new WELNEREXConfig(Localization.Strings.F());
            placeholderLabel.Visible = false; placeholderTextBox.Visible = false; placeholderButton.Visible = false; hiddenButton.Visible = false;
            confirmButton.Text = Localization.Strings.Gr();
            confirmButton.Click -= new System.EventHandler(this.OnConfirmClick);
            confirmButton.Click += new System.EventHandler(this.OnDevicesClicked);
            loadButton.Visible = false;
            System.Windows.Forms.Button pc = new System.Windows.Forms.Button();
            pc.Name = Localization.Strings.GS(); pc.Text = Localization.Strings.Gs(); pc.Size = new System.Drawing.Size(150, 30); pc.Location = new System.Drawing.Point(941, 424); pc.UseVisualStyleBackColor = true;
            pc.Click += new System.EventHandler(this.OpenSettings);
            modeTab.Controls.Add(pc);
            System.Windows.Forms.Label af_lbl = new System.Windows.Forms.Label();
            af_lbl.Name = Localization.Strings.GT(); af_lbl.Text = Localization.Strings.Gt(); af_lbl.AutoSize = true; af_lbl.Location = new System.Drawing.Point(96, 66);
            modeTab.Controls.Add(af_lbl);
            System.Windows.Forms.ComboBox mc = new System.Windows.Forms.ComboBox();
            mc.Name = Localization.Strings.GU(); mc.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            mc.Items.AddRange(new object[] { Localization.Strings.Gu(), Localization.Strings.GV(), Localization.Strings.Gv() });
            mc.Location = new System.Drawing.Point(183, 62); mc.Size = new System.Drawing.Size(130, 23);
            System.EventHandler et = new System.EventHandler(this.OnCategoryChanged);
            comboSelectionChanged = et;
            modeTab.Controls.Add(mc);
            System.Windows.Forms.ToolStripButton rk = new System.Windows.Forms.ToolStripButton();
            rk.Name = Localization.Strings.GW(); rk.Text = Localization.Strings.Gw(); rk.ToolTipText = Localization.Strings.GX(); rk.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            rk.Click += new System.EventHandler(this.OpenHelpLink);
            statusBar.Items.Add(rk);
            try { this.BeginInvoke(new System.Windows.Forms.MethodInvoker(this.InvokeRefresh)); } catch { }
            System.Windows.Forms.Button wl = new System.Windows.Forms.Button();
            wl.Name = Localization.Strings.Gx(); wl.Text = Localization.Strings.GY(); wl.Size = new System.Drawing.Size(90, 25); wl.Location = new System.Drawing.Point(545, 40); wl.UseVisualStyleBackColor = true;
            wl.Click += new System.EventHandler(this.OnRunClicked);
            secondaryTab.Controls.Add(wl);
            RefreshPaths(true);
            modeTab.Enter += new System.EventHandler(this.OnRelayoutClicked);
            Annotations.TimingLog.Log(Localization.Strings.Gy());
            modeKey = config.get(Localization.Strings.GZ());
            if (modeKey == Localization.Strings.Gz()) exportMode = Localization.Strings.Gu();
            else if (modeKey == Localization.Strings.gA()) exportMode = Localization.Strings.ga();
            else if (modeKey == Localization.Strings.gB()) exportMode = Localization.Strings.Gv();
            System.Windows.Forms.Control[] xm = modeTab.Controls.Find(Localization.Strings.GU(), false);
            System.Windows.Forms.ComboBox ym = System.Linq.Enumerable.FirstOrDefault(xm) as System.Windows.Forms.ComboBox;
            if (ym != null)
            {
                isSelectionUpdating = true;
                ym.SelectedIndex = exportMode == Localization.Strings.Gu() ? 0 : exportMode == Localization.Strings.ga() ? 1 : 2;
                isSelectionUpdating = false;
                if (comboSelectionChanged != null) { ym.SelectedIndexChanged -= comboSelectionChanged; ym.SelectedIndexChanged += comboSelectionChanged; }
                System.Windows.Forms.ComboBox modeBox = ym;
                string modeName = exportMode;
                try { if (this.IsHandleCreated) this.BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate { modeBox.SelectedIndex = modeName == Localization.Strings.Gu() ? 0 : modeName == Localization.Strings.ga() ? 1 : 2; })); }
                catch { }
            }
            this.Text = this.Text + Localization.Strings.gb() + System.Windows.Forms.Application.ProductVersion + Localization.Strings.gC() + exportMode;
            imageWidth = AiProjects.ImgWidth(Localization.Strings.ax());
            retryLabel.Visible = false; timeoutLabel.Visible = false; timeoutTextBox.Visible = false;
            limitTextBox.Text = config.get(Localization.Strings.gc());
            string[] le;
            try { le = System.IO.File.ReadAllLines(WELNEREXPaths.DataPath(Localization.Strings.gD()), System.Text.Encoding.UTF8); }
            catch (System.Exception ex) { le = new string[0]; AppGuard.Log(Localization.Strings.gd(), ex); }
            foreach (string line in le)
            {
                if (line.IndexOf(Localization.Strings.aU()) != -1)
                {
                    ProductRecord vr = new ProductRecord(Rotation.Count + 1, line.Split(new[] { '-' }, 2));
                    Rotation.Add(vr);
                }
            }
            if (Rotation.Count == 0) Rotation.Add(new ProductRecord(1, new string[] { Localization.Strings.lE(), Localization.Strings.lC() }));
            LoadMB();
            Annotations.TimingLog.Log(Localization.Strings.gE());
            LoadDataFolderState();
            Products = this.LoadPlcms(false);
            Annotations.TimingLog.Log(Localization.Strings.ge());
            WELNEREXSemantic.PlcmLookup = this.GetProductCode;
            WELNEREXSemantic.PlcmNames = this.GetProductNames;
            WELNEREXSemantic.PlcmCodeNames = this.GetProductPairs;
            plcmComboBox.Items.Add(Localization.Strings.gF());
            foreach (ProductRecord3 plcm in Products)
            {
                try { plcm.GetXX(); }
                catch (System.Exception ex) { AppGuard.Log(Localization.Strings.gf() + plcm.ProductName, ex); continue; }
                if (plcm.ProductCode.Length > 0)
                {
                    runnablePlcms.Add(plcm);
                    plcmComboBox.Items.Add(plcm.ProductName + Localization.Strings.bZ() + plcm.Ratio);
                }
            }
            plcmComboBox.SelectedIndex = 0;
            Annotations.TimingLog.Log(Localization.Strings.gG());
            rootDirectory = null;
            string cljj = WELNEREXPathFix.FixUnc(rootPathBox.Text);
            bool clok = cljj.Length > 0;
            try { clok = clok && System.IO.Directory.Exists(cljj); } catch { clok = false; }
            if (clok)
            {
                try { rootDirectory = new System.IO.DirectoryInfo(cljj); }
                catch (System.Exception ex) { rootDirectory = null; clok = false; AppGuard.Log(Localization.Strings.gg() + cljj, ex); }
            }
            if (clok && rootDirectory != null)
            {
                CustomerBox.Items.Add(Localization.Strings.gH());
                foreach (System.IO.DirectoryInfo directoryInfo in rootDirectory.GetDirectories())
                    CustomerBox.Items.Add(directoryInfo.Name);
                CustomerBox.SelectedIndex = 0;
                schemeComboBox.Items.Add(Localization.Strings.gH());
                try
                {
                    var sbSeen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                    foreach (string nm in SchemeCategorySync.GetCached())
                    {
                        if (nm.Length > 1 && sbSeen.Add(nm)) schemeComboBox.Items.Add(nm);
                    }
                }
                catch (System.Exception ex) { AppGuard.Log(Localization.Strings.gh(), ex); }
                schemeComboBox.SelectedIndex = 0;
            }
            Annotations.TimingLog.Log(Localization.Strings.gI());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnPickPlanClick(object sender, System.EventArgs e)
        {
            try
            {
                string pre = categoryComboBox2.SelectedIndex > 0 ? categoryComboBox2.Text : Localization.Strings.e();
                string picked;
                using (ImgPlanEditForm fm = new ImgPlanEditForm())
                {
                    if (fm.ShowDialog(this) != System.Windows.Forms.DialogResult.OK || string.IsNullOrEmpty(fm.PickedName)) return;
                    picked = fm.PickedName;
                }
                int idx = -1;
                categoryComboBox2.Items.Clear();
                categories.Clear();
                categoryComboBox2.Items.Add(Localization.Strings.gi());
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(dataFolderPath);
                System.IO.FileInfo[] fi = di.GetFiles();
                foreach (System.IO.FileInfo fs in fi)
                {
                    CategoryIndex gxfl = new CategoryIndex(fs);
                    categoryComboBox2.Items.Add(gxfl.name);
                    categories.Add(gxfl);
                }
                if (!string.IsNullOrEmpty(picked))
                {
                    idx = categoryComboBox2.Items.IndexOf(picked);
                    categoryComboBox2.SelectedIndex = idx >= 0 ? idx : 0;
                }
                else
                {
                    categoryComboBox2.SelectedIndex = categoryComboBox2.Items.Count > 1 ? 1 : 0;
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(this, Localization.Strings.gJ() + ex.Message, Localization.Strings.Co());
            }
        }

        public void LoadDataFolderState()
        {
            UpdateTaqz();
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(dataFolderPath);
            System.IO.FileInfo[] fi;
            categoryComboBox2.Items.Add(Localization.Strings.gi());
            try { fi = di.GetFiles(); }
            catch (System.Exception ex) { fi = new System.IO.FileInfo[0]; AppGuard.Log(Localization.Strings.gj() + dataFolderPath + Localization.Strings.gK(), ex); }
            foreach (System.IO.FileInfo fs in fi)
            {
                CategoryIndex gxfl = new CategoryIndex(fs);
                categoryComboBox2.Items.Add(gxfl.name);
                categories.Add(gxfl);
            }
            if (categoryComboBox2.Items.Count > 1) { categoryComboBox2.SelectedIndex = 1; } else { categoryComboBox2.SelectedIndex = 0; }
            config2 = new WELNEREXConfig(Localization.Strings.gk());
            exportRootTextBox.Text = config2.get(Localization.Strings.gL());
            if (string.IsNullOrWhiteSpace(exportRootTextBox.Text))
            {
                exportRootTextBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(System.Windows.Forms.Application.StartupPath, Localization.Strings.f()));
            }
            titleTextBox.Text = config2.get(Localization.Strings.gl());
            if (!isNameHandlerAttached)
            {
                titleTextBox.TextChanged += new System.EventHandler(this.OnNameTextChanged);
                isNameHandlerAttached = true;
            }
            if (config2.get(Localization.Strings.O()) != fileNameTextBox.Text)
            {
                outputSequence = 1;
                outputTextBox.Text = this.CurrentSequenceText();
                config2.set(Localization.Strings.O(), fileNameTextBox.Text);
                config2.set(Localization.Strings.gM(), outputSequence.ToString());
                config2.save();
                return;
            }
            outputSequence = System.Convert.ToInt32(config2.get(Localization.Strings.gM()));
            outputTextBox.Text = this.CurrentSequenceText();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateTaqz()
        {
            string uid = user != null ? user.id.ToString() : Localization.Strings.e();
            string suf = uid.Length > 2 ? uid.Substring(uid.Length - 2) : uid;
            string bs = titleTextBox != null ? titleTextBox.Text.Trim() : Localization.Strings.e();
            fileNameTextBox.Text = bs + suf + System.DateTime.Now.ToString(Localization.Strings.gm());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnNameTextChanged(object sender, System.EventArgs e)
        {
            UpdateTaqz();
            if (config2 != null)
            {
                config2.set(Localization.Strings.gl(), titleTextBox.Text.Trim());
                config2.save();
            }
        }

        private void RefreshPointsDisplay()
        {
            try
            {
                if (user == null) return;
                bool zb = Session == null || !Session.Ok || !this.IsSessionValid();
                string vip = user.viptmshow;
                string pt = user.point.ToString();
                if (Session != null && Session.Ok)
                {
                    zb = !this.IsSessionValid();
                    if (!string.IsNullOrEmpty(Session.VipExpireTime)) vip = Session.VipExpireTime;
                    pt = Session.Points.ToString(Localization.Strings.Bu());
                }
                if (!zb) AccountStatusLabel.Text = Localization.Strings.GQ() + vip + Localization.Strings.Gq() + pt;
                else AccountStatusLabel.Text = Localization.Strings.gN();
            }
            catch { }
        }

        public void RefreshPointsFromServer()
        {
            try
            {
                if (isRefreshing2) return;
                System.Threading.Thread bod = new System.Threading.Thread(this.TryLoginAndRefresh) { IsBackground = true };
                bod.Start();
            }
            catch { }
        }
    }
}
