using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalvoNo.Assistant
{
    /// <summary>对账：每真跑一单（成败都记）追加一行 JSON 到 LogDir\reconcile_yyyyMMdd.jsonl，
    /// 写明要的输出、PS 报回的产物、结果原文，以及这些文件此刻在不在盘上。</summary>
    internal static class Reconcile
    {
        private static readonly object Gate = new object();

        public static string FileOf(DateTime day)
        {
            return Path.Combine(AppPaths.LogDir, "reconcile_" + day.ToString("yyyyMMdd") + ".jsonl");
        }

        public static void Write(RenderRequest req)
        {
            DateTime now = DateTime.Now;
            JArray wanted = new JArray();
            foreach (OutputOp o in req.Outputs) wanted.Add(o.Name);
            JArray files = new JArray();
            foreach (string f in PsRunner.LastProduced)
            {
                FileInfo fi = new FileInfo(f);
                files.Add(new JObject { ["path"] = f, ["exists"] = fi.Exists, ["bytes"] = fi.Exists ? fi.Length : 0 });
            }
            JObject line = new JObject
            {
                ["at"] = now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                ["job"] = req.Job,
                ["psd"] = req.Psd,
                ["out_dir"] = req.OutDir,
                ["fmt"] = req.Fmt,
                ["split_groups"] = req.SplitGroups,
                ["images"] = req.ImageOps.Count,
                ["texts"] = req.TextOps.Count,
                ["wanted"] = wanted,
                ["produced"] = files,
                ["result"] = PsRunner.LastResult
            };
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(AppPaths.LogDir);
                    File.AppendAllText(FileOf(now), line.ToString(Formatting.None) + "\n", new UTF8Encoding(false));
                }
                catch (Exception ex) { Log.Error("写对账记录", ex); }
            }
        }
    }
}
