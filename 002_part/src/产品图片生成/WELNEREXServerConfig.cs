/*
 * Loads and saves the server connection settings as sealed JSON. Load unseals and deserializes the
 * file, forces base_url through NormalizeBase and fills in a missing user or device key. It writes
 * the file back when the URL changed or the file was not sealed yet. A missing or unreadable file
 * yields the constructor defaults, and Save serializes indented JSON and seals it.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace 产品图片生成
{
    /// <summary>
    /// 线上服务器连接配置。
    /// • base_url      API 地址
    /// • device_key    设备密钥
    /// • user          登录用户名
    ///
    /// 连接策略：base_url 一律与内置允许名单比对，名单外的地址回退到默认地址。
    /// </summary>
    public class WELNEREXServerConfig
    {
        /// <summary>内置的正式站地址。</summary>
        public const string DefaultBaseUrl = "https://api.server.example";
        /// <summary>默认设备密钥。</summary>
        public const string DEFAULT_DEVICE_KEY = "YOUR_DEVICE_KEY";

        /// <summary>允许的线上地址。</summary>
        private static readonly string[] AllowedBases = { Localization.Strings.Rh() };

        /// <summary>
        /// 统一过滤入口：与允许名单比对，命中则保留，否则返回默认地址。
        /// </summary>
        public static string NormalizeBase(string url)
        {
            // Trailing '/' characters are removed before comparing, so a URL that differs only by
            // a trailing slash or by case still matches. The allow-list entry's own spelling is
            // returned.
            string s = (url ?? Localization.Strings.e()).Trim().TrimEnd('/');
            if (s.Length == 0) return Localization.Strings.Rh();
            for (int i = 0; i < AllowedBases.Length; i++)
            {
                if (string.Equals(s, AllowedBases[i], StringComparison.OrdinalIgnoreCase)) return AllowedBases[i];
            }
            return Localization.Strings.Rh();
        }

        /// <summary>
        /// These two are serialized under their property names, while User and UserId use the
        /// JsonProperty names.
        /// </summary>
        public string base_url { get; set; }
        public string device_key { get; set; }
        [JsonProperty("user")]
        public string User { get; set; }
        /// <summary>用户序号 id，默认 0。</summary>
        [JsonProperty("uid")]
        public int UserId { get; set; }

        public WELNEREXServerConfig()
        {
            base_url = Localization.Strings.Rh();
            device_key = Localization.Strings.UH();
            User = Localization.Strings.e();
            UserId = 0;
        }

        public static string PathOf(string exeDir)
        {
            return WELNEREXPaths.ServerConfigFile(exeDir);
        }

        public static WELNEREXServerConfig Load(string exeDir)
        {
            string p = PathOf(exeDir);
            // A missing file gives defaults without creating one.
            if (!File.Exists(p)) return new WELNEREXServerConfig();
            try
            {
                var c = JsonConvert.DeserializeObject<WELNEREXServerConfig>(WELNEREXSealed.UnsealFile(p));
                if (c == null) return new WELNEREXServerConfig();
                string nb = NormalizeBase(c.base_url);
                // The original URL is trimmed the same way before the ordinal comparison, so a
                // trailing slash alone does not count as a change, but a case difference does
                // because the list spelling replaces it.
                bool changed = !string.Equals(nb, (c.base_url ?? Localization.Strings.e()).Trim().TrimEnd('/'), StringComparison.Ordinal);
                c.base_url = nb;
                if (c.User == null) c.User = Localization.Strings.e();
                if (string.IsNullOrEmpty(c.device_key)) c.device_key = Localization.Strings.UH();

                if (changed || !WELNEREXSealed.FileIsSealed(p))
                {
                    // A failed rewrite is ignored; the returned object is still normalized in
                    // memory.
                    try { c.Save(exeDir); } catch { }
                }
                return c;
            }
            catch { return new WELNEREXServerConfig(); }
        }

        public void Save(string exeDir)
        {
            string p = PathOf(exeDir);
            string dir = Path.GetDirectoryName(p);
            // Save does not catch its own exceptions, so callers other than Load see I/O errors.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            WELNEREXSealed.SealFile(p, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>规范化后的基址，供调用方直接使用。</summary>
        public string NormalizedBase { get { return NormalizeBase(base_url); } }
    }
}
