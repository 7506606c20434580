/*
 * Runs render jobs one at a time on a single background STA thread. Submit enqueues a request
 * together with its reply callback. Loop then takes each item, spaces out jobs when the output
 * directory changes, passes the set gate, and either skips a job that RenderDedup says was already
 * produced or runs it through PsRunner. For every job the finally block updates the done and
 * failed counters and the last-active time, and calls the reply callback exactly once. The main
 * thread reads IsIdle, LastActiveUtc and PendingCount, and calls RequestDrain to close the queue
 * before an update exit.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TalvoNo.Assistant
{
    /// <summary>
    /// 单工位 Photoshop 执行器：后台 STA 线程串行消费渲染队列。
    /// PS 是单进程单工位的，因此任务必须串行；已出过的任务可按记录跳过重出。
    /// </summary>
    internal sealed class Executor
    {
        /// <summary>
        /// Unbounded FIFO queue. After CompleteAdding, Add throws InvalidOperationException, and
        /// the consuming loop ends once the remaining items are taken.
        /// </summary>
        private readonly BlockingCollection<Work> _queue = new BlockingCollection<Work>();
        private readonly Thread _worker;

        /// <summary>
        /// Changed only through Interlocked and read through Interlocked.Read, so other threads
        /// always see a whole 64-bit value.
        /// </summary>
        private long _done;
        private long _failed;
        /// <summary>
        /// True from the moment a job is dequeued until its finally block. It is volatile so the
        /// watcher threads see the worker's latest write.
        /// </summary>
        private volatile bool _running;

        public long DoneCount { get { return Interlocked.Read(ref _done); } }
        public long FailedCount { get { return Interlocked.Read(ref _failed); } }
        public bool IsRunning { get { return _running; } }
        /// <summary>
        /// The idle-exit watcher checks this twice, before and after its grace sleep. Both an empty
        /// queue and no job in hand are needed.
        /// </summary>
        public bool IsIdle { get { return _queue.Count == 0 && !_running; } }
        /// <summary>
        /// 更新退场：停止接新活；手头没有正在执行的任务时返回 true。
        /// 由主线程拿它当退出闸。
        /// </summary>
        public bool RequestDrain()
        {
            // Exceptions are swallowed so the update watcher can call this on every poll. The
            // first call closes the queue, and the return value then only reflects whether a job
            // is still executing.
            try { _queue.CompleteAdding(); } catch { }
            return !_running;
        }
        /// <summary>
        /// The job in hand counts as one, so two queued items plus one running job gives 3.
        /// </summary>
        public int PendingCount { get { return _queue.Count + (_running ? 1 : 0); } }
        /// <summary>最近一次"忙碌/出队/完成"的时刻（UTC）；空闲收摊看的就是它。</summary>
        private long _lastActiveTicks = DateTime.UtcNow.Ticks;
        public DateTime LastActiveUtc
        {
            // Ticks are kept in a long so they can be swapped atomically across threads. They are
            // rebuilt here as a UTC DateTime.
            get { return new DateTime(Interlocked.Read(ref _lastActiveTicks), DateTimeKind.Utc); }
        }

        public Executor()
        {
            _worker = new Thread(Loop);
            _worker.IsBackground = true;
            _worker.Name = "render-worker";
            // The apartment state must be set before Start. Every PsRunner call made from the
            // queue runs on this thread.
            _worker.SetApartmentState(ApartmentState.STA);
            _worker.Start();
        }

        public void Submit(RenderRequest request, Action<string> respond)
        {
            try
            {
                // Fails with InvalidOperationException only after RequestDrain has closed the
                // queue.
                _queue.Add(new Work { Request = request, Respond = respond });
            }
            catch (InvalidOperationException)
            {
                // 更新退场已停止接新活：必须回执，否则客户端会一直等到超时。
                Log.Write("已进入退场收尾，拒收新任务 " + (request != null && request.Job != null ? request.Job : "-"));
                try
                {
                    // The rejection is sent as a normal failed RenderResult, so the client gets
                    // the same JSON shape as a real failure.
                    if (respond != null)
                        respond(new RenderResult { Job = request != null ? request.Job : null,
                            Ok = false, Error = "助手正在更新，本条未接收，请重发" }.ToJson());
                }
                catch { }
            }
        }

        private void Loop()
        {
            // Blocks while the queue is empty. The loop ends only when the queue is marked
            // complete and drained; as a background thread it also dies with the process.
            foreach (Work work in _queue.GetConsumingEnumerable())
            {
                _running = true;
                Interlocked.Exchange(ref _lastActiveTicks, DateTime.UtcNow.Ticks);
                // A failing start hook must not drop the job, so its errors are ignored.
                try { PsRunner.OnTaskStarting(work.Request); } catch { }

                // 换到新的一套（不同输出目录）时，相邻任务之间主动拉开间隔；
                // 同一套内的连续任务不等。
                if (PsRunner.TaskIntervalMs > 0 && _lastObsDir.Length > 0
                    && !string.Equals(NormDir(work.Request.OutDir), _lastObsDir, StringComparison.OrdinalIgnoreCase))
                    Thread.Sleep(PsRunner.TaskIntervalMs);

                // This must run after the interval check above. That check compares the request
                // against the previous job's directory, which this call overwrites. The very first
                // job never waits, because the stored directory starts out empty.
                ObserveSetBoundary(work.Request);
                RenderResult result = new RenderResult { Job = work.Request.Job };
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    // 新的一套 = 不同 out 目录首条：在它出任何东西之前先过闸。
                    string gateNote;
                    // Runs before the dedup check, so even a job that ends up skipped passes the
                    // gate for its set.
                    PsRunner.GateNewSet(work.Request.OutDir, out gateNote);
                    if (!string.IsNullOrEmpty(gateNote)) Log.Write("套闸门：" + gateNote);

                    string skipTarget, skipWhy;
                    // A job dedup recognises is reported as a success with the earlier target
                    // file, and PS is not called. skipWhy can be non-empty in either outcome,
                    // which is why the else branch logs it too.
                    if (RenderDedup.TrySkip(work.Request, out skipTarget, out skipWhy))
                    {
                        Log.Write("断点续跑·跳过重出 " + (work.Request.Job ?? "-") + "：" + skipWhy);
                        result.Ok = true;
                        result.File = skipTarget;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(skipWhy))
                            Log.Write("断点续跑·不跳过 " + (work.Request.Job ?? "-") + "：" + skipWhy);
                        string error, target;
                        // Only a successful run is recorded for future skipping. Reconcile.Write
                        // runs whatever the result.
                        result.Ok = PsRunner.Run(work.Request, out target, out error);
                        result.File = target;
                        result.Error = error;
                        if (result.Ok) RenderDedup.Record(work.Request, work.Request.Job);
                        Reconcile.Write(work.Request);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception becomes a failed result carrying its message, so the reply in
                    // finally still goes out.
                    Log.Error("执行任务", ex);
                    result.Ok = false;
                    result.Error = ex.Message;
                }
                finally
                {
                    sw.Stop();
                    result.ElapsedMs = sw.ElapsedMilliseconds;
                    // Cleared before the reply is sent. By the time the client hears back, IsIdle
                    // may already be true if nothing else is queued.
                    _running = false;
                    Interlocked.Exchange(ref _lastActiveTicks, DateTime.UtcNow.Ticks);
                    if (result.Ok)
                    {
                        Interlocked.Increment(ref _done);
                        // _setOk is a plain increment because only this worker thread reads or
                        // writes the per-set fields.
                        _setOk++;
                    }
                    else Interlocked.Increment(ref _failed);
                    Log.Write("任务 " + (work.Request.Job ?? "-") + " " + (result.Ok ? ("完成 " + result.File) : ("失败 " + result.Error)) + " (" + result.ElapsedMs + "ms)");
                    try
                    {
                        // A closed connection must not stop the loop, so errors from the reply
                        // callback are ignored.
                        work.Respond(result.ToJson());
                    }
                    catch { }
                }
            }
        }

        // ── 套汇总：每换一套报条数、耗时和 PS 此刻工作集 ──
        private static string _lastObsDir = "";
        /// <summary>
        /// These per-set fields are static and unsynchronised; only the worker thread touches them.
        /// </summary>
        private static Stopwatch _setSw = Stopwatch.StartNew();
        private static int _setCount, _setOk;
        /// <summary>
        /// Trailing slashes are trimmed and the text lowercased, so "C:\Out\" and "c:\out" compare
        /// equal; null or empty becomes "".
        /// </summary>
        private static string NormDir(string d) { return string.IsNullOrEmpty(d) ? "" : d.TrimEnd('\\', '/').ToLowerInvariant(); }
        private static void ObserveSetBoundary(RenderRequest req)
        {
            string d = NormDir(req != null ? req.OutDir : null);
            // Same directory as the previous job: the job joins the current set. For directories
            // A, A, B, the B job logs a summary of 2 items for A and starts B with a count of 1.
            if (string.Equals(d, _lastObsDir, StringComparison.OrdinalIgnoreCase)) { _setCount++; return; }
            // Nothing is logged for the very first set, because there is no previous directory
            // yet.
            if (_lastObsDir.Length > 0 && _setCount > 0)
            {
                string mem = "-";
                // Reports PS memory in whole megabytes, or "-" when the process isn't found or
                // can't be read.
                try { Process p = PsGuard.FindPhotoshop(); if (p != null) { p.Refresh(); mem = (p.WorkingSet64 / (1024.0 * 1024)).ToString("N0") + "MB"; } }
                catch { }
                Log.Write(string.Format("套汇总：{0} 条（成功 {1}）套耗时 {2:N1}s  PS工作集={3}  ← {4}",
                    _setCount, _setOk, _setSw.ElapsedMilliseconds / 1000.0, mem, _lastObsDir));
            }
            _lastObsDir = d;
            // _setOk starts at 0 because the new set's first job hasn't finished; the finally
            // block adds to it afterwards.
            _setCount = 1; _setOk = 0;
            _setSw = Stopwatch.StartNew();
        }

        /// <summary>
        /// 执行前的环境校验：模板、素材存在，输出目录可写。
        /// </summary>
        internal static string Preflight(RenderRequest req, out string targetPath)
        {
            // Returns an empty string when every check passes, otherwise the first failure message
            // found. targetPath is set only when everything passes.
            targetPath = null;
            if (!File.Exists(req.Psd))
                return "模板不存在：" + req.Psd;
            // Every image source must already exist; the first missing one stops the check.
            foreach (ImageOp op in req.ImageOps)
                if (!File.Exists(op.Src))
                    return "素材不存在：" + op.Src;
            try
            {
                // Creates the output directory when it is absent; any failure is reported as not
                // writable.
                if (!Directory.Exists(req.OutDir))
                    Directory.CreateDirectory(req.OutDir);
            }
            catch (Exception ex)
            {
                return "输出目录不可写：" + ex.Message;
            }
            foreach (OutputOp op in req.Outputs)
            {
                // An output name that includes a directory part gets that directory created too. A
                // bare file name has no parent and is skipped.
                string parent = Path.GetDirectoryName(op.Name);
                if (!string.IsNullOrEmpty(parent))
                    try
                    {
                        if (!Directory.Exists(parent))
                            Directory.CreateDirectory(parent);
                    }
                    catch (Exception ex)
                    {
                        return "输出目录不可写：" + ex.Message;
                    }
            }
            // The first output's name is the target path reported to the caller.
            targetPath = req.Outputs[0].Name;
            return "";
        }

        /// <summary>
        /// Pairs a request with the callback that sends its JSON result back to the client.
        /// </summary>
        private sealed class Work
        {
            public RenderRequest Request;
            public Action<string> Respond;
        }
    }
}
