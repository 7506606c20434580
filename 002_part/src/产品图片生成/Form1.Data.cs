/*
 * Form1 handles product undo, per-folder number indexing, template loading, cache folder setup and
 * switching between processing types. Most methods take their folders from the path text boxes, so
 * those boxes act as shared state. LoadConfig and RefreshPaths fill them, CreateDirectoryLayout
 * rewrites them, and the other methods build paths under them. DeleteListedProducts removes a
 * product folder and then calls RemoveProductRecords to strip its record lines. ScanTemplates and
 * BuildTemplateTree both clear and refill pendingBatch and batchesByName before FillTemplateList
 * turns those collections into fileListView rows. LoadConfig sets isSelectionUpdating around its
 * own combo change so that OnModeChanged does not save and reload again.
 */
#pragma warning disable CSE0003

using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Color = System.Drawing.Color;
using ComboBox = System.Windows.Forms.ComboBox;

namespace 产品图片生成
{
    public partial class Form1
    {
        /// <summary>
        /// Walks every ImageListView row and writes each outcome into sub-item 7, so every row
        /// needs at least eight sub-items. Rows without a PendingItem tag, collect entries and rows
        /// already undone are handled first. Only rows whose msg passes NeedsDelete have their
        /// product folder deleted. Each folder is resolved under TargetDirBox from the item's rq,
        /// cplb, cpmc, xlmc, cpdm and tah. Rows that match none of these cases keep their status
        /// text unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeleteListedProducts(object state)
        {
            // The root is read once, before the loop, so every item in this pass resolves under
            // the same folder even if the box is edited during the run.
            string text = TargetDirBox.Text;
            foreach (ListViewItem listViewItem in ImageListView.Items)
            {
                PendingItem yscxx = listViewItem.Tag as PendingItem;
                if (yscxx == null) { listViewItem.SubItems[7].Text = "标签为空！"; continue; }

                // Collect entries are left alone, both on disk and in the record files.
                if (WELNEREXDetect.IsCollect(yscxx.cplb)) { listViewItem.SubItems[7].Text = "检测到是收藏信息，无需删除！"; continue; }
                // An ordinal prefix match means the folder step already ran for this item, so only
                // the record cleanup is repeated and its summary is appended. A null msg skips
                // this check and falls through to NeedsDelete.
                if (yscxx.msg != null && yscxx.msg.StartsWith("回收站删除", StringComparison.Ordinal)) { listViewItem.SubItems[7].Text = "该记录已经执行过撤销操作！" + RemoveProductRecords(yscxx); continue; }

                if (WELNEREXDetect.NeedsDelete(yscxx.msg))
                {
                    // The path is built in three steps: ResolveDirUnder picks the cpmc folder
                    // under root\rq\cplb, then \xlmc is appended, and ResolveSpuDir finishes the
                    // path with cpdm and tah. For example, root "D:\r", rq "a" and cplb "b" give
                    // "D:\r\a\b" as the first base.
                    DirectoryInfo directoryInfo = new DirectoryInfo(WELNEREXSemantic.ResolveSpuDir(WELNEREXSemantic.ResolveDirUnder(text + "\\" + yscxx.rq + "\\" + yscxx.cplb, yscxx.cpmc) + "\\" + yscxx.xlmc, yscxx.cpdm, yscxx.tah));
                    // When the folder is not found, the records are still removed (see the else
                    // branch), so the text files stop listing a product that is not on disk.
                    if (Directory.Exists(directoryInfo.FullName))
                    {
                        bool flag = false;
                        string text2;
                        // An exception from DeleteProductDir becomes a failure message that
                        // carries ex.Message. One bad folder therefore does not stop the loop over
                        // the remaining rows.
                        try
                        {
                            flag = WELNEREXDelete.DeleteProductDir(directoryInfo.FullName);
                            text2 = flag ? "已经从电脑上删除！" : "电脑上的删除操作失败！";
                        }
                        catch (Exception ex)
                        {
                            flag = false;
                            text2 = "电脑上的删除操作失败，错误信息：" + ex.Message;
                        }

                        // Records are stripped only after a successful delete. A failed delete
                        // keeps them, so a later pass can still find the item and try again.
                        if (flag)
                        {
                            // The 50 ms pause runs once per deleted folder on the calling thread,
                            // so ten deletions add at least half a second.
                            Thread.Sleep(50);
                            listViewItem.SubItems[7].Text = "已经完成撤销操作！" + RemoveProductRecords(yscxx) + "\n";
                        }
                        else
                        {
                            listViewItem.SubItems[7].Text = text2;
                        }
                    }
                    else
                    {
                        listViewItem.SubItems[7].Text = "检测到文件不在软件识别的路径中，需要按照厂家文件的方式进行操作！" + RemoveProductRecords(yscxx);
                    }
                }
            }
        }

        /// <summary>
        /// Removes one item from three stores and reports the counts returned for each. These are
        /// the ledger file MappingDirBox\cplb\cpmc.txt (matched by tah), the daily file
        /// CategoryBox\rq.txt, and the thumbnails under backgroundPathBox. The result is a status
        /// fragment that the callers append to a list-view cell.
        /// </summary>
        private string RemoveProductRecords(PendingItem item)
        {
            // bhi is the legacy plain form of the product name. When it differs from cpmc, records
            // may have been written under either name.
            string bhi = WELNEREXSemantic.LegacyPlainName(item.cpmc);
            string text = MappingDirBox.Text + "\\" + item.cplb + "\\" + item.cpmc + ".txt";
            // The legacy ledger file is used only if it exists and the current-name file does not.
            // If both exist the current name wins, and if neither exists the current path is still
            // passed on.
            if (item.cpmc != bhi)
            {
                string text2 = MappingDirBox.Text + "\\" + item.cplb + "\\" + bhi + ".txt";
                if (File.Exists(text2) && !File.Exists(text)) { text = text2; }
            }
            int num = WELNEREXDelete.RemoveLedgerLines(text, item.tah);
            string text3 = CategoryBox.Text + "\\" + item.rq + ".txt";
            // Daily lines are removed once under cpmc and, when the legacy name differs, once more
            // under bhi, and the two counts are added. For example, 2 lines under the current name
            // and 1 under the legacy name give num2 = 3.
            int num2 = WELNEREXDelete.RemoveDailyLines(text3, item.cplb, item.cpmc, item.xlmc, item.tah);
            if (bhi != item.cpmc)
            { num2 += WELNEREXDelete.RemoveDailyLines(text3, item.cplb, bhi, item.xlmc, item.tah); }
            int num3 = 0;
            // Any exception from thumbnail deletion is swallowed and leaves num3 at 0, so a
            // thumbnail problem never blocks the status text.
            try { num3 = WELNEREXDelete.DeleteThumbFiles(backgroundPathBox.Text, item.cplb, item.tah); } catch { }
            // The counts follow the order ledger, daily, thumbnails, one per line inside
            // full-width brackets. For example, 2, 3 and 0 give "...（\n2\n3\n0\n）\n".
            return "已经完成对历史记录文件的修改！\n（\n" + num + "\n" + num2 + "\n" + num3 + "\n）\n";
        }

        /// <summary>
        /// Walks imagePathBox two folder levels deep and reads every *.json file in each
        /// second-level folder as a list of ProductDraft. It adds one log row per file plus a
        /// summary row per folder. Each folder's pattern numbers are saved to
        /// MappingDirBox\level1\level2.txt, which has the same path shape as the ledger file
        /// RemoveProductRecords edits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanAndIndexFiles(object sender, EventArgs e)
        {
            string path = imagePathBox.Text;
            // A missing root shows the warning and returns before any row is added or any file is
            // written.
            if (!Directory.Exists(path))
            {
                MessageBox.Show(this, "当前设置的产品详情调用路径" + (path ?? "").Trim() + "不存在！请到软件的“参数设置”中修改。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            // count is a running row number across all folders. It rises only on per-file rows,
            // not on summary rows.
            int count = 1;
            foreach (DirectoryInfo directoryInfo2 in directoryInfo.GetDirectories())
            {
                foreach (DirectoryInfo directoryInfo3 in directoryInfo2.GetDirectories())
                {
                    // The number list starts empty for each second-level folder, so each saved
                    // .txt holds only that folder's numbers.
                    List<string> list = new List<string>();
                    int num = 0;
                    foreach (FileInfo fileInfo in directoryInfo3.GetFiles("*.json"))
                    {
                        List<ProductDraft> list2;
                        try
                        {
                            // The file is read as UTF-8. A parse error is logged and turned into
                            // null, as is JSON that deserializes to null, and both give an error
                            // row marked as skipped.
                            list2 = JsonConvert.DeserializeObject<List<ProductDraft>>(File.ReadAllText(fileInfo.FullName, Encoding.UTF8));
                        }
                        catch (Exception ex)
                        {
                            AppGuard.Log("反序列化JSON文件失败：" + fileInfo.FullName, ex);
                            list2 = null;
                        }
                        if (list2 == null)
                        {
                            ListViewItem listViewItem = new ListViewItem();
                            listViewItem.SubItems[0].Text = count.ToString() ?? "";
                            listViewItem.SubItems.Add(directoryInfo2.Name);
                            listViewItem.SubItems.Add(directoryInfo3.Name);
                            listViewItem.SubItems.Add(fileInfo.Name);
                            listViewItem.SubItems.Add("这个文件转换的时候发生错误");
                            listViewItem.SubItems.Add("跳过");
                            logListView.Items.Add(listViewItem);
                            count++;
                        }
                        else
                        {
                            // num2 counts drafts whose msclist is null or empty. Null drafts are
                            // left out of both num2 and the number list, but list2.Count still
                            // includes them. For example, three entries with one null and one
                            // empty msclist give a total of 3, num2 = 1 and two numbers.
                            int num2 = 0;
                            foreach (ProductDraft xspv in list2)
                            {
                                if (xspv != null)
                                {
                                    // Numbers are appended as PatternNumberOf returns them and are
                                    // not de-duplicated, so the summary count includes repeats.
                                    list.Add(WELNEREXSemantic.PatternNumberOf(xspv.spumc, xspv.ProductCode));
                                    if (xspv.msclist == null || xspv.msclist.Count == 0) { num2++; }
                                }
                            }
                            ListViewItem listViewItem = new ListViewItem();
                            if (num == 0) { listViewItem.SubItems[0].Text = count.ToString() ?? ""; } else { listViewItem.SubItems[0].Text = ""; }
                            listViewItem.SubItems.Add(directoryInfo2.Name);
                            listViewItem.SubItems.Add(directoryInfo3.Name);
                            listViewItem.SubItems.Add(fileInfo.Name);
                            listViewItem.SubItems.Add(list2.Count.ToString() ?? "");
                            listViewItem.SubItems.Add(num2.ToString() ?? "");
                            logListView.Items.Add(listViewItem);
                            // Each parsed file blocks the calling thread for 500 ms, so a folder
                            // of 10 JSON files takes at least 5 seconds.
                            Thread.Sleep(500);
                            count++;
                        }
                    }
                    // A summary row is added after every second-level folder, even one without
                    // JSON files, and in that case it shows 0.
                    ListViewItem listViewItem2 = new ListViewItem();
                    listViewItem2.SubItems[0].Text = "";
                    listViewItem2.SubItems.Add("");
                    listViewItem2.SubItems.Add("");
                    listViewItem2.SubItems.Add("统计当前五级目录编号数量");
                    ListViewItem.ListViewSubItemCollection subItems = listViewItem2.SubItems;
                    int count2 = list.Count;
                    subItems.Add(count2.ToString() ?? "");
                    logListView.Items.Add(listViewItem2);
                    // The list is written even when it is empty, so an empty folder still produces
                    // its .txt file.
                    string text = MappingDirBox.Text + "\\" + directoryInfo2.Name + "\\" + directoryInfo3.Name + ".txt";
                    httpHelper.SaveWBList(text, list, false);
                }
            }
        }

        /// <summary>
        /// Reads the settings file from the data folder as a JSON list. A missing file or
        /// unparseable JSON returns the empty list created at the start. If the file holds the JSON
        /// literal null, Json.NET returns null, so this method can return null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<ImageTaskSettings> LoadMappings()
        {
            List<ImageTaskSettings> list = new List<ImageTaskSettings>();
            string path = WELNEREXPaths.DataPath("刊物设置.sz");
            if (!File.Exists(path)) { return list; }
            string json = File.ReadAllText(path, Encoding.UTF8);
            try
            {
                list = JsonConvert.DeserializeObject<List<ImageTaskSettings>>(json);
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// Saves the list through httpHelper.SaveWB as JSON to the same file name that LoadMappings
        /// reads, so the two methods round-trip the settings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FillMbListView(List<ImageTaskSettings> ac)
        {
            string text = JsonConvert.SerializeObject(ac);
            string text2 = WELNEREXPaths.DataPath("刊物设置.sz");
            httpHelper.SaveWB(text2, text, false);
        }

        /// <summary>
        /// Reads every line as UTF-8 into a new list. A missing file throws rather than returning
        /// empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<string> ReadLines(FileInfo file)
        {
            return File.ReadAllLines(file.FullName, Encoding.UTF8).ToList<string>();
        }

        /// <summary>
        /// Compares TxtStem of each file name with name + ".txt". The first match in list order is
        /// returned, and null is returned when nothing matches.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private FileInfo FindFileByName(string name, List<FileInfo> files)
        {
            var fileName = name + ".txt";
            List<FileInfo> list = files.Where(df => WELNEREXSemantic.TxtStem(df.Name) == fileName).ToList<FileInfo>();
            FileInfo result;
            if (list.Count > 0) { result = list[0]; } else { result = null; }
            return result;
        }

        /// <summary>
        /// Rebuilds the product views for the selected customer, and index 0 or no selection leaves
        /// everything unchanged. plcmComboBox always starts with one fixed entry, and each runnable
        /// product is added to it and to runnablePlcms together. Combo index i + 1 therefore
        /// matches runnablePlcms[i]. ProductList gets a row only when FindMbxxForPlcm finds a
        /// template, so it can hold fewer products than runnablePlcms.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadProducts(object sender, EventArgs e)
        {
            if (CustomerBox.SelectedIndex > 0)
            {
                string text = CustomerBox.Text;
                ProductList.Items.Clear(); runnablePlcms.Clear(); plcmComboBox.Items.Clear(); plcmComboBox.Items.Add(Localization.Strings.gF());
                foreach (ProductRecord3 plcm in Products)
                {
                    try
                    {
                        // GetXX must succeed before ProductCode is read. A failure is logged and
                        // that product is skipped entirely.
                        plcm.GetXX();
                    }
                    catch (Exception ex)
                    {
                        AppGuard.Log("读取批量处理数据发生错误！" + plcm.ProductName, ex);
                        continue;
                    }
                    // Products with an empty code are left out of all three collections.
                    if (plcm.ProductCode.Length > 0)
                    {
                        runnablePlcms.Add(plcm);
                        plcmComboBox.Items.Add(WELNEREXSemantic.Plname(plcm.plname, plcm.ProductName) + ":" + plcm.Ratio);
                        ListViewItem listViewItem = new ListViewItem();
                        listViewItem.Checked = false;
                        // The row number is taken from the current row count, so numbering stays
                        // contiguous even when products are skipped.
                        listViewItem.SubItems[0].Text = (ProductList.Items.Count + 1).ToString() ?? "";
                        listViewItem.SubItems.Add(text + ":" + WELNEREXSemantic.Plname(plcm.plname, plcm.ProductName) + ":" + plcm.Ratio);
                        if (FindMbxxForPlcm(plcm, text) != null)
                        {
                            listViewItem.SubItems.Add("进入等待状态");
                            listViewItem.SubItems.Add("");
                            listViewItem.SubItems.Add("");
                            listViewItem.SubItems.Add("");
                            // The Tag keeps the ProductRecord3 so later steps can reach the
                            // product from its row.
                            listViewItem.Tag = plcm;
                            ProductList.Items.Add(listViewItem);
                        }
                        else
                        {
                            AddRecent(WELNEREXSemantic.Plname(plcm.plname, plcm.ProductName) + "没有匹配的临时生成模板，跳过！");
                            // errorLineCount is not reset in this method, so it keeps growing
                            // across repeated loads.
                            errorLineCount++;
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnLoadClick(object sender, EventArgs e)
        {

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateClock(object sender, EventArgs e)
        {
            // Shows local time in 24-hour form and is refreshed on each call.
            statusItem5.Text = DateTime.Now.ToString("yyyy年MM月dd日 HH:mm:ss");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // Environment.Exit ends the whole process with code 0 once the form closes, including
            // any other threads still running.
            Environment.Exit(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRefreshClicked(object sender, EventArgs e)
        {
            // Refresh reruns the whole template scan, which first discards the current template
            // collections.
            ScanTemplates();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanTemplates()
        {
            // Both collections are cleared first. When the folder is missing, FillTemplateList
            // then empties the view instead of showing stale rows.
            pendingBatch.Clear();
            batchesByName.Clear();
            if (!Directory.Exists(fallbackPathBox.Text)) { FillTemplateList(); return; }
            WELNEREXMbLoad.Result r = WELNEREXMbLoad.Scan(fallbackPathBox.Text);
            foreach (BatchConfig mbxx in r.Mblist) { pendingBatch.Add(mbxx); }
            // The indexer assignment overwrites an existing key rather than throwing as
            // Dictionary.Add would.
            foreach (KeyValuePair<string, List<BatchConfig>> kv in r.CustomerTemplateSets) { batchesByName[kv.Key] = kv.Value; }
            FillTemplateList();
        }

        /// <summary>
        /// Builds the template collections by walking fallbackPathBox directly. Level 1 is the
        /// style, level 2 a BatchConfig, level 3 a TaskBatch described by its "替换文字设置" file, and
        /// level 4 holds the .jpg files. Unlike ScanTemplates it does not check the folder first,
        /// so a missing folder makes GetDirectories throw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildTemplateTree()
        {
            pendingBatch.Clear();
            batchesByName.Clear();
            DirectoryInfo directoryInfo = new DirectoryInfo(fallbackPathBox.Text);
            foreach (DirectoryInfo directoryInfo2 in directoryInfo.GetDirectories())
            {
                List<BatchConfig> list = new List<BatchConfig>();
                foreach (DirectoryInfo directoryInfo3 in directoryInfo2.GetDirectories())
                {
                    BatchConfig mbxx = new BatchConfig();
                    mbxx.StyleCode = directoryInfo2.Name;
                    mbxx.BatchName = directoryInfo3.Name;
                    // The BatchConfig's Code is derived from the level-2 folder name by
                    // ResolveProductCode.
                    mbxx.Code = WELNEREXSemantic.ResolveProductCode(directoryInfo3.Name);
                    foreach (DirectoryInfo directoryInfo4 in directoryInfo3.GetDirectories())
                    {
                        string path = directoryInfo4.FullName + "\\替换文字设置";
                        List<NumberSet> list2 = ReadMbxqFile(path);
                        // num and num2 hold the largest tathlist and wbthlist counts within this
                        // level-3 folder. They are raised into maxtas and MaxTaskWorkers only when
                        // larger, so the config keeps the maximum over all its folders. For
                        // example, counts 2, 5 and 3 give num = 5, and a maxtas of 4 becomes 5.
                        int num = 0;
                        int num2 = 0;
                        // Level-3 folders whose settings file yields no entries add nothing to
                        // BatchMap.
                        if (list2.Count > 0)
                        {
                            TaskBatch mb = new TaskBatch();
                            Dictionary<string, List<ProjectFile>> dictionary = new Dictionary<string, List<ProjectFile>>();
                            foreach (DirectoryInfo directoryInfo5 in directoryInfo4.GetDirectories())
                            {
                                List<ProjectFile> list3 = new List<ProjectFile>();
                                foreach (FileInfo fileInfo in directoryInfo5.GetFiles("*.jpg"))
                                {
                                    ProjectFile mbwj = new ProjectFile(directoryInfo5, fileInfo);
                                    list3.Add(mbwj);
                                }
                                dictionary.Add(directoryInfo5.Name, list3);
                            }
                            foreach (string key in dictionary.Keys)
                            {
                                // Subfolders without .jpg files are skipped. The maximum tracking
                                // happens only inside this branch, so if no subfolder has images,
                                // num and num2 stay 0.
                                if (dictionary[key].Count > 0)
                                {
                                    List<ImageEntry> list4 = new List<ImageEntry>();
                                    foreach (NumberSet mbxq in list2)
                                    {
                                        if (mbxq.tathlist.Count > num) { num = mbxq.tathlist.Count; }
                                        if (mbxq.wbthlist.Count > num2) { num2 = mbxq.wbthlist.Count; }
                                        // Entries without a matching image are dropped. A key can
                                        // therefore map to an empty list, and it is still added to
                                        // TaskMap.
                                        ProjectFile mbwj2 = FindMbwjByName(dictionary[key], mbxq);
                                        if (mbwj2 != null) { list4.Add(new ImageEntry { mbxq = mbxq, mbwj = mbwj2 }); }
                                    }
                                    mb.TaskMap.Add(key, list4);
                                }
                            }
                            // GetTMMBSL runs only after TaskMap is fully filled.
                            mb.GetTMMBSL();
                            if (num > mbxx.maxtas) { mbxx.maxtas = num; }
                            if (num2 > mbxx.MaxTaskWorkers) { mbxx.MaxTaskWorkers = num2; }
                            // A TaskBatch is kept only if at least one image subfolder had files.
                            // It is keyed by the level-3 folder name.
                            if (mb.TaskMap.Count > 0) { mbxx.BatchMap.Add(directoryInfo4.Name, mb); }
                        }
                    }
                    // Every level-2 folder yields a BatchConfig, even when its BatchMap stayed
                    // empty.
                    pendingBatch.Add(mbxx);
                    list.Add(mbxx);
                }
                // Add throws on a duplicate key. Folder names within one parent are unique, so
                // each style appears once.
                batchesByName.Add(directoryInfo2.Name, list);
            }
            FillTemplateList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FillTemplateList()
        {
            fileListView.Items.Clear();
            foreach (string key in batchesByName.Keys)
            {
                foreach (BatchConfig mbxx in batchesByName[key])
                {
                    foreach (string key2 in mbxx.BatchMap.Keys)
                    {
                        TaskBatch mb = mbxx.BatchMap[key2];
                        foreach (string key3 in mb.TaskMap.Keys)
                        {
                            int num = 0;
                            foreach (ImageEntry xx in mb.TaskMap[key3])
                            {
                                ListViewItem listViewItem = new ListViewItem();
                                // The row number comes from the current item count, so rows are
                                // numbered 1, 2, 3 across the whole tree.
                                listViewItem.SubItems[0].Text = (fileListView.Items.Count + 1).ToString() ?? "";
                                if (num == 0)
                                {
                                    listViewItem.SubItems.Add(mbxx.StyleCode);
                                    listViewItem.SubItems.Add(mbxx.BatchName);
                                }
                                else { listViewItem.SubItems.Add(""); listViewItem.SubItems.Add(""); }
                                listViewItem.SubItems.Add(key2);
                                listViewItem.SubItems.Add(key3);
                                listViewItem.SubItems.Add(xx.mbwj != null ? xx.mbwj.DirectoryName : "");
                                listViewItem.SubItems.Add(xx.mbxq.SourceFileName);
                                // The count column adds the two split lists. The text column joins
                                // the raw strings with a full-width semicolon only when both have
                                // content. If SplitPipe gives 2 items for tathnrs and 1 for
                                // SecondaryNumbers, the count is 3.
                                int count = SchemeTemplate.SplitPipe(xx.mbxq.tathnrs).Count;
                                int count2 = SchemeTemplate.SplitPipe(xx.mbxq.SecondaryNumbers).Count;
                                string txt = xx.mbxq.tathnrs ?? "";
                                if (count2 > 0) { txt = (txt.Length > 0 ? txt + "；" : "") + xx.mbxq.SecondaryNumbers; }
                                listViewItem.SubItems.Add((count + count2).ToString());
                                listViewItem.SubItems.Add(txt);
                                // Entries without an image file are shown in red with a
                                // missing-file status. Entries from BuildTemplateTree always carry
                                // an image, so only other sources can produce these rows.
                                if (xx.mbwj == null) { listViewItem.ForeColor = Color.Red; listViewItem.SubItems.Add("图文缺失！"); }
                                else { listViewItem.SubItems.Add("图文正常"); }
                                // Four empty cells pad each row to 13 sub-items in total, so every
                                // row has the same column count.
                                listViewItem.SubItems.Add("");
                                listViewItem.SubItems.Add("");
                                listViewItem.SubItems.Add("");
                                listViewItem.SubItems.Add("");
                                listViewItem.Tag = xx;
                                fileListView.Items.Add(listViewItem);
                                num++;
                            }
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string FindSourceImage(string tah, string cpmc, string cplb)
        {
            string result = "";
            // Each argument is matched against the bundle field of the same name. Only the first
            // matching bundle is used, and one of its images is picked at random.
            List<SchemeBundle> list = sceneList.Where(kv => kv.tah == tah && kv.cpmc == cpmc && kv.cplb == cplb).ToList<SchemeBundle>();
            // If nothing matches, the result stays "". random.Next(0, n) returns a value from 0 to
            // n − 1, so the chosen bundle's sctplist must not be empty.
            if (list.Count > 0) { result = list[0].sctplist[random.Next(0, list[0].sctplist.Count)].FullName; }
            return result;
        }

        /// <summary>
        /// Uses the same tah, cpmc and cplb match as FindSourceImage, but returns an
        /// AttachmentInfo. On a match it carries targetName, the bundle's Route as Series and a
        /// random file. With no match only File is set, to null, so callers should test File rather
        /// than TargetName.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AttachmentInfo FindSourceFile(ImageJob job, string targetName)
        {
            List<SchemeBundle> list = sceneList.Where(kv => kv.tah == job.tah && kv.cpmc == job.cpmc && kv.cplb == job.cplb).ToList<SchemeBundle>();
            AttachmentInfo result;
            if (list.Count > 0) { result = new AttachmentInfo { TargetName = targetName, Series = list[0].Route, File = list[0].sctplist[random.Next(0, list[0].sctplist.Count)] }; }
            else { result = new AttachmentInfo { File = null }; }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BrowseSetupFolder(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.Description = "请选择空闲的缓冲文件夹路径";
                // Cancelling the dialog leaves placeholderTextBox unchanged, and the using block
                // disposes the dialog on both paths.
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    placeholderTextBox.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Builds the cache folder layout under placeholderTextBox and points the path settings at
        /// it. It creates 14 base folders and then a subfolder named after previewTextBox in 11 of
        /// them. It then stores 14 config keys, saves them, reloads 13 path boxes from config and
        /// registers the name with SchemeCategorySync. Both boxes must be non-empty and the user
        /// must confirm.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateDirectoryLayout(object sender, EventArgs e)
        {
            // Only an exactly empty string is rejected, so whitespace-only text passes this check.
            if (previewTextBox.Text == "")
            {
                MessageBox.Show("没有选择模板集合文件夹！");
                return;
            }
            string obj = previewTextBox.Text;
            if (placeholderTextBox.Text == "")
            {
                MessageBox.Show("没有选择选择缓冲文件夹！");
                return;
            }
            DialogResult dialogResult = MessageBox.Show("您是否确定要开始临时简单布局呢？", "提示", MessageBoxButtons.YesNo);
            if (dialogResult == DialogResult.Yes)
            {
                string path = placeholderTextBox.Text;
                string text = path + "\\处理中_模板单独批量生成缓存";
                // Directory.CreateDirectory also creates missing parents, so a base path that does
                // not exist yet is created along with the first folder.
                if (!Directory.Exists(text)) { Directory.CreateDirectory(text); }
                string text2 = path + "\\处理中_模板单独批量生成缓存_备用";
                if (!Directory.Exists(text2)) { Directory.CreateDirectory(text2); }
                string text3 = path + "\\处理中_模板单独批量生成缓存_结果对照";
                if (!Directory.Exists(text3)) { Directory.CreateDirectory(text3); }
                string text4 = path + "\\处理中_模板单独批量生成缓存_结果对照_备用";
                if (!Directory.Exists(text4)) { Directory.CreateDirectory(text4); }
                string text5 = path + "\\处理中_模板单独批量生成缓存_队列1";
                if (!Directory.Exists(text5)) { Directory.CreateDirectory(text5); }
                string text6 = path + "\\处理中_模板单独批量生成缓存_队列1_备用";
                if (!Directory.Exists(text6)) { Directory.CreateDirectory(text6); }
                string text7 = path + "\\处理中_模板单独批量生成缓存_队列2";
                if (!Directory.Exists(text7)) { Directory.CreateDirectory(text7); }
                string text8 = path + "\\处理中_模板单独批量生成缓存_队列2_备用";
                if (!Directory.Exists(text8)) { Directory.CreateDirectory(text8); }
                string text9 = path + "\\处理中_模板单独批量生成缓存_队列3";
                if (!Directory.Exists(text9)) { Directory.CreateDirectory(text9); }
                string text10 = path + "\\处理中_模板单独批量生成缓存_队列3_备用";
                if (!Directory.Exists(text10)) { Directory.CreateDirectory(text10); }
                string text11 = path + "\\处理中_模板单独批量生成缓存_队列4";
                if (!Directory.Exists(text11)) { Directory.CreateDirectory(text11); }
                string text12 = path + "\\处理中_模板单独批量生成缓存_队列4_备用";
                if (!Directory.Exists(text12)) { Directory.CreateDirectory(text12); }
                string text13 = path + "\\复制路径测试";
                if (!Directory.Exists(text13)) { Directory.CreateDirectory(text13); }
                string text14 = path + "\\处理中_模板单独批量生成缓存_其它";
                if (!Directory.Exists(text14)) { Directory.CreateDirectory(text14); }
                // obj is appended as a path segment. A name containing backslashes creates nested
                // folders.
                string text15 = text + "\\" + obj;
                if (!Directory.Exists(text15)) { Directory.CreateDirectory(text15); }
                string text16 = text6 + "\\" + obj;
                if (!Directory.Exists(text16)) { Directory.CreateDirectory(text16); }
                string text17 = text5 + "\\" + obj;
                if (!Directory.Exists(text17)) { Directory.CreateDirectory(text17); }
                string text18 = text4 + "\\" + obj;
                if (!Directory.Exists(text18)) { Directory.CreateDirectory(text18); }
                string text19 = text2 + "\\" + obj;
                if (!Directory.Exists(text19)) { Directory.CreateDirectory(text19); }
                string text20 = text8 + "\\" + obj;
                if (!Directory.Exists(text20)) { Directory.CreateDirectory(text20); }
                string text21 = text11 + "\\" + obj;
                if (!Directory.Exists(text21)) { Directory.CreateDirectory(text21); }
                string text22 = text10 + "\\" + obj;
                if (!Directory.Exists(text22)) { Directory.CreateDirectory(text22); }
                string text23 = text7 + "\\" + obj;
                if (!Directory.Exists(text23)) { Directory.CreateDirectory(text23); }
                string text24 = text12 + "\\" + obj;
                if (!Directory.Exists(text24)) { Directory.CreateDirectory(text24); }
                string text25 = text14 + "\\" + obj;
                if (!Directory.Exists(text25)) { Directory.CreateDirectory(text25); }
                // Which folder each key receives is defined only by these assignments, so check
                // them here before reading meaning into the key or folder names.
                config.@set("临时缓冲文件夹路径", text);
                config.@set("临时队列1缓冲文件夹路径", text2);
                config.@set("临时结果1缓冲文件夹路径", text3);
                config.@set("临时对照1缓冲文件夹路径", text7);
                config.@set("临时详情1缓冲文件夹路径", text8);
                config.@set("临时详情1对照缓冲文件夹路径", text9);
                config.@set("临时队列2缓冲文件夹路径", text10);
                config.@set("临时结果2缓冲文件夹路径", text11);
                config.@set("临时对照2缓冲文件夹路径", text12);
                config.@set("临时其它缓冲文件夹路径", text14);
                config.@set("临时详情2缓冲文件夹路径", text13);
                config.@set("临时详情2对照缓冲文件夹路径", text4);
                config.@set("临时队列3缓冲文件夹路径", text5);
                config.@set("临时复制路径测试缓冲文件夹路径", text6);
                // The keys are saved before the boxes are read back, so the boxes show exactly
                // what was stored. NoteBox and limitTextBox are not touched here.
                config.save();
                // The boxes are refilled from config, while RefreshPaths reads the same keys
                // through WELNEREXAppCfg and FixUnc.
                rootPathBox.Text = config.@get("临时缓冲文件夹路径");
                SourceDirBox.Text = config.@get("临时队列1缓冲文件夹路径");
                TargetDirBox.Text = config.@get("临时结果1缓冲文件夹路径");
                filterBox.Text = config.@get("临时对照1缓冲文件夹路径");
                imagePathBox.Text = config.@get("临时详情1缓冲文件夹路径");
                MappingDirBox.Text = config.@get("临时详情1对照缓冲文件夹路径");
                CategoryBox.Text = config.@get("临时队列2缓冲文件夹路径");
                exportTextBox.Text = config.@get("临时结果2缓冲文件夹路径");
                backgroundPathBox.Text = config.@get("临时对照2缓冲文件夹路径");
                fontPathBox.Text = config.@get("临时详情2缓冲文件夹路径");
                heightTextBox.Text = config.@get("临时详情2对照缓冲文件夹路径");
                fallbackPathBox.Text = config.@get("临时队列3缓冲文件夹路径");
                cachePathBox.Text = config.@get("临时复制路径测试缓冲文件夹路径");
                SchemeCategorySync.AddCached(obj);
                MessageBox.Show("已经完成文件夹的创建，可以点击“处理”按钮，软件会将模板临时放入这个文件夹中进行处理，完成后需要再手动将这个文件夹的名称修改为“》模板单独批量生成”，这样就不需要进行其它任何操作了。");
                return;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnModeChanged(ComboBox combo)
        {
            // Does nothing for a disposed combo, during LoadConfig's own index change, with no
            // selection, or when the chosen type already equals modeKey. Because of these guards,
            // reselecting the current type causes no save or reload.
            if (combo == null || combo.IsDisposed) { return; }
            if (isSelectionUpdating) { return; }
            int selectedIndex = combo.SelectedIndex;
            if (selectedIndex < 0) { return; }
            // Index 0 maps to Old, 1 to Updole, and 2 or any higher index to Test.
            string text = selectedIndex == 0 ? WELNEREXProcessType.Old : (selectedIndex == 1 ? WELNEREXProcessType.Updole : WELNEREXProcessType.Test);
            if (string.Equals(text, modeKey, StringComparison.Ordinal)) { return; }

            try
            {
                config.@set("处理类型", text);
                config.save();

                // The new type is saved before this call because LoadConfig creates a fresh
                // WELNEREXConfig from the file. Reversing the order would reload the old type.
                LoadConfig();                                         // 重新拉取界面路径（关键）
                // exportMode in the message already holds the label set by the LoadConfig call
                // just above.
                MessageBox.Show("已切换处理类型为：" + exportMode + "\n（相关界面已同步刷新）", "切换成功",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // A save or reload failure is only logged. The user sees no message, and the combo
                // keeps the new selection.
                AppGuard.Log("处理类型切换失败", ex);
            }
        }

        /// <summary>
        /// Recreates config from its file and reads the processing type into modeKey. An unknown
        /// value leaves exportMode unchanged. The title and path boxes are then refreshed, and the
        /// "处理类型2" combo is synced without triggering OnModeChanged. Any exception is logged and
        /// not rethrown.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                config = new WELNEREXConfig("配置.xz");
                modeKey = config.@get("处理类型");
                string text = (modeKey == WELNEREXProcessType.Old) ? "旧图片处理模式" : ((modeKey == WELNEREXProcessType.Updole) ? "新图片处理模式" : ((!(modeKey == WELNEREXProcessType.Test)) ? "" : "测试模式"));
                if (text.Length > 0) { exportMode = text; }
                // The title update stays stable when repeated. "T" first becomes "T  【label". On
                // the next call " 【" is found at index 2, the second space, so the result is again
                // "T" followed by two spaces and 【label.
                int num = Text.IndexOf(" 【", StringComparison.Ordinal);
                if (num >= 0)
                {
                    Text = Text.Substring(0, num) + " 【" + exportMode;
                }
                else
                {
                    var text1 = Text + "  【" + exportMode ;
                    Text = text1;
                }
                // Passing false refreshes the texts but leaves each box's ReadOnly state as it
                // was.
                RefreshPaths(false);
                // Only direct children of modeTab are searched. If the combo is missing or is
                // another control type, the sync is skipped.
                ComboBox ab = modeTab.Controls.Find("处理类型2", false).FirstOrDefault() as ComboBox;
                if (ab != null)
                {
                    isSelectionUpdating = true;
                    // Any label other than the old and new ones, including an exportMode left over
                    // from an earlier call, selects index 2.
                    ab.SelectedIndex = ((exportMode == "旧图片处理模式") ? 0 : ((exportMode == "新图片处理模式") ? 1 : 2));
                    isSelectionUpdating = false;
                }
            }
            catch (Exception ex)
            {
                AppGuard.Log("加载处理类型失败", ex);
            }
        }

        private void RefreshPaths(bool ac)
        {
            // Paths are read through WELNEREXAppCfg relative to the start folder, not through the
            // config object, and each goes through FixUnc.
            string startupPath = Application.StartupPath;
            // Every folder path goes through GetAbs and FixUnc, while NoteBox and limitTextBox
            // read raw values that default to "".
            rootPathBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时缓冲文件夹路径"));
            SourceDirBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时队列1缓冲文件夹路径"));
            TargetDirBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时结果1缓冲文件夹路径"));
            filterBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时对照1缓冲文件夹路径"));
            NoteBox.Text = WELNEREXAppCfg.Get(startupPath, "图片处理类型所属柜台", "");
            imagePathBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时详情1缓冲文件夹路径"));
            MappingDirBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时详情1对照缓冲文件夹路径"));
            CategoryBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时队列2缓冲文件夹路径"));
            exportTextBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时结果2缓冲文件夹路径"));
            backgroundPathBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时对照2缓冲文件夹路径"));
            fontPathBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时详情2缓冲文件夹路径"));
            heightTextBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时详情2对照缓冲文件夹路径"));
            fallbackPathBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时队列3缓冲文件夹路径"));
            cachePathBox.Text = WELNEREXPathFix.FixUnc(WELNEREXAppCfg.GetAbs(startupPath, "临时复制路径测试缓冲文件夹路径"));
            limitTextBox.Text = WELNEREXAppCfg.Get(startupPath, "临时文件夹名称", "");
            // true locks all 15 boxes as read-only. false never unlocks them, so once locked they
            // stay locked for the rest of the session.
            if (ac)
            {
                rootPathBox.ReadOnly = true;
                SourceDirBox.ReadOnly = true;
                TargetDirBox.ReadOnly = true;
                filterBox.ReadOnly = true;
                NoteBox.ReadOnly = true;
                imagePathBox.ReadOnly = true;
                MappingDirBox.ReadOnly = true;
                CategoryBox.ReadOnly = true;
                exportTextBox.ReadOnly = true;
                backgroundPathBox.ReadOnly = true;
                fontPathBox.ReadOnly = true;
                heightTextBox.ReadOnly = true;
                fallbackPathBox.ReadOnly = true;
                cachePathBox.ReadOnly = true;
                limitTextBox.ReadOnly = true;
            }
        }
    }
}
