/*
 * Turns local export configurations into render jobs on a remote service, then rebuilds export
 * configurations from the instructions the service returns. Resolve and ResolveJson handle one
 * request at a time: build it, submit it, poll until it is ready, check the roots the service
 * echoes back, and convert the instructions. The queued paths work on many items. PendEnqueue
 * collects items that FlushBatch later submits and dispatches together, or that Discard drops.
 * RunSubmitPipeline keeps a limited number of jobs in flight, taking them from batches that
 * another thread appends to a shared WELNEREXRenderPipelineState. Each request's signature is
 * claimed in a process-wide set before submission and released after dispatch or failure, so one
 * signature cannot be in flight twice from this process. Before submitting, each path seeds a
 * missing product scheme on the server; afterwards it archives the request and instructions and
 * reports what it consumed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace 产品图片生成 {
    /// <summary>
    /// 渲染服务钩子（排版+绘制在远端；本地只组装请求、解析指令与弹窗）。
    /// 全链路（Resolve）：
    ///   1) 取各模板的公共目录 → 单一 template_root
    ///   2) 组装 RenderReq
    ///   3) Submit
    ///   4) PollUntilReady（重复提交且在飞时复用原工单）
    ///   5) UNC 路径修复
    ///   6) 指令完整性校验
    /// 返回由远端指令还原的 ExportConfig 列表；失败抛出。
    /// </summary>
    public static class WELNEREXRenderHook {
        /// <summary>Reason given to WELNEREXRenderQueue.CleanPending when a run starts (the one the older run passes).</summary>
        public static string StagingRoot { get { return Localization.Strings.hQ(); } }

        /// <summary>已补建过产品方案的键（用户+类别+产品+BX），每进程只补一次。</summary>
        static readonly HashSet<string> seededSchemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static readonly HashSet<string> claimedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // 防连点：同一次提交不可并发

        /// <summary>
        /// 全链路主入口。
        /// templateRoot 优先取上下文，否则取各模板的最深公共目录。
        /// </summary>
        public static List<ExportConfig> Resolve(List<ExportConfig> local, WELNEREXRenderCtx ctx, out long jobId, out List<string> warnings) {
            // jobId stays 0 and warnings stays empty when the method returns early or fails before
            // Submit assigns a job.
            jobId = 0;
            warnings = new List<string>();
            if (local == null || local.Count == 0) {
                return local;
            }
            // The offline check comes before the ctx check, so a null ctx is accepted while
            // offline and the local list passes through unchanged.
            if (!WELNEREXRenderClient.Online) {
                return local;   // 无控制端：走旧本地流程
            }
            if (ctx == null) {
                throw new Exception(Localization.Strings.aam());
            }
            ctx.EnsureUsable();

            // The stopwatch covers the whole run, from building the request to writing the archive
            // index; its elapsed time goes into AddIndex and the final log line.
            Stopwatch sw = Stopwatch.StartNew();
            WELNEREXRenderReq req = BuildReq(local, ctx);
            SeedStore(req);   // 服务端产品库缺该方案时补建（容错）
            // The signature is claimed after SeedStore and before Submit. A second Resolve with
            // the same signature, started while this one runs, throws here instead of submitting
            // twice. The finally block releases the claim on every path after this point.
            if (!Claim(req.IdemKey)) {
                throw new Exception(Localization.Strings.aaN() + local.Count.ToString() + Localization.Strings.aan());
            }
            try {
                // The service may report this submission as a duplicate of an earlier job;
                // AwaitReady decides whether to wait on that job or to throw.
                WELNEREXRenderSubmitResult sub = WELNEREXRenderClient.Submit(req);
                jobId = sub.JobId;
                // The request is archived as soon as the job id is known and before waiting, so it
                // is kept even if polling later fails.
                WELNEREXRenderArchive.SaveRequest(jobId, req.ToJson());   // 入参归档
                WELNEREXRenderPollResult res = AwaitReady(sub, ctx, ref jobId);
                // Service warnings replace the empty list only when present, so the String.Join
                // below always has a list to work on.
                if (res != null && res.Warnings != null) {
                    warnings = res.Warnings;
                }
                // The roots are checked before SaveCommand and ApplyInstructions, so a job whose
                // echoed roots differ from the request is neither archived as a command nor
                // returned.
                VerifyEchoRoots(res, req, jobId);
                WELNEREXRenderArchive.SaveCommand(jobId, res);    // 指令归档
                List<ExportConfig> out_ = ApplyInstructions(res, local);
                // The receipt reports how many configurations were produced; ApplyInstructions has
                // already required that this equals local.Count.
                WELNEREXRenderClient.ReportSynced(jobId, out_.Count);   // 消费回执
                WELNEREXRenderArchive.AddIndex(jobId, req.Layout, req.Templates.Count, out_.Count,
                    Localization.Strings.aaF(), sw.ElapsedMilliseconds, String.Join(Localization.Strings.HW(), warnings.ToArray()));
                WELNEREXRenderClient.Log(String.Format(Localization.Strings.aaO(), jobId, local.Count, out_.Count, warnings.Count, sw.ElapsedMilliseconds));
                // Pending progress reports are flushed only on the success path.
                WELNEREXRenderArchive.FlushPendingReports();   // 顺带补发积存的进度回报
                return out_;
            } finally {
                Release(req.IdemKey);
            }
        }

        /// <summary>按顺序取第一个非空字段值，全空返回空串。</summary>
        static string FirstValue(JObject obj, params string[] keys) {
            // Keys are tried in order and the first non-empty value wins. For example, with keys
            // ("a", "b"), a blank "a" and "b" set to "x", the result is "x".
            foreach (string key in keys) {
                // A null obj makes every key miss, so the fallback value is returned.
                string v = obj == null ? null : obj.Value<string>(key);
                if (!string.IsNullOrEmpty(v)) {
                    return v;
                }
            }
            return Localization.Strings.e();
        }

        /// <summary>服务端方案是否与类别/产品/BX 对得上（方案字段为空视为通配）。</summary>
        static bool SchemeMatches(JObject scheme, string category, string product, string bx) {
            // A scheme may store each field under any of several JSON keys; FirstValue picks the
            // first one that is filled.
            string c = FirstValue(scheme, Localization.Strings.qi(), Localization.Strings.qh());
            string p = FirstValue(scheme, Localization.Strings.qj(), Localization.Strings.qJ(), Localization.Strings.NG());
            string b = FirstValue(scheme, Localization.Strings.aao());
            // A scheme field of length zero matches anything, and filled fields compare without
            // regard to case. For example, a scheme with a matching category, a blank product and
            // bx "B" matches any product with bx "b"; a different category returns false at once.
            if (c.Length == 0 || string.Equals(c, category, StringComparison.OrdinalIgnoreCase)) {
                if (p.Length == 0 || string.Equals(p, product, StringComparison.OrdinalIgnoreCase)) {
                    return b.Length == 0 || string.Equals(b, bx, StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        /// <summary>服务端产品库没有该类别+产品+BX 的方案时补建一个空方案；任何异常只记日志。</summary>
        static void SeedStore(WELNEREXRenderReq req) {
            try {
                // Nothing is seeded offline or when the request has no Org.
                if (req == null || req.Org == null || !WELNEREXRenderClient.Online) {
                    return;
                }
                string category = (req.Org.Category ?? Localization.Strings.e()).Trim();
                string product = (req.Org.Product ?? Localization.Strings.e()).Trim();
                string bx = (req.Org.Packaging ?? Localization.Strings.e()).Trim();
                // A blank category or product stops seeding. A blank bx is allowed and simply
                // becomes part of the key.
                if (category.Length == 0 || product.Length == 0) {
                    return;
                }
                // The key is the user id plus category, product and bx, joined by eM(). Add
                // returns false for a key already seen, so each combination is checked at most
                // once per process. The key is recorded before any server call, so a failed lookup
                // or save is not retried for that combination in this process.
                if (!seededSchemes.Add(ApiSession.Uid.ToString() + Localization.Strings.eM() + category + Localization.Strings.eM() + product + Localization.Strings.eM() + bx)) {
                    return;
                }
                // The store sends its requests through ApiSession.Send, and every call below uses
                // the current user id.
                WELNEREXStore store = new WELNEREXStore(new WELNEREXStore.Transport(ApiSession.Send), null);
                long uid = ApiSession.Uid;
                // If any listed scheme matches under SchemeMatches' wildcard rules, nothing is
                // created.
                List<JObject> schemes = store.ListServer(category, product, bx, null, uid);
                if (schemes != null && schemes.Any(s => SchemeMatches(s, category, product, bx))) {
                    return;
                }
                // The new scheme has id 0 and version 1, and its name is the product name.
                WELNEREX scheme = new WELNEREX { SchemeId = 0, ProductCategory = category, ProductName = product, Variant = bx, Name = product, Version = 1 };
                int code;
                string msg;
                bool ok = store.SaveServer(scheme, out code, out msg, uid);
                // The outcome is logged with the server message either way; a failed save does not
                // stop the render.
                WELNEREXRenderClient.Log(Localization.Strings.aaP() + category + Localization.Strings.eM() + product + Localization.Strings.eM() + bx + Localization.Strings.aap()
                    + (ok ? Localization.Strings.aaq() + msg : Localization.Strings.aaQ() + msg));
            } catch (Exception ex) {
                // Every exception is logged and swallowed, so seeding can never block a
                // submission.
                WELNEREXRenderClient.Log(Localization.Strings.aaR() + ex.Message);
            }
        }

        /// <summary>
        /// Checks for the key and adds it under one lock, so two threads cannot both claim the same
        /// signature. A null signature maps to the e() fallback, so all null signatures share one
        /// key.
        /// </summary>
        static bool Claim(string idem) {
            string key = idem ?? Localization.Strings.e();   // 签名本身即去重键
            lock (claimedKeys) {
                if (claimedKeys.Contains(key)) {
                    return false;
                }
                claimedKeys.Add(key);
                return true;
            }
        }

        /// <summary>
        /// Removes the key under the same lock; releasing a key that is not held has no effect.
        /// </summary>
        static void Release(string idem) {
            string key = idem ?? Localization.Strings.e();
            lock (claimedKeys) {
                claimedKeys.Remove(key);
            }
        }

        /// <summary>等待就绪；重复提交且原工单仍在飞时复用原工单，否则抛出。</summary>
        static WELNEREXRenderPollResult AwaitReady(WELNEREXRenderSubmitResult sub, WELNEREXRenderCtx ctx, ref long jobId) {
            // A fresh (non-duplicate) job is polled directly until it is ready.
            if (!sub.Duplicated) {
                return WELNEREXRenderClient.PollUntilReady(sub.JobId, ctx.OnTick);
            }
            // The job id is written back through ref, so the caller archives and reports the job
            // that is actually being waited on.
            jobId = sub.JobId;
            // The state is lower-cased and compared with three state strings, and only those
            // states count as a reusable in-flight job. A duplicate in any other state throws,
            // with its job id and state in the message.
            string st = (sub.State ?? Localization.Strings.e()).ToLowerInvariant();
            if (st == Localization.Strings.aar() || st == Localization.Strings.aaS() || st == Localization.Strings.aAJ()) {
                WELNEREXRenderClient.Log(Localization.Strings.aas() + sub.JobId.ToString() + Localization.Strings.aaT() + st);
                return WELNEREXRenderClient.PollUntilReady(sub.JobId, ctx.OnTick);   // 在飞同签名：复用等完成
            }
            throw new Exception(Localization.Strings.aat() + sub.JobId.ToString() + Localization.Strings.aaU() + st + Localization.Strings.aau());
        }

        /// <summary>Resolve 的 JSON 形态：离线原样返回本地 JSON；失败记日志、弹窗并返回 null。</summary>
        public static string ResolveJson(List<ExportConfig> local, WELNEREXRenderCtx ctx, string localJson) {
            // Offline, localJson is returned as is and local is not examined.
            if (!WELNEREXRenderClient.Online) {
                return localJson;
            }
            try {
                long jobId;
                List<string> warnings;
                // The result is serialized with indentation; the job id and warnings are not
                // passed back to the caller.
                return JsonConvert.SerializeObject(Resolve(local, ctx, out jobId, out warnings), Formatting.Indented);
            } catch (Exception ex) {
                WELNEREXRenderClient.Log(Localization.Strings.aaV() + ex.Message);
                ShowError(ex);
                // Null tells the caller that resolution failed; the error has already been logged
                // and shown, unless the client config sets silent mode.
                return null;
            }
        }

        // ================================================================
        // 入队异步链路
        // ================================================================

        /// <summary>一个待渲染项：Req=远端请求，Local=本地配置，Dispatch=拿到远端指令后的分发回调。</summary>
        public class WELNEREXRenderPend {
            /// <summary>
            /// Offline, this list is dispatched as is; online, the remote instructions must contain
            /// exactly as many entries as this list.
            /// </summary>
            public List<ExportConfig> Local;
            public WELNEREXRenderCtx Ctx;
            /// <summary>
            /// Receives the final configuration list: the remote one when online, the local one
            /// when offline.
            /// </summary>
            public Action<List<ExportConfig>> Dispatch;
            /// <summary>
            /// Null when the item was enqueued while offline; the online FlushBatch path only
            /// handles items whose request is set.
            /// </summary>
            public WELNEREXRenderReq Req;
            /// <summary>
            /// FlushBatch sets this when the service reports a duplicate that is still in flight
            /// and the item reuses that job.
            /// </summary>
            internal bool Resumed;
        }

        /// <summary>流水线共享状态：装配线程往 Batches 里追加，提交线程逐组取出。</summary>
        public class WELNEREXRenderPipelineState {
            /// <summary>
            /// Volatile because the assembly thread sets it and the pipeline loop reads it without
            /// taking Lock.
            /// </summary>
            public volatile bool AssemblyDone;
            /// <summary>
            /// TakeNextSlot and HasPendingSets read Batches, and advance each batch's NextSet, only
            /// while holding this lock.
            /// </summary>
            public readonly object Lock = new object();
            public List<WELNEREXRenderQueueBatch> Batches = new List<WELNEREXRenderQueueBatch>();
        }

        /// <summary>流水线中一个在飞的组：所属批次、组序号、提交时刻。</summary>
        class BatchSlot {
            /// <summary>
            /// The pending item submitted for this slot; its request carries the job id once
            /// submitted.
            /// </summary>
            public WELNEREXRenderPend Pend;
            public WELNEREXRenderQueueBatch Batch;
            /// <summary>
            /// Position of this set within Batch.Pend; MarkSetDispatched receives it to record the
            /// job id for that set.
            /// </summary>
            public int BatchIndex;
            /// <summary>
            /// Set right after submission; each slot times out measured from its own start time,
            /// not from the start of the pipeline.
            /// </summary>
            public DateTime StartedUtc;
        }

        /// <summary>装配一个待渲染项：在线时组装请求并占用签名；离线时只记下本地配置与回调。</summary>
        public static WELNEREXRenderPend PendEnqueue(List<ExportConfig> local, WELNEREXRenderCtx ctx, Action<List<ExportConfig>> dispatch) {
            WELNEREXRenderPend p = new WELNEREXRenderPend { Local = local, Ctx = ctx, Dispatch = dispatch };
            // Empty input throws here even when offline, unlike Resolve, which returns empty input
            // unchanged.
            if (local == null || local.Count == 0) throw new Exception(Localization.Strings.aav());
            if (WELNEREXRenderClient.Online) {
                if (ctx == null) throw new Exception(Localization.Strings.aam());
                ctx.EnsureUsable();
                p.Req = BuildReq(local, ctx);
                // The claim is held from enqueue until FlushBatch's finally, DispatchSlot or
                // Discard releases it. A second pending item with the same signature throws here.
                if (!Claim(p.Req.IdemKey)) {
                    throw new Exception(Localization.Strings.aaN() + local.Count.ToString() + Localization.Strings.aan());
                }
            }
            return p;
        }

        /// <summary>一次性批量提交所有待渲染项，统一轮询，全部就绪后按顺序分发；离线时直接按本地配置分发。</summary>
        public static void FlushBatch(List<WELNEREXRenderPend> pend, Action<int, long> onSetDispatched = null) {
            if (pend == null || pend.Count == 0) {
                return;
            }
            // Logs the online flag as 1 or 0 together with the number of pending items.
            WELNEREXRenderClient.Log(Localization.Strings.aaW() + (WELNEREXRenderClient.Online ? 1 : 0).ToString() + Localization.Strings.aaw() + pend.Count.ToString());
            if (!WELNEREXRenderClient.Online) {
                // Offline, each item is dispatched with its own local list, in order, and no
                // requests are built.
                foreach (WELNEREXRenderPend p in pend) {
                    p.Dispatch(p.Local);
                }
                WELNEREXRenderClient.Log(Localization.Strings.aaX() + pend.Count.ToString());
                return;
            }
            // Items without a request, enqueued while offline, are left out of the online path and
            // are not dispatched.
            List<WELNEREXRenderPend> ready = pend.Where(p => p.Req != null).ToList();
            Stopwatch sw = Stopwatch.StartNew();
            try {
                WELNEREXRenderClient.Log(Localization.Strings.aax() + ready.Count.ToString());
                // Schemes are seeded for every request before the single batch submission.
                foreach (WELNEREXRenderReq req in ready.Select(p => p.Req).ToList()) {
                    SeedStore(req);
                }
                List<WELNEREXRenderBatchResult> results = WELNEREXRenderClient.SubmitBatch(ready.Select(p => p.Req).ToList());
                WELNEREXRenderClient.Log(Localization.Strings.aaY() + (results != null ? results.Count.ToString() + Localization.Strings.ck() : Localization.Strings.el()));
                List<int> waiting = new List<int>();
                for (int index = 0; index < ready.Count; index++) {
                    // A result is matched by its Index field first and by position second, so the
                    // service may return results in any order.
                    WELNEREXRenderBatchResult r = results.FirstOrDefault(x => x.Index == index) ?? results[index];
                    WELNEREXRenderPend p = ready[index];
                    // Any failed item aborts the whole flush before polling starts, so nothing is
                    // dispatched; the finally block still releases every claim.
                    if (!r.Ok) {
                        throw new Exception(Localization.Strings.aay() + (index + 1).ToString() + Localization.Strings.aaZ() + r.Error + Localization.Strings.aaz());
                    }
                    p.Resumed = false;
                    // Duplicates follow the same rule as AwaitReady: an in-flight duplicate is
                    // reused and logged, and any other state throws with its 1-based position.
                    if (r.Duplicated) {
                        string st = (r.State ?? Localization.Strings.e()).ToLowerInvariant();
                        if (st == Localization.Strings.aar() || st == Localization.Strings.aaS() || st == Localization.Strings.aAJ()) {
                            p.Resumed = true;
                            WELNEREXRenderClient.Log(Localization.Strings.aas() + r.JobId.ToString() + Localization.Strings.aaT() + st);
                        } else {
                            throw new Exception(Localization.Strings.vV() + (index + 1).ToString() + Localization.Strings.aBA() + r.JobId.ToString()
                                + Localization.Strings.aaU() + st + Localization.Strings.aau());
                        }
                    }
                    // The job id is stored on the request so that the polling loop and the archive
                    // steps can find the job by item.
                    p.Req.__jobId = r.JobId;
                    WELNEREXRenderArchive.SaveRequest(r.JobId, p.Req.ToJson());
                    waiting.Add(index);
                }
                // One deadline covers all jobs together, counted from the end of submission. With
                // poll_timeout_sec 600, all jobs share ten minutes rather than getting ten minutes
                // each.
                DateTime deadline = DateTime.UtcNow.AddSeconds(WELNEREXRenderClient.Cfg.poll_timeout_sec);
                Dictionary<int, WELNEREXRenderPollResult> done = new Dictionary<int, WELNEREXRenderPollResult>();
                // Each round polls every waiting job once, passes the result to that item's
                // OnTick, records ready jobs, and throws on a failed state. It sleeps
                // poll_interval_ms between rounds only while jobs remain.
                while (waiting.Count > 0 && DateTime.UtcNow < deadline) {
                    List<int> still = new List<int>();
                    foreach (int u in waiting) {
                        WELNEREXRenderPollResult pr = WELNEREXRenderClient.Poll(ready[u].Req.__jobId);
                        if (ready[u].Ctx != null && ready[u].Ctx.OnTick != null) {
                            ready[u].Ctx.OnTick(pr);
                        }
                        if (pr.IsReady) {
                            done[u] = pr;
                        } else {
                            ThrowIfFailed(pr);
                            still.Add(u);
                        }
                    }
                    waiting = still;
                    if (waiting.Count > 0) {
                        Thread.Sleep(WELNEREXRenderClient.Cfg.poll_interval_ms);
                    }
                }
                // Jobs still waiting at the deadline raise a TimeoutException giving the timeout
                // and how many jobs are left.
                if (waiting.Count > 0) {
                    throw new TimeoutException(string.Format(Localization.Strings.aBb(), WELNEREXRenderClient.Cfg.poll_timeout_sec, waiting.Count));
                }
                // Dispatching starts only after every job is ready and follows submission order;
                // done has an entry for each index because waiting is empty here.
                for (int w = 0; w < ready.Count; w++) {
                    WELNEREXRenderPend p = ready[w];
                    WELNEREXRenderPollResult res = done[w];
                    if (res == null || res.Warnings == null) {
                        res.Warnings = new List<string>();
                    }
                    // Each item gets the same checks as Resolve. An exception here stops the
                    // remaining dispatches, but items already dispatched stay dispatched.
                    VerifyEchoRoots(res, p.Req, res.JobId);
                    WELNEREXRenderArchive.SaveCommand(res.JobId, res);
                    List<ExportConfig> outList = ApplyInstructions(res, p.Local);
                    WELNEREXRenderClient.ReportSynced(res.JobId, outList.Count);
                    WELNEREXRenderArchive.AddIndex(res.JobId, p.Req.Layout, p.Req.Templates.Count, outList.Count, Localization.Strings.aaF(),
                        sw.ElapsedMilliseconds, String.Join(Localization.Strings.HW(), res.Warnings.ToArray()));
                    p.Dispatch(outList);
                    if (onSetDispatched != null) {
                        // The callback gets the index within ready, not within pend, and the job
                        // id.
                        onSetDispatched(w, res.JobId);
                    }
                    WELNEREXRenderClient.Log(String.Format(Localization.Strings.aBC(), res.JobId, w + 1, ready.Count, p.Local.Count, outList.Count, res.Warnings.Count));
                }
                WELNEREXRenderClient.Log(String.Format(Localization.Strings.aBc(), ready.Count, sw.ElapsedMilliseconds));
                WELNEREXRenderArchive.FlushPendingReports();
            } finally {
                // Every claim in ready is released whether the flush succeeded or threw.
                foreach (WELNEREXRenderPend p in ready) {
                    Release(p.Req.IdemKey);
                }
            }
        }

        /// <summary>放弃未提交的待渲染项，释放其签名。</summary>
        public static void Discard(IEnumerable<WELNEREXRenderPend> pend) {
            // A null sequence is ignored. Items without a request never claimed a signature, so
            // they are skipped.
            if (pend == null) {
                return;
            }
            foreach (WELNEREXRenderPend p in pend) {
                if (p != null && p.Req != null) {
                    Release(p.Req.IdemKey);
                }
            }
        }

        /// <summary>
        /// 提交流水线：在飞数不超过 FlightWindow，每组提交间隔 intervalSec 秒；
        /// 就绪的组立即分发，装配完成且全部分发后结束。
        /// </summary>
        public static void RunSubmitPipeline(WELNEREXRenderPipelineState st, int intervalSec) {
            // The window is the largest number of jobs kept in flight at once.
            int window = WELNEREXRenderQueue.FlightWindow();
            Stopwatch sw = Stopwatch.StartNew();
            List<BatchSlot> inFlight = new List<BatchSlot>();
            int submitted = 0;
            WELNEREXRenderClient.Log(Localization.Strings.aBD() + window.ToString() + Localization.Strings.aBd() + intervalSec.ToString() + Localization.Strings.aBE());
            while (true) {
                // In the polling pass, ready slots are dispatched and removed. h advances only
                // when a slot stays, because RemoveAt shifts the next slot into position h.
                int h = 0;
                while (h < inFlight.Count) {
                    BatchSlot slot = inFlight[h];
                    WELNEREXRenderPollResult pr = WELNEREXRenderClient.Poll(slot.Pend.Req.__jobId);
                    if (slot.Pend.Ctx != null && slot.Pend.Ctx.OnTick != null) {
                        slot.Pend.Ctx.OnTick(pr);
                    }
                    if (pr.IsReady) {
                        DispatchSlot(slot, pr, sw);
                        inFlight.RemoveAt(h);
                    } else {
                        ThrowIfFailed(pr);
                        // A slot that has been in flight longer than poll_timeout_sec since its
                        // own submission aborts the pipeline with a TimeoutException.
                        if ((DateTime.UtcNow - slot.StartedUtc).TotalSeconds > WELNEREXRenderClient.Cfg.poll_timeout_sec) {
                            throw new TimeoutException(string.Format(Localization.Strings.aBe(), slot.Pend.Req.__jobId, WELNEREXRenderClient.Cfg.poll_timeout_sec));
                        }
                        h++;
                    }
                }
                // In the filling pass, the next unsubmitted sets are submitted until the window is
                // full or no set is waiting.
                while (inFlight.Count < window) {
                    BatchSlot next = TakeNextSlot(st);
                    if (next == null) {
                        break;
                    }
                    SeedStore(next.Pend.Req);
                    WELNEREXRenderSubmitResult sub = WELNEREXRenderClient.Submit(next.Pend.Req);
                    string state = (sub.State ?? Localization.Strings.e()).ToLowerInvariant();
                    // A duplicate that is not in one of the three in-flight states aborts the
                    // pipeline with its 1-based submission number; an in-flight duplicate is
                    // reused and logged below.
                    if (sub.Duplicated && state != Localization.Strings.aar() && state != Localization.Strings.aaS() && state != Localization.Strings.aAJ()) {
                        throw new Exception(Localization.Strings.vV() + (submitted + 1).ToString() + Localization.Strings.aBA() + sub.JobId.ToString()
                            + Localization.Strings.aaU() + state + Localization.Strings.aBF());
                    }
                    if (sub.Duplicated) {
                        WELNEREXRenderClient.Log(Localization.Strings.aas() + sub.JobId.ToString() + Localization.Strings.aaT() + state);
                    }
                    next.Pend.Req.__jobId = sub.JobId;
                    WELNEREXRenderArchive.SaveRequest(sub.JobId, next.Pend.Req.ToJson());
                    // The start time is taken after Submit returns, so the time spent submitting
                    // does not count toward the slot's timeout.
                    next.StartedUtc = DateTime.UtcNow;
                    inFlight.Add(next);
                    submitted++;
                    WELNEREXRenderClient.Log(Localization.Strings.aBf() + submitted.ToString() + Localization.Strings.aBG() + sub.JobId.ToString()
                        + Localization.Strings.aBg() + inFlight.Count.ToString() + Localization.Strings.CT() + window.ToString());
                    // Between submissions the loop pauses intervalSec seconds, with negative
                    // values treated as 0, but only while the window still has room. With window 3
                    // and intervalSec 2, it submits, waits 2 s, submits, waits 2 s, submits, then
                    // goes straight back to polling.
                    if (inFlight.Count < window) {
                        Thread.Sleep(Math.Max(0, intervalSec) * 1000);
                    }
                }
                // The loop ends only when assembly is done, no set is left unsubmitted and nothing
                // is in flight. Checking AssemblyDone alone could stop before batches appended
                // late were submitted.
                if (st.AssemblyDone && !HasPendingSets(st) && inFlight.Count == 0) {
                    break;
                }
                // Pauses 300 ms between passes so that polling does not spin.
                Thread.Sleep(300);
            }
            // The summary gives how many sets were submitted and the total time, then flushes any
            // pending progress reports.
            WELNEREXRenderClient.Log(String.Format(Localization.Strings.aBH(), submitted, sw.ElapsedMilliseconds));
            WELNEREXRenderArchive.FlushPendingReports();
        }

        /// <summary>取下一个尚未提交的组，取不到返回 null。</summary>
        static BatchSlot TakeNextSlot(WELNEREXRenderPipelineState st) {
            // Takes the first batch, in list order, that still has unsubmitted sets, and advances
            // its NextSet under the lock so each set is taken once. Example: batches with Pend
            // counts 2 and 3 and NextSet values 2 and 0 give set 0 of the second batch, whose
            // NextSet becomes 1.
            lock (st.Lock) {
                foreach (WELNEREXRenderQueueBatch batch in st.Batches) {
                    if (batch.NextSet < batch.Pend.Count) {
                        BatchSlot slot = new BatchSlot();
                        slot.Pend = batch.Pend[batch.NextSet];
                        slot.Batch = batch;
                        slot.BatchIndex = batch.NextSet;
                        batch.NextSet++;
                        return slot;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Applies the same test as TakeNextSlot without taking anything, so the exit check does
        /// not consume a set.
        /// </summary>
        static bool HasPendingSets(WELNEREXRenderPipelineState st) {
            lock (st.Lock) {
                foreach (WELNEREXRenderQueueBatch batch in st.Batches) {
                    if (batch.NextSet < batch.Pend.Count) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>一组就绪：校验+归档+缺图扫描+回执+分发，批次内全部分发后标记完成。</summary>
        static void DispatchSlot(BatchSlot slot, WELNEREXRenderPollResult res, Stopwatch sw) {
            WELNEREXRenderPend p = slot.Pend;
            // A warnings list is guaranteed so that a missing-image warning can be appended and
            // later joined into the index entry.
            if (res.Warnings == null) {
                res.Warnings = new List<string>();
            }
            VerifyEchoRoots(res, p.Req, res.JobId);
            WELNEREXRenderArchive.SaveCommand(res.JobId, res);
            List<ExportConfig> outList = ApplyInstructions(res, p.Local);
            try {
                // The missing-image scan looks only at the first output's SaveDirectory; when
                // there is no output, dir stays null.
                string dir = null;
                if (outList != null && outList.Count > 0) {
                    dir = outList[0].SaveDirectory;
                }
                string sample;
                int missing = global::Annotations.MissingScanner.CountMissing(dir, out sample);
                // A positive count adds a warning with the count and a sample name; that warning
                // then appears in the archive index and the log.
                if (missing > 0) {
                    string warn = Localization.Strings.aBh() + missing.ToString() + Localization.Strings.aBI() + sample + Localization.Strings.aBi();
                    res.Warnings.Add(warn);
                    WELNEREXRenderClient.Log(Localization.Strings.aBJ() + warn);
                }
            } catch {
                // 缺图扫描失败不影响分发
            }
            // The receipt and the index entry are written after the scan, so the index includes
            // any missing-image warning.
            WELNEREXRenderClient.ReportSynced(res.JobId, outList.Count);
            WELNEREXRenderArchive.AddIndex(res.JobId, p.Req.Layout, p.Req.Templates.Count, outList.Count, Localization.Strings.aaF(),
                sw.ElapsedMilliseconds, String.Join(Localization.Strings.HW(), res.Warnings.ToArray()));
            // The signature is released in finally even if Dispatch throws; in that case the
            // exception propagates and MarkSetDispatched is skipped for this set.
            try {
                p.Dispatch(outList);
            } finally {
                Release(p.Req.IdemKey);
            }
            // Once every entry in the batch's JobIds is positive, meaning each set has recorded a
            // job, the whole batch is marked complete.
            WELNEREXRenderQueue.MarkSetDispatched(slot.Batch, slot.BatchIndex, res.JobId);
            if (slot.Batch.JobIds.All(id => id > 0)) {
                WELNEREXRenderQueue.Complete(slot.Batch);
            }
            WELNEREXRenderClient.Log(String.Format(Localization.Strings.aBj(), res.JobId, p.Local.Count, outList.Count, res.Warnings.Count));
        }

        /// <summary>轮询结果处于失败类状态时抛出。</summary>
        static void ThrowIfFailed(WELNEREXRenderPollResult res) {
            // Four failure states are compared without regard to case, each throwing with the job
            // id. The first one reports ErrMsg, or ErrCode when ErrMsg is empty. Any other state
            // returns normally and the caller keeps waiting.
            if (string.Equals(res.State, Localization.Strings.aAK(), StringComparison.OrdinalIgnoreCase)) {
                throw new Exception(Localization.Strings.aBa() + res.JobId.ToString() + Localization.Strings.Eh() + (string.IsNullOrEmpty(res.ErrMsg) ? res.ErrCode : res.ErrMsg));
            }
            if (string.Equals(res.State, Localization.Strings.aAk(), StringComparison.OrdinalIgnoreCase)) {
                throw new Exception(Localization.Strings.aBB() + res.JobId.ToString() + Localization.Strings.ao());
            }
            if (string.Equals(res.State, Localization.Strings.aAV(), StringComparison.OrdinalIgnoreCase)) {
                throw new Exception(Localization.Strings.aAv() + res.JobId.ToString() + Localization.Strings.ao());
            }
            if (string.Equals(res.State, Localization.Strings.aAW(), StringComparison.OrdinalIgnoreCase)) {
                throw new Exception(Localization.Strings.aAw() + res.JobId.ToString() + Localization.Strings.aAX());
            }
        }

        static void ShowError(Exception ex) {
            // When silent is 1, no dialog is shown; the caller has already logged the error.
            if (WELNEREXRenderClient.Cfg != null && WELNEREXRenderClient.Cfg.silent == 1) {
                return;
            }
            // Exceptions from MessageBox.Show are swallowed, so reporting an error can never raise
            // a new one.
            try {
                MessageBox.Show(Localization.Strings.aBK() + (ex == null ? Localization.Strings.dH() : ex.Message) + Localization.Strings.aBk(),
                    Localization.Strings.aBL(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            } catch {
            }
        }

        /// <summary>由已保存路径（输出根\日期\类别\产品\系列\档位）反推渲染上下文。</summary>
        public static WELNEREXRenderCtx FromSavedPath(string outputRoot, string savept, string bx, string cpmc, int saveFormat, string cpdm = null) {
            WELNEREXRenderCtx ctx = new WELNEREXRenderCtx();
            // Trailing separators are trimmed so that, once the prefix is stripped, the leftover
            // leading separator is dropped by the split below.
            ctx.OutputRoot = (outputRoot ?? Localization.Strings.e()).TrimEnd('\\', '/');
            ctx.Variant = bx ?? Localization.Strings.e();
            ctx.ProductName = cpmc ?? Localization.Strings.e();
            ctx.ProductCode = cpdm ?? Localization.Strings.e();
            ctx.SaveFormat = saveFormat;
            string rest = savept ?? Localization.Strings.e();
            // The output root is stripped only when savept starts with it (ignoring case);
            // otherwise the whole path is split.
            if (!string.IsNullOrEmpty(ctx.OutputRoot) && rest.StartsWith(ctx.OutputRoot, StringComparison.OrdinalIgnoreCase)) {
                rest = rest.Substring(ctx.OutputRoot.Length);
            }
            // Example: root D:\out and savept D:\out\d\c\p\s\t\x give parts d, c, p, s, t, x, so
            // Date d, Category c, Product p, Series s and Tier t; extra parts are ignored. Fewer
            // than five parts throw.
            string[] parts = rest.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5) {
                throw new Exception(Localization.Strings.aBl() + savept + Localization.Strings.aBM());
            }
            ctx.Date = parts[0];
            ctx.Category = parts[1];
            ctx.Product = parts[2];
            ctx.Series = parts[3];
            ctx.Tier = parts[4];
            return ctx;
        }

        /// <summary>平铺输出的渲染上下文（不分类别/产品目录）。</summary>
        public static WELNEREXRenderCtx Flat(string outputRoot, string scene, string title, int saveFormat) {
            WELNEREXRenderCtx ctx = new WELNEREXRenderCtx();
            // Flat contexts use the aaM() layout, a default scene when none is given, and today's
            // date formatted with aC().
            ctx.Layout = Localization.Strings.aaM();
            ctx.OutputRoot = (outputRoot ?? Localization.Strings.e()).TrimEnd('\\', '/');
            ctx.Scene = string.IsNullOrEmpty(scene) ? Localization.Strings.aBm() : scene;
            ctx.Title = title ?? Localization.Strings.e();
            ctx.SaveFormat = saveFormat;
            ctx.Date = DateTime.Now.ToString(Localization.Strings.aC());
            return ctx;
        }

        /// <summary>本地配置 + 上下文 → 渲染请求；签名为空时按内容生成。</summary>
        static WELNEREXRenderReq BuildReq(List<ExportConfig> local, WELNEREXRenderCtx ctx) {
            // The layout comes from ctx.IsFour, the scene defaults to aAi(), and the title goes
            // through Clip with a limit of 200 characters.
            WELNEREXRenderReq req = new WELNEREXRenderReq {
                Layout = ctx.IsFour ? Localization.Strings.aaM() : Localization.Strings.aAI(),
                Scene = string.IsNullOrEmpty(ctx.Scene) ? Localization.Strings.aAi() : ctx.Scene,
                Title = Clip(ctx.Title, 200),
                IdemKey = ctx.IdemKey ?? Localization.Strings.e(),
                Cpmc = ctx.ProductName,
                Cpdm = ctx.ProductCode ?? Localization.Strings.e(),
                SaveFormat = ctx.SaveFormat,
                Roots = new WELNEREXRenderRoots {
                    Template = WELNEREXPathFix.FixUnc(TemplateRoot(local, ctx)),
                    Source = WELNEREXPathFix.FixUnc(ctx.SourceRoot ?? Localization.Strings.e()),
                    Output = WELNEREXPathFix.FixUnc(ctx.OutputRoot)
                },
                Org = new WELNEREXRenderOrg {
                    Date = ctx.Date,
                    Category = ctx.Category,
                    Product = ctx.Product,
                    Packaging = ctx.Variant ?? Localization.Strings.e(),
                    Series = ctx.Series ?? Localization.Strings.e(),
                    Tah = ctx.Tier ?? Localization.Strings.e()
                }
            };
            // Template names are sent relative to the UNC-repaired template root computed above.
            string root = req.Roots.Template;
            foreach (ExportConfig cfg in local) {
                // A configuration without a template throws, naming its SaveName.
                if (string.IsNullOrEmpty(cfg.Template)) {
                    throw new Exception(Localization.Strings.aBN() + cfg.SaveName + Localization.Strings.ao());
                }
                WELNEREXRenderTpl tpl = new WELNEREXRenderTpl { Name = RelativeTo(root, cfg.Template), Layers = new List<string>(), Images = new List<string>() };
                // Only the IsFour layout requires a save name and save directory per template and
                // copies them into the request; other layouts send neither.
                if (ctx.IsFour) {
                    if (string.IsNullOrWhiteSpace(cfg.SaveName)) {
                        throw new Exception(Localization.Strings.aBn() + cfg.Template + Localization.Strings.ao());
                    }
                    if (string.IsNullOrWhiteSpace(cfg.SaveDirectory)) {
                        throw new Exception(Localization.Strings.aBO() + cfg.Template + Localization.Strings.ao());
                    }
                    tpl.SaveName = cfg.SaveName;
                    tpl.SaveDir = cfg.SaveDirectory;
                }
                // Layers and Images are parallel lists: index i of both comes from the same
                // PicturetRepLay entry. Null values are replaced by e() so the two counts always
                // match.
                foreach (PicturetRepLay lay in cfg.PicturetRepLay ?? new List<PicturetRepLay>()) {
                    tpl.Layers.Add(lay.LayName ?? Localization.Strings.e());
                    tpl.Images.Add(lay.ReplacePicture ?? Localization.Strings.e());
                }
                // A template with no replacement layers throws, naming the template.
                if (tpl.Layers.Count == 0) {
                    throw new Exception(Localization.Strings.aBo() + cfg.Template + Localization.Strings.aBP());
                }
                req.Templates.Add(tpl);
                // Text is taken once, from the first configuration that has TxtRepLay entries;
                // text on later configurations is not sent.
                if (req.Text.Count == 0 && cfg.TxtRepLay != null && cfg.TxtRepLay.Count > 0) {
                    req.Text.AddRange(cfg.TxtRepLay);
                }
            }
            if (req.Templates.Count == 0) {
                throw new Exception(Localization.Strings.aBp());
            }
            // A signature supplied on ctx is used as given; otherwise it is computed from the
            // request content.
            if (string.IsNullOrWhiteSpace(req.IdemKey)) {
                req.IdemKey = ComputeIdemKey(req);
            }
            return req;
        }

        /// <summary>请求内容签名（去重键，不作安全用途）。</summary>
        static string ComputeIdemKey(WELNEREXRenderReq req) {
            // Top-level fields are joined with '|'. Each template then adds its name, save name,
            // save dir, image count, and layer and image JSON separated by '>', and the text JSON
            // comes last.
            StringBuilder sb = new StringBuilder();
            // Image paths, layer names and text are hashed, but not Cpdm or the roots. Requests
            // that differ only in those fields get the same key and are treated as duplicates.
            sb.Append(req.Layout).Append('|').Append(req.Scene).Append('|').Append(req.Title).Append('|').Append(req.Cpmc).Append('|')
              .Append(req.SaveFormat).Append('|').Append(req.Org.Date).Append('|').Append(req.Org.Category).Append('|')
              .Append(req.Org.Product).Append('|').Append(req.Org.Packaging).Append('|').Append(req.Org.Series).Append('|')
              .Append(req.Org.Tah).Append('|');
            foreach (WELNEREXRenderTpl tpl in req.Templates) {
                sb.Append(tpl.Name).Append('>').Append(tpl.SaveName).Append('>').Append(tpl.SaveDir).Append('>').Append(tpl.Images.Count).Append('>');
                sb.Append(JsonConvert.SerializeObject(tpl.Layers)).Append('>').Append(JsonConvert.SerializeObject(tpl.Images)).Append('|');
            }
            sb.Append(JsonConvert.SerializeObject(req.Text));
            // Each hash byte is formatted with the By() format string, and only the first 24
            // characters of the hex text follow the aBQ() prefix. Identical content therefore
            // always produces the same key, across runs as well.
            using (MD5 md5 = MD5.Create()) {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                StringBuilder hex = new StringBuilder();
                foreach (byte b in hash) {
                    hex.Append(b.ToString(Localization.Strings.By()));
                }
                return Localization.Strings.aBQ() + hex.ToString(0, 24);
            }
        }

        /// <summary>单一 template_root：上下文指定优先，否则取各模板目录的最深公共目录。</summary>
        static string TemplateRoot(List<ExportConfig> local, WELNEREXRenderCtx ctx) {
            // An explicit template root on the context is returned as given, without checking it
            // against the templates.
            if (!string.IsNullOrWhiteSpace(ctx.TemplateRoot)) {
                return ctx.TemplateRoot;
            }
            List<string> dirs = new List<string>();
            foreach (ExportConfig cfg in local) {
                // Collects the distinct parent directories (ignoring case) and skips templates
                // with no parent.
                string dir = ParentDir(cfg.Template);
                if (!string.IsNullOrEmpty(dir) && !dirs.Contains(dir, StringComparer.OrdinalIgnoreCase)) {
                    dirs.Add(dir);
                }
            }
            if (dirs.Count == 0) {
                throw new Exception(Localization.Strings.aBq());
            }
            if (dirs.Count == 1) {
                return dirs[0];
            }
            // common starts at the first directory and climbs to its parent until each later
            // directory equals it or starts with it plus the FW() separator. Example: dirs D:\T\A
            // and D:\T\B give common D:\T\A; B is not under it, so common climbs to D:\T, which B
            // is under.
            string common = dirs[0];
            for (int j = 1; j < dirs.Count && !string.IsNullOrEmpty(common); j++) {
                while (!string.IsNullOrEmpty(common)) {
                    if (string.Equals(dirs[j], common, StringComparison.OrdinalIgnoreCase)
                        || dirs[j].StartsWith(common + Localization.Strings.FW(), StringComparison.OrdinalIgnoreCase)) {
                        break;
                    }
                    string parent = ParentDir(common);
                    // Reaching a path with no distinct parent means there is no shared directory;
                    // common becomes blank and the outer loop stops.
                    if (string.IsNullOrEmpty(parent) || string.Equals(parent, common, StringComparison.OrdinalIgnoreCase)) {
                        common = Localization.Strings.e();
                        break;
                    }
                    common = parent;
                }
            }
            if (!string.IsNullOrEmpty(common)) {
                return common;
            }
            // With no shared directory, the first template's directory is used as the root.
            return dirs[0];
        }

        /// <summary>
        /// Returns the e() fallback for a null or empty path and whenever Path.GetDirectoryName
        /// throws, for example on invalid characters.
        /// </summary>
        static string ParentDir(string path) {
            try {
                return string.IsNullOrEmpty(path) ? Localization.Strings.e() : Path.GetDirectoryName(path);
            } catch {
                return Localization.Strings.e();
            }
        }

        /// <summary>path 在 root 之下时返回相对路径，否则原样返回。</summary>
        static string RelativeTo(string root, string path) {
            // A blank root leaves every path unchanged.
            if (string.IsNullOrEmpty(root)) {
                return path;
            }
            root = root.TrimEnd('\\', '/');
            // Example: root D:\T\ is trimmed to D:\T, and a path that starts with D:\T plus the
            // FW() separator loses those characters plus one more, so only the part below the root
            // is returned.
            if (path.StartsWith(root + Localization.Strings.FW(), StringComparison.OrdinalIgnoreCase)) {
                return path.Substring(root.Length + 1);
            }
            return path;
        }

        /// <summary>远端回显的输出根/模板根须与请求一致，否则抛出。</summary>
        static void VerifyEchoRoots(WELNEREXRenderPollResult res, WELNEREXRenderReq req, long jobId) {
            // A null result is not checked here; ApplyInstructions rejects it next.
            if (res == null) {
                return;
            }
            // A job without an echo is only logged and passes unchecked.
            if (res.Echo == null) {
                WELNEREXRenderClient.Log(Localization.Strings.aBR() + jobId.ToString());
                return;
            }
            JObject roots = res.Echo[Localization.Strings.aBr()] as JObject;
            if (roots != null && req.Roots != null) {
                string output = roots.Value<string>(Localization.Strings.aBS());
                string template = roots.Value<string>(Localization.Strings.aBs());
                // A root is compared only when both the echoed and the requested values are
                // filled, and only through NormalizePath, so case, quotes, slash direction and
                // trailing separators do not matter.
                if (!string.IsNullOrWhiteSpace(output) && !string.IsNullOrWhiteSpace(req.Roots.Output) && !SamePath(output, req.Roots.Output)) {
                    throw new Exception(string.Format(Localization.Strings.aBT(), req.Roots.Output, output, jobId));
                }
                if (!string.IsNullOrWhiteSpace(template) && !string.IsNullOrWhiteSpace(req.Roots.Template) && !SamePath(template, req.Roots.Template)) {
                    throw new Exception(string.Format(Localization.Strings.aBt(), req.Roots.Template, template, jobId));
                }
            }
        }

        static bool SamePath(string a, string b) {
            return NormalizePath(a) == NormalizePath(b);
        }

        static string NormalizePath(string path) {
            // Example: ' "D:/Out/" ' becomes d:\out after trimming spaces and quotes, turning
            // slashes into backslashes, dropping the trailing separator and lower-casing.
            path = (path ?? Localization.Strings.e()).Trim().Trim('"').Replace('/', '\\');
            return path.TrimEnd('\\').ToLowerInvariant();
        }

        /// <summary>远端指令 → ExportConfig 列表：数量须与本地一致，UNC 路径修复后逐项校验。</summary>
        static List<ExportConfig> ApplyInstructions(WELNEREXRenderPollResult res, List<ExportConfig> local) {
            // Missing instructions throw with the job state, or the el() text when there is no
            // result at all.
            if (res == null || res.Instructions == null) {
                throw new Exception(Localization.Strings.aBU() + (res == null ? Localization.Strings.el() : res.State) + Localization.Strings.ao());
            }
            List<ExportConfig> list;
            try {
                // A deserialization failure is rethrown with its original message appended.
                list = res.Instructions.ToObject<List<ExportConfig>>();
            } catch (Exception ex) {
                throw new Exception(Localization.Strings.aBu() + ex.Message);
            }
            if (list == null || list.Count == 0) {
                throw new Exception(Localization.Strings.aBV() + res.JobId.ToString() + Localization.Strings.ao());
            }
            // The counts must match exactly: 4 local configurations with 3 instructions throws,
            // and the message gives both counts and the job id.
            if (list.Count != local.Count) {
                throw new Exception(string.Format(Localization.Strings.aBv(), list.Count, local.Count, res.JobId));
            }
            for (int i = 0; i < list.Count; i++) {
                ExportConfig cfg = list[i];
                if (cfg != null) {
                    // Paths are repaired first, each labelled for FixUncLogged's log;
                    // PictureDirectory is repaired only when it is set.
                    cfg.Template = WELNEREXPathFix.FixUncLogged(cfg.Template, Localization.Strings.sc());
                    cfg.SaveDirectory = WELNEREXPathFix.FixUncLogged(cfg.SaveDirectory, Localization.Strings.gL());
                    if (cfg.PicturetRepLay != null) {
                        foreach (PicturetRepLay lay in cfg.PicturetRepLay) {
                            if (lay != null) {
                                lay.ReplacePicture = WELNEREXPathFix.FixUncLogged(lay.ReplacePicture, Localization.Strings.sD());
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(cfg.PictureDirectory)) {
                        cfg.PictureDirectory = WELNEREXPathFix.FixUncLogged(cfg.PictureDirectory, Localization.Strings.aBW());
                    }
                }
            }
            // The second pass checks the repaired values. Each entry needs a template, a save
            // directory, a save name and at least one picture layer, and errors report 1-based
            // positions.
            for (int i = 0; i < list.Count; i++) {
                ExportConfig cfg = list[i];
                if (cfg == null || string.IsNullOrEmpty(cfg.Template)) {
                    throw new Exception(Localization.Strings.vV() + (i + 1).ToString() + Localization.Strings.aBw());
                }
                if (string.IsNullOrEmpty(cfg.SaveDirectory)) {
                    throw new Exception(Localization.Strings.vV() + (i + 1).ToString() + Localization.Strings.aBX());
                }
                if (string.IsNullOrEmpty(cfg.SaveName)) {
                    throw new Exception(Localization.Strings.vV() + (i + 1).ToString() + Localization.Strings.aBx());
                }
                if (cfg.PicturetRepLay == null || cfg.PicturetRepLay.Count == 0) {
                    throw new Exception(Localization.Strings.vV() + (i + 1).ToString() + Localization.Strings.aBY());
                }
            }
            return list;
        }

        /// <summary>
        /// Replaces every DO() and Bt() occurrence with bZ() and then cuts the text to max
        /// characters; for example, a 250-character title keeps its first 200. Null or empty text
        /// returns the e() fallback.
        /// </summary>
        static string Clip(string text, int max) {
            if (string.IsNullOrEmpty(text)) {
                return Localization.Strings.e();
            }
            text = text.Replace(Localization.Strings.DO(), Localization.Strings.bZ()).Replace(Localization.Strings.Bt(), Localization.Strings.bZ());
            if (text.Length > max) {
                return text.Substring(0, max);
            }
            return text;
        }

        /// <summary>上报文件清单；失败只记日志。</summary>
        public static void Report(long jobId, IList<WELNEREXRenderItem> items) {
            // Nothing is reported for a job id of 0 or less, or while offline.
            if (jobId <= 0 || !WELNEREXRenderClient.Online) {
                return;
            }
            try {
                // The items are copied into a new list before they are sent; any failure is logged
                // with the job id and is not rethrown.
                WELNEREXRenderClient.Report(jobId, new List<WELNEREXRenderItem>(items));
            } catch (Exception ex) {
                WELNEREXRenderClient.Log(Localization.Strings.aBy() + jobId.ToString() + Localization.Strings.de() + ex.Message);
            }
        }
    }
}
