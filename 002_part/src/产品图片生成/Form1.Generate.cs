/*
 * Builds batches of product images from the checked products in ProductList. GenerateImages finds
 * a template set for each product and the chosen customer, then groups the usable templates by the
 * keys of BatchMap. It then scans the customer's image folders through ScanFoldersGrouped and
 * reads the resulting FileList rows. For each row it builds ExportConfig entries that map template
 * slots to image files. When the render client is online, those entries are queued into sealed
 * batches that a background pipeline thread consumes through the shared PipelineState; otherwise
 * they run locally through SendBatch. ScanFolders and ScanFoldersGrouped both read a per-product
 * ledger text file and walk the series and product folders to build Tainfo tasks for ShowTasks.
 */
using ads;
using Annotations;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Imaging;
namespace 产品图片生成
{
    public partial class Form1 : Form
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GenerateImages(Object state)
        {
            // A single job object is shared by every product in this run. It is attached to each
            // product's FileListContext, so the base path, project name, date code and timeout are
            // read from the controls only once.
            RenderJobState job = new RenderJobState();
            job.Owner = this;
            int pageCount = (int)PageCountInput.Value;
            job.BasePath = MappingDirBox.Text;
            job.ProjectName = CategoryBox.Text;
            string customer = CustomerBox.Text;
            // ProjectCode is today's date as eight digits in yyyyMMdd form.
            job.ProjectCode = DateTime.Now.ToString("yyyyMMdd");
            job.TimeoutSeconds = (int)LimitInput.Value;
            // ProductTotal counts every row in ProductList, whether or not it is checked.
            // CheckedCount is reset and recounted here, so only checked rows feed the log line
            // below.
            ProductTotal = ProductList.Items.Count;
            CheckedCount = 0;
            foreach (var item in ProductList.Items)
            {
                var row = (ListViewItem)item;
                if (row.Checked)
                {
                    CheckedCount++;
                }
            }
            OnLogLine("本次共计【" + ProductTotal.ToString() + "】遇到需要生成的项目，" + "验证可用项目为【" + CheckedCount.ToString() + "】，开始处理方案九图片");
            // Pending staging work under StagingRoot is cleared once, before the first product is
            // handled.
            WELNEREXRenderQueue.CleanPending(WELNEREXRenderHook.StagingRoot);
            foreach (ListViewItem listViewItem in ProductList.Items)
            {
                if (listViewItem.Checked)
                {
                    ProcessContext cs = new ProcessContext();
                    cs.plcm = listViewItem.Tag as ProductRecord3;
                    // A null result means no blank base template exists for this product and
                    // customer. In that case the row is marked, MissingConfigCount is incremented,
                    // and the product is skipped before any folder is scanned.
                    cs.mbxx = this.FindMbxxForPlcm(cs.plcm, customer);
                    cs.khname = customer;
                    if (cs.mbxx == null)//说明没有空白底图模板
                    {
                        listViewItem.SubItems[4].Text = "【未匹配到模板】";
                        MissingConfigCount++;
                        AddRecent(WELNEREXSemantic.Plname(cs.plcm.plname, cs.plcm.ProductName) + "无空白底图模板文件夹，跳过" + customer + "客户");
                        continue;
                    }
                    // Maps each BatchMap key to an ordered template list. The list holds all
                    // entries of the first kind, followed by at most one entry of the second kind.
                    // Rows are later matched to this map by their product folder name (tainfo.bx).
                    Dictionary<string, List<ImageEntry>> sfytgtabk = new Dictionary<string, List<ImageEntry>>();
                    // The per-scene lists are merged across all scenes of one key with Union, so
                    // an entry already in the list is not added twice.
                    foreach (var mc in cs.mbxx.BatchMap.Keys)//按机型遍历
                    {
                        TaskBatch mb = cs.mbxx.BatchMap[mc];
                        List<ImageEntry> sfyqdlist = new List<ImageEntry>();
                        List<ImageEntry> sfynttbk = new List<ImageEntry>();
                        foreach (var scj in mb.TaskMap.Keys)//按铺底图场景遍历
                        {
                            //判断分类与方案九中场景是否对应
                            if (cs.plcm.Ratio == "服饰")
                            {
                                var zxnts = mb.TaskMap[scj].Where(DelegateCache.Instance.IsIvKind).OrderBy(DelegateCache.Instance.NewGuidForIv).ToList();
                                sfyqdlist = sfyqdlist.Union(zxnts).ToList();
                                var tnmms = mb.TaskMap[scj].Where(DelegateCache.Instance.IsIwKind).OrderBy(DelegateCache.Instance.NewGuidForIw).ToList();
                                sfynttbk = sfynttbk.Union(tnmms).ToList();
                            }
                            else if (cs.plcm.Ratio == "家居")
                            {
                                // In the "家居" branch, the first-kind entries keep their TaskMap
                                // order, while the second-kind entries are sorted by the
                                // DelegateCache key. In the "服饰" branch, both kinds are sorted.
                                var zxnts = mb.TaskMap[scj].Where(DelegateCache.Instance.IsIvKindAlt).ToList();
                                sfyqdlist = sfyqdlist.Union(zxnts).ToList();
                                var mbms = mb.TaskMap[scj].Where(DelegateCache.Instance.IsIwKindAlt).OrderBy(DelegateCache.Instance.NewGuidForIvAlt).ToList();
                                sfynttbk = sfynttbk.Union(mbms).ToList();
                            }
                        }
                        // StatusLabel is written only while it holds fewer than three characters.
                        // After that, the per-key counts go to DetailLabel, so StatusLabel keeps
                        // the first message of the run.
                        if (StatusLabel.Text.Length < 3)
                        {
                            StatusLabel.Text = mc + "方案子模板(首图)存在【" + sfyqdlist.Count.ToString() + "】个";
                        }
                        else
                        {
                            DetailLabel.Text = mc + "方案子模板(首图)存在【" + sfyqdlist.Count.ToString() + "】个";
                        }
                        // Only the first second-kind entry is appended. With 3 first-kind entries
                        // and 4 second-kind entries, the final list holds 4 templates.
                        if (sfynttbk.Count > 0)
                        {
                            sfyqdlist.Add(sfynttbk[0]);
                        }
                        else
                        {
                            DetailLabel.Text = mc + "方案 无可用子模板";
                        }
                        sfytgtabk.Add(mc, sfyqdlist);
                    }
                    // The customer image folder is checked before scanning. When it is missing,
                    // MissingDirCount is incremented and the product is skipped.
                    string khpath = SourceDirBox.Text + @"\" + cs.khname;
                    if (!Directory.Exists(khpath))
                    {
                        listViewItem.SubItems[2].Text = "【无此客户图片目录】（客户：" + cs.khname + "）";
                        MissingDirCount++;
                        AddRecent("客户图片目录缺失：" + khpath);
                        continue;
                    }
                    FileListContext runner = new FileListContext();
                    runner.Job = job;
                    // FileList is cleared so it holds only this product's rows. The scan below
                    // rebuilds it through ShowTasks.
                    FileList.Items.Clear();
                    int nopicjs;
                    // nopicjs receives the number of product folders that contained no image
                    // files. It is used below to tell "images exist but nothing matched" apart
                    // from "no images at all".
                    this.ScanFoldersGrouped(cs, listViewItem, pageCount, out nopicjs);
                    int poolCur = 0;//本款商品已使用模板池脚标（模板池为共享数据，不引用模板对象本身）
                    {

                        // An empty FileList means nothing can be generated for this product. The
                        // reason is recorded in MismatchedCount or in MissingFilesCount.
                        if (FileList.Items.Count == 0)
                        {
                            if (nopicjs > 0)//有图片 建议重新分类或者重新选择分类扫描匹配
                            {
                                MismatchedCount++;
                                AddRecent(WELNEREXSemantic.Plname(cs.plcm.plname, cs.plcm.ProductName) + "客户图片已存在，建议重新分类或重新选择分类扫描匹配");
                            }
                            else
                            {
                                MissingFilesCount++;
                                AddRecent(WELNEREXSemantic.Plname(cs.plcm.plname, cs.plcm.ProductName) + "无此客户图片目录：" + khpath + "，跳过");
                            }
                        }
                        else//有
                        {
                            List<WELNEREXRenderHook.WELNEREXRenderPend> pends = new List<WELNEREXRenderHook.WELNEREXRenderPend>();
                            // The batch size is the configured upload_batch when Cfg exists and
                            // that value is positive; otherwise it comes from FlightWindow. With a
                            // size of 5 and 12 queued schemes, two full batches are sealed inside
                            // the loop and the last 2 are sealed after it.
                            int flight = WELNEREXRenderClient.Cfg != null && WELNEREXRenderClient.Cfg.upload_batch > 0 ? WELNEREXRenderClient.Cfg.upload_batch : WELNEREXRenderQueue.FlightWindow();
                            List<WELNEREXRenderQueueBatch> flightBatches = new List<WELNEREXRenderQueueBatch>();
                            string flightDay = DateTime.Now.ToString("yyyyMMdd");
                            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                            int submitted = 0;
                            // Each product gets a fresh pipeline state and a cleared error. This
                            // keeps the background thread's batch list and failure flag separate
                            // per product.
                            runner.PipelineState = new WELNEREXRenderHook.WELNEREXRenderPipelineState();
                            runner.Error = null;
                            Thread asmThread = null;
                            // The pipeline thread runs only in online mode. Offline, no thread is
                            // started, and the Join and error handling at the end are skipped.
                            if (WELNEREXRenderClient.Online)
                            {
                                asmThread = new Thread(runner.RunPipeline);
                                asmThread.IsBackground = true;
                                asmThread.Start();
                            }
                            foreach (var o in FileList.Items)
                            {
                                // Each FileList row gets its own context. It carries the runner
                                // and the row, so poll callbacks can update that row's status
                                // cell.
                                ItemContext rowContext = new ItemContext();
                                rowContext.Runner = runner;
                                rowContext.Row = (ListViewItem)o;
                                try
                                {
                                    BatchContext batch = new BatchContext();
                                    batch.PollHandler = rowContext;
                                    // The output folder is
                                    // TargetDirBox\<yyyyMMdd>\customer\product name. For example,
                                    // "D:\out" with customer "K" and product "P" gives
                                    // "D:\out\<yyyyMMdd>\K\P".
                                    cs.scbcml = TargetDirBox.Text + @"\" + DateTime.Now.ToString("yyyyMMdd") + @"\" + cs.khname + @"\" + WELNEREXSemantic.Plname(cs.plcm.plname, cs.plcm.ProductName);//生成目录
                                    Tainfo tainfo = batch.PollHandler.Row.Tag as Tainfo;
                                    if (tainfo == null)
                                    {
                                        batch.PollHandler.Row.SubItems[5].Text = "【源数据为空数据】";
                                        AddRecent("【源数据为空数据】【放弃本图片】" + batch.PollHandler.Row.Text + "，跳过");
                                        // A continue inside the try jumps straight to the next
                                        // row. This also skips the pause at the bottom of the
                                        // loop.
                                        continue;
                                    }
                                    if (tainfo.talist == null || tainfo.talist.Count == 0)
                                    {
                                        batch.PollHandler.Row.SubItems[5].Text = "【其他问题：无图片可用】";
                                        AddRecent("【其他问题：无图片可用】【放弃本图片】" + tainfo.tah + "，跳过");
                                        continue;
                                    }
                                    // The null-coalesce is needed because Dictionary.TryGetValue
                                    // throws on a null key. A null bx is looked up as "", so it is
                                    // treated as an unmatched key.
                                    if (!sfytgtabk.TryGetValue(tainfo.bx ?? "", out var templates))
                                    {
                                        batch.PollHandler.Row.SubItems[5].Text = "【此款不存在等于商品图空间名{" + tainfo.bx + "}的场景目录，跳过】";
                                        continue;
                                    }
                                    //本款取【模板池】（同类模板可多选，第10款处再用第1款的池）——池为共享数据，绝不能移除池元素
                                    var jgxnrkx = Rotation[poolCur];
                                    poolCur++;
                                    if (poolCur >= Rotation.Count) poolCur = 0;
                                    batch.PollHandler.Row.SubItems[5].Text = "正在生成图片...";
                                    int ddbcsm = 1;//本轮生成图片数量统计
                                    int wfshmbsl = 0;//方案内的有序编号
                                    List<ExportConfig> dBXlist = new List<ExportConfig>();
                                    int count = tainfo.talist.Count;
                                    string noimgname = "";
                                    // Templates with no image slots are noted and skipped. An
                                    // empty image list stops the loop. Fewer images than slots
                                    // only adds a warning, and the images are then reused in a
                                    // cycle.
                                    foreach (ImageEntry ta in templates)//遇到子模板不可用，继续下一个，不弹窗
                                    {
                                        if (ta.mbxq.tathlist == null || ta.mbxq.tathlist.Count == 0)
                                        {
                                            noimgname = (noimgname.Length > 0 ? noimgname + "；" : "") + WELNEREXName.TemplateName(ta.mbwj.File.Name) + "【模板无小图位】";
                                            continue;
                                        }
                                        if (count == 0)//没有客户的商品图片了，下面提示要跳到上一层
                                        {
                                            noimgname = "【没有客户的商品图片了】直接跳过";
                                            break;
                                        }
                                        // This warning overwrites any notes collected so far in
                                        // noimgname instead of appending to them.
                                        if (count < ta.mbxq.tathlist.Count)//客户商品数量小于方案数量，提示
                                        {
                                            noimgname = "警告：客户商品数量小于方案规划的数量：" + count.ToString() + "/" + ta.mbxq.tathlist.Count.ToString();
                                        }
                                        //保存目录：scbcml/xlmc/SPU 目录
                                        string imgpath = cs.scbcml + @"\" + tainfo.xlmc + @"\" + WELNEREXSemantic.SpuDirName(cs.plcm.ProductCode, WELNEREXSemantic.PatternNumberOf(tainfo.tah, cs.plcm.ProductCode));
                                        Dictionary<string, string> hwbbks = new Dictionary<string, string>();
                                        Dictionary<string, string> qdlwbbks = new Dictionary<string, string>();

                                        // Both branches fill slots the same way, index modulo
                                        // count. For example, 3 slots and 2 images give images 0,
                                        // 1, 0. A repeated slot name keeps its first image and is
                                        // reported. The multi-slot branch also bumps ddbcsm one
                                        // extra time.
                                        if (ta.mbxq.tathlist.Count == 1)
                                        {
                                            int na = 0;//可能源数据中图片数量小于模板对应数量
                                            foreach (string allk in ta.mbxq.tathlist)//这里遍历图片个数，
                                            {
                                                if (!hwbbks.ContainsKey(allk))
                                                {
                                                    hwbbks.Add(allk, tainfo.talist[na % count].FullName);
                                                }
                                                else
                                                {
                                                    noimgname = (noimgname.Length > 0 ? noimgname + "；" : "") + "【跳过重复小图名称" + allk + "】";
                                                }
                                                na = na + 1;
                                            }
                                        }
                                        else
                                        {
                                            ddbcsm++;//说明有多个坑位
                                            int nak = 0;//可能源数据中图片数量小于模板对应数量
                                            foreach (string allk in ta.mbxq.tathlist)//这里遍历图片个数，
                                            {
                                                if (!hwbbks.ContainsKey(allk))
                                                {

                                                    hwbbks.Add(allk, tainfo.talist[nak % count].FullName);
                                                }
                                                else
                                                {
                                                    noimgname = (noimgname.Length > 0 ? noimgname + "；" : "") + "【跳过重复小图名称" + allk + "】";
                                                }
                                                nak = nak + 1;
                                            }
                                        }

                                        // wfshmbsl numbers only the templates that produce an
                                        // ExportConfig, starting at 1. SaveName combines that
                                        // number with the template name.
                                        wfshmbsl++;//方案内的有序编号
                                        string xtjgmc = WELNEREXName.SaveName(WELNEREXName.TemplateName(ta.mbwj.File.Name), wfshmbsl);
                                        ExportConfig dBX = new ExportConfig(ta.mbwj.File.FullName, hwbbks, xtjgmc, qdlwbbks, imgpath);
                                        dBXlist.Add(dBX);
                                        ddbcsm++;
                                    }
                                    // Collected notes are appended to the row's status text after
                                    // "正在生成图片...". The earlier text is kept.
                                    if (noimgname.Length > 0)
                                    {
                                        batch.PollHandler.Row.SubItems[5].Text = batch.PollHandler.Row.SubItems[5].Text + "；" + noimgname;
                                    }
                                    // A row with no usable template is counted in NoSpecCount and
                                    // produces no work.
                                    if (dBXlist.Count == 0)//没有模板可用
                                    {
                                        NoSpecCount++;//没有在模板中找到可用的模板图片
                                        AddRecent(WELNEREXSemantic.Plname(cs.plcm.plname, cs.plcm.ProductName) + "缺失模板文件，跳过");
                                        continue;
                                    }
                                    // submitted counts only rows that produced at least one
                                    // ExportConfig. It appears in the log together with the time
                                    // elapsed since the loop began.
                                    submitted++;
                                    WELNEREXRenderClient.Log("[NineUI] 方案图层入队 #" + submitted.ToString() + " 品类=" + tainfo.tah + " 方案数" + dBXlist.Count.ToString() + " 已用时" + sw.ElapsedMilliseconds.ToString() + "ms");
                                    batch.TaInfo = tainfo;
                                    batch.Plan = cs;
                                    batch.Device = jgxnrkx;
                                    batch.Items = dBXlist;
                                    // Attempt takes the current BaseIndex value when the batch is
                                    // built.
                                    batch.Attempt = BaseIndex;
                                    // The same SendBatch delegate is used on both paths. Online,
                                    // it is handed to PendEnqueue together with the scheme.
                                    // Offline, it is called right away with the config list.
                                    Action<List<ExportConfig>> execAction = batch.SendBatch;
                                    if (WELNEREXRenderClient.Online && dBXlist.Count > 0)
                                    {
                                        WELNEREXRenderClient.Log("[NineUI] 方案已发布品类=" + tainfo.tah + " 方案数" + dBXlist.Count);
                                        // The scheme is derived from the first config's save
                                        // directory and format. Its OnTick is wired to this row's
                                        // poll handler, so render progress updates this row.
                                        var scheme = WELNEREXRenderHook.FromSavedPath(TargetDirBox.Text, dBXlist[0].SaveDirectory, tainfo.bx, cs.plcm.ProductName,
                                            dBXlist.Count > 0 ? dBXlist[0].SaveFormat : 0, cs.plcm.ProductCode);
                                        scheme.OnTick = batch.PollHandler.ApplyPollState;
                                        WELNEREXRenderClient.Log("[NineUI] SchemeJdp 字段状态=" + scheme.SchemeKey);
                                        pends.Add(WELNEREXRenderHook.PendEnqueue(dBXlist, scheme, execAction));
                                        WELNEREXRenderClient.Log("[NineUI] 累积队列数=" + pends.Count + "/" + flight);
                                        // A batch is sealed once the pending list reaches the
                                        // batch size. Batch numbers start at 1 because they are
                                        // taken from flightBatches.Count + 1.
                                        if (pends.Count >= flight)
                                        {
                                            flightBatches.Add(WELNEREXRenderQueue.Seal(pends, flightBatches.Count + 1, flightDay));
                                            // The background pipeline thread reads Batches at the
                                            // same time, so each sealed batch is added under
                                            // PipelineState.Lock.
                                            lock (runner.PipelineState.Lock) { runner.PipelineState.Batches.Add(flightBatches[flightBatches.Count - 1]); }
                                            OnLogLine("已封装第【" + flightBatches.Count.ToString() + "】批，每批" + flight.ToString() + "个方案");
                                            pends.Clear();
                                        }
                                    }
                                    else
                                    {
                                        WELNEREXRenderClient.Log("[NineUI] 不走线上入队 online=" + (WELNEREXRenderClient.Cfg == null ? -1 : WELNEREXRenderClient.Cfg.online) + " key=" + (string.IsNullOrEmpty(ApiSession.DeviceKey) ? "空" : "有") + " base=" + ApiSession.BaseUrl + "，方案直接本地执行");
                                        execAction(dBXlist);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AppGuard.Log("生成全流程遇到问题", ex);
                                    MessageBox.Show(ex.ToString(), "TFF 生成图片");
                                    rowContext.Row.SubItems[5].Text += "【TFF 生成图片遇问题】【警告：放弃本款商品生成图片，不影响程序运行】";
                                    //统一传输队列：流水线抛错时先 Seal 已入队
                                    if (pends.Count > 0)
                                    {
                                        flightBatches.Add(WELNEREXRenderQueue.Seal(pends, flightBatches.Count + 1, flightDay));
                                        lock (runner.PipelineState.Lock) { runner.PipelineState.Batches.Add(flightBatches[flightBatches.Count - 1]); }
                                        pends.Clear();
                                    }
                                    break;
                                }
                                // Consecutive rows are spaced by the "分割生成图片" setting, which
                                // defaults to 1000 ms. Rows skipped with continue do not wait.
                                Thread.Sleep(SettingsReader.GetSettingInt("分割生成图片", 1000));
                            }
                            //统一传输队列：末批（不满一批的剩余）Seal 后发布
                            if (pends.Count > 0)
                            {
                                flightBatches.Add(WELNEREXRenderQueue.Seal(pends, flightBatches.Count + 1, flightDay));
                                lock (runner.PipelineState.Lock) { runner.PipelineState.Batches.Add(flightBatches[flightBatches.Count - 1]); }
                                pends.Clear();
                            }
                            sw.Stop();
                            WELNEREXRenderClient.Log("[NineUI] 十方案入队 " + sw.ElapsedMilliseconds + "ms 提交=" + submitted + " 批=" + flightBatches.Count);
                            if (asmThread != null)
                            {
                                // AssemblyDone is set only after the last batch has been added.
                                // The pipeline can then finish, and Join waits for it before the
                                // error check.
                                runner.PipelineState.AssemblyDone = true;
                                asmThread.Join();
                                // If the pipeline failed, each sealed batch of this product is
                                // failed locally and its pending renders are discarded.
                                if (runner.Error != null)
                                {
                                    AppGuard.Log("六工序线上管线致命失败", runner.Error);
                                    foreach (var fb in flightBatches) WELNEREXRenderQueue.FailLocal(fb, runner.Error.Message);
                                    WELNEREXRenderHook.Discard(flightBatches.SelectMany(DelegateCache.Instance.GetPendingRenders));
                                    MessageBox.Show(runner.Error.ToString() + "\n本款已中止。", "萤火虫POD图片管家");
                                    // Only this product stops: the remaining checked products
                                    // and the closing progress report still run.
                                    continue;
                                }
                            }
                        }
                    }
                }
            }
            // The completion message is reported once, after all checked products have been
            // handled or skipped.
            ReportProgress("本次批量操作以处理完成！");
        }
        /// <summary>
        /// Unlike the grouped variant below, this scan makes one task per image file. It does not
        /// report the number of empty folders.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanFolders(ProcessContext cs, ListViewItem row, int pageCount)
        {
            // imageNames catches repeated file names across all series and product folders. The
            // first file with a given name becomes a task, and later ones are only listed in
            // duplicateNames.
            HashSet<string> imageNames = new HashSet<string>(); // 商品图片名去重：先读
            List<string> duplicateNames = new List<string>();
            List<Tainfo> tasks = new List<Tainfo>();
            string imgpath = SourceDirBox.Text + @"\" + cs.khname;
            if (!Directory.Exists(imgpath))
            {
                MessageBox.Show("客户【" + cs.khname + "】无此客户图片目录");
                return;
            }
            HashSet<string> ledgerNames = new HashSet<string>(); // 源数据去重：先读
            string pz = WELNEREXSemantic.Plname(cs.plcm.plname, cs.plcm.ProductName);
            // The ledger file is looked up first under the name from Plname, then under
            // ProductName. Without either file, no image is marked in the ledger.
            string qcdz = MappingDirBox.Text + @"\" + cs.khname + @"\" + pz + ".txt";
            if (!File.Exists(qcdz)) { qcdz = MappingDirBox.Text + @"\" + cs.khname + @"\" + cs.plcm.ProductName + ".txt"; }
            if (File.Exists(qcdz))//存在缺漏的数据
            {
                foreach (var img in LedgerFile.ReadLines(qcdz))
                {
                    // Ledger lines of two characters or fewer are ignored.
                    if (img.Length > 2)
                    {
                        ledgerNames.Add(img);
                    }

                }
            }
            //遍历读取
            DirectoryInfo di = new DirectoryInfo(imgpath);
            // Only the two folder levels below the customer folder are read: series folders, then
            // product folders. Files placed directly in a series folder are not scanned.
            var images = di.GetDirectories().ToList();
            int scjs = 0;//截取商品图片存在的数量
            for (int i = 1; i <= images.Count; i++)//遍历系列商品文件夹
            {
                DirectoryInfo item = images[i - 1];
                row.SubItems[3].Text = "正在处理数据第" + i.ToString() + "个,共计" + images.Count.ToString() + "个，需要生成" + tasks.Count.ToString() + "个";
                foreach (var dd in item.GetDirectories())//商品目录
                {
                    foreach (var imgitem in dd.GetFiles())//列出所有图片
                    {
                        if (WELNEREXImage.IsImage(imgitem.Name))
                        {
                            Tainfo tainfo = new Tainfo(imgitem, cs.khname, item.Name, dd.Name);
                            // Add returns false when the base name is already in the ledger, which
                            // sets sfsc and increments scjs. Each name is added on its first
                            // sight, so a later file with the same base name is flagged as well.
                            if (ledgerNames.Add(imgitem.Name.Replace(imgitem.Extension, "")) == false)
                            {
                                scjs++;
                                tainfo.sfsc = true;
                            }
                            else
                            {
                                tainfo.sfsc = false;
                            }
                            //商品
                            if (imageNames.Add(imgitem.Name))//非重复的加入
                            {
                                tasks.Add(tainfo);
                            }
                            else//存在相同名称的数据
                            {
                                duplicateNames.Add(cs.khname + "-" + item.Name + "-" + dd.Name + "-" + imgitem.Name);
                            }
                        }
                    }
                }
                row.SubItems[3].Text = "正在处理数据第" + (i).ToString() + "个,共计" + images.Count.ToString() + "个，需要生成" + tasks.Count.ToString() + "个,缺失" + scjs.ToString() + "个";
                // Each series folder is followed by a 500 ms pause after its progress text is
                // updated.
                Thread.Sleep(500);
            }
            ShowTasks(tasks, pageCount);
        }
        /// <summary>
        /// Groups a product folder's images by their name before the first hyphen. Each group
        /// becomes one Tainfo whose talist holds all images in it, and nopicjs counts the folders
        /// that had no images.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanFoldersGrouped(ProcessContext cs, ListViewItem row, int pageCount, out int nopicjs)
        {
            nopicjs = 0;
            HashSet<string> BaseHset = new HashSet<string>(); // 商品图片名去重：先读
            List<string> l6faw = new List<string>();
            List<Tainfo> tainfolist = new List<Tainfo>();
            string imgpath = SourceDirBox.Text + @"\" + cs.khname;
            if (!Directory.Exists(imgpath))
            {
                MessageBox.Show("客户【" + cs.khname + "】无此客户图片目录");
                return;
            }
            HashSet<string> ledgerNames = new HashSet<string>(); // 源数据去重：先读
            string pz = WELNEREXSemantic.Plname(cs.plcm.plname, cs.plcm.ProductName);
            string qcdz = MappingDirBox.Text + @"\" + cs.khname + @"\" + pz + ".txt";
            if (!File.Exists(qcdz)) { qcdz = MappingDirBox.Text + @"\" + cs.khname + @"\" + cs.plcm.ProductName + ".txt"; }
            if (File.Exists(qcdz))//存在缺漏的数据
            {
                foreach (var img in LedgerFile.ReadLines(qcdz))
                {
                    if (img.Length > 2)
                    {
                        ledgerNames.Add(img);
                    }
                }
            }
            //遍历读取
            DirectoryInfo di = new DirectoryInfo(imgpath);
            var images = di.GetDirectories().ToList();//系列文件夹
            int scjs = 0;//截取商品图片存在的数量
            for (int i = 1; i <= images.Count; i++)//遍历系列商品文件夹
            {
                DirectoryInfo item = images[i - 1];
                row.SubItems[3].Text = "正在处理数据第" + i.ToString() + "个,共计" + images.Count.ToString() + "个，需要生成" + tainfolist.Count.ToString() + "个";
                foreach (var dd in item.GetDirectories())//商品目录
                {
                    Dictionary<string, List<FileInfo>> Skey = new Dictionary<string, List<FileInfo>>();
                    foreach (var imgitem in dd.GetFiles())//列出所有图片
                    {
                        if (WELNEREXImage.IsImage(imgitem.Name))
                        {
                            // The extension text is removed from the name before grouping. For
                            // example, "A12-1.jpg" and "A12-2.jpg" both give key "A12", while
                            // "B7.png" gives key "B7".
                            string linshimgtmc = imgitem.Name.Replace(imgitem.Extension, "");
                            string sluimgtmc = "";
                            if (linshimgtmc.IndexOf("-") != -1)
                            {
                                sluimgtmc = linshimgtmc.Substring(0, linshimgtmc.IndexOf("-")).Trim();
                            }
                            else
                            {
                                sluimgtmc = linshimgtmc;
                            }

                            if (Skey.ContainsKey(sluimgtmc))
                            {
                                Skey[sluimgtmc].Add(imgitem);
                            }
                            else
                            {
                                Skey.Add(sluimgtmc, new List<FileInfo>() { imgitem });
                            }
                        }
                    }
                    // A product folder with no image files counts toward nopicjs. GenerateImages
                    // uses that count when FileList ends up empty.
                    if (Skey.Count == 0)
                    {
                        nopicjs++;
                    }
                    foreach (var key in Skey.Keys)
                    {
                        List<FileInfo> alllin = Skey[key];
                        Tainfo tainfo = new Tainfo();
                        tainfo.talist = alllin;
                        tainfo.tah = key;
                        tainfo.kh = cs.khname;
                        tainfo.xlmc = item.Name;
                        // bx is the product folder name. GenerateImages uses it as the key into
                        // its template map.
                        tainfo.bx = dd.Name;
                        // A key that is already in the ledger, or that was seen earlier in this
                        // scan, is marked sfsc and counted in scjs.
                        if (ledgerNames.Add(key) == false)
                        {
                            scjs++;
                            tainfo.sfsc = true;
                        }
                        else
                        {
                            tainfo.sfsc = false;
                        }
                        //商品
                        if (BaseHset.Add(key))//非重复的加入
                        {
                            tainfolist.Add(tainfo);
                        }
                        else//存在相同名称的数据
                        {
                            l6faw.Add(cs.khname + "-" + item.Name + "-" + dd.Name + "-" + key);
                        }
                    }

                }
                row.SubItems[3].Text = "正在处理数据第" + (i).ToString() + "个,共计" + images.Count.ToString() + "个，需要生成" + tainfolist.Count.ToString() + "个,缺失" + scjs.ToString() + "个";
                Thread.Sleep(500);
            }
            // The grouped tasks go to ShowTasks together with the page count read from the form.
            ShowTasks(tainfolist, pageCount);
        }
    }
}
