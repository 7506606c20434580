using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using 产品图片生成;
using S = Localization.Strings;

namespace Tests
{
    /// <summary>The in-process stand-in on the job server's fixed loopback address, with one registered account.</summary>
    public sealed class AiServer : IDisposable
    {
        /// <summary>
        /// One folder per fixture holds the stub server's files and the redirected history, so runs
        /// share no state; Dispose deletes it.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "ai-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// "ai" plus the first 8 hex digits of a new GUID, so each fixture registers a new account.
        /// </summary>
        public readonly string User = "ai" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// The uid assigned at registration; tests use it for ApiSession.Uid, for reading points
        /// and for filtering history rows.
        /// </summary>
        public readonly long Uid;

        /// <summary>
        /// The server is started and the client is pointed at it, with WELNEREXLogin.Transport set
        /// to ApiSession.Send, before the account is registered.
        /// </summary>
        public AiServer()
        {
            StubServer.Server.Start(18081, Data);
            ApiSession.BaseUrl = "http://127.0.0.1:18081";
            WELNEREXLogin.Transport = ApiSession.Send;
            Uid = WELNEREXLogin.Register(User, "pw").Uid;
            // History day files of this run go under the data dir.
            typeof(AIHistory).GetField("_rootResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.Combine(Data, "hist"));
        }

        /// <summary>
        /// Undoes the constructor: stops the server, clears the session statics, sets _rootResolved
        /// back to null, then deletes the data folder and ignores a failed delete.
        /// </summary>
        public void Dispose()
        {
            StubServer.Server.Stop();
            ApiSession.BaseUrl = ""; ApiSession.Uid = 0;
            typeof(AIHistory).GetField("_rootResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            try { Directory.Delete(Data, true); } catch { }
        }
    }

    /// <summary>
    /// xUnit runs the test classes of one collection one after another, so nothing else that uses
    /// port 18081, ApiSession or AIHistory's root runs alongside these tests.
    /// </summary>
    [Collection("server")]
    public class AiTests : IClassFixture<AiServer>, IDisposable
    {
        readonly AiServer srv;
        /// <summary>
        /// xUnit builds a new AiTests for each test, so each test gets its own scratch folder,
        /// which Dispose removes.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ai-run-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lets Get and Call reach private, public, instance and static members by name.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Runs before every test. Uid and BaseUrl are set again because some tests change
        /// ApiSession.Uid (to 0 or to an unknown uid). SetPaid is called again because the unpaid
        /// test moves the expiry into the past.
        /// </summary>
        public AiTests(AiServer s)
        {
            srv = s; ApiSession.Uid = s.Uid; ApiSession.BaseUrl = "http://127.0.0.1:18081";
            StubServer.Accounts.SetPaid(s.User, DateTime.Now.AddDays(1), 100);
            AiProjects.TryRefresh();
            Directory.CreateDirectory(dir);
        }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        /// <summary>
        /// Draws a w×h white bitmap with a red block from (w/4, h/4) of size w/2×h/2; for 240×120
        /// that is a 120×60 block at (60, 30). The file is PNG when the path ends in ".png",
        /// otherwise JPEG. Parent folders are created first.
        /// </summary>
        static string Picture(string path, int w, int h)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var b = new Bitmap(w, h))
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.White); g.FillRectangle(Brushes.Red, w / 4, h / 4, w / 2, h / 2);
                b.Save(path, path.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return path;
        }

        /// <summary>
        /// GetField and GetMethod give null for a name they cannot find, so a renamed member makes
        /// these helpers throw NullReferenceException.
        /// </summary>
        static object Get(object o, string name) => o.GetType().GetField(name, Any).GetValue(o);
        static object Call(object o, string name, params object[] a) => o.GetType().GetMethod(name, Any).Invoke(o, a);

        /// <summary>Runs act on the form's thread, answering each message box with answer; returns the first box's text.</summary>
        static string Answering(DialogResult answer, Action act, Func<bool> done = null)
        {
            string text = null;
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            // The timer ticks on the UI thread while act's modal loop runs, so it can close a box
            // that act is blocked on. text keeps only the first box's msgbox_text; later boxes are
            // still answered.
            t.Tick += (s, e) =>
            {
                // A copy of OpenForms is walked, so forms that open or close during the loop do
                // not disturb the enumeration.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        text = text ?? (string)f.GetType().GetField("msgbox_text", Any).GetValue(f);
                        f.DialogResult = answer;
                    }
            };
            t.Start();
            act();
            // When done is given, messages are pumped for at most 600 × 50 ms = 30 s until it
            // returns true, so boxes raised by background work are still answered. Without done,
            // the method returns as soon as act does.
            for (int i = 0; i < 600 && done != null && !done(); i++) { Application.DoEvents(); Thread.Sleep(50); }
            t.Stop(); t.Dispose();
            return text;
        }

        /// <summary>Runs act, answering each folder dialog with the next path (null cancels).</summary>
        static void PickingFolders(Action act, params string[] paths)
        {
            int next = 0;
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            // Each visible folder dialog that has no DialogResult yet takes paths[next++]. The
            // DialogResult check keeps a later tick from answering a closing dialog twice, and a
            // null path cancels without touching SelectedPath.
            t.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (f.Visible && f.DialogResult == DialogResult.None && f.GetType().Name == "DialogForm" && Get(f, "owner") is FolderBrowserDialog d)
                    {
                        string path = paths[next++];
                        if (path != null) d.SelectedPath = path;
                        f.DialogResult = path == null ? DialogResult.Cancel : DialogResult.OK;
                    }
            };
            t.Start();
            act();
            t.Stop(); t.Dispose();
            // There is no waiting loop, so every dialog must open before act returns. This
            // assertion fails the test when fewer dialogs appeared than paths were given.
            Assert.Equal(paths.Length, next);
        }

        /// <summary>
        /// Reads the balance straight from the stub server's account store, not through the client.
        /// </summary>
        static long Points(AiServer s) => StubServer.Accounts.Get(s.Uid).Points;

        [Fact]
        public void Title_batch_of_two_writes_a_title_file_per_style_after_confirming_the_cost()
        {
            // The assertions below find the titles at out/G1/Alpha.txt and out/G1/Beta.txt,
            // without the date folder or the number in front of each style name.
            string day = DateTime.Today.ToString("yyyy-MM-dd"), img = Path.Combine(dir, "img"), outp = Path.Combine(dir, "out");
            Picture(Path.Combine(img, day, "G1", "1 Alpha", "主图-1.jpg"), 240, 120);
            Picture(Path.Combine(img, day, "G1", "2 Beta", "主图-1.png"), 90, 160);
            long before = Points(srv);
            using (var main = new Form1())
            {
                // The page as the main window's load hosts it; its folders come from the menu entry.
                var f = new AiTitleForm { TopLevel = false };
                ((TabPage)Get(main, "aiTitleTab")).Controls.Add(f);
                f.Show();
                // img_dir as stored before the menu entry runs; a run whose second folder dialog
                // is cancelled must leave it unchanged.
                string kept = new WELNEREXConfig("ai_config.ini").get("img_dir");
                PickingFolders(() => Call(main, "OnAiTitleFoldersClick", null, EventArgs.Empty), img, null);
                Assert.Equal(kept, new WELNEREXConfig("ai_config.ini").get("img_dir"));   // the title folder was cancelled
                // With both folders given, the handler selects the title tab and lists one item
                // per style folder, here 2.
                PickingFolders(() => Call(main, "OnAiTitleFoldersClick", null, EventArgs.Empty), img, outp);
                Assert.Same(((TabPage)Get(main, "aiTitleTab")), ((TabControl)Get(main, "mainTabs")).SelectedTab);
                var list = (ListView)Get(f, "itemList");
                Assert.Equal(2, list.Items.Count);
                foreach (ListViewItem it in list.Items) it.Checked = true;
                ((TextBox)Get(f, "promptTextBox")).Text = "cotton summer shirt";
                // done waits until the form's running flag drops, so the batch has finished before
                // the output files are read.
                string box = Answering(DialogResult.OK, () => Call(f, "StartGeneration", true), () => !(bool)Get(f, "running"));
                // Worked cost: 2 checked styles × 1 point each = about 2 points, matching the
                // balance drop checked after the window closes.
                Assert.Contains("共 2 个款式号 x 1 积分/个 = 预计约扣 2 个积分", box);
                string a = File.ReadAllText(Path.Combine(outp, "G1", "Alpha.txt"));
                // The title starts with the picture's size and orientation (240 wide by 120 high
                // gives landscape) and the white and red of Picture. The 90×160 Beta picture gives
                // portrait.
                Assert.StartsWith("240x120 landscape #FFFFFF #FF0000", a);
                Assert.Contains(" cotton summer shirt", a);
                Assert.EndsWith("\r\n", a);
                Assert.StartsWith("90x160 portrait", File.ReadAllText(Path.Combine(outp, "G1", "Beta.txt")));
                // After a reload, every item's Tag reports IsDone.
                Call(f, "ReloadItems");
                Assert.All(list.Items.Cast<ListViewItem>(), it => Assert.True((bool)Get(it.Tag, "IsDone")));
            }
            Assert.Equal(before - 2, Points(srv));
            // One history row per style, each with T_TITLE, status 4 and a job id above 0.
            Assert.Equal(2, AIHistory.All().Count(r => (r.PatternNo == "Alpha" || r.PatternNo == "Beta") && r.Func == AiJobClient.T_TITLE && r.Status == 4 && r.JobId > 0));
        }

        [Fact]
        public void Template_library_opens_saves_and_picks_into_the_prompt()
        {
            // FilePath is static, so it is pointed at the scratch folder and put back in finally.
            string keep = QueryTplLib.FilePath;
            QueryTplLib.FilePath = Path.Combine(dir, "quick_query_templates.txt");
            try
            {
                using (var f = new AiTitleForm())
                {
                    // OpenTemplateEditor shows the editor modally, so this timer fills it from
                    // inside that loop. It stops itself at the first visible editor, saves an
                    // entry named "short", then calls Pick, after which OpenTemplateEditor
                    // returns.
                    var t = new System.Windows.Forms.Timer { Interval = 100 };
                    t.Tick += (s, e) =>
                    {
                        var ed = Application.OpenForms.OfType<QueryTplEditForm>().FirstOrDefault();
                        if (ed == null || !ed.Visible) return;
                        t.Stop();
                        ed.nameBox.Text = "short"; ed.textBox.Text = "line one\r\nline two";
                        Assert.True(ed.SaveItem());
                        ed.Pick();
                    };
                    t.Start();
                    Call(f, "OpenTemplateEditor");
                    t.Dispose();
                    // The picked entry fills both the combo text and the prompt, with its CRLF
                    // kept.
                    Assert.Equal("short", ((ComboBox)Get(f, "templateCombo")).Text);
                    Assert.Equal("line one\r\nline two", ((TextBox)Get(f, "promptTextBox")).Text);
                }
                // Split on '\n', the stored text gives "line one\r" and "line two", so the second
                // line comes back exactly as typed.
                Assert.Equal("line two", QueryTplLib.Load().Single(i => i.name == "short").text.Split('\n')[1]);
            }
            finally { QueryTplLib.FilePath = keep; }
        }

        [Fact]
        public void Cancelling_the_cost_confirmation_runs_nothing()
        {
            // Background folders are dated yyyyMMdd, unlike the yyyy-MM-dd of the title test.
            string root = Path.Combine(dir, "bg"), pat = Path.Combine(root, DateTime.Today.ToString("yyyyMMdd"), "P1");
            Picture(Path.Combine(pat, "1-aA.jpg"), 64, 64);
            // root is saved under key S.f() in config S.F() before the form is built, and the form
            // then lists P1 for selection.
            var cfg = new WELNEREXConfig(S.F()); cfg.set(S.f(), root); cfg.save();
            long before = Points(srv);
            using (var f = new AiBgForm())
            {
                f.Show();
                ((ListView)Get(f, "patternList")).Items[0].Selected = true;
                // Cancel is given to the cost box. The checks below find the balance unchanged, no
                // S.A() file, status S.al() and running false.
                string box = Answering(DialogResult.Cancel, () => Call(f, "StartGeneration", false));
                Assert.Contains(S.aI() + 1 + S.ai() + 2, box);
                Assert.Equal(S.al(), ((Label)Get(f, "statusLabel")).Text);
                Assert.False((bool)Get(f, "running"));
            }
            Assert.Equal(before, Points(srv));
            Assert.False(File.Exists(Path.Combine(pat, S.A())));
        }

        [Fact]
        public void Background_single_adds_a_new_first_page_and_all_overwrites_with_marker_and_history()
        {
            string root = Path.Combine(dir, "bg"), brand = Path.Combine(root, DateTime.Today.ToString("yyyyMMdd"));
            Picture(Path.Combine(brand, "P1", "1-aA.jpg"), 80, 60); Picture(Path.Combine(brand, "P1", "2-aA.jpg"), 80, 60);
            // P2 sits one level deeper, under Q, yet the list holds 2 items, so nested pattern
            // folders are listed too.
            Picture(Path.Combine(brand, "Q", "P2", "1-aA.png"), 50, 70);
            var cfg = new WELNEREXConfig(S.F()); cfg.set(S.f(), root); cfg.save();
            using (var f = new AiBgForm())
            {
                f.Show();
                var list = (ListView)Get(f, "patternList");
                Assert.Equal(2, list.Items.Count);
                list.Items.Cast<ListViewItem>().First(i => i.Text == "P1").Selected = true;
                ((ComboBox)Get(f, "saveModeCombo")).SelectedIndex = 1;
                // Save mode 1 on P1 alone. The result becomes a new 1-aA.png, and the old 1-aA.jpg
                // and 2-aA.jpg are renumbered to 2-aA.jpg and 3-aA.jpg. The new page keeps the
                // 80×60 size of its source.
                Answering(DialogResult.OK, () => Call(f, "StartGeneration", false), () => !(bool)Get(f, "running"));
                var pages = Directory.GetFiles(Path.Combine(brand, "P1"), "*aA*").Select(Path.GetFileName).OrderBy(n => n).ToArray();
                Assert.Equal(new[] { "1-aA.png", "2-aA.jpg", "3-aA.jpg" }, pages);
                using (var b = new Bitmap(Path.Combine(brand, "P1", "1-aA.png"))) Assert.Equal(new Size(80, 60), b.Size);
                Assert.True(File.Exists(Path.Combine(brand, "P1", S.A())));

                ((CheckBox)Get(f, "redoDoneCheckBox")).Checked = true;
                // With redo ticked, both folders checked and save mode 0, P2's first page is
                // rewritten in place, and P1 keeps its 3 pages instead of gaining a fourth.
                foreach (ListViewItem it in list.Items) it.Checked = true;
                ((ComboBox)Get(f, "saveModeCombo")).SelectedIndex = 0;
                byte[] old = File.ReadAllBytes(Path.Combine(brand, "Q", "P2", "1-aA.png"));
                Answering(DialogResult.OK, () => Call(f, "StartGeneration", true), () => !(bool)Get(f, "running"));
                Assert.NotEqual(old, File.ReadAllBytes(Path.Combine(brand, "Q", "P2", "1-aA.png")));
                Assert.Equal(3, Directory.GetFiles(Path.Combine(brand, "P1"), "*aA*").Length);
                Assert.True(File.Exists(Path.Combine(brand, "Q", "P2", S.A())));

                // a renumbering that fails half-way (the second page is gone) puts the pages back
                string p1 = Path.Combine(brand, "P1");
                File.Delete(Path.Combine(p1, "2-aA.jpg"));
                // A PatternFolder is built by reflection with only FullPath and PagePaths set. It
                // lists three pages while 2-aA.jpg is already deleted, so renumbering breaks at
                // that page, SaveResult returns false, and the two remaining files keep their
                // names.
                object stale = Activator.CreateInstance(typeof(AiBgForm).GetNestedType("PatternFolder", Any));
                stale.GetType().GetField("FullPath").SetValue(stale, p1);
                stale.GetType().GetField("PagePaths").SetValue(stale, new[] { "1-aA.png", "2-aA.jpg", "3-aA.jpg" }.Select(n => Path.Combine(p1, n)).ToList());
                Assert.False((bool)Call(f, "SaveResult", stale, 0, Path.Combine(p1, "1-aA.png"), old, false, null));
                Assert.Equal(new[] { "1-aA.png", "3-aA.jpg" }, Directory.GetFiles(p1, "*aA*").Select(Path.GetFileName).OrderBy(n => n));
            }
            // Three status-4 rows match the three folder runs (P1 alone, then P1 and P2), and
            // exactly one row carries save mode S.M().
            var rows = AIHistory.All().Where(r => r.Uid == srv.Uid && r.Func == S.bb()).ToList();
            Assert.Equal(3, rows.Count(r => r.Status == 4));
            Assert.Equal(1, rows.Count(r => r.SaveMode == S.M()));
        }

        [Fact]
        public void Sub_accounts_are_listed_added_and_deleted_through_the_settings_form()
        {
            using (var f = new WELNEREXSubForm())
            {
                f.Show();
                var list = (ListView)Get(f, "subList");
                ((TextBox)Get(f, "nameBox")).Text = "  helper1 ";
                // The name is trimmed, so "  helper1 " is listed as "helper1".
                Call(f, "OnAdd", null, EventArgs.Empty);
                Assert.Equal("helper1", list.Items.Cast<ListViewItem>().Single().Text);
                ((TextBox)Get(f, "nameBox")).Text = "helper1";   // the same name again: the refusal stays on show
                Call(f, "OnAdd", null, EventArgs.Empty);
                // The label shows the S.Sl() text followed by the server's code exactly as
                // received.
                Assert.Equal(S.Sl() + "CONFLICT", ((Label)Get(f, "statusLabel")).Text);
                list.Items[0].Selected = true;
                // Deletion is confirmed with Yes. The list empties and the status shows 0 out of
                // StubServer.Ai.SubMax.
                Answering(DialogResult.Yes, () => Call(f, "OnDel", null, EventArgs.Empty));
                Assert.Empty(list.Items);
                Assert.Equal(S.Sh() + 0 + S.Si() + StubServer.Ai.SubMax + S.Sj(), ((Label)Get(f, "statusLabel")).Text);
            }
        }

        [Fact]
        public void Ledger_shows_cloud_rows_then_local_rows()
        {
            // A finished title job is made, then a local draft is tied to its job id, so the same
            // id appears once among the cloud rows and once among the local rows.
            string img = Upload(Picture(Path.Combine(dir, "l.png"), 20, 20));
            long jid = AiJobClient.SubmitThenRun(srv.Uid, AiJobClient.T_TITLE, "ledger", img, "", 0);
            AIHistory.BeginTask(srv.Uid, AiJobClient.T_TITLE, "ledger", null, "L1", "", out long draft);
            AIHistory.AttachJobId(draft, jid);
            using (var f = new WELNEREXLedgerForm())
            {
                Call(f, "LoadLedger");
                var rows = ((ListView)Get(f, "ledgerList")).Items.Cast<ListViewItem>().ToList();
                // The cloud rows lead, marked S.SU() in column 9; every later row must carry
                // S.Sv().
                int cloud = rows.TakeWhile(r => r.SubItems[9].Text == S.SU()).Count();
                Assert.True(cloud >= 1 && rows.Skip(cloud).All(r => r.SubItems[9].Text == S.Sv()));
                Assert.Contains(rows.Take(cloud), r => r.Text == jid.ToString() && r.SubItems[1].Text == S.SV());
                Assert.Contains(rows.Skip(cloud), r => r.Text == jid.ToString());
            }
        }

        /// <summary>
        /// Uploads under the current ApiSession.Uid and ignores the out value.
        /// </summary>
        static string Upload(string file) => AiTitlePipeline.UploadImage(file, ApiSession.Uid, 0, out _);

        [Fact]
        public void Without_login_every_ai_job_refuses()
        {
            // The constructor of the next test sets the uid again. Each path checked here refuses:
            // the title job gives AI_NOLOGIN, the title form shows "请先登录", the background form
            // shows S.aF(), the sub-account list shows S.Sf(), and TryRefresh returns false.
            ApiSession.Uid = 0;
            Assert.Equal(AiJobClient.AI_NOLOGIN, AiTitlePipeline.RunOne(Picture(Path.Combine(dir, "n.jpg"), 10, 10), "p", 0, null, null).Error);
            using (var t = new AiTitleForm()) { Call(t, "StartGeneration", false); Assert.Equal("请先登录", ((Label)Get(t, "statusLabel")).Text); }
            using (var b = new AiBgForm()) { Call(b, "StartGeneration", false); Assert.Equal(S.aF(), ((Label)Get(b, "statusLabel")).Text); }
            using (var s = new WELNEREXSubForm()) { Call(s, "LoadList"); Assert.Equal(S.Sf(), ((ListView)Get(s, "subList")).Items[0].Text); }
            Assert.False(AiProjects.TryRefresh());
        }

        [Fact]
        public void Unpaid_account_job_fails_low_and_its_upload_is_dropped()
        {
            // Expiry set one day in the past; the next test's constructor moves it ahead again.
            StubServer.Accounts.SetPaid(srv.User, DateTime.Now.AddDays(-1), 100);
            string store = Path.Combine(srv.Data, "ai_img"); Directory.CreateDirectory(store);
            int files = Directory.GetFiles(store).Length;
            var r = AiTitlePipeline.RunOne(Picture(Path.Combine(dir, "u.jpg"), 30, 30), "p", 0, null, null);
            Assert.False(r.Ok);
            Assert.Equal(AiJobClient.HumanErr("LOW"), r.Error);
            Assert.Equal(5, AIHistory.All().First(x => x.DraftId == r.DraftId).Status);
            // The stub's ai_img folder holds as many files as before the job, so the picture
            // uploaded for it does not remain there.
            Assert.Equal(files, Directory.GetFiles(store).Length);
        }

        [Fact]
        public void Failed_upload_reports_the_servers_refusal()
        {
            ApiSession.Uid = srv.Uid + 1000;   // no ticket is issued to it, or the cached one belongs to another uid
            // The error names the failed step, picUpload, and the server's code.
            var r = AiTitlePipeline.RunOne(Picture(Path.Combine(dir, "f.jpg"), 30, 30), "p", 0, null, null);
            Assert.False(r.Ok);
            Assert.Contains("picUpload", r.Error);
            Assert.Contains("MACHINE_CHANGED", r.Error);
        }

        [Fact]
        public void WaitJob_fetches_done_once_and_reports_failed_and_cancelled_jobs()
        {
            string img = Upload(Picture(Path.Combine(dir, "w.png"), 40, 20));
            // The first wait returns the content; a second Fetch of the same job throws with Err
            // "USED".
            long done = AiJobClient.SubmitThenRun(srv.Uid, AiJobClient.T_TITLE, "wait", img, "", 0);
            Assert.StartsWith("40x20 landscape", AiTitlePipeline.ExtractContent(AiJobClient.WaitJob(srv.Uid, done, null, null)));
            var used = Assert.Throws<AiJobClient.WELNEREXAiJobException>(() => AiJobClient.Fetch(srv.Uid, done));
            Assert.Equal("USED", used.Err);

            // A file with text instead of image data, so a job that points at it fails, and
            // WaitJob throws.
            File.WriteAllText(Path.Combine(srv.Data, "ai_img", "u" + srv.Uid + "_bad.png"), "not an image");
            long bad = AiJobClient.Submit(srv.Uid, AiJobClient.T_TITLE, "ibad", "", "http://127.0.0.1:18081/ai/img/u" + srv.Uid + "_bad.png", "");
            Assert.Throws<AiJobClient.WELNEREXAiJobException>(() => AiJobClient.WaitJob(srv.Uid, bad, null, null));

            // Cancel answers "cancelled", and waiting on the job then throws with Err AI_CANCEL.
            long cancelled = AiJobClient.Submit(srv.Uid, S.bb(), "icancel", "", img, "");
            Assert.Equal("cancelled", AiJobClient.Cancel(srv.Uid, cancelled));
            var c = Assert.Throws<AiJobClient.WELNEREXAiJobException>(() => AiJobClient.WaitJob(srv.Uid, cancelled, null, null));
            Assert.Equal(AiJobClient.AI_CANCEL, c.Err);
            // Submitting the first request again with the same arguments gives back the same job
            // id.
            Assert.Equal(AiJobClient.SubmitThenRun(srv.Uid, AiJobClient.T_TITLE, "wait", img, "", 0), done);
        }

        [Theory]
        [InlineData("{\"ok\":true,\"result\":\"{\\\"choices\\\":[{\\\"message\\\":{\\\"content\\\":\\\"T1\\\"}}]}\"}", "T1")]
        [InlineData("{\"choices\":[{\"message\":{\"content\":\"T2\"}}]}", "T2")]
        [InlineData("{\"ok\":true,\"result\":\"\"}", "")]
        [InlineData("not json", "")]
        public void ExtractContent_reads_the_wrapped_result_first(string raw, string want)
        {
            // A wrapped "result" string is parsed as JSON first, a bare "choices" object is read
            // directly, and an empty result or text that is not JSON gives "".
            Assert.Equal(want, AiTitlePipeline.ExtractContent(raw));
        }

        [Fact]
        public void History_ids_run_on_across_day_files()
        {
            string old = Path.Combine(AIHistory.Root, AIHistory.LedgerDir, "2001-01-01.json");
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            // top is the highest draft id over all day files, or 0 when there are none. The old
            // day file gets top + 1, so the next id is top + 2: ids continue across day files, not
            // just today's.
            long top = AIHistory.All().Select(r => r.DraftId).DefaultIfEmpty(0).Max();
            File.WriteAllText(old, new JArray(new JObject { ["draft_id"] = top + 1, ["created_at"] = "2001-01-01 00:00:00.000", ["status"] = 4 }).ToString());
            try
            {
                AIHistory.BeginTask(7, "f", "", null, "H", "", out long id);
                Assert.Equal(top + 2, id);
                AIHistory.AttachJobId(id, 99);
                string day = Path.Combine(AIHistory.Root, AIHistory.LedgerDir, DateTime.Now.ToString("yyyy-MM-dd") + ".json"), text = File.ReadAllText(day);
                var today = JArray.Parse(text);
                Assert.Equal(99, (long)today.Single(o => (long)o["draft_id"] == id)["job_id"]);
                // AttachJobId wrote job_id 99 into today's file only; the old file's record still
                // has no job_id.
                Assert.Equal(0, (long?)JArray.Parse(File.ReadAllText(old))[0]["job_id"] ?? 0);
                // today's file half written: the next task is not recorded over it
                File.WriteAllText(day, text.Substring(0, text.Length / 2));
                try
                {
                    // With today's file cut in half (a 200-character file keeps its first 100
                    // characters), BeginTask returns id 0 and leaves the file's text untouched;
                    // finally then writes the whole text back.
                    AIHistory.BeginTask(7, "f", "", null, "H2", "", out long lost);
                    Assert.Equal(0, lost);
                    Assert.Equal(text.Substring(0, text.Length / 2), File.ReadAllText(day));
                }
                finally { File.WriteAllText(day, text); }
            }
            finally { File.Delete(old); }
        }
    }
}
