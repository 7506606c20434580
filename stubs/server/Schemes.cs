// stand-in for the product's own server: scheme records (load, list, save, import table, blob load, blob save, delete).
// Paths and JSON keys are the client's own Strings tokens (see STRINGS.md §4); records are kept per uid with id and version.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public sealed class SchemeRecord
    {
        public long Id, Uid;
        public int Version;
        public string Cplb = "", Cpmc = "", Bx = "", Text = "";
    }

    public static class Schemes
    {
        const string File = "schemes";
        // envelope: success flag, message, data
        const string Ok = "bj", Msg = "qL", Data = "Ff";
        // record fields
        const string Id = "aEV", Cat = "qi", Prod = "qj", Var = "aao", Text = "zk", Ver = "sM", Uid = "uid", List = "aER";
        const string Same = "sm", Added = "aeb", Updated = "aeC", FullReplace = "aea", Table = "aEY", Format = "bt", DryRun = "zt";

        public static List<SchemeRecord> All() => Store.Read<List<SchemeRecord>>(File) ?? new List<SchemeRecord>();

        static object Fail(string msg) => new JObject { [Ok] = false, [Msg] = msg };
        static object Done(JToken data) => new JObject { [Ok] = true, [Msg] = "", [Data] = data };

        static JObject ToJson(SchemeRecord r, bool withText = true)
        {
            var o = new JObject { [Id] = r.Id, [Ver] = r.Version, [Cat] = r.Cplb, [Prod] = r.Cpmc, [Var] = r.Bx };
            if (withText) o[Text] = r.Text;
            return o;
        }

        static bool SameKey(SchemeRecord r, string cat, string prod, string bx) =>
            string.Equals(r.Cplb, cat ?? "", StringComparison.OrdinalIgnoreCase) && string.Equals(r.Cpmc, prod ?? "", StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.Bx, bx ?? "", StringComparison.OrdinalIgnoreCase);

        /// <summary>The record a request names: its id when given, else its category/product/variant, within the uid.</summary>
        static SchemeRecord Match(List<SchemeRecord> mine, long id, string cat, string prod, string bx) =>
            id > 0 ? mine.FirstOrDefault(r => r.Id == id) : mine.FirstOrDefault(r => SameKey(r, cat, prod, bx));

        /// <summary>The uid the request names (body or query), else the client's X-Uid header.</summary>
        static long UidOf(Req r, string queryKey)
        {
            if (long.TryParse(r.Json != null ? (string)r.Json[Uid] : queryKey != null ? r.Query[queryKey] : null, out var u) && u > 0) return u;
            return long.TryParse(r.Headers?["X-Uid"], out u) ? u : 0;
        }

        /// <summary>Saves text into the matched record or a new one; the version rises only when the text changes. Returns 0 added, 1 updated, 2 unchanged.</summary>
        static int Upsert(List<SchemeRecord> all, long uid, long id, string cat, string prod, string bx, string text, out SchemeRecord rec)
        {
            rec = Match(all.Where(x => x.Uid == uid).ToList(), id, cat, prod, bx);
            if (rec == null)
            {
                rec = new SchemeRecord { Id = all.Count == 0 ? 1 : all.Max(x => x.Id) + 1, Uid = uid, Version = 1, Cplb = cat ?? "", Cpmc = prod ?? "", Bx = bx ?? "" };
                rec.Text = Stamp(text, rec.Id, uid);
                all.Add(rec);
                return 0;
            }
            rec.Cplb = cat ?? rec.Cplb; rec.Cpmc = prod ?? rec.Cpmc; rec.Bx = bx ?? rec.Bx;
            text = Stamp(text, rec.Id, uid);
            if (rec.Text == text) return 2;
            rec.Text = text; rec.Version++;
            return 1;
        }

        /// <summary>Writes the record's id (and a missing uid) into the scheme text, as the client reads them back; other text stays as sent.</summary>
        static string Stamp(string text, long id, long uid)
        {
            try
            {
                var o = JObject.Parse(text ?? "");
                bool changed = false;
                if (o["scheme_id"] != null && (long)o["scheme_id"] != id) { o["scheme_id"] = id; changed = true; }
                if (o["uid"] != null && (long)o["uid"] <= 0) { o["uid"] = uid; changed = true; }
                return changed ? o.ToString() : text;
            }
            catch { return text ?? ""; }
        }

        [Route("GET", "/aEu")]
        public static object Load(Req r)
        {
            long uid = UidOf(r, "zH"); long.TryParse(r.Query["aEr"], out var id);
            if (uid <= 0) return Fail("bad_uid");
            var rec = Match(All().Where(x => x.Uid == uid).ToList(), id, r.Query["aES"], r.Query["aEs"], r.Query["aET"]);
            return rec == null ? Fail("not_found") : Done(ToJson(rec));
        }

        [Route("GET", "/aEW")]
        public static object ListAll(Req r)
        {
            long uid = UidOf(r, "zH");
            string cat = r.Query["aES"], prod = r.Query["aEs"], bx = r.Query["aET"], kw = r.Query["aEv"];
            if (uid <= 0) return Fail("bad_uid");
            var hits = All().Where(x => x.Uid == uid
                && (string.IsNullOrEmpty(cat) || string.Equals(x.Cplb, cat, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(prod) || string.Equals(x.Cpmc, prod, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(bx) || string.Equals(x.Bx, bx, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(kw) || (x.Cplb + x.Cpmc + x.Bx).IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0));
            return Done(new JObject { [List] = new JArray(hits.Select(x => ToJson(x, false))) });
        }

        [Route("POST", "/aEX")]
        public static object Save(Req r)
        {
            var b = r.Json; long uid = UidOf(r, null);
            if (b == null || uid <= 0 || Accounts.Get(uid) == null) return Fail("bad_uid");
            lock (Store.Sync)
            {
                var all = All();
                int kind = Upsert(all, uid, (long?)b[Id] ?? 0, (string)b[Cat], (string)b[Prod], (string)b[Var], (string)b[Text], out var rec);
                Store.Write(File, all);
                return Done(new JObject { [Id] = rec.Id, [Ver] = rec.Version, [Same] = kind == 2 });
            }
        }

        /// <summary>Rebuilds the scheme's template list from a "file,tath,wbth" table (comma or tab); a dry run only answers.</summary>
        [Route("POST", "/aEy")]
        public static object ImportTable(Req r)
        {
            var b = r.Json; long uid = UidOf(r, null);
            if (b == null) return Fail("bad_request");
            JObject scheme;
            try { scheme = JObject.Parse(string.IsNullOrWhiteSpace((string)b[Text]) ? "{}" : (string)b[Text]); } catch { return Fail("bad_scheme"); }
            char sep = string.Equals((string)b[Format], "tsv", StringComparison.OrdinalIgnoreCase) ? '\t' : ',';
            var rows = new JArray(); int order = 0;
            foreach (var line in ((string)b[Table] ?? "").Replace("\r", "").Split('\n'))
            {
                var c = line.Split(sep).Select(s => s.Trim()).ToArray();
                if (c[0].Length == 0) continue;
                order++;
                rows.Add(new JObject { ["order"] = order, ["mbwjmc"] = c[0], ["tathnrs"] = c.Length > 1 ? c[1] : "", ["wbthnrs"] = c.Length > 2 ? c[2] : "", ["enabled"] = true });
            }
            if (rows.Count == 0) return Fail("empty_table");
            scheme["templates"] = rows;
            string text = scheme.ToString();
            var res = new JObject { [Id] = (long?)b[Id] ?? 0, [Cat] = (string)b[Cat], [Prod] = (string)b[Prod], [Var] = (string)b[Var], [Text] = text };
            if ((bool?)b[DryRun] == true) return Done(res);
            if (uid <= 0 || Accounts.Get(uid) == null) return Fail("bad_uid");
            lock (Store.Sync)
            {
                var all = All();
                Upsert(all, uid, (long?)b[Id] ?? 0, (string)b[Cat], (string)b[Prod], (string)b[Var], text, out var rec);
                Store.Write(File, all);
                res[Id] = rec.Id; res[Ver] = rec.Version;
                return Done(res);
            }
        }

        [Route("GET", "/aEz")]
        public static object BlobLoad(Req r)
        {
            long uid = UidOf(r, "zH");
            if (uid <= 0) return Fail("bad_uid");
            var mine = All().Where(x => x.Uid == uid).ToList();
            return Done(new JObject { [Ver] = mine.Count == 0 ? 0 : mine.Max(x => x.Version), [List] = new JArray(mine.Select(x => ToJson(x))) });
        }

        /// <summary>Saves the user's list; with the full-replace flag the user's records missing from it are deleted.</summary>
        [Route("POST", "/aeB")]
        public static object BlobSave(Req r)
        {
            var b = r.Json; long uid = UidOf(r, null);
            if (b == null || uid <= 0 || Accounts.Get(uid) == null) return Fail("bad_uid");
            int added = 0, updated = 0, same = 0;
            lock (Store.Sync)
            {
                var all = All(); var kept = new HashSet<long>();
                foreach (var o in (b[List] as JArray ?? new JArray()).OfType<JObject>())
                {
                    int kind = Upsert(all, uid, (long?)o[Id] ?? 0, (string)o[Cat], (string)o[Prod], (string)o[Var], (string)o[Text], out var rec);
                    kept.Add(rec.Id);
                    if (kind == 0) added++; else if (kind == 1) updated++; else same++;
                }
                if ((bool?)b[FullReplace] == true) all.RemoveAll(x => x.Uid == uid && !kept.Contains(x.Id));
                Store.Write(File, all);
            }
            return Done(new JObject { [Added] = added, [Updated] = updated, [Same] = same });
        }

        [Route("POST", "/aeE")]
        public static object Delete(Req r)
        {
            var b = r.Json; long uid = UidOf(r, null);
            if (b == null || uid <= 0) return Fail("bad_uid");
            lock (Store.Sync)
            {
                var all = All();
                var rec = Match(all.Where(x => x.Uid == uid).ToList(), (long?)b[Id] ?? 0, (string)b[Cat], (string)b[Prod], (string)b[Var]);
                if (rec == null) return Fail("not_found");
                all.Remove(rec);
                Store.Write(File, all);
                return Done(new JObject());
            }
        }
    }
}
