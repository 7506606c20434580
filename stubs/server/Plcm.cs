// stand-in for the product's own server: the product list (WELNEREXPlcmStore), kept per uid.
// GET /api/pod/plcm/list?uid= answers { ok, msg, data: { items } }; POST /api/pod/plcm/save { uid, items } replaces the list.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public static class Plcm
    {
        const string File = "plcm";

        static Dictionary<string, JArray> All() => Store.Read<Dictionary<string, JArray>>(File) ?? new Dictionary<string, JArray>();

        /// <summary>The uid the request names (body or query), else the client's X-Uid header; 0 for an unknown account.</summary>
        static long UidOf(Req r)
        {
            string s = r.Json != null ? (string)r.Json["uid"] : r.Query["uid"];
            if (!long.TryParse(s, out var u) || u <= 0) long.TryParse(r.Headers?["X-Uid"], out u);
            return u > 0 && Accounts.Get(u) != null ? u : 0;
        }

        static object Fail(string msg) => new JObject { ["ok"] = false, ["msg"] = msg };

        [Route("GET", "/api/pod/plcm/list")]
        public static object List(Req r)
        {
            long uid = UidOf(r);
            if (uid <= 0) return Fail("bad_uid");
            All().TryGetValue(uid.ToString(), out var items);
            return new JObject { ["ok"] = true, ["msg"] = "", ["data"] = new JObject { ["items"] = items ?? new JArray() } };
        }

        [Route("POST", "/api/pod/plcm/save")]
        public static object Save(Req r)
        {
            long uid = UidOf(r);
            if (uid <= 0) return Fail("bad_uid");
            if (!(r.Json?["items"] is JArray items)) return Fail("no_items");
            lock (Store.Sync)
            {
                var all = All();
                all[uid.ToString()] = items;
                Store.Write(File, all);
            }
            return new JObject { ["ok"] = true, ["msg"] = "", ["data"] = new JObject { ["count"] = items.Count } };
        }
    }
}
