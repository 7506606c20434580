/*
 * Builds product task lists and image checks from folder trees whose roots come from the form's
 * text boxes, and shows the results in the form's list views. LoadTA scans one cycle folder for
 * images and drops those already named in a per-customer ledger file, then ShowTasks lists the new
 * ones. OnSaveClick walks every day from the start picker to the end picker and lists product
 * folders in ProductListView, keeping each folder's DirectoryInfo in the row's Tag. DQSP, queued
 * on the thread pool by OnExportClick, then reads those rows and Tags, so OnSaveClick has to run
 * first. For each row it checks the date's ledger rows against the SPU folders, writes one JSON
 * draft file per product and date, and appends failing ledger rows to ImageListView through
 * ShowResults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ads;
using Annotations;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace 产品图片生成 {
    public partial class Form1 : Form {
        /// <summary>
        /// Passes the note box text to ConnectAsync and then sleeps the calling thread for 500 ms
        /// before the handler returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConfirmClick(object sender, EventArgs e) {
            string text = NoteBox.Text;
            ConnectAsync(text);
            Thread.Sleep(500);
        }

        // +++ 关键注释：搜索商品任务 +++
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadTA(object obj) {

            //操作按钮设置过来的
            int listNum = (int)PageCountInput.Value;

            //创建两个集合用来保存需要监测的产品文件夹的数据
            HashSet<string> uniqueTA = new HashSet<string>();
            // Holds a cycle/folder/subfolder/file path for each image whose full file name already
            // appeared earlier in the scan; only the count of these paths is reported at the end.
            List<string> errorlist = new List<string>();
            // Tasks in discovery order, one per distinct image file name, including images the
            // ledger already knows; ShowTasks later skips those.
            List<Tainfo> talist = new List<Tainfo>();

            //从选定的周期获取产品图片的路径
            string selectzq = CustomerBox.Text;
            // FW() sits between every pair of path parts in this file, so ccPath is the source
            // root, then FW(), then the cycle name.
            string ccPath = SourceDirBox.Text + Localization.Strings.FW() + selectzq; //这个就是新款下的某一个具体周期的路径

            //看看路径是不是存在
            if (!(Directory.Exists(ccPath))) {
                // When the cycle folder is missing, the method stops here and FileList keeps
                // whatever it showed before.
                MessageBox.Show(Localization.Strings.Cb() + selectzq + Localization.Strings.HQ());
                return;
            }

            //线上询单库中的产品图片列表
            HashSet<string> hastalideHashSet = new HashSet<string>();

            //使用产品的类目和产品名组合成文件名,然后拼接的询单的产品库的存储路径,第二种,如果通过这种方法没有查询到,那么就去掉类目查询一次
            string ProName = WELNEREXSemantic.Plname(connectionState.plcm.plname, connectionState.plcm.ProductName);
            // First candidate ledger path: mapping root, customer name, product name from Plname,
            // then the bY() suffix.
            string xdpathfile = MappingDirBox.Text + Localization.Strings.FW() + connectionState.khname + Localization.Strings.hN() + ProName + Localization.Strings.bY();
            bool hasAssertPath = File.Exists(xdpathfile) ;
            // The second path is probed only when the legacy plain name differs from ProName, so
            // the same file is never checked twice.
            if (!hasAssertPath && WELNEREXSemantic.LegacyPlainName(connectionState.plcm.ProductName) != ProName) {
                string xdpathfile2 = MappingDirBox.Text + Localization.Strings.FW() + connectionState.khname + Localization.Strings.hN() + WELNEREXSemantic.LegacyPlainName(connectionState.plcm.ProductName) + Localization.Strings.bY();
                // If neither file exists, hasAssertPath stays false and the ledger set stays
                // empty, so every image found is treated as new.
                if (File.Exists(xdpathfile2)) { xdpathfile = xdpathfile2; hasAssertPath = true; }
            }
            if (hasAssertPath)
            {
                // Lines of two characters or fewer are skipped; each kept line is compared at the
                // Add below with an image name that has its extension removed.
                foreach (string line in LedgerFile.ReadLines(xdpathfile)) { if (line.Length > 2) { hastalideHashSet.Add(line); } }
            }

            // 去重HashSet、需要加入的任务、集合、忽略的数量
            DirectoryInfo diCC = new DirectoryInfo(ccPath);
            // Top-level folders under the cycle; their count is the total shown in the progress
            // label.
            List<DirectoryInfo> xldirs = diCC.GetDirectories().ToList();
            int ignoreCount = 0;

            // The counter starts at 1 so the label can show it directly; the folder is read at
            // index i - 1.
            for (int i = 1; i <= xldirs.Count; i++) {
                DirectoryInfo di1 = xldirs[i - 1];
                // Progress before this folder is scanned: folder number, total folders, and tasks
                // collected so far.
                remarkLabel.Text = Localization.Strings.hn() + i + Localization.Strings.CT() + xldirs.Count + Localization.Strings.hO() + talist.Count + Localization.Strings.ho();

                // Only images exactly two folder levels below the cycle folder are seen; files
                // directly in di1 or deeper than di2 are ignored.
                foreach (DirectoryInfo di2 in di1.GetDirectories()) {
                    foreach (FileInfo f in di2.GetFiles()) {
                        if (WELNEREXImage.IsImage(f.Name)) {
                            Tainfo ta = new Tainfo(f, selectzq, di1.Name, di2.Name);
                            // HashSet.Add is both the lookup and the insert, so a second image
                            // with the same base name is also marked done. Example: A1.jpg adds
                            // "A1" and is new (sfsc false); a later A1.png finds "A1" already
                            // present, so ignoreCount rises and sfsc becomes true.
                            if (hastalideHashSet.Add(f.Name.Replace(f.Extension, Localization.Strings.e()))) { ta.sfsc = false; }
                            else { ignoreCount += 1; ta.sfsc = true; }

                            // Uniqueness here uses the full name with its extension. A repeated
                            // name has already been counted as ignored above, because its base
                            // name was added the first time, and it is also logged in errorlist
                            // instead of being added as a task.
                            if (uniqueTA.Add(f.Name)) { talist.Add(ta); }
                            else { errorlist.Add(selectzq + Localization.Strings.bZ() + di1.Name + Localization.Strings.bZ() + di2.Name + Localization.Strings.bZ() + f.Name); }
                        }
                    }
                }
                // Same label again, now with the running ignore count after this folder is
                // finished.
                remarkLabel.Text = Localization.Strings.hn() + i + Localization.Strings.CT() + xldirs.Count + Localization.Strings.hO() + talist.Count + Localization.Strings.hP() + ignoreCount + Localization.Strings.ho();

                // Pauses 500 ms after every top-level folder, so a cycle with 20 folders adds
                // about 10 seconds to the scan.
                Thread.Sleep(500);
            }

            // Only tasks with sfsc false reach FileList, capped at listNum, which comes from
            // PageCountInput.
            ShowTasks(talist, listNum);
            // Only the number of duplicate names is shown; the collected paths are not displayed.
            if (errorlist.Count > 0) { MessageBox.Show(Localization.Strings.hv() + errorlist.Count + Localization.Strings.ho()); }
        }


        /// <summary>
        /// Rebuilds FileList from the tasks not yet in the ledger, stopping once limit rows are
        /// added. Column 4 combines tah with the number of entries in the task's own talist.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowTasks(List<Tainfo> tasks, int limit) {
            // The list is cleared first, so row numbers taken from Items.Count restart at 1.
            FileList.Items.Clear();
            FileList.BeginUpdate();
            int count = 0;
            foreach (Tainfo ta in tasks) {
                if (!(ta.sfsc)) {
                    ListViewItem item = new ListViewItem();
                    item.SubItems[0].Text = FileList.Items.Count + 1 + Localization.Strings.e();
                    item.SubItems.Add(ta.kh);
                    item.SubItems.Add(ta.xlmc);
                    item.SubItems.Add(ta.bx);
                    item.SubItems.Add(ta.tah + Localization.Strings.aH() + ta.talist.Count + Localization.Strings.hW());
                    item.SubItems.Add(Localization.Strings.e());
                    item.SubItems.Add(Localization.Strings.e());
                    // The Tag keeps the Tainfo, so a row can be mapped back to its task.
                    item.Tag = ta;
                    FileList.Items.Add(item);

                    count += 1;
                    // count is incremented before the test, so a limit of 0 or less never matches and
                    // every new task is listed.
                    if (count == limit) { break; }
                }
            }
            FileList.EndUpdate();
        }

        /// <summary>
        /// Overload with no cap: every task with sfsc false is listed, and column 4 shows the image
        /// file name instead of the tah and count summary.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowTasks(List<Tainfo> tasks) {
            FileList.Items.Clear();
            FileList.BeginUpdate();
            foreach (Tainfo ta in tasks) {
                if (!(ta.sfsc)) {
                    ListViewItem item = new ListViewItem();
                    item.SubItems[0].Text = FileList.Items.Count + 1 + Localization.Strings.e();
                    item.SubItems.Add(ta.kh);
                    item.SubItems.Add(ta.xlmc);
                    item.SubItems.Add(ta.bx);
                    item.SubItems.Add(ta.tawj.Name);
                    item.SubItems.Add(Localization.Strings.e());
                    item.SubItems.Add(Localization.Strings.e());
                    item.Tag = ta;

                    FileList.Items.Add(item);
                }
            }
            FileList.EndUpdate();
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSortClick(object sender, EventArgs e) {
        }

        // +++ 关键注释：提取录单 +++
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<ProductRecord2> LoadRecords() {
            // Reads every file directly inside the fontPathBox folder as UTF-8; subfolders are not
            // searched.
            List<ProductRecord2> lu = new List<ProductRecord2>();
            DirectoryInfo di = new DirectoryInfo(fontPathBox.Text);
            foreach (FileInfo f in di.GetFiles()) {
                foreach (string line in File.ReadAllLines(f.FullName, Encoding.UTF8)) {
                    // Only lines containing the Do() marker become records, each built from its
                    // tab-separated fields; the same line in two files gives two records.
                    if (line.IndexOf(Localization.Strings.Do()) != -1) {
                        ProductRecord2 lz = new ProductRecord2(line.Split('\t'));
                        lu.Add(lz);
                    }
                }
            }
            return lu;
        }

        /// <summary>
        /// Lists product folders found under TargetDirBox/date/category for each day in the picked
        /// range, in date order, numbering rows from 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSaveClick(object sender, EventArgs e) {
            ProductListView.Items.Clear();
            DateTime dateTime1 = datePicker.Value;
            // The end day is compared as text in the aC() format, so the time of day held by the
            // pickers does not affect when the loop stops.
            string text = endDatePicker.Value.ToString(Localization.Strings.aC());
            int num1 = 0;
            while (true) {
                // Example: start on the 1st and end on the 3rd gives num1 = 0, 1, 2, so three day
                // folders are tried, and the loop breaks after the third one.
                string text2 = dateTime1.AddDays((double)num1).ToString(Localization.Strings.aC());
                string ccPath = TargetDirBox.Text + Localization.Strings.FW() + text2;
                // A missing day folder is skipped, but the loop still moves on to the next day.
                if (Directory.Exists(ccPath)) {
                    DirectoryInfo di = new DirectoryInfo(ccPath);
                    foreach (DirectoryInfo stzdi in di.GetDirectories()) {
                        // Index 0 keeps any category folder whose name is a key of
                        // schemeCategories; any other index keeps only the folder named exactly as
                        // the combo text.
                        if ((categoryComboBox.SelectedIndex == 0) && (!(schemeCategories.ContainsKey(stzdi.Name))) || (categoryComboBox.SelectedIndex != 0) && (stzdi.Name != categoryComboBox.Text)) { continue; }
                        foreach (DirectoryInfo gldi in stzdi.GetDirectories()) {
                            ListViewItem item = new ListViewItem();
                            item.SubItems[0].Text = ProductListView.Items.Count + 1 + Localization.Strings.e();
                            item.SubItems.Add(di.Name);
                            item.SubItems.Add(stzdi.Name);
                            item.SubItems.Add(gldi.Name);
                            // Looks up the product record by folder name; the result decides what
                            // goes into columns 5 and 6.
                            ProductRecord3 plcm1 = GetPLCMbyPLMC(gldi.Name);
                            // Column 4 is filled in later by DQSP with the number of series
                            // subfolders.
                            item.SubItems.Add(Localization.Strings.e());
                            if (plcm1 != null)
                            {
                                item.SubItems.Add(Localization.Strings.e());
                                // Column 6 is parsed by DQSP as the expected number of images for
                                // each SKU folder.
                                item.SubItems.Add(plcm1.ProductImageCount.ToString()); //产品应有图片数量
                            }
                            else
                            {
                                // With no record, column 5 gets the hw() text and column 6 gets
                                // e().
                                item.SubItems.Add(Localization.Strings.hw());
                                item.SubItems.Add(Localization.Strings.e());
                            }
                            item.SubItems.Add(Localization.Strings.e());
                            item.SubItems.Add(Localization.Strings.e());
                            // DQSP casts this Tag back to DirectoryInfo and uses it as the product
                            // folder.
                            item.Tag = gldi;
                            ProductListView.Items.Add(item);
                        }
                    }
                }
                if (text2 == text) { break; }
                num1 += 1;
            }
            // Switches to the first tab so the new list is visible.
            MainTabs.SelectedIndex = 0;
            int num2 = ProductListView.Items.Count;
            string text3 = datePicker.Value.ToString(Localization.Strings.o()) + Localization.Strings.hX() + endDatePicker.Value.ToString(Localization.Strings.o());
            // One message for a non-empty result, giving the count and the date range, and another
            // when nothing was found.
            MessageBox.Show((num2 > 0 ? Localization.Strings.hy() + num2 + Localization.Strings.hZ() + text3 + Localization.Strings.ao() : Localization.Strings.hx() + text3 + Localization.Strings.hY()));
        }

        // +++ 关键注释：确定日期，设置对应的显示 +++
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnStartDateChanged(object sender, EventArgs e) {
            // Together with OnEndDateChanged, this keeps start <= end, which the day loop in
            // OnSaveClick needs in order to stop.
            endDatePicker.MinDate = datePicker.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEndDateChanged(object sender, EventArgs e) {
            // Mirror of the start handler: the start picker cannot move past the chosen end day.
            datePicker.MaxDate = endDatePicker.Value;
        }


        // +++ 关键注释：提取商品任务 +++
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnExportClick(object sender, EventArgs e) {
            // Nothing runs when IsSessionExpired is true; the user only gets a message.
            if (IsSessionExpired()) {
                MessageBox.Show(Localization.Strings.Hj());
                return;
            }
            // ShowResults appends rows and never clears, so the old results are removed here
            // before the new run.
            ImageListView.Items.Clear();
            // DQSP runs on a thread-pool thread, so this handler returns right away.
            ThreadPool.QueueUserWorkItem(DQSP, Localization.Strings.e());
        }

        /// <summary>
        /// For each row of ProductListView it filters that date's ledger rows down to the row's
        /// product and checks each one's SPU folder. It then builds a ProductDraft for every SKU
        /// folder under the product, writes all drafts as JSON, and updates columns 4, 5 and 7 of
        /// the row.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DQSP(object obj) {
            string ccPath = TargetDirBox.Text;//产品数据的根目录
            string xdPath = MappingDirBox.Text;//询单管理的根目录
            string alphaPath = CategoryBox.Text;//Alpha Sku存放目录
            List<string> ProList = new List<string>();
            List<DirectoryInfo> ErrorDirectory = new List<DirectoryInfo>();
            string picPath = filterBox.Text;
            // Failing ledger rows from all products, shown together at the end; bae below holds
            // only the current product's failures.
            List<PendingItem> results = new List<PendingItem>();
            foreach (ListViewItem item in ProductListView.Items) {
                List<PendingItem> bae = new List<PendingItem>();
                // Rows whose column 5 contains the hz() text are skipped entirely; this method
                // later overwrites column 5 with progress and summary text.
                if (item.SubItems[5].Text.IndexOf(Localization.Strings.hz()) == -1) {
                    string time = item.SubItems[1].Text;//录单的时间
                    string xllxStr = item.SubItems[2].Text; //录单的产品类型
                    string cpmcStr = item.SubItems[3].Text; //录单的产品名称
                    // Column 6 holds ProductImageCount, which OnSaveClick writes only when
                    // a product record matched.
                    int ns = Convert.ToInt32(item.SubItems[6].Text);//录单文件夹内子文件数量
                    List<ProductDraft> LuDanList = new List<ProductDraft>();

                    //第一步.先为 xldr 添加下辖的所有行
                    List<PendingItem> lssj = new List<PendingItem>();
                    // One ledger file per date under the Alpha SKU folder, named date + bY().
                    string lspath = alphaPath + Localization.Strings.FW() + time + Localization.Strings.bY();
                    if (File.Exists(lspath)) {
                        string[] lines = LedgerFile.ReadLines(lspath);
                        HashSet<string> lsmc = new HashSet<string>();
                        foreach (string line in lines) {
                            // Lines without the Do() marker, and exact repeats of a line already
                            // seen, are skipped.
                            if (line.IndexOf(Localization.Strings.Do()) == -1 || !(lsmc.Add(line))) { continue; }
                            PendingItem ysuccp = new PendingItem(line.Split('\t'), time);
                            lssj.Add(ysuccp);
                        }
                    }

                    //录单的主路径
                    DirectoryInfo di1 = item.Tag as DirectoryInfo;
                    // The ledger file is per date, but rows of other categories and other products in
                    // it must still be filtered out: ns is this product's picture count.
                    List<PendingItem> lutrues = lssj.Where((PendingItem target) => target.rq == time && target.cplb == xllxStr && (target.cpmc == cpmcStr || NamesMatch(cpmcStr, target.cpmc))).ToList();

                    //第二步,根据录单数据查找对应的产品目录并检查
                    foreach (PendingItem xucup in lutrues) {
                        // pmsk keeps the e() value unless a product matches; the check after the
                        // loop then falls back to deriving the code from the name.
                        string pmsk = Localization.Strings.e();
                        // An exception during the scan is swallowed, and pmsk keeps whatever value
                        // it had when it was thrown.
                        try {
                            foreach (ProductRecord3 plcm in Products) {
                                if (plcm != null) {
                                    // The first product whose ProductName equals the row's name,
                                    // or matches it through NamesMatch by ProductName or plname,
                                    // supplies the trimmed code.
                                    if (plcm.ProductName == xucup.cpmc || NamesMatch(plcm.ProductName, xucup.cpmc) || NamesMatch(plcm.plname, xucup.cpmc)) { pmsk = (plcm.ProductCode ?? Localization.Strings.e()).Trim(); break; }
                                }
                            }
                        }
                        catch { }
                        if (pmsk == Localization.Strings.e())
                        {
                            pmsk = WELNEREXSemantic.ResolveProductCode(xucup.cpmc);
                        }

                        // Folder path: ccPath/date/category, then the folder resolved for the
                        // product name, then the series name, and finally the SPU folder resolved
                        // from the code and tah.
                        string ksdir = WELNEREXSemantic.ResolveSpuDir(WELNEREXSemantic.ResolveDirUnder(ccPath + Localization.Strings.FW() + xucup.rq + Localization.Strings.FW() + xucup.cplb, xucup.cpmc) + Localization.Strings.FW() + xucup.xlmc, pmsk, xucup.tah);
                        // When the folder does not exist, the row is recorded with the IA()
                        // message and cpdm is left unset.
                        if (Directory.Exists(ksdir))
                        {
                            DirectoryInfo spudis = new DirectoryInfo(ksdir);
                            // The folder is checked against the expected count ns and the
                            // category; a row is recorded when the check fails or reports
                            // IsCollect, keeping the code and the check text.
                            var taok = WELNEREXDetect.Check(ksdir, ns, xucup.cplb);
                            if (!(taok.Ok) || (taok.IsCollect)) { xucup.cpdm = pmsk; xucup.msg = taok.Text; results.Add(xucup); bae.Add(xucup); }

                        }
                        else { xucup.msg = Localization.Strings.IA(); results.Add(xucup); bae.Add(xucup); }
                    }

                    // Counts SKU folders whose msclist ends up empty; it is shown in the row
                    // summary at the end.
                    int remain = 0;//记录剩余的数量
                    // Column 4: number of series folders directly under the product folder.
                    item.SubItems[4].Text = di1.GetDirectories().Length.ToString() + Localization.Strings.e();

                    //第三步,遍历录单的文件夹内的数据,格式是录单日期下平台子文件夹下产品文件夹下的sku文件夹下的图片,我们需要判断图片的数量以及图片的名字和后缀名
                    foreach (DirectoryInfo di2 in di1.GetDirectories()) {
                        List<DirectoryInfo> skulist = di2.GetDirectories().ToList();
                        // Progress text per series folder, refreshed every 50 SKU folders below;
                        // with 120 folders it updates at 50 and 100.
                        item.SubItems[5].Text = Localization.Strings.Ia() + di2.Name + Localization.Strings.IB() + skulist.Count + Localization.Strings.hW();
                        int count = 0;
                        foreach (DirectoryInfo skudir in skulist) {
                            count += 1;
                            if (count % 50 == 0) {
                                item.SubItems[5].Text = Localization.Strings.Ia() + di2.Name + Localization.Strings.Ib() + count + Localization.Strings.CT() + skulist.Count + Localization.Strings.hW();
                            }
                            ProductDraft lu_taxsp = new ProductDraft();

                            //将文件名解析为产品的每个属性，如日期，类型，名称等
                            lu_taxsp.ProductCategory = xllxStr;
                            lu_taxsp.ProductName = WELNEREXSemantic.Plname(Localization.Strings.e(), di1.Name);
                            lu_taxsp.SeriesName = di2.Name;
                            lu_taxsp.Date = time;
                            lu_taxsp.spumc = skudir.Name;
                            lu_taxsp.Spu.spumc = skudir.Name;
                            // The product code resolved from the product folder name is the prefix
                            // for every SKU and SKC code built below.
                            lu_taxsp.ProductCode = WELNEREXSemantic.ResolveProductCode(di1.Name);
                            // Brand is the cleaned pattern number taken from the SPU folder name
                            // and the product code.
                            lu_taxsp.Brand = WELNEREXSemantic.TahClean(WELNEREXSemantic.PatternNumberOf(lu_taxsp.spumc, lu_taxsp.ProductCode));
                            // Path relative to the product root, date/category/product/series/SPU;
                            // the URL mode below uses it.
                            lu_taxsp.Catalog = time + Localization.Strings.FW() + xllxStr + Localization.Strings.FW() + di1.Name + Localization.Strings.FW() + lu_taxsp.SeriesName + Localization.Strings.FW() + lu_taxsp.spumc;


                            //判断是不是采集的
                            string taspath = picPath + Localization.Strings.FW() + lu_taxsp.ProductCategory + Localization.Strings.FW() + (WELNEREXSemantic.PatternNumberOf(lu_taxsp.spumc,lu_taxsp.ProductCode)) + Localization.Strings.bY(); ;
                            // The draft counts as collected when filterBox/category/pattern number
                            // + bY() exists.
                            lu_taxsp.IsCollected = File.Exists(taspath);

                            if (lu_taxsp.IsCollected)
                            {
                                try
                                {
                                    // Each non-blank line is trimmed and kept; if reading fails,
                                    // the error is swallowed and the lines added so far stay.
                                    foreach (string ls in File.ReadAllLines(taspath, Encoding.UTF8))
                                    {
                                        if (ls == null || ls.Trim().Length == 0) { continue; }
                                        lu_taxsp.msclist.Add(ls.Trim());
                                    }
                                }
                                catch { }
                            }

                            // This also counts collected folders whose file had no non-blank
                            // lines.
                            if (lu_taxsp.msclist.Count == 0) { remain++; }

                            List<FileInfo> di2filelist = new List<FileInfo>();
                            // Categories containing IC() list their files through GetTP and skip
                            // the image-count check; all others use WELNEREXImage.ListFiles.
                            if (xllxStr.IndexOf(Localization.Strings.IC()) == -1) { di2filelist = WELNEREXImage.ListFiles(skudir.FullName); } else { di2filelist = GetTP(skudir.FullName); }
                            // ShowResults at the end lists results, not these folders.
                            if (xllxStr.IndexOf(Localization.Strings.IC()) == -1 && di2filelist.Count != ns) { ProList.Add(time + Localization.Strings.FW() + xllxStr + Localization.Strings.FW() + di1.Name + Localization.Strings.FW() + lu_taxsp.SeriesName + Localization.Strings.FW() + lu_taxsp.spumc); ErrorDirectory.Add(skudir); }

                            foreach (FileInfo sku in di2filelist) { lu_taxsp.tpmclist.Add(sku.Name); }
                            // FirstStatus is the name of the first file that passes GqTp, or e()
                            // when no file does.
                            FileInfo fi = di2filelist.FirstOrDefault(SkcPicZt.GqTp);
                            lu_taxsp.FirstStatus = fi != null ? fi.Name : Localization.Strings.e();

                            ProductRecord3 lul_plmct = GetPLCMbyPLMC(di1.Name);
                            // Without a product record, tpbl is e() and matches neither Hn() nor
                            // HO().
                            string tpbl = lul_plmct != null ? (lul_plmct.ImageRatio ?? Localization.Strings.e()).Trim() : Localization.Strings.e();
                            List<FileInfo> CXXTrueList = di2filelist.Where(SkcPicZt.GqCgXf).ToList();
                            // && binds tighter than ||: the SKU branch runs when tpbl is Hn(), or
                            // when tpbl is not HO() and at least one GqCgXf file exists.
                            if (tpbl == Localization.Strings.Hn() || tpbl != Localization.Strings.HO() && CXXTrueList.Count > 0)
                            {
                                var SkcName_set = new HashSet<string>();
                                var skuEntries = new List<SkuEntry>();
                                foreach (var sku in CXXTrueList)
                                {
                                    string suffixName = sku.Name.Replace(sku.Extension, Localization.Strings.e());
                                    // The part of the base name between aU() and hT() is split on
                                    // '-'. Example: for "12-3", skuCode is code + "12-3", skcCode
                                    // is code + "12", and the entry's ProductCode is "3".
                                    string jq = httpHelper.JieQu(suffixName, Localization.Strings.aU(), Localization.Strings.hT());
                                    string[] jqs = jq.Split('-');
                                    string skuCode = lu_taxsp.ProductCode + jq;
                                    string skcCode = lu_taxsp.ProductCode + jqs[0];
                                    var skuv2 = new SkuEntry
                                    {
                                        SkuName = WELNEREXSemantic.SkuClean(skuCode),
                                        PictureName = sku.Name,
                                        ProductCode = jqs.Length > 1 ? jqs[1] : Localization.Strings.e()
                                    };
                                    skuEntries.Add(skuv2);

                                    // SKC entries are de-duplicated on the raw code, before
                                    // SkuClean is applied.
                                    if (SkcName_set.Add(skcCode))
                                    {
                                        var skcv2 = new SkcEntry
                                        {
                                            SkcName = WELNEREXSemantic.SkuClean(skcCode),
                                            FolderName = Localization.Strings.ht() + WELNEREXSemantic.SkuClean(skcCode)
                                        };
                                        lu_taxsp.Spu.skclist.Add(skcv2);
                                    }
                                }

                                foreach (var skcv2 in lu_taxsp.Spu.skclist)
                                {
                                    // SKUs are attached to an SKC by prefix match on the cleaned
                                    // SKU name.
                                    skcv2.skulist = skuEntries.Where(s => s.SkuName.StartsWith(skcv2.SkcName)).ToList();
                                }
                            }
                            else
                            {
                                // Uses the GqTp files when there are any, otherwise all files in
                                // the folder.
                                List<FileInfo> ztList = di2filelist.Where(SkcPicZt.GqTp).ToList();
                                var tpsl = ztList.Count > 0 ? ztList : di2filelist;
                                var SkcName_set = new HashSet<string>();
                                var sku3_all = new List<string>();
                                foreach (var sku in tpsl)
                                {
                                    string suffixName = sku.Name.Replace(sku.Extension, Localization.Strings.e());
                                    string qq = httpHelper.JieQu(suffixName, Localization.Strings.aU(), Localization.Strings.hT());
                                    string skuCode = lu_taxsp.ProductCode + qq; // 完整的SKU编码，包括前缀
                                    // Split always returns at least one element, so [0] is present
                                    // even when qq has no '-'.
                                    string skcCode = lu_taxsp.ProductCode + qq.Split('-')[0];
                                    var _o_skc = WELNEREXSemantic.SkuClean(skcCode);

                                    if (SkcName_set.Add(skcCode)) // 检查是否为新的SkcName
                                    {
                                        var skcv2 = new SkcEntry
                                        {
                                            SkcName = _o_skc,
                                            FolderName = Localization.Strings.ht() + _o_skc
                                        };
                                        lu_taxsp.Spu.skclist.Add(skcv2);
                                    }
                                    sku3_all.Add(sku.Name);
                                }
                                foreach (var skcv2 in lu_taxsp.Spu.skclist)
                                {
                                    var lssku3_list = new List<string>();
                                    // The product code is removed from the SKC name and file names
                                    // are matched on what is left; if nothing is left, sku3list
                                    // stays empty.
                                    string pfx = skcv2.SkcName.Replace(lu_taxsp.ProductCode, Localization.Strings.e());
                                    if (pfx.Length > 0) lssku3_list = sku3_all.Where(target => target.StartsWith(pfx)).ToList();
                                    skcv2.sku3list = lssku3_list;
                                }
                            }


                            // Gv() mode loads ImageMap from series/SPU/SPU + bY(); invalid JSON
                            // gives an empty map, and a missing file leaves ImageMap as the draft
                            // created it.
                            if (exportMode == Localization.Strings.Gv())
                            {
                                string nasjson = di2.FullName + Localization.Strings.FW() + lu_taxsp.spumc + Localization.Strings.FW() + lu_taxsp.spumc + Localization.Strings.bY();
                                if (File.Exists(nasjson))
                                {
                                    string xx = File.ReadAllText(nasjson, Encoding.UTF8);
                                    try { lu_taxsp.ImageMap = JsonConvert.DeserializeObject<Dictionary<string, ProductImage>>(xx); }
                                    catch { lu_taxsp.ImageMap = new Dictionary<string, ProductImage>(); }
                                }
                            }

                            else if (exportMode == Localization.Strings.ga())
                            {
                                // Read once per SKU folder; when it is empty, the warning appears
                                // for every folder and nothing is added to ImageMap.
                                string pre = GetImageUrlPrefix();
                                if (pre.Length == 0)
                                {
                                    MessageBox.Show(Localization.Strings.hU(), Localization.Strings.hu(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }

                                if (pre.Length > 0)
                                {
                                    // URL base: the prefix, then Catalog with '\\' turned into
                                    // '/', then CT(); each file is keyed by its name, so the same
                                    // name written again replaces the earlier entry.
                                    string jxl = pre + lu_taxsp.Catalog.Replace('\\', '/') + Localization.Strings.CT();
                                    foreach (var f in di2filelist)
                                    {
                                        ProductImage nastp = new ProductImage();
                                        nastp.ProductName = f.Name;
                                        nastp.ImageUrl = jxl + f.Name;
                                        nastp.ImageSize = f.Length;
                                        nastp.khname = xllxStr;
                                        nastp.Brand = lu_taxsp.Brand;
                                        nastp.ImagePath = f.FullName;
                                        lu_taxsp.ImageMap[f.Name] = nastp;
                                    }
                                }
                            }

                            // The draft takes the message of the first failing ledger row of this
                            // product whose tah equals the pattern number or the Brand.
                            string _tahv = WELNEREXSemantic.PatternNumberOf(lu_taxsp.spumc, lu_taxsp.ProductCode);
                            foreach (PendingItem jj in bae)
                            {
                                if (jj != null && (jj.tah == _tahv || jj.tah == lu_taxsp.Brand))
                                {
                                    lu_taxsp.Message = jj.msg ?? Localization.Strings.e();
                                    break;
                                }
                            }
                            LuDanList.Add(lu_taxsp);
                        }
                    }
                    // Column 7 shows how many ledger rows of this product failed.
                    item.SubItems[7].Text = Localization.Strings.Ic() + bae.Count + Localization.Strings.ho();
                    string jsonstr = JsonConvert.SerializeObject(LuDanList);
                    // Output goes to imagePathBox/category/product, which is created if it is
                    // missing, with one file per date.
                    string luPath = imagePathBox.Text + Localization.Strings.FW() + xllxStr + Localization.Strings.FW() + di1.Name;
                    if (!(Directory.Exists(luPath))) { Directory.CreateDirectory(luPath); }
                    string jsonpath = luPath + Localization.Strings.FW() + time + Localization.Strings.bY();

                    httpHelper.SaveWB(jsonpath, jsonstr, false);
                    // Final column 5 text: number of drafts written and the remain count.
                    item.SubItems[5].Text = LuDanList.Count + Localization.Strings.ID() + remain + Localization.Strings.ho();
                }
            }
            // Only failing ledger rows reach ImageListView, appended after any rows already there.
            if (results.Count > 0) { ShowResults(results); }
            // UpdateResultTab is posted to the UI thread; any exception from BeginInvoke is
            // swallowed.
            try { BeginInvoke(new Action(UpdateResultTab)); }
            catch { }
        }

        /// <summary>
        /// Reads the gc() setting from the config under the startup path, uses e() when that
        /// returns null, and passes the value through WELNEREXNasUrl.Prefix.
        /// </summary>
        private string GetImageUrlPrefix() {
            return WELNEREXNasUrl.Prefix(WELNEREXAppCfg.Get(Application.StartupPath, Localization.Strings.gc(), Localization.Strings.e()) ?? Localization.Strings.e());
        }

        /// <summary>
        /// Returns an empty list when the file is missing; only zero-length lines are dropped, so
        /// whitespace-only lines are kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<String> ReadNonEmptyLines(string path) {
            List<String> lines = new List<String>();
            if (File.Exists(path)) {
                foreach (string val in LedgerFile.ReadLines(path)) {
                    if (val.Length > 0) {
                        lines.Add(val);
                    }
                }
            }
            return lines;
        }

        /// <summary>
        /// Appends one row per ledger item, continuing the numbering from the current row count,
        /// and keeps the item in the Tag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowResults(List<PendingItem> ac) {
            ImageListView.BeginUpdate();
            foreach (PendingItem yscxx in ac) {
                ListViewItem item = new ListViewItem();
                item.SubItems[0].Text = ImageListView.Items.Count + 1 + Localization.Strings.e();
                item.SubItems.Add(yscxx.rq);
                item.SubItems.Add(yscxx.cplb);
                item.SubItems.Add(yscxx.cpmc);
                item.SubItems.Add(yscxx.xlmc);
                item.SubItems.Add(yscxx.tah);
                item.SubItems.Add(yscxx.msg);
                item.SubItems.Add(Localization.Strings.e());
                item.Tag = yscxx;
                ImageListView.Items.Add(item);
            }
            ImageListView.EndUpdate();
        }

        /// <summary>
        /// Each folder needs at least four ancestors. For a SKU folder under
        /// date/category/product/series, the columns read date, category, product, series, SKU, the
        /// same order ShowResults uses.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowErrorFolders(List<DirectoryInfo> ac) {
            ImageListView.BeginUpdate();
            foreach (DirectoryInfo directoryInfo in ac) {
                string name1 = directoryInfo.Name;
                string name2 = directoryInfo.Parent.Name;
                string name3 = directoryInfo.Parent.Parent.Name;
                string name4 = directoryInfo.Parent.Parent.Parent.Name;
                string name5 = directoryInfo.Parent.Parent.Parent.Parent.Name;

                ListViewItem item = new ListViewItem();
                item.SubItems[0].Text = ImageListView.Items.Count + 1 + Localization.Strings.e();
                item.SubItems.Add(name5);
                item.SubItems.Add(name4);
                item.SubItems.Add(name3);
                item.SubItems.Add(name2);
                item.SubItems.Add(name1);
                item.SubItems.Add(Localization.Strings.e());
                item.Tag = directoryInfo;//这里的Tag确实是一个 DirectoryInfo体,这个是录单文件下的商品spu文件夹的体
                ImageListView.Items.Add(item);
            }
            ImageListView.EndUpdate();
        }

        /// <summary>
        /// Requires a live session and a non-empty ImageListView, switches to the second tab, then
        /// queues DeleteListedProducts on the thread pool.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnExportFolderClick(object sender, EventArgs e) {
            if (IsSessionExpired()) {
                MessageBox.Show(Localization.Strings.Hj());
                return;
            }
            if (ImageListView.Items.Count == 0) {
                MessageBox.Show(Localization.Strings.Id());
                return;
            }
            MainTabs.SelectedIndex = 1;
            ThreadPool.QueueUserWorkItem(DeleteListedProducts, Localization.Strings.e());
        }
    }
}
