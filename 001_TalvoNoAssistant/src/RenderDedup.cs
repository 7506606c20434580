using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalvoNo.Assistant
{
    /// <summary>
    /// 断点续跑：同一份输入（整理后的任务 + 模板/素材文件的大小与修改时间）出过图、产物都还在，就不再出。
    /// 记录放在 AppPaths.Root\render_dedup.json：输入指纹 → 产物路径。
    /// </summary>
    internal static class RenderDedup
    {
        private const int MaxEntries = 5000;
        private static readonly object Gate = new object();

        private sealed class Entry
        {
            [JsonProperty("job")] public string Job;
            [JsonProperty("files")] public List<string> Files = new List<string>();
            [JsonProperty("at")] public DateTime At;
        }

        private static string StoreFile { get { return Path.Combine(AppPaths.Root, "render_dedup.json"); } }

        public static bool TrySkip(RenderRequest req, out string target, out string why)
        {
            target = null;
            why = null;
            string key = Fingerprint(req);
            Entry e;
            lock (Gate)
            {
                if (!Load().TryGetValue(key, out e)) return false;
            }
            foreach (string f in e.Files)
                if (!File.Exists(f)) { why = "同样的输入出过图，但产物缺失：" + f; return false; }
            target = e.Files.Count > 0 ? e.Files[0] : null;
            why = "同样的输入已于 " + e.At.ToString("yyyy-MM-dd HH:mm:ss") + " 出过（" + (e.Job ?? "-") + "），产物 " + e.Files.Count + " 个都在";
            return target != null;
        }

        public static void Record(RenderRequest req, string job)
        {
            List<string> files = new List<string>(PsRunner.LastProduced);
            if (files.Count == 0) foreach (OutputOp o in req.Outputs) files.Add(o.Name);
            string key = Fingerprint(req);
            lock (Gate)
            {
                Dictionary<string, Entry> all = Load();
                all[key] = new Entry { Job = job, Files = files, At = DateTime.Now };
                if (all.Count > MaxEntries)
                {
                    List<KeyValuePair<string, Entry>> list = new List<KeyValuePair<string, Entry>>(all);
                    list.Sort((a, b) => a.Value.At.CompareTo(b.Value.At));
                    for (int i = 0; i < list.Count - MaxEntries; i++) all.Remove(list[i].Key);
                }
                try
                {
                    AppPaths.Ensure();
                    string tmp = StoreFile + ".tmp";
                    File.WriteAllText(tmp, JsonConvert.SerializeObject(all), new UTF8Encoding(false));
                    if (File.Exists(StoreFile)) File.Delete(StoreFile);
                    File.Move(tmp, StoreFile);
                }
                catch (Exception ex) { Log.Error("写续跑记录", ex); }
            }
        }

        private static Dictionary<string, Entry> Load()
        {
            try
            {
                if (File.Exists(StoreFile))
                    return JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(StoreFile, Encoding.UTF8))
                        ?? new Dictionary<string, Entry>();
            }
            catch (Exception ex) { Log.Error("读续跑记录（当作空）", ex); }
            return new Dictionary<string, Entry>();
        }

        /// <summary>整理后的任务（不含 job 号）+ 每个输入文件的大小/修改时间 → SHA256。</summary>
        internal static string Fingerprint(RenderRequest req)
        {
            JObject o = new JObject
            {
                ["psd"] = Stamp(req.Psd),
                ["fmt"] = req.Fmt,
                ["split"] = req.SplitGroups,
                ["out_dir"] = req.OutDir,
                ["outputs"] = JArray.FromObject(req.Outputs),
                ["texts"] = JArray.FromObject(req.TextOps)
            };
            JArray imgs = new JArray();
            foreach (ImageOp im in req.ImageOps)
            {
                JObject j = JObject.FromObject(im);
                j["src"] = Stamp(im.Src);
                imgs.Add(j);
            }
            o["images"] = imgs;
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(o.ToString(Formatting.None)))).Replace("-", "");
        }

        private static string Stamp(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                if (fi.Exists) return path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            }
            catch { }
            return path + "|missing";
        }
    }
}
