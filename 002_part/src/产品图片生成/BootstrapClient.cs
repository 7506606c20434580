/*
 * Fetches the current user's scheme records from the server on a worker thread and adds each
 * record's category to Form1.SchemeCategorySync. A generation counter connects the two methods.
 * ClearCache increments the counter and empties the cache. StartBackgroundSync captures the
 * counter before fetching and compares it afterwards.
 */
using System.Threading;
using System.Threading.Tasks;

namespace 产品图片生成
{
    /// <summary>
    /// 登录后的方案规则后台同步：拉取当前账号的云端方案记录，把其类目交给方案目录缓存。
    /// 登录前清空缓存，避免沿用上一个账号的类目；清空后仍在途的旧同步结果被丢弃。
    /// </summary>
    public static class BootstrapClient
    {
        private static int generation;

        public static void ClearCache()
        {
            Interlocked.Increment(ref generation);
            Form1.SchemeCategorySync.Clear();
        }

        public static Task StartBackgroundSync()
        {
            long uid = ApiSession.Uid;
            // With no positive uid nothing is fetched, and a task that has already completed is
            // returned.
            if (uid <= 0) return Task.FromResult(0);
            int gen = Volatile.Read(ref generation);
            return Task.Run(() =>
            {
                try
                {
                    int max;
                    var list = new WELNEREXStore(ApiSession.Send, null).LoadBlobServer(uid, out max);
                    // A changed generation means ClearCache ran while the fetch was in flight, so
                    // this list is dropped before any category is added.
                    if (gen != Volatile.Read(ref generation)) return;
                    foreach (var s in list) Form1.SchemeCategorySync.AddCached(s.ProductCategory);
                    AppGuard.Note("BootstrapClient uid=" + WELNEREXSealed.MaskId(uid) + " schemes=" + list.Count + " v=" + max);
                }
                catch (System.Exception ex) { AppGuard.Log("BootstrapClient", ex); }
            });
        }
    }
}
