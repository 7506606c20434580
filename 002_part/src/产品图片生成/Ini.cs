/*
 * Reads and writes sectioned KEY=VALUE text through WELNEREXSealed, keeping sections and keys in
 * case-insensitive dictionaries. Load parses the unsealed text line by line into _data and records
 * first-seen section order in _order; Get, Set, Remove and NextId then work on that in-memory
 * copy. Save writes the sections back in _order order with escaped values, first copying any
 * existing file to a backup. Failures in Load and Save are noted through AppGuard and never
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Localization;

namespace 产品图片生成
{
    /// <summary>
    /// 通用 key=value 配置文件读写。
    /// 格式：可有若干 [Section]，section 内一行一个 KEY=VALUE（section 之前的键值忽略）；
    /// 空行、以 ; 或 # 开头的为注释。兼容手工编辑。
    /// </summary>
    public class Ini
    {
        /// <summary>
        /// Section names and keys are both compared ignoring case, so "[Main]" and "[main]" are one
        /// section.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _data =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records each section once, in the order first seen, and drives both Sections() and the
        /// write order in Save.
        /// </summary>
        private readonly List<string> _order = new List<string>();

        public static Ini Load(string path)
        {
            Ini ini = new Ini();
            try
            {
                // A missing file, unsealed text of null, or any parse exception each give an empty
                // or partly filled Ini, never an exception.
                if (!File.Exists(path)) return ini;
                string cur = null;
                string txt = WELNEREXSealed.UnsealFile(path);
                if (txt == null) return ini;
                using (StringReader sr = new StringReader(txt))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string t = line.Trim();
                        if (t.Length == 0) continue;
                        if (t[0] == ';' || t[0] == '#') continue;
                        // A repeated section header merges into the existing section, and a
                        // repeated key in it keeps the last value.
                        if (t[0] == '[' && t[t.Length - 1] == ']')
                        {
                            cur = t.Substring(1, t.Length - 2).Trim();
                            if (!ini._data.ContainsKey(cur))
                            {
                                ini._data[cur] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                ini._order.Add(cur);
                            }
                            continue;
                        }
                        int eq = t.IndexOf('=');
                        // Lines with no '=', or with '=' first so the key would be empty, are
                        // dropped, as are pairs before the first section header.
                        if (eq <= 0 || cur == null) continue;
                        string key = t.Substring(0, eq).Trim();
                        string val = Unescape(t.Substring(eq + 1).Trim());

                        ini._data[cur][key] = val;
                    }
                }
            }
            catch (Exception ex) { try { AppGuard.Note(Strings.Mw() + path + Strings.de() + ex.Message); } catch { } }
            return ini;
        }

        public string Get(string section, string key)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key)) return Strings.e();
            Dictionary<string, string> m;
            // Missing section or key, null or empty arguments, and null stored values all return
            // the Strings.e() value.
            if (!_data.TryGetValue(section, out m) || m == null) return Strings.e();
            string v;
            if (!m.TryGetValue(key, out v)) return Strings.e();
            return v ?? Strings.e();
        }

        public List<string> Sections()
        {
            // Returns a copy, so callers may change it without touching _order.
            return new List<string>(_order);
        }

        public bool Has(string section)
        {
            return !string.IsNullOrEmpty(section) && _data.ContainsKey(section);
        }

        /// <summary>下一个序号 = 数值型段名的最大值 + 1，没有则从 1 起。</summary>
        public long NextId()
        {
            long max = 0;
            foreach (string s in _order)
            {
                long n;
                if (long.TryParse(s, out n) && n > max) max = n;
            }
            return max + 1;
        }

        public void Set(string section, string key, string value)
        {
            // A new section is added at the end of _order, so it is written last on Save.
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key)) return;
            Dictionary<string, string> m;
            if (!_data.TryGetValue(section, out m))
            {
                m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _data[section] = m;
                _order.Add(section);
            }
            m[key] = value ?? Strings.e();
        }

        public void Remove(string section)
        {
            if (string.IsNullOrEmpty(section)) return;
            if (_data.Remove(section))
            {
                // Removed ignoring case, as _data does, so the order list cannot keep a name whose
                // data is gone.
                _order.RemoveAll(delegate (string s) { return string.Equals(s, section, StringComparison.OrdinalIgnoreCase); });
            }
        }

        public void Save(string path)
        {
            try
            {
                string d = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) Directory.CreateDirectory(d);

                StringBuilder sb = new StringBuilder();
                sb.Append(Strings.MX());
                sb.Append(Strings.Mx()).Append(DateTime.Now.ToString(Strings.C())).Append(Strings.MY());
                foreach (string s in _order)
                {
                    Dictionary<string, string> m;
                    if (!_data.TryGetValue(s, out m) || m == null) continue;
                    sb.Append('[').Append(s).Append(Strings.My());
                    foreach (KeyValuePair<string, string> kv in m)
                    {
                        sb.Append(kv.Key).Append('=').Append(Escape(kv.Value)).Append(Strings.CA());
                    }
                    sb.Append(Strings.CA());
                }
                // The backup copy overwrites any earlier backup, and a failed copy does not stop
                // the save.
                if (File.Exists(path)) { try { File.Copy(path, path + Strings.MZ(), true); } catch { } }
                WELNEREXSealed.SealFile(path, sb.ToString());
            }
            catch (Exception ex) { try { AppGuard.Note(Strings.Mz() + path + Strings.de() + ex.Message); } catch { } }
        }

        /// <summary>
        /// Encodes backslash, CR, LF and tab so every value stays on one KEY=VALUE line.
        /// </summary>
        private static string Escape(string v)
        {
            if (string.IsNullOrEmpty(v)) return Strings.e();
            StringBuilder sb = new StringBuilder(v.Length + 8);
            foreach (char ch in v)
            {
                switch (ch)
                {
                    case '\\':
                        sb.Append(Strings.Fw());
                        break;
                    case '\r':
                        sb.Append(Strings.mA());
                        break;
                    case '\n':
                        sb.Append(Strings.ma());
                        break;
                    case '\t':
                        sb.Append(Strings.mB());
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string v)
        {
            if (string.IsNullOrEmpty(v)) return Strings.e();
            // Values with no backslash are returned as they are.
            if (v.IndexOf('\\') < 0) return v;
            StringBuilder sb = new StringBuilder(v.Length);
            for (int i = 0; i < v.Length; i++)
            {
                // Only \\, \r, \n and \t are decoded; any other pair such as "\x" is kept as both
                // characters, and a trailing lone backslash is kept.
                if (v[i] == '\\' && i + 1 < v.Length)
                {
                    char n = v[i + 1];
                    switch (n)
                    {
                        case '\\': sb.Append('\\'); i++; continue;
                        case 'r': sb.Append('\r'); i++; continue;
                        case 'n': sb.Append('\n'); i++; continue;
                        case 't': sb.Append('\t'); i++; continue;
                        default: sb.Append('\\'); continue;
                    }
                }
                sb.Append(v[i]);
            }
            return sb.ToString();
        }
    }
}
