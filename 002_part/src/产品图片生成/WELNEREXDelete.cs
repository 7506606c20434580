/*
 * Removes a product's files and records from disk: the whole product directory, matching lines in
 * the ledger and daily log files, and thumbnail .jpg files under the category folder. Each method
 * works alone and returns false or 0 on empty arguments, so callers can run them in any order.
 */
using System;
using System.IO;

namespace 产品图片生成
{
    // ================== 产品图片 行级删除（原图+缩略图+台账+日志）==================

    public static class WELNEREXDelete
    {
        /// <summary>整个产品目录删除（原图+缩略图）。</summary>
        public static bool DeleteProductDir(string dir)
        {
            // Exceptions from Directory.Delete, such as a file in use, are not caught here and
            // reach the caller.
            if (string.IsNullOrEmpty(dir)) return false;
            if (!Directory.Exists(dir)) return false;
            Directory.Delete(dir, true);
            return !Directory.Exists(dir);                             // 删后确认
        }

        /// <summary>台账按 tah 串删除匹配行。</summary>
        public static int RemoveLedgerLines(string ledgerFile, string tah)
        {
            if (string.IsNullOrEmpty(ledgerFile) || string.IsNullOrEmpty(tah)) return 0;
            string t = tah.Trim();
            // Both sides are trimmed, so a ledger line " T1 " matches tah "T1"; the result is the
            // count RemoveMatching reports.
            return Annotations.LedgerFile.RemoveMatching(ledgerFile, l => l.Trim() == t);
        }

        /// <summary>日志按 分类----品名----型号----tah 串删除匹配行。</summary>
        public static int RemoveDailyLines(string dailyFile, string cplb, string cpmc, string xlmc, string tah)
        {
            if (string.IsNullOrEmpty(dailyFile)) return 0;
            if (string.IsNullOrEmpty(cplb) || string.IsNullOrEmpty(tah)) return 0;

            // A null or blank product name or model becomes empty text. Example: cplb "A", cpmc "
            // B", xlmc null, tah "T1" gives "A----B--------T1".
            string target = (cplb ?? "").Trim() + "----" + (cpmc ?? "").Trim() + "----" + (xlmc ?? "").Trim() + "----" + (tah ?? "").Trim();
            return Annotations.LedgerFile.RemoveMatching(dailyFile, l => l.Trim() == target);
        }

        /// <summary>删除缩略图目录（thumbRoot/分类）下 tah 对应的 .jpg（及清洗后 tah 的 .jpg），返回删除个数。</summary>
        public static int DeleteThumbFiles(string thumbRoot, string cplb, string tah)
        {
            if (string.IsNullOrEmpty(thumbRoot) || string.IsNullOrEmpty(cplb) || string.IsNullOrEmpty(tah)) return 0;
            string dir;
            try { dir = Path.Combine(thumbRoot.Trim(), cplb.Trim()); } catch { return 0; }
            if (!Directory.Exists(dir)) return 0;
            int cnt = 0;

            string[] patterns = new string[] { tah.Trim() + ".jpg" };
            string clean = WELNEREXSemantic.TahClean(tah);
            // A second pattern is searched only when the cleaned tah is non-empty and differs from
            // the trimmed tah.
            if (clean.Length > 0 && clean != tah.Trim()) patterns = new string[] { tah.Trim() + ".jpg", clean + ".jpg" };
            foreach (string pat in patterns)
            {
                string[] files;
                // The name is used as a search pattern, so any * or ? inside tah act as wildcards;
                // a failed search skips only that pattern.
                try { files = Directory.GetFiles(dir, pat); } catch { continue; }
                foreach (string fp in files)
                {
                    // A file that cannot be deleted is skipped and not counted.
                    try { File.Delete(fp); cnt++; } catch { }
                }
            }
            return cnt;
        }
    }

}
