/*
 * Runs export write jobs on one background thread. Enqueue adds a job under SyncRoot and starts
 * the worker if none is alive. Run repeatedly takes the job with the lowest Priority value, oldest
 * first, and applies ItemAction to each of its items. A guard checked just before the job runs
 * decides whether it is still wanted, and a shared clock spaces successive writes by the job's
 * MinIntervalMs. Each dequeued job gets its Completed callback once, on the worker thread.
 */
using System;

namespace Annotations
{
    internal static class BackgroundJobQueue
    {
        // 导出后台写出：单一写出线程 + 按优先级（数值小者先）取任务 + 每批节流。
        public static void Enqueue(System.Func<bool> guard, System.Action<string> itemAction, System.Collections.Generic.List<string> items, int minIntervalMs,
            string label, System.Action<bool> completed, int priority)
        {
            // An empty or null list is never queued; the callback fires at once with true, on the
            // caller's thread.
            if (items == null || items.Count == 0)
            {
                if (completed != null)
                {
                    try { completed(true); }
                    catch (Exception ex) { 产品图片生成.AppGuard.Log("构建完成回调失败", ex); }
                }
                return;
            }
            lock (SyncRoot)
            {
                var jobs = Jobs;
                // Sequence grows under the lock, so it records strict arrival order and breaks
                // priority ties. A negative interval is stored as 0, which turns throttling off.
                jobs.Add(new QueuedJob { Guard = guard, ItemAction = itemAction, Items = items, MinIntervalMs = Math.Max(0, minIntervalMs), Label = label, Completed = completed, Priority = priority, Sequence = ++lastSequence });
                // The worker clears this field under the same lock before it exits, so a job added
                // afterwards finds null here and starts a fresh thread.
                if (worker == null || !worker.IsAlive)
                {
                    worker = new System.Threading.Thread(Run) { IsBackground = true, Name = "PodExportWriter" };
                    worker.Start();
                }
                产品图片生成.WELNEREXRenderClient.Log("构建写盘：投递 " + items.Count + " 个 " + label + " 导出（优先级 " + priority + "，待队列 " + Jobs.Count + "，节流 " + Math.Max(0, minIntervalMs) + "ms）");
            }
        }

        static void Run()
        {
            while (true)
            {
                QueuedJob item;
                lock (SyncRoot)
                {
                    if (Jobs.Count == 0)
                    {
                        worker = null;
                        break;
                    }
                    // A linear scan for the smallest Priority, with the older Sequence winning
                    // ties: from jobs (P2,S1), (P1,S3) and (P1,S2) it picks (P1,S2).
                    int best = 0;
                    for (int k = 1; k < Jobs.Count; k++)
                        if (Jobs[k].Priority < Jobs[best].Priority || (Jobs[k].Priority == Jobs[best].Priority && Jobs[k].Sequence < Jobs[best].Sequence))
                            best = k;
                    item = Jobs[best];
                    Jobs.RemoveAt(best);
                }
                var sw = System.Diagnostics.Stopwatch.StartNew();
                bool ok = false;
                try
                {
                    // A null guard leaves this false, so a job without a guard is treated as stale
                    // and skipped. So is a job whose guard throws.
                    bool noStale = false;
                    if (item.Guard != null)
                    {
                        try { noStale = item.Guard(); }
                        catch { noStale = false; }
                    }
                    if (!noStale)
                    {
                        ok = false;
                        产品图片生成.WELNEREXRenderClient.Log("构建写盘：跳过过期任务 " + item.Label);
                        产品图片生成.AppGuard.Note("构建写盘跳过过期任务 " + item.Label);
                    }
                    else
                    {
                        // Throttling measures from the previous finished write, not from this
                        // job's enqueue time. lastWriteMs starts at -1, so the first job never
                        // waits. With MinIntervalMs 500 and 200 ms since the last write, the
                        // thread sleeps 300 ms.
                        if (item.MinIntervalMs > 0 && lastWriteMs >= 0)
                        {
                            long sinceLast = Clock.ElapsedMilliseconds - lastWriteMs;
                            if (sinceLast < item.MinIntervalMs)
                                System.Threading.Thread.Sleep((int)(item.MinIntervalMs - sinceLast));
                        }
                        // Items fail independently: an exception is counted and logged, and the
                        // remaining items still run. ok is true only when there are zero failures.
                        int fail = 0;
                        for (int i = 0; i < item.Items.Count; i++)
                        {
                            try { item.ItemAction(item.Items[i]); }
                            catch (Exception ex) { fail++; 产品图片生成.AppGuard.Log("构建写盘失败", ex); }
                        }
                        lastWriteMs = Clock.ElapsedMilliseconds;
                        ok = fail == 0;
                        if (!ok) 产品图片生成.AppGuard.Note("构建写盘 " + fail + "/" + item.Items.Count + " 失败（" + item.Label + "）");
                    }
                    sw.Stop();
                    产品图片生成.WELNEREXRenderClient.Log("构建写盘：已完成 " + item.Items.Count + " 个，耗时 " + sw.ElapsedMilliseconds + "ms（" + item.Label + "完成，CPU可用于下一批导出）");
                }
                catch (Exception ex)
                {
                    产品图片生成.AppGuard.Log("构建写盘线程异常", ex);
                }
                finally
                {
                    // Runs for every dequeued job, including skipped ones (with false) and ones
                    // that reached the outer catch.
                    if (item.Completed != null)
                    {
                        try { item.Completed(ok); }
                        catch (Exception ex) { 产品图片生成.AppGuard.Log("构建完成回调失败", ex); }
                    }
                }
            }
        }

        // 丢弃尚未开始的写出任务。
        public static void ClearQueue()
        {
            // Removes only jobs that Run has not yet taken; a job already in progress finishes.
            // Removed jobs never get their Completed callback.
            lock (SyncRoot)
            {
                Jobs.Clear();
            }
        }

        static readonly object SyncRoot = new object();
        static readonly System.Collections.Generic.List<QueuedJob> Jobs = new System.Collections.Generic.List<QueuedJob>();
        static long lastSequence;
        static System.Threading.Thread worker;
        /// <summary>
        /// A monotonic clock shared across jobs; lastWriteMs is read and written only inside Run.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        static long lastWriteMs = -1;
        class QueuedJob
        {
            public System.Func<bool> Guard;
            public System.Action<string> ItemAction;
            public System.Collections.Generic.List<string> Items;
            public int MinIntervalMs;
            public string Label;
            public System.Action<bool> Completed;
            public int Priority;
            public long Sequence;
        }
    }
}
