/*
 * Chooses how the program starts from its command-line switches, then runs one window on the
 * calling STA thread. Launch first runs environment setup steps, most wrapped so that a failure is
 * swallowed. It then tests switches in a fixed order; the first match runs its path and returns,
 * so later switches are ignored. The screenshot switches show a form at the screen origin or far
 * off-screen, pump messages, and save it as a PNG. With no matching switch, first-run and config
 * checks pass before LogForm runs as the main window; HasArg and GetArgValue are the argument
 * lookups every path shares.
 */
using Localization;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using 产品图片生成;

namespace Annotations
{
    internal static class AppLauncher
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        [STAThread]
        internal static void Launch(string[] o)
        {
            // As the first step of Launch, this call normally starts TimingLog's stopwatch, so
            // later timing lines measure from here.
            TimingLog.Log(Strings.NH());

            // Later relative paths resolve against the program folder rather than the folder the
            // process was started from; on failure the old directory stays.
            try { Environment.CurrentDirectory = System.AppDomain.CurrentDomain.BaseDirectory; } catch { }

            try { WELNEREXDependencyBootstrap.Install(); } catch { }

            // Must come before any window is created, because SetCompatibleTextRenderingDefault
            // throws once a window exists; the catch absorbs that.
            try { System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); } catch { }
            try { DpiProbe.ApplyPerMonitorV2(); } catch { }
            // Unlike its neighbours this call is not wrapped, so an exception here ends Launch
            // before any switch is checked.
            AppGuard.Install();
            try { AppGuard.AntiDebugCheck(); } catch { }
            // Called before switch handling, so it runs on every path, including the screenshot
            // and diagnostic switches.
            UpdateChecker.StartBackground();
            // Migration, data setup and UNC config repair run in this order against the program
            // folder, each in its own try, so one failing does not stop the next.
            try { 产品图片生成.WELNEREXPaths.MigrateAll(System.AppDomain.CurrentDomain.BaseDirectory); } catch { }
            try { DataInitializer.Initialize(System.AppDomain.CurrentDomain.BaseDirectory); } catch { }
            try { 产品图片生成.WELNEREXPathFix.HealConfigUnc(System.AppDomain.CurrentDomain.BaseDirectory); } catch { }

            // Switches are tested in this order, case-insensitively, and the first match wins;
            // e.g. with both --shot-title and --shot-first given, only the title screenshot is
            // taken.
            if (HasArg(o, Strings.Nh()))
            {
                try { Program.Main(o); }
                catch (Exception ex) { AppGuard.Fatal(ex, Strings.NI()); }
                return;
            }
            if (HasArg(o, "--shot-title"))
            {
                // GetArgValue takes the argument after the switch; when the switch is last, the
                // fallback Strings.e() is passed and ShotTitle uses its default path if that is
                // null or whitespace.
                try { ShotTitle(GetArgValue(o, "--shot-title")); }
                catch (Exception ex) { AppGuard.Fatal(ex, "截图（标题页）异常"); }
                return;
            }
            if (HasArg(o, Strings.Nj()))
            {
                try { System.Windows.Forms.Application.Run(new 产品图片生成.AiTitleForm()); }
                catch (Exception ex) { AppGuard.Fatal(ex, Strings.NK()); }
                return;
            }
            if (HasArg(o, "--shot-first"))
            {
                // AppGuard.Silent is set only on the shot-first, main-form and Form1 screenshot
                // paths; the title and AI title paths leave it unchanged.
                AppGuard.Silent = true;
                try { ShotFirstRun(GetArgValue(o, "--shot-first"), GetArgValue(o, "--shot-first-path")); }
                catch (Exception ex) { AppGuard.Fatal(ex, "截图（首次说明）异常"); }
                return;
            }
            // Reached only once the title, AI title and first-run screenshot switches are ruled
            // out, so Compat is initialised for the main-form and Form1 screenshots and for normal
            // launches only.
            Compat.Init();
            AppGuard.Note("兼容性 " + Compat.Current.PlainText());
            if (HasArg(o, Strings.Nm()))
            {
                AppGuard.Silent = true;
                try { ShotMainForm(GetArgValue(o, Strings.Nm()), GetArgValue(o, Strings.NN())); }
                catch (Exception ex) { AppGuard.Fatal(ex, Strings.Nn()); }
                return;
            }
            if (HasArg(o, "--shot-form1"))
            {
                AppGuard.Silent = true;
                try { ShotTemuForm(GetArgValue(o, "--shot-form1"), GetArgValue(o, "--shot-form1-page")); }
                catch (Exception ex) { AppGuard.Fatal(ex, "截图（Form1）异常"); }
                return;
            }
            // StartupHooks run only for diagnostic and normal launches, after every screenshot
            // switch has been ruled out.
            StartupHooks.Run();
            TimingLog.Log(Strings.Np());
            // Either diagnostic switch, or both, writes the matching files and ends Launch without
            // showing a window.
            if (HasArg(o, Strings.NQ()) || HasArg(o, Strings.Nq()))
            {
                WriteStartupDiagnostics(HasArg(o, Strings.NQ()), HasArg(o, Strings.Nq()));
                return;
            }

            AppGuard.Run(Strings.NR(), () => { });
            // Stays false unless Ensure returns true, so a false result, or an exception that
            // AppGuard.Run absorbs, ends Launch here with no window.
            bool firstRunOk = false;
            AppGuard.Run(Strings.Nr(), () => { firstRunOk = WELNEREXFirstRun.Ensure(System.AppDomain.CurrentDomain.BaseDirectory); });
            if (!firstRunOk)
                return;
            // A missing config after the first-run step is fatal and no window opens.
            if (!产品图片生成.WELNEREXAppCfg.Exists(System.AppDomain.CurrentDomain.BaseDirectory))
            {
                AppGuard.Fatal(new InvalidOperationException(Strings.NS()), "缺少配置文件");
                return;
            }
            TimingLog.Log(Strings.NT());
            // Relative config paths are healed only now, once the config is known to exist; the
            // UNC repair above ran unconditionally.
            try { 产品图片生成.WELNEREXPathFix.HealRelativeConfig(System.AppDomain.CurrentDomain.BaseDirectory); } catch { }
            AppGuard.Run(Strings.Nt(), () =>
            {
                string baseDir = System.AppDomain.CurrentDomain.BaseDirectory;
                try
                {
                    // Removes one key from the config when present and notes the removal; a
                    // failure here is swallowed and the project steps still run.
                    if (产品图片生成.WELNEREXAppCfg.RemoveKey(baseDir, Strings.ahm()))
                        AppGuard.Note(Strings.ahN());
                }
                catch { }
                // Local projects are cleared synchronously, then the refresh runs on a thread-pool
                // task that is not awaited, so LogForm opens without waiting for it.
                产品图片生成.AiProjects.ClearLocal();
                Task.Run(() => 产品图片生成.AiProjects.TryRefresh());
            });
            AppGuard.Run(Strings.NU(), () => { 产品图片生成.WELNEREXWebCacheClean.Clean(System.AppDomain.CurrentDomain.BaseDirectory); });
            TimingLog.Log(Strings.Nu());
            // Application.Run blocks until LogForm closes; an exception escaping the message loop
            // goes to AppGuard.Fatal.
            try { System.Windows.Forms.Application.Run(new LogForm()); }
            catch (Exception ex) { AppGuard.Fatal(ex, "异常退出"); }
        }

        /// <summary>
        /// o writes _launch_start.txt with the time and compatibility text; p writes
        /// _startup_check.txt with AppGuard's check text, or a no-differences note when that text
        /// is empty. Both overwrite earlier files as UTF-8 with a BOM in the log folder, which is
        /// created if missing, and any failure is swallowed.
        /// </summary>
        private static void WriteStartupDiagnostics(bool o, bool p)
        {
            try
            {
                string A = 产品图片生成.WELNEREXPaths.LogDir();
                if (!Directory.Exists(A)) Directory.CreateDirectory(A);
                if (o)
                File.WriteAllText(Path.Combine(A, "_launch_start.txt"), DateTime.Now.ToString(Strings.C()) + Strings.CA()
                    + 产品图片生成.Compat.Current.PlainText() + Strings.CA(),
                        new System.Text.UTF8Encoding(true));
                if (p)
                {
                    string B = 产品图片生成.AppGuard.BuildStartupCheckText(System.AppDomain.CurrentDomain.BaseDirectory);
                    File.WriteAllText(Path.Combine(A, "_startup_check.txt"),
                        DateTime.Now.ToString(Strings.C()) + Strings.CA()
                        + (B.Length == 0 ? "（无差异项）" : B),
                        new System.Text.UTF8Encoding(true));
                }
            }
            catch { }
        }

        /// <summary>
        /// Whole-argument, case-insensitive match, so a switch embedded in a longer argument does
        /// not count; a null array or name gives false.
        /// </summary>
        private static bool HasArg(String[] o, String p)
        {
            if (o == null || p == null) return false;
            foreach (var q in o) if (string.Equals(q, p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static String GetArgValue(String[] o, String p)
        {
            if (o == null) return Strings.e();
            // The loop stops one short of the end so o[q + 1] stays in range; e.g.
            // {"--shot-title"} alone has length 1, the loop never runs, and the fallback is
            // returned. Only the first occurrence's value is used.
            for (int q = 0; q < o.Length - 1; q++) if (string.Equals(o[q], p, StringComparison.OrdinalIgnoreCase)) return o[q + 1];
            return Strings.e();
        }

        // 功能：标题页截图自检（--shot-title）
        private static void ShotTitle(string fileName)
        {
            // With no usable name the image goes to _title_launch.png in the log folder.
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = 产品图片生成.WELNEREXPaths.LogPath(("_title_launch.png"));
            string dir = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // The form is shown at the origin without a taskbar button; 12 rounds of DoEvents with
            // 40 ms sleeps (about 480 ms) let it lay out and paint before DrawToBitmap.
            using (var f = new 产品图片生成.AiTitleForm())
            {
                f.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                f.Location = new System.Drawing.Point(0, 0);
                f.ShowInTaskbar = false;
                f.Show();
                for (int i = 0; i < 12; i++)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(40);
                }
                var bmp = new System.Drawing.Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                bmp.Dispose();
                f.Hide();
            }
        }

        // 功能：首次说明截图自检（--shot-first）
        private static void ShotFirstRun(string fileName, string hataLank)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = 产品图片生成.WELNEREXPaths.LogPath(("_first_launch.png"));
            string dir = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // The second value comes from --shot-first-path; null becomes an empty string before
            // reaching the form.
            using (var f = new 产品图片生成.WELNEREXFirstRunForm("首次登录说明/授权交接", hataLank ?? ""))
            {
                f.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                f.Location = new System.Drawing.Point(0, 0);
                f.ShowInTaskbar = false;
                f.Show();
                for (int i = 0; i < 12; i++)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(40);
                }
                var bmp = new System.Drawing.Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                bmp.Dispose();
                f.Hide();
            }
        }

        // 功能：图片生成窗口截图自检（--shot-form1）
        private static void ShotTemuForm(string fileName, string hataLank)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = 产品图片生成.WELNEREXPaths.LogPath(("_form1_launch.png"));
            string dir = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // This Form1 is never shown; it only supplies a fresh User and its config to
            // TemuTPSCForm and is disposed in the finally.
            var f = new Form1 { user = new ads.User() };
            产品图片生成.TemuTPSCForm frm = null;
            try
            {
                // Both statics are set before the form is constructed so it can read them, and
                // they stay set for the rest of the process.
                产品图片生成.TemuTPSCForm.ShotMode = true;
                产品图片生成.TemuTPSCForm.ShotCookieStart = string.Equals(hataLank, Strings.NZ(), StringComparison.OrdinalIgnoreCase);
                frm = new 产品图片生成.TemuTPSCForm { CurrentUser = f.user, config = f.config };
                frm.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                // Far off-screen at opacity 0, the form renders unseen; 20 rounds of 50 ms (about
                // one second) of pumping let it load.
                frm.Location = new System.Drawing.Point(-12000, -12000);
                frm.WindowState = System.Windows.Forms.FormWindowState.Normal;
                frm.ShowInTaskbar = false;
                frm.Opacity = 0;
                frm.Show();
                for (int i = 0; i < 20; i++)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }

                // The page value picks an extra view, the cookie view or the AI page, each
                // followed by about 600 ms more pumping; any other value captures the default
                // view.
                if (string.Equals(hataLank, Strings.NZ(), StringComparison.OrdinalIgnoreCase))
                {
                    frm.ShotShowCookie();
                    for (int i = 0; i < 12; i++)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(50);
                    }
                }
                else if (string.Equals(hataLank, Strings.GL(), StringComparison.OrdinalIgnoreCase))
                {
                    frm.ShotShowAiPage();
                    for (int i = 0; i < 12; i++)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(50);
                    }
                }

                var bmp = new System.Drawing.Bitmap(frm.Width, frm.Height);
                frm.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, frm.Width, frm.Height));
                bmp.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                bmp.Dispose();
                AppGuard.Note("截图自检已导出：" + fileName + " : " + frm.Width + " x " + frm.Height + "（窗口已隐藏）");
                frm.Hide();
            }
            finally
            {
                // Each disposal is guarded on its own so a failure disposing TemuTPSCForm still
                // lets Form1 be disposed.
                try { if (frm != null && !frm.IsDisposed) frm.Dispose(); } catch { }
                try { if (f != null && !f.IsDisposed) f.Dispose(); } catch { }
            }
        }

        // 功能：主窗口截图自检（可指定打开的页面）
        private static void ShotMainForm(string fileName, string page)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = 产品图片生成.WELNEREXPaths.LogPath(Strings.na());
            string dir = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            var f = new Form1 { user = new ads.User() };
            try
            {
                f.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                f.Location = new System.Drawing.Point(-12000, -12000);
                f.WindowState = System.Windows.Forms.FormWindowState.Normal;
                f.ShowInTaskbar = false;
                f.Opacity = 0;
                f.Show();
                // Runs after Show so this form is among the open forms it adjusts.
                try { DpiProbe.ApplyToOpenForms(); } catch { }
                for (int i = 0; i < 20; i++)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
                // Navigation happens only when a page name is given and ShellHost has an instance;
                // if selecting the page throws, the current view is captured instead.
                if (!string.IsNullOrEmpty(page) && ShellHost.GetInstance() != null)
                {
                    try { ShellHost.GetInstance().GetSideNav().SelectAndNotify(page); } catch { }
                    for (int i = 0; i < 12; i++)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(50);
                    }
                }
                var bmp = new System.Drawing.Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                bmp.Dispose();
                AppGuard.Note(Strings.nB() + fileName + " : " + f.Width + " x " + f.Height + "（窗口已隐藏）");
                f.Hide();
            }
            finally
            {
                try { if (f != null && !f.IsDisposed) f.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Forwards to AppGuard.Warn with null as its first argument, using Strings.nb() as the
        /// message when p is null or empty.
        /// </summary>
        internal static void ReportWarning(Exception o, string p)
        {
            AppGuard.Warn(null, string.IsNullOrEmpty(p) ? Strings.nb() : p, o);
        }
    }
}
