// stand-in for the product's own server: settings part, the per-user copy of the client's config (WELNEREXAppCfg.Push/Pull).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public sealed class SettingsCopy
    {
        public long Uid;
        public int Version;
        public DateTime Updated;
        public List<KeyValuePair<string, string>> Items = new List<KeyValuePair<string, string>>();
    }

    public static class Settings
    {
        const string File = "settings";
        const string RootKey = "RootPath";

        public static List<SettingsCopy> All() => Store.Read<List<SettingsCopy>>(File) ?? new List<SettingsCopy>();

        /// <summary>The uid the request names (body or query), else the client's X-Uid header.</summary>
        static long UidOf(Req r)
        {
            string named = r.Json != null ? (string)r.Json["uid"] : r.Query?["uid"];
            if (long.TryParse(named, out var u) && u > 0) return u;
            return long.TryParse(r.Headers?["X-Uid"], out u) ? u : 0;
        }

        static object Fail(string msg, int code) => new { ok = false, code, error = msg };

        static string RootOf(IEnumerable<KeyValuePair<string, string>> items) =>
            items?.Where(kv => kv.Key == RootKey).Select(kv => kv.Value).LastOrDefault() ?? "";

        /// <summary>The user's stored copy, items in their order ("items" empty when none is stored).</summary>
        [Route("GET", "/api/client/v1/settings")]
        public static object Get(Req r)
        {
            long uid = UidOf(r);
            if (uid <= 0 || Accounts.Get(uid) == null) return Fail("unknown user", 401);
            var c = All().FirstOrDefault(x => x.Uid == uid);
            var items = new JArray((c?.Items ?? new List<KeyValuePair<string, string>>()).Select(kv => new JObject { ["k"] = kv.Key, ["v"] = kv.Value }));
            return new JObject { ["ok"] = true, ["code"] = 200, ["data"] = new JObject { ["version"] = c?.Version ?? 0, ["items"] = items } };
        }

        /// <summary>Replaces the user's copy; the version rises only when the items change. Answers the previous root.</summary>
        [Route("POST", "/api/client/v1/settings")]
        public static object Put(Req r)
        {
            long uid = UidOf(r);
            if (uid <= 0 || Accounts.Get(uid) == null) return Fail("unknown user", 401);
            if (!(r.Json?["items"] is JArray arr)) return Fail("items missing", 400);
            var items = arr.OfType<JObject>().Where(o => !string.IsNullOrEmpty((string)o["k"]))
                           .Select(o => new KeyValuePair<string, string>((string)o["k"], (string)o["v"] ?? "")).ToList();
            lock (Store.Sync)
            {
                var all = All();
                var c = all.FirstOrDefault(x => x.Uid == uid);
                if (c == null) all.Add(c = new SettingsCopy { Uid = uid });
                string prev = RootOf(c.Items);
                if (!c.Items.SequenceEqual(items)) { c.Version++; c.Updated = DateTime.Now; c.Items = items; }
                Store.Write(File, all);
                return new JObject { ["ok"] = true, ["code"] = 200, ["data"] = new JObject { ["version"] = c.Version, ["prev_root"] = prev, ["count"] = items.Count } };
            }
        }
    }
}
