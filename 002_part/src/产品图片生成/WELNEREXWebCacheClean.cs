using System;
using System.IO;

namespace 产品图片生成
{
    /// <summary>
    /// Deletes the browser control's disposable caches under the client's cache folder; cookies
    /// and local storage (the logins) stay.
    /// </summary>
    public static class WELNEREXWebCacheClean
    {
        private static readonly string[] CacheDirs = { "Cache", "Code Cache", "GPUCache", "ShaderCache", "GrShaderCache" };

        /// <summary>Returns the number of cache folders removed.</summary>
        public static int Clean(string baseDir)
        {
            string root = WELNEREXPaths.CacheDirOf(baseDir);
            if (!Directory.Exists(root)) return 0;
            int n = 0;
            foreach (string dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
            {
                if (Array.IndexOf(CacheDirs, Path.GetFileName(dir)) < 0 || !Directory.Exists(dir)) continue;
                try { Directory.Delete(dir, true); n++; }
                catch (Exception ex) { AppGuard.Log("WebCacheClean " + dir, ex); }
            }
            if (n > 0) AppGuard.Note("WebCacheClean: " + n + " cache folders removed");
            return n;
        }
    }
}
