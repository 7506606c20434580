using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ads;
using Newtonsoft.Json;
using System.Drawing.Drawing2D;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using System.Management;
using System.Security.Cryptography;
using System.IO.Compression;

namespace 产品图片生成
{
    public partial class Form1 : Form
    {
#if FORM1_ALT_PIPELINE // the Form1.Generate.cs copy of GenerateImages is the one built
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void GenerateImages(object state)
        {
            PipelineRunnerAlt runner = new PipelineRunnerAlt();
            runner.Owner = this;
            runner.PlcmName = MappingDirBox.Text;
            runner.TimeoutSeconds = (int)LimitInput.Value;

            Dictionary<string, List<ImageEntry>> zdlist = new Dictionary<string, List<ImageEntry>>();

            #region
            foreach (String storeName in connectionState.mbxx.BatchMap.Keys)
            {

                TaskBatch XXZDfilter = connectionState.mbxx.BatchMap[storeName];

                List<ImageEntry> temp1 = new List<ImageEntry>();
                List<ImageEntry> temp2 = new List<ImageEntry>();

                foreach (String xlmc in XXZDfilter.TaskMap.Keys)
                {
                    if (connectionState.plcm.Ratio == Localization.Strings.Hn())
                    {
                        // Integer division splits 8 gallery slots evenly across the series in the
                        // template map, and any remainder is dropped. With 3 series each gets 2,
                        // so at most 6 are taken. With more than 8 series each gets 0. An empty
                        // map throws DivideByZeroException.
                        int galleryKechiCountPer = 8 / connectionState.mb.TaskMap.Keys.Count;
                        // Ordering by a fresh Guid shuffles the list, so each run picks a
                        // different random subset.
                        List<ImageEntry> Kechilist = XXZDfilter.TaskMap[xlmc].Where(DelegateCache.Instance.IsIvKindThird).OrderBy(c => Guid.NewGuid()).Take(galleryKechiCountPer).ToList();
                        // Union drops entries already collected, using ImageEntry's own equality,
                        // so the count can be lower than the sum of Take results.
                        temp1 = temp1.Union(Kechilist).ToList();
                        // The indexer throws KeyNotFoundException if this series is absent from
                        // connectionState.mb.
                        List<ImageEntry> Weichulist = connectionState.mb.TaskMap[xlmc].Where(DelegateCache.Instance.IsIwNamedContainingHn).OrderBy(c => Guid.NewGuid()).Take(8).ToList();
                        temp2 = temp2.Union(Weichulist).ToList();
                    }
                    else if (connectionState.plcm.Ratio == Localization.Strings.HO())
                    {
                        List<ImageEntry> Kechilist = XXZDfilter.TaskMap[xlmc].Where(DelegateCache.Instance.IsIvKindFourth).ToList();
                        temp1 = temp1.Union(Kechilist).ToList();
                        List<ImageEntry> Weichulist = XXZDfilter.TaskMap[xlmc].Where(DelegateCache.Instance.IsIwKindFourth).OrderBy(c => Guid.NewGuid()).ToList();
                        temp2 = temp2.Union(Weichulist).ToList();
                    }
                }

                if (StatusLabel.Text.Length < 3)
                {
                    StatusLabel.Text = storeName + Localization.Strings.Ho() + temp1.Count + Localization.Strings.HP();
                }
                else
                {
                    DetailLabel.Text = storeName + Localization.Strings.Ho() + temp1.Count + Localization.Strings.HP();
                }

                // Only the first entry of temp2 is appended, and temp2 was shuffled in both
                // branches. The label above is set before this, so its count excludes the appended
                // entry.
                if (temp2.Count > 0)
                {
                    temp1.Add(temp2[0]);
                }
                else
                {
                    DetailLabel.Text = storeName + Localization.Strings.Hp();
                }


                zdlist.Add(storeName, temp1);
            }
            #endregion

            int i = 0;

            WELNEREXRenderQueue.CleanPending(Localization.Strings.hQ());

            var __bs = new List<WELNEREXRenderHook.WELNEREXRenderPend>();
            // A positive upload_batch from config sets how many rows go into one sealed batch.
            // Otherwise the queue's flight window is used.
            int __bn = (WELNEREXRenderClient.Cfg != null && WELNEREXRenderClient.Cfg.upload_batch > 0) ? WELNEREXRenderClient.Cfg.upload_batch : WELNEREXRenderQueue.FlightWindow();
            var __ints = new List<WELNEREXRenderQueueBatch>();

            String __gz0 = DateTime.Now.ToString(Localization.Strings.Hs());
            var __w = System.Diagnostics.Stopwatch.StartNew();
            int __bi = 0;
            runner.PipelineState = new WELNEREXRenderHook.WELNEREXRenderPipelineState();
            runner.Error = null;
            Thread __computeThread = null;
            // The pipeline thread exists only when the render client is online. It is a background
            // thread, so it never keeps the process alive on exit.
            if (WELNEREXRenderClient.Online)
            {
                __computeThread = new Thread(runner.RunPipeline);
                __computeThread.IsBackground = true;
                __computeThread.Start();
            }

            foreach (ListViewItem item in FileList.Items)
            {
                ListItemWorker worker = new ListItemWorker();
                worker.Runner = runner;
                worker.Row = item;

                // The output root is rebuilt for each row from the current time.
                connectionState.scbcml = TargetDirBox.Text + Localization.Strings.FW() + DateTime.Now.ToString(Localization.Strings.aC()) + Localization.Strings.FW() + connectionState.khname + Localization.Strings.FW() + WELNEREXSemantic.Plname(connectionState.plcm.plname, connectionState.plcm.ProductName);

                Tainfo ftainfo = item.Tag as Tainfo;
                if (ftainfo == null)
                {
                    item.SubItems[5].Text = Localization.Strings.HT();
                    continue;
                }

                if (ftainfo.talist == null || ftainfo.talist.Count == 0)
                {
                    item.SubItems[5].Text = Localization.Strings.HU();
                    continue;
                }

                List<ImageEntry> xxlist;
                // A null bx is looked up under the fallback key, because TryGetValue throws
                // ArgumentNullException on null.
                if (!zdlist.TryGetValue(ftainfo.bx ?? Localization.Strings.e(), out xxlist))
                {
                    item.SubItems[5].Text = Localization.Strings.HV() + ftainfo.bx + Localization.Strings.Hv();
                    continue;
                }


                try
                {
                    BatchSubmitter submitter = new BatchSubmitter();
                    submitter.PollHandler = worker;
                    // Devices are handed out round-robin across rows. An empty Rotation throws
                    // here, and the catch below then stops the loop.
                    submitter.Device = Rotation[i];
                    i++;
                    if (i >= Rotation.Count)
                    {
                        i = 0;
                    }

                    item.SubItems[5].Text = Localization.Strings.bd();

                    int zj = 0;
                    var __taList = new List<ExportConfig>();

                    foreach (ImageEntry px in xxlist)
                    {
                        // The counter advances for every template, including skipped ones, so save
                        // names follow the position in xxlist and can have gaps.
                        zj++;

                        String fsaveDirectory = connectionState.scbcml + Localization.Strings.FW() + ftainfo.xlmc + Localization.Strings.FW() + WELNEREXSemantic.SpuDirName(connectionState.plcm.ProductCode, WELNEREXSemantic.PatternNumberOf(ftainfo.tawj.Name.Replace(ftainfo.tawj.Extension, Localization.Strings.e()), connectionState.plcm.ProductCode));

                        Dictionary<String, String> replaceIMGList = new Dictionary<string, string>();
                        Dictionary<String, String> replaceTXTList = new Dictionary<string, string>();

                        // Only templates with exactly one replaceable image layer are exported;
                        // all others are skipped.
                        if (px.mbxq.tathlist.Count == 1)
                        {
                            foreach (String font in px.mbxq.tathlist)
                            {
                                if (!replaceIMGList.ContainsKey(font))
                                {
                                    replaceIMGList.Add(font, ftainfo.tawj.FullName);
                                }
                            }

                            var __c = new ExportConfig(px.mbwj.File.FullName, replaceIMGList, WELNEREXName.SaveName(WELNEREXName.TemplateName(px.mbwj.File.Name), zj), replaceTXTList, fsaveDirectory);
                            __taList.Add(__c);
                        }
                    }

                    __bi++;
                    WELNEREXRenderClient.Log(Localization.Strings.ha() + __bi + Localization.Strings.hB() + ftainfo.tah + Localization.Strings.hb() + __taList.Count + Localization.Strings.hC() + __w.ElapsedMilliseconds + Localization.Strings.Fn());

                    submitter.TaInfo = ftainfo;
                    Action<List<ExportConfig>> send = submitter.SendBatch;

                    if (WELNEREXRenderClient.Online && __taList.Count > 0)
                    {
                        // Every config of a row shares one save directory, since fsaveDirectory
                        // depends only on row data. Taking the first one is therefore enough.
                        var __rp = WELNEREXRenderHook.FromSavedPath(TargetDirBox.Text, __taList[0].SaveDirectory, ftainfo.bx, connectionState.plcm.ProductName, __taList.Count > 0 ? __taList[0].SaveFormat : 0, connectionState.plcm.ProductCode);
                        __rp.OnTick = submitter.PollHandler.ApplyPollState;
                        __bs.Add(WELNEREXRenderHook.PendEnqueue(__taList, __rp, send));
                        // Rows accumulate until the batch size is reached. Seal numbers batches
                        // from 1 in sealing order.
                        if (__bs.Count >= __bn)
                        {
                            __ints.Add(WELNEREXRenderQueue.Seal(__bs, __ints.Count + 1, __gz0));

                            lock (runner.PipelineState.Lock)
                            {
                                // The pipeline thread started above reads Batches while rows are
                                // still being assembled, so every add goes through the shared
                                // lock.
                                runner.PipelineState.Batches.Add(__ints[__ints.Count - 1]);
                            }

                            WELNEREXRenderClient.Log(Localization.Strings.hq() + __ints.Count + Localization.Strings.CQ() + __bn + Localization.Strings.hF());
                            __bs.Clear();
                        }
                    }
                    else
                    {
                        WELNEREXRenderClient.Log(
                            Localization.Strings.hR() +
                            (WELNEREXRenderClient.Cfg == null ? -1 : WELNEREXRenderClient.Cfg.online) +
                            Localization.Strings.hG() +
                            (string.IsNullOrEmpty(ApiSession.DeviceKey) ? Localization.Strings.hH() : Localization.Strings.hg()) +
                            Localization.Strings.hh() +
                            ApiSession.BaseUrl +
                            Localization.Strings.ao());
                        // This path also runs offline or with an empty list, and then sends the
                        // list directly without queueing.
                        send(__taList);
                    }
                }
                catch (Exception ex)
                {
                    AppGuard.Log(Localization.Strings.hr(), ex);
                    MessageBox.Show(ex.ToString(), Localization.Strings.hi());
                    item.SubItems[5].Text += Localization.Strings.hJ();
                    // Before leaving the loop, the rows already queued are sealed and published so
                    // they still reach the pipeline. The break skips all remaining rows.
                    if (__bs.Count > 0)
                    {
                        __ints.Add(WELNEREXRenderQueue.Seal(__bs, __ints.Count + 1, __gz0));
                        lock (runner.PipelineState.Lock) { runner.PipelineState.Batches.Add(__ints[__ints.Count - 1]); }
                        __bs.Clear();
                    }
                    break;
                }

                // The pause between rows is read from settings and defaults to 1000 ms.
                Thread.Sleep(global::Annotations.SettingsReader.GetSettingInt(Localization.Strings.hj(), 1000));

            }

            // This flushes the remainder that never reached a full batch.
            if (__bs.Count > 0)
            {
                __ints.Add(WELNEREXRenderQueue.Seal(__bs, __ints.Count + 1, __gz0));
                lock (runner.PipelineState.Lock) { runner.PipelineState.Batches.Add(__ints[__ints.Count - 1]); }
                __bs.Clear();
            }
            __w.Stop();
            WELNEREXRenderClient.Log(Localization.Strings.hS() + __w.ElapsedMilliseconds + Localization.Strings.hk() + __bi + Localization.Strings.hL() + __ints.Count);

            if (__computeThread != null)
            {
                // This flag is set only after the final flush, so it is raised once every sealed
                // batch is already in Batches. Join then blocks until the pipeline thread returns.
                runner.PipelineState.AssemblyDone = true;
                __computeThread.Join();
                if (runner.Error != null)
                {
                    AppGuard.Log(Localization.Strings.hs(), runner.Error);
                    // If the pipeline failed, every sealed batch is marked failed locally and its
                    // pending renders are discarded before returning. Nothing after the join runs.
                    foreach (var __b in __ints) WELNEREXRenderQueue.FailLocal(__b, runner.Error.Message);
                    WELNEREXRenderHook.Discard(__ints.SelectMany(DelegateCache.Instance.GetPendingRendersAlt));
                    MessageBox.Show(runner.Error.ToString() + Localization.Strings.hM(), Localization.Strings.hm());
                    return;
                }
            }
        }
#endif

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandleLoadMbClick(object sender, EventArgs e)
        {
            LoadMB();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandleProcessClick(object sender, EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(ScanProductFolders, Localization.Strings.e());
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ScanProductFolders(object obj)
        {
            // A scan already in progress blocks a second one. The message is marshalled to the UI
            // thread, and failures are swallowed, for example when the form is already gone.
            if (isBusy)
            {
                try { this.Invoke((Action)DelegateCache.Instance.ShowMessage); } catch { }
                return;
            }
            int expectedCount = (int)detectLevelBox.Value;
            string npScStr = filterBox.Text;
            List<String> yichanglist = new List<string>();

            String flbhdateStr = datePicker.Value.ToString(Localization.Strings.aC());
            // The expected layout is target/date/category/product/series/spu, walked as four
            // nested directory levels.
            DirectoryInfo TheFolderall = new DirectoryInfo(TargetDirBox.Text + Localization.Strings.FW() + flbhdateStr);
            if (!TheFolderall.Exists)
            {
                return;
            }

            foreach (DirectoryInfo PPQAH in TheFolderall.GetDirectories())
            {
                foreach (DirectoryInfo ggy in PPQAH.GetDirectories())
                {
                    List<ProductDraft> spList = new List<ProductDraft>();
                    foreach (DirectoryInfo xl in ggy.GetDirectories())
                    {
                        foreach (DirectoryInfo spu in xl.GetDirectories())
                        {
                            ProductDraft sp = new ProductDraft();
                            sp.ProductCategory = PPQAH.Name;
                            sp.ProductName = WELNEREXSemantic.Plname(Localization.Strings.e(), ggy.Name);
                            sp.ProductCode = WELNEREXSemantic.ResolveProductCode(ggy.Name);
                            sp.SeriesName = xl.Name;
                            sp.Date = TheFolderall.Name;
                            sp.spumc = spu.Name;
                            sp.Spu.spumc = spu.Name;
                            sp.Brand = WELNEREXSemantic.TahClean(WELNEREXSemantic.PatternNumberOf(sp.spumc, sp.ProductCode));
                            sp.Catalog = TheFolderall.Name + Localization.Strings.FW() + sp.ProductCategory + Localization.Strings.FW() + sp.ProductName + Localization.Strings.FW() + sp.SeriesName + Localization.Strings.FW() + sp.spumc;

                            String psdpath = npScStr + Localization.Strings.FW() + PPQAH.Name + Localization.Strings.FW() + WELNEREXSemantic.PatternNumberOf(sp.spumc, sp.ProductCode) + Localization.Strings.bY();
                            // A text file per pattern number marks the SPU as collected. Its
                            // non-blank lines are trimmed into msclist. A read error is ignored
                            // and leaves whatever lines were already added.
                            sp.IsCollected = File.Exists(psdpath);
                            if (sp.IsCollected)
                            {
                                try
                                {
                                    foreach (string line in File.ReadAllLines(psdpath, Encoding.UTF8))
                                    {
                                        if (line != null && line.Trim().Length > 0) sp.msclist.Add(line.Trim());
                                    }
                                }
                                catch { }
                            }

                            var tpAll = WELNEREXImage.ListFiles(spu.FullName);
                            var chk = WELNEREXDetect.Check(spu.FullName, expectedCount, PPQAH.Name);
                            // Anomalies accumulate across all categories of the date folder.
                            if (!chk.Ok) yichanglist.Add(sp.Catalog + Localization.Strings.Do() + chk.Text);

                            foreach (FileInfo tp in tpAll)
                            {
                                sp.tpmclist.Add(tp.Name);
                            }

                            var firstAll = tpAll.FirstOrDefault(DelegateCache.Instance.NameContainsAa);
                            sp.FirstStatus = firstAll != null ? firstAll.Name : Localization.Strings.e();

                            var plcm = GetPLCMbyPLMC(ggy.Name);
                            String tpbl = plcm != null ? (plcm.ImageRatio ?? Localization.Strings.e()).Trim() : Localization.Strings.e();

                            List<FileInfo> tphf = tpAll.Where(DelegateCache.Instance.NameContainsIU).ToList();
                            // SKU mode applies when the ratio equals Hn, or when it is not HO and
                            // some files match. A missing template gives an empty ratio, so only
                            // the file check decides.
                            if (tpbl == Localization.Strings.Hn() || (tpbl != Localization.Strings.HO() && tphf.Count > 0))
                            {
                                HashSet<String> skz = new HashSet<String>();
                                List<SkuEntry> skuList = new List<SkuEntry>();

                                foreach (FileInfo fifile in tphf)
                                {
                                    String stem = fifile.Name.Replace(fifile.Extension, Localization.Strings.e());
                                    String skuPart = httpHelper.JieQu(stem, Localization.Strings.aU(), Localization.Strings.hT());
                                    // The extracted fragment is split on '-'. For "12-3", the SKC
                                    // becomes ProductCode+"12", the SKU name becomes
                                    // ProductCode+"12-3", and the SKU ProductCode becomes "3".
                                    // Without a '-', the SKU ProductCode is the fallback value.
                                    String[] skuParts = skuPart.Split('-');
                                    String skuName = sp.ProductCode + skuPart;
                                    String skc = sp.ProductCode + skuParts[0];
                                    SkuEntry skuEntry = new SkuEntry();
                                    skuEntry.SkuName = WELNEREXSemantic.SkuClean(skuName);
                                    skuEntry.PictureName = fifile.Name;
                                    skuEntry.ProductCode = skuParts.Length > 1 ? skuParts[1] : Localization.Strings.e();
                                    skuList.Add(skuEntry);
                                    // HashSet.Add returns false on a repeat, so each SKC is
                                    // created once, in order of first appearance.
                                    if (skz.Add(skc))
                                    {
                                        SkcEntry zhi = new SkcEntry();
                                        zhi.SkcName = WELNEREXSemantic.SkuClean(skc);
                                        zhi.FolderName = Localization.Strings.ht() + zhi.SkcName;
                                        sp.Spu.skclist.Add(zhi);
                                    }
                                }

                                foreach (SkcEntry zhi in sp.Spu.skclist)
                                {
                                    SkcSkuFilter filter = new SkcSkuFilter();
                                    filter.Skc = zhi;
                                    filter.Skc.skulist = skuList.Where(filter.MatchesSkc).ToList();
                                }
                            }
                            else
                            {
                                List<FileInfo> lb = tpAll.Where(DelegateCache.Instance.NameContainsAaB).ToList();
                                // If no file matches, every file in the SPU is used instead.
                                List<FileInfo> ln2 = lb.Count > 0 ? lb : tpAll;

                                HashSet<String> skz = new HashSet<String>();
                                List<String> ppi = new List<String>();

                                foreach (FileInfo f2 in ln2)
                                {
                                    String stem = f2.Name.Replace(f2.Extension, Localization.Strings.e());
                                    String skuPart = httpHelper.JieQu(stem, Localization.Strings.aU(), Localization.Strings.hT());
                                    String skc = sp.ProductCode + skuPart.Split('-')[0];

                                    if (skz.Add(skc))
                                    {
                                        SkcEntry zhi = new SkcEntry();
                                        zhi.SkcName = WELNEREXSemantic.SkuClean(skc);
                                        zhi.FolderName = Localization.Strings.ht() + zhi.SkcName;
                                        sp.Spu.skclist.Add(zhi);
                                    }
                                    ppi.Add(f2.Name);
                                }

                                foreach (SkcEntry zhi in sp.Spu.skclist)
                                {
                                    NameFragmentMatcher matcher = new NameFragmentMatcher();
                                    matcher.Fragment = zhi.SkcName.Replace(sp.ProductCode, Localization.Strings.e());
                                    // An SKC whose name is only the product code gets an empty
                                    // list instead of running the matcher.
                                    zhi.sku3list = matcher.Fragment.Length == 0 ? new List<String>() : ppi.Where(matcher.ContainsFragment).ToList();
                                }
                            }

                            if (exportMode == Localization.Strings.Gv())
                            {
                                // The image map comes from a JSON file named after the SPU inside
                                // the series folder. Malformed JSON yields an empty map, and a
                                // missing file leaves the map untouched.
                                String s6 = xl.FullName + Localization.Strings.FW() + sp.spumc + Localization.Strings.FW() + sp.spumc + Localization.Strings.bY();
                                if (File.Exists(s6))
                                {
                                    String htmlresult = File.ReadAllText(s6, Encoding.UTF8);
                                    try
                                    {
                                        sp.ImageMap = JsonConvert.DeserializeObject<Dictionary<string, ProductImage>>(htmlresult);
                                    }
                                    catch { sp.ImageMap = new Dictionary<string, ProductImage>(); }
                                }
                            }
                            else if (exportMode == Localization.Strings.ga())
                            {
                                string host = GetImageUrlPrefix();
                                // The warning sits inside the SPU loop, so it appears once per SPU
                                // while the host stays empty.
                                if (host.Length == 0)
                                {
                                    MessageBox.Show(Localization.Strings.hU(), Localization.Strings.hu(),
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                if (host.Length > 0)
                                {
                                    // Backslashes from the folder path become forward slashes so
                                    // the catalog path can be appended to the URL.
                                    string imageBase = host + sp.Catalog.Replace('\\', '/') + Localization.Strings.CT();
                                    foreach (FileInfo tp in tpAll)
                                    {
                                        ProductImage fresult = new ProductImage();
                                        fresult.ProductName = tp.Name;
                                        fresult.ImageUrl = imageBase + tp.Name;
                                        fresult.ImageSize = tp.Length;
                                        fresult.khname = sp.ProductCategory;
                                        fresult.Brand = sp.Brand;
                                        fresult.ImagePath = tp.FullName;
                                        // The indexer overwrites any entry already loaded under
                                        // the same file name.
                                        sp.ImageMap[tp.Name] = fresult;
                                    }
                                }
                            }

                            sp.Message = chk.Ok ? Localization.Strings.e() : chk.Text;
                            spList.Add(sp);
                        }
                    }
                    // The catalog JSON is written after each product folder, to a file named after
                    // the date folder. The directory is created if it is missing.
                    String otrputContent = JsonConvert.SerializeObject(spList);
                    String dataSavePath = imagePathBox.Text + Localization.Strings.FW() + PPQAH.Name + Localization.Strings.FW() + ggy.Name;
                    if (!Directory.Exists(dataSavePath)) { Directory.CreateDirectory(dataSavePath); }
                    string otrputPath = dataSavePath + Localization.Strings.FW() + TheFolderall.Name + Localization.Strings.bY();
                    httpHelper.SaveWB(otrputPath, otrputContent, false);
                    string npScPath = WELNEREXPaths.DataPath(Localization.Strings.hV());
                    httpHelper.SaveWBList(npScPath, yichanglist, true);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandleLoadTaClick(object sender, EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(LoadTA, Localization.Strings.e());
        }

    }
}
