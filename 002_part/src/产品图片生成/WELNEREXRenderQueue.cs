/*
 * Keeps a local, sealed JSON record of each render batch so that unfinished batches can be found
 * later. Seal writes the record before anything is dispatched, and it must run first: every later
 * update reads that file back and does nothing if it is absent. MarkSubmitted, MarkSetDispatched
 * and FailLocal change the stage and per-set fields through one read-modify-write helper. Complete
 * deletes the file. ScanAndOfferClean and CleanPending find leftover records and remove them,
 * touching only local files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace 产品图片生成
{
    /// <summary>
    /// 封卷队列批。封卷先于任何下发。
    /// </summary>
    public class WELNEREXRenderQueueBatch
    {
        public int BatchIndex;
        public string FilePath = "";
        public string SessionTag = "";
        public List<WELNEREXRenderHook.WELNEREXRenderPend> Pend = new List<WELNEREXRenderHook.WELNEREXRenderPend>();
        /// <summary>
        /// Index i matches Pend[i] and doc.sets[i]. A value of 0 means that set has not been
        /// dispatched.
        /// </summary>
        internal long[] JobIds;                // 与Pend平行的已派发job_id
        public int NextSet;
    }

    public class WELNEREXRenderQueueSetRec
    {
        public long job_id;                    // 派发后填入(0=未派发)
        public string OrgCode = "";
        public string status = "pending";
        public int templates;
        public object req;                     // 原始请求
        public string scene = "", title = "";
        public string scheme_key = "";
    }

    public class WELNEREXRenderQueueDoc
    {
        public int batch;
        public string created_at = "";
        public string session = "";
        public string stage = "pending";       // pending | submitted | queued | failed
        public string error = "";
        public List<WELNEREXRenderQueueSetRec> sets = new List<WELNEREXRenderQueueSetRec>();
    }

    public static class WELNEREXRenderQueue
    {
        public static string Dir => WELNEREXPaths.DataPath("渲染队列");

        /// <summary>
        /// 封卷落盘一批(下发前先落盘)。
        /// </summary>
        public static WELNEREXRenderQueueBatch Seal(List<WELNEREXRenderHook.WELNEREXRenderPend> pend,
            int batchIndex, string sessionTag)
        {
            // An empty batch is rejected before anything is written, so no record file is ever
            // empty.
            if (pend == null || pend.Count == 0) throw new Exception("封卷空批");
            var doc = new WELNEREXRenderQueueDoc
            {
                created_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                session = sessionTag ?? "",
                batch = batchIndex,
                stage = "pending"
            };
            var bat = new WELNEREXRenderQueueBatch
            {
                SessionTag = sessionTag ?? "",
                BatchIndex = batchIndex,
                Pend = pend.ToList(),
                JobIds = new long[pend.Count],
            };
            // A null set or request throws here, before the file is written, so an invalid batch
            // leaves nothing on disk.
            foreach (var p in pend)
            {
                if (p == null || p.Req == null) throw new Exception("封卷非法套");
                doc.sets.Add(new WELNEREXRenderQueueSetRec
                {
                    OrgCode = p.Req.Org != null ? p.Req.Org.Tah : "",
                    status = "pending",
                    templates = p.Req.Templates?.Count ?? 0,
                    scene = p.Req.Scene ?? "",
                    title = p.Req.Title ?? "",
                    scheme_key = (p.Req.Org != null && p.Req.Org.Category != "" && p.Req.Org.Product != "" && p.Req.Org.Packaging != "")
                        ? WELNEREX.MakeKey(p.Req.Org.Category, p.Req.Org.Product, p.Req.Org.Packaging) : "",
                    req = p.Req,
                });
            }
            Directory.CreateDirectory(Dir);
            // For example, session "s1" and batch 3 give "s1_3.pending.tmp". A null session gives
            // "c_3.pending.tmp".
            bat.FilePath = Path.Combine(Dir, (sessionTag ?? "c") + "_" + batchIndex + ".pending.tmp");
            SaveDoc(bat.FilePath, doc);
            WELNEREXRenderClient.Log("【渲染持久化】封卷第" + batchIndex + "批 n=" + pend.Count + " →" + Path.GetFileName(bat.FilePath));
            return bat;
        }

        /// <summary>阶段置 submitted, 回填已派发 job_id(回写文件)。</summary>
        public static void MarkSubmitted(WELNEREXRenderQueueBatch b)
        {
            Update(b, doc =>
            {
                doc.stage = "submitted";
                // Only non-zero ids are copied. Only sets still "pending" move to "submitted", so
                // a set already "queued" is not moved back.
                for (int i = 0; i < doc.sets.Count && i < b.JobIds.Length; i++)
                    if (b.JobIds[i] > 0) { doc.sets[i].job_id = b.JobIds[i]; if (doc.sets[i].status == "pending") doc.sets[i].status = "submitted"; }
            });
        }

        /// <summary>单套派发入队成功即回填 job_id。</summary>
        public static void MarkSetDispatched(WELNEREXRenderQueueBatch b, int setIdx, long jobId)
        {
            // The in-memory id is set before the file update, so it stays recorded even if the
            // file cannot be read or written.
            b.JobIds[setIdx] = jobId;
            Update(b, doc =>
            {
                if (setIdx < 0 || setIdx >= doc.sets.Count) return;
                doc.sets[setIdx].status = "queued";
                if (jobId > 0) doc.sets[setIdx].job_id = jobId;
                // The batch stage becomes "queued" only when every set is queued. With 3 sets,
                // that happens on the third call, whatever the order.
                if (doc.sets.All(x => x.status == "queued")) doc.stage = "queued";
            });
        }

        /// <summary>全部套派发成功 → 删除本地封卷文件(不动服务器任何文件)。</summary>
        public static void Complete(WELNEREXRenderQueueBatch b)
        {
            try
            {
                // Deleting the record is the success marker, because ScanPending only reports
                // files that still exist.
                if (File.Exists(b.FilePath)) { File.Delete(b.FilePath); WELNEREXRenderClient.Log("【渲染持久化】第" + b.BatchIndex + "批 n=" + b.Pend.Count + " 全部派发成功 删除封卷 " + Path.GetFileName(b.FilePath)); }
            }
            catch (Exception ex) { WELNEREXRenderClient.Log("【渲染持久化】删除封卷失败:" + ex.Message); }
        }

        public static void FailLocal(WELNEREXRenderQueueBatch b, string why)
        {
            try
            {
                // The reason has two substrings replaced before it is stored. A null reason is
                // stored as "".
                Update(b, doc => { doc.stage = "failed"; doc.error = (why ?? "").Replace(Localization.Strings.DO(), Localization.Strings.bZ()).Replace(Localization.Strings.Bt(), Localization.Strings.bZ()); });
            }
            catch { }
        }

        // ---------- 扫描/清理(仅本地文件) ----------
        public static List<string> ScanPending()
        {
            var list = new List<string>();
            try
            {
                if (!Directory.Exists(Dir)) return list;
                foreach (var f in Directory.GetFiles(Dir, "*.pending.tmp"))
                    if (!f.EndsWith(".fail.tmp", StringComparison.OrdinalIgnoreCase)) list.Add(f);
            }
            catch { }
            return list;
        }

        /// <summary>扫盘并询问是否清理未完成批次;取消=保留。</summary>
        public static void ScanAndOfferClean()
        {
            // The theme-image folder under the queue directory is deleted every time, before the
            // scan, even when no records exist or the user cancels.
            DeletePendingSetDirs();
            var files = ScanPending();
            if (files.Count == 0) return;
            int n = 0;
            foreach (var f in files)
            {
                // Each set in a readable record adds to the total. A file that unseals to null or
                // fails to parse counts as one, which is why the dialog says "about".
                try { var t = WELNEREXSealed.UnsealFile(f); if (t == null) { n++; continue; } var d = JsonConvert.DeserializeObject<WELNEREXRenderQueueDoc>(t); if (d != null && d.sets != null) n += d.sets.Count; }
                catch { n++; }
            }
            var r = MessageBox.Show("发现" + files.Count + "批未完成渲染(共约" + n + "套) 点'确定'清理(只清本地待派发记录,不动服务器);点'取消'保留", "【渲染队列发现未完成批次】", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (r == DialogResult.OK) CleanPending("手动清理");
        }

        /// <summary>
        /// Deletes every pending record without asking and returns how many were deleted. A failed
        /// deletion is logged and not counted.
        /// </summary>
        public static int CleanPending(string reason)
        {
            var files = ScanPending();
            if (files.Count == 0) return 0;
            int c = 0;
            foreach (var f in files)
            {
                try { File.Delete(f); c++; WELNEREXRenderClient.Log("【渲染队列清理】" + Path.GetFileName(f) + "(" + (reason ?? "") + ")"); }
                catch (Exception ex) { WELNEREXRenderClient.Log("【渲染队列清理】删除失败 " + Path.GetFileName(f) + ":" + ex.Message); }
            }
            return c;
        }

        // ---------- 本地目录清理(只删本地文件) ----------
        private static void DeletePendingSetDirs()
        {
            try
            {
                var d = Path.Combine(Dir, "套主题图片");
                if (Directory.Exists(d)) Directory.Delete(d, true);
            }
            catch { }
        }

        // ---------- 内部落盘辅助 ----------
        private static void Update(WELNEREXRenderQueueBatch b, Action<WELNEREXRenderQueueDoc> mut)
        {
            WELNEREXRenderQueueDoc doc;
            try
            {
                var t = WELNEREXSealed.UnsealFile(b.FilePath);
                if (t == null) { WELNEREXRenderClient.Log("【渲染队列】封卷丢失或为未建卷文件"); return; }
                doc = JsonConvert.DeserializeObject<WELNEREXRenderQueueDoc>(t);
            }
            catch (Exception ex) { WELNEREXRenderClient.Log("【渲染队列】读封卷失败:" + ex.Message); return; }
            if (doc == null) return;
            mut(doc);
            try { SaveDoc(b.FilePath, doc); } catch (Exception ex) { WELNEREXRenderClient.Log("【渲染队列】写封卷失败:" + ex.Message); }
        }

        private static void SaveDoc(string path, object doc)
        {
            // The sealed text goes to a temporary file first. If the process stops before the
            // move, the old record survives, or only the temporary file remains, which ScanPending
            // ignores.
            var tmp = path + ".fail.tmp";
            File.WriteAllText(tmp, WELNEREXSealed.SealToText(JsonConvert.SerializeObject(doc, Formatting.Indented)));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>当前在线设备数(按 WELNEREXHelper 侦听状态)。</summary>
        public static int OnlineDevices() { try { return WELNEREXHelper.IsListening(Localization.Strings.lC()) ? 1 : 0; } catch { return 0; } }

        /// <summary>渲染派发窗口大小(同时在飞最大套数)。优先读取配置；不大于0时=max(1,在线)*2。</summary>
        public static int FlightWindow()
        {
            // The setting defaults to 8 when absent. Any positive value is used as is.
            int v = Annotations.SettingsReader.GetSettingInt(Localization.Strings.abK(), 8);
            if (v > 0) return v;
            // A configured value of 0 or less falls back to max(1, online) × 2. With 0 or 1 device
            // online, this always yields 2.
            return Math.Max(1, OnlineDevices()) * 2;
        }
    }
}
