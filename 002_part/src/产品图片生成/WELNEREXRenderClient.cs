/*
 * Sends render jobs to a backend through ApiSession, polls their state and reports the results
 * back. Submit and SubmitBatch take ClientId from Cfg when the request has none, always overwrite
 * Uid with the session's, post JSON and read the returned "data" object. PollUntilReady calls Poll
 * repeatedly until the job is ready, reaches a failure state, or runs past the timeout in Cfg.
 * Every response goes through EnsureCode, which throws unless the top-level "status" is true.
 * Configure replaces the default-constructed Cfg and should run before the other calls.
 * ReportSynced keeps failed reports as pending through WELNEREXRenderArchive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace 产品图片生成
{
    #region 客户端（静态）

    public static class WELNEREXRenderClient
    {
        /// <summary>
        /// Shared by every call below. It holds constructor defaults until Configure swaps in the
        /// loaded config.
        /// </summary>
        public static WELNEREXRenderConfig Cfg = new WELNEREXRenderConfig();

        /// <summary>渲染已上线开关（online=1）</summary>
        public static bool Online { get { return Cfg != null && Cfg.online == 1 && ApiSession.Uid > 0; } }

        /// <summary>
        /// Loads the config from exeDir and, when it has no client_id, uses the machine-derived
        /// one. WELNEREXRenderArchive.Purge runs only after Cfg is in place.
        /// </summary>
        public static void Configure(string exeDir)
        {
            Cfg = WELNEREXRenderConfig.Load(exeDir);
            if (string.IsNullOrEmpty(Cfg.client_id)) Cfg.client_id = DefaultClientId();
            WELNEREXRenderArchive.Purge();
        }

        /// <summary>机器标识（最长40字）</summary>
        private static string DefaultClientId()
        {
            try
            {
                // A null machine name becomes "pc", and the result is cut to 40 characters, so a
                // 50-character name keeps its first 40. Any exception also yields "pc".
                return (Environment.MachineName ?? "pc").Substring(0, Math.Min(40, (Environment.MachineName ?? "pc").Length));
            }
            catch { return "pc"; }
        }

        #region 下发 / 拉取 / 上报

        /// <summary>
        /// Any missing data object, or a job_id of zero or less, throws. State is lowercased so
        /// that later comparisons see one form.
        /// </summary>
        public static WELNEREXRenderSubmitResult Submit(WELNEREXRenderReq req)
        {
            if (req == null) throw new ArgumentNullException("req");
            if (string.IsNullOrEmpty(req.ClientId)) req.ClientId = Cfg.client_id;
            req.Uid = ApiSession.Uid;
            var body = ApiSession.Send("POST", "/api/render/jobs", req.ToJson());
            var root = EnsureCode(body, "渲染下发");
            var o = root["data"] as JObject;
            if (o == null) throw new Exception("渲染下发 返回无 data");

            var res = new WELNEREXRenderSubmitResult
            {
                JobId = o.Value<long?>("job_id") ?? 0,
                PlanHash = o.Value<string>("plan_hash") ?? "",
                Duplicated = o.Value<bool?>("duplicated") ?? false,
                State = (o.Value<string>("state") ?? "").ToLowerInvariant()
            };
            if (res.JobId <= 0) throw new Exception("渲染下发 返回无 job_id");
            Log(string.Format("下发 job={0} dup={1} state={2} targets={3}", res.JobId, res.Duplicated, res.State, req.Templates.Count));
            return res;
        }

        /// <summary>批量渲染下发：多个请求一次性发后端，返回各请求的结果。</summary>
        public static List<WELNEREXRenderBatchResult> SubmitBatch(List<WELNEREXRenderReq> reqs)
        {
            // An empty or null list throws before anything is sent.
            if (reqs == null || reqs.Count == 0) throw new Exception("批量渲染下发: 无请求");
            var arr = new JArray();
            foreach (var r in reqs)
            {
                if (string.IsNullOrEmpty(r.ClientId)) r.ClientId = Cfg.client_id;
                r.Uid = ApiSession.Uid;
                // Each request is serialized with ToJson and parsed back into a JToken, so the
                // items array follows the order of reqs.
                arr.Add(JToken.Parse(r.ToJson()));
            }
            var payload = new JObject();
            payload["items"] = arr;
            var body = ApiSession.Send("POST", "/api/render/jobs/batch", payload.ToString(Formatting.None));
            var root = EnsureCode(body, "批量渲染下发");
            var data = root["data"] as JObject;
            if (data == null) throw new Exception("批量渲染下发 返回无 data");
            var results = data["items"] as JArray;
            if (results == null) throw new Exception("批量渲染下发 返回无 items");

            var list = new List<WELNEREXRenderBatchResult>();
            int ok = 0;
            foreach (var tk in results)
            {
                var br = new WELNEREXRenderBatchResult
                {
                    Index = tk.Value<int?>("index") ?? list.Count,
                    Ok = tk.Value<bool?>("ok") ?? false,
                    JobId = tk.Value<long?>("job_id") ?? 0,
                    Duplicated = tk.Value<bool?>("duplicated") ?? false,
                    State = (tk.Value<string>("state") ?? "").ToLowerInvariant(),
                    Error = tk.Value<string>("error") ?? ""
                };
                // The ok count is used only for the log line.
                if (br.Ok) ok++;
                list.Add(br);
            }
            Log(string.Format("批量下发 共{0}层 成功{1}", list.Count, ok));
            return list;
        }

        /// <summary>阻塞轮询到终态；onTick 每轮回调一次（给进度条用）。出错/失败抛 Exception。</summary>
        public static WELNEREXRenderPollResult PollUntilReady(long jobId, Action<WELNEREXRenderPollResult> onTick)
        {
            // The deadline covers total wall time, including sleeps and slow Poll calls. If
            // poll_timeout_sec is zero or less, the loop never runs and a TimeoutException
            // reporting state "无" is thrown.
            var deadline = DateTime.UtcNow.AddSeconds(Cfg.poll_timeout_sec);
            WELNEREXRenderPollResult last = null;
            while (DateTime.UtcNow < deadline)
            {
                var pr = Poll(jobId);
                // onTick sees every poll result before the state checks, including the final ready
                // or failing one.
                if (onTick != null) onTick(pr);

                if (pr.IsReady) return pr;
                // A ready result returns first. Each named terminal state throws its own message,
                // and any other state (for example still running) sleeps and polls again.
                if (string.Equals(pr.State, "error", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("渲染失败: " + (string.IsNullOrEmpty(pr.ErrMsg) ? pr.ErrCode : pr.ErrMsg));
                if (string.Equals(pr.State, "cancelled", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("渲染已取消");
                if (string.Equals(pr.State, "expired", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("渲染已过期（可重点 retry_job=" + jobId + "）");
                if (string.Equals(pr.State, "event_exhausted", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("渲染已用尽（事件悬崖）：base 已被平台导出删除，请重点图事件 event，而非 retry_job=" + jobId + "。");

                // Only non-terminal results reach here, so the timeout message reports the last
                // in-progress state.
                last = pr;
                System.Threading.Thread.Sleep(Cfg.poll_interval_ms);
            }
            throw new TimeoutException(string.Format("渲染轮询超时 {0}s，终态={1}", Cfg.poll_timeout_sec, last == null ? "无" : last.State));
        }

        /// <summary>单次轮询（不等）。</summary>
        public static WELNEREXRenderPollResult Poll(long jobId)
        {
            // With a session uid, jobId 42 and uid 7 give "/api/render/jobs/42/poll?uid=7".
            // Without one, the path is "/api/render/jobs/42" and has no /poll segment.
            var path = "/api/render/jobs/" + jobId.ToString()
                     + (ApiSession.Uid > 0 ? "/poll?uid=" + ApiSession.Uid : "");
            var body = ApiSession.Send("GET", path, null);
            var root = EnsureCode(body, "轮询");
            var o = root["data"] as JObject;
            if (o == null) throw new Exception("轮询 返回无 data");

            var pr = new WELNEREXRenderPollResult();
            // A missing job_id falls back to the requested id.
            pr.JobId = o.Value<long?>("job_id") ?? jobId;
            pr.State = (o.Value<string>("state") ?? "").ToLowerInvariant();
            pr.ErrCode = o.Value<string>("err_code") ?? "";
            pr.ErrMsg = o.Value<string>("err_msg") ?? "";
            var warn = o["warnings"] as JArray;
            if (warn != null) foreach (var w in warn) pr.Warnings.Add(w.ToString());
            // Echo and Instructions stay null when absent or not of the expected JSON type.
            pr.Echo = o["echo"] as JObject;
            pr.Instructions = o["instructions"] as JArray;
            return pr;
        }

        /// <summary>回传发渲数给后端存档（archive_status='synced'）；上报失败则留档待补传。</summary>
        public static void ReportSynced(long jobId, int dispatched)
        {
            // A non-positive jobId is ignored silently, and dispatched is raised to at least 1, so
            // 0 is sent as 1.
            if (jobId <= 0) return;
            if (dispatched <= 0) dispatched = 1;
            try
            {
                var o = new JObject();
                o["job_id"] = jobId;
                if (ApiSession.Uid > 0) o["uid"] = ApiSession.Uid;
                o["archive_status"] = "synced";
                o["dispatched"] = dispatched;
                o["items"] = new JArray();   // 无条目
                var body = ApiSession.Send("POST", "/api/render/jobs/report", o.ToString(Formatting.None));
                EnsureCode(body, "回填");
                // The pending record is cleared only after EnsureCode accepts the response.
                WELNEREXRenderArchive.ClearPending(jobId);
                Log(string.Format("渲染存档上报成功 job={0} dispatched={1}", jobId, dispatched));
            }
            catch (Exception ex)
            {
                // Any failure above (sending, parsing, bad status or ClearPending) is swallowed.
                // It is stored as pending, and the early return skips removing
                // archive_invalid.txt.
                WELNEREXRenderArchive.MarkPending(jobId, dispatched);   // 没报成 → 留档待补传
                Log(string.Format("渲染存档上报失败(已留待补传) job={0} msg={1}", jobId, ex.Message));
                return;
            }
            try
            {
                // The marker file in the application base directory is removed only after a
                // successful report. Delete errors are logged and not rethrown.
                var tok = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "archive_invalid.txt");
                if (File.Exists(tok)) File.Delete(tok);
                Log("成功上报后清除 archive_invalid.txt");
            }
            catch (Exception ex) { Log("清除 archive_invalid.txt 失败: " + ex.Message); }
        }

        /// <summary>回填渲染条目。</summary>
        public static void Report(long jobId, List<WELNEREXRenderItem> items)
        {
            // Unlike ReportSynced, failures here propagate to the caller and nothing is kept as
            // pending. A null items list sends an empty array.
            var o = new JObject();
            o["job_id"] = jobId;
            if (ApiSession.Uid > 0) o["uid"] = ApiSession.Uid;
            var arr = new JArray();
            if (items != null) foreach (var it in items)
            {
                var item = new JObject();
                item["seq"] = it.Seq;
                item["target_name"] = it.TargetName ?? "";
                item["status"] = it.Status;
                // Optional fields are omitted when empty, and cost_ms only when positive.
                if (!string.IsNullOrEmpty(it.ErrCode)) item["err_code"] = it.ErrCode;
                if (!string.IsNullOrEmpty(it.ErrMsg)) item["err_msg"] = it.ErrMsg;
                if (it.CostMs > 0) item["cost_ms"] = it.CostMs;
                arr.Add(item);
            }
            o["items"] = arr;

            var body = ApiSession.Send("POST", "/api/render/jobs/report", o.ToString(Formatting.None));
            EnsureCode(body, "回填");
            Log(string.Format("回填 job={0} 条目={1}", jobId, arr.Count));
        }

        #endregion

        #region 响应解析

        /// <summary>
        /// Throws with the `what` prefix on an empty body, a non-JSON body, or a "status" that is
        /// false or missing. The error text is the server "message", or the clipped body when that
        /// is empty.
        /// </summary>
        private static JObject EnsureCode(string body, string what)
        {
            if (string.IsNullOrEmpty(body)) throw new Exception(what + ": 无响应");
            JObject root;
            try { root = JObject.Parse(body); }
            catch { throw new Exception(what + ": 响应非 JSON: " + Clip(body)); }
            if (!(root.Value<bool?>("status") ?? false))
            {
                var msg = root.Value<string>("message");
                if (string.IsNullOrEmpty(msg)) msg = Clip(body);
                throw new Exception(what + ": " + msg);
            }
            return root;
        }

        /// <summary>
        /// Newlines become spaces and the text is cut at 300 characters plus "…", so a
        /// 500-character body yields its first 300 and the ellipsis.
        /// </summary>
        private static string Clip(string body)
        {
            if (string.IsNullOrEmpty(body)) return "";
            body = body.Replace("\r", " ").Replace("\n", " ");
            if (body.Length <= 300) return body;
            return body.Substring(0, 300) + "…";
        }

        #endregion

        #region 日志（本地不落盘）

        public static void Log(string line)
        {
        }

        #endregion
    }

    #endregion
}
