using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace 产品图片生成
{
    /// <summary>
    /// Guarded steps and the client's log (LogPath(LogName)): Run/Get turn an exception into a
    /// log line, Warn/Fatal also tell the user unless Silent (the screenshot self-tests set it).
    /// Logging never throws.
    /// </summary>
    public static class AppGuard
    {
        public const string LogName = "app.log";
        private const long MaxLog = 1 << 20;
        private static readonly object Sync = new object();
        private static int installed;

        /// <summary>Suppresses every dialog (messages go to the log and stderr only).</summary>
        public static bool Silent { get; set; }

        /// <summary>Set when AntiDebugCheck found a debugger; BuildStartupCheckText reports it.</summary>
        public static string DebuggerFinding { get; private set; } = "";

        private static void Write(string kind, string text)
        {
            try
            {
                lock (Sync)
                {
                    string p = WELNEREXPaths.LogPath(LogName);
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    var fi = new FileInfo(p);
                    if (fi.Exists && fi.Length > MaxLog) File.Copy(p, p + ".1", true);
                    if (fi.Exists && fi.Length > MaxLog) File.Delete(p);
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + kind + "] " + text + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        public static void Note(string text) { Write("note", text ?? ""); }

        public static void Log(string where, Exception ex) { Write("error", (where ?? "") + ": " + (ex == null ? "" : ex.ToString())); }

        /// <summary>Type and message of ex and its inner exceptions on one line.</summary>
        public static string OneLine(Exception ex)
        {
            if (ex == null) return "";
            var sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" <- ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            return sb.ToString().Replace("\r", " ").Replace("\n", " ");
        }

        private static void Show(IWin32Window owner, string text, string title, MessageBoxIcon icon)
        {
            if (Silent) { try { Console.Error.WriteLine(title + ": " + text); } catch { } return; }
            try
            {
                if (owner is Control c && c.InvokeRequired) { c.BeginInvoke((Action)(() => Show(owner, text, title, icon))); return; }
                MessageBox.Show(owner, text, title, MessageBoxButtons.OK, icon);
            }
            catch { }
        }

        /// <summary>Logs ex and shows what failed to the user (owner may be null).</summary>
        public static void Warn(IWin32Window owner, string what, Exception ex)
        {
            Log(what, ex);
            Show(owner, (what ?? "") + Environment.NewLine + OneLine(ex), what ?? "", MessageBoxIcon.Warning);
        }

        /// <summary>Logs an error the current step cannot recover from and tells the user.</summary>
        public static void Fatal(Exception ex, string what)
        {
            Log("FATAL " + what, ex);
            Show(null, (what ?? "") + Environment.NewLine + OneLine(ex), what ?? "", MessageBoxIcon.Error);
        }

        /// <summary>Runs action; false (and a log line) when it threw.</summary>
        public static bool Run(string step, Action action)
        {
            try { action(); return true; }
            catch (Exception ex) { Log(step, ex); return false; }
        }

        /// <summary>Runs action; when it throws, the user is warned through owner. False when it threw.</summary>
        public static bool Run(IWin32Window owner, string step, Action action)
        {
            try { action(); return true; }
            catch (Exception ex) { Warn(owner, step, ex); return false; }
        }

        /// <summary>The value of f, or fallback (with a log line) when it throws.</summary>
        public static T Get<T>(string step, Func<T> f, T fallback)
        {
            try { return f(); }
            catch (Exception ex) { Log(step, ex); return fallback; }
        }

        /// <summary>
        /// Routes unhandled exceptions of UI threads, other threads and unobserved tasks to the log
        /// (and the user). Only the first call does anything; it never throws.
        /// </summary>
        public static void Install()
        {
            if (Interlocked.Exchange(ref installed, 1) == 1) return;
            try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); }
            catch (Exception ex) { Log("Install: exception mode", ex); }
            try { Application.ThreadException += (s, e) => Fatal(e.Exception, "UI thread"); } catch { }
            try { AppDomain.CurrentDomain.UnhandledException += (s, e) => Log("unhandled" + (e.IsTerminating ? " (terminating)" : ""), e.ExceptionObject as Exception); } catch { }
            try { TaskScheduler.UnobservedTaskException += (s, e) => { Log("unobserved task", e.Exception); e.SetObserved(); }; } catch { }
        }

        [DllImport("kernel32.dll")]
        private static extern bool IsDebuggerPresent();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, ref bool isDebuggerPresent);

        /// <summary>
        /// Looks for an attached debugger (managed, and on Windows native or remote). A finding is
        /// logged and reported by the startup check; the run goes on. Returns true when found.
        /// </summary>
        public static bool AntiDebugCheck()
        {
            var found = new List<string>();
            if (Debugger.IsAttached) found.Add("managed debugger");
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try { if (IsDebuggerPresent()) found.Add("native debugger"); } catch { }
                try
                {
                    bool remote = false;
                    if (CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref remote) && remote) found.Add("remote debugger");
                }
                catch { }
            }
            DebuggerFinding = string.Join(", ", found.ToArray());
            if (found.Count > 0) Note("AntiDebugCheck: " + DebuggerFinding);
            return found.Count > 0;
        }

        /// <summary>
        /// Lists what differs from a ready install in dir: missing config, data root or its
        /// folders, missing assistant, unwritable data folder, a debugger. "" when nothing differs.
        /// </summary>
        public static string BuildStartupCheckText(string dir)
        {
            var lines = new List<string>();
            try
            {
                if (!WELNEREXAppCfg.Exists(dir)) lines.Add("config missing: " + WELNEREXAppCfg.PathOf(dir));
                else
                {
                    string root = WELNEREXAppCfg.RootOf(dir);
                    if (root.Length == 0) lines.Add("config has no " + WELNEREXAppCfg.RootKey);
                    else if (!Directory.Exists(root)) lines.Add("data root missing: " + root);
                    else
                        foreach (string d in WELNEREXAppCfg.SEED_DIRS)
                            if (!Directory.Exists(Path.Combine(root, d))) lines.Add("folder missing: " + Path.Combine(root, d));
                }
            }
            catch (Exception ex) { lines.Add("config unreadable: " + OneLine(ex)); }
            try { if (!File.Exists(WELNEREXHelper.ExePath(dir))) lines.Add("assistant missing: " + WELNEREXHelper.ExePath(dir)); }
            catch (Exception ex) { lines.Add("assistant path: " + OneLine(ex)); }
            try
            {
                string data = WELNEREXPaths.DataDirOf(dir);
                Directory.CreateDirectory(data);
                string probe = Path.Combine(data, ".w" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }
            catch (Exception ex) { lines.Add("data folder not writable: " + OneLine(ex)); }
            if (DebuggerFinding.Length > 0) lines.Add("debugger: " + DebuggerFinding);
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>Shows the startup check to the user when something differs (logged either way).</summary>
        public static void ShowStartupCheck(Form owner)
        {
            string text = BuildStartupCheckText(AppDomain.CurrentDomain.BaseDirectory);
            if (text.Length == 0) return;
            Note("startup check: " + text.Replace(Environment.NewLine, " | "));
            Show(owner, text, "startup check", MessageBoxIcon.Information);
        }
    }
}
