using System;
using System.IO;

namespace TalvoNo.Assistant
{
    /// <summary>
    /// 助手的文件位置。根目录与客户端共用 %ProgramData%\TalvoNo（两个标记文件客户端也读）；
    /// 环境变量 TALVONO_ASSISTANT_ROOT 可另指一个根目录（测试、同机多开时用）。
    /// </summary>
    internal static class AppPaths
    {
        private const int KeepLogDays = 14;

        public static string Root
        {
            get
            {
                string over = Environment.GetEnvironmentVariable("TALVONO_ASSISTANT_ROOT");
                if (!string.IsNullOrEmpty(over)) return over;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalvoNo");
            }
        }
        public static string LogDir { get { return Path.Combine(Root, "assistant_logs"); } }
        public static string ConfigFile { get { return Path.Combine(Root, "assistant_config.json"); } }
        public static string IdleFlagFile { get { return Path.Combine(Root, "assistant_idle.flag"); } }
        public static string UpdateQuitFlagFile { get { return Path.Combine(Root, "assistant_update_quit.flag"); } }

        public static void Ensure()
        {
            try
            {
                Directory.CreateDirectory(Root);
                Directory.CreateDirectory(LogDir);
            }
            catch { }
        }

        /// <summary>删掉 KeepLogDays 天前的日志与审计文件。不写日志（它在 Log 可用之前跑）。</summary>
        public static int CleanupLogs()
        {
            int n = 0;
            try
            {
                if (!Directory.Exists(LogDir)) return 0;
                DateTime cut = DateTime.Now.AddDays(-KeepLogDays);
                foreach (string f in Directory.GetFiles(LogDir))
                {
                    try
                    {
                        if (File.GetLastWriteTime(f) < cut) { File.Delete(f); n++; }
                    }
                    catch { }
                }
            }
            catch { }
            return n;
        }
    }
}
