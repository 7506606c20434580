/*
 * Normalizes path and URL settings: a preview prefix gets a trailing slash, and values starting
 * with Strings.FW() but not Strings.Fw() get one more FW() on non-'/' systems. The two Heal
 * methods apply this to the keys listed in FolderKeys, read and write them through WELNEREXAppCfg,
 * and log each change with AppGuard. Both return the number of keys rewritten and swallow per-key
 * and overall errors.
 */
using System;
using Localization;

namespace 产品图片生成
{
    /// <summary>
    /// NAS 静态预览前缀：非空时保证以 / 结尾，便于拼接文件名。
    /// </summary>
    public static class WELNEREXNasUrl
    {
        /// <summary>
        /// Null or blank input gives ""; otherwise the trimmed value ends in exactly one added "/"
        /// at most, e.g. "previews" becomes "previews/".
        /// </summary>
        public static string Prefix(string raw)
        {
            var p = (raw ?? "").Trim();
            if (p.Length == 0)
                return "";
            if (!p.EndsWith("/"))
                p = p + "/";
            return p;
        }
    }

    /// <summary>
    /// 规范配置里的 UNC 路径前缀。
    /// </summary>
    public static class WELNEREXPathFix
    {
        public static string FixUnc(string p)
        {
            var s = (p ?? "").Trim();
            if (s.Length == 0) return s;
            // On Unix FW() is '/', the start of every absolute path, and there is no UNC to mend.
            if (System.IO.Path.DirectorySeparatorChar == '/') return s;
            // The Fw() test runs first, so a value matching it is never prefixed again.
            if (s.StartsWith(Strings.Fw(), StringComparison.Ordinal))
                return s;
            if (s.StartsWith(Strings.FW(), StringComparison.Ordinal))
                return Strings.FW() + s;
            return s;
        }

        /// <summary>
        /// 与 <see cref="FixUnc"/> 相同，只在真正转换时写一条日志（原值与规范值）。
        /// </summary>
        public static string FixUncLogged(string p, string what)
        {
            // Follows the same steps as FixUnc, so both return the same value for the same input.
            var s = (p ?? "").Trim();
            if (s.Length == 0) return s;
            if (System.IO.Path.DirectorySeparatorChar == '/') return s;
            if (s.StartsWith(Strings.Fw(), StringComparison.Ordinal)) return s;
            if (!s.StartsWith(Strings.FW(), StringComparison.Ordinal)) return s;
            var norm = Strings.FW() + s;
            // A failure while logging is ignored so it cannot change the returned path.
            try { AppGuard.Note("FixUncLogged(" + what + "): " + s + " -> " + norm); } catch { }
            return norm;
        }

        /// <summary>
        /// 需要规范化的路径配置键。
        /// </summary>
        public static readonly string[] FolderKeys =
        {
            "RootPath", Strings.gp(), Strings.f(), Strings.G(), Strings.gq(), Strings.gR(), Strings.gr(),
            Strings.gS(), Strings.gs(), Strings.gT(), Strings.gt(), Strings.gU(), Strings.gu(), Strings.IY(),
        };

        /// <summary>
        /// True exactly when FixUnc would change the trimmed value, so HealConfigUnc writes only
        /// keys that really change.
        /// </summary>
        static bool LooksAbsUnc(string v)
        {
            var s = (v ?? "").Trim();
            if (System.IO.Path.DirectorySeparatorChar == '/') return false;
            return s.Length > 0 && s.StartsWith(Strings.FW(), StringComparison.Ordinal)
                && !s.StartsWith(Strings.Fw(), StringComparison.Ordinal);
        }

        /// <summary>
        /// 把已注册路径键中需要规范的 UNC 值经 <see cref="FixUnc"/> 写回配置，返回改写的键数。
        /// </summary>
        public static int HealConfigUnc(string exeDir)
        {
            // Counts only keys whose write succeeded; a failing key is skipped and the others
            // still run.
            var n = 0;
            try
            {
                if (!WELNEREXAppCfg.Exists(exeDir)) return 0;
                foreach (var k in FolderKeys)
                {
                    try
                    {
                        var v = WELNEREXAppCfg.Get(exeDir, k, "");
                        if (!LooksAbsUnc(v)) continue;
                        var nv = FixUnc(v);
                        WELNEREXAppCfg.Set(exeDir, k, nv);
                        n++;
                        AppGuard.Note(Strings.Vw() + k + "]: " + v + " -> " + nv);
                    }
                    catch { }
                }
                if (n > 0)
                    AppGuard.Note("HealConfigUnc: 已规范 " + n.ToString() + " 个正斜杠路径配置，写入正斜杠 主入口会新行");
            }
            catch { }
            return n;
        }

        /// <summary>
        /// 把非绝对路径或位于运行目录下的路径配置迁移到根目录模板里的对应值，返回改写的键数。
        /// </summary>
        public static int HealRelativeConfig(string exeDir)
        {
            var n = 0;
            try
            {
                if (!WELNEREXAppCfg.Exists(exeDir)) return 0;
                // The root comes from RootOf when RootPath is absolute and outside the run folder,
                // otherwise from DefaultRoot.
                var cur = (WELNEREXAppCfg.Get(exeDir, "RootPath", "") ?? "").Trim();
                string root;
                if (WELNEREXAppCfg.IsAbsPath(cur) && !WELNEREXAppCfg.IsRunDirPath(cur, exeDir))
                    root = WELNEREXAppCfg.RootOf(exeDir);
                else
                    root = WELNEREXAppCfg.DefaultRoot(exeDir);
                if (string.IsNullOrEmpty(root)) return 0;
                var tpl = WELNEREXAppCfg.BuildTemplate(root, null);
                var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
                // Copied by indexer, so a key appearing twice in the template keeps its last
                // value.
                foreach (var kv in tpl) map[kv.Key] = kv.Value;
                foreach (var k in FolderKeys)
                {
                    try
                    {
                        var v = (WELNEREXAppCfg.Get(exeDir, k, "") ?? "").Trim();
                        // Values already absolute and outside the run folder are left alone; keys
                        // the template lacks or values already equal, ignoring case, are skipped
                        // too.
                        if (WELNEREXAppCfg.IsAbsPath(v) && !WELNEREXAppCfg.IsRunDirPath(v, exeDir)) continue;
                        if (!map.TryGetValue(k, out var tv)) continue;
                        if (String.Equals(v, tv, StringComparison.OrdinalIgnoreCase)) continue;
                        WELNEREXAppCfg.Set(exeDir, k, tv);
                        n++;
                        AppGuard.Note(Strings.Vw() + k + "]: 迁移到 " + tv);
                    }
                    catch { }
                }
                if (n > 0) AppGuard.Note("HealRelativeConfig: 本地化 " + n.ToString() + " 个路径配置到 " + root);
            }
            catch { }
            return n;
        }
    }
}
