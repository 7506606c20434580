using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace TalvoNo.Assistant
{
    /// <summary>
    /// 让 Photoshop 跑一单：写脚本（PsScript）→ 以脚本文件为参数启动配置的 Photoshop 程序 →
    /// 盯结果文件与进度心跳（停滞就找弹窗按掉，超时就结束 PS）→ 读 OK|路径… / ERR|原因。
    /// 结果文件才是回传通道：脚本的返回值拿不到。
    /// </summary>
    internal static class PsRunner
    {
        /// <summary>photoshop_path：程序路径，可带参数；脚本路径追加为最后一个参数。</summary>
        internal static string Command = "";
        /// <summary>换一套（输出目录变了）时，相邻任务之间的间隔。</summary>
        public static int TaskIntervalMs;
        internal static int TimeoutMs = 300000;
        internal static int StallMs = 20000;

        /// <summary>最近一单的产物与结果原文（RenderDedup / Reconcile 读）。</summary>
        internal static List<string> LastProduced = new List<string>();
        internal static string LastResult = "";

        private const int PollMs = 200;
        private static string _lastGateDir = "";

        private static string WorkDir { get { return Path.Combine(Path.GetTempPath(), "talvono_ps"); } }

        public static bool Run(RenderRequest req, out string target, out string error)
        {
            LastProduced = new List<string>();
            LastResult = "";
            error = Executor.Preflight(req, out target);
            if (error.Length > 0) { LastResult = "ERR|" + error; return false; }
            error = null;

            string[] cmd = Resolve(Command);
            if (cmd == null)
            {
                error = "未找到 Photoshop，请在配置 photoshop_path 里指定（" + AppPaths.ConfigFile + "）";
                LastResult = "ERR|" + error;
                return false;
            }

            CleanStale();
            string stem = Path.Combine(WorkDir, "job_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            string script = stem + ".jsx", result = stem + ".result.txt", progress = stem + ".progress.txt", diag = progress + ".diag";
            Directory.CreateDirectory(WorkDir);
            // 带 BOM：ExtendScript 据此按 UTF-8 读中文。
            File.WriteAllText(script, PsScript.Build(req, result, progress), new UTF8Encoding(true));

            Process proc = null;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(cmd[0], (cmd[1] + " " + Quote(script)).Trim())
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = WorkDir
                };
                proc = Process.Start(psi);
                Log.Write("PS 出图 " + (req.Job ?? "-") + "：" + cmd[0] + " " + psi.Arguments);
            }
            catch (Exception ex)
            {
                error = "启动 Photoshop 失败：" + ex.Message;
                LastResult = "ERR|" + error;
                Cleanup(script, result, progress, diag);
                return false;
            }

            string text = WaitResult(proc, result, progress, out error);
            try { if (proc != null) proc.Dispose(); } catch { }
            ReadDiag(diag);
            Cleanup(script, result, progress, diag);
            if (text == null) { LastResult = "ERR|" + error; return false; }

            LastResult = text;
            return ParseResult(text, req, ref target, out error);
        }

        /// <summary>等结果文件；返回其内容，拿不到时返回 null 并给出原因。</summary>
        private static string WaitResult(Process proc, string result, string progress, out string error)
        {
            error = null;
            Stopwatch sw = Stopwatch.StartNew();
            string lastTick = null;
            long lastChange = 0, exitedAt = -1;
            while (true)
            {
                Thread.Sleep(PollMs);
                string text = ReadText(result);
                if (!string.IsNullOrEmpty(text))
                {
                    // 写到一半时读到的会变：隔一拍再读一遍，两次一致才算数。
                    Thread.Sleep(PollMs);
                    string again = ReadText(result);
                    if (again == text) return text;
                    continue;
                }
                long now = sw.ElapsedMilliseconds;
                string tick = ReadText(progress);
                if (tick != lastTick) { lastTick = tick; lastChange = now; }
                else if (now - lastChange > StallMs)
                {
                    Log.Write("PS 进度停滞 " + (now - lastChange) / 1000 + " 秒（最后：" + (lastTick ?? "无") + "），查弹窗");
                    try
                    {
                        List<PsGuard.Modal> ms = PsGuard.Scan();
                        foreach (PsGuard.Modal m in ms) Log.Write("PS 弹窗：" + m);
                        string what;
                        if (ms.Count > 0 && PsGuard.Dismiss(out what)) Log.Write("已按掉：" + what);
                    }
                    catch (Exception ex) { Log.Error("扫描 PS 弹窗", ex); }
                    lastChange = now;
                }
                try
                {
                    if (proc != null && proc.HasExited && proc.ExitCode != 0)
                    {
                        // 真 Photoshop 把脚本转交给已开的实例后会以 0 退出；非 0 退出且迟迟没有结果才算失败。
                        if (exitedAt < 0) exitedAt = now;
                        else if (now - exitedAt > 1500)
                        {
                            error = "Photoshop 异常退出（退出码 " + proc.ExitCode + "），没有写结果";
                            return null;
                        }
                    }
                }
                catch { }
                if (now > TimeoutMs)
                {
                    error = "Photoshop 超时（" + TimeoutMs / 1000 + " 秒没有结果）";
                    Log.Write(error + "，结束 PS");
                    try { PsGuard.KillPhotoshop("出图超时"); } catch (Exception ex) { Log.Error("结束 PS", ex); }
                    try { if (proc != null && !proc.HasExited) { proc.Kill(); proc.WaitForExit(5000); } } catch { }
                    return null;
                }
            }
        }

        private static bool ParseResult(string text, RenderRequest req, ref string target, out string error)
        {
            error = null;
            string t = text.Trim();
            if (t.StartsWith("OK", StringComparison.Ordinal))
            {
                foreach (string p in t.Split('|'))
                    if (p.Length > 0 && p != "OK") LastProduced.Add(p);
                target = LastProduced.Count > 0 ? LastProduced[0] : req.Outputs[0].Name;
                return true;
            }
            error = t.StartsWith("ERR|", StringComparison.Ordinal) ? t.Substring(4) : "结果无法识别：" + t;
            return false;
        }

        // BOM 可有可无：UTF8 解码自动吃掉 BOM，再保险去一次 U+FEFF。
        private static string ReadText(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader r = new StreamReader(fs, new UTF8Encoding(false), true))
                    return r.ReadToEnd().TrimStart('\uFEFF');
            }
            catch { return null; }
        }

        private static void ReadDiag(string diag)
        {
            string text = ReadText(diag);
            if (string.IsNullOrEmpty(text)) return;
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                Log.Write("PS 诊断：" + line);
        }

        private static void Cleanup(params string[] files)
        {
            foreach (string f in files) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
        }

        // 上次崩溃或超时留下的脚本/结果/进度文件：一小时前的删掉。
        private static void CleanStale()
        {
            try
            {
                if (!Directory.Exists(WorkDir)) return;
                DateTime cut = DateTime.Now.AddHours(-1);
                foreach (string f in Directory.GetFiles(WorkDir, "job_*"))
                    try { if (File.GetLastWriteTime(f) < cut) File.Delete(f); } catch { }
            }
            catch { }
        }

        // ── 命令解析 ───────────────────────────────────────────────────────
        /// <summary>[要启动的程序, 参数, 配置指向的程序文件]；配置为空时找本机 Photoshop.exe；找不到返回 null。
        /// 非 Windows 下 .exe 交给 mono 运行。</summary>
        internal static string[] Resolve(string command)
        {
            string c = (command ?? "").Trim();
            string exe, args = "";
            if (c.Length == 0) { exe = FindInstalled(); if (exe == null) return null; }
            else if (File.Exists(c)) exe = c;
            else if (c[0] == '"')
            {
                int end = c.IndexOf('"', 1);
                if (end < 0) return null;
                exe = c.Substring(1, end - 1);
                args = c.Substring(end + 1).Trim();
            }
            else
            {
                int sp = c.IndexOf(' ');
                exe = sp < 0 ? c : c.Substring(0, sp);
                args = sp < 0 ? "" : c.Substring(sp + 1).Trim();
            }
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;
            if (unix && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return new[] { "mono", (Quote(exe) + " " + args).Trim(), exe };
            return new[] { exe, args, exe };
        }

        private static string FindInstalled()
        {
            foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                try
                {
                    string adobe = Path.Combine(Environment.GetFolderPath(sf), "Adobe");
                    if (!Directory.Exists(adobe)) continue;
                    string[] dirs = Directory.GetDirectories(adobe, "Adobe Photoshop*");
                    Array.Sort(dirs);
                    for (int i = dirs.Length - 1; i >= 0; i--)
                    {
                        string exe = Path.Combine(dirs[i], "Photoshop.exe");
                        if (File.Exists(exe)) return exe;
                    }
                }
                catch { }
            }
            return null;
        }

        private static string Quote(string s) { return s.IndexOf(' ') >= 0 ? "\"" + s + "\"" : s; }

        // ── 诊断 / 预热 / 闸门 ────────────────────────────────────────────
        public static string Probe()
        {
            AppConfig.Load().Apply();   // 报的是配置文件里此刻写的程序
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("配置 photoshop_path：" + (Command.Length == 0 ? "（空，自动查找）" : Command));
            string[] cmd = Resolve(Command);
            if (cmd == null) sb.AppendLine("程序：未找到（在配置里指定 photoshop_path）");
            else
            {
                sb.AppendLine("启动命令：" + (cmd[0] + " " + cmd[1]).Trim() + " <脚本>");
                sb.AppendLine("程序文件：" + cmd[2] + (File.Exists(cmd[2]) || OnPath(cmd[2]) ? "（存在，可启动）" : "（不存在，无法启动）"));
            }
            Process ps = null;
            try { ps = PsGuard.FindPhotoshop(); } catch { }
            sb.AppendLine("Photoshop 进程：" + (ps != null ? "运行中（pid " + ps.Id + "）" : "未运行"));
            sb.AppendLine("结果通道：脚本写结果文件（" + WorkDir + "）；超时 " + TimeoutMs / 1000 + " 秒，停滞 " + StallMs / 1000 + " 秒查弹窗");
            return sb.ToString().TrimEnd();
        }

        private static bool OnPath(string name)
        {
            if (Path.IsPathRooted(name)) return false;
            foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                try { if (d.Length > 0 && File.Exists(Path.Combine(d, name))) return true; } catch { }
            return false;
        }

        /// <summary>首单之前把 Photoshop 拉起来（已在跑就不动），省掉首单的启动等待。</summary>
        public static void Preheat()
        {
            if (PsGuard.FindPhotoshop() != null) { Log.Write("预热：Photoshop 已在运行"); return; }
            string[] cmd = Resolve(Command);
            if (cmd == null) { Log.Write("预热：未找到 Photoshop，跳过"); return; }
            Process p = Process.Start(new ProcessStartInfo(cmd[0], cmd[1]) { UseShellExecute = false, CreateNoWindow = true });
            Log.Write("预热：已启动 " + cmd[0] + " " + cmd[1] + "（pid " + p.Id + "）");
        }

        public static void OnTaskStarting(RenderRequest req)
        {
            Log.Write("开始任务 " + (req.Job ?? "-") + "：模板 " + req.Psd + " → " + req.OutDir
                + "（素材 " + req.ImageOps.Count + "，文字 " + req.TextOps.Count + "，输出 " + req.Outputs.Count + (req.SplitGroups ? "，按组拆图" : "") + "）");
        }

        /// <summary>新的一套（输出目录变了）出图前检查：目录里已有多少张、磁盘还剩多少。同一套内返回 false。</summary>
        public static bool GateNewSet(string outDir, out string note)
        {
            note = null;
            string d = (outDir ?? "").TrimEnd('\\', '/');
            if (string.Equals(d, _lastGateDir, StringComparison.OrdinalIgnoreCase)) return false;
            _lastGateDir = d;
            StringBuilder sb = new StringBuilder("新的一套 " + d);
            try
            {
                if (Directory.Exists(d)) sb.Append("，目录里已有 " + Directory.GetFiles(d).Length + " 个文件");
                string root = Path.GetPathRoot(Path.GetFullPath(d));
                long free = new DriveInfo(root).AvailableFreeSpace / (1024 * 1024);
                sb.Append("，磁盘剩余 " + free + "MB");
                if (free < 500) sb.Append("（不足 500MB，出图可能失败）");
            }
            catch (Exception ex) { sb.Append("（检查失败：" + ex.Message + "）"); }
            note = sb.ToString();
            return true;
        }
    }
}
