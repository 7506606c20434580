/*
 * Keeps a line-based queue, stored beside the executable, of render job ids whose status is still
 * to be reported. It also holds the render client's settings and request and result types.
 * MarkPending adds one line per job id, and PendingList parses the queue into (jobId, dispatched)
 * pairs. FlushPendingReports passes each pair to WELNEREXRenderClient.ReportSynced, and ClearPending
 * removes a job's lines. Flushing removes nothing, so an id stays queued until ClearPending runs.
 * WELNEREXRenderConfig loads clamped client settings and saves them; the other classes map fields to
 * the render service's JSON names.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace 产品图片生成
{
    /// <summary>
    /// 记录渲染任务编号等缓存与报告路径。
    /// </summary>
    public static class WELNEREXRenderArchive
    {
        /// <summary>
        /// 渲染提交/轮询等接口报告与任务登记所在目录。
        /// </summary>
        public static string LogDir() { return WELNEREXPaths.LogPath("05_渲染归档"); }

        /// <summary>
        /// 遗留待上传记录文件路径。
        /// </summary>
        private static string PendingFile()
        {
            // The file sits in the application base directory rather than under LogDir, and Purge
            // does not delete it, so queued reports survive a purge.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release_code3_pending.jsonl");
        }

        /// <summary>
        /// 确保渲染报告目录存在。
        /// </summary>
        private static void EnsureLogDir()
        {
            string d = LogDir();
            if (!Directory.Exists(d)) Directory.CreateDirectory(d);
        }

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// 保存请求。
        /// </summary>
        public static void SaveRequest(long jobId, string reqJson)
        {
            // 请求不再落盘。
        }

        /// <summary>
        /// 保存命令。
        /// </summary>
        public static void SaveCommand(long jobId, WELNEREXRenderPollResult poll)
        {
            // 回包不再落盘。
        }

        /// <summary>
        /// 追加索引。
        /// </summary>
        public static void AddIndex(long jobId, string layout, int tpl, int dispatched,
                                    string result, long costMs, string note)
        {
        }

        /// <summary>
        /// 标记待处理。
        /// </summary>
        public static void MarkPending(long jobId, int dispatched)
        {
            // Non-positive ids are ignored, in line with PendingList, which drops them on read.
            if (jobId <= 0) return;
            try
            {
                // 同一任务编号只落一条。
                if (HasPending(jobId)) return;
                // Each line holds the id, the dispatched count and the local time, separated by
                // tabs. The numbers are formatted with the invariant culture so PendingList can
                // parse them back; the time field is never read back.
                WELNEREXSealed.AppendSealedLine(PendingFile(),
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0}\t{1}\t{2}", jobId, dispatched, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            }
            catch { }
        }

        /// <summary>
        /// 是否有待处理。
        /// </summary>
        public static bool HasPending(long jobId)
        {
            // Reads and parses the whole queue on every call, so the cost grows with the number of
            // pending lines.
            foreach (var p in PendingList())
                if (p.Key == jobId) return true;
            return false;
        }

        /// <summary>
        /// 清除待处理。
        /// </summary>
        public static void ClearPending(long jobId)
        {
            try
            {
                string f = PendingFile();
                if (!File.Exists(f)) return;
                // Rebuilds the queue from every line whose first field is not this id, dropping
                // blank lines. Example: with lines for 7 and 9, clearing 7 leaves only the 9 line.
                var keep = new System.Collections.Generic.List<string>();
                foreach (string ln in WELNEREXSealed.ReadSealedLines(f))
                {
                    if (ln.Trim().Length == 0) continue;
                    string[] pt = ln.Split('\t');
                    if (pt.Length > 0 && pt[0] == jobId.ToString(System.Globalization.CultureInfo.InvariantCulture)) continue;
                    keep.Add(ln);
                }
                // When nothing remains, the file is deleted rather than left empty, so later reads
                // return early on File.Exists.
                if (keep.Count == 0) { try { File.Delete(f); } catch { } return; }
                // The old file is removed before the kept lines are re-appended one by one through
                // WELNEREXSealed, which gives them the same per-line format as MarkPending's.
                try { File.Delete(f); } catch { }
                foreach (string ln in keep) WELNEREXSealed.AppendSealedLine(f, ln);
            }
            catch { }
        }

        /// <summary>
        /// 取出待处理。
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long,int>> PendingList()
        {
            var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long,int>>();
            try
            {
                string f = PendingFile();
                if (!File.Exists(f)) return list;
                foreach (string line in WELNEREXSealed.ReadSealedLines(f))
                {
                    string t = line.Trim();
                    if (t.Length == 0) continue;
                    string[] p = t.Split('\t');
                    long id;
                    // Lines whose first field is not a number, or is not positive, are skipped.
                    if (!long.TryParse(p[0], out id) || id <= 0) continue;
                    // A missing or non-positive dispatched count becomes 1. Example: 42, tab, 0,
                    // tab and a time yields (42, 1), and a bare 42 also yields (42, 1).
                    int de; if (p.Length < 2 || !int.TryParse(p[1], out de) || de <= 0) de = 1;
                    list.Add(new System.Collections.Generic.KeyValuePair<long,int>(id, de));
                }
            }
            catch { }
            // A read failure returns the pairs parsed before it, which may be none.
            return list;
        }

        /// <summary>
        /// 同步待上报状态码。
        /// </summary>
        public static void FlushPendingReports()
        {
            // Pairs go to ReportSynced in file order, one call per line.
            var list = PendingList();
            if (list.Count == 0) return;
            foreach (var kv in list)
                WELNEREXRenderClient.ReportSynced(kv.Key, kv.Value);
        }

        /// <summary>
        /// 清空日志目录。
        /// </summary>
        public static void Purge()
        {
            try
            {
                string dir = LogDir();
                if (Directory.Exists(dir))
                {
                    // Only files directly inside the log directory are deleted; the non-recursive
                    // Directory.Delete then fails quietly if subdirectories remain.
                    foreach (var f in new DirectoryInfo(dir).GetFiles())
                    {
                        try { f.Delete(); } catch { }
                    }
                    try { Directory.Delete(dir, false); } catch { }
                }
                // 兼容记录：渲染请求 / 渲染回包记录 / 跨会话交流。
                foreach (string n in new string[] { "03_渲染请求记录", "04_渲染回包记录" })
                {
                    try
                    {
                        // Older log files with these names are removed one by one through
                        // WELNEREXPaths.LogPath. Each is in its own try, so one failure does not stop
                        // the rest.
                        string fp = WELNEREXPaths.LogPath(n);
                        if (File.Exists(fp)) File.Delete(fp);
                    }
                    catch { }
                }
                try
                {
                    // Removes the cross-session note files too: one in the base directory and one
                    // under the log path.
                    string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "67话跨会话交流.md");
                    if (File.Exists(root)) File.Delete(root);
                    string crossLog = WELNEREXPaths.LogPath("49跨会话交流记录");
                    if (File.Exists(crossLog)) File.Delete(crossLog);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// 写入文件。
        /// </summary>
        private static void WriteAtomic(string path, string json)
        {
            try
            {
                EnsureLogDir();
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json, Utf8NoBom);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    File.WriteAllText(path, json, Utf8NoBom);
                }
                catch { }
            }
        }

        /// <summary>
        /// 清洗文件名。
        /// </summary>
        private static string SafeFile(string cpdm)
        {
            if (string.IsNullOrEmpty(cpdm)) return "";
            string s = cpdm.Replace(':', '_').Replace('\\', '_').Replace('/', '_');
            if (s.Length > 200) return s.Substring(0, 200);
            return s;
        }
    }

    /// <summary>
    /// 渲染客户端配置。
    /// </summary>
    public class WELNEREXRenderConfig
    {
        public int online { get; set; }
        public string client_id { get; set; }
        public int poll_timeout_sec { get; set; }
        public int poll_interval_ms { get; set; }
        /// <summary>
        /// The constructor does not set silent, so it defaults to 0.
        /// </summary>
        public int silent { get; set; }
        public int upload_batch { get; set; }

        /// <summary>
        /// 创建渲染客户端配置默认值。
        /// </summary>
        public WELNEREXRenderConfig()
        {
            // These defaults apply when no config file exists or it cannot be read: offline, empty
            // client id, 120 s poll timeout, 2000 ms poll interval and a batch of 10.
            online = 0;
            client_id = "";
            poll_timeout_sec = 120;
            poll_interval_ms = 2000;
            upload_batch = 10;
        }

        /// <summary>
        /// 读取配置路径。
        /// </summary>
        public static string PathOf(string exeDir)
        {
            // An empty exeDir falls back to WELNEREXLocal.AppDir; the file name itself is fixed.
            return Path.Combine(string.IsNullOrEmpty(exeDir) ? WELNEREXLocal.AppDir : exeDir, "07_渲染端配置.json");
        }

        /// <summary>
        /// 读取渲染客户端配置。
        /// </summary>
        public static WELNEREXRenderConfig Load(string exeDir)
        {
            var c = new WELNEREXRenderConfig();
            try
            {
                string p = PathOf(exeDir);
                // A missing file, a null parse result or any exception returns the constructor
                // defaults.
                if (!File.Exists(p)) return c;
                WELNEREXRenderConfig o = JsonConvert.DeserializeObject<WELNEREXRenderConfig>(File.ReadAllText(p, System.Text.Encoding.UTF8));
                if (o == null) return c;
                // Non-positive timings and batch sizes are reset to the defaults, and the batch is
                // capped at 20. For example, upload_batch 0 becomes 10 and 35 becomes 20. online
                // and silent pass through unchanged.
                if (o.poll_timeout_sec <= 0) o.poll_timeout_sec = 120;
                if (o.poll_interval_ms <= 0) o.poll_interval_ms = 2000;
                if (o.upload_batch <= 0) o.upload_batch = 10;
                if (o.upload_batch > 20) o.upload_batch = 20;  // 批量上限
                if (o.client_id == null) o.client_id = "";
                return o;
            }
            catch { return c; }
        }

        /// <summary>
        /// 保存渲染配置。
        /// </summary>
        public void Save(string exeDir)
        {
            // Unlike Load, Save does not catch errors, so an IO failure reaches the caller. The
            // output is indented UTF-8 without a byte-order mark.
            string p = PathOf(exeDir);
            string d = Path.GetDirectoryName(p);
            if (!Directory.Exists(d)) Directory.CreateDirectory(d);
            File.WriteAllText(p, JsonConvert.SerializeObject(this, Formatting.Indented), new System.Text.UTF8Encoding(false));
        }
    }

    /// <summary>
    /// 渲染请求依赖的本地根目录。
    /// </summary>
    public class WELNEREXRenderRoots
    {
        // 模板根目录。
        public string Template = "";
        // 图片库根目录。
        public string Source = "";
        // 渲染产出根目录。
        public string Output = "";
    }

    /// <summary>
    /// 渲染请求的归档分类字段。
    /// </summary>
    public class WELNEREXRenderOrg
    {
        [JsonProperty("date")] public string Date = "";
        [JsonProperty("cplb")] public string Category = "";  // cplb
        [JsonProperty("cpmc")] public string Product = "";   // cpmc
        [JsonProperty("bx")] public string Packaging = "";    // bx
        [JsonProperty("series")] public string Series = "";  // series
        [JsonProperty("tah")] public string Tah = "";          // tah
    }

    /// <summary>
    /// 渲染请求中的单个模板项。
    /// </summary>
    public class WELNEREXRenderTpl
    {
        [JsonProperty("name")] public string Name = "";
        [JsonProperty("layers")] public System.Collections.Generic.List<string> Layers = new System.Collections.Generic.List<string>();
        [JsonProperty("images")] public System.Collections.Generic.List<string> Images = new System.Collections.Generic.List<string>();
        // 自定义导出文件名。
        [JsonProperty("save_name", NullValueHandling = NullValueHandling.Ignore)]
        public string SaveName = "";
        // 自定义保存子目录。
        [JsonProperty("save_dir", NullValueHandling = NullValueHandling.Ignore)]
        public string SaveDir = "";
    }

    /// <summary>
    /// 页面文本替换映射。
    /// </summary>
    public class WELNEREXRenderText
    {
        [JsonProperty("layers")] public System.Collections.Generic.List<string> Layers = new System.Collections.Generic.List<string>();
        [JsonProperty("values")] public System.Collections.Generic.List<string> Values = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// 渲染提交请求。
    /// </summary>
    public class WELNEREXRenderReq
    {
        /// <summary>
        /// 固定渲染产出目录。
        /// </summary>
        [JsonProperty("scg")] public string OutputRoot { get { return Roots.Output; } set { Roots.Output = value; } }
        /// <summary>
        /// 模板清单目录。
        /// </summary>
        [JsonProperty("mbg")] public string TemplateRoot { get { return Roots.Template; } set { Roots.Template = value; } }
        /// <summary>
        /// 图片库根目录。
        /// </summary>
        [JsonProperty("ytg")] public string SourceRoot { get { return Roots.Source; } set { Roots.Source = value; } }
        /// <summary>
        /// 序列化为渲染请求 JSON 字符串。
        /// </summary>
        public string ToJson() { return JsonConvert.SerializeObject(this); }
        /// <summary>
        /// 渲染端请求 id。
        /// </summary>
        [JsonProperty("uid")] public long Uid;
        /// <summary>
        /// 客户端身份。
        /// </summary>
        [JsonProperty("client_id")] public string ClientId = "";
        /// <summary>
        /// 渲染场景。
        /// </summary>
        [JsonProperty("layout")] public string Layout = "";
        /// <summary>
        /// 工作流名称。
        /// </summary>
        [JsonProperty("scene")] public string Scene = "";
        /// <summary>
        /// SKU 名称。
        /// </summary>
        [JsonProperty("title")] public string Title = "";
        /// <summary>
        /// 幂等键。
        /// </summary>
        [JsonProperty("idem_key")] public string IdemKey = "";
        /// <summary>
        /// 产品名称。
        /// </summary>
        [JsonProperty("cpmc")] public string Cpmc = "";
        /// <summary>
        /// SKU 款号。
        /// </summary>
        [JsonProperty("cpdm")] public string Cpdm = "";
        /// <summary>
        /// Roots stays out of the JSON; its three paths are written flat as scg, mbg and ytg
        /// through the properties above. Those properties dereference Roots, so it must not be set
        /// to null.
        /// </summary>
        [JsonIgnore]
        public WELNEREXRenderRoots Roots = new WELNEREXRenderRoots();
        [JsonProperty("org")] public WELNEREXRenderOrg Org = new WELNEREXRenderOrg();
        [JsonProperty("templates")] public System.Collections.Generic.List<WELNEREXRenderTpl> Templates = new System.Collections.Generic.List<WELNEREXRenderTpl>();
        [JsonProperty("text")] public System.Collections.Generic.List<TxtRepLay> Text = new System.Collections.Generic.List<TxtRepLay>();
        [JsonProperty("save_format")] public int SaveFormat;
        // 仅客户端使用的任务编号，不参与序列化。
        [JsonIgnore] public long __jobId;
    }

    /// <summary>
    /// 渲染提交接口返回结果。
    /// </summary>
    public class WELNEREXRenderSubmitResult
    {
        /// <summary>
        /// These fields have no JsonProperty names, so Newtonsoft maps them by their own names,
        /// matching without regard to case when reading.
        /// </summary>
        public long JobId;
        public string PlanHash = "";
        public string State = "";
        public bool Duplicated;
    }

    /// <summary>
    /// 渲染批次中的单项结果。
    /// </summary>
    public class WELNEREXRenderBatchResult
    {
        public int Index;
        public bool Ok;
        public long JobId;
        public bool Duplicated;
        public string State = "";
        public string Error = "";
    }

    /// <summary>
    /// 一次渲染轮询的结果。
    /// </summary>
    public class WELNEREXRenderPollResult
    {
        public long JobId;
        public string State = "";
        public Newtonsoft.Json.Linq.JObject Echo;
        public Newtonsoft.Json.Linq.JArray Instructions;
        public System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
        public string ErrCode = "";
        public string ErrMsg = "";

        // 状态比较不区分大小写。
        public bool IsReady { get { return string.Equals(State, "ready", StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// ready, failed and unready count as final in any letter case; a null State, or any other
        /// value such as running, does not. Example: READY makes both IsReady and IsFinal true.
        /// </summary>
        public bool IsFinal
        {
            get
            {
                string s = (State ?? "").ToLowerInvariant();
                return s == "ready" || s == "failed" || s == "unready";
            }
        }
    }

    /// <summary>
    /// 渲染请求中的模板清单项。
    /// </summary>
    public class WELNEREXRenderItem
    {
        /// <summary>
        /// Absent fields keep their initial values: 0 for the numbers and an empty string for the
        /// text fields.
        /// </summary>
        [JsonProperty("seq")] public int Seq;
        [JsonProperty("target_name")] public string TargetName = "";
        [JsonProperty("status")] public int Status;
        [JsonProperty("cost_ms")] public int CostMs;
        [JsonProperty("err_code")] public string ErrCode = "";
        [JsonProperty("err_msg")] public string ErrMsg = "";
    }
}
