/*
 * Keeps a process-wide list of category names without duplicates, guarded by a lock on the list
 * itself. The list is filled by background fetches and by local adds. GetCached hands out a copy,
 * so callers can enumerate it while adds continue. StartBackground lists the user's server schemes
 * and adds one category name from each. On failure it logs instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace 产品图片生成
{
    public partial class Form1
    {
        /// <summary>
        /// 云端方案目录（产品类目名）缓存：登录后后台从服务器拉取，本地新建的类目随手加入。
        /// </summary>
        internal static class SchemeCategorySync
        {
            private static readonly List<string> cached = new List<string>();

            public static IEnumerable<string> GetCached()
            {
                lock (cached) return cached.ToArray();
            }

            public static void Clear()
            {
                lock (cached) cached.Clear();
            }

            public static void AddCached(string name)
            {
                name = (name ?? "").Trim();
                if (name.Length == 0) return;
                // Contains is case-sensitive, so names that differ only in letter case are both
                // kept.
                lock (cached) if (!cached.Contains(name)) cached.Add(name);
            }

            /// <summary>Lists the user's schemes on the server in the background and caches their categories.</summary>
            public static Task StartBackground()
            {
                long uid = ApiSession.Uid;
                // Without a positive uid no request is made, and a completed task is returned.
                if (uid <= 0) return Task.FromResult(0);
                return Task.Run(() =>
                {
                    try
                    {
                        var store = new WELNEREXStore(ApiSession.Send, null);
                        // Each record's name comes from the field named by qi(), or from qh() when
                        // that is missing. A null from both is dropped by AddCached.
                        foreach (var o in store.ListServer(uid: uid))
                            AddCached(o.Value<string>(Localization.Strings.qi()) ?? o.Value<string>(Localization.Strings.qh()));
                    }
                    catch (System.Exception ex) { AppGuard.Log("SchemeCategorySync", ex); }
                });
            }
        }
    }
}
