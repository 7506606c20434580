using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace 产品图片生成
{
    /// <summary>
    /// The product list (List of ProductRecord3) kept in the sealed product file of the program
    /// folder (WELNEREXPaths.PlcmFile) and on the server under the user's id. RefreshRunCache
    /// pulls the server's list into the file; Save writes the file and pushes the list.
    /// Server replies: { ok, msg, data: { items: [...] } }.
    /// </summary>
    public class WELNEREXPlcmStore
    {
        public const string ListPath = "/api/pod/plcm/list";
        public const string SavePath = "/api/pod/plcm/save";

        private readonly WELNEREXStore.Transport transport;
        private readonly string appDir;

        public WELNEREXPlcmStore(WELNEREXStore.Transport http, string appDir)
        {
            transport = http;
            this.appDir = appDir;
        }

        public string FilePath { get { return WELNEREXPaths.PlcmFile(appDir); } }

        /// <summary>The signed-in user's id: the server config's, else the session's.</summary>
        public long Uid
        {
            get
            {
                long uid = 0;
                try { uid = WELNEREXServerConfig.Load(appDir).UserId; } catch { }
                return uid > 0 ? uid : ApiSession.Uid;
            }
        }

        /// <summary>The products of the local file; none when it is missing or fails its seal.</summary>
        public List<ProductRecord3> LoadLocal()
        {
            string text = File.Exists(FilePath) ? WELNEREXSealed.UnsealFile(FilePath) : null;
            List<ProductRecord3> list = string.IsNullOrWhiteSpace(text) ? null : JsonConvert.DeserializeObject<List<ProductRecord3>>(text);
            return list ?? new List<ProductRecord3>();
        }

        public void SaveLocal(List<ProductRecord3> list)
        {
            string dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            WELNEREXSealed.SealFile(FilePath, JsonConvert.SerializeObject(list ?? new List<ProductRecord3>(), Formatting.Indented));
        }

        /// <summary>
        /// Replaces the local file with the server's list. False (file untouched) without a user
        /// id or transport, or when the server refuses; msg says why or how many came.
        /// </summary>
        public bool RefreshRunCache(out string msg)
        {
            long uid = Uid;
            if (transport == null || uid <= 0) { msg = "uid=0"; return false; }
            JObject body = Parse(transport("GET", ListPath + "?uid=" + uid, null), out msg);
            if (body == null) return false;
            JArray items = body["data"]?["items"] as JArray;
            List<ProductRecord3> list = items != null ? items.ToObject<List<ProductRecord3>>() : new List<ProductRecord3>();
            SaveLocal(list);
            msg = list.Count.ToString();
            return true;
        }

        /// <summary>Writes the list to the local file, then sends it to the server; false when the server refuses.</summary>
        public bool Save(List<ProductRecord3> list, out string msg)
        {
            SaveLocal(list);
            long uid = Uid;
            if (transport == null || uid <= 0) { msg = "uid=0"; return false; }
            JObject req = new JObject { ["uid"] = uid, ["items"] = JArray.FromObject(list ?? new List<ProductRecord3>()) };
            return Parse(transport("POST", SavePath, req.ToString(Formatting.None)), out msg) != null;
        }

        private static JObject Parse(string reply, out string msg)
        {
            msg = "";
            if (string.IsNullOrWhiteSpace(reply)) { msg = Localization.Strings.zo(); return null; }
            JObject o;
            try { o = JObject.Parse(reply); } catch (Exception ex) { msg = ex.Message; return null; }
            bool ok = (o.Value<bool?>("ok") ?? o.Value<bool?>("success")).GetValueOrDefault();
            if (!ok) { msg = o.Value<string>("msg") ?? Localization.Strings.dH(); return null; }
            return o;
        }
    }
}
