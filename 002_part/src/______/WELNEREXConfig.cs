using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace 产品图片生成
{
    /// <summary>
    /// A key=value settings file (one entry a line, UTF-8, split at the first '='). A relative
    /// file name lives in the program folder. get gives null for a key the file lacks; set changes
    /// the copy in memory until save writes the file (keys keep their order).
    /// </summary>
    public class WELNEREXConfig
    {
        private readonly string path;
        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);

        public WELNEREXConfig(string file)
        {
            path = Path.IsPathRooted(file) ? file : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.TrimStart('\uFEFF');
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                set(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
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
            values[key] = (value ?? "").Replace("\r", "").Replace("\n", " ");
        }

        public void save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string k in keys) sb.Append(k).Append('=').Append(values[k]).Append("\r\n");
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
