/*
 * Static helpers for a companion assistant process and for error logging. They cut a host and a
 * port out of a URI string, test with a short TCP connect whether something is listening, and
 * start the assistant executable, then poll until it listens. They also build flag-file paths
 * under AppPaths.Root and append timestamped lines to a sealed, size-capped log. EnsureRunning
 * chains IsListening, ExePath, Process.Start and AppendError. No state is kept between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace 产品图片生成
{
    public static class WELNEREXHelper
    {
        public const string ProcessName = "TalvoNo.Assistant";
        private const string AssistantExeRelativePath = "助手\\TalvoNo.Assistant.exe";

        /// <summary>
        /// Text is dropped up to three characters past where Tj() is found, then from the first
        /// '/', then from the last ':'. For example, "host:8080/api" becomes "host:8080" and then
        /// "host", and "[::1]:80" becomes "[::1]", whose brackets IsLocalTarget strips.
        /// </summary>
        public static string HostOf(string uri)
        {
            try
            {
                string t = (uri ?? Localization.Strings.e()).Trim();
                int sch = t.IndexOf(Localization.Strings.Tj()); if (sch >= 0) t = t.Substring(sch + 3);
                int slash = t.IndexOf('/'); if (slash >= 0) t = t.Substring(0, slash);
                int colon = t.LastIndexOf(':'); return colon >= 0 ? t.Substring(0, colon) : t;
            }
            catch { return Localization.Strings.e(); }
        }
        /// <summary>
        /// Uses the same cuts as HostOf. Text after the last ':' must parse as an int, or 0 is
        /// returned, so "host:8080" gives 8080 while "host" or "host:x" give 0.
        /// </summary>
        public static int PortOf(string uri)
        {
            try
            {
                string t = (uri ?? Localization.Strings.e()).Trim();
                int sch = t.IndexOf(Localization.Strings.Tj()); if (sch >= 0) t = t.Substring(sch + 3);
                int slash = t.IndexOf('/'); if (slash >= 0) t = t.Substring(0, slash);
                int colon = t.LastIndexOf(':');
                if (colon < 0) return 0;
                int p; return int.TryParse(t.Substring(colon + 1), out p) ? p : 0;
            }
            catch { return 0; }
        }
        /// <summary>
        /// The host matches if it equals one of three fixed names or the machine name, or if DNS
        /// resolves it to a loopback address or to one of this machine's own addresses. Any
        /// failure, including DNS errors, yields false.
        /// </summary>
        public static bool IsLocalTarget(string uri)
        {
            try
            {
                string host = HostOf(uri);
                if (string.IsNullOrEmpty(host)) return false;
                host = host.Trim().TrimStart('[').TrimEnd(']');
                if (host == Localization.Strings.ty() || host == Localization.Strings.tZ() || host == Localization.Strings.tz()) return true; 
                if (String.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
                IPAddress[] mine = Dns.GetHostAddresses(Environment.MachineName);
                foreach (IPAddress ip in Dns.GetHostAddresses(host))
                {
                    if (IPAddress.IsLoopback(ip)) return true;
                    foreach (IPAddress m in mine) if (ip.Equals(m)) return true; 
                }
            }
            catch { }
            return false;
        }
        public static bool IsListening(string uri)
        {
            try
            {
                int port = PortOf(uri);
                // A missing or unparsable port gives 0 here, so no connection is tried.
                if (port <= 0) return false;
                string host = HostOf(uri);
                // A blank host or the UA() value is replaced with ty() before connecting.
                if (string.IsNullOrEmpty(host) || host == Localization.Strings.UA()) host = Localization.Strings.ty();
                using (TcpClient cli = new TcpClient())
                {
                    IAsyncResult ia = cli.BeginConnect(host, port, null, null);
                    // The connect gets 1500 ms. If EndConnect throws, the result is false even
                    // when the wait finished.
                    bool ok = ia.AsyncWaitHandle.WaitOne(1500, false);
                    try { cli.EndConnect(ia); } catch { ok = false; }
                    return ok && cli.Connected;
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Blocks the calling thread. Each of the 40 polls sleeps 500 ms and then waits up to 1500
        /// ms for a connect, so the worst case is about 40 × 2 s = 80 s before the timeout message.
        /// Every failure path also writes to the error log.
        /// </summary>
        public static bool EnsureRunning(string uri, out string msg, string baseDir = null)
        {
            if (IsListening(uri)) { msg = Localization.Strings.Ua(); return true; }

            string exe = ExePath(baseDir);
            if (!File.Exists(exe))
            {
                msg = Localization.Strings.UB() + exe;
                AppendError(Localization.Strings.Ub() + msg);
                return false;
            }
            // The process starts in the executable's own folder, with Bl() as the fallback when
            // there is no directory part.
            try { Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe) ?? Localization.Strings.Bl(), UseShellExecute = true }); }
            catch (Exception ex)
            {
                msg = Localization.Strings.UC() + ex.Message; AppendError(msg);
                return false;
            }
            for (int i = 0; i < 40; i++)
            {
                Thread.Sleep(500);
                if (IsListening(uri)) { msg = Localization.Strings.Uc(); return true; }
            }
            msg = Localization.Strings.UD() + PortOf(uri).ToString() + Localization.Strings.Ud();
            AppendError(msg);
            return false;
        }
        /// <summary>
        /// Combines baseDir, or the app's base directory, with En().
        /// </summary>
        public static string ExePath(string baseDir = null) { return Path.Combine(baseDir ?? AppDomain.CurrentDomain.BaseDirectory ?? Localization.Strings.Bl(), Localization.Strings.En()); }

        public static string UpdateQuitFlagPath
        {
            // Falls back to e() when AppPaths.Root throws, so callers get a value instead of an
            // exception.
            get { try { return Path.Combine(TalvoNo.Assistant.AppPaths.Root, Localization.Strings.UE()); } catch { return Localization.Strings.e(); } }
        }

        public static string IdleFlagPath
        {
            get { try { return Path.Combine(TalvoNo.Assistant.AppPaths.Root, Localization.Strings.Ue()); } catch { return Localization.Strings.e(); } }
        }
        public static bool AssistantRetired
        {
            // True only when the idle flag path is non-blank and that file exists.
            get { try { string p = IdleFlagPath; return !String.IsNullOrEmpty(p) && File.Exists(p); } catch { return false; } }
        }
        public static string AssistantRetiredAt
        {
            get
            {
                try
                {
                    string p = IdleFlagPath;
                    if (String.IsNullOrEmpty(p) || !File.Exists(p)) return null;
                    string s = File.ReadAllText(p).Trim();
                    // The file's trimmed text is returned when present; otherwise its last write
                    // time is formatted with C(). Null means there is no flag or it could not be
                    // read.
                    return s.Length > 0 ? s : File.GetLastWriteTime(p).ToString(Localization.Strings.C());
                }
                catch { return null; }
            }
        }
        public static string LogPath(string baseDir = null) { return Path.Combine(baseDir ?? AppDomain.CurrentDomain.BaseDirectory ?? Localization.Strings.Bl(), Localization.Strings.UF()); }

        public static void AppendLog(string line) { }

        public static void AppendError(string line)
        {
            try
            {
                string logFile = LogPath();
                string dir = Path.GetDirectoryName(logFile);
                if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // 超 256KB 就清空重记。
                try { FileInfo fi = new FileInfo(logFile); if (fi.Exists && fi.Length > 262144) fi.Delete(); } catch { }
                // Each line is aH() + the local time in Uf() format + ah() + the text. The outer
                // catch means logging never throws to the caller.
                WELNEREXSealed.AppendSealedLine(logFile, Localization.Strings.aH() + DateTime.Now.ToString(Localization.Strings.Uf()) + Localization.Strings.ah() + line);
            }
            catch { }
        }

        /// <summary>
        /// Deletes two fixed files under the base directory's EW()/mH() folder. Each deletion is
        /// tried on its own, so one failure does not stop the other.
        /// </summary>
        public static void CleanupLegacyLogs()
        {
            string logsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Localization.Strings.EW(), Localization.Strings.mH());
            foreach (string name in new string[] { Localization.Strings.UG(), Localization.Strings.Ug() })
            {
                try { string path = Path.Combine(logsDir, name); if (File.Exists(path)) File.Delete(path); } catch { }
            }
        }
        public static void AppendSent(string json) { }
    }
}
