using System;
using System.IO;
using System.Text;

namespace TalvoNo.Assistant
{
    /// <summary>按天一个文件的文本日志（LogDir\assistant_yyyyMMdd.log）。写失败不抛。</summary>
    internal static class Log
    {
        private static readonly object Gate = new object();

        public static string FileOf(DateTime day)
        {
            return Path.Combine(AppPaths.LogDir, "assistant_" + day.ToString("yyyyMMdd") + ".log");
        }

        public static void Write(string message)
        {
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine;
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(AppPaths.LogDir);
                    File.AppendAllText(FileOf(now), line, new UTF8Encoding(false));
                }
                catch { }
            }
        }

        public static void Error(string context, Exception ex)
        {
            Write("[错误] " + context + "：" + (ex == null ? "-" : ex.GetType().Name + ": " + ex.Message
                + Environment.NewLine + ex.StackTrace));
        }
    }
}
