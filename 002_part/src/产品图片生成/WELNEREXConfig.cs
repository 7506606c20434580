using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace 产品图片生成
{
    /// <summary>
    /// A key=value settings file (one "key=value" line each, split at the first '=', sealed like
    /// the client's other files — the format WELNEREXAppCfg reads). A relative file name lives in
    /// the client's data folder. get gives null for a key the file lacks; set changes the copy in
    /// memory until save writes the file (keys keep their order).
    /// </summary>
    public class WELNEREXConfig
    {
        private readonly string path;
        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);

        public WELNEREXConfig(string file)
        {
            path = Path.IsPathRooted(file) ? file : WELNEREXPaths.DataPath(file);
            string text = File.Exists(path) ? WELNEREXSealed.UnsealFile(path) : null;
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.TrimEnd('\r').TrimStart('\uFEFF');
                int eq = line.IndexOf('=');
                if (eq <= 0 || line.TrimStart().StartsWith("#")) continue;
                set(line.Substring(0, eq).Trim(), line.Substring(eq + 1));
            }
        }

        public string get(string key)
        {
            string v;
            return key != null && values.TryGetValue(key, out v) ? v : null;
        }

        public void set(string key, string value)
        {
            if (!values.ContainsKey(key)) keys.Add(key);
            values[key] = (value ?? "").Replace("\r", " ").Replace("\n", " ");
        }

        public void save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string k in keys) sb.Append(k).Append('=').Append(values[k]).Append("\r\n");
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            WELNEREXSealed.SealFile(path, sb.ToString());
        }
    }
}
