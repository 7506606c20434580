// stand-in for the product's own AI job server: device ticket, job dispatcher (/ai/job/submit?f=...), image upload
// and image store, sub-accounts, credit ledger and project list. Its worker stands in for the models: it computes
// a title line and a background image from the uploaded picture and the prompt. Points stay unpaid unless a test
// calls Accounts.SetPaid.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public sealed class AiJob
    {
        public long Id, Uid;
        public string Func, Idem, Brief, Img, Error = "", Result;
        public int State;          // 0 queued, 1 running, 2 done, 5 failed, 6 cancelled
        public bool Fetched, Reported;
        public double Points;
        public DateTime Created;
    }

    public sealed class AiSub { public long Uid, Owner; public string Name; public int Status = 1; }

    public static class Ai
    {
        // Func and project codes as the client sends them (AiJobClient.T_TITLE; AiBgForm's Strings bb()/W()).
        public const string FuncTitle = "ai_title_batch", FuncBg = "bb", ProjBg = "W";
        public const int SubMax = 5;
        static readonly byte[] Secret = Guid.NewGuid().ToByteArray();
        static string ImgDir => Path.Combine(Store.Dir, "ai_img");
        static string Base => Server.BaseUrl;

        static object Ok(object extra = null)
        {
            var o = extra == null ? new JObject() : JObject.FromObject(extra);
            o["ok"] = 1; return o;
        }
        static object Fail(string code) => new JObject { ["ok"] = 0, ["msg"] = code };

        // ---------- ticket ----------
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static string Mac(string s) { using (var h = new HMACSHA256(Secret)) return B64(h.ComputeHash(Encoding.UTF8.GetBytes(s))); }

        [Route("POST", "/ai/job/ticket")]
        public static object Ticket(Req r)
        {
            long.TryParse(r.Headers["X-Uid"], out long uid);
            if (uid <= 0 || Accounts.Get(uid) == null) return Fail("DENIED");
            long exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600;
            string body = B64(Encoding.UTF8.GetBytes(new JObject { ["uid"] = uid, ["exp"] = exp }.ToString(Formatting.None)));
            return new { data = new { ticket = body + "." + Mac(body), exp } };
        }

        /// <summary>True when sig is a live ticket issued to uid.</summary>
        internal static bool SigOk(long uid, string sig)
        {
            if (uid <= 0 || string.IsNullOrEmpty(sig)) return false;
            int dot = sig.IndexOf('.');
            if (dot < 0 || Mac(sig.Substring(0, dot)) != sig.Substring(dot + 1)) return false;
            string s = sig.Substring(0, dot).Replace('-', '+').Replace('_', '/');
            var o = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='))));
            return (long)o["uid"] == uid && (long)o["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        // ---------- dispatcher ----------
        [Route("GET", "/ai/job/submit")]
        [Route("POST", "/ai/job/submit")]
        public static object Dispatch(Req r)
        {
            var p = r.Method == "POST" ? HttpUtility.ParseQueryString(r.Body ?? "", Encoding.UTF8) : r.Query;
            string f = r.Query["f"] ?? "";
            long.TryParse(p["uid"], out long uid);
            if (!SigOk(uid, p["sig"])) return Fail("MACHINE_CHANGED");
            long.TryParse(p["job_id"], out long jid);
            switch (f)
            {
                case "/ai/job/submit": return Submit(uid, p);
                case "/ai/job/run": return WithJob(uid, jid, j => { Start(j.Id); return Ok(new { run_token = "r" + j.Id }); });
                case "/ai/job/status": return WithJob(uid, jid, j => Ok(new { state = j.State, error_msg = j.Error }));
                case "/ai/job/fetch": return Fetch(uid, jid);
                case "/ai/job/report": return Update(uid, jid, j => { j.Reported = true; return Ok(); });
                case "/ai/job/cancel": return Update(uid, jid, j => Cancel(j));
                case "/ai/upload/drop": return Drop(uid, p["file"]);
                case "/ai/sub/list": return SubList(uid);
                case "/ai/sub/add": return SubAdd(uid, p["sub_name"]);
                case "/ai/sub/del": return SubDel(uid, p["sub_uid"]);
                case "/ai/sub/quit": return SubQuit(uid);
                case "/ai/credit/ledger": return Ledger(uid, p["limit"]);
                case "/ai/project/list": return Projects();
            }
            return Fail("BADFUNC");
        }

        // ---------- jobs ----------
        static List<AiJob> Jobs() => Store.Read<List<AiJob>>("ai_jobs") ?? new List<AiJob>();

        static double Price(string func) => func == FuncBg ? 2 : 1;

        static object Submit(long uid, NameValueCollection p)
        {
            string func = p["func"] ?? "", idem = p["idem"] ?? "", img = p["img"] ?? "";
            if (func != FuncTitle && func != FuncBg) return Fail("BADFUNC");
            if (LocalFile(img) == null) return Fail("NOFILE");
            AiJob job;
            lock (Store.Sync)
            {
                var jobs = Jobs();
                job = jobs.FirstOrDefault(j => j.Uid == uid && j.Idem == idem && idem.Length > 0);
                if (job != null) return Ok(new { job_id = job.Id });
                // Points: the payer is the account itself or a sub-account's owner; unpaid accounts hold none.
                var subs = Store.Read<List<AiSub>>("ai_subs") ?? new List<AiSub>();
                long payer = subs.FirstOrDefault(s => s.Uid == uid)?.Owner ?? uid;
                var all = Accounts.All();
                var acc = all.FirstOrDefault(a => a.Uid == payer);
                double price = Price(func);
                if (acc == null || !Accounts.IsPaid(payer) || acc.Points < price) return Fail("LOW");
                acc.Points -= (int)price;
                Store.Write("accounts", all);
                job = new AiJob { Id = jobs.Count == 0 ? 1001 : jobs.Max(j => j.Id) + 1, Uid = uid, Func = func, Idem = idem, Brief = p["brief"] ?? "", Img = img, Points = price, Created = DateTime.Now };
                jobs.Add(job);
                Store.Write("ai_jobs", jobs);
            }
            // hold=1 keeps the job queued until its run call, or for at most 2 s when none arrives.
            if (p["hold"] == "1") { long id = job.Id; ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(2000); Start(id); }); }
            else Start(job.Id);
            return Ok(new { job_id = job.Id });
        }

        static object WithJob(long uid, long jid, Func<AiJob, object> f)
        {
            var j = Jobs().FirstOrDefault(x => x.Id == jid && x.Uid == uid);
            return j == null ? Fail("NOTFOUND") : f(j);
        }

        static object Update(long uid, long jid, Func<AiJob, object> f)
        {
            lock (Store.Sync)
            {
                var jobs = Jobs();
                var j = jobs.FirstOrDefault(x => x.Id == jid && x.Uid == uid);
                if (j == null) return Fail("NOTFOUND");
                var res = f(j);
                Store.Write("ai_jobs", jobs);
                return res;
            }
        }

        static object Fetch(long uid, long jid) => Update(uid, jid, j =>
        {
            if (j.State == 6) return new JObject { ["ok"] = 0, ["code"] = "cancelled" };
            if (j.State != 2) return Fail("NOTFOUND");
            if (j.Fetched) return new JObject { ["ok"] = 0, ["code"] = "USED", ["msg"] = "USED" };
            j.Fetched = true;
            return Ok(new { result = j.Result });
        });

        static object Cancel(AiJob j)
        {
            if (j.State == 2) return Ok(new { kind = "done" });
            if (j.State == 0 || j.State == 1) { j.State = 6; Refund(j); }
            return Ok(new { kind = "cancelled" });
        }

        static void Refund(AiJob j)
        {
            var subs = Store.Read<List<AiSub>>("ai_subs") ?? new List<AiSub>();
            long payer = subs.FirstOrDefault(s => s.Uid == j.Uid)?.Owner ?? j.Uid;
            var all = Accounts.All();
            var a = all.FirstOrDefault(x => x.Uid == payer);
            if (a != null) { a.Points += (int)j.Points; Store.Write("accounts", all); }
        }

        static readonly HashSet<long> Running = new HashSet<long>();

        static void Start(long id)
        {
            lock (Running) { if (!Running.Add(id)) return; }
            ThreadPool.QueueUserWorkItem(_ => Work(id));
        }

        static void Work(long id)
        {
            Thread.Sleep(200);
            AiJob j = null;
            lock (Store.Sync)
            {
                var jobs = Jobs(); j = jobs.FirstOrDefault(x => x.Id == id);
                if (j == null || j.State != 0) return;
                j.State = 1; Store.Write("ai_jobs", jobs);
            }
            string content = null, err = "";
            try { content = j.Func == FuncTitle ? TitleOf(LocalFile(j.Img), j.Brief) : BackgroundOf(LocalFile(j.Img), j.Id); }
            catch (Exception e) { err = e.Message; }
            lock (Store.Sync)
            {
                var jobs = Jobs(); var k = jobs.First(x => x.Id == id);
                if (k.State != 1) return;   // cancelled meanwhile
                if (content != null)
                {
                    k.State = 2;
                    k.Result = new JObject { ["choices"] = new JArray(new JObject { ["message"] = new JObject { ["role"] = "assistant", ["content"] = content } }) }.ToString(Formatting.None);
                }
                else { k.State = 5; k.Error = err; Refund(k); }
                Store.Write("ai_jobs", jobs);
            }
        }

        // ---------- the model stand-ins ----------
        /// <summary>One title line: size, orientation, main colours (hex) and the prompt's words.</summary>
        internal static string TitleOf(string file, string brief)
        {
            using (var bmp = new Bitmap(file))
            {
                int w = bmp.Width, h = bmp.Height;
                string orient = w > h ? "landscape" : (w < h ? "portrait" : "square");
                var bins = new Dictionary<int, int>();
                int step = Math.Max(1, Math.Max(w, h) / 64);
                for (int y = 0; y < h; y += step)
                    for (int x = 0; x < w; x += step)
                    {
                        Color c = bmp.GetPixel(x, y);
                        int key = (c.R >> 6) << 4 | (c.G >> 6) << 2 | (c.B >> 6);
                        bins[key] = bins.TryGetValue(key, out int n) ? n + 1 : 1;
                    }
                var colours = bins.OrderByDescending(kv => kv.Value).Take(3)
                    .Select(kv => string.Format("#{0:X2}{1:X2}{2:X2}", (kv.Key >> 4 & 3) * 85, (kv.Key >> 2 & 3) * 85, (kv.Key & 3) * 85));
                var words = Regex.Matches(brief ?? "", @"[\p{L}\p{N}]+").Cast<Match>().Select(m => m.Value.Length > 12 ? m.Value.Substring(0, 12) : m.Value).Distinct().Take(6);
                return string.Join(" ", new[] { w + "x" + h, orient }.Concat(colours).Concat(words));
            }
        }

        /// <summary>Replaces the pixels near the border colour with a gradient; stores a PNG and returns its URL.</summary>
        internal static string BackgroundOf(string file, long jobId)
        {
            using (var src = new Bitmap(file))
            using (var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp)) g.DrawImage(src, 0, 0, src.Width, src.Height);
                int w = bmp.Width, h = bmp.Height; long r = 0, gr = 0, b = 0, n = 0;
                for (int x = 0; x < w; x++) foreach (int y in new[] { 0, h - 1 }) { var c = bmp.GetPixel(x, y); r += c.R; gr += c.G; b += c.B; n++; }
                for (int y = 0; y < h; y++) foreach (int x in new[] { 0, w - 1 }) { var c = bmp.GetPixel(x, y); r += c.R; gr += c.G; b += c.B; n++; }
                Color border = Color.FromArgb((int)(r / n), (int)(gr / n), (int)(b / n));
                // The fill runs from the border colour's complement at the top to a light tone at the bottom.
                Color top = Color.FromArgb(255 - border.R, 255 - border.G, 255 - border.B);
                for (int y = 0; y < h; y++)
                {
                    double t = h > 1 ? (double)y / (h - 1) : 0;
                    Color fill = Color.FromArgb((int)(top.R + (235 - top.R) * t), (int)(top.G + (235 - top.G) * t), (int)(top.B + (235 - top.B) * t));
                    for (int x = 0; x < w; x++)
                    {
                        var c = bmp.GetPixel(x, y);
                        int d = Math.Abs(c.R - border.R) + Math.Abs(c.G - border.G) + Math.Abs(c.B - border.B);
                        if (d < 60) bmp.SetPixel(x, y, fill);
                    }
                }
                Directory.CreateDirectory(ImgDir);
                string name = "bg" + jobId + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png";
                bmp.Save(Path.Combine(ImgDir, name), ImageFormat.Png);
                return Base + "/ai/img/" + name;
            }
        }

        // ---------- upload and image store ----------
        static string LocalFile(string url)
        {
            string prefix = Base + "/ai/img/";
            if (url == null || !url.StartsWith(prefix, StringComparison.Ordinal)) return null;
            string name = url.Substring(prefix.Length);
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("..")) return null;
            string p = Path.Combine(ImgDir, name);
            return File.Exists(p) ? p : null;
        }

        [Route("POST", "/ai/upload/pic")]
        public static object Upload(Req r)
        {
            var parts = Multipart(r);
            long.TryParse(parts.TryGetValue("uid", out var u) ? Encoding.UTF8.GetString(u.data) : "", out long uid);
            if (!SigOk(uid, parts.TryGetValue("sig", out var s) ? Encoding.UTF8.GetString(s.data) : "")) return new { code = 0, msg = "MACHINE_CHANGED" };
            if (!parts.TryGetValue("file", out var f) || f.data.Length == 0) return new { code = 0, msg = "NOFILE" };
            string ext = (f.filename ?? "").ToLowerInvariant();
            if (ext != ".jpg" && ext != ".jpeg" && ext != ".png") return new { code = 0, msg = "BADPATH" };
            Directory.CreateDirectory(ImgDir);
            string name = "u" + uid + "_" + Guid.NewGuid().ToString("N") + ext;
            File.WriteAllBytes(Path.Combine(ImgDir, name), f.data);
            return new { code = 1, access_url = Base + "/ai/img/" + name, remote_file = name };
        }

        static object Drop(long uid, string file)
        {
            if (string.IsNullOrEmpty(file) || !file.StartsWith("u" + uid + "_", StringComparison.Ordinal)) return Fail("BADPATH");
            string p = LocalFile(Base + "/ai/img/" + file);
            if (p == null) return Fail("NOFILE");
            File.Delete(p);
            return Ok();
        }

        [Route("GET", "/ai/img/*")]
        [Route("HEAD", "/ai/img/*")]
        public static object ImageFile(Req r)
        {
            string p = LocalFile(Base + r.Path);
            if (p == null) return new Reply { Status = 404, Text = "" };
            return new Reply { ContentType = p.EndsWith(".png") ? "image/png" : "image/jpeg", Bytes = File.ReadAllBytes(p) };
        }

        /// <summary>Parts of a multipart/form-data body by field name (bytes and file name).</summary>
        static Dictionary<string, (byte[] data, string filename)> Multipart(Req r)
        {
            var res = new Dictionary<string, (byte[], string)>();
            var m = Regex.Match(r.Headers["Content-Type"] ?? "", "boundary=\"?([^\";]+)");
            if (!m.Success) return res;
            var latin = Encoding.GetEncoding(28591);
            string body = latin.GetString(r.BodyBytes), sep = "--" + m.Groups[1].Value;
            foreach (string part in body.Split(new[] { sep }, StringSplitOptions.None))
            {
                int he = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (he < 0) continue;
                string head = part.Substring(0, he);
                var nm = Regex.Match(head, "name=\"([^\"]*)\""); if (!nm.Success) continue;
                var fn = Regex.Match(head, "filename=\"([^\"]*)\"");
                string data = part.Substring(he + 4);
                if (data.EndsWith("\r\n")) data = data.Substring(0, data.Length - 2);
                res[nm.Groups[1].Value] = (latin.GetBytes(data), fn.Success ? fn.Groups[1].Value : null);
            }
            return res;
        }

        // ---------- sub-accounts ----------
        static List<AiSub> Subs() => Store.Read<List<AiSub>>("ai_subs") ?? new List<AiSub>();
        static JArray SubRows(IEnumerable<AiSub> subs) => new JArray(subs.Select(s => new JObject { ["FV"] = s.Name, ["uid"] = s.Uid, ["rB"] = s.Status }));

        static object SubList(long uid)
        {
            var subs = Subs();
            if (subs.Any(s => s.Uid == uid)) return Fail("DENIED");
            var mine = subs.Where(s => s.Owner == uid).ToList();
            return Ok(new JObject { ["SG"] = SubRows(mine), ["SI"] = mine.Count, ["SJ"] = SubMax });
        }

        static object SubAdd(long uid, string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return Fail("BADFUNC");
            lock (Store.Sync)
            {
                var subs = Subs();
                if (subs.Any(s => s.Uid == uid)) return Fail("DENIED");
                if (subs.Count(s => s.Owner == uid) >= SubMax) return Ok(new JObject { ["SL"] = false, ["rj"] = "LIMIT" });
                if (subs.Any(s => s.Owner == uid && s.Name == name)) return Ok(new JObject { ["SL"] = false, ["rj"] = "CONFLICT" });
                var sub = new AiSub { Uid = subs.Count == 0 ? 900001 : subs.Max(s => s.Uid) + 1, Owner = uid, Name = name };
                subs.Add(sub); Store.Write("ai_subs", subs);
                return Ok(new JObject { ["SL"] = true, ["uid"] = sub.Uid });
            }
        }

        static object SubDel(long uid, string subUid)
        {
            long.TryParse(subUid, out long su);
            lock (Store.Sync)
            {
                var subs = Subs();
                if (subs.RemoveAll(s => s.Owner == uid && s.Uid == su) == 0) return Fail("NOTFOUND");
                Store.Write("ai_subs", subs);
                return Ok();
            }
        }

        static object SubQuit(long uid)
        {
            lock (Store.Sync)
            {
                var subs = Subs();
                if (subs.RemoveAll(s => s.Uid == uid) == 0) return Fail("NOTFOUND");
                Store.Write("ai_subs", subs);
                return Ok();
            }
        }

        // Direct routes ApiSession.Send reaches (identity in X-Uid; the body or query names the same uid).
        static long Caller(Req r, long named) { long.TryParse(r.Headers["X-Uid"], out long u); return u > 0 && u == named && Accounts.Get(u) != null ? u : 0; }

        [Route("GET", "/ai/sub/list")]
        public static object SubListDirect(Req r) { long.TryParse(r.Query["uid"], out long n); long u = Caller(r, n); return u > 0 ? SubList(u) : Fail("MACHINE_CHANGED"); }
        [Route("POST", "/ai/sub/add")]
        public static object SubAddDirect(Req r) { long u = Caller(r, (long?)r.Json?["uid"] ?? 0); return u > 0 ? SubAdd(u, (string)r.Json["sub_name"]) : Fail("MACHINE_CHANGED"); }
        [Route("POST", "/ai/sub/del")]
        public static object SubDelDirect(Req r) { long u = Caller(r, (long?)r.Json?["uid"] ?? 0); return u > 0 ? SubDel(u, (string)r.Json["sub_uid"]) : Fail("MACHINE_CHANGED"); }
        [Route("POST", "/ai/sub/quit")]
        public static object SubQuitDirect(Req r) { long u = Caller(r, (long?)r.Json?["uid"] ?? 0); return u > 0 ? SubQuit(u) : Fail("MACHINE_CHANGED"); }

        // ---------- ledger and project list ----------
        static object Ledger(long uid, string limit)
        {
            int.TryParse(limit, out int max); if (max <= 0) max = 100;
            var mine = Subs().Where(s => s.Owner == uid).ToList();
            var uids = new HashSet<long>(mine.Select(s => s.Uid)) { uid };
            var rows = Jobs().Where(j => uids.Contains(j.Uid)).OrderByDescending(j => j.Id).Take(max)
                .Select(j => new JObject { ["RS"] = j.Id, ["uid"] = j.Uid, ["RP"] = j.Func, ["rB"] = j.State == 2 ? 1 : 0, ["St"] = j.Created.ToString("yyyy-MM-dd HH:mm:ss") });
            return Ok(new JObject { ["SX"] = uid, ["SG"] = SubRows(mine), ["Ss"] = new JArray(rows) });
        }

        static JObject Proj(long id, string code, string func, double points, int width) => new JObject
        {
            ["bn"] = id, ["bO"] = code, ["bo"] = code, ["bp"] = points, ["bq"] = new JArray(func),
            ["bR"] = new JObject { ["br"] = "w4k", ["bS"] = width, ["bs"] = 96, ["bT"] = 85, ["bU"] = 2097152, ["bu"] = 0, ["bV"] = 1 }
        };

        /// <summary>The reply AiProjects.TryRefresh reads (keys are the client's Strings tokens).</summary>
        static object Projects() => new JObject
        {
            ["bj"] = 1, ["bm"] = "1",
            ["bN"] = new JArray(Proj(1, FuncTitle, FuncTitle, Price(FuncTitle), 800), Proj(2, ProjBg, FuncBg, Price(FuncBg), 1024))
        };
    }
}
