/*
 * Tests the render assistant both end to end and one rule at a time. Each test gets its own temp
 * root, exported through TALVONO_ASSISTANT_ROOT and holding a 40×30 template, a red 20×10 picture
 * and a config that points at ps-standin.exe. Command-line modes run in this process: the
 * non-public Program.Main is invoked by reflection with Console.Out captured. Tray mode runs as a
 * child mono process on a free port, driven by ClientWebSocket or by the hand-written WebSocket
 * client below. The other tests call Normalize, WsServer, RenderDedup and PsRunner directly, and
 * Dispose restores the variable and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using TalvoNo.Assistant;
using Xunit;

// The render assistant (001). The Photoshop stand-in must be built first: stubs/photoshop/bin/{Release,Debug}/ps-standin.exe.
public sealed class AssistantTests : IDisposable
{
    /// <summary>
    /// Eight hex characters of a fresh GUID give each test its own folder, since xUnit builds a new
    /// class instance for each test.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "asst-t-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    /// <summary>
    /// Kept so Dispose can put the process-wide variable back after the constructor points it at
    /// _root.
    /// </summary>
    private readonly string _prevRoot = Environment.GetEnvironmentVariable("TALVONO_ASSISTANT_ROOT");
    private readonly string _psd, _red, _out;

    /// <summary>
    /// The root must exist and the variable must point at it before WriteConfig writes
    /// assistant_config.json there. The template's 40×30 size, not the picture's 20×10, is what the
    /// render test later expects of the output image.
    /// </summary>
    public AssistantTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("TALVONO_ASSISTANT_ROOT", _root);
        _psd = Path.Combine(_root, "tpl.psd");
        WritePsd(_psd, 40, 30);
        _red = Path.Combine(_root, "red.png");
        using (var b = new Bitmap(20, 10)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Red); b.Save(_red); }
        _out = Path.Combine(_root, "out");
        WriteConfig();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TALVONO_ASSISTANT_ROOT", _prevRoot);
        try { Directory.Delete(_root, true); } catch { }
    }

    // ── helpers ──
    private static string StandIn([CallerFilePath] string me = "")
    {
        // CallerFilePath fills me with this source file's path at compile time. The two
        // GetDirectoryName steps climb from tests/AssistantTests.cs to the folder that holds
        // stubs, and a Release build is preferred over Debug.
        string dir = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(me)), "stubs", "photoshop", "bin");
        foreach (string c in new[] { "Release", "Debug" })
            if (File.Exists(Path.Combine(dir, c, "ps-standin.exe"))) return Path.Combine(dir, c, "ps-standin.exe");
        throw new FileNotFoundException("build stubs/photoshop/PsStub.csproj first", dir);
    }

    // PSD header (26 bytes: height at 14, width at 18, big-endian) and empty mode/resources/layer sections.
    private static void WritePsd(string path, int w, int h)
    {
        var b = new List<byte>(Encoding.ASCII.GetBytes("8BPS")) { 0, 1, 0, 0, 0, 0, 0, 0, 0, 3 };
        // HostToNetworkOrder makes each int big-endian, so height 30 is written as 00 00 00 1E at
        // offset 14 and width 40 as 00 00 00 28 at offset 18.
        foreach (int v in new[] { h, w }) b.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(v)));
        // Depth 8, then mode 3, fill offsets 22 to 25. The next 12 zero bytes are three 4-byte
        // section lengths, each 0.
        b.AddRange(new byte[] { 0, 8, 0, 3 });
        b.AddRange(new byte[12]);
        File.WriteAllBytes(path, b.ToArray());
    }

    /// <summary>
    /// Rewrites the whole config file. A test that needs another idle value must call this before
    /// the assistant process starts, as the idle test does.
    /// </summary>
    private void WriteConfig(int idleMs = 0)
    {
        File.WriteAllText(Path.Combine(_root, "assistant_config.json"), new JObject
        {
            ["photoshop_path"] = StandIn(), ["assistant_idle_exit_ms"] = idleMs, ["task_interval_ms"] = 0, ["ps_timeout_ms"] = 30000
        }.ToString());
    }

    /// <summary>
    /// A v1 job that puts the red picture into layer pic. With fmt jpg the result is expected at
    /// out_dir/name.jpg; for example, card gives out/card.jpg.
    /// </summary>
    private string V1Job(string job, string name) =>
        new JObject { ["job"] = job, ["psd"] = _psd, ["out_dir"] = _out, ["out_name"] = name, ["fmt"] = "jpg",
            ["image_ops"] = new JArray(new JObject { ["layer"] = "pic", ["src"] = _red, ["fit"] = "contain", ["anchor"] = "top-left" }) }.ToString();

    /// <summary>
    /// The same kind of job with legacy field names, spelled exactly as the assistant reads them.
    /// The tests expect SaveFormat 3 to give a .tif, Scale 2 to become fit contain, and Aignment to
    /// become the anchor.
    /// </summary>
    private string LegacyJob(string name) =>
        new JObject { ["Template"] = _psd, ["SaveDirectory"] = _out, ["SaveName"] = name, ["SaveFormat"] = 3, ["ExportGroup"] = true, ["ID"] = 7,
            ["PicturetRepLay"] = new JArray(new JObject { ["LayName"] = "pic", ["ReplacePicture"] = _red, ["Scale"] = 2, ["Aignment"] = "middle-left" }) }.ToString();

    private static (int rc, string text) RunMain(params string[] args)
    {
        // Main is non-public, so it is found by reflection and run in this process. Its int return
        // is the exit code the tests check: 0 for done, 1 for a rejected job, 2 for unreadable
        // JSON.
        var main = typeof(WsServer).Assembly.GetType("TalvoNo.Assistant.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        TextWriter old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        // The console writer is restored in finally, so a Main that throws does not leave the
        // runner's output captured.
        try { return ((int)main.Invoke(null, new object[] { args }), sw.ToString()); }
        finally { Console.SetOut(old); }
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS choose a free port, which is released at once so the server
        // under test can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }

    private Process StartTray(int port)
    {
        // The assistant runs as its own mono process so its listening and its exit can be
        // observed. The root is set explicitly in the child's environment.
        var psi = new ProcessStartInfo("mono", "\"" + typeof(WsServer).Assembly.Location + "\" --port " + port) { UseShellExecute = false };
        psi.EnvironmentVariables["TALVONO_ASSISTANT_ROOT"] = _root;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        Process p = Process.Start(psi);
        // Tries a TCP connect up to 100 times, 100 ms apart (about 10 s). It stops early if the
        // process has exited, then throws.
        for (int i = 0; i < 100 && !p.HasExited; i++)
        {
            try { using (var c = new TcpClient("127.0.0.1", port)) return p; } catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception("assistant did not listen on " + port);
    }

    /// <summary>
    /// Returns whether the process ended within ms. On timeout the process is killed so it does not
    /// outlive the test, and false is returned.
    /// </summary>
    private static bool WaitExit(Process p, int ms) { bool done = p.WaitForExit(ms); if (!done) p.Kill(); return done; }

    // Raw RFC 6455 client: handshake, masked frames, 16/64-bit lengths.
    private static Stream Connect(int port, out string status)
    {
        var c = new TcpClient("127.0.0.1", port);
        Stream s = c.GetStream();
        // Each read blocks for at most 20 s, so a silent server fails the test instead of hanging
        // it.
        s.ReadTimeout = 20000;
        // The key is the sample nonce from RFC 6455, whose known accept value the framing test
        // checks.
        byte[] req = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: x\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
        s.Write(req, 0, req.Length);
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
        status = head.ToString();
        return s;
    }

    private static void SendFrame(Stream s, int op, byte[] p)
    {
        // The first byte is the FIN bit plus the opcode: 1 text, 8 close, 9 ping.
        var f = new List<byte> { (byte)(0x80 | op) };
        // Client frames must set the mask bit. A length under 126 goes in the second byte; up to
        // 65535 the marker 126 is followed by 2 big-endian bytes; above that, 127 is followed by 8
        // bytes, as for the 70000-character job.
        if (p.Length < 126) f.Add((byte)(0x80 | p.Length));
        else if (p.Length < 65536) { f.Add(0x80 | 126); f.Add((byte)(p.Length >> 8)); f.Add((byte)p.Length); }
        else { f.Add(0x80 | 127); for (int i = 7; i >= 0; i--) f.Add((byte)((long)p.Length >> (8 * i))); }
        byte[] mask = { 0x12, 0x34, 0x56, 0x78 };
        f.AddRange(mask);
        // Each payload byte is XORed with the mask byte at its index mod 4.
        f.AddRange(p.Select((b, i) => (byte)(b ^ mask[i & 3])));
        s.Write(f.ToArray(), 0, f.Count);
    }

    private static (int op, byte[] data) ReadFrame(Stream s)
    {
        int b0 = s.ReadByte(), b1 = s.ReadByte();
        long len = b1 & 0x7F;
        Assert.Equal(0, b1 & 0x80);   // server frames are not masked
        // Marker 126 means 2 more length bytes and 127 means 8, read most significant first.
        if (len >= 126) { len = 0; for (int i = 0; i < ((b1 & 0x7F) == 126 ? 2 : 8); i++) len = (len << 8) | (uint)s.ReadByte(); }
        var d = new byte[len];
        // Read may return fewer bytes than asked for, so it loops until the whole payload is in.
        for (int got = 0; got < len;) got += s.Read(d, got, (int)len - got);
        return (b0 & 0x0F, d);
    }

    private static JObject ReadReply(Stream s) { var f = ReadFrame(s); Assert.Equal(1, f.op); return JObject.Parse(Encoding.UTF8.GetString(f.data)); }

    // ── job 1: --render with an object and an array, v1 and legacy fields, bad job, bad JSON ──
    [Fact]
    public void Render_FromFile_ObjectArrayBadJobBadJson()
    {
        string f = Path.Combine(_root, "job.json");
        File.WriteAllText(f, V1Job("j1", "card"));
        // A single object job should give exit code 0 and one JSON line whose file is
        // out/card.jpg.
        var r = RunMain("--render", f);
        Assert.Equal(0, r.rc);
        Assert.Equal(Path.Combine(_out, "card.jpg"), (string)JObject.Parse(r.text)["file"]);
        using (var img = Image.FromFile(Path.Combine(_out, "card.jpg"))) Assert.Equal(new Size(40, 30), img.Size);

        // An array that mixes a legacy job and a v1 job should print one output line per job, two
        // here.
        File.WriteAllText(f, "[" + LegacyJob("legacy") + "," + V1Job("j2", "two") + "]");
        r = RunMain("--render", f);
        Assert.Equal(0, r.rc);
        Assert.Equal(2, r.text.Trim().Split('\n').Length);
        Assert.True(File.Exists(Path.Combine(_out, "legacy.tif")) && File.Exists(Path.Combine(_out, "two.jpg")));

        // This job has no psd, so it should be rejected with exit code 1 and the template error.
        File.WriteAllText(f, "{\"job\":\"bad\",\"out_dir\":\"" + _out.Replace("\\", "\\\\") + "\",\"out_name\":\"x\",\"text_ops\":[{\"layer\":\"t\",\"text\":\"a\"}]}");
        r = RunMain("--render", f);
        Assert.Equal(1, r.rc);
        Assert.Equal("缺少模板路径", (string)JObject.Parse(r.text)["error"]);

        // Truncated JSON cannot be parsed at all, so the exit code is 2 with ok false.
        File.WriteAllText(f, "{\"job\": oops");
        r = RunMain("--render", f);
        Assert.Equal(2, r.rc);
        Assert.False((bool)JObject.Parse(r.text)["ok"]);
    }

    // ── job 2: tray mode on --port N; a WebSocket client gets {ok,job,file,ms,error}; the same job again is skipped ──
    [Fact]
    public void Tray_WebSocketJob_SecondIdenticalJobSkipped()
    {
        int port = FreePort();
        Process p = StartTray(port);
        try
        {
            using (var ws = new ClientWebSocket())
            {
                // This uses the framework's own WebSocket client, so the handshake is also checked
                // against an implementation other than the hand-written one.
                ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait(10000);
                // Sends one text message and reads a single receive, so each reply has to fit in 8
                // KB and arrive in one frame.
                JObject Ask(string job)
                {
                    ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(job)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    var buf = new byte[8192];
                    var res = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                    return JObject.Parse(Encoding.UTF8.GetString(buf, 0, res.Count));
                }
                // The same job is sent twice. The second one should be skipped, yet still answer
                // ok with the existing file.
                JObject a = Ask(V1Job("w1", "ws")), b = Ask(V1Job("w1", "ws"));
                // The property names and their order are both part of the reply format.
                Assert.Equal(new[] { "ok", "job", "file", "ms", "error" }, a.Properties().Select(x => x.Name));
                Assert.True((bool)a["ok"] && (bool)b["ok"]);
                Assert.Equal(Path.Combine(_out, "ws.jpg"), (string)b["file"]);
            }
            // Only the real run leaves an audit line; the skipped one does not.
            string audit = Directory.GetFiles(Path.Combine(_root, "assistant_logs"), "reconcile_*.jsonl").Single();
            Assert.Single(File.ReadAllLines(audit));
            Assert.Contains("断点续跑·跳过重出 w1", File.ReadAllText(Directory.GetFiles(Path.Combine(_root, "assistant_logs"), "assistant_*.log").Single()));
        }
        finally { if (!p.HasExited) p.Kill(); }

        // The tray menu the program builds.
        var prog = typeof(WsServer).Assembly.GetType("TalvoNo.Assistant.Program");
        // Runs in this process after the child has gone. BuildTray stores the icon in the private
        // static _tray, which is read back by reflection.
        prog.GetMethod("BuildTray", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { port });
        var tray = (System.Windows.Forms.NotifyIcon)prog.GetField("_tray", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var items = tray.ContextMenuStrip.Items.Cast<System.Windows.Forms.ToolStripItem>().Select(i => i.Text).ToList();
        tray.Dispose();
        Assert.Contains("打开日志目录", items);
        Assert.Contains("打开配置", items);
        Assert.Contains("退出", items);
        Assert.Contains("监听端口：" + port, items);
    }

    // ── job 3: --compat, --mcode, --probe-ps, --ps-dialogs ──
    [Fact]
    public void DiagnosticFlags()
    {
        var r = RunMain("--compat");
        Assert.Equal(0, r.rc);
        // The --compat output should mention the root taken from TALVONO_ASSISTANT_ROOT.
        Assert.Contains(_root, r.text);
        r = RunMain("--mcode");
        Assert.Equal(0, r.rc);
        // The same code as the client's own (both build the client's WELNEREXMachineCode).
        var clientCode = typeof(产品图片生成.Form1).Assembly.GetType("产品图片生成.WELNEREXMachineCode").GetProperty("Code").GetValue(null);
        Assert.Equal(clientCode, r.text.Trim());
        Assert.Matches("^[0-9A-F]{24}$", r.text.Trim());
        r = RunMain("--probe-ps");
        Assert.Equal(0, r.rc);
        // --probe-ps reports on the configured ps-standin.exe path.
        Assert.Contains(StandIn() + "（存在，可启动）", r.text);
        r = RunMain("--ps-dialogs");
        Assert.Equal(0, r.rc);
        Assert.Equal("当前没有模态对话框", r.text.Trim());
    }

    // ── job 4a: idle exit writes the idle flag and exits ──
    [Fact]
    public void IdleExit_WritesFlagAndExits()
    {
        // Written before the start, so the child reads an idle limit of 1500 ms and has to exit by
        // itself within 15 s.
        WriteConfig(idleMs: 1500);
        Process p = StartTray(FreePort());
        Assert.True(WaitExit(p, 15000));
        Assert.Contains("idle_exit", File.ReadAllText(Path.Combine(_root, "assistant_idle.flag")));
        Assert.True(产品图片生成.WELNEREXHelper.AssistantRetired);   // the client finds the flag in the same folder
    }

    // ── job 4b: update quit: the flag makes it drain and exit, without the idle flag ──
    [Fact]
    public void UpdateQuit_FlagDrainsAndExits()
    {
        Process p = StartTray(FreePort());
        string flag = 产品图片生成.WELNEREXHelper.UpdateQuitFlagPath;   // where the client writes it
        // Creating this empty file at the path the client uses is what the running assistant must
        // notice.
        File.WriteAllText(flag, "");
        Assert.True(WaitExit(p, 10000));
        // The assistant should delete the flag once it has acted on it, and should write no idle
        // flag on this path.
        Assert.False(File.Exists(flag));
        Assert.False(File.Exists(Path.Combine(_root, "assistant_idle.flag")));
    }

    // ── rules: Normalize ──
    [Fact]
    public void Normalize_LegacyMappingAndErrors()
    {
        var r = JObject.Parse(LegacyJob("n")).ToObject<RenderRequest>();
        r.LegacyFormat = "2";   // PSD code: the script body can only write jpg/tif/png
        // An empty string means the request passed. With true, the legacy Template, ExportGroup
        // and SaveName fields fill Psd, SplitGroups and Outputs.
        Assert.Equal("", r.Normalize(true));
        Assert.Equal(_psd, r.Psd);
        Assert.True(r.SplitGroups);
        Assert.Equal(Path.Combine(_out, "n.png"), r.Outputs.Single().Name);
        Assert.Equal(("contain", "middle-left"), (r.ImageOps[0].Fit, r.ImageOps[0].Anchor));

        // With false the legacy Template is not taken, so the missing-template error comes back.
        Assert.Equal("缺少模板路径", JObject.Parse(LegacyJob("n")).ToObject<RenderRequest>().Normalize(false));
        // Each request below fills in one more field, so the errors show the order of the checks:
        // template, output name, any replacement, output directory.
        Assert.Equal("缺少输出文件名", new RenderRequest { Psd = "a.psd" }.Normalize(true));
        Assert.Equal("没有任何替换项", new RenderRequest { Psd = "a.psd", OutName = "o" }.Normalize(true));
        Assert.Equal("缺少输出目录", new RenderRequest { Psd = "a.psd", OutName = "o", TextOps = new List<TextOp> { new TextOp { Layer = "t" } } }.Normalize(true));
    }

    // ── rules: WsServer framing ──
    [Fact]
    public void WsServer_Framing()
    {
        int port = FreePort();
        var seen = new List<string>();
        // The handler records each job it receives and answers at once, so seen shows which jobs
        // got past the server's own checks.
        var srv = new WsServer(port, true, (req, respond) => { lock (seen) seen.Add(req.Job); respond(new RenderResult { Ok = true, Job = req.Job }.ToJson()); });
        srv.Start();
        try
        {
            // A second server on the same port must fail to bind, with SocketException.
            Assert.Throws<SocketException>(() => new WsServer(port, true, (a, b) => { }).Start());
            // A connection that closes without sending anything must not stop the server, as the
            // later steps show.
            new TcpClient("127.0.0.1", port).Close();   // bare probe

            using (var c = new TcpClient("127.0.0.1", port))
            {
                byte[] get = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: x\r\n\r\n");
                c.GetStream().Write(get, 0, get.Length);
                // A plain GET without upgrade headers should be answered with 400.
                Assert.StartsWith("HTTP/1.1 400", new StreamReader(c.GetStream()).ReadLine());
            }

            Stream s = Connect(port, out string status);
            Assert.StartsWith("HTTP/1.1 101", status);
            Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", status);   // RFC 6455 §1.3 example

            // One masked message holding an array (16-bit length): the bad job is answered at once and never queued.
            string good = V1Job("good", "g"), bad = "{\"job\":\"bad\",\"out_name\":\"x\"}";
            SendFrame(s, 1, Encoding.UTF8.GetBytes("[" + bad + "," + good + "]"));
            JObject r1 = ReadReply(s), r2 = ReadReply(s);
            Assert.Equal(("bad", false, "缺少模板路径"), ((string)r1["job"], (bool)r1["ok"], (string)r1["error"]));
            Assert.Equal(("good", true), ((string)r2["job"], (bool)r2["ok"]));
            Assert.Equal(new[] { "good" }, seen);

            // 64-bit lengths both ways, ping/pong, close.
            string longJob = V1Job(new string('x', 70000), "g");
            // A 70000-character job name pushes the payload past 65535 bytes. The echoed job does
            // the same for the reply, so both directions use 64-bit lengths.
            SendFrame(s, 1, Encoding.UTF8.GetBytes(longJob));
            Assert.Equal(70000, ((string)ReadReply(s)["job"]).Length);
            // A ping (9) must come back as a pong (10) carrying the same payload.
            SendFrame(s, 9, new byte[] { 1, 2 });
            var pong = ReadFrame(s);
            Assert.Equal(10, pong.op);
            Assert.Equal(new byte[] { 1, 2 }, pong.data);
            // The close payload 3, 232 is status code 1000 (3×256+232), and the server must answer
            // with a close frame.
            SendFrame(s, 8, new byte[] { 3, 232 });
            Assert.Equal(8, ReadFrame(s).op);
        }
        finally { srv.Stop(); }
    }

    // ── rules: RenderDedup skips only the same inputs with the outputs still there ──
    [Fact]
    public void RenderDedup_SameInputsAndOutputsPresent()
    {
        // Builds a fresh normalized request each time, so only the file state differs between the
        // checks.
        RenderRequest Req() { var r = JObject.Parse(V1Job("d", "dd")).ToObject<RenderRequest>(); r.Normalize(true); return r; }
        string outFile = Path.Combine(_out, "dd.jpg");
        Directory.CreateDirectory(_out);
        File.WriteAllText(outFile, "x");
        // No render runs in this test, so the produced list is set by hand before Record.
        PsRunner.LastProduced = new List<string> { outFile };
        Assert.False(RenderDedup.TrySkip(Req(), out _, out _));
        RenderDedup.Record(Req(), "d");
        Assert.True(RenderDedup.TrySkip(Req(), out string target, out _));
        Assert.Equal(outFile, target);

        File.Delete(outFile);
        // With the output gone there is no skip, and the reason names the missing file.
        Assert.False(RenderDedup.TrySkip(Req(), out _, out string why));
        Assert.Contains(outFile, why);
        File.WriteAllText(outFile, "x");
        // Moving the picture's write time a minute forward counts as a changed input, even though
        // the output exists again.
        File.SetLastWriteTimeUtc(_red, DateTime.UtcNow.AddMinutes(1));   // input changed
        Assert.False(RenderDedup.TrySkip(Req(), out _, out _));
    }

    // ── rules: PsRunner failure paths (template missing, ERR| from Photoshop, Photoshop that dies) ──
    [Fact]
    public void PsRunner_Failures()
    {
        // Loads the config written into the root and applies it before the first run.
        AppConfig.Load().Apply();
        var r = JObject.Parse(V1Job("e", "e")).ToObject<RenderRequest>();
        r.Normalize(true);
        // The template is overwritten with plain text, so the run fails and the last result line
        // starts with ERR|.
        File.WriteAllText(_psd, "not a psd");
        Assert.False(PsRunner.Run(r, out _, out string err));
        Assert.StartsWith("不是 PSD 文件", err);
        Assert.StartsWith("ERR|", PsRunner.LastResult);

        // A command that does not exist should end as an abnormal exit.
        PsRunner.Command = Path.Combine(_root, "missing.exe");
        Assert.False(PsRunner.Run(r, out _, out err));
        Assert.Contains("异常退出", err);

        // A program that never writes the result: stall → dialog scan, then timeout → the started process is ended.
        (PsRunner.Command, PsRunner.StallMs, PsRunner.TimeoutMs) = ("tail -f", 300, 1500);
        var sw = Stopwatch.StartNew();
        Assert.False(PsRunner.Run(r, out _, out err));
        Assert.Contains("超时", err);
        // The run takes at least the 1500 ms timeout, and up to 8 s is allowed for ending the
        // process.
        Assert.InRange(sw.ElapsedMilliseconds, 1500, 8000);
        Assert.Contains("PS 进度停滞", File.ReadAllText(Directory.GetFiles(Path.Combine(_root, "assistant_logs"), "assistant_*.log").Single()));

        r.Psd = Path.Combine(_root, "none.psd");
        Assert.False(PsRunner.Run(r, out _, out err));
        Assert.StartsWith("模板不存在", err);
    }
}
