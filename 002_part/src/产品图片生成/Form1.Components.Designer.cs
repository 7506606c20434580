using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Localization;

namespace 产品图片生成
{
    public partial class Form1 : Form
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.plcmComboBox = new System.Windows.Forms.ComboBox();
            this.productLabel = new System.Windows.Forms.Label();
            this.styleLabel = new System.Windows.Forms.Label();
            this.countLabel = new System.Windows.Forms.Label();
            this.codeTextBox = new System.Windows.Forms.TextBox();
            this.browseButton = new System.Windows.Forms.Button();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.FileList = new System.Windows.Forms.ListView();
            this.resultHeader1 = new System.Windows.Forms.ColumnHeader();
            this.resultHeader2 = new System.Windows.Forms.ColumnHeader();
            this.resultHeader3 = new System.Windows.Forms.ColumnHeader();
            this.resultHeader4 = new System.Windows.Forms.ColumnHeader();
            this.resultHeader5 = new System.Windows.Forms.ColumnHeader();
            this.detailHeader6 = new System.Windows.Forms.ColumnHeader();
            this.startButton = new System.Windows.Forms.Button();
            this.mainTabs = new System.Windows.Forms.TabControl();
            this.aiTitleTab = new System.Windows.Forms.TabPage();
            this.aiBackgroundTab = new System.Windows.Forms.TabPage();
            this.secondaryTab = new System.Windows.Forms.TabPage();
            this.renameButton = new System.Windows.Forms.Button();
            this.moveDownButton = new System.Windows.Forms.Button();
            this.deleteButton = new System.Windows.Forms.Button();
            this.copyButton = new System.Windows.Forms.Button();
            this.ProductList = new System.Windows.Forms.ListView();
            this.errorHeader1 = new System.Windows.Forms.ColumnHeader();
            this.errorHeader2 = new System.Windows.Forms.ColumnHeader();
            this.errorHeader3 = new System.Windows.Forms.ColumnHeader();
            this.errorHeader4 = new System.Windows.Forms.ColumnHeader();
            this.errorHeader5 = new System.Windows.Forms.ColumnHeader();
            this.heightLabel = new System.Windows.Forms.Label();
            this.PageCountInput = new System.Windows.Forms.NumericUpDown();
            this.retryLabel = new System.Windows.Forms.Label();
            this.LimitInput = new System.Windows.Forms.NumericUpDown();
            this.depthLabel = new System.Windows.Forms.Label();
            this.remarkLabel = new System.Windows.Forms.Label();
            this.calculateButton = new System.Windows.Forms.Button();
            this.infoLabel2 = new System.Windows.Forms.Label();
            this.infoLabel3 = new System.Windows.Forms.Label();
            this.openFolderButton = new System.Windows.Forms.Button();
            this.headerLabel = new System.Windows.Forms.Label();
            this.CustomerBox = new System.Windows.Forms.ComboBox();
            this.folderLabel = new System.Windows.Forms.Label();
            this.DetailLabel = new System.Windows.Forms.Label();
            this.statusBar = new System.Windows.Forms.StatusStrip();
            this.userStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.AccountStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusItem3 = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusItem4 = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusItem5 = new System.Windows.Forms.ToolStripStatusLabel();
            this.thirdTab = new System.Windows.Forms.TabPage();
            this.listSplitter = new System.Windows.Forms.SplitContainer();
            this.sortButton = new System.Windows.Forms.Button();
            this.moveUpButton = new System.Windows.Forms.Button();
            this.previewInfoLabel = new System.Windows.Forms.Label();
            this.categoryComboBox = new System.Windows.Forms.ComboBox();
            this.exportFolderButton = new System.Windows.Forms.Button();
            this.exportButton = new System.Windows.Forms.Button();
            this.saveButton = new System.Windows.Forms.Button();
            this.detectLevelBox = new System.Windows.Forms.NumericUpDown();
            this.widthLabel = new System.Windows.Forms.Label();
            this.runButton = new System.Windows.Forms.Button();
            this.endDatePicker = new System.Windows.Forms.DateTimePicker();
            this.datePicker = new System.Windows.Forms.DateTimePicker();
            this.listLabel = new System.Windows.Forms.Label();
            this.MainTabs = new System.Windows.Forms.TabControl();
            this.detailTab1 = new System.Windows.Forms.TabPage();
            this.ProductListView = new System.Windows.Forms.ListView();
            this.detailHeader1 = new System.Windows.Forms.ColumnHeader();
            this.detailHeader2 = new System.Windows.Forms.ColumnHeader();
            this.detailHeader3 = new System.Windows.Forms.ColumnHeader();
            this.detailHeader4 = new System.Windows.Forms.ColumnHeader();
            this.detailHeader5 = new System.Windows.Forms.ColumnHeader();
            this.detailHeader7 = new System.Windows.Forms.ColumnHeader();
            this.retryHeader3 = new System.Windows.Forms.ColumnHeader();
            this.sizeHeader2 = new System.Windows.Forms.ColumnHeader();
            this.detailTab2 = new System.Windows.Forms.TabPage();
            this.ImageListView = new System.Windows.Forms.ListView();
            this.historyHeader1 = new System.Windows.Forms.ColumnHeader();
            this.historyHeader2 = new System.Windows.Forms.ColumnHeader();
            this.historyHeader3 = new System.Windows.Forms.ColumnHeader();
            this.historyHeader4 = new System.Windows.Forms.ColumnHeader();
            this.historyHeader5 = new System.Windows.Forms.ColumnHeader();
            this.historyHeader6 = new System.Windows.Forms.ColumnHeader();
            this.historyHeader7 = new System.Windows.Forms.ColumnHeader();
            this.sizeHeader1 = new System.Windows.Forms.ColumnHeader();
            this.historyTab = new System.Windows.Forms.TabPage();
            this.historyButton = new System.Windows.Forms.Button();
            this.logListView = new System.Windows.Forms.ListView();
            this.logHeader1 = new System.Windows.Forms.ColumnHeader();
            this.logHeader2 = new System.Windows.Forms.ColumnHeader();
            this.logHeader3 = new System.Windows.Forms.ColumnHeader();
            this.logHeader4 = new System.Windows.Forms.ColumnHeader();
            this.logHeader5 = new System.Windows.Forms.ColumnHeader();
            this.retryHeader1 = new System.Windows.Forms.ColumnHeader();
            this.fourthTab = new System.Windows.Forms.TabPage();
            this.applyButton = new System.Windows.Forms.Button();
            this.addFileButton = new System.Windows.Forms.Button();
            this.fileListView = new System.Windows.Forms.ListView();
            this.fileHeader1 = new System.Windows.Forms.ColumnHeader();
            this.fileHeader2 = new System.Windows.Forms.ColumnHeader();
            this.fileHeader3 = new System.Windows.Forms.ColumnHeader();
            this.fileHeader4 = new System.Windows.Forms.ColumnHeader();
            this.fileHeader5 = new System.Windows.Forms.ColumnHeader();
            this.fileHeader6 = new System.Windows.Forms.ColumnHeader();
            this.fileHeader7 = new System.Windows.Forms.ColumnHeader();
            this.fileHeader8 = new System.Windows.Forms.ColumnHeader();
            this.fileHeader9 = new System.Windows.Forms.ColumnHeader();
            this.fileHeader10 = new System.Windows.Forms.ColumnHeader();
            this.retryHeader2 = new System.Windows.Forms.ColumnHeader();
            this.modeTab = new System.Windows.Forms.TabPage();
            this.scaleTextBox = new System.Windows.Forms.TextBox();
            this.scaleLabel = new System.Windows.Forms.Label();
            this.priceLabel = new System.Windows.Forms.Label();
            this.imagePathBox = new System.Windows.Forms.TextBox();
            this.loadButton = new System.Windows.Forms.Button();
            this.confirmButton = new System.Windows.Forms.Button();
            this.NoteBox = new System.Windows.Forms.TextBox();
            this.queryLabel = new System.Windows.Forms.Label();
            this.quantityLabel = new System.Windows.Forms.Label();
            this.sizeLabel = new System.Windows.Forms.Label();
            this.styleHeadingLabel = new System.Windows.Forms.Label();
            this.marginLabel = new System.Windows.Forms.Label();
            this.batchLabel = new System.Windows.Forms.Label();
            this.vipLabel = new System.Windows.Forms.Label();
            this.widthInfoLabel = new System.Windows.Forms.Label();
            this.limitLabel = new System.Windows.Forms.Label();
            this.timeoutLabel = new System.Windows.Forms.Label();
            this.errorLabel = new System.Windows.Forms.Label();
            this.exportLabel = new System.Windows.Forms.Label();
            this.sizeInfoLabel = new System.Windows.Forms.Label();
            this.offsetLabel = new System.Windows.Forms.Label();
            this.pathLabel = new System.Windows.Forms.Label();
            this.filterBox = new System.Windows.Forms.TextBox();
            this.TargetDirBox = new System.Windows.Forms.TextBox();
            this.SourceDirBox = new System.Windows.Forms.TextBox();
            this.cachePathBox = new System.Windows.Forms.TextBox();
            this.fallbackPathBox = new System.Windows.Forms.TextBox();
            this.heightTextBox = new System.Windows.Forms.TextBox();
            this.fontPathBox = new System.Windows.Forms.TextBox();
            this.limitTextBox = new System.Windows.Forms.TextBox();
            this.timeoutTextBox = new System.Windows.Forms.TextBox();
            this.backgroundPathBox = new System.Windows.Forms.TextBox();
            this.exportTextBox = new System.Windows.Forms.TextBox();
            this.CategoryBox = new System.Windows.Forms.TextBox();
            this.MappingDirBox = new System.Windows.Forms.TextBox();
            this.rootPathBox = new System.Windows.Forms.TextBox();
            this.previewPanel = new System.Windows.Forms.Panel();
            this.previewButton = new System.Windows.Forms.Button();
            this.placeholderButton = new System.Windows.Forms.Button();
            this.hiddenButton = new System.Windows.Forms.Button();
            this.placeholderLabel = new System.Windows.Forms.Label();
            this.placeholderTextBox = new System.Windows.Forms.TextBox();
            this.previewLabel = new System.Windows.Forms.Label();
            this.previewTextBox = new System.Windows.Forms.TextBox();
            this.previewTab = new System.Windows.Forms.TabPage();
            this.mainSplitter = new System.Windows.Forms.SplitContainer();
            this.schemeComboBox = new System.Windows.Forms.ComboBox();
            this.targetLabel = new System.Windows.Forms.Label();
            this.categoryComboBox2 = new System.Windows.Forms.ComboBox();
            this.sourceLabel = new System.Windows.Forms.Label();
            this.outputTextBox = new System.Windows.Forms.TextBox();
            this.fileNameTextBox = new System.Windows.Forms.TextBox();
            this.prefixTextBox = new System.Windows.Forms.TextBox();
            this.generateButton = new System.Windows.Forms.Button();
            this.stopButton = new System.Windows.Forms.Button();
            this.timeLabel = new System.Windows.Forms.Label();
            this.countInfoLabel = new System.Windows.Forms.Label();
            this.totalLabel = new System.Windows.Forms.Label();
            this.pauseButton = new System.Windows.Forms.Button();
            this.resumeButton = new System.Windows.Forms.Button();
            this.titleTextBox = new System.Windows.Forms.TextBox();
            this.titleLabel = new System.Windows.Forms.Label();
            this.subtitleLabel = new System.Windows.Forms.Label();
            this.descriptionLabel = new System.Windows.Forms.Label();
            this.keywordLabel = new System.Windows.Forms.Label();
            this.exportRootTextBox = new System.Windows.Forms.TextBox();
            this.descriptionTextBox = new System.Windows.Forms.TextBox();
            this.resultSplitter = new System.Windows.Forms.SplitContainer();
            this.imageListView = new System.Windows.Forms.ListView();
            this.imageHeader1 = new System.Windows.Forms.ColumnHeader();
            this.imageHeader2 = new System.Windows.Forms.ColumnHeader();
            this.imageHeader3 = new System.Windows.Forms.ColumnHeader();
            this.imageHeader4 = new System.Windows.Forms.ColumnHeader();
            this.imageHeader5 = new System.Windows.Forms.ColumnHeader();
            this.thumbnailHeader7 = new System.Windows.Forms.ColumnHeader();
            this.TitleColumn = new System.Windows.Forms.ColumnHeader();
            this.fileListView2 = new System.Windows.Forms.ListView();
            this.thumbnailHeader1 = new System.Windows.Forms.ColumnHeader();
            this.thumbnailHeader2 = new System.Windows.Forms.ColumnHeader();
            this.headerColumn = new System.Windows.Forms.ColumnHeader();
            this.thumbnailHeader4 = new System.Windows.Forms.ColumnHeader();
            this.thumbnailHeader5 = new System.Windows.Forms.ColumnHeader();
            this.thumbnailHeader6 = new System.Windows.Forms.ColumnHeader();
            this.mainTabs.SuspendLayout();
            this.secondaryTab.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PageCountInput)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LimitInput)).BeginInit();
            this.statusBar.SuspendLayout();
            this.thirdTab.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.listSplitter)).BeginInit();
            this.listSplitter.Panel1.SuspendLayout();
            this.listSplitter.Panel2.SuspendLayout();
            this.listSplitter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.detectLevelBox)).BeginInit();
            this.MainTabs.SuspendLayout();
            this.detailTab1.SuspendLayout();
            this.detailTab2.SuspendLayout();
            this.historyTab.SuspendLayout();
            this.fourthTab.SuspendLayout();
            this.modeTab.SuspendLayout();
            this.previewPanel.SuspendLayout();
            this.previewTab.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mainSplitter)).BeginInit();
            this.mainSplitter.Panel1.SuspendLayout();
            this.mainSplitter.Panel2.SuspendLayout();
            this.mainSplitter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.resultSplitter)).BeginInit();
            this.resultSplitter.Panel1.SuspendLayout();
            this.resultSplitter.Panel2.SuspendLayout();
            this.resultSplitter.SuspendLayout();
            this.SuspendLayout();
            // 
            // plcmComboBox
            // 
            this.plcmComboBox.FormattingEnabled = true;
            this.plcmComboBox.Location = new System.Drawing.Point(105, 44);
            this.plcmComboBox.Name = Strings.Je();
            this.plcmComboBox.Size = new System.Drawing.Size(422, 20);
            this.plcmComboBox.TabIndex = 0;
            this.plcmComboBox.Visible = false;
            // 
            // productLabel
            // 
            this.productLabel.AutoSize = true;
            this.productLabel.Location = new System.Drawing.Point(34, 47);
            this.productLabel.Name = Strings.JF();
            this.productLabel.Size = new System.Drawing.Size(65, 12);
            this.productLabel.TabIndex = 1;
            this.productLabel.Text = Strings.Jf();
            this.productLabel.Visible = false;
            // 
            // styleLabel
            // 
            this.styleLabel.AutoSize = true;
            this.styleLabel.Location = new System.Drawing.Point(34, 109);
            this.styleLabel.Name = Strings.JG();
            this.styleLabel.Size = new System.Drawing.Size(65, 12);
            this.styleLabel.TabIndex = 2;
            this.styleLabel.Text = Strings.Jg();
            // 
            // countLabel
            // 
            this.countLabel.AutoSize = true;
            this.countLabel.Location = new System.Drawing.Point(20, 544);
            this.countLabel.Name = Strings.JH();
            this.countLabel.Size = new System.Drawing.Size(77, 12);
            this.countLabel.TabIndex = 1;
            this.countLabel.Text = Strings.Jh();
            this.countLabel.Visible = false;
            // 
            // codeTextBox
            // 
            this.codeTextBox.Location = new System.Drawing.Point(103, 541);
            this.codeTextBox.Name = Strings.JI();
            this.codeTextBox.Size = new System.Drawing.Size(424, 21);
            this.codeTextBox.TabIndex = 3;
            this.codeTextBox.Text = Strings.Ji();
            this.codeTextBox.Visible = false;
            // 
            // browseButton
            // 
            this.browseButton.Location = new System.Drawing.Point(402, 567);
            this.browseButton.Name = Strings.JJ();
            this.browseButton.Size = new System.Drawing.Size(116, 23);
            this.browseButton.TabIndex = 4;
            this.browseButton.Text = Strings.Jj();
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Visible = false;
            this.browseButton.Click += new System.EventHandler(this.BrowseFolder);
            // 
            // StatusLabel
            // 
            this.StatusLabel.AutoSize = true;
            this.StatusLabel.Location = new System.Drawing.Point(107, 162);
            this.StatusLabel.Name = Strings.JK();
            this.StatusLabel.Size = new System.Drawing.Size(11, 12);
            this.StatusLabel.TabIndex = 5;
            this.StatusLabel.Text = Strings.aU();
            // 
            // FileList
            // 
            this.FileList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.resultHeader1,
            this.resultHeader2,
            this.resultHeader3,
            this.resultHeader4,
            this.resultHeader5,
            this.detailHeader6});
            this.FileList.FullRowSelect = true;
            this.FileList.GridLines = true;
            this.FileList.HideSelection = false;
            this.FileList.Location = new System.Drawing.Point(700, 29);
            this.FileList.Name = Strings.Jk();
            this.FileList.Size = new System.Drawing.Size(640, 552);
            this.FileList.TabIndex = 21;
            this.FileList.UseCompatibleStateImageBehavior = false;
            this.FileList.View = System.Windows.Forms.View.Details;
            // 
            // resultHeader1
            // 
            this.resultHeader1.Text = Strings.JL();
            this.resultHeader1.Width = 50;
            // 
            // resultHeader2
            // 
            this.resultHeader2.Text = Strings.Cb();
            // 
            // resultHeader3
            // 
            this.resultHeader3.Text = Strings.GH();
            // 
            // resultHeader4
            // 
            this.resultHeader4.Text = Strings.Jl();
            this.resultHeader4.Width = 50;
            // 
            // resultHeader5
            // 
            this.resultHeader5.Text = Strings.JM();
            this.resultHeader5.Width = 150;
            // 
            // detailHeader6
            // 
            this.detailHeader6.Text = Strings.Jm();
            this.detailHeader6.Width = 150;
            // 
            // startButton
            // 
            this.startButton.Location = new System.Drawing.Point(547, 83);
            this.startButton.Name = Strings.JN();
            this.startButton.Size = new System.Drawing.Size(116, 49);
            this.startButton.TabIndex = 22;
            this.startButton.Text = Strings.HJ();
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new System.EventHandler(this.OnGenerateClick);
            // 
            // mainTabs
            // 
            this.mainTabs.Controls.Add(this.secondaryTab);
            this.mainTabs.Controls.Add(this.aiTitleTab);
            this.mainTabs.Controls.Add(this.aiBackgroundTab);
            this.mainTabs.Controls.Add(this.thirdTab);
            this.mainTabs.Controls.Add(this.fourthTab);
            this.mainTabs.Controls.Add(this.modeTab);
            this.mainTabs.Controls.Add(this.previewTab);
            this.mainTabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTabs.Location = new System.Drawing.Point(0, 0);
            this.mainTabs.Name = Strings.Jn();
            this.mainTabs.SelectedIndex = 0;
            this.mainTabs.Size = new System.Drawing.Size(1437, 639);
            this.mainTabs.TabIndex = 23;
            // 
            // secondaryTab
            // 
            this.secondaryTab.Controls.Add(this.renameButton);
            this.secondaryTab.Controls.Add(this.ProductList);
            this.secondaryTab.Controls.Add(this.heightLabel);
            this.secondaryTab.Controls.Add(this.PageCountInput);
            this.secondaryTab.Controls.Add(this.retryLabel);
            this.secondaryTab.Controls.Add(this.LimitInput);
            this.secondaryTab.Controls.Add(this.depthLabel);
            this.secondaryTab.Controls.Add(this.remarkLabel);
            this.secondaryTab.Controls.Add(this.calculateButton);
            this.secondaryTab.Controls.Add(this.infoLabel2);
            this.secondaryTab.Controls.Add(this.infoLabel3);
            this.secondaryTab.Controls.Add(this.openFolderButton);
            this.secondaryTab.Controls.Add(this.headerLabel);
            this.secondaryTab.Controls.Add(this.CustomerBox);
            this.secondaryTab.Controls.Add(this.startButton);
            this.secondaryTab.Controls.Add(this.FileList);
            this.secondaryTab.Controls.Add(this.plcmComboBox);
            this.secondaryTab.Controls.Add(this.folderLabel);
            this.secondaryTab.Controls.Add(this.productLabel);
            this.secondaryTab.Controls.Add(this.DetailLabel);
            this.secondaryTab.Controls.Add(this.StatusLabel);
            this.secondaryTab.Controls.Add(this.countLabel);
            this.secondaryTab.Controls.Add(this.browseButton);
            this.secondaryTab.Controls.Add(this.styleLabel);
            this.secondaryTab.Controls.Add(this.codeTextBox);
            this.secondaryTab.Controls.Add(this.moveDownButton);
            this.secondaryTab.Controls.Add(this.deleteButton);
            this.secondaryTab.Controls.Add(this.copyButton);
            this.secondaryTab.Controls.Add(this.statusBar);
            this.secondaryTab.Location = new System.Drawing.Point(4, 22);
            this.secondaryTab.Name = Strings.JO();
            this.secondaryTab.Padding = new System.Windows.Forms.Padding(3);
            this.secondaryTab.Size = new System.Drawing.Size(1429, 613);
            this.secondaryTab.TabIndex = 0;
            this.aiTitleTab.Text = Strings.bF();
            this.aiBackgroundTab.Text = Strings.H();
            this.secondaryTab.Text = Strings.Jo();
            this.secondaryTab.UseVisualStyleBackColor = true;
            // 
            // renameButton
            // 
            this.renameButton.Location = new System.Drawing.Point(560, 442);
            this.renameButton.Name = Strings.JP();
            this.renameButton.Size = new System.Drawing.Size(116, 49);
            this.renameButton.TabIndex = 34;
            this.renameButton.Text = Strings.Jp();
            this.renameButton.UseVisualStyleBackColor = true;
            this.renameButton.Visible = false;
            this.renameButton.Click += new System.EventHandler(this.OpenTemuToolbar);
            // 
            // moveDownButton
            // 
            this.moveDownButton.Location = new System.Drawing.Point(300, 160);
            this.moveDownButton.Name = Strings.JQ();
            this.moveDownButton.Size = new System.Drawing.Size(105, 26);
            this.moveDownButton.TabIndex = 35;
            this.moveDownButton.Text = Strings.Jq();
            this.moveDownButton.UseVisualStyleBackColor = true;
            this.moveDownButton.Click += new System.EventHandler(this.OpenProductFolder);
            // 
            // deleteButton
            // 
            this.deleteButton.Location = new System.Drawing.Point(412, 160);
            this.deleteButton.Name = Strings.JR();
            this.deleteButton.Size = new System.Drawing.Size(105, 26);
            this.deleteButton.TabIndex = 36;
            this.deleteButton.Text = Strings.Jr();
            this.deleteButton.UseVisualStyleBackColor = true;
            this.deleteButton.Click += new System.EventHandler(this.OpenSourceFolder);
            // 
            // copyButton
            // 
            this.copyButton.Location = new System.Drawing.Point(524, 160);
            this.copyButton.Name = Strings.JS();
            this.copyButton.Size = new System.Drawing.Size(105, 26);
            this.copyButton.TabIndex = 37;
            this.copyButton.Text = Strings.Js();
            this.copyButton.UseVisualStyleBackColor = true;
            this.copyButton.Click += new System.EventHandler(this.OpenOutputFolder);
            // 
            // ProductList
            // 
            this.ProductList.CheckBoxes = true;
            this.ProductList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.errorHeader1,
            this.errorHeader2,
            this.errorHeader3,
            this.errorHeader4,
            this.errorHeader5});
            this.ProductList.FullRowSelect = true;
            this.ProductList.GridLines = true;
            this.ProductList.HideSelection = false;
            this.ProductList.Location = new System.Drawing.Point(36, 240);
            this.ProductList.Name = Strings.JT();
            this.ProductList.Size = new System.Drawing.Size(640, 250);
            this.ProductList.TabIndex = 32;
            this.ProductList.UseCompatibleStateImageBehavior = false;
            this.ProductList.View = System.Windows.Forms.View.Details;
            // 
            // errorHeader1
            // 
            this.errorHeader1.Text = Strings.JL();
            this.errorHeader1.Width = 50;
            // 
            // errorHeader2
            // 
            this.errorHeader2.Text = Strings.Jt();
            this.errorHeader2.Width = 200;
            // 
            // errorHeader3
            // 
            this.errorHeader3.Text = Strings.iD();
            // 
            // errorHeader4
            // 
            this.errorHeader4.Text = Strings.JU();
            this.errorHeader4.Width = 150;
            // 
            // errorHeader5
            // 
            this.errorHeader5.Text = Strings.Ju();
            this.errorHeader5.Width = 150;
            // 
            // heightLabel
            // 
            this.heightLabel.AutoSize = true;
            this.heightLabel.Location = new System.Drawing.Point(524, 101);
            this.heightLabel.Name = Strings.JV();
            this.heightLabel.Size = new System.Drawing.Size(17, 12);
            this.heightLabel.TabIndex = 31;
            this.heightLabel.Text = Strings.j();
            // 
            // PageCountInput
            // 
            this.PageCountInput.Location = new System.Drawing.Point(460, 83);
            this.PageCountInput.Maximum = new decimal(new int[] {
            2000,
            0,
            0,
            0});
            this.PageCountInput.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.PageCountInput.Name = Strings.Jv();
            this.PageCountInput.Size = new System.Drawing.Size(58, 21);
            this.PageCountInput.TabIndex = 30;
            this.PageCountInput.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            // 
            // retryLabel
            // 
            this.retryLabel.AutoSize = true;
            this.retryLabel.Location = new System.Drawing.Point(389, 86);
            this.retryLabel.Name = Strings.JW();
            this.retryLabel.Size = new System.Drawing.Size(65, 12);
            this.retryLabel.TabIndex = 29;
            this.retryLabel.Text = Strings.Jw();
            // 
            // LimitInput
            // 
            this.LimitInput.Location = new System.Drawing.Point(460, 109);
            this.LimitInput.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.LimitInput.Name = Strings.JX();
            this.LimitInput.Size = new System.Drawing.Size(58, 21);
            this.LimitInput.TabIndex = 30;
            this.LimitInput.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
            // 
            // depthLabel
            // 
            this.depthLabel.AutoSize = true;
            this.depthLabel.Location = new System.Drawing.Point(389, 112);
            this.depthLabel.Name = Strings.Jx();
            this.depthLabel.Size = new System.Drawing.Size(65, 12);
            this.depthLabel.TabIndex = 29;
            this.depthLabel.Text = Strings.JY();
            // 
            // remarkLabel
            // 
            this.remarkLabel.AutoSize = true;
            this.remarkLabel.Location = new System.Drawing.Point(107, 80);
            this.remarkLabel.Name = Strings.Jy();
            this.remarkLabel.Size = new System.Drawing.Size(11, 12);
            this.remarkLabel.TabIndex = 28;
            this.remarkLabel.Text = Strings.aU();
            this.remarkLabel.Visible = false;
            // 
            // calculateButton
            // 
            this.calculateButton.Location = new System.Drawing.Point(232, 517);
            this.calculateButton.Name = Strings.JZ();
            this.calculateButton.Size = new System.Drawing.Size(160, 29);
            this.calculateButton.TabIndex = 27;
            this.calculateButton.Text = Strings.Jz();
            this.calculateButton.UseVisualStyleBackColor = true;
            this.calculateButton.Visible = false;
            this.calculateButton.Click += new System.EventHandler(this.HandleLoadTaClick);
            // 
            // infoLabel2
            // 
            this.infoLabel2.AutoSize = true;
            this.infoLabel2.Location = new System.Drawing.Point(107, 136);
            this.infoLabel2.Name = Strings.jA();
            this.infoLabel2.Size = new System.Drawing.Size(11, 12);
            this.infoLabel2.TabIndex = 26;
            this.infoLabel2.Text = Strings.aU();
            // 
            // infoLabel3
            // 
            this.infoLabel3.AutoSize = true;
            this.infoLabel3.Location = new System.Drawing.Point(34, 136);
            this.infoLabel3.Name = Strings.ja();
            this.infoLabel3.Size = new System.Drawing.Size(65, 12);
            this.infoLabel3.TabIndex = 26;
            this.infoLabel3.Text = Strings.jB();
            // 
            // openFolderButton
            // 
            this.openFolderButton.Location = new System.Drawing.Point(547, 29);
            this.openFolderButton.Name = Strings.jb();
            this.openFolderButton.Size = new System.Drawing.Size(116, 48);
            this.openFolderButton.TabIndex = 25;
            this.openFolderButton.Text = Strings.jC();
            this.openFolderButton.UseVisualStyleBackColor = true;
            this.openFolderButton.Visible = false;
            this.openFolderButton.Click += new System.EventHandler(this.StartJob);
            // 
            // headerLabel
            // 
            this.headerLabel.AutoSize = true;
            this.headerLabel.Location = new System.Drawing.Point(107, 109);
            this.headerLabel.Name = Strings.jc();
            this.headerLabel.Size = new System.Drawing.Size(11, 12);
            this.headerLabel.TabIndex = 24;
            this.headerLabel.Text = Strings.aU();
            // 
            // CustomerBox
            // 
            this.CustomerBox.FormattingEnabled = true;
            this.CustomerBox.Location = new System.Drawing.Point(107, 18);
            this.CustomerBox.Name = Strings.jD();
            this.CustomerBox.Size = new System.Drawing.Size(121, 20);
            this.CustomerBox.TabIndex = 23;
            this.CustomerBox.SelectedIndexChanged += new System.EventHandler(this.LoadProducts);
            // 
            // folderLabel
            // 
            this.folderLabel.AutoSize = true;
            this.folderLabel.Location = new System.Drawing.Point(34, 21);
            this.folderLabel.Name = Strings.jd();
            this.folderLabel.Size = new System.Drawing.Size(65, 12);
            this.folderLabel.TabIndex = 1;
            this.folderLabel.Text = Strings.jE();
            // 
            // DetailLabel
            // 
            this.DetailLabel.AutoSize = true;
            this.DetailLabel.Location = new System.Drawing.Point(107, 187);
            this.DetailLabel.Name = Strings.je();
            this.DetailLabel.Size = new System.Drawing.Size(11, 12);
            this.DetailLabel.TabIndex = 5;
            this.DetailLabel.Text = Strings.aU();
            // 
            // statusBar
            // 
            this.statusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.userStatusLabel,
            this.AccountStatusLabel,
            this.statusItem3,
            this.statusItem4,
            this.statusItem5});
            this.statusBar.Location = new System.Drawing.Point(3, 584);
            this.statusBar.Name = Strings.jF();
            this.statusBar.Size = new System.Drawing.Size(1423, 26);
            this.statusBar.TabIndex = 33;
            this.statusBar.Text = Strings.jF();
            // 
            // userStatusLabel
            // 
            this.userStatusLabel.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Left;
            this.userStatusLabel.Name = Strings.jf();
            this.userStatusLabel.Size = new System.Drawing.Size(135, 21);
            this.userStatusLabel.Text = Strings.jf();
            // 
            // AccountStatusLabel
            // 
            this.AccountStatusLabel.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.AccountStatusLabel.Name = Strings.jG();
            this.AccountStatusLabel.Size = new System.Drawing.Size(135, 21);
            this.AccountStatusLabel.Text = Strings.jG();
            // 
            // statusItem3
            // 
            this.statusItem3.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.statusItem3.Name = Strings.jg();
            this.statusItem3.Size = new System.Drawing.Size(1066, 21);
            this.statusItem3.Spring = true;
            // 
            // statusItem4
            // 
            this.statusItem4.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.statusItem4.Name = Strings.jH();
            this.statusItem4.Size = new System.Drawing.Size(72, 21);
            this.statusItem4.Text = Strings.jh();
            // 
            // statusItem5
            // 
            this.statusItem5.Name = Strings.jI();
            this.statusItem5.Size = new System.Drawing.Size(0, 21);
            // 
            // thirdTab
            // 
            this.thirdTab.Controls.Add(this.listSplitter);
            this.thirdTab.Location = new System.Drawing.Point(4, 22);
            this.thirdTab.Name = Strings.ji();
            this.thirdTab.Padding = new System.Windows.Forms.Padding(3);
            this.thirdTab.Size = new System.Drawing.Size(1429, 613);
            this.thirdTab.TabIndex = 1;
            this.thirdTab.Text = Strings.jJ();
            this.thirdTab.UseVisualStyleBackColor = true;
            // 
            // listSplitter
            // 
            this.listSplitter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listSplitter.Location = new System.Drawing.Point(3, 3);
            this.listSplitter.Name = Strings.jj();
            this.listSplitter.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // listSplitter.Panel1
            // 
            this.listSplitter.Panel1.Controls.Add(this.sortButton);
            this.listSplitter.Panel1.Controls.Add(this.moveUpButton);
            this.listSplitter.Panel1.Controls.Add(this.previewInfoLabel);
            this.listSplitter.Panel1.Controls.Add(this.categoryComboBox);
            this.listSplitter.Panel1.Controls.Add(this.exportFolderButton);
            this.listSplitter.Panel1.Controls.Add(this.exportButton);
            this.listSplitter.Panel1.Controls.Add(this.saveButton);
            this.listSplitter.Panel1.Controls.Add(this.detectLevelBox);
            this.listSplitter.Panel1.Controls.Add(this.widthLabel);
            this.listSplitter.Panel1.Controls.Add(this.runButton);
            this.listSplitter.Panel1.Controls.Add(this.endDatePicker);
            this.listSplitter.Panel1.Controls.Add(this.datePicker);
            this.listSplitter.Panel1.Controls.Add(this.listLabel);
            // 
            // listSplitter.Panel2
            // 
            this.listSplitter.Panel2.Controls.Add(this.MainTabs);
            this.listSplitter.Size = new System.Drawing.Size(1423, 607);
            this.listSplitter.SplitterDistance = 111;
            this.listSplitter.TabIndex = 3;
            // 
            // sortButton
            // 
            this.sortButton.Location = new System.Drawing.Point(1297, 29);
            this.sortButton.Name = Strings.jK();
            this.sortButton.Size = new System.Drawing.Size(105, 46);
            this.sortButton.TabIndex = 42;
            this.sortButton.Text = Strings.jk();
            this.sortButton.UseVisualStyleBackColor = true;
            this.sortButton.Click += new System.EventHandler(this.OnSortClick);
            // 
            // moveUpButton
            // 
            this.moveUpButton.Location = new System.Drawing.Point(646, 29);
            this.moveUpButton.Name = Strings.jL();
            this.moveUpButton.Size = new System.Drawing.Size(112, 51);
            this.moveUpButton.TabIndex = 32;
            this.moveUpButton.Text = Strings.jl();
            this.moveUpButton.UseVisualStyleBackColor = true;
            this.moveUpButton.Click += new System.EventHandler(this.ResetView);
            // 
            // previewInfoLabel
            // 
            this.previewInfoLabel.AutoSize = true;
            this.previewInfoLabel.Location = new System.Drawing.Point(36, 29);
            this.previewInfoLabel.Name = Strings.jM();
            this.previewInfoLabel.Size = new System.Drawing.Size(65, 12);
            this.previewInfoLabel.TabIndex = 31;
            this.previewInfoLabel.Text = Strings.jE();
            // 
            // categoryComboBox
            // 
            this.categoryComboBox.FormattingEnabled = true;
            this.categoryComboBox.Location = new System.Drawing.Point(107, 26);
            this.categoryComboBox.Name = Strings.jm();
            this.categoryComboBox.Size = new System.Drawing.Size(208, 20);
            this.categoryComboBox.TabIndex = 30;
            // 
            // exportFolderButton
            // 
            this.exportFolderButton.Location = new System.Drawing.Point(826, 26);
            this.exportFolderButton.Name = Strings.jN();
            this.exportFolderButton.Size = new System.Drawing.Size(105, 45);
            this.exportFolderButton.TabIndex = 7;
            this.exportFolderButton.Text = Strings.jn();
            this.exportFolderButton.UseVisualStyleBackColor = true;
            this.exportFolderButton.Click += new System.EventHandler(this.OnExportFolderClick);
            // 
            // exportButton
            // 
            this.exportButton.Location = new System.Drawing.Point(470, 26);
            this.exportButton.Name = Strings.jO();
            this.exportButton.Size = new System.Drawing.Size(147, 54);
            this.exportButton.TabIndex = 6;
            this.exportButton.Text = Strings.jo();
            this.exportButton.UseVisualStyleBackColor = true;
            this.exportButton.Click += new System.EventHandler(this.OnExportClick);
            // 
            // saveButton
            // 
            this.saveButton.Location = new System.Drawing.Point(330, 26);
            this.saveButton.Name = Strings.jP();
            this.saveButton.Size = new System.Drawing.Size(134, 54);
            this.saveButton.TabIndex = 5;
            this.saveButton.Text = Strings.jp();
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new System.EventHandler(this.OnSaveClick);
            // 
            // detectLevelBox
            // 
            this.detectLevelBox.Location = new System.Drawing.Point(1175, 21);
            this.detectLevelBox.Name = Strings.jQ();
            this.detectLevelBox.Size = new System.Drawing.Size(98, 21);
            this.detectLevelBox.TabIndex = 4;
            this.detectLevelBox.Value = new decimal(new int[] {
            23,
            0,
            0,
            0});
            this.detectLevelBox.Visible = false;
            // 
            // widthLabel
            // 
            this.widthLabel.AutoSize = true;
            this.widthLabel.Location = new System.Drawing.Point(1104, 26);
            this.widthLabel.Name = Strings.jq();
            this.widthLabel.Size = new System.Drawing.Size(65, 12);
            this.widthLabel.TabIndex = 3;
            this.widthLabel.Text = Strings.jR();
            this.widthLabel.Visible = false;
            // 
            // runButton
            // 
            this.runButton.Location = new System.Drawing.Point(1146, 59);
            this.runButton.Name = Strings.jr();
            this.runButton.Size = new System.Drawing.Size(81, 33);
            this.runButton.TabIndex = 2;
            this.runButton.Text = Strings.jS();
            this.runButton.UseVisualStyleBackColor = true;
            this.runButton.Visible = false;
            this.runButton.Click += new System.EventHandler(this.HandleProcessClick);
            // 
            // endDatePicker
            // 
            this.endDatePicker.CustomFormat = Strings.o();
            this.endDatePicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.endDatePicker.Location = new System.Drawing.Point(214, 59);
            this.endDatePicker.Name = Strings.js();
            this.endDatePicker.Size = new System.Drawing.Size(101, 21);
            this.endDatePicker.TabIndex = 0;
            this.endDatePicker.ValueChanged += new System.EventHandler(this.OnEndDateChanged);
            // 
            // datePicker
            // 
            this.datePicker.CustomFormat = Strings.o();
            this.datePicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.datePicker.Location = new System.Drawing.Point(107, 59);
            this.datePicker.Name = Strings.jT();
            this.datePicker.Size = new System.Drawing.Size(101, 21);
            this.datePicker.TabIndex = 0;
            this.datePicker.ValueChanged += new System.EventHandler(this.OnStartDateChanged);
            // 
            // listLabel
            // 
            this.listLabel.AutoSize = true;
            this.listLabel.Location = new System.Drawing.Point(36, 63);
            this.listLabel.Name = Strings.jt();
            this.listLabel.Size = new System.Drawing.Size(65, 12);
            this.listLabel.TabIndex = 1;
            this.listLabel.Text = Strings.jU();
            // 
            // MainTabs
            // 
            this.MainTabs.Controls.Add(this.detailTab1);
            this.MainTabs.Controls.Add(this.detailTab2);
            this.MainTabs.Controls.Add(this.historyTab);
            this.MainTabs.Appearance = System.Windows.Forms.TabAppearance.FlatButtons;
            this.MainTabs.ItemSize = new System.Drawing.Size(1, 1);
            this.MainTabs.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.MainTabs.Multiline = false;
            this.MainTabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MainTabs.Location = new System.Drawing.Point(0, 0);
            this.MainTabs.Name = Strings.ju();
            this.MainTabs.SelectedIndex = 0;
            this.MainTabs.Size = new System.Drawing.Size(1423, 492);
            this.MainTabs.TabIndex = 23;
            // 
            // detailTab1
            // 
            this.detailTab1.Controls.Add(this.ProductListView);
            this.detailTab1.Location = new System.Drawing.Point(4, 22);
            this.detailTab1.Name = Strings.jV();
            this.detailTab1.Padding = new System.Windows.Forms.Padding(3);
            this.detailTab1.Size = new System.Drawing.Size(1415, 466);
            this.detailTab1.TabIndex = 0;
            this.detailTab1.Text = Strings.jv();
            this.detailTab1.UseVisualStyleBackColor = true;
            // 
            // ProductListView
            // 
            this.ProductListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.detailHeader1,
            this.detailHeader2,
            this.detailHeader3,
            this.detailHeader4,
            this.detailHeader5,
            this.detailHeader7,
            this.retryHeader3,
            this.sizeHeader2});
            this.ProductListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ProductListView.FullRowSelect = true;
            this.ProductListView.GridLines = true;
            this.ProductListView.HideSelection = false;
            this.ProductListView.Location = new System.Drawing.Point(3, 3);
            this.ProductListView.Name = Strings.jW();
            this.ProductListView.Size = new System.Drawing.Size(1409, 460);
            this.ProductListView.TabIndex = 22;
            this.ProductListView.UseCompatibleStateImageBehavior = false;
            this.ProductListView.View = System.Windows.Forms.View.Details;
            // 
            // detailHeader1
            // 
            this.detailHeader1.Text = Strings.JL();
            this.detailHeader1.Width = 50;
            // 
            // detailHeader2
            // 
            this.detailHeader2.Text = Strings.O();
            this.detailHeader2.Width = 130;
            // 
            // detailHeader3
            // 
            this.detailHeader3.Text = Strings.Cb();
            this.detailHeader3.Width = 100;
            // 
            // detailHeader4
            // 
            this.detailHeader4.Text = Strings.jw();
            this.detailHeader4.Width = 150;
            // 
            // detailHeader5
            // 
            this.detailHeader5.Text = Strings.jX();
            // 
            // detailHeader7
            // 
            this.detailHeader7.Text = Strings.Jm();
            this.detailHeader7.Width = 200;
            // 
            // retryHeader3
            // 
            this.retryHeader3.Text = Strings.jx();
            // 
            // sizeHeader2
            // 
            this.sizeHeader2.Text = Strings.jY();
            this.sizeHeader2.Width = 150;
            // 
            // detailTab2
            // 
            this.detailTab2.Controls.Add(this.ImageListView);
            this.detailTab2.Location = new System.Drawing.Point(4, 22);
            this.detailTab2.Name = Strings.jy();
            this.detailTab2.Padding = new System.Windows.Forms.Padding(3);
            this.detailTab2.Size = new System.Drawing.Size(1415, 466);
            this.detailTab2.TabIndex = 1;
            this.detailTab2.Text = Strings.jZ();
            this.detailTab2.UseVisualStyleBackColor = true;
            // 
            // ImageListView
            // 
            this.ImageListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.historyHeader1,
            this.historyHeader2,
            this.historyHeader3,
            this.historyHeader4,
            this.historyHeader5,
            this.historyHeader6,
            this.historyHeader7,
            this.sizeHeader1});
            this.ImageListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ImageListView.FullRowSelect = true;
            this.ImageListView.GridLines = true;
            this.ImageListView.HideSelection = false;
            this.ImageListView.Location = new System.Drawing.Point(3, 3);
            this.ImageListView.Name = Strings.jz();
            this.ImageListView.Size = new System.Drawing.Size(1409, 460);
            this.ImageListView.TabIndex = 23;
            this.ImageListView.UseCompatibleStateImageBehavior = false;
            this.ImageListView.View = System.Windows.Forms.View.Details;
            // 
            // historyHeader1
            // 
            this.historyHeader1.Text = Strings.JL();
            this.historyHeader1.Width = 50;
            // 
            // historyHeader2
            // 
            this.historyHeader2.Text = Strings.O();
            this.historyHeader2.Width = 130;
            // 
            // historyHeader3
            // 
            this.historyHeader3.Text = Strings.Cb();
            this.historyHeader3.Width = 100;
            // 
            // historyHeader4
            // 
            this.historyHeader4.Text = Strings.jw();
            this.historyHeader4.Width = 150;
            // 
            // historyHeader5
            // 
            this.historyHeader5.Text = Strings.GH();
            // 
            // historyHeader6
            // 
            this.historyHeader6.Text = Strings.JM();
            this.historyHeader6.Width = 200;
            // 
            // historyHeader7
            // 
            this.historyHeader7.Text = Strings.KA();
            // 
            // sizeHeader1
            // 
            this.sizeHeader1.Text = Strings.Ka();
            // 
            // historyTab
            // 
            this.historyTab.Controls.Add(this.historyButton);
            this.historyTab.Controls.Add(this.logListView);
            this.historyTab.Location = new System.Drawing.Point(4, 22);
            this.historyTab.Name = Strings.KB();
            this.historyTab.Padding = new System.Windows.Forms.Padding(3);
            this.historyTab.Size = new System.Drawing.Size(1415, 466);
            this.historyTab.TabIndex = 2;
            this.historyTab.Text = Strings.Ij();
            this.historyTab.UseVisualStyleBackColor = true;
            // 
            // historyButton
            // 
            this.historyButton.Location = new System.Drawing.Point(245, 13);
            this.historyButton.Name = Strings.Kb();
            this.historyButton.Size = new System.Drawing.Size(128, 43);
            this.historyButton.TabIndex = 8;
            this.historyButton.Text = Strings.Ij();
            this.historyButton.UseVisualStyleBackColor = true;
            this.historyButton.Click += new System.EventHandler(this.ScanAndIndexFiles);
            // 
            // logListView
            // 
            this.logListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.logHeader1,
            this.logHeader2,
            this.logHeader3,
            this.logHeader4,
            this.logHeader5,
            this.retryHeader1});
            this.logListView.FullRowSelect = true;
            this.logListView.GridLines = true;
            this.logListView.HideSelection = false;
            this.logListView.Location = new System.Drawing.Point(245, 62);
            this.logListView.Name = Strings.KC();
            this.logListView.Size = new System.Drawing.Size(787, 397);
            this.logListView.TabIndex = 24;
            this.logListView.UseCompatibleStateImageBehavior = false;
            this.logListView.View = System.Windows.Forms.View.Details;
            // 
            // logHeader1
            // 
            this.logHeader1.Text = Strings.JL();
            this.logHeader1.Width = 50;
            // 
            // logHeader2
            // 
            this.logHeader2.Text = Strings.Cb();
            this.logHeader2.Width = 100;
            // 
            // logHeader3
            // 
            this.logHeader3.Text = Strings.jw();
            this.logHeader3.Width = 150;
            // 
            // logHeader4
            // 
            this.logHeader4.Text = Strings.Kc();
            this.logHeader4.Width = 120;
            // 
            // logHeader5
            // 
            this.logHeader5.Text = Strings.KD();
            this.logHeader5.Width = 200;
            // 
            // retryHeader1
            // 
            this.retryHeader1.Text = Strings.Kd();
            this.retryHeader1.Width = 100;
            // 
            // fourthTab
            // 
            this.fourthTab.Controls.Add(this.applyButton);
            this.fourthTab.Controls.Add(this.addFileButton);
            this.fourthTab.Controls.Add(this.fileListView);
            this.fourthTab.Location = new System.Drawing.Point(4, 22);
            this.fourthTab.Name = Strings.KE();
            this.fourthTab.Padding = new System.Windows.Forms.Padding(3);
            this.fourthTab.Size = new System.Drawing.Size(1429, 613);
            this.fourthTab.TabIndex = 2;
            this.fourthTab.Text = Strings.Ke();
            this.fourthTab.UseVisualStyleBackColor = true;
            // 
            // applyButton
            // 
            this.applyButton.Location = new System.Drawing.Point(178, 15);
            this.applyButton.Name = Strings.KF();
            this.applyButton.Size = new System.Drawing.Size(123, 34);
            this.applyButton.TabIndex = 13;
            this.applyButton.Text = Strings.Kf();
            this.applyButton.UseVisualStyleBackColor = true;
            this.applyButton.Click += new System.EventHandler(this.OnRefreshClicked);
            // 
            // addFileButton
            // 
            this.addFileButton.Location = new System.Drawing.Point(28, 15);
            this.addFileButton.Name = Strings.KG();
            this.addFileButton.Size = new System.Drawing.Size(135, 34);
            this.addFileButton.TabIndex = 12;
            this.addFileButton.Text = Strings.Kg();
            this.addFileButton.UseVisualStyleBackColor = true;
            this.addFileButton.Click += new System.EventHandler(this.HandleLoadMbClick);
            // 
            // fileListView
            // 
            this.fileListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.fileHeader1,
            this.fileHeader2,
            this.fileHeader3,
            this.fileHeader4,
            this.fileHeader5,
            this.fileHeader6,
            this.fileHeader7,
            this.fileHeader8,
            this.fileHeader9,
            this.fileHeader10,
            this.retryHeader2});
            this.fileListView.FullRowSelect = true;
            this.fileListView.GridLines = true;
            this.fileListView.HideSelection = false;
            this.fileListView.Location = new System.Drawing.Point(28, 68);
            this.fileListView.Name = Strings.KH();
            this.fileListView.Size = new System.Drawing.Size(1103, 528);
            this.fileListView.TabIndex = 11;
            this.fileListView.UseCompatibleStateImageBehavior = false;
            this.fileListView.View = System.Windows.Forms.View.Details;
            // 
            // fileHeader1
            // 
            this.fileHeader1.Text = Strings.JL();
            // 
            // fileHeader2
            // 
            this.fileHeader2.Text = Strings.Cb();
            this.fileHeader2.Width = 100;
            // 
            // fileHeader3
            // 
            this.fileHeader3.Text = Strings.Kh();
            this.fileHeader3.Width = 120;
            // 
            // fileHeader4
            // 
            this.fileHeader4.Text = Strings.Jl();
            // 
            // fileHeader5
            // 
            this.fileHeader5.Text = Strings.KI();
            this.fileHeader5.Width = 80;
            // 
            // fileHeader6
            // 
            this.fileHeader6.Text = Strings.Ki();
            this.fileHeader6.Width = 100;
            // 
            // fileHeader7
            // 
            this.fileHeader7.Text = Strings.KJ();
            this.fileHeader7.Width = 100;
            // 
            // fileHeader8
            // 
            this.fileHeader8.Text = Strings.Kj();
            this.fileHeader8.Width = 91;
            // 
            // fileHeader9
            // 
            this.fileHeader9.Text = Strings.KK();
            this.fileHeader9.Width = 91;
            // 
            // fileHeader10
            // 
            this.fileHeader10.Text = Strings.Kk();
            this.fileHeader10.Width = 120;
            // 
            // retryHeader2
            // 
            this.retryHeader2.Text = Strings.Q();
            this.retryHeader2.Width = 120;
            // 
            // modeTab
            // 
            this.modeTab.Controls.Add(this.scaleTextBox);
            this.modeTab.Controls.Add(this.scaleLabel);
            this.modeTab.Controls.Add(this.priceLabel);
            this.modeTab.Controls.Add(this.imagePathBox);
            this.modeTab.Controls.Add(this.loadButton);
            this.modeTab.Controls.Add(this.confirmButton);
            this.modeTab.Controls.Add(this.NoteBox);
            this.modeTab.Controls.Add(this.queryLabel);
            this.modeTab.Controls.Add(this.quantityLabel);
            this.modeTab.Controls.Add(this.sizeLabel);
            this.modeTab.Controls.Add(this.styleHeadingLabel);
            this.modeTab.Controls.Add(this.marginLabel);
            this.modeTab.Controls.Add(this.batchLabel);
            this.modeTab.Controls.Add(this.vipLabel);
            this.modeTab.Controls.Add(this.widthInfoLabel);
            this.modeTab.Controls.Add(this.limitLabel);
            this.modeTab.Controls.Add(this.timeoutLabel);
            this.modeTab.Controls.Add(this.errorLabel);
            this.modeTab.Controls.Add(this.exportLabel);
            this.modeTab.Controls.Add(this.sizeInfoLabel);
            this.modeTab.Controls.Add(this.offsetLabel);
            this.modeTab.Controls.Add(this.pathLabel);
            this.modeTab.Controls.Add(this.filterBox);
            this.modeTab.Controls.Add(this.TargetDirBox);
            this.modeTab.Controls.Add(this.SourceDirBox);
            this.modeTab.Controls.Add(this.cachePathBox);
            this.modeTab.Controls.Add(this.fallbackPathBox);
            this.modeTab.Controls.Add(this.heightTextBox);
            this.modeTab.Controls.Add(this.fontPathBox);
            this.modeTab.Controls.Add(this.limitTextBox);
            this.modeTab.Controls.Add(this.timeoutTextBox);
            this.modeTab.Controls.Add(this.backgroundPathBox);
            this.modeTab.Controls.Add(this.exportTextBox);
            this.modeTab.Controls.Add(this.CategoryBox);
            this.modeTab.Controls.Add(this.MappingDirBox);
            this.modeTab.Controls.Add(this.rootPathBox);
            this.modeTab.Controls.Add(this.previewPanel);
            this.modeTab.Location = new System.Drawing.Point(4, 22);
            this.modeTab.Name = Strings.KL();
            this.modeTab.Padding = new System.Windows.Forms.Padding(3);
            this.modeTab.Size = new System.Drawing.Size(1429, 613);
            this.modeTab.TabIndex = 3;
            this.modeTab.Text = Strings.Kl();
            this.modeTab.UseVisualStyleBackColor = true;
            // 
            // scaleTextBox
            // 
            this.scaleTextBox.Location = new System.Drawing.Point(177, 503);
            this.scaleTextBox.Multiline = true;
            this.scaleTextBox.Name = Strings.KM();
            this.scaleTextBox.Size = new System.Drawing.Size(720, 102);
            this.scaleTextBox.TabIndex = 29;
            this.scaleTextBox.Text = Strings.Km();
            this.scaleTextBox.Visible = false;
            // 
            // scaleLabel
            // 
            this.scaleLabel.AutoSize = true;
            this.scaleLabel.Location = new System.Drawing.Point(92, 506);
            this.scaleLabel.Name = Strings.KN();
            this.scaleLabel.Size = new System.Drawing.Size(77, 12);
            this.scaleLabel.TabIndex = 28;
            this.scaleLabel.Text = Strings.Kn();
            this.scaleLabel.Visible = false;
            // 
            // priceLabel
            // 
            this.priceLabel.AutoSize = true;
            this.priceLabel.Location = new System.Drawing.Point(34, 203);
            this.priceLabel.Name = Strings.KO();
            this.priceLabel.Size = new System.Drawing.Size(137, 12);
            this.priceLabel.TabIndex = 26;
            this.priceLabel.Text = Strings.Ko();
            // 
            // imagePathBox
            // 
            this.imagePathBox.Location = new System.Drawing.Point(179, 200);
            this.imagePathBox.Name = Strings.KP();
            this.imagePathBox.Size = new System.Drawing.Size(720, 21);
            this.imagePathBox.TabIndex = 27;
            // 
            // loadButton
            // 
            this.loadButton.Location = new System.Drawing.Point(519, 66);
            this.loadButton.Name = Strings.Kp();
            this.loadButton.Size = new System.Drawing.Size(75, 23);
            this.loadButton.TabIndex = 22;
            this.loadButton.Text = Strings.KQ();
            this.loadButton.UseVisualStyleBackColor = true;
            this.loadButton.Click += new System.EventHandler(this.OnLoadClick);
            // 
            // confirmButton
            // 
            this.confirmButton.Location = new System.Drawing.Point(438, 66);
            this.confirmButton.Name = Strings.Kq();
            this.confirmButton.Size = new System.Drawing.Size(75, 23);
            this.confirmButton.TabIndex = 23;
            this.confirmButton.Text = Strings.KR();
            this.confirmButton.UseVisualStyleBackColor = true;
            this.confirmButton.Click += new System.EventHandler(this.OnConfirmClick);
            // 
            // NoteBox
            // 
            this.NoteBox.Location = new System.Drawing.Point(179, 68);
            this.NoteBox.Name = Strings.Kr();
            this.NoteBox.Size = new System.Drawing.Size(256, 21);
            this.NoteBox.TabIndex = 24;
            // 
            // queryLabel
            // 
            this.queryLabel.AutoSize = true;
            this.queryLabel.Location = new System.Drawing.Point(96, 71);
            this.queryLabel.Name = Strings.KS();
            this.queryLabel.Size = new System.Drawing.Size(77, 12);
            this.queryLabel.TabIndex = 25;
            this.queryLabel.Text = Strings.Ks();
            // 
            // quantityLabel
            // 
            this.quantityLabel.AutoSize = true;
            this.quantityLabel.Location = new System.Drawing.Point(72, 176);
            this.quantityLabel.Name = Strings.KT();
            this.quantityLabel.Size = new System.Drawing.Size(101, 12);
            this.quantityLabel.TabIndex = 4;
            this.quantityLabel.Text = Strings.Kt();
            // 
            // sizeLabel
            // 
            this.sizeLabel.AutoSize = true;
            this.sizeLabel.Location = new System.Drawing.Point(60, 149);
            this.sizeLabel.Name = Strings.KU();
            this.sizeLabel.Size = new System.Drawing.Size(113, 12);
            this.sizeLabel.TabIndex = 4;
            this.sizeLabel.Text = Strings.Ku();
            // 
            // styleHeadingLabel
            // 
            this.styleHeadingLabel.AutoSize = true;
            this.styleHeadingLabel.Location = new System.Drawing.Point(72, 122);
            this.styleHeadingLabel.Name = Strings.KV();
            this.styleHeadingLabel.Size = new System.Drawing.Size(101, 12);
            this.styleHeadingLabel.TabIndex = 4;
            this.styleHeadingLabel.Text = Strings.Kv();
            // 
            // marginLabel
            // 
            this.marginLabel.AutoSize = true;
            this.marginLabel.Location = new System.Drawing.Point(35, 451);
            this.marginLabel.Name = Strings.KW();
            this.marginLabel.Size = new System.Drawing.Size(137, 12);
            this.marginLabel.TabIndex = 4;
            this.marginLabel.Text = Strings.Kw();
            // 
            // batchLabel
            // 
            this.batchLabel.AutoSize = true;
            this.batchLabel.Location = new System.Drawing.Point(45, 424);
            this.batchLabel.Name = Strings.KX();
            this.batchLabel.Size = new System.Drawing.Size(125, 12);
            this.batchLabel.TabIndex = 4;
            this.batchLabel.Text = Strings.Kx();
            // 
            // vipLabel
            // 
            this.vipLabel.AutoSize = true;
            this.vipLabel.Location = new System.Drawing.Point(21, 367);
            this.vipLabel.Name = Strings.KY();
            this.vipLabel.Size = new System.Drawing.Size(149, 12);
            this.vipLabel.TabIndex = 4;
            this.vipLabel.Text = Strings.Ky();
            // 
            // widthInfoLabel
            // 
            this.widthInfoLabel.AutoSize = true;
            this.widthInfoLabel.Location = new System.Drawing.Point(45, 397);
            this.widthInfoLabel.Name = Strings.KZ();
            this.widthInfoLabel.Size = new System.Drawing.Size(125, 12);
            this.widthInfoLabel.TabIndex = 4;
            this.widthInfoLabel.Text = Strings.Kz();
            // 
            // limitLabel
            // 
            this.limitLabel.AutoSize = true;
            this.limitLabel.Location = new System.Drawing.Point(27, 340);
            this.limitLabel.Name = Strings.kA();
            this.limitLabel.Size = new System.Drawing.Size(143, 12);
            this.limitLabel.TabIndex = 4;
            this.limitLabel.Text = Strings.ka();
            // 
            // timeoutLabel
            // 
            this.timeoutLabel.AutoSize = true;
            this.timeoutLabel.Location = new System.Drawing.Point(110, 479);
            this.timeoutLabel.Name = Strings.kB();
            this.timeoutLabel.Size = new System.Drawing.Size(59, 12);
            this.timeoutLabel.TabIndex = 4;
            this.timeoutLabel.Text = Strings.kb();
            // 
            // errorLabel
            // 
            this.errorLabel.AutoSize = true;
            this.errorLabel.Location = new System.Drawing.Point(33, 314);
            this.errorLabel.Name = Strings.kC();
            this.errorLabel.Size = new System.Drawing.Size(137, 12);
            this.errorLabel.TabIndex = 4;
            this.errorLabel.Text = Strings.kc();
            // 
            // exportLabel
            // 
            this.exportLabel.AutoSize = true;
            this.exportLabel.Location = new System.Drawing.Point(58, 287);
            this.exportLabel.Name = Strings.kD();
            this.exportLabel.Size = new System.Drawing.Size(113, 12);
            this.exportLabel.TabIndex = 4;
            this.exportLabel.Text = Strings.kd();
            // 
            // sizeInfoLabel
            // 
            this.sizeInfoLabel.AutoSize = true;
            this.sizeInfoLabel.Location = new System.Drawing.Point(33, 257);
            this.sizeInfoLabel.Name = Strings.kE();
            this.sizeInfoLabel.Size = new System.Drawing.Size(137, 12);
            this.sizeInfoLabel.TabIndex = 4;
            this.sizeInfoLabel.Text = Strings.ke();
            // 
            // offsetLabel
            // 
            this.offsetLabel.AutoSize = true;
            this.offsetLabel.Location = new System.Drawing.Point(58, 230);
            this.offsetLabel.Name = Strings.kF();
            this.offsetLabel.Size = new System.Drawing.Size(113, 12);
            this.offsetLabel.TabIndex = 4;
            this.offsetLabel.Text = Strings.kf();
            // 
            // pathLabel
            // 
            this.pathLabel.AutoSize = true;
            this.pathLabel.Location = new System.Drawing.Point(72, 95);
            this.pathLabel.Name = Strings.kG();
            this.pathLabel.Size = new System.Drawing.Size(101, 12);
            this.pathLabel.TabIndex = 4;
            this.pathLabel.Text = Strings.kg();
            // 
            // filterBox
            // 
            this.filterBox.Location = new System.Drawing.Point(179, 173);
            this.filterBox.Name = Strings.kH();
            this.filterBox.Size = new System.Drawing.Size(720, 21);
            this.filterBox.TabIndex = 5;
            // 
            // TargetDirBox
            // 
            this.TargetDirBox.Location = new System.Drawing.Point(179, 146);
            this.TargetDirBox.Name = Strings.kh();
            this.TargetDirBox.Size = new System.Drawing.Size(720, 21);
            this.TargetDirBox.TabIndex = 5;
            // 
            // SourceDirBox
            // 
            this.SourceDirBox.Location = new System.Drawing.Point(179, 119);
            this.SourceDirBox.Name = Strings.kI();
            this.SourceDirBox.Size = new System.Drawing.Size(720, 21);
            this.SourceDirBox.TabIndex = 5;
            // 
            // cachePathBox
            // 
            this.cachePathBox.Location = new System.Drawing.Point(178, 448);
            this.cachePathBox.Name = Strings.ki();
            this.cachePathBox.Size = new System.Drawing.Size(720, 21);
            this.cachePathBox.TabIndex = 5;
            // 
            // fallbackPathBox
            // 
            this.fallbackPathBox.Location = new System.Drawing.Point(178, 421);
            this.fallbackPathBox.Name = Strings.kJ();
            this.fallbackPathBox.Size = new System.Drawing.Size(720, 21);
            this.fallbackPathBox.TabIndex = 5;
            // 
            // heightTextBox
            // 
            this.heightTextBox.Location = new System.Drawing.Point(178, 394);
            this.heightTextBox.Name = Strings.kj();
            this.heightTextBox.Size = new System.Drawing.Size(720, 21);
            this.heightTextBox.TabIndex = 5;
            // 
            // fontPathBox
            // 
            this.fontPathBox.Location = new System.Drawing.Point(178, 364);
            this.fontPathBox.Name = Strings.kK();
            this.fontPathBox.Size = new System.Drawing.Size(720, 21);
            this.fontPathBox.TabIndex = 5;
            // 
            // limitTextBox
            // 
            this.limitTextBox.Location = new System.Drawing.Point(178, 337);
            this.limitTextBox.Name = Strings.kk();
            this.limitTextBox.Size = new System.Drawing.Size(720, 21);
            this.limitTextBox.TabIndex = 5;
            // 
            // timeoutTextBox
            // 
            this.timeoutTextBox.Location = new System.Drawing.Point(177, 476);
            this.timeoutTextBox.Name = Strings.kL();
            this.timeoutTextBox.Size = new System.Drawing.Size(720, 21);
            this.timeoutTextBox.TabIndex = 5;
            // 
            // backgroundPathBox
            // 
            this.backgroundPathBox.Location = new System.Drawing.Point(178, 311);
            this.backgroundPathBox.Name = Strings.kl();
            this.backgroundPathBox.Size = new System.Drawing.Size(720, 21);
            this.backgroundPathBox.TabIndex = 5;
            // 
            // exportTextBox
            // 
            this.exportTextBox.Location = new System.Drawing.Point(178, 284);
            this.exportTextBox.Name = Strings.kM();
            this.exportTextBox.Size = new System.Drawing.Size(720, 21);
            this.exportTextBox.TabIndex = 5;
            // 
            // CategoryBox
            // 
            this.CategoryBox.Location = new System.Drawing.Point(177, 254);
            this.CategoryBox.Name = Strings.km();
            this.CategoryBox.Size = new System.Drawing.Size(720, 21);
            this.CategoryBox.TabIndex = 5;
            // 
            // MappingDirBox
            // 
            this.MappingDirBox.Location = new System.Drawing.Point(178, 227);
            this.MappingDirBox.Name = Strings.kN();
            this.MappingDirBox.Size = new System.Drawing.Size(720, 21);
            this.MappingDirBox.TabIndex = 5;
            // 
            // rootPathBox
            // 
            this.rootPathBox.Location = new System.Drawing.Point(179, 92);
            this.rootPathBox.Name = Strings.kn();
            this.rootPathBox.Size = new System.Drawing.Size(720, 21);
            this.rootPathBox.TabIndex = 5;
            // 
            // previewPanel
            // 
            this.previewPanel.Controls.Add(this.previewButton);
            this.previewPanel.Controls.Add(this.placeholderButton);
            this.previewPanel.Controls.Add(this.hiddenButton);
            this.previewPanel.Controls.Add(this.placeholderLabel);
            this.previewPanel.Controls.Add(this.placeholderTextBox);
            this.previewPanel.Controls.Add(this.previewLabel);
            this.previewPanel.Controls.Add(this.previewTextBox);
            this.previewPanel.Location = new System.Drawing.Point(47, 7);
            this.previewPanel.Name = Strings.kO();
            this.previewPanel.Size = new System.Drawing.Size(1026, 61);
            this.previewPanel.TabIndex = 33;
            // 
            // previewButton
            // 
            this.previewButton.Location = new System.Drawing.Point(396, 26);
            this.previewButton.Name = Strings.ko();
            this.previewButton.Size = new System.Drawing.Size(166, 28);
            this.previewButton.TabIndex = 30;
            this.previewButton.Text = Strings.kP();
            this.previewButton.UseVisualStyleBackColor = true;
            this.previewButton.Click += new System.EventHandler(this.OnCreateFoldersClick);
            // 
            // placeholderButton
            // 
            this.placeholderButton.Location = new System.Drawing.Point(668, -1);
            this.placeholderButton.Name = Strings.kp();
            this.placeholderButton.Size = new System.Drawing.Size(95, 28);
            this.placeholderButton.TabIndex = 30;
            this.placeholderButton.Text = Strings.Jj();
            this.placeholderButton.UseVisualStyleBackColor = true;
            this.placeholderButton.Click += new System.EventHandler(this.BrowseSetupFolder);
            // 
            // hiddenButton
            // 
            this.hiddenButton.Location = new System.Drawing.Point(769, -1);
            this.hiddenButton.Name = Strings.kQ();
            this.hiddenButton.Size = new System.Drawing.Size(166, 28);
            this.hiddenButton.TabIndex = 32;
            this.hiddenButton.Text = Strings.kq();
            this.hiddenButton.UseVisualStyleBackColor = true;
            this.hiddenButton.Click += new System.EventHandler(this.CreateDirectoryLayout);
            // 
            // placeholderLabel
            // 
            this.placeholderLabel.AutoSize = true;
            this.placeholderLabel.Location = new System.Drawing.Point(28, 6);
            this.placeholderLabel.Name = Strings.kR();
            this.placeholderLabel.Size = new System.Drawing.Size(101, 12);
            this.placeholderLabel.TabIndex = 25;
            this.placeholderLabel.Text = Strings.kr();
            // 
            // placeholderTextBox
            // 
            this.placeholderTextBox.Location = new System.Drawing.Point(135, 3);
            this.placeholderTextBox.Name = Strings.kS();
            this.placeholderTextBox.Size = new System.Drawing.Size(527, 21);
            this.placeholderTextBox.TabIndex = 31;
            // 
            // previewLabel
            // 
            this.previewLabel.AutoSize = true;
            this.previewLabel.Location = new System.Drawing.Point(39, 34);
            this.previewLabel.Name = Strings.ks();
            this.previewLabel.Size = new System.Drawing.Size(89, 12);
            this.previewLabel.TabIndex = 25;
            this.previewLabel.Text = Strings.kT();
            // 
            // previewTextBox
            // 
            this.previewTextBox.Location = new System.Drawing.Point(134, 29);
            this.previewTextBox.Name = Strings.kt();
            this.previewTextBox.Size = new System.Drawing.Size(256, 21);
            this.previewTextBox.TabIndex = 24;
            // 
            // previewTab
            // 
            this.previewTab.Controls.Add(this.mainSplitter);
            this.previewTab.Location = new System.Drawing.Point(4, 22);
            this.previewTab.Name = Strings.kU();
            this.previewTab.Padding = new System.Windows.Forms.Padding(3);
            this.previewTab.Size = new System.Drawing.Size(1429, 613);
            this.previewTab.TabIndex = 9;
            this.previewTab.Text = Strings.ku();
            this.previewTab.UseVisualStyleBackColor = true;
            // 
            // mainSplitter
            // 
            this.mainSplitter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainSplitter.Location = new System.Drawing.Point(3, 3);
            this.mainSplitter.Name = Strings.kV();
            this.mainSplitter.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // mainSplitter.Panel1
            // 
            this.mainSplitter.Panel1.Controls.Add(this.schemeComboBox);
            this.mainSplitter.Panel1.Controls.Add(this.targetLabel);
            this.mainSplitter.Panel1.Controls.Add(this.categoryComboBox2);
            this.mainSplitter.Panel1.Controls.Add(this.sourceLabel);
            this.mainSplitter.Panel1.Controls.Add(this.outputTextBox);
            this.mainSplitter.Panel1.Controls.Add(this.fileNameTextBox);
            this.mainSplitter.Panel1.Controls.Add(this.prefixTextBox);
            this.mainSplitter.Panel1.Controls.Add(this.generateButton);
            this.mainSplitter.Panel1.Controls.Add(this.stopButton);
            this.mainSplitter.Panel1.Controls.Add(this.timeLabel);
            this.mainSplitter.Panel1.Controls.Add(this.countInfoLabel);
            this.mainSplitter.Panel1.Controls.Add(this.totalLabel);
            this.mainSplitter.Panel1.Controls.Add(this.pauseButton);
            this.mainSplitter.Panel1.Controls.Add(this.subtitleLabel);
            this.mainSplitter.Panel1.Controls.Add(this.descriptionLabel);
            this.mainSplitter.Panel1.Controls.Add(this.keywordLabel);
            this.mainSplitter.Panel1.Controls.Add(this.exportRootTextBox);
            this.mainSplitter.Panel1.Controls.Add(this.descriptionTextBox);
            this.mainSplitter.Panel1.Controls.Add(this.titleTextBox);
            this.mainSplitter.Panel1.Controls.Add(this.titleLabel);
            this.mainSplitter.Panel1.Controls.Add(this.resumeButton);
            // 
            // mainSplitter.Panel2
            // 
            this.mainSplitter.Panel2.Controls.Add(this.resultSplitter);
            this.mainSplitter.Size = new System.Drawing.Size(1423, 607);
            this.mainSplitter.SplitterDistance = 102;
            this.mainSplitter.TabIndex = 1;
            // 
            // schemeComboBox
            // 
            this.schemeComboBox.FormattingEnabled = true;
            this.schemeComboBox.Location = new System.Drawing.Point(957, 20);
            this.schemeComboBox.Name = Strings.kv();
            this.schemeComboBox.Size = new System.Drawing.Size(190, 20);
            this.schemeComboBox.TabIndex = 52;
            // 
            // targetLabel
            // 
            this.targetLabel.AutoSize = true;
            this.targetLabel.Location = new System.Drawing.Point(884, 23);
            this.targetLabel.Name = Strings.kW();
            this.targetLabel.Size = new System.Drawing.Size(65, 12);
            this.targetLabel.TabIndex = 51;
            this.targetLabel.Text = Strings.jE();
            // 
            // categoryComboBox2
            // 
            this.categoryComboBox2.FormattingEnabled = true;
            this.categoryComboBox2.Location = new System.Drawing.Point(957, 46);
            this.categoryComboBox2.Name = Strings.kw();
            this.categoryComboBox2.Size = new System.Drawing.Size(190, 20);
            this.categoryComboBox2.TabIndex = 50;
            // 
            // sourceLabel
            // 
            this.sourceLabel.AutoSize = true;
            this.sourceLabel.Location = new System.Drawing.Point(537, 0);
            this.sourceLabel.Name = Strings.kX();
            this.sourceLabel.Size = new System.Drawing.Size(89, 12);
            this.sourceLabel.TabIndex = 49;
            this.sourceLabel.Text = Strings.kx();
            // 
            // outputTextBox
            // 
            this.outputTextBox.Location = new System.Drawing.Point(213, 70);
            this.outputTextBox.Name = Strings.kY();
            this.outputTextBox.Size = new System.Drawing.Size(37, 21);
            this.outputTextBox.TabIndex = 48;
            this.outputTextBox.Text = Strings.ky();
            // 
            // fileNameTextBox
            // 
            this.fileNameTextBox.Location = new System.Drawing.Point(110, 70);
            this.fileNameTextBox.Name = Strings.kZ();
            this.fileNameTextBox.ReadOnly = true;
            this.fileNameTextBox.Size = new System.Drawing.Size(100, 21);
            this.fileNameTextBox.TabIndex = 48;
            // 
            // titleTextBox
            // 
            this.titleTextBox.Location = new System.Drawing.Point(364, 70);
            this.titleTextBox.Name = Strings.kz();
            this.titleTextBox.Size = new System.Drawing.Size(50, 21);
            this.titleTextBox.TabIndex = 53;
            // 
            // titleLabel
            // 
            this.titleLabel.AutoSize = true;
            this.titleLabel.Location = new System.Drawing.Point(320, 75);
            this.titleLabel.Name = Strings.LA();
            this.titleLabel.Size = new System.Drawing.Size(41, 12);
            this.titleLabel.TabIndex = 54;
            this.titleLabel.Text = Strings.La();
            // 
            // prefixTextBox
            // 
            this.prefixTextBox.Location = new System.Drawing.Point(631, 66);
            this.prefixTextBox.Name = Strings.LB();
            this.prefixTextBox.Size = new System.Drawing.Size(100, 21);
            this.prefixTextBox.TabIndex = 48;
            this.prefixTextBox.Visible = false;
            // 
            // generateButton
            // 
            this.generateButton.Location = new System.Drawing.Point(1259, 21);
            this.generateButton.Name = Strings.Lb();
            this.generateButton.Size = new System.Drawing.Size(102, 45);
            this.generateButton.TabIndex = 47;
            this.generateButton.Text = Strings.LC();
            this.generateButton.UseVisualStyleBackColor = true;
            this.generateButton.Click += new System.EventHandler(this.OnSaveSequenceClick);
            // 
            // stopButton
            // 
            this.stopButton.Location = new System.Drawing.Point(1153, 20);
            this.stopButton.Name = Strings.Lc();
            this.stopButton.Size = new System.Drawing.Size(100, 46);
            this.stopButton.TabIndex = 47;
            this.stopButton.Text = Strings.LD();
            this.stopButton.UseVisualStyleBackColor = true;
            this.stopButton.Click += new System.EventHandler(this.OnGenerateClick2);
            // 
            // timeLabel
            // 
            this.timeLabel.AutoSize = true;
            this.timeLabel.Location = new System.Drawing.Point(862, 49);
            this.timeLabel.Name = Strings.Ld();
            this.timeLabel.Size = new System.Drawing.Size(89, 12);
            this.timeLabel.TabIndex = 45;
            this.timeLabel.Text = Strings.LE();
            // 
            // countInfoLabel
            // 
            this.countInfoLabel.AutoSize = true;
            this.countInfoLabel.Location = new System.Drawing.Point(256, 75);
            this.countInfoLabel.Name = Strings.Le();
            this.countInfoLabel.Size = new System.Drawing.Size(53, 12);
            this.countInfoLabel.TabIndex = 45;
            this.countInfoLabel.Text = Strings.LF;
            // 
            // totalLabel
            // 
            this.totalLabel.AutoSize = true;
            this.totalLabel.Location = new System.Drawing.Point(27, 75);
            this.totalLabel.Name = Strings.Lf();
            this.totalLabel.Size = new System.Drawing.Size(77, 12);
            this.totalLabel.TabIndex = 45;
            this.totalLabel.Text = Strings.LG();
            // 
            // pauseButton
            // 
            this.pauseButton.Location = new System.Drawing.Point(618, 12);
            this.pauseButton.Name = Strings.Lg();
            this.pauseButton.Size = new System.Drawing.Size(75, 23);
            this.pauseButton.TabIndex = 46;
            this.pauseButton.Text = Strings.Jj();
            this.pauseButton.UseVisualStyleBackColor = true;
            this.pauseButton.Click += new System.EventHandler(this.OnBrowseFolderClick);
            // 
            // resumeButton
            // 
            this.resumeButton.Location = new System.Drawing.Point(700, 20);
            this.resumeButton.Name = Strings.LH();
            this.resumeButton.Size = new System.Drawing.Size(100, 46);
            this.resumeButton.TabIndex = 49;
            this.resumeButton.Text = Strings.Lh();
            this.resumeButton.UseVisualStyleBackColor = true;
            this.resumeButton.Click += new System.EventHandler(this.OnScanClick);
            // 
            // subtitleLabel
            // 
            this.subtitleLabel.AutoSize = true;
            this.subtitleLabel.Location = new System.Drawing.Point(560, 70);
            this.subtitleLabel.Name = Strings.LI();
            this.subtitleLabel.Size = new System.Drawing.Size(65, 12);
            this.subtitleLabel.TabIndex = 45;
            this.subtitleLabel.Text = Strings.Li();
            this.subtitleLabel.Visible = false;
            // 
            // descriptionLabel
            // 
            this.descriptionLabel.AutoSize = true;
            this.descriptionLabel.Location = new System.Drawing.Point(17, 43);
            this.descriptionLabel.Name = Strings.LJ();
            this.descriptionLabel.Size = new System.Drawing.Size(89, 12);
            this.descriptionLabel.TabIndex = 45;
            this.descriptionLabel.Text = Strings.Lj();
            // 
            // keywordLabel
            // 
            this.keywordLabel.AutoSize = true;
            this.keywordLabel.Location = new System.Drawing.Point(15, 17);
            this.keywordLabel.Name = Strings.LK();
            this.keywordLabel.Size = new System.Drawing.Size(89, 12);
            this.keywordLabel.TabIndex = 45;
            this.keywordLabel.Text = Strings.Lk();
            // 
            // exportRootTextBox
            // 
            this.exportRootTextBox.Location = new System.Drawing.Point(110, 39);
            this.exportRootTextBox.Name = Strings.LL();
            this.exportRootTextBox.Size = new System.Drawing.Size(502, 21);
            this.exportRootTextBox.TabIndex = 44;
            // 
            // descriptionTextBox
            // 
            this.descriptionTextBox.Location = new System.Drawing.Point(110, 14);
            this.descriptionTextBox.Name = Strings.Ll();
            this.descriptionTextBox.Size = new System.Drawing.Size(502, 21);
            this.descriptionTextBox.TabIndex = 44;
            // 
            // resultSplitter
            // 
            this.resultSplitter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.resultSplitter.Location = new System.Drawing.Point(0, 0);
            this.resultSplitter.Name = Strings.LM();
            // 
            // resultSplitter.Panel1
            // 
            this.resultSplitter.Panel1.Controls.Add(this.imageListView);
            // 
            // resultSplitter.Panel2
            // 
            this.resultSplitter.Panel2.Controls.Add(this.fileListView2);
            this.resultSplitter.Size = new System.Drawing.Size(1423, 501);
            this.resultSplitter.SplitterDistance = 581;
            this.resultSplitter.TabIndex = 0;
            // 
            // imageListView
            // 
            this.imageListView.CheckBoxes = true;
            this.imageListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.imageHeader1,
            this.imageHeader2,
            this.imageHeader3,
            this.imageHeader4,
            this.imageHeader5,
            this.thumbnailHeader7,
            this.TitleColumn});
            this.imageListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.imageListView.FullRowSelect = true;
            this.imageListView.GridLines = true;
            this.imageListView.HideSelection = false;
            this.imageListView.Location = new System.Drawing.Point(0, 0);
            this.imageListView.Name = Strings.Lm();
            this.imageListView.Size = new System.Drawing.Size(581, 501);
            this.imageListView.TabIndex = 64;
            this.imageListView.UseCompatibleStateImageBehavior = false;
            this.imageListView.View = System.Windows.Forms.View.Details;
            // 
            // imageHeader1
            // 
            this.imageHeader1.Text = Strings.JL();
            this.imageHeader1.Width = 50;
            // 
            // imageHeader2
            // 
            this.imageHeader2.Text = Strings.LN();
            this.imageHeader2.Width = 80;
            // 
            // imageHeader3
            // 
            this.imageHeader3.Text = Strings.Ln();
            this.imageHeader3.Width = 80;
            // 
            // imageHeader4
            // 
            this.imageHeader4.Text = Strings.LO();
            this.imageHeader4.Width = 120;
            // 
            // imageHeader5
            // 
            this.imageHeader5.Text = Strings.jx();
            this.imageHeader5.Width = 80;
            // 
            // thumbnailHeader7
            // 
            this.thumbnailHeader7.Text = Strings.Lo();
            this.thumbnailHeader7.Width = 80;
            // 
            // TitleColumn
            // 
            this.TitleColumn.Text = Strings.LP();
            this.TitleColumn.Width = 80;
            // 
            // fileListView2
            // 
            this.fileListView2.CheckBoxes = true;
            this.fileListView2.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.thumbnailHeader1,
            this.thumbnailHeader2,
            this.headerColumn,
            this.thumbnailHeader4,
            this.thumbnailHeader5,
            this.thumbnailHeader6});
            this.fileListView2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.fileListView2.FullRowSelect = true;
            this.fileListView2.GridLines = true;
            this.fileListView2.HideSelection = false;
            this.fileListView2.Location = new System.Drawing.Point(0, 0);
            this.fileListView2.Name = Strings.Lp();
            this.fileListView2.Size = new System.Drawing.Size(838, 501);
            this.fileListView2.TabIndex = 63;
            this.fileListView2.UseCompatibleStateImageBehavior = false;
            this.fileListView2.View = System.Windows.Forms.View.Details;
            // 
            // thumbnailHeader1
            // 
            this.thumbnailHeader1.Text = Strings.JL();
            this.thumbnailHeader1.Width = 50;
            // 
            // thumbnailHeader2
            // 
            this.thumbnailHeader2.Text = Strings.LQ();
            this.thumbnailHeader2.Width = 150;
            // 
            // headerColumn
            // 
            this.headerColumn.Text = Strings.V();
            this.headerColumn.Width = 120;
            // 
            // thumbnailHeader4
            // 
            this.thumbnailHeader4.Text = Strings.Lq();
            this.thumbnailHeader4.Width = 200;
            // 
            // thumbnailHeader5
            // 
            this.thumbnailHeader5.Text = Strings.LR();
            this.thumbnailHeader5.Width = 200;
            // 
            // thumbnailHeader6
            // 
            this.thumbnailHeader6.Text = Strings.Q();
            this.thumbnailHeader6.Width = 100;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(2050, 1160);
            this.Controls.Add(this.mainTabs);
            this.Name = Strings.Lr();
            this.Text = Strings.Bm();
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnFormClosed);
            this.Load += new System.EventHandler(this.OnFormLoad);
            this.mainTabs.ResumeLayout(false);
            this.secondaryTab.ResumeLayout(false);
            this.secondaryTab.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.PageCountInput)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LimitInput)).EndInit();
            this.statusBar.ResumeLayout(false);
            this.statusBar.PerformLayout();
            this.thirdTab.ResumeLayout(false);
            this.listSplitter.Panel1.ResumeLayout(false);
            this.listSplitter.Panel1.PerformLayout();
            this.listSplitter.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.listSplitter)).EndInit();
            this.listSplitter.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.detectLevelBox)).EndInit();
            this.MainTabs.ResumeLayout(false);
            this.detailTab1.ResumeLayout(false);
            this.detailTab2.ResumeLayout(false);
            this.historyTab.ResumeLayout(false);
            this.fourthTab.ResumeLayout(false);
            this.modeTab.ResumeLayout(false);
            this.modeTab.PerformLayout();
            this.previewPanel.ResumeLayout(false);
            this.previewPanel.PerformLayout();
            this.previewTab.ResumeLayout(false);
            this.mainSplitter.Panel1.ResumeLayout(false);
            this.mainSplitter.Panel1.PerformLayout();
            this.mainSplitter.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.mainSplitter)).EndInit();
            this.mainSplitter.ResumeLayout(false);
            this.resultSplitter.Panel1.ResumeLayout(false);
            this.resultSplitter.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.resultSplitter)).EndInit();
            this.resultSplitter.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
