/*
 * Drives Form1 through reflection against real WsServer endpoints on loopback. MakeForm builds a
 * temp template tree of generated PSDs and a picture tree of solid-colour JPEGs, fills the form's
 * path boxes and private fields, loads the templates and selects customer C1. Generate then starts
 * a run and polls FileList until every row shows its outcome. StartAssistant either answers each
 * request with a fixed reply or hands it to the real Executor running ps-standin.exe, and it
 * records every request it receives for the assertions. Each test instance owns a unique temp root
 * and its servers, which Dispose stops and deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using TalvoNo.Assistant;
using Xunit;
using 产品图片生成;

namespace Tests
{
    /// <summary>Form1's render path (hidden window) against the assistant's own WsServer on loopback.</summary>
    [Collection("form1")]
    public class Form1WorkerTests : IDisposable
    {
        /// <summary>
        /// Public and private, instance and static, so the helpers can reach Form1's private fields
        /// and handlers by name.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own tree under the temp
        /// folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "f1w-" + Guid.NewGuid().ToString("N"));
        readonly List<WsServer> servers = new List<WsServer>();

        public void Dispose()
        {
            // Each stop runs on its own and failures are ignored, so one bad server neither skips
            // the rest nor the delete.
            foreach (WsServer s in servers) try { s.Stop(); } catch { }
            try { Directory.Delete(root, true); } catch { }
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field makes this throw
        /// NullReferenceException instead of reading a wrong member.
        /// </summary>
        static object F(object o, string name) { return o.GetType().GetField(name, All).GetValue(o); }
        static void SetF(object o, string name, object v) { o.GetType().GetField(name, All).SetValue(o, v); }
        static object Call(object o, string name, params object[] a)
        {
            // Picks the first method with that name and argument count; argument types are not
            // compared, and First throws if nothing matches.
            MethodInfo m = o.GetType().GetMethods(All).First(x => x.Name == name && x.GetParameters().Length == a.Length);
            return m.Invoke(o, a);
        }
        static string Box(Form1 f, string name) { return ((Control)F(f, name)).Text; }
        static void SetBox(Form1 f, string name, string text) { ((Control)F(f, name)).Text = text; }

        static int FreePort()
        {
            // Port 0 lets the OS choose a port; stopping the listener frees it again, so tests can
            // bind it to a WsServer or use it as an address where nothing listens.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>An assistant endpoint; answer decides each reply (null: the real executor with the Photoshop stand-in).</summary>
        string StartAssistant(Func<RenderRequest, string> answer, List<RenderRequest> seen)
        {
            int port = FreePort();
            Action<RenderRequest, Action<string>> on;
            if (answer == null)
            {
                // Puts the assistant's working root inside this test's temp root so Dispose
                // removes its output too.
                Environment.SetEnvironmentVariable("TALVONO_ASSISTANT_ROOT", Path.Combine(root, "assistant"));
                // PsRunner's settings are static, so they hold for every Executor in the process
                // until another test changes them.
                PsRunner.Command = StandIn();
                PsRunner.TaskIntervalMs = 0;
                Executor ex = new Executor();
                // The list is shared with the test and may be filled from server threads, so adds
                // are locked; the Executor replies through respond.
                on = (r, respond) => { lock (seen) seen.Add(r); ex.Submit(r, respond); };
            }
            else on = (r, respond) => { lock (seen) seen.Add(r); respond(answer(r)); };
            WsServer s = new WsServer(port, true, on);
            s.Start();
            servers.Add(s);
            // Returned as an http address, the form devices are stored in; ToWsAddress, tested
            // below, maps such an address to ws.
            return "http://127.0.0.1:" + port;
        }

        static string StandIn()
        {
            // Walks from the test binary's folder up to the filesystem root; the first
            // stubs/photoshop/bin holding ps-standin.exe anywhere below it wins.
            for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                string bin = Path.Combine(d.FullName, "stubs", "photoshop", "bin");
                if (Directory.Exists(bin))
                {
                    string exe = Directory.GetFiles(bin, "ps-standin.exe", SearchOption.AllDirectories).FirstOrDefault();
                    if (exe != null) return exe;
                }
            }
            throw new FileNotFoundException("build stubs/photoshop first (ps-standin.exe)");
        }

        /// <summary>A PSD of w×h with one top-level group "pct{slot}=>{bucket}" around a smart object "{slot}".</summary>
        static void WritePsd(string path, int w, int h, string slot, string bucket)
        {
            // The layer records are built in memory first because the header fields before them
            // need their total length.
            MemoryStream layers = new MemoryStream();
            BinaryWriterBE b = new BinaryWriterBE(layers);
            // Three records, written bottom to top as PSD lists them.
            b.U16(3);
            // Bottom record: section divider type 3, the hidden marker that closes the group.
            Layer(b, "</Layer group>", 0, 0, 0, 0, "lsct", new byte[] { 0, 0, 0, 3 });
            // SoLd marks a placed smart-object layer named by slot, covering the whole canvas; its
            // four data bytes are zero.
            Layer(b, slot, 0, 0, h, w, "SoLd", new byte[4]);
            // Top record: divider type 1 opens the group, so the group encloses the smart object,
            // for example "pctA=>S1".
            Layer(b, "pct" + slot + "=>" + bucket, 0, 0, h, w, "lsct", new byte[] { 0, 0, 0, 1 });
            // The layer info block must have an even length.
            if (layers.Length % 2 == 1) layers.WriteByte(0);
            using (FileStream fs = File.Create(path))
            {
                BinaryWriterBE o = new BinaryWriterBE(fs);
                // Header: signature, version 1, six reserved bytes, 3 channels, height then width,
                // 8 bits per channel, colour mode 3 (RGB).
                o.Raw(Encoding.ASCII.GetBytes("8BPS")); o.U16(1); o.Raw(new byte[6]); o.U16(3); o.U32(h); o.U32(w); o.U16(8); o.U16(3);
                // Empty colour-mode data and image-resources sections.
                o.U32(0); o.U32(0);
                // Section length counts the 4-byte layer info length, the records and the 4-byte
                // global mask length that is written as zero afterwards.
                o.U32(4 + layers.Length + 4); o.U32(layers.Length); o.Raw(layers.ToArray()); o.U32(0);
                // Compression 0 (raw), then w*h*3 zero bytes, a black composite; 60×40 gives 7200
                // bytes.
                o.U16(0); o.Raw(new byte[w * h * 3]);
            }
        }

        static void Layer(BinaryWriterBE b, string name, int top, int left, int bottom, int right, string key, byte[] data)
        {
            // Zero channels, so no channel data follows for any layer.
            b.U32(top); b.U32(left); b.U32(bottom); b.U32(right); b.U16(0);
            // Blend signature and mode, then opacity 255 and zero clipping, flags and filler.
            b.Raw(Encoding.ASCII.GetBytes("8BIMnorm")); b.Raw(new byte[] { 255, 0, 0, 0 });
            byte[] nm = Encoding.ASCII.GetBytes(name);
            // The name is a Pascal string (length byte plus chars) padded to a multiple of 4: "A"
            // takes 2 bytes, so pad 2; "pctA=>S1" takes 9, so pad 3.
            int pad = (1 + nm.Length) % 4 == 0 ? 0 : 4 - (1 + nm.Length) % 4;
            MemoryStream extra = new MemoryStream();
            BinaryWriterBE e = new BinaryWriterBE(extra);
            // Zero-length layer mask and blending-ranges blocks come before the name.
            e.U32(0); e.U32(0); extra.WriteByte((byte)nm.Length); e.Raw(nm); e.Raw(new byte[pad]);
            // One additional-info block: 8BIM, the four-character key, the data length and the
            // data.
            e.Raw(Encoding.ASCII.GetBytes("8BIM" + key)); e.U32(data.Length); e.Raw(data);
            b.U32(extra.Length); b.Raw(extra.ToArray());
        }

        /// <summary>
        /// PSD fields are big-endian, which is the order this writer produces.
        /// </summary>
        sealed class BinaryWriterBE
        {
            readonly Stream s;
            public BinaryWriterBE(Stream s) { this.s = s; }
            public void Raw(byte[] d) { s.Write(d, 0, d.Length); }
            public void U16(int v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
            /// <summary>
            /// High half first, so 0x00012345 becomes 00 01 23 45.
            /// </summary>
            public void U32(long v) { U16((int)(v >> 16) & 0xFFFF); U16((int)v & 0xFFFF); }
        }

        static void WriteJpg(string path, System.Drawing.Color c)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(40, 30))
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(c);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }

        /// <summary>
        /// Templates: root\C1\P1\S\ {t1.psd,t2.psd, manifest}; pictures: src\C1\X1\S\ groups g1, g2
        /// (and src\C1\X1\Other\ whose folder has no template set).
        /// </summary>
        Form1 MakeForm(params string[] devices)
        {
            string tpl = Path.Combine(root, "tpl", "C1", "P1", "S");
            Directory.CreateDirectory(tpl);
            WritePsd(Path.Combine(tpl, "t1.psd"), 60, 40, "A", "S1");
            WritePsd(Path.Combine(tpl, "t2.psd"), 50, 50, "A", "S1");
            // Manifest named by Strings.Vt(), with header Strings.Kh() plus ",x,y" and one row per
            // template for slot A.
            File.WriteAllText(Path.Combine(tpl, Localization.Strings.Vt()), Localization.Strings.Kh() + ",x,y\nt1.psd,A,\nt2.psd,A,\n");
            string pics = Path.Combine(root, "src", "C1", "X1");
            WriteJpg(Path.Combine(pics, "S", "g1-1.jpg"), System.Drawing.Color.Red);
            WriteJpg(Path.Combine(pics, "S", "g2.jpg"), System.Drawing.Color.Blue);
            WriteJpg(Path.Combine(pics, "Other", "g3.jpg"), System.Drawing.Color.Green);

            Form1 f = new Form1();
            SetBox(f, "rootPathBox", Path.Combine(root, "tpl"));
            SetBox(f, "SourceDirBox", Path.Combine(root, "src"));
            SetBox(f, "TargetDirBox", Path.Combine(root, "out"));
            SetBox(f, "MappingDirBox", Path.Combine(root, "ledger"));
            // Each device address becomes one ProductRecord numbered from 1, holding "d" plus its
            // index and the address, in argument order.
            SetF(f, "Rotation", devices.Select((d, i) => new ProductRecord(i + 1, new[] { "d" + i, d })).ToList());
            // One product whose name and code equal the template folder name P1.
            SetF(f, "Products", new List<ProductRecord3> { new ProductRecord3 { ProductName = "P1", ProductCode = "P1", Ratio = "服饰" } });
            // A paid session set by the test itself: the expiry check stays in force.
            SetF(f, "Session", new WELNEREXLoginResult { Ok = true, Uid = 7, VipExpireTime = DateTime.Now.AddDays(3).ToString("yyyy-MM-dd HH:mm:ss") });
            // LoadMB is polled up to 200×50 ms (10 s) until isBusy clears; a timeout is not
            // reported here.
            f.LoadMB();
            for (int i = 0; i < 200 && (bool)F(f, "isBusy"); i++) Thread.Sleep(50);
            ComboBox customers = (ComboBox)F(f, "CustomerBox");
            // A "-" entry sits first, so index 1 selects C1, the customer folder of both trees.
            customers.Items.Add("-");
            customers.Items.Add("C1");
            customers.SelectedIndex = 1;
            foreach (ListViewItem row in ((ListView)F(f, "ProductList")).Items) row.Checked = true;
            return f;
        }

        void Generate(Form1 f)
        {
            // Invoked like a WinForms click handler, with a null sender.
            Call(f, "OnGenerateClick", null, EventArgs.Empty);
            // After 90 s the wait just ends and the caller's assertions report whatever state was
            // reached.
            DateTime until = DateTime.Now.AddSeconds(90);
            // GenerateImages runs on the pool and ends when every row carries its outcome.
            Func<bool> done = () => ((ListView)F(f, "FileList")).Items.Cast<ListViewItem>()
                .Count(r => r.SubItems[5].Text.Contains("/") || r.SubItems[5].Text.Contains("{Other}")) == 3;
            while (DateTime.Now < until && !done()) Thread.Sleep(200);
            Thread.Sleep(300);
        }

        [Fact]
        public void Template_load_fills_the_batch_lists_and_clears_busy()
        {
            // The reply is never used here, since loading templates sends no requests.
            Form1 f = MakeForm(StartAssistant(r => "{}", new List<RenderRequest>()));
            Assert.False((bool)F(f, "isBusy"));
            var byKey = (Dictionary<string, List<BatchConfig>>)F(f, "batchesByKey");
            Assert.Equal("P1", byKey["C1"].Single().BatchName);
            // Both templates fall under folder S in bucket S1, taken from their group name
            // "pctA=>S1".
            Assert.Equal(2, byKey["C1"][0].BatchMap["S"].TaskMap["S1"].Count);
            Assert.Equal(2, ((ListView)F(f, "fileListView")).Items.Count);
            Assert.Single(((ListView)F(f, "ProductList")).Items.Cast<ListViewItem>());
        }

        [Fact]
        public void Generate_offline_renders_each_template_into_the_day_layout()
        {
            var seen = new List<RenderRequest>();
            Form1 f = MakeForm(StartAssistant(null, seen));
            Generate(f);
            string day = DateTime.Now.ToString("yyyyMMdd");
            ListViewItem[] rows = ((ListView)F(f, "FileList")).Items.Cast<ListViewItem>().ToArray();
            Assert.Equal(3, rows.Length);
            // Both S rows report two of two templates done.
            foreach (ListViewItem row in rows.Where(r => r.SubItems[3].Text == "S"))
                Assert.StartsWith("2/2", row.SubItems[5].Text);
            // The folder with no template set ends in the code's own message.
            Assert.Contains("{Other}", rows.Single(r => r.SubItems[3].Text == "Other").SubItems[5].Text);
            string[] made = Directory.GetFiles(Path.Combine(root, "out"), "*.jpg", SearchOption.AllDirectories)
                .Select(p => p.Replace('\\', '/')).ToArray();
            // Two groups × two templates give 4 images; Other has no templates and adds none.
            Assert.Equal(4, made.Length);
            // Output layout: day, customer, product, source folder, then the product name joined
            // to the group name.
            Assert.All(made, p => Assert.Contains("/" + day + "/C1/P1/X1/P1g", p));
            // One request per image, and the form's counters agree.
            Assert.Equal(4, seen.Count);
            Assert.Equal(4, (int)F(f, "completedRequestCount"));
            Assert.Equal(4, (int)F(f, "infoCount"));
        }

        [Fact]
        public void Rows_take_the_devices_in_turn_and_one_message_per_job()
        {
            var a = new List<RenderRequest>(); var b = new List<RenderRequest>();
            // The reply's file lies inside the request's OutDir, so it matches its job.
            Func<RenderRequest, string> ok = r => JsonConvert.SerializeObject(new { ok = true, job = (string)null, file = Path.Combine(r.OutDir, "x.jpg"), ms = 1, error = (string)null });
            Form1 f = MakeForm(StartAssistant(ok, a), StartAssistant(ok, b));
            Generate(f);
            // Two groups of one product: the first row goes to the first device, the next to the second.
            Assert.Equal(2, a.Count);
            Assert.Equal(2, b.Count);
            // Different rows write to different folders, which shows the rows went to different
            // devices.
            Assert.NotEqual(a[0].OutDir, b[0].OutDir);
            Assert.Equal(4, (int)F(f, "pendingRequestCount"));
        }

        [Fact]
        public void A_device_that_is_down_fails_its_rows_with_the_connection_error()
        {
            // A single device at a freed port where nothing listens.
            Form1 f = MakeForm("http://127.0.0.1:" + FreePort());
            // OnGenerateClick would start the assistant; here the rows are handed to GenerateImages directly.
            Call(f, "ResetCounters");
            // Passing an object[] makes Call's params array hold one null, matching
            // GenerateImages' single parameter; it runs on this thread, so results are readable at
            // once.
            Call(f, "GenerateImages", new object[] { null });
            ListViewItem row = ((ListView)F(f, "FileList")).Items.Cast<ListViewItem>().First(r => r.SubItems[3].Text == "S");
            // Neither template of the S row succeeded.
            Assert.StartsWith("0/2", row.SubItems[5].Text);
            // One error line per failed job: 2 rows × 2 templates.
            Assert.Equal(4, (int)F(f, "errorLineCount"));
        }

        [Fact]
        public void Replies_are_matched_to_their_job()
        {
            ExportConfig cfg = new ExportConfig { SaveDirectory = @"D:\out\20240101\C1\P1\X1\P1g1", SaveName = "t1-1" };
            // Slashes differ from SaveDirectory and the name carries a suffix after SaveName, yet
            // the reply is accepted.
            Assert.True(Form1.MatchReply(cfg, "{\"ok\":true,\"file\":\"D:/out/20240101/C1/P1/X1/P1g1/t1-1-S1.jpg\",\"ms\":5}").Ok);
            // The same name in the sibling folder P1g2 is rejected, and the error names that
            // folder.
            var other = Form1.MatchReply(cfg, "{\"ok\":true,\"file\":\"D:/out/20240101/C1/P1/X1/P1g2/t1-1.jpg\"}");
            Assert.False(other.Ok);
            Assert.Contains("P1g2", other.Error);
            // With ok false, the server's error text is passed through.
            var failed = Form1.MatchReply(cfg, "{\"ok\":false,\"error\":\"E1\"}");
            Assert.Equal("E1", failed.Error);
            // Text that is not JSON gives a failed result, not an exception.
            Assert.False(Form1.MatchReply(cfg, "not json").Ok);
            // http becomes ws, https becomes wss, and an address without a scheme gets ws; host
            // and port are kept.
            Assert.Equal("ws://127.0.0.1:7735", Form1.ToWsAddress("http://127.0.0.1:7735"));
            Assert.Equal("wss://h:1", Form1.ToWsAddress("https://h:1"));
            Assert.Equal("ws://h:1", Form1.ToWsAddress("h:1"));
        }

        [Fact]
        public void Keep_alive_starts_the_assistant_only_without_its_idle_flag()
        {
            string flag = WELNEREXHelper.IdleFlagPath;
            // The flag sits at a shared path, so the test creates and later deletes it only when
            // it was absent.
            bool made = !File.Exists(flag);
            Directory.CreateDirectory(Path.GetDirectoryName(flag));
            if (made) File.WriteAllText(flag, "t  idle_exit\r\n");
            Form1 f = MakeForm("http://127.0.0.1:" + FreePort());
            // Set for the whole test and reset in finally.
            SetF(f, "assistantRunning", true);
            try
            {
                // Creates menuStatusLabel3, which is read next.
                Call(f, "AddStatusLabels");
                ToolStripItem status = (ToolStripItem)F(f, "menuStatusLabel3");
                // With the flag present the call returns with isRefreshing already false and
                // status Strings.LY().
                Call(f, "TryStartListener");
                Assert.False((bool)F(f, "isRefreshing"));
                Assert.Equal(Localization.Strings.LY(), status.Text);
                if (made) File.Delete(flag);
                // Nothing listens and no flag: the worker tries to start the exe (absent beside the tests).
                Call(f, "TryStartListener");
                // Waits up to 100×50 ms (5 s) for the start attempt to finish.
                for (int i = 0; i < 100 && (bool)F(f, "isRefreshing"); i++) Thread.Sleep(50);
                Assert.False((bool)F(f, "isRefreshing"));
                // After the failed start, the status shows Strings.Lx().
                Assert.Equal(Localization.Strings.Lx(), status.Text);
            }
            finally { SetF(f, "assistantRunning", false); if (made && File.Exists(flag)) File.Delete(flag); }
        }
    }
}
