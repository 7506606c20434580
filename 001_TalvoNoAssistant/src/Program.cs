/*
 * Entry point that either runs a one-shot diagnostic or task command and exits, or starts the
 * resident assistant. Resident mode takes a global named mutex to stay single-instance, loads the
 * config, and clears the flags left by the previous exit. It then routes WsServer requests into
 * Executor.Submit, shows the tray icon, and starts the idle and update watcher threads before
 * entering the message loop. The idle watcher writes an idle flag, kills PS and exits after a
 * quiet period. The update watcher drains the executor on seeing a flag file and exits without
 * writing that flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalvoNo.Assistant
{
    /// <summary>
    /// Photoshop 助手 —— 工作室本机最小执行器。
    ///
    /// 职责：监听本机端口，接收客户端下发的 JSON 渲染任务，驱动本机 Photoshop 出图，并把结果回执给客户端。
    ///
    /// 运行模型：
    ///   1) 常驻托盘、监听端口、保证同一时刻只有一个实例（命名互斥体）；
    ///   2) 串行消费任务队列；
    ///   3) 空闲或收到更新请求时自行退出。
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The "Global\" prefix makes the name visible across logon sessions, so only one instance
        /// can run on the machine.
        /// </summary>
        private const string MutexName = "Global\\TalvoNo.Assistant";

        /// <summary>
        /// These fields are shared between the UI thread and the watcher threads, which use them to
        /// stop the server, remove the tray and query the executor.
        /// </summary>
        private static WsServer _server;
        private static Executor _executor;
        private static NotifyIcon _tray;
        private static AppConfig _config;

        [STAThread]
        private static int Main(string[] args)
        {
            // 每次启动先清理日志，必须在任何 Log.Write 之前。
            AppPaths.CleanupLogs();
            // Runs right after the log cleanup so the application folders exist before any other
            // step.
            AppPaths.Ensure();
            Compat.Init();

            // 兼容性自检
            if (HasFlag(args, "--compat"))
            {
                // The process has no console of its own, so output goes to the parent console when
                // one can be attached.
                ConsoleBridge.TryAttach();
                Console.Write(Compat.PlainText());
                return 0;
            }

            // 机器码诊断
            if (HasFlag(args, "--mcode"))
            {
                ConsoleBridge.TryAttach();
                Console.WriteLine(SafeClientCode());
                return 0;
            }

            // PS 路径与绑定诊断
            if (HasFlag(args, "--probe-ps"))
            {
                ConsoleBridge.TryAttach();
                Console.WriteLine(PsRunner.Probe());
                return 0;
            }

            // PS 模态对话框诊断（加 --dismiss 则尝试按掉）
            if (HasFlag(args, "--ps-dialogs"))
            {
                ConsoleBridge.TryAttach();
                List<PsGuard.Modal> ms = PsGuard.Scan();
                if (ms.Count == 0) Console.WriteLine("当前没有模态对话框");
                foreach (PsGuard.Modal m in ms) Console.WriteLine("弹窗：" + m);
                if (ms.Count > 0 && HasFlag(args, "--dismiss"))
                {
                    string why;
                    Console.WriteLine(PsGuard.Dismiss(out why) ? ("已按掉：" + why) : "没能按掉，请人工处理");
                }
                // Exit code 1 whenever any dialog was found, even if it was then dismissed.
                return ms.Count > 0 ? 1 : 0;
            }

            // 单次模式：--render task.json 直接执行并退出（调试 / 升级自检用）
            string renderFile = ValueOf(args, "--render");
            if (!string.IsNullOrEmpty(renderFile))
            {
                ConsoleBridge.TryAttach();
                // This path returns before the mutex and the executor are created, so it can run
                // while a resident instance is up.
                return RunFromFile(renderFile);
            }

            // Ownership is requested at creation. mutexNew is false when another process already
            // holds the name. The using block keeps the mutex alive until Main returns.
            using (Mutex guard = new Mutex(true, MutexName, out bool mutexNew))
            {
                if (!mutexNew)
                {
                    MessageBox.Show("云印助手已经在运行。", "云印助手",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                _config = AppConfig.Load();
                _config.Apply();

                // The --port argument overrides the config value only when it is a number from 1
                // to 65535.
                int port = ParsePort(args, _config.Port);

                // 启动即清空"空闲收摊标记"：助手活了它就该撤
                ClearIdleFlag();
                // 同理"更新退场标记"
                ClearUpdateQuitFlag();

                Log.Write("=== 云印助手启动（纯执行器，无登录）===");
                Log.Write("工牌机器码 " + SafeClientCode());

                _executor = new Executor();
                // Each incoming request goes straight into the executor's queue along with its
                // reply callback. The server never waits for a render to finish.
                _server = new WsServer(port, _config.AllowLegacyFields, (req, respond) => _executor.Submit(req, respond));

                try
                {
                    _server.Start();
                }
                catch (Exception ex)
                {
                    Log.Error("监听 " + port, ex);
                    MessageBox.Show("端口 " + port + " 无法监听（可能已被占用）。\n\n" + ex.Message +
                        "\n\n请关闭占用该端口的程序，或修改配置里的 port。",
                        "云印助手", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The executor thread already started, but it is a background thread, so
                    // returning here ends the process.
                    return 3;
                }

                BuildTray(port);
                StartIdleExitWatch();
                StartUpdateQuitWatch();
                // A failed preheat must not stop startup; the first job will start PS itself if
                // needed.
                try { PsRunner.Preheat(); } catch { }   // 首个任务前预热 PS

                // Raised when the tray Quit item calls Application.Exit. Shutdown does not wait
                // for the job in hand.
                Application.ApplicationExit += delegate { Shutdown(); };
                // With no main form, the message loop runs until Application.Exit or
                // Environment.Exit is called.
                Application.Run();
                return 0;
            }
        }

        // ── 单次执行 ──────────────────────────────────────────────────────────
        private static int RunFromFile(string path)
        {
            // Loads and applies the same config as resident mode, so PsRunner sees the same
            // settings.
            AppConfig.Load().Apply();
            string json;
            try { json = File.ReadAllText(path, System.Text.Encoding.UTF8); }
            catch (Exception ex)
            {
                // JsonConvert.ToString quotes and escapes the message, so every output line stays
                // valid JSON.
                Console.WriteLine("{\"ok\":false,\"error\":" + JsonConvert.ToString("读取失败：" + ex.Message) + "}");
                return 2;
            }

            List<RenderRequest> reqs = new List<RenderRequest>();
            try
            {
                JToken token = JToken.Parse(json);
                // Accepts an array of requests or a single object; entries that deserialise to
                // null are skipped.
                if (token.Type == JTokenType.Array)
                    foreach (JToken it in (JArray)token)
                    {
                        RenderRequest r = it.ToObject<RenderRequest>();
                        if (r != null) reqs.Add(r);
                    }
                else
                {
                    RenderRequest r = token.ToObject<RenderRequest>();
                    if (r != null) reqs.Add(r);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("{\"ok\":false,\"error\":" + JsonConvert.ToString("JSON 不合法：" + ex.Message) + "}");
                return 2;
            }
            // An empty array, or one holding only nulls, ends up here.
            if (reqs.Count == 0) { Console.WriteLine("{\"ok\":false,\"error\":\"空任务\"}"); return 2; }

            int failures = 0;
            foreach (RenderRequest req in reqs)
            {
                RenderResult res = new RenderResult { Job = req.Job };
                Stopwatch sw = Stopwatch.StartNew();
                // A non-empty result is the rejection reason; PS is not called for that request.
                string bad = req.Normalize(true);
                if (bad.Length > 0)
                {
                    res.Ok = false; res.Error = bad;
                }
                else
                {
                    string target, error;
                    // Runs directly, without the dedup skip, the set gate or the reconcile step
                    // used by the queue.
                    res.Ok = PsRunner.Run(req, out target, out error);
                    res.File = target;
                    res.Error = error;
                }
                sw.Stop();
                res.ElapsedMs = sw.ElapsedMilliseconds;
                if (!res.Ok) failures++;
                Console.WriteLine(res.ToJson());
            }
            // For 3 requests with 1 failure, the exit code is 1. A code of 2 is reserved for input
            // that couldn't be read or parsed.
            return failures > 0 ? 1 : 0;
        }

        // ── 托盘 ──────────────────────────────────────────────────────────────
        private static void BuildTray(int port)
        {
            ContextMenuStrip menu = new ContextMenuStrip();

            // The disabled items only display status and cannot be clicked.
            ToolStripMenuItem title = new ToolStripMenuItem("运行中 · 纯执行器（无需登录）") { Enabled = false };
            menu.Items.Add(title);
            ToolStripMenuItem codeItem = new ToolStripMenuItem("本机机器码：" + SafeClientCode()) { Enabled = false };
            menu.Items.Add(codeItem);
            ToolStripMenuItem portItem = new ToolStripMenuItem("监听端口：" + port) { Enabled = false };
            menu.Items.Add(portItem);
            menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem openLog = new ToolStripMenuItem("打开日志目录");
            openLog.Click += delegate { OpenFolder(AppPaths.LogDir); };
            menu.Items.Add(openLog);

            ToolStripMenuItem openDir = new ToolStripMenuItem("打开配置");
            openDir.Click += delegate { OpenFolder(AppPaths.Root); };
            menu.Items.Add(openDir);

            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem quit = new ToolStripMenuItem("退出");
            quit.Click += delegate { Application.Exit(); };
            menu.Items.Add(quit);

            _tray = new NotifyIcon();
            _tray.Icon = System.Drawing.SystemIcons.Application;
            _tray.Text = "云印助手（运行中）";
            _tray.ContextMenuStrip = menu;
            _tray.Visible = true;

            // Double-clicking only repeats the listening-port notice.
            _tray.DoubleClick += delegate
            {
                _tray.ShowBalloonTip(2000, "云印助手", "正在监听端口 " + port, ToolTipIcon.Info);
            };
            _tray.ShowBalloonTip(3000, "云印助手", "已启动，监听端口 " + port + "（纯执行器，无需登录）", ToolTipIcon.Info);
        }

        private static void Shutdown()
        {
            // Each step has its own try, so a failure in one still lets the tray icon be removed.
            try { if (_server != null) _server.Stop(); } catch { }
            try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); } } catch { }
            Log.Write("=== 助手退出 ===");
        }

        // ── 空闲收摊：连续 N 秒无任务 → 写收摊标记 → 关 PS → 助手退出。
        //    阈值为 0 时关闭，助手常驻待命。
        private static void StartIdleExitWatch()
        {
            // Without a config, idle exit is off; the grace period defaults to 1000 ms.
            int idleMs = _config != null ? _config.AssistantIdleExitMs : 0;
            int graceMs = _config != null ? _config.AssistantIdleGraceMs : 1000;
            if (idleMs <= 0)
            {
                Log.Write("空闲收摊：已关闭（assistant_idle_exit_ms=0），助手常驻待命");
                return;
            }
            Log.Write("空闲收摊：已启用，" + (idleMs / 1000) + " 秒无任务则关 PS 并退出");

            Thread t = new Thread(() =>
            {
                while (true)
                {
                    // Polls every 3 seconds, so the real exit can come up to about 3 seconds after
                    // the threshold is reached.
                    Thread.Sleep(3000);
                    try
                    {
                        if (!_executor.IsIdle) continue;
                        // With idleMs 60000 and graceMs 1000, the watcher goes on once 59000 ms
                        // have passed since the last activity. After the grace sleep, about 60000
                        // ms have passed in total.
                        if ((DateTime.UtcNow - _executor.LastActiveUtc).TotalMilliseconds + graceMs < idleMs)
                            continue;
                        // 宽限：刚入队的下一单免殉
                        Thread.Sleep(graceMs);
                        // Checked again after the grace sleep, so a job that arrived during it
                        // cancels the exit.
                        if (!_executor.IsIdle) continue;

                        Log.Write("空闲 " + (idleMs / 1000) + " 秒无任务，收摊：关 PS → 助手退出（累计完成 "
                            + _executor.DoneCount + "，失败 " + _executor.FailedCount + "）");
                        // The flag is written before PS is killed and the process exits.
                        WriteIdleFlag();
                        try { PsGuard.KillPhotoshop("助手空闲收摊"); } catch (Exception ex) { Log.Error("收摊关 PS", ex); }
                        try { if (_server != null) _server.Stop(); } catch { }
                        try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); } } catch { }
                        Log.Write("=== 助手空闲退场（标记已写，客户端看护不会再空拉）===");
                        // Environment.Exit does not go through Application.Exit, so
                        // ApplicationExit never fires. That is why the server and tray are cleaned
                        // up by hand just above.
                        Environment.Exit(0);
                        return;
                    }
                    catch (Exception ex) { Log.Error("空闲收摊", ex); }
                }
            });
            t.IsBackground = true;
            t.Name = "idle-exit";
            t.Start();
        }

        private static void WriteIdleFlag()
        {
            try
            {
                AppPaths.Ensure();
                // The timestamp is in local time, and the file is written as UTF-8 without a BOM.
                File.WriteAllText(AppPaths.IdleFlagFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  idle_exit" + Environment.NewLine,
                    new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) { Log.Error("写收摊标记", ex); }
        }

        // ── 更新退场：看到更新标记 → 停止接新活、等手头任务结束 → 走人（不写 idle 标记）。
        private const int UpdateQuitMaxWaitMs = 8000;   // 等手头任务的上限
        private static void StartUpdateQuitWatch()
        {
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    // Checks for the update flag once a second.
                    Thread.Sleep(1000);
                    try
                    {
                        string flag = AppPaths.UpdateQuitFlagFile;
                        if (!File.Exists(flag)) continue;
                        Log.Write("收到更新退场请求（" + flag + "），开始收尾");

                        int waited = 0;
                        // The first call closes the queue, and later calls return true once no job
                        // is executing. The loop polls every 500 ms for at most 8000 ms, which is
                        // 16 waits.
                        while (_executor != null && !_executor.RequestDrain())
                        {
                            if (waited >= UpdateQuitMaxWaitMs)
                            {
                                Log.Write("更新退场：等手头单超过 " + (UpdateQuitMaxWaitMs / 1000) + " 秒仍未结束，交给更新方处理");
                                break;
                            }
                            Thread.Sleep(500);
                            waited += 500;
                            // 请求已接收，删掉标记
                            try { File.Delete(flag); } catch { }
                        }

                        // Counts the queued items plus a job still running after the wait; all of
                        // them are lost when the process exits.
                        int left = _executor != null ? _executor.PendingCount : 0;
                        if (left > 0)
                            Log.Write("更新退场：还有 " + left + " 条在队列里，进程退出前会丢弃（客户端会重发）");
                        Log.Write("=== 助手为更新退场（不写 idle 标记，看护会拉回新版）===");

                        try { if (_server != null) _server.Stop(); } catch { }
                        try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); } } catch { }
                        // Also covers the case where RequestDrain returned true at once and the
                        // inner loop, which deletes the flag too, never ran.
                        try { File.Delete(flag); } catch { }
                        Environment.Exit(0);
                        return;
                    }
                    catch (Exception ex) { Log.Error("更新退场", ex); }
                }
            });
            t.IsBackground = true;
            t.Name = "update-quit";
            t.Start();
        }

        // 启动即清：标记只对上一轮退场有效
        private static void ClearIdleFlag()
        {
            // Runs at startup after the mutex is taken, so a flag left by the previous exit does
            // not linger.
            try { if (File.Exists(AppPaths.IdleFlagFile)) File.Delete(AppPaths.IdleFlagFile); }
            catch (Exception ex) { Log.Error("清收摊标记", ex); }
        }
        private static void ClearUpdateQuitFlag()
        {
            try { if (File.Exists(AppPaths.UpdateQuitFlagFile)) File.Delete(AppPaths.UpdateQuitFlagFile); }
            catch (Exception ex) { Log.Error("清更新退场标记", ex); }
        }

        private static void OpenFolder(string path)
        {
            try
            {
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                // The path is quoted so folders with spaces open correctly.
                Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception ex) { Log.Error("打开目录", ex); }
        }

        // ── 参数 ──────────────────────────────────────────────────────────────
        private static bool HasFlag(string[] args, string flag)
        {
            // Case-insensitive exact match, so "--COMPAT" counts as well.
            foreach (string a in args)
                if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // 机器码采集失败不能带崩启动流程
        private static string SafeClientCode()
        {
            try { return 产品图片生成.WELNEREXMachineCode.Code; }
            catch { return "(采集失败)"; }
        }

        private static string ValueOf(string[] args, string key)
        {
            // Stops one argument short of the end, so a key given last with no value returns null.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], key, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }

        private static int ParsePort(string[] args, int fallback)
        {
            string raw = ValueOf(args, "--port");
            int port;
            // Out-of-range or non-numeric values such as "70000" or "abc" fall back to the config
            // port.
            if (!string.IsNullOrEmpty(raw) && int.TryParse(raw, out port) && port > 0 && port < 65536)
                return port;
            return fallback;
        }
    }
}
