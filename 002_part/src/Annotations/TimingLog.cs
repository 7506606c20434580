/*
 * Appends one timestamped line per startup step to a log file, measuring from the first Log call.
 * The stopwatch and previous mark are shared static state under one lock, so concurrent callers
 * get consistent deltas; any failure is swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Annotations
{
    /// <summary>Startup timing: each line holds the ms since the first call and since the previous one.</summary>
    internal static class TimingLog
    {
        public const string FileName = "timing.log";
        private static readonly object Sync = new object();
        private static Stopwatch clock;
        private static long last;

        public static void Log(string step)
        {
            try
            {
                lock (Sync)
                {
                    if (clock == null)
                    {
                        // Created lazily, so the first call logs +0ms (0ms).
                        clock = Stopwatch.StartNew();
                        last = 0;
                    }
                    long now = clock.ElapsedMilliseconds;
                    // E.g. steps at 0, 120 and 450 ms log +0ms (0ms), +120ms (120ms) and +450ms
                    // (330ms).
                    string line = DateTime.Now.ToString("HH:mm:ss.fff") + " +" + now + "ms (" + (now - last) + "ms) " + step;
                    last = now;
                    string p = 产品图片生成.WELNEREXPaths.LogPath(FileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    File.AppendAllText(p, line + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }
}
