/*
 * Creates the data directory, a config file, and a test directory and file on first call, records
 * what it had to create, and notes that list once. Initialize is double-checked on DirInited, so
 * concurrent callers trigger the work at most once. Every step swallows its own errors, so one
 * failure does not stop the others.
 */
namespace Annotations
{
    internal static class DataInitializer
    {
        // Guaranteeing that the required directories and files exist
        static bool DirInited;
        static readonly object InitLock = new object();

        public static void Initialize(string reason)
        {
            if (DirInited) return;
            lock (InitLock)
            {
                if (DirInited) return;
                // The flag is set before any work, so if creation fails the process never retries.
                DirInited = true;
                var created = new System.Collections.Generic.List<string>();
                try
                {
                    string _td = 产品图片生成.WELNEREXPaths.DataPath("");
                    if (!System.IO.Directory.Exists(_td)) { System.IO.Directory.CreateDirectory(_td); created.Add("日志数据目录"); }
                }
                catch { }
                EnsureFile("config.json", "", created);
                // The directory must be ensured before its file, otherwise writing 1.txt would
                // fail and the error would be swallowed.
                EnsureDirectory(产品图片生成.WELNEREXPaths.DataPath("TestJsonDiff"), "TestJsonDiff测试目录", created);
                EnsureFile("TestJsonDiff/1.txt", "12345678", created);
                if (created.Count > 0)
                {
                    try { 产品图片生成.AppGuard.Note("启动时自动补建 " + created.Count + " 个缺失的目录/文件：" + string.Join("、", created.ToArray()) + "（如非有意删除，请留意；必要文件会按需重建）"); } catch { }
                }
            }
        }

        static void EnsureFile(string relativePath, string content, System.Collections.Generic.List<string> created)
        {
            try
            {
                string p = 产品图片生成.WELNEREXPaths.DataPath(relativePath);
                if (System.IO.File.Exists(p)) return;
                // New files get a UTF-8 byte order mark; an existing file is left untouched
                // whatever its content.
                System.IO.File.WriteAllText(p, content, new System.Text.UTF8Encoding(true));
                created.Add(relativePath);
            }
            catch { }
        }
        static void EnsureDirectory(string p, string name, System.Collections.Generic.List<string> created)
        {
            try
            {
                if (System.IO.Directory.Exists(p)) return;
                System.IO.Directory.CreateDirectory(p);
                created.Add(name);
            }
            catch { }
        }
    }
}
