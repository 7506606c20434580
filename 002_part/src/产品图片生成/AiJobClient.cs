/*
 * Runs AI tasks through a job server and manages sub-accounts and the credit ledger. ChatViaJob is
 * the main path: it opens a history draft, SubmitThenRun builds an idempotency key from image and
 * brief and submits with at most one retry, and WaitJob polls Status until a final state, then
 * fetches, acknowledges and wraps the result. FinishHistory or HistoryFail then closes the draft.
 * Requests sent through Http carry a sig field taken from a device ticket that is cached in static
 * fields and shared by every caller in the process. Replies go through Parse and CheckOk, which
 * turn an ok other than 1 into WELNEREXAiJobException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace 产品图片生成
{
    /// <summary>
    /// Every member is static, so the ticket cache below is process-wide and is read and written
    /// without locking.
    /// </summary>
    public static class AiJobClient
    {
        public const string CtlApiBase = "https://www.control-api.example/api.php";
        public const string ImgbedBase = "https://images.control-api.example";
        // The job server (stubs/server on loopback, the same base Http uses) and its upload route.
        public const string API = "http://127.0.0.1:18081";
        public const string AI_PATH_IMGUP = "/ai/upload/pic";
        public const string AI_UA = "WELNEREX-AiJob/1.1";
        public const string AI_PROBE_METHOD = "HEAD";
        // Upload reply keys (status int 1 / message) and the chat-completion array key read by ExtractContent.
        public const string T_MSG_CODE = "code";
        public const string T_MSG = "msg";
        public const string T_MSG_P = "choices";
        // Func and project code of the title job: the project AiTitleForm reads as "ai_title_batch".
        public const string T_TITLE = "ai_title_batch";
        public const string AI_IMGPROJ_TITLE = T_TITLE;
        // Server msg codes that mean the job was cancelled (CANCELLED as in HumanErr).
        public const string AI_CANCEL = "CANCELLED";
        public const string AI_TAKEOVER = "TAKEOVER";
        public const string AI_NOT_CUR = "NOT_CUR";
        public const string AI_GONE = "GONE";
        // User texts, kept as tokens like the client's other hidden strings.
        public const string AI_NOLOGIN = "AI_NOLOGIN";
        public const string AI_IMG_PROBE_FAIL = "AI_IMG_PROBE_FAIL";
        /// <summary>
        /// Cached device ticket and its expiry in Unix seconds; Ticket reuses them until 600
        /// seconds before that expiry.
        /// </summary>
        private static string _ticket;
        private static long _ticketExp;
        /// <summary>
        /// Taken from the assembly version and sent as ver by DropImage.
        /// </summary>
        public static string ClientVer { get { return typeof(AiJobClient).Assembly.GetName().Version.ToString(); } }

        /// <summary>
        /// Returns 32 lowercase hex characters; SubmitThenRun uses it to build the idempotency key.
        /// </summary>
        private static string Md5(string s)
        {
            using (MD5 m = MD5.Create())
            {
                byte[] b = m.ComputeHash(Encoding.UTF8.GetBytes(s));
                StringBuilder sb = new StringBuilder(32);
                foreach (byte x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }
        /// <summary>
        /// Returns the cached ticket while it is fresh, otherwise posts an empty JSON object to
        /// /ai/job/ticket on ApiSession.BaseUrl, or on loopback when that is empty. Any failure is
        /// noted and yields "" with the cache left unchanged.
        /// </summary>
        public static string Ticket(bool force = false)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Freshness example: with exp 10000 and now 9300, 9400 > 9300 and the cached ticket is
            // returned; at now 9500 it is fetched again.
            if (!force && !string.IsNullOrEmpty(_ticket) && _ticketExp - 600 > now) return _ticket;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(
                    (string.IsNullOrEmpty(ApiSession.BaseUrl) ? "http://127.0.0.1:18081" : ApiSession.BaseUrl.TrimEnd('/')) + "/ai/job/ticket");
                req.Method = "POST"; req.ContentType = "application/json";
                req.Timeout = 15000; req.ReadWriteTimeout = 20000; req.KeepAlive = false; req.UserAgent = "WELNEREX-AiJob/1.1";
                // Identity is applied before the body is written, because HttpWebRequest headers
                // cannot change once the request stream is open.
                ApiSession.ApplyIdentity(req);
                byte[] buf = Encoding.UTF8.GetBytes("{}");
                req.ContentLength = buf.Length;
                using (Stream s = req.GetRequestStream()) s.Write(buf, 0, buf.Length);
                string body;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) body = r.ReadToEnd();
                JObject jo = Parse(body);
                JObject o = jo["data"] as JObject;
                string t = o == null ? null : (string)o["ticket"];
                // A missing exp becomes 0, which fails the freshness test on the next call and
                // forces a refetch.
                long exp = o == null ? 0 : (long?)o["exp"] ?? 0;
                // Only a non-empty ticket starting with eyJ, the usual start of a JSON Web Token,
                // is cached; anything else falls through to return "".
                if (!string.IsNullOrEmpty(t) && t.StartsWith("eyJ", StringComparison.Ordinal))
                {
                    _ticket = t; _ticketExp = exp;
                    return _ticket;
                }
            }
            catch (Exception ex)
            {
                AppGuard.Note("设备凭证获取失败 " + ex.Message);
            }
            return "";
        }
        /// <summary>
        /// Both arguments are ignored; the result is the cached or newly fetched ticket, or "" when
        /// none could be obtained.
        /// </summary>
        public static string Sig(long uid, string salt)
        {
            return Ticket(false);
        }
        public static long Uid { get { return ApiSession.Uid; } }

        // 外部服务的原始文本响应，不解析 JSON
        public static string GetRaw(string f, Dictionary<string, string> fields)
        {
            // Sends a GET through Http with f as the f query parameter and returns the body
            // unparsed.
            return Http(f, fields, false);
        }

        /// <summary>
        /// Every call goes to /ai/job/submit on baseUrl, or on loopback when baseUrl is empty, and
        /// the logical path travels as the escaped f query parameter. For GET the fields are
        /// appended to the query; for POST they form an urlencoded body. Null values become empty
        /// strings.
        /// </summary>
        static string Http(string url, Dictionary<string, string> p, bool post, int timeoutMs = 30000, string baseUrl = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.IsNullOrEmpty(baseUrl) ? "http://127.0.0.1:18081/ai/job/submit" : baseUrl.TrimEnd('/') + "/ai/job/submit").Append("?f=").Append(Uri.EscapeDataString(url));
            string body = null;
            if (!post && p != null) foreach (var kv in p) sb.Append('&').Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
            if (post && p != null)
            {
                StringBuilder f = new StringBuilder();
                foreach (var kv in p) f.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? "")).Append('&');
                body = f.ToString().TrimEnd('&');
            }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sb.ToString());
            req.Method = post ? "POST" : "GET";
            req.Timeout = timeoutMs;
            // The read timeout is at least 40 s and otherwise the timeout plus 10 s: 8000 gives
            // 40000, 30000 gives 40000, 50000 gives 60000.
            req.ReadWriteTimeout = Math.Max(40000, timeoutMs + 10000);
            req.KeepAlive = false; req.UserAgent = "WELNEREX-AiJob/1.1";
            if (post && body != null)
            {
                byte[] buf = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = buf.Length;
                // This write is outside the try below, so a WebException raised here propagates
                // unwrapped.
                using (Stream s = req.GetRequestStream()) s.Write(buf, 0, buf.Length);
            }
            try
            {
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
            }
            catch (WebException ex)
            {
                HttpWebResponse er = ex.Response as HttpWebResponse;
                if (er != null)
                {
                    using (er)
                    using (StreamReader r = new StreamReader(er.GetResponseStream(), Encoding.UTF8))
                    {
                        string b = r.ReadToEnd();
                        // A non-blank error body is returned as if it were a success, so Parse and
                        // CheckOk can read the server's own ok and msg.
                        if (!string.IsNullOrWhiteSpace(b)) return b;
                    }
                }
                // This Exception carries no inner exception, so NetBroken does not count it as a
                // network fault.
                throw new Exception("AI任务请求失败：" + ex.Message);
            }
        }
        /// <summary>
        /// Blank bodies and a null result throw; malformed JSON throws from Json.NET itself.
        /// </summary>
        private static JObject Parse(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) throw new Exception("服务器响应子公鹅");
            JObject jo = JsonConvert.DeserializeObject<JObject>(body);
            if (jo == null) throw new Exception("AI任务响应解析子国鹅");
            return jo;
        }
        private static void CheckOk(JObject o)
        {
            // A missing ok counts as failure just like any value other than 1; the message falls
            // back to the whole reply as compact JSON.
            if ((int?)o["ok"] != 1)
            {
                string em = (string)o["msg"];
                if (string.IsNullOrEmpty(em)) em = o.ToString(Newtonsoft.Json.Formatting.None);
                throw new WELNEREXAiJobException(em);
            }
        }

        /// <summary>
        /// The job is posted with ver "{}"; CheckOk must pass before job_id is read.
        /// </summary>
        public static long Submit(long uid, string func, string idem, string brief, string img, string mcode, int hold = 1, long projectId = 0)
        {
            var p = new Dictionary<string, string>
            {
                {"uid", uid.ToString()},{"sig", Sig(uid, "")},{"func", func},{"idem", idem},{"brief", brief ?? ""},
                {"ver", "{}"},{"img", img ?? ""},{"mcode", mcode ?? ""},{"hold", hold.ToString()},{"projectId", projectId.ToString()}
            };
            JObject o = Parse(Http("/ai/job/submit", p, true, 30000, null));
            CheckOk(o);
            return (long)o["job_id"];
        }
        /// <summary>
        /// Every failure becomes "", and the token is not checked with CheckOk; SubmitThenRun
        /// ignores the return value.
        /// </summary>
        public static string RunJob(long uid, long jobId)
        {
            try
            {
                var p = new Dictionary<string, string>();
                p.Add("uid", uid.ToString()); p.Add("sig", Sig(uid, "")); p.Add("job_id", jobId.ToString()); p.Add("ver", "run_token");
                return ((string)Parse(Http("/ai/job/run", p, false, 8000, null))["run_token"]) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returned rather than thrown so callers can write throw JobFail(...). Cancel's kind picks
        /// the message: "expired", "done", or any other value, including "" when the cancel request
        /// itself failed.
        /// </summary>
        static WELNEREXAiJobException JobFail(long uid, long jobId)
        {
            string kind = Cancel(uid, jobId);
            return new WELNEREXAiJobException(kind == "expired" ? "任务在等待队列中超时，服务器已自动撤销" : (kind == "done" ? "任务正在收尾，请重新获取结果" : "AI任务已取消（处理中任务将在后台完成但结果自动丢弃）"));
        }
        /// <summary>
        /// Returns the whole checked reply; WaitJob reads state and error_msg from it.
        /// </summary>
        public static JObject Status(long uid, long jobId)
        {
            var p = new Dictionary<string, string> { {"uid", uid.ToString()},{"sig", Sig(uid, "")},{"job_id", jobId.ToString()} };
            JObject o = Parse(Http("/ai/job/status", p, false, 15000, null));
            CheckOk(o);
            return o;
        }
        public static string Fetch(long uid, long jobId)
        {
            var p = new Dictionary<string, string> { {"uid", uid.ToString()},{"sig", Sig(uid, "")},{"job_id", jobId.ToString()} };
            JObject o = Parse(Http("/ai/job/fetch", p, true, 20000, null));
            // USED is tested before CheckOk so that a claimed result raises its own message
            // instead of the generic ok check.
            if ((string)o["code"] == "USED") { string m = (string)o["msg"]; throw new WELNEREXAiJobException(string.IsNullOrEmpty(m) ? "结果已领取" : m); }
            // The lowercase code "cancelled" returns null without an ok check; WaitJob turns null
            // into an empty result.
            if ((string)o["code"] == "cancelled") return null;
            CheckOk(o);
            return (string)o["result"] ?? "";
        }
        public static void Report(long uid, long jobId)
        {
            // Acknowledging is best effort: rejections and network errors are swallowed.
            try { var p = new Dictionary<string, string> { {"uid", uid.ToString()},{"sig", Sig(uid, "")},{"job_id", jobId.ToString()} };
                CheckOk(Parse(Http("/ai/job/report", p, true, 30000, null))); } catch { }
        }
        public static bool DropImage(long uid, string file)
        {
            // A non-positive uid or empty file name returns false without a request; otherwise
            // true only when the reply's ok is 1.
            if (uid <= 0 || string.IsNullOrEmpty(file)) return false;
            try
            {
                int? ok = (int?)Parse(Http("/ai/upload/drop", new Dictionary<string, string>{ {"uid", uid.ToString()},{"sig", Sig(uid, "clip")},{"ver", AiJobClient.ClientVer},{"file", file} }, true, 10000, null))["ok"];
                return ok == 1;
            }
            catch { return false; }
        }

        // 仅当确属网络/IO层故障（链上有 WebException/IOException/SocketException）返回true
        static bool NetBroken(Exception ex)
        {
            // Walks the whole InnerException chain, so a network error wrapped at any depth still
            // counts.
            for (Exception e = ex; e != null; e = e.InnerException)
                if (e is WebException || e is IOException || e is System.Net.Sockets.SocketException) return true;
            return false;
        }

        public static string ChatViaJob(string func, string brief, string img, string fallbackArkJson)
        {
            // Runs with no cancellation check, no progress callback and project 0.
            return ChatViaJob(func, brief, img, fallbackArkJson, null, null, 0);
        }
        public static string ChatViaJob(string func, string brief, string img, string fallbackArkJson, Func<bool> canceled, Action<int, long, int> progress, long projectId = 0)
        {
            long uid = ApiSession.Uid;
            // Without a logged-in user the fallback text is returned unchanged and no job is sent.
            if (uid <= 0) return fallbackArkJson;
            string mcode = "";
            // A failing machine-code lookup leaves mcode empty, and the job is still submitted.
            try { mcode = WELNEREXLogin.MachineCode(); } catch { }

            long draftId = 0;
            try
            {
                byte[] thumb = null;
                // The thumbnail is limited to 8 s and 8 MB; if the download fails the draft is
                // opened without one.
                try { thumb = AIHistory.DownloadImage(img, 8000, 8 * 1024 * 1024); } catch { }
                // When opening the draft fails, draftId stays 0 unless BeginTask already set it,
                // and every later history step is skipped.
                AIHistory.BeginTask(uid, func, brief, thumb, "", "", out draftId);
            }
            catch (Exception ex) { try { AppGuard.Note("写任务历史失败 " + ex.Message); } catch { } }

            try
            {
                long jid = SubmitThenRun(uid, func, brief, img, mcode, projectId);
                if (draftId > 0) { try { AIHistory.AttachJobId(draftId, jid); } catch { } }
                string raw = WaitJob(uid, jid, canceled, progress);
                if (draftId > 0)
                {
                    // History errors are only noted, so a finished job still returns its result.
                    try { FinishHistory(draftId, func, raw); }
                    catch (Exception ex) { try { AppGuard.Note("写任务历史失败 " + ex.Message); } catch { } }
                }
                return raw;
            }
            catch (Exception ex)
            {
                // The draft is marked failed before the original exception is rethrown with its
                // stack intact.
                if (draftId > 0) { try { HistoryFail(draftId, ex); } catch (Exception ex2) { try { AppGuard.Note("写任务历史失败 " + ex2.Message); } catch { } } }
                throw;
            }
        }
        // 取消任务
        public static string Cancel(long uid, long jobId)
        {
            try
            {
                var p = new Dictionary<string, string> { { "uid", uid.ToString() }, { "sig", Sig(uid, "") }, { "job_id", jobId.ToString() }, { "ver", "kind" } };
                // Uses a 3 s GET; any failure yields "", which JobFail treats as a plain
                // cancellation.
                return ((string)Parse(Http("/ai/job/cancel", p, false, 3000, null))["kind"]) ?? "";
            }
            catch { return ""; }
        }
        public static long SubmitThenRun(long uid, string func, string brief, string img, string mcode, long projectId = 0)
        {
            // The key is "i" plus the MD5 of image and brief, 33 characters, so the 64-character
            // cap leaves it whole. func, mcode and projectId are not part of it.
            string id0 = "i" + Md5(img + "" + brief);
            string ide = id0.Substring(0, Math.Min(64, id0.Length));
            long jid = SubmitJobRobust(uid, func, ide, brief, img, mcode, projectId);
            // Run is requested right after submit; its token is discarded and its failure is
            // ignored.
            RunJob(uid, jid);
            return jid;
        }

        // 提交任务：对明确的网络/IO 类瞬时故障做 1 次短等待重试；同一 idem 重提
        private static long SubmitJobRobust(long uid, string func, string ide, string brief, string img, string mcode, long projectId)
        {
            try { return Submit(uid, func, ide, brief, img, mcode, 1, projectId); }
            catch (Exception ex)
            {
                // Non-network errors, including server rejections, propagate at once; after an 800
                // ms pause, a second failure propagates as well.
                if (!NetBroken(ex)) throw;
                System.Threading.Thread.Sleep(800);
                return Submit(uid, func, ide, brief, img, mcode, 1, projectId);
            }
        }

        // 轮询等待结果；可被取消；支持进度回调；返回成功字符串含 meta（含 job_id）
        public static string WaitJob(long uid, long jid, Func<bool> canceled, Action<int, long, int> progress)
        {
            // Progress is reported first as round 0 with state -1, then after each round as the
            // round number and the state last read. Callback exceptions are swallowed.
            if (progress != null) { try { progress(0, jid, -1); } catch { } }
            for (int i = 0; i < 120; i++)
            {
                // Each round sleeps five 200 ms slices and checks cancellation before each slice
                // and before polling, so a cancel is seen within about 200 ms; 120 rounds give
                // roughly two minutes of sleep plus request time.
                for (int k = 0; k < 5; k++)
                {
                    if (canceled != null && canceled()) throw JobFail(uid, jid);
                    System.Threading.Thread.Sleep(200);
                }
                if (canceled != null && canceled()) throw JobFail(uid, jid);
                // Status errors are not caught here and end the wait with that exception.
                JObject st = Status(uid, jid);
                int sc = (int)st["state"];
                // States 5 (failed) and 6 (cancelled) are tested first. Every other state of 2 or
                // more fetches the result and acknowledges it.
                if (sc == 5) throw new WELNEREXAiJobException(string.IsNullOrEmpty((string)st["error_msg"]) ? "AI任务失败" : (string)st["error_msg"]);
                if (sc == 6) throw new WELNEREXAiJobException(AI_CANCEL);
                if (sc >= 2)
                {
                    string res = Fetch(uid, jid);
                    Report(uid, jid);
                    // Shape: {"ok":true,"result":"...","meta":{"job_id":N}}; SerializeObject
                    // quotes and escapes the result text.
                    return "{\"ok\":true,\"result\":" + JsonConvert.SerializeObject(res ?? "") + ",\"meta\":{\"job_id\":" + jid.ToString() + "}}";
                }
                if (sc == 0)
                {
                    // A job still in state 0 after 90 rounds is cancelled on the server
                    // before the timeout is thrown.
                    if (i + 1 >= 90)
                    {
                        // Cancel's kind is not used here.
                        Cancel(uid, jid);
                        throw new WELNEREXAiJobException("AI 处理超时：服务器似乎繁忙或任务已被撤销，请稍后再试");
                    }
                }
                if (progress != null) { try { progress(i + 1, jid, sc); } catch { } }
            }
            // Reached when all 120 rounds read a state below 2 other than 0, for example state 1
            // throughout.
            throw new WELNEREXAiJobException("AI任务超时未完成（job_id=" + jid.ToString() + "）");
        }
        private static void FinishHistory(long draftId, string func, string raw)
        {
            string title = "";
            // A failed extraction leaves the title empty, and the URL search then finds nothing.
            try { title = AiTitlePipeline.ExtractContent(raw); } catch { }
            string bizCode = AIName.ProjectOf(func); if (bizCode == null) bizCode = "";
            // Image mode is chosen when the project code starts with 图片生成-, ignoring case; an
            // unknown func gives an empty code, which also looks for an image.
            bool imgMode = bizCode.StartsWith("图片生成-", StringComparison.OrdinalIgnoreCase);
            byte[] imgBytes = null;
            if (imgMode || bizCode.Length == 0)
            {
                try
                {
                    string url = FirstImageUrl(title);
                    // The first URL in the text is downloaded with the same 8 s and 8 MB limits
                    // and kept only when its bytes pass LooksLikeImage.
                    if (url.Length > 0) { byte[] b = AIHistory.DownloadImage(url, 8000, 8 * 1024 * 1024); if (LooksLikeImage(b)) imgBytes = b; }
                }
                catch { }
            }
            if (imgMode)
            {
                if (imgBytes != null) AIHistory.FinishOkImage(draftId, imgBytes, title, 0);
                else
                {
                    // Truncation example: a 250-character title is logged as its first 200
                    // characters plus "...".
                    string tshow = title == null ? "" : (title.Length > 200 ? title.Substring(0, 200) + "..." : title);
                    try { AppGuard.Note("海报小鹅③:draftId=" + draftId.ToString() + " title=" + tshow); } catch { }
                    // An image job without a usable image is recorded as failed with state 5, even
                    // though the job itself finished.
                    AIHistory.FinishFail(draftId, 5, "海报AI没输出图片kid", "HtmlAgent没返回图片链接或图片没保存到本地kid");
                }
            }
            else
            {
                AIHistory.FinishOk(draftId, title, 0);
                // Text jobs are recorded first, then an image is attached as well when one was
                // found.
                if (imgBytes != null) AIHistory.FinishOkImage(draftId, imgBytes, title, 0);
            }
        }

        public static void HistoryFail(long draftId, Exception ex)
        {
            if (draftId <= 0) return;
            string err = "";
            WELNEREXAiJobException aj = ex as WELNEREXAiJobException;
            // Err is preferred over Message, and a null exception leaves both empty.
            if (aj != null) err = aj.Err ?? "";
            string fm = ex == null ? "" : ex.Message;
            if (string.IsNullOrEmpty(err)) err = fm;
            err = err ?? "";
            // Errors containing 无需积分 are stored with state 7; every other error uses 5. The raw
            // message is passed as the detail.
            int st = (err.IndexOf("无需积分", StringComparison.Ordinal) >= 0) ? 7 : 5;
            AIHistory.FinishFail(draftId, st, err, fm);
        }

        // 从 AI 输出里抽一个图片 URL：取第一处 http(s) 链接，去掉结尾标点
        static string FirstImageUrl(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // The match stops at whitespace, angle brackets, quotes, and full-width comma, period
            // or semicolon.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(s, @"https?://[^\s<>""'，。；]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            // Trailing ASCII and full-width punctuation is trimmed, so a match ending in "png."
            // keeps only "png".
            return m.Value.TrimEnd('.', ',', ';', '。', '，');
        }
        // 只有 JPEG / PNG / WebP 魔数判为真图
        static bool LooksLikeImage(byte[] b)
        {
            // Twelve bytes are required because the WebP test reads bytes 8 to 11; shorter buffers
            // are rejected even when they start with a JPEG marker.
            if (b == null || b.Length < 12) return false;
            if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return true;
            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return true;
            // WebP means RIFF in bytes 0 to 3 and WEBP in bytes 8 to 11; bytes 4 to 7 hold the
            // size and are not checked.
            if (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return true;
            return false;
        }

        // ===== 子账号管理 =====
        public static JObject SubList(long uid)
        {
            try
            {
                JObject jo = Parse(ApiSession.Send("GET", "/ai/sub/list?uid=" + uid.ToString(), null));
                CheckOk(jo);
                return jo;
            }
            catch (WELNEREXAiJobException) { throw; }
            catch (Exception) { }
            JObject o = Parse(Http("/ai/sub/list", new Dictionary<string, string>{ {"uid", uid.ToString()},{"sig", Sig(uid, "")} }, false, 30000, null));
            CheckOk(o);
            return o;
        }
        public static JObject SubAdd(long uid, string subName)
        {
            try
            {
                // The session route sends a JSON body; the fallback sends the same fields
                // form-encoded, with sig added.
                JObject jb = new JObject { { "uid", uid }, { "sub_name", subName ?? "" } };
                JObject jo = Parse(ApiSession.Send("POST", "/ai/sub/add", jb.ToString(Newtonsoft.Json.Formatting.None)));
                CheckOk(jo);
                return jo;
            }
            catch (WELNEREXAiJobException) { throw; }
            catch (Exception) { }
            JObject o = Parse(Http("/ai/sub/add", new Dictionary<string, string>{ {"uid", uid.ToString()},{"sig", Sig(uid, "")},{"sub_name", subName ?? ""} }, true, 30000, null));
            CheckOk(o);
            return o;
        }
        public static JObject SubDel(long uid, long subUid)
        {
            try
            {
                JObject jb = new JObject { { "uid", uid }, { "sub_uid", subUid } };
                JObject jo = Parse(ApiSession.Send("POST", "/ai/sub/del", jb.ToString(Newtonsoft.Json.Formatting.None)));
                CheckOk(jo);
                return jo;
            }
            catch (WELNEREXAiJobException) { throw; }
            catch (Exception) { }
            JObject o = Parse(Http("/ai/sub/del", new Dictionary<string, string>{ {"uid", uid.ToString()},{"sig", Sig(uid, "")},{"sub_uid", subUid.ToString()} }, true, 30000, null));
            CheckOk(o);
            return o;
        }
        public static JObject SubQuit(long uid)
        {
            try
            {
                JObject jb = new JObject { { "uid", uid } };
                JObject jo = Parse(ApiSession.Send("POST", "/ai/sub/quit", jb.ToString(Newtonsoft.Json.Formatting.None)));
                CheckOk(jo);
                return jo;
            }
            catch (WELNEREXAiJobException) { throw; }
            catch (Exception) { }
            JObject o = Parse(Http("/ai/sub/quit", new Dictionary<string, string>{ {"uid", uid.ToString()},{"sig", Sig(uid, "")} }, true, 30000, null));
            CheckOk(o);
            return o;
        }

        // ===== 积分同步（对账）=====
        public static JObject Ledger(long uid, int limit)
        {
            JObject o = Parse(Http("/ai/credit/ledger", new Dictionary<string, string>
            {
                {"uid", uid.ToString()},
                {"sig", Sig(uid, "")},
                {"limit", limit.ToString()}
            }, false, 30000, null));
            CheckOk(o);
            return o;
        }

        /// <summary>
        /// Codes match exactly and case-sensitively, so lowercase "cancelled" is not mapped. LOW
        /// and OVERBUDGET share one text, and an empty err maps to the completion text.
        /// </summary>
        public static string HumanErr(string err)
        {
            if (string.IsNullOrEmpty(err)) return "完成";
            switch (err)
            {
                case "CONFLICT": return "AI任务冲突，请重试";
                case "USED": return "结果已领取";
                case "LOW": return "AI任务数量已达上午";
                case "QUEUE_BUSY": return "AI 排队中或限流中，请稍后再试";
                case "CANCELLED": return "任务已取消";
                case "NOPOINT": return "出作业点不是此客户端，取不到结果";
                case "MACHINE_CHANGED": return "请重新登录后再试";
                case "EXPIRED": return "等待队列超时已撤销，请重试";
                case "NOTFOUND": return "任务不存在";
                case "DENIED": return "子账号无权限";
                case "BADFUNC": return "AI任务内容有误";
                case "OVERBUDGET": return "AI任务数量已达上午";
                case "NOFILE": return "找不到图片了k，请重新获取图片再创建任务";
                case "BADPATH": return "图片路径不合法k，请重新获取图片再创建任务";
            }
            // Unmapped errors that mention HTTP or 连接 become a generic network text; all others
            // are returned unchanged.
            if (err.IndexOf("HTTP") >= 0 || err.IndexOf("连接") >= 0) return "网络或接口异常k";
            return err;
        }

        /// <summary>
        /// Err holds the same string as Message; HistoryFail reads Err, and callers can pass it to
        /// HumanErr.
        /// </summary>
        public class WELNEREXAiJobException : Exception
        {
            public string Err;
            public WELNEREXAiJobException(string err) : base(err) { Err = err; }
        }
    }
}
