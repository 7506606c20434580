/*
 * Exercises the online render path end to end: each test points ApiSession at a local HTTP server
 * and drives WELNEREXRenderHook and WELNEREXRenderClient against it. That server is either the
 * StubServer that the constructor starts on port 18081, or a loopback listener built by Fake. The
 * constructor registers a fresh user, stores its uid in ApiSession and installs an online render
 * config with 20 ms polling, so every test runs as a logged-in online client. Dispose stops both
 * servers and resets those statics. Local builds the pair of export configs and the context that
 * PendEnqueue and Resolve take.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using 产品图片生成;

namespace Tests
{
    /// <summary>Online render (config online=1, logged-in uid) through WELNEREXRenderHook/Client against the server stand-in on 18081.</summary>
    [Collection("server")]
    public class OnlineRenderTests : IDisposable
    {
        /// <summary>
        /// Each instance gets its own temp folder, so server data and render output are never
        /// shared between tests; Dispose deletes it.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "online-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// An r plus eight hex digits of a new Guid, so each test registers its own account.
        /// </summary>
        readonly string user = "r" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Set only by Fake; it stays null in tests that use StubServer, which is why Dispose
        /// checks it before Close.
        /// </summary>
        HttpListener fake;

        public OnlineRenderTests()
        {
            // StubServer keeps its data under this test's root, so it starts with no accounts or
            // jobs.
            StubServer.Server.Start(18081, Path.Combine(root, "server"));
            ApiSession.BaseUrl = "http://127.0.0.1:18081";
            WELNEREXLogin.Transport = ApiSession.Send;
            // Transport must be set before Register so the call goes through ApiSession.Send to
            // the address set just above; the resulting uid is carried by every later request.
            ApiSession.Uid = WELNEREXLogin.Register(user, "pw").Uid;
            // online = 1 sends renders to the server; the 20 ms interval and 20 s timeout keep
            // PollUntilReady quick while still leaving time for a job to finish.
            WELNEREXRenderClient.Cfg = new WELNEREXRenderConfig { online = 1, client_id = "t", poll_interval_ms = 20, poll_timeout_sec = 20, silent = 1 };
        }

        public void Dispose()
        {
            // Dispose undoes every static the constructor or Fake changed, because the next test
            // in the server collection reuses the same process-wide ApiSession and render config.
            StubServer.Server.Stop();
            if (fake != null) fake.Close();
            ApiSession.BaseUrl = ""; ApiSession.Uid = 0;
            WELNEREXRenderClient.Cfg = new WELNEREXRenderConfig();
            // Deleting the temp folder can fail while files are still open; that failure is
            // ignored so cleanup never fails a test.
            try { Directory.Delete(root, true); } catch { }
        }

        /// <summary>Two templates of one product row, built as Form1 builds them (day\customer\product\series\SPU).</summary>
        List<ExportConfig> Local(out WELNEREXRenderCtx ctx, string spu = "P1g1")
        {
            // The output folder is out/<today as yyyyMMdd>/C1/P1/X1/<spu>, matching the day,
            // customer, product, series, SPU layout.
            string outRoot = Path.Combine(root, "out"), day = DateTime.Now.ToString("yyyyMMdd");
            string dir = Path.Combine(outRoot, day, "C1", "P1", "X1", spu);
            // Template i (t1, t2) gets layer A replaced by src/g{i}.jpg and save name t1-1 or
            // t2-2; these names are what the report assertions later compare against.
            var local = new[] { "t1", "t2" }.Select((t, i) => new ExportConfig(Path.Combine(root, "tpl", t + ".psd"),
                new Dictionary<string, string> { { "A", Path.Combine(root, "src", "g" + i + ".jpg") } }, t + "-" + (i + 1), new Dictionary<string, string>(), dir)).ToList();
            // The failure theory passes its state name as spu, so each case works in its own SPU
            // folder.
            ctx = WELNEREXRenderHook.FromSavedPath(outRoot, dir, "X1", "P1", 0, "P1");
            return local;
        }

        /// <summary>
        /// Paths may come back with either separator, so comparisons use forward slashes.
        /// </summary>
        static string Norm(string p) { return p.Replace('\\', '/'); }

        [Fact]
        public void Online_job_comes_back_as_instructions_is_dispatched_and_reported()
        {
            WELNEREXRenderCtx ctx;
            List<ExportConfig> local = Local(out ctx);
            // The stand-in answers an unpaid account with a refusal; the test's own call makes it paid.
            Assert.Contains("unpaid", Assert.ThrowsAny<Exception>(() => WELNEREXRenderClient.Submit(new WELNEREXRenderReq { Templates = { new WELNEREXRenderTpl() } })).Message);
            // Only after SetPaid (one day ahead, count 10) can the submit pipeline below get past
            // the refusal just checked.
            StubServer.Accounts.SetPaid(user, DateTime.Now.AddDays(1), 10);

            long jobId = 0;
            List<ExportConfig> got = null;
            // OnTick carries the job id; capturing it lets the dispatch callback report against
            // the right job.
            ctx.OnTick = pr => jobId = pr.JobId;
            // As Form1: enqueue, seal, run the submit pipeline; the dispatch reports each output back.
            var pend = WELNEREXRenderHook.PendEnqueue(local, ctx, list =>
            {
                got = list;
                // Seq is 1-based and TargetName is the save name plus .jpg, so the job's reports
                // read t1-1.jpg and t2-2.jpg.
                WELNEREXRenderHook.Report(jobId, list.Select((c, i) => new WELNEREXRenderItem { Seq = i + 1, TargetName = c.SaveName + ".jpg", Status = 1, CostMs = 5 }).ToList());
            });
            // The sealed batch has a FilePath; after a successful run that file must be gone.
            var batch = WELNEREXRenderQueue.Seal(new List<WELNEREXRenderHook.WELNEREXRenderPend> { pend }, 1, "online-test");
            // With AssemblyDone set and one batch added, RunSubmitPipeline(st, 0) completes within
            // this call, so got is already filled when it returns.
            var st = new WELNEREXRenderHook.WELNEREXRenderPipelineState { AssemblyDone = true };
            st.Batches.Add(batch);
            WELNEREXRenderHook.RunSubmitPipeline(st, 0);

            Assert.Equal(2, got.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(Norm(local[i].Template), Norm(got[i].Template));
                Assert.Equal(Norm(local[i].SaveDirectory), Norm(got[i].SaveDirectory));
                Assert.Equal(local[i].SaveName, got[i].SaveName);
                Assert.Equal("A", got[i].PicturetRepLay.Single().LayName);
                Assert.Equal(local[i].PicturetRepLay[0].ReplacePicture, got[i].PicturetRepLay[0].ReplacePicture);
            }
            Assert.False(File.Exists(batch.FilePath));
            StubServer.RenderJob job = StubServer.Render.All().Single();
            Assert.Equal(jobId, job.Id);
            // The job ends archived as synced with two outputs dispatched, and every report has
            // status 1 in dispatch order.
            Assert.Equal("synced", job.Archive);
            Assert.Equal(2, job.Dispatched);
            Assert.Equal(new[] { "t1-1.jpg", "t2-2.jpg" }, job.Reports.Select(r => (string)r["target_name"]).ToArray());
            Assert.All(job.Reports, r => Assert.Equal(1, (int)r["status"]));
        }

        [Fact]
        public void Same_request_reuses_the_job_in_flight_and_is_refused_once_ready_but_not_archived()
        {
            StubServer.Accounts.SetPaid(user, DateTime.Now.AddDays(1), 10);
            WELNEREXRenderCtx ctx;
            List<ExportConfig> local = Local(out ctx);
            // A no-op dispatch followed by an immediate Discard leaves only pend.Req, which is
            // then submitted directly.
            var pend = WELNEREXRenderHook.PendEnqueue(local, ctx, l => { });
            WELNEREXRenderHook.Discard(new[] { pend });
            long queued = WELNEREXRenderClient.Submit(pend.Req).JobId;
            long jobId; List<string> warnings;
            // The same content while that job is queued: Resolve waits for it instead of a new one.
            Assert.Equal(2, WELNEREXRenderHook.Resolve(local, ctx, out jobId, out warnings).Count);
            Assert.Equal(queued, jobId);
            // Archived (synced) by Resolve, so the same content makes a new job.
            WELNEREXRenderHook.Resolve(local, ctx, out jobId, out warnings);
            Assert.NotEqual(queued, jobId);
            // Ready but not archived yet: a second submission of it is refused.
            long open = WELNEREXRenderClient.Submit(pend.Req).JobId;
            // A null callback just waits for readiness; Resolve then meets a job that is ready but
            // not synced and throws a message holding the job id and ready.
            Assert.True(WELNEREXRenderClient.PollUntilReady(open, null).IsReady);
            Exception ex = Assert.ThrowsAny<Exception>(() => WELNEREXRenderHook.Resolve(local, ctx, out jobId, out warnings));
            Assert.Contains(open + Localization.Strings.aaU() + "ready", ex.Message);
        }

        /// <summary>A loopback server of the test's own that answers every request with reply(method, path, body).</summary>
        void Fake(Func<string, string, string, string> reply)
        {
            // HttpListener cannot bind port 0 itself, so a TcpListener briefly takes a free port
            // from the OS and releases it for the HttpListener.
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            fake = new HttpListener();
            fake.Prefixes.Add("http://127.0.0.1:" + port + "/");
            fake.Start();
            // Every later client call in the test goes to this listener; Dispose closes it and
            // resets BaseUrl.
            ApiSession.BaseUrl = "http://127.0.0.1:" + port;
            HttpListener h = fake;
            new Thread(() =>
            {
                // Close stops the loop: GetContext then throws, the catch swallows it and
                // IsListening turns false. Every reply goes out with the default status 200, so
                // only the body differs between cases.
                while (h.IsListening)
                {
                    try
                    {
                        var c = h.GetContext();
                        string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        byte[] b = Encoding.UTF8.GetBytes(reply(c.Request.HttpMethod, c.Request.Url.PathAndQuery, body));
                        c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        [Theory]
        [InlineData("error")]
        [InlineData("cancelled")]
        [InlineData("expired")]
        [InlineData("event_exhausted")]
        public void Failure_states_end_the_poll_and_the_pipeline(string state)
        {
            // POST replies carry job 5 with state aar; every GET returns the upper-cased failure
            // state with err_msg E1, so both the poll and the pipeline see that state on their
            // first request.
            Fake((m, p, b) => m == "POST" ? "{\"status\":true,\"data\":{\"job_id\":5,\"state\":\"aar\"}}"
                : "{\"status\":true,\"data\":{\"job_id\":5,\"state\":\"" + state.ToUpperInvariant() + "\",\"err_msg\":\"E1\"}}");
            // Cut from 20 s so a case whose state does not end the poll finishes in about two
            // seconds.
            WELNEREXRenderClient.Cfg.poll_timeout_sec = 2;
            // Exactly Exception: running into the poll timeout would throw TimeoutException instead.
            Assert.Throws<Exception>(() => WELNEREXRenderClient.PollUntilReady(5, null));
            WELNEREXRenderCtx ctx;
            // The dispatch throws InvalidOperationException, and Assert.Throws demands the exact
            // type, so the passing Throws<Exception> below also shows the pipeline stopped before
            // dispatching.
            var pend = WELNEREXRenderHook.PendEnqueue(Local(out ctx, state), ctx, l => { throw new InvalidOperationException("dispatched"); });
            var st = new WELNEREXRenderHook.WELNEREXRenderPipelineState { AssemblyDone = true };
            st.Batches.Add(new WELNEREXRenderQueueBatch { Pend = { pend }, JobIds = new long[1] });
            try { Assert.Throws<Exception>(() => WELNEREXRenderHook.RunSubmitPipeline(st, 0)); }
            finally { WELNEREXRenderHook.Discard(new[] { pend }); }
        }

        [Theory]
        [InlineData("{\"status\":false,\"message\":\"m1\"}", "m1")]
        [InlineData("{\"ok\":true,\"data\":{\"job_id\":3}}", "job_id\":3")]
        [InlineData("{\"status\":true}", "无 data")]
        [InlineData("{\"status\":true,\"data\":{\"state\":\"aar\"}}", "无 job_id")]
        [InlineData("<html>", "非 JSON")]
        public void Envelope_without_status_true_data_and_job_id_is_refused(string reply, string shown)
        {
            // Every request gets the same reply. Submit must throw an Exception whose message
            // holds the server's message, the raw reply when status is missing, or text naming the
            // missing data, job_id or non-JSON body.
            Fake((m, p, b) => reply);
            Assert.Contains(shown, Assert.Throws<Exception>(() => WELNEREXRenderClient.Submit(new WELNEREXRenderReq())).Message);
        }

        [Fact]
        public void Report_items_carry_only_what_they_have_and_a_failed_receipt_stays_pending()
        {
            var seen = new List<JObject>();
            bool accept = false;
            // Bodies are recorded under a lock because requests arrive on the listener thread;
            // accept decides whether the reply reports success.
            Fake((m, p, b) => { lock (seen) seen.Add(JObject.Parse(b)); return accept ? "{\"status\":true}" : "{\"status\":false,\"message\":\"down\"}"; });
            accept = true;
            // With accept true a single POST is sent, carrying the uid and an items array.
            WELNEREXRenderHook.Report(9, new List<WELNEREXRenderItem> { new WELNEREXRenderItem { Seq = 1, TargetName = "a.jpg", Status = 1, CostMs = 7 },
                new WELNEREXRenderItem { Seq = 2, TargetName = null, ErrMsg = "E" } });
            JArray items = (JArray)seen.Single()["items"];
            Assert.Equal(ApiSession.Uid, (long)seen[0]["uid"]);
            // Keys come in the order seq, target_name, status, then cost_ms or err_msg. A null
            // TargetName is sent as an empty string, the unset Status as 0, and an absent CostMs
            // or ErrMsg is left out.
            Assert.Equal("{\"seq\":1,\"target_name\":\"a.jpg\",\"status\":1,\"cost_ms\":7}", items[0].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("{\"seq\":2,\"target_name\":\"\",\"status\":0,\"err_msg\":\"E\"}", items[1].ToString(Newtonsoft.Json.Formatting.None));

            // This token beside the test binary must survive a refused receipt and be deleted once
            // the pending report is flushed.
            string token = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "archive_invalid.txt");
            File.WriteAllText(token, "x");
            try
            {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release_code3_pending.jsonl"), "12\t1\t-\r\n");   // a plain queue of an older version
                accept = false;
                // With the server refusing, the body is still sent as archive_status synced with
                // dispatched 1, but job 11 stays in the pending list.
                WELNEREXRenderClient.ReportSynced(11, 0);
                Assert.Equal("synced", (string)seen.Last()["archive_status"]);
                Assert.Equal(1, (int)seen.Last()["dispatched"]);
                Assert.True(File.Exists(token));
                Assert.Contains(WELNEREXRenderArchive.PendingList(), kv => kv.Key == 11);
                accept = true;
                // Flushing with accept true resends the queued report, removes job 11 from the
                // list and deletes the token.
                WELNEREXRenderArchive.FlushPendingReports();
                Assert.False(File.Exists(token));
                Assert.DoesNotContain(WELNEREXRenderArchive.PendingList(), kv => kv.Key == 11);
            }
            finally { File.Delete(token); WELNEREXRenderArchive.ClearPending(11); WELNEREXRenderArchive.ClearPending(12); }
        }
    }
}
