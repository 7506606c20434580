// stand-in for the product's own server: cloud render service (WELNEREXRenderClient / WELNEREXRenderHook).
// POST /api/render/jobs, POST /api/render/jobs/batch {items}, GET /api/render/jobs/{id}/poll?uid=, POST /api/render/jobs/report.
// Envelope { status, message, data }. A job turns the request's templates, layers, images and save names into ExportConfig
// instructions; it is queued, running after the first poll and ready (or error) after the second. Jobs are kept per uid,
// an open job with the same idem_key answers as duplicate, and reports are stored with the job. Paid accounts only.
// The in-flight state names and the echo keys are the client's own Strings values/tokens (STRINGS.md §4).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public sealed class RenderJob
    {
        public long Id, Uid;
        public string IdemKey = "", State = "", PlanHash = "", ErrCode = "", ErrMsg = "", Archive = "";
        public int Polls, Dispatched;
        public DateTime Created, ReadyAt;
        public JObject Echo;
        public JArray Instructions;
        public List<JObject> Reports = new List<JObject>();
    }

    public static class Render
    {
        const string File = "render_jobs";
        // Strings.aar()/aaS() (in flight), the client's plain "ready" and the failure states of PollUntilReady
        const string Queued = "aar", Running = "aas", Ready = "ready", Error = "error", Expired = "expired";
        // Strings.aBr() (echo roots), aBS() (output root), aBs() (template root); "design4" is WELNEREXRenderCtx.IsFour's layout
        const string EchoRoots = "aBr", OutRoot = "aBS", TplRoot = "aBs", Four = "design4";
        static readonly TimeSpan ExpireAfter = TimeSpan.FromMinutes(30);

        public static List<RenderJob> All() => Store.Read<List<RenderJob>>(File) ?? new List<RenderJob>();

        static object Env(bool ok, string msg, JToken data = null) => new JObject { ["status"] = ok, ["message"] = msg ?? "", ["data"] = data };

        static long UidOf(Req r, JObject body)
        {
            string s = body != null ? (string)body["uid"] : r.Query["uid"];
            if (!long.TryParse(s, out var u) || u <= 0) long.TryParse(r.Headers?["X-Uid"], out u);
            return u > 0 && Accounts.Get(u) != null ? u : 0;
        }

        static string S(JToken o, string key) => ((string)o?[key] ?? "").Trim();

        /// <summary>Joins path parts with the separator the root itself uses; empty parts are skipped.</summary>
        static string Join(string root, params string[] parts)
        {
            string sep = root.Contains("/") ? "/" : "\\";
            return string.Join(sep, new[] { root.TrimEnd('/', '\\') }.Concat(parts.Where(p => p.Length > 0).Select(p => p.Trim('/', '\\'))));
        }

        static bool Rooted(string p) => p.StartsWith("/") || p.StartsWith("\\") || (p.Length > 1 && p[1] == ':');

        static string Stem(string name)
        {
            string f = name.Substring(Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\')) + 1);
            int dot = f.LastIndexOf('.');
            return dot > 0 ? f.Substring(0, dot) : f;
        }

        /// <summary>The request's templates as ExportConfig instructions; error names what the request lacks.</summary>
        internal static JArray Plan(JObject req, out string code, out string error)
        {
            code = error = "";
            string scg = S(req, "scg"), mbg = S(req, "mbg"), ytg = S(req, "ytg");
            var org = req["org"] as JObject;
            bool four = string.Equals(S(req, "layout"), Four, StringComparison.OrdinalIgnoreCase);
            var text = req["text"] as JArray ?? new JArray();
            var list = new JArray();
            var tpls = (JArray)req["templates"];
            for (int i = 0; i < tpls.Count; i++)
            {
                JToken t = tpls[i];
                string name = S(t, "name"), n = "template " + (i + 1);
                var layers = (t["layers"] as JArray ?? new JArray()).Select(x => (string)x ?? "").ToList();
                var images = (t["images"] as JArray ?? new JArray()).Select(x => (string)x ?? "").ToList();
                if (name.Length == 0) { code = "no_template"; error = n + ": no name"; return null; }
                if (layers.Count == 0) { code = "no_layers"; error = n + ": no layers"; return null; }
                if (layers.Count != images.Count) { code = "layer_image_mismatch"; error = n + ": " + layers.Count + " layers, " + images.Count + " images"; return null; }
                int miss = images.FindIndex(x => x.Trim().Length == 0);
                if (miss >= 0) { code = "missing_image"; error = n + ": no image for layer " + layers[miss]; return null; }
                string dir = S(t, "save_dir"), saveName = S(t, "save_name");
                if (dir.Length == 0 && !four && scg.Length > 0 && S(org, "date").Length > 0)
                    dir = Join(scg, S(org, "date"), S(org, "cplb"), S(org, "cpmc"), S(org, "series"), S(org, "tah"));
                if (dir.Length == 0) { code = "no_output_dir"; error = n + ": no save_dir and no output root with date"; return null; }
                list.Add(new JObject
                {
                    ["ExportGroup"] = true,
                    ["TemplateDirectory"] = mbg,
                    ["ID"] = i + 1,
                    ["SaveName"] = saveName.Length > 0 ? saveName : Stem(name) + "-" + (i + 1),
                    ["PictureDirectory"] = ytg.Length > 0 ? ytg : null,
                    ["SaveFormat"] = (int?)req["save_format"] ?? 0,
                    ["SaveDirectory"] = dir,
                    ["Template"] = Rooted(name) || mbg.Length == 0 ? name : Join(mbg, name),
                    ["TxtRepLay"] = new JArray(text.Select(x => new JObject { ["LayName"] = S(x, "LayName"), ["ReplaceText"] = (string)x["ReplaceText"] ?? "" })),
                    ["PicturetRepLay"] = new JArray(layers.Select((l, k) => new JObject
                    { ["LayName"] = l, ["ReplacePicture"] = images[k], ["Scale"] = 1, ["Aignment"] = 5, ["Border"] = 0, ["Angle"] = 0 }))
                });
            }
            return list;
        }

        static string Hash(string s)
        {
            using (var sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s)).Take(8).Select(b => b.ToString("x2")));
        }

        /// <summary>Takes one request into jobs (under Store.Sync); an open job with its idem_key comes back as duplicate.</summary>
        static RenderJob Submit(List<RenderJob> jobs, long uid, JObject req, out bool dup, out string error)
        {
            dup = false; error = "";
            if (uid <= 0) { error = "bad_uid"; return null; }
            if (!Accounts.IsPaid(uid)) { error = "unpaid"; return null; }
            if (!(req["templates"] is JArray t) || t.Count == 0) { error = "no_templates"; return null; }
            string idem = S(req, "idem_key");
            foreach (var j in jobs) Advance(j, false);
            var open = idem.Length == 0 ? null : jobs.LastOrDefault(j => j.Uid == uid && j.IdemKey == idem && j.Archive != "synced" && j.State != Error && j.State != Expired);
            if (open != null) { dup = true; return open; }
            var instr = Plan(req, out var code, out var msg);
            var job = new RenderJob
            {
                Id = jobs.Count == 0 ? 1 : jobs.Max(j => j.Id) + 1, Uid = uid, IdemKey = idem, State = Queued, Created = DateTime.Now,
                Instructions = instr, ErrCode = code, ErrMsg = msg, PlanHash = Hash(instr != null ? instr.ToString() : req.ToString()),
                Echo = new JObject { [EchoRoots] = new JObject { [OutRoot] = S(req, "scg"), [TplRoot] = S(req, "mbg") }, ["idem_key"] = idem, ["templates"] = t.Count }
            };
            jobs.Add(job);
            return job;
        }

        /// <summary>A poll moves queued → running → ready (error when the plan failed); a ready job not archived in time expires.</summary>
        static void Advance(RenderJob j, bool poll)
        {
            if (poll && j.State == Queued) j.State = Running;
            else if (poll && j.State == Running) { j.State = j.Instructions != null ? Ready : Error; j.ReadyAt = DateTime.Now; }
            if (j.State == Ready && j.Archive != "synced" && DateTime.Now - j.ReadyAt > ExpireAfter) j.State = Expired;
            if (poll) j.Polls++;
        }

        static JObject Answer(RenderJob j, bool dup) =>
            new JObject { ["job_id"] = j.Id, ["plan_hash"] = j.PlanHash, ["duplicated"] = dup, ["state"] = j.State };

        [Route("POST", "/api/render/jobs")]
        public static object SubmitOne(Req r)
        {
            if (r.Json == null) return Env(false, "bad_json");
            lock (Store.Sync)
            {
                var jobs = All();
                var job = Submit(jobs, UidOf(r, r.Json), r.Json, out bool dup, out string error);
                if (job == null) return Env(false, error);
                Store.Write(File, jobs);
                return Env(true, "", Answer(job, dup));
            }
        }

        [Route("POST", "/api/render/jobs/batch")]
        public static object SubmitBatch(Req r)
        {
            if (!(r.Json?["items"] is JArray items) || items.Count == 0) return Env(false, "no_items");
            var results = new JArray();
            lock (Store.Sync)
            {
                var jobs = All();
                for (int i = 0; i < items.Count; i++)
                {
                    var req = items[i] as JObject ?? new JObject();
                    var job = Submit(jobs, UidOf(r, req), req, out bool dup, out string error);
                    var a = job == null ? new JObject { ["ok"] = false, ["error"] = error } : Answer(job, dup);
                    a["index"] = i;
                    if (job != null) a["ok"] = true;
                    results.Add(a);
                }
                Store.Write(File, jobs);
            }
            return Env(true, "", new JObject { ["items"] = results });
        }

        [Route("GET", "/api/render/jobs/*")]
        public static object Poll(Req r)
        {
            string[] seg = r.Path.Substring("/api/render/jobs/".Length).Split('/');
            long uid = UidOf(r, null);
            if (!long.TryParse(seg[0], out long id) || seg.Length > 2 || (seg.Length == 2 && seg[1] != "poll")) return Env(false, "no_route");
            if (uid <= 0) return Env(false, "bad_uid");
            lock (Store.Sync)
            {
                var jobs = All();
                var j = jobs.FirstOrDefault(x => x.Id == id && x.Uid == uid);
                if (j == null) return Env(false, "no_job");
                Advance(j, true);
                Store.Write(File, jobs);
                var d = new JObject
                {
                    ["job_id"] = j.Id, ["state"] = j.State, ["err_code"] = j.State == Error ? j.ErrCode : "", ["err_msg"] = j.State == Error ? j.ErrMsg : "",
                    ["warnings"] = new JArray(), ["echo"] = j.Echo
                };
                if (j.State == Ready) d["instructions"] = j.Instructions;
                return Env(true, "", d);
            }
        }

        /// <summary>Archive receipt (archive_status, dispatched) and/or per-output items {seq,target_name,status,err_code,err_msg,cost_ms}.</summary>
        [Route("POST", "/api/render/jobs/report")]
        public static object Report(Req r)
        {
            if (r.Json == null) return Env(false, "bad_json");
            long uid = UidOf(r, r.Json), id = (long?)r.Json["job_id"] ?? 0;
            var items = r.Json["items"] as JArray ?? new JArray();
            lock (Store.Sync)
            {
                var jobs = All();
                var j = jobs.FirstOrDefault(x => x.Id == id && x.Uid == uid);
                if (uid <= 0 || j == null) return Env(false, "no_job");
                if (j.State != Ready) return Env(false, "not_ready " + j.State);
                int count = j.Instructions.Count;
                if (items.Any(x => ((int?)x["seq"] ?? 0) < 1 || ((int?)x["seq"] ?? 0) > count)) return Env(false, "bad_seq");
                string archive = S(r.Json, "archive_status");
                if (archive.Length > 0) { j.Archive = archive; j.Dispatched = (int?)r.Json["dispatched"] ?? 0; }
                foreach (JObject it in items)
                {
                    j.Reports.RemoveAll(x => (int)x["seq"] == (int)it["seq"]);
                    j.Reports.Add(it);
                }
                j.Reports.Sort((a, b) => ((int)a["seq"]).CompareTo((int)b["seq"]));
                Store.Write(File, jobs);
                return Env(true, "", new JObject
                {
                    ["job_id"] = j.Id, ["archive_status"] = j.Archive, ["dispatched"] = j.Dispatched, ["reported"] = j.Reports.Count,
                    ["ok"] = j.Reports.Count(x => (int?)x["status"] == 1), ["failed"] = j.Reports.Count(x => (int?)x["status"] != 1)
                });
            }
        }
    }
}
