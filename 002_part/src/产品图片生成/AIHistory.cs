/*
 * Keeps a per-day JSON ledger of AI calls and lets the rest of the program start, update, query
 * and remove its rows. AIHistoryRow is one row and converts itself to and from a JSON object.
 * AIHistory stores each local day's rows as a JSON array in its own file under Root. BeginTask
 * appends a waiting row and hands back its DraftId. Every later update (job id, points, balance,
 * save mode, finish, rename, category, delete) finds that row by id across all day files, edits it
 * and rewrites the whole file under one shared lock. All and Search read every day file back
 * newest first, and the class ends with standalone helpers for sizes, free space, file names,
 * image type, hashing and download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace 产品图片生成
{
    /// <summary>
    /// AI 操作历史 行数据模型(v12.x)。一行 = 一次 AI 调用任务(从开始到完成/失败)。
    /// </summary>
    public class AIHistoryRow
    {
        // === 任务标识 ===
        public string CreatedAt = ""; // 开始时间 yyyy-MM-dd HH:mm:ss.fff
        public string FinishedAt = ""; // 完成/失败时间(空 = 还在跑)
        public string PatternNo = ""; // 款号(如有)
        public string Project = ""; // AI 分类
        public string Func = ""; // AI 功能名(AI.Yolo / AI.OriginalRatio ...)
        /// <summary>
        /// StatusText and Search read these codes, and FromJson falls back to 4 when the key is
        /// absent.
        /// </summary>
        public int Status; // 4=完成 5=失败 7=取消 1=等待 2=上传生图中
        public string ErrCode = ""; // 服务端错误码(失败/取消时)
        public string ErrMsg = ""; // 失败原因
        public double PointsFrom; // 开始前余额
        public double PointsTo; // 完成/失败后余额
        /// <summary>
        /// ToJson stores this rounded to one decimal, so 1.26 is read back as 1.3.
        /// </summary>
        public double Points; // 本任务扣分
        /// <summary>
        /// Filled by AttachJobId. Search matches keywords against its decimal text, so a row
        /// without a job id matches the keyword "0".
        /// </summary>
        public long JobId; // 服务端 jobId(0 = 没拿到)
        public long Uid;
        /// <summary>
        /// Set by SetSaveMode, with null stored as empty.
        /// </summary>
        public string SaveMode = "";
        public string Title = ""; // 自定义名字(默认取查询名或款号)
        /// <summary>
        /// Set trimmed by SetCategory; Search filters on exact equality with it.
        /// </summary>
        public string Category = "";
        /// <summary>
        /// Written trimmed by SetCategory; nothing here splits it, and Search does not look at it.
        /// </summary>
        public string Tags = ""; // 分号分隔
        /// <summary>
        /// BeginTask assigns one more than the largest id found in any day file, and every edit
        /// method finds its row by this value.
        /// </summary>
        public long DraftId; // 台账行 id, 0 = 没有

        /// <summary>
        /// Maps the numeric Status to its display label; 3, 6 and any other unlisted code show "·".
        /// </summary>
        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case 1: return "等待";
                    case 2: return "上传生图";
                    case 4: return "完成";
                    case 5: return "失败";
                    case 7: return "取消";
                    default: return "·";
                }
            }
        }

        /// <summary>
        /// Project is compared lower-cased against four names. Only when none matches does a
        /// case-sensitive Func prefix check decide, so a Project such as yolo_pod_x with Func
        /// AI.Yolo.x falls through both checks to "·".
        /// </summary>
        public string ProjectText
        {
            get
            {
                switch ((Project ?? "").ToLower())
                {
                    case "original":       return "原";
                    case "youtu_image":    return "洋";
                    case "youtu_text":     return "洋";
                    case "other":          return "多";
                    default:
                        if ((Func ?? "").StartsWith("AI.Check")) return "尺";
                        if ((Func ?? "").StartsWith("AI.Vec")) return "量";
                        return "·";
                }
            }
        }

        /// <summary>
        /// Also writes the derived project_text and status_text labels, which FromJson never reads
        /// back; the properties recompute them from project, func and status.
        /// </summary>
        public JObject ToJson()
        {
            return new JObject
            {
                ["created_at"]   = CreatedAt ?? "",
                ["finished_at"]  = FinishedAt ?? "",
                ["pattern_no"]   = PatternNo ?? "",
                ["project_text"] = ProjectText,
                ["project"]      = Project ?? "",
                ["func"]         = Func ?? "",
                ["status_text"]  = StatusText,
                ["status"]       = Status,
                ["points_from"]  = PointsFrom,
                ["points_to"]    = PointsTo,
                ["points"]       = Math.Round(Points, 1),
                ["job_id"]       = JobId,
                ["uid"]          = Uid,
                ["err_code"]     = ErrCode ?? "",
                ["err_msg"]      = ErrMsg ?? "",
                ["save_mode"]    = SaveMode ?? "",
                ["title"]        = Title ?? "",
                ["category"]     = Category ?? "",
                ["tags"]         = Tags ?? "",
                ["draft_id"]     = DraftId,
            };
        }

        /// <summary>
        /// Missing string keys become empty and missing numbers 0, except status, which becomes 4.
        /// A value that can't be cast to its field type throws, and LoadLedger then returns null
        /// for that whole day file.
        /// </summary>
        public static AIHistoryRow FromJson(JObject o)
        {
            if (o == null) return null;
            var r = new AIHistoryRow
            {
                CreatedAt   = (string)o["created_at"] ?? "",
                FinishedAt  = (string)o["finished_at"] ?? "",
                PatternNo   = (string)o["pattern_no"] ?? "",
                Project     = (string)o["project"] ?? "",
                Func        = (string)o["func"] ?? "",
                Status      = o["status"] != null ? (int)o["status"] : 4,
                PointsFrom  = o["points_from"] != null ? (double)o["points_from"] : 0,
                PointsTo    = o["points_to"] != null ? (double)o["points_to"] : 0,
                Points      = o["points"] != null ? (double)o["points"] : 0,
                JobId       = o["job_id"] != null ? (long)o["job_id"] : 0,
                Uid         = o["uid"] != null ? (long)o["uid"] : 0,
                ErrCode     = (string)o["err_code"] ?? "",
                ErrMsg      = (string)o["err_msg"] ?? "",
                SaveMode    = (string)o["save_mode"] ?? "",
                Title       = (string)o["title"] ?? "",
                Category    = (string)o["category"] ?? "",
                Tags        = (string)o["tags"] ?? "",
                DraftId     = o["draft_id"] != null ? (long)o["draft_id"] : 0,
            };
            // CreatedAt is the sort key used by All and is always set by BeginTask, so an object
            // without it yields null, which LoadLedger skips.
            if (string.IsNullOrEmpty(r.CreatedAt)) return null;
            return r;
        }
    }

    /// <summary>
    /// AI 操作历史 台账管理器(静态, 锁保护)。存储:
    ///   {ExeDir}/ai_history/台账/{yyyy-MM-dd}.json   ← 每天一份台账
    ///
    /// 写入时机:
    ///   • 任务开始 → AIHistory.BeginTask() 写一行 status=1 等待
    ///   • 任务完成 → AIHistory.FinishOk() 改 status=4, 写 points
    ///   • 任务失败 → AIHistory.FinishFail() 改 status=5, 写 err_code / err_msg
    ///
    /// 读取时机:
    ///   • 任何线程(锁保护)
    ///   • 历史面板调这里的 All()
    /// </summary>
    public static class AIHistory
    {
        /// <summary>
        /// Root joins this name to the program's base directory or to the per-user fallback folder.
        /// </summary>
        public const string RootName = "ai_history";
        /// <summary>
        /// Subfolder of Root that holds one JSON file per local day.
        /// </summary>
        public const string LedgerDir = "台账";

        // 写入路径缓存:先尝试 ExeDir, 失败是只读盘符时降级到 %LocalAppData%
        private static string _rootResolved;

        /// <summary>
        /// Resolved once and cached in _rootResolved. It is the program-directory folder if that
        /// exists or can be created, otherwise the per-user local application data path. The
        /// fallback is cached without being created here; EnsureLedgerDir creates the ledger folder
        /// under it on the first write.
        /// </summary>
        public static string Root
        {
            get
            {
                if (!string.IsNullOrEmpty(_rootResolved)) return _rootResolved;
                // BaseDirectory is used first, and Application.StartupPath only when it is null.
                string exedir = AppDomain.CurrentDomain.BaseDirectory ?? Application.StartupPath;
                string primary = Path.Combine(exedir, RootName);
                if (TryEnsure(primary)) { _rootResolved = primary; return _rootResolved; }
                _rootResolved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "产品图片生成", RootName);
                return _rootResolved;
            }
        }

        /// <summary>
        /// Returns true when the folder already exists or was just created, and false on any
        /// exception, which sends Root to the fallback.
        /// </summary>
        private static bool TryEnsure(string p)
        {
            try { if (Directory.Exists(p)) return true; Directory.CreateDirectory(p); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Held around every ledger load and save. BeginTask calls All while holding it, which
        /// works because a C# lock can be re-entered by the thread that owns it.
        /// </summary>
        private static readonly object _syncLedger = new object();

        // ===================== 路径工具 =====================
        private static string LedgerPath { get { return Path.Combine(Root, AIHistory.LedgerDir); } }
        /// <summary>
        /// Day files are named by the local date in yyyy-MM-dd form; All and FindRowByDraftId parse
        /// that name back to learn the day.
        /// </summary>
        private static string LedgerFile(DateTime d) { return Path.Combine(LedgerPath, d.ToString("yyyy-MM-dd") + ".json"); }
        /// <summary>
        /// Called before each write, so a folder that was removed or never made is recreated.
        /// </summary>
        private static void EnsureLedgerDir() { if (!Directory.Exists(LedgerPath)) Directory.CreateDirectory(LedgerPath); }

        /// <summary>
        /// Returns an empty list when the file is missing. On a read or parse error it logs and
        /// returns null, so that no caller saves a partial list over the file.
        /// </summary>
        private static List<AIHistoryRow> LoadLedger(DateTime d)
        {
            var list = new List<AIHistoryRow>();
            try
            {
                string p = LedgerFile(d);
                if (!File.Exists(p)) return list;
                string raw = File.ReadAllText(p, new System.Text.UTF8Encoding(false));
                var arr = JArray.Parse(raw);
                // Non-object array entries are skipped and FromJson drops objects without
                // created_at, so such entries don't cost the rest of the day's rows.
                foreach (JObject o in arr.OfType<JObject>())
                {
                    var r = AIHistoryRow.FromJson(o);
                    if (r != null) list.Add(r);
                }
            }
            catch (Exception ex) { try { AppGuard.Log("AIHistory.LoadLedger", ex); } catch { } return null; }
            return list;
        }

        /// <summary>
        /// Rewrites the whole day file from the in-memory list and, after logging, returns false on
        /// any failure. The text goes to a uniquely named temp file first, so a write that fails
        /// leaves the existing day file as it was. Only then is the old file removed and the temp
        /// file renamed into place.
        /// </summary>
        private static bool SaveLedger(DateTime d, List<AIHistoryRow> list)
        {
            try
            {
                EnsureLedgerDir();
                string p = LedgerFile(d);
                var arr = new JArray();
                foreach (var r in list) arr.Add(r.ToJson());
                string text = arr.ToString(Newtonsoft.Json.Formatting.Indented);
                string tmp = p + ".tmp." + Guid.NewGuid().ToString("N");
                File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
                // File.Move throws when the target exists, so the old file is deleted first.
                if (File.Exists(p)) File.Delete(p);
                File.Move(tmp, p);
                return true;
            }
            catch (Exception ex) { try { AppGuard.Log("AIHistory.SaveLedger", ex); } catch { } return false; }
        }

        // 找编辑行(根据 draftId 定位台账), 返回所在台账日期和整份台账; 找不到返回 null
        private static KeyValuePair<DateTime, List<AIHistoryRow>>? FindRowByDraftId(long draftId)
        {
            try
            {
                if (!Directory.Exists(LedgerPath)) return null;
                // Scans the day files in turn and returns the first one whose rows include the id,
                // together with that file's full list so the caller can edit and save it.
                // Unreadable files and files not named as a date are skipped.
                foreach (string f in Directory.GetFiles(LedgerPath, "*.json"))
                {
                    DateTime d;
                    if (!DateTime.TryParse(Path.GetFileNameWithoutExtension(f), out d)) continue;
                    var rows = LoadLedger(d);
                    if (rows == null) continue;
                    for (int i = 0; i < rows.Count; i++)
                        if (rows[i].DraftId == draftId)
                            return new KeyValuePair<DateTime, List<AIHistoryRow>>(d, rows);
                }
            }
            catch (Exception ex) { try { AppGuard.Log("AIHistory.FindRowByDraftId", ex); } catch { } }
            return null;
        }

        /// <summary>
        /// Shared by all single-row updates. Ids of 0 or below are ignored, since BeginTask leaves
        /// draftId at 0 when it couldn't write. Under the lock it loads the day file holding the
        /// id, applies the edit to the first row with that id and rewrites that file. An id found
        /// nowhere changes nothing, and edit is not called.
        /// </summary>
        private static void EditRow(long draftId, Action<AIHistoryRow> edit)
        {
            if (draftId <= 0) return;
            lock (_syncLedger)
            {
                var found = FindRowByDraftId(draftId);
                if (!found.HasValue) return;
                DateTime d = found.Value.Key;
                var list = found.Value.Value;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].DraftId == draftId) { edit(list[i]); break; }
                }
                // The whole day list is written back, including the rows that weren't edited.
                SaveLedger(d, list);
            }
        }

        // ===================== 写操作 =====================

        /// <summary>
        /// 登记一次 AI 调用任务开始。立刻写台账, 不等服务器返回结果(所以失败/无网
        /// 也会留下记录)。通过 draftId 返回本地行 id, 任务完成/失败时按它定位改这一行;
        /// 返回值为空串。
        /// </summary>
        public static string BeginTask(long uid, string func, string brief,
            byte[] imgBytes, string patternNo, string queryName, out long draftId)
        {
            // Stays 0 on every failure path, so later calls made with it are ignored by EditRow.
            draftId = 0;
            try
            {
                lock (_syncLedger)
                {
                    EnsureLedgerDir();
                    DateTime now = DateTime.Now;
                    var list = LoadLedger(now);
                    // An unreadable day file is left alone rather than overwritten with just the
                    // new row.
                    if (list == null) return "";
                    // Ids run on across every day file, since the edits look a row up in any day:
                    // ids 1, 2, 5 give 6; no readable row at all starts at 1.
                    long rowId = All().Select(r => r.DraftId).DefaultIfEmpty(0).Max() + 1;

                    // Title falls back to patternNo only when queryName is null; an empty
                    // queryName stays empty. Project comes from AIHistory.ProjectOf, not
                    // AIName.ProjectOf.
                    var row = new AIHistoryRow
                    {
                        DraftId = rowId,
                        Uid = uid,
                        Func = func ?? "",
                        Project = ProjectOf(func),
                        PatternNo = patternNo ?? "",
                        Title = queryName ?? patternNo ?? "",
                        Status = 1,
                        CreatedAt = now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    };
                    list.Add(row);
                    // draftId is handed out only after the file was saved, so a caller never gets
                    // an id with no row behind it.
                    if (SaveLedger(now, list)) draftId = rowId;
                    return "";
                }
            }
            catch (Exception ex) { try { AppGuard.Log("AIHistory.BeginTask", ex); } catch { } return ""; }
        }

        /// <summary>
        /// Turns a function name into the Project stored on new rows. AI.Yolo plus any suffix
        /// becomes yolo_pod with the suffix's dots changed to underscores; for example AI.Yolo.v8
        /// becomes yolo_pod_v8, because Substring(7) skips exactly "AI.Yolo". Two names map to
        /// fixed words, any other name is kept as it is, and null or empty gives empty.
        /// </summary>
        public static string ProjectOf(string func)
        {
            if (string.IsNullOrEmpty(func)) return "";
            if (func.StartsWith("AI.Yolo")) return "yolo_pod" + func.Substring(7).Replace('.', '_');
            if (func == "AI.OriginalRatio") return "original";
            if (func == "AI.Infographic") return "infographic";
            return func;
        }

        /// <summary>
        /// 给指定台账行附上服务端 jobId。
        /// </summary>
        public static void AttachJobId(long draftId, long jobId)
        {
            EditRow(draftId, delegate(AIHistoryRow r) { r.JobId = jobId; });
        }

        /// <summary>
        /// 写本次任务扣分(points &lt;= 0 时不写)。
        /// SetBalance(draftId, from, to) 让行同时带上 from/to 两列。
        /// </summary>
        public static void SetPoints(long draftId, double points)
        {
            if (draftId <= 0 || points <= 0) return;
            EditRow(draftId, delegate(AIHistoryRow r) { r.Points = points; });
        }

        /// <summary>
        /// Stores the balance before and after the task; any values are accepted, including
        /// negative ones.
        /// </summary>
        public static void SetBalance(long draftId, double from, double to)
        {
            if (draftId <= 0) return;
            EditRow(draftId, delegate(AIHistoryRow r) { r.PointsFrom = from; r.PointsTo = to; });
        }

        /// <summary>
        /// 任务成功完成。写最终状态、扣分(points &gt; 0 时)和完成时间。
        /// </summary>
        public static void FinishOk(long draftId, string resultText, double points)
        {
            // Points is overwritten only when positive, so a finish call with 0 keeps the amount
            // SetPoints already wrote; ErrCode and ErrMsg are left as they were.
            EditRow(draftId, delegate(AIHistoryRow r)
            {
                r.Status = 4;
                if (points > 0) r.Points = points;
                r.FinishedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            });
        }

        /// <summary>
        /// Applies the same status, points and finish-time changes to the row as FinishOk.
        /// </summary>
        public static void FinishOkImage(long draftId, byte[] resultImg, string resultText, double points)
        {
            EditRow(draftId, delegate(AIHistoryRow r)
            {
                r.Status = 4;
                if (points > 0) r.Points = points;
                r.FinishedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            });
        }

        public static void SetSaveMode(long draftId, string saveMode)
        {
            EditRow(draftId, delegate(AIHistoryRow r) { r.SaveMode = saveMode ?? ""; });
        }

        /// <summary>
        /// 任务失败。err_code = 服务端错误码(空=没拿到), err_msg = 用户能看的中文原因。
        /// status=7 取消 / 5 失败(status &lt;= 0 时记为 5)。
        /// </summary>
        public static void FinishFail(long draftId, int status, string errCode, string errMsg)
        {
            EditRow(draftId, delegate(AIHistoryRow r)
            {
                // 0 or a negative value becomes 5. Any other code, such as 7, is stored as given,
                // even one StatusText doesn't name. Points is left untouched.
                r.Status = status <= 0 ? 5 : status;
                r.ErrCode = errCode ?? "";
                r.ErrMsg = errMsg ?? "";
                r.FinishedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            });
        }

        // ===================== 读操作 =====================

        public static List<AIHistoryRow> All()
        {
            // Gathers the rows of every day file under the lock, and unreadable files add nothing.
            // An exception stops the scan, but the rows gathered so far are still sorted and
            // returned.
            var results = new List<AIHistoryRow>();
            try
            {
                lock (_syncLedger)
                {
                    if (!Directory.Exists(LedgerPath)) return results;
                    foreach (string f in Directory.GetFiles(LedgerPath, "*.json"))
                    {
                        DateTime d;
                        if (!DateTime.TryParse(Path.GetFileNameWithoutExtension(f), out d)) continue;
                        results.AddRange(LoadLedger(d) ?? new List<AIHistoryRow>());
                    }
                }
            }
            catch (Exception ex) { try { AppGuard.Log("AIHistory.All", ex); } catch { } }
            // Comparing b with a ordinally gives newest first. This matches time order because
            // CreatedAt has the fixed-width, zero-padded yyyy-MM-dd HH:mm:ss.fff layout.
            results.Sort(delegate (AIHistoryRow a, AIHistoryRow b)
            {
                return string.Compare(b.CreatedAt, a.CreatedAt, StringComparison.Ordinal);
            });
            return results;
        }

        /// <summary>
        /// Filters All's newest-first list in one pass. An empty filter or 全部 for project, status
        /// or category turns that filter off, and project and category must match exactly.
        /// </summary>
        public static List<AIHistoryRow> Search(string keyword, string project, string status, string category)
        {
            var all = All();
            var keys = new List<string>();
            // Keywords are split on spaces only and lower-cased, and every one of them must occur
            // somewhere in the row's text.
            if (!string.IsNullOrWhiteSpace(keyword))
                foreach (var kw in keyword.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    keys.Add(kw.ToLowerInvariant());

            var rs = new List<AIHistoryRow>();
            foreach (var r in all)
            {
                if (!string.IsNullOrEmpty(project) && project != "全部" && r.Project != project) continue;
                // 失败 keeps status 5, 完成 keeps 4 and 等待 keeps 1 or 2; any other status text, such
                // as 取消, filters nothing.
                if (!string.IsNullOrEmpty(status) && status != "全部"
                    && ((status == "失败" && r.Status != 5)
                    || (status == "完成" && r.Status != 4)
                    || (status == "等待" && r.Status != 1 && r.Status != 2))) continue;
                if (!string.IsNullOrEmpty(category) && category != "全部" && r.Category != category) continue;

                if (keys.Count > 0)
                {
                    // For example, the keyword "ab 42" keeps a row titled "AB test" with JobId
                    // 4242, because both "ab" and "42" appear in the joined text. Tags, category
                    // and func are not searched.
                    string blob = (r.PatternNo + "|" + r.ErrMsg + "|" + r.Title + "|" + r.JobId.ToString()).ToLowerInvariant();
                    bool all_hit = true;
                    foreach (var k in keys) if (blob.IndexOf(k) < 0) { all_hit = false; break; }
                    if (!all_hit) continue;
                }
                rs.Add(r);
            }
            return rs;
        }

        /// <summary>
        /// ok is set only inside the edit, so false means the id was 0 or below or was found in no
        /// readable day file. The new title is trimmed, and null becomes empty.
        /// </summary>
        public static bool Rename(long id, string newTitle)
        {
            bool ok = false;
            EditRow(id, delegate(AIHistoryRow r)
            {
                r.Title = (newTitle ?? "").Trim();
                ok = true;
            });
            return ok;
        }

        /// <summary>
        /// Each id is edited separately, so a day file can be rewritten once per id. Null category
        /// or tags leaves that field unchanged, while an empty string clears it. The result counts
        /// ids whose row was found, so a repeated id counts again.
        /// </summary>
        public static int SetCategory(IEnumerable<long> ids, string category, string tags)
        {
            int n = 0;
            foreach (var id in ids)
            {
                bool did = false;
                EditRow(id, delegate(AIHistoryRow r)
                {
                    if (category != null) r.Category = category.Trim();
                    if (tags != null) r.Tags = tags.Trim();
                    did = true;
                });
                if (did) n++;
            }
            return n;
        }

        /// <summary>
        /// Takes the lock once for the whole batch, so no other ledger write can interleave. Each
        /// id is looked up across the day files, every row with it is removed from that file, and
        /// the file is rewritten. done counts the ids that removed something, and the method
        /// returns true.
        /// </summary>
        public static bool DeleteToRecycleBin(IEnumerable<long> ids, out int done)
        {
            done = 0;
            lock (_syncLedger)
            {
                foreach (var id in ids)
                {
                    // 找到包含该 id 的台账日期
                    var found = FindRowByDraftId(id);
                    if (!found.HasValue) continue;
                    DateTime d = found.Value.Key;
                    var list = found.Value.Value;

                    int before = list.Count;
                    list.RemoveAll(delegate (AIHistoryRow r) { return r.DraftId == id; });
                    // Only a file that actually lost a row is rewritten.
                    if (list.Count < before)
                    {
                        SaveLedger(d, list);
                        done++;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Adds up the size of every file under the ledger folder and its subfolders. A file whose
        /// size can't be read counts as 0, and any other error returns the total so far.
        /// </summary>
        public static long UsedBytes()
        {
            long n = 0;
            try
            {
                if (!Directory.Exists(LedgerPath)) return 0;
                foreach (string f in Directory.EnumerateFiles(LedgerPath, "*", SearchOption.AllDirectories))
                {
                    try { n += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Walks up from Root to the nearest folder that exists, because Root may not have been
        /// created yet. It then checks that this folder's drive has at least 200 MiB (209,715,200
        /// bytes) free. Any error or an empty path returns true, so only a completed check can
        /// return false.
        /// </summary>
        public static bool FreeSpaceOk()
        {
            try
            {
                string cur = Root;
                while (!string.IsNullOrEmpty(cur) && !Directory.Exists(cur))
                {
                    var parent = Directory.GetParent(cur);
                    if (parent == null) break;
                    cur = parent.FullName;
                }
                if (string.IsNullOrEmpty(cur)) return true;
                var drv = new DriveInfo(Path.GetPathRoot(cur));
                return drv.AvailableFreeSpace >= 200L * 1024 * 1024;
            }
            catch { return true; }
        }

        /// <summary>
        /// Uses 1024-based units with one decimal place, or two for GB, in the current culture's
        /// number format. For example, 1023 gives "1023 B", 1536 gives "1.5 KB" and 5,242,880 gives
        /// "5.0 MB".
        /// </summary>
        public static string FormatBytes(long b)
        {
            if (b < 1024) return b + " B";
            if (b < 1024L * 1024) return (b / 1024D).ToString("0.0") + " KB";
            if (b < 1024L * 1024 * 1024) return (b / 1024D / 1024D).ToString("0.0") + " MB";
            return (b / 1024D / 1024D / 1024D).ToString("0.00") + " GB";
        }

        // ===================== 文件名规则 =====================

        /// <summary>
        /// 保存文件名规则 v12.20: {jobId}-{yyyy-MM-dd--HH-mm-ss}-{结果Title slug}
        /// 例: 4242-2026-05-23--12-00-00-infographic.png
        /// resultTitle 为空 → 回退用功能名 slug.
        /// </summary>
        public static string BuildSystemName(long jobId, DateTime at, string resultTitle, string func)
        {
            // Forwards to AIName, as Slug and FuncName below also do.
            return AIName.BuildSystemName(jobId, at, resultTitle, func);
        }

        public static string Slug(string s, int n)
        {
            return AIName.Slug(s, n);
        }

        public static string FuncName(string func)
        {
            return AIName.FuncName(func);
        }

        // ===================== 主动工具 =====================

        /// <summary>根据图片 magic-bytes 判断扩展名。JPG=.jpg, PNG=.png, WEBP=.webp, else=.jpg。</summary>
        public static string ExtOfImage(byte[] b)
        {
            // A buffer under 12 bytes is not inspected, since the WEBP test reads up to index 11;
            // such a buffer and any unrecognized header get .jpg.
            if (b == null || b.Length < 12) return ".jpg";
            if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return ".jpg";
            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return ".png";
            if (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
                && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return ".webp";
            return ".jpg";
        }

        /// <summary>计算 SHA1(hex)。</summary>
        public static string Sha1Of(byte[] data)
        {
            try
            {
                using (var s = System.Security.Cryptography.SHA1.Create())
                {
                    // Null input is hashed as an empty array. The result is 40 lowercase hex
                    // characters, and any exception returns an empty string.
                    byte[] hb = s.ComputeHash(data ?? new byte[0]);
                    var sb = new System.Text.StringBuilder();
                    foreach (var x in hb) sb.Append(x.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// 下载远程图片, 返回字节数据; 失败、内容为空或超过 maxBytes 返回 null。
        /// </summary>
        public static byte[] DownloadImage(string url, int timeoutMs = 15000, int maxBytes = 8 * 1024 * 1024)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            try
            {
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "GET";
                // Timeout limits getting the response and ReadWriteTimeout limits each read, so a
                // slowly arriving body can take longer than timeoutMs in total.
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.KeepAlive = false;
                req.UserAgent = "PODManager-history/1.0";
                // GetResponse throws for error status codes, so those cases end in the catch below
                // and return null after logging.
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var s = resp.GetResponseStream())
                {
                    if (s == null) return null;
                    using (var ms = new System.IO.MemoryStream())
                    {
                        byte[] buf = new byte[65536];
                        int n, total = 0;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            total += n;
                            // The limit is checked before the chunk is written, so the stream
                            // never holds more than maxBytes. With the default 8 MiB, a body of
                            // exactly 8,388,608 bytes is kept and one byte more returns null.
                            if (total > maxBytes) return null;
                            ms.Write(buf, 0, n);
                        }
                        // An empty body returns null rather than an empty array.
                        return ms.Length > 0 ? ms.ToArray() : null;
                    }
                }
            }
            catch (Exception ex) { try { AppGuard.Log("AIHistory.DownloadImage", ex); } catch { } return null; }
        }
    }
}
