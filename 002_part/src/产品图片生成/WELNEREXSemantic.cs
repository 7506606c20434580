/*
 * Builds and parses the folder names and paths of a product image tree (date, category, product
 * name, series, SPU) and resolves product names to codes. Lookups go through public delegate
 * fields that are set from outside this class. When a delegate is null or returns nothing, methods
 * fall back to parsing the 【…】 form of a name. Join assembles path pieces with a separator string
 * from Localization.Strings. ValidateProductDir walks up from a chosen folder to check that the
 * folders above it have the expected shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace 产品图片生成
{
    /// <summary>
    /// 产品图片目录的命名与路径规则：
    /// 日期 / 产品分类 / 产品名称 / 系列 / SPU（产品编码+图案号）。
    /// </summary>
    public static class WELNEREXSemantic
    {
        public const string LvDate = "日期";
        public const string LvCategory = "产品分类";
        public const string LvProductName = "产品名称";
        public const string LvSeries = "系列";
        public const string LvProductCode = "产品编码";
        public const string PatternNumberLabel = "图案号";
        public const string LvUser = "用户";
        public const string DateFormat = "yyyyMMdd";

        /// <summary>
        /// Maps a trimmed product name to its registered code; null or an empty result means the
        /// name is not registered. Callers in this class catch its exceptions.
        /// </summary>
        public static Func<string, string> PlcmLookup;
        /// <summary>
        /// Supplies the registered names for ResolveProductName and is called again on every
        /// resolution.
        /// </summary>
        public static Func<IList<string>> PlcmNames;
        public static Func<IList<string[]>> PlcmCodeNames;

        /// <summary>
        /// 产品编码：名称以【…】开头时取】之后的部分，否则取整个名称（均 Trim）。
        /// 空名称返回空串。
        /// </summary>
        public static string ProductCodeOf(string productName)
        {
            if (string.IsNullOrEmpty(productName)) return "";
            string s = productName.Trim();
            int q = s.IndexOf('】');
            // The 【 must be the first character: 【A】 B12 gives B12, while X【A】B12 is returned
            // whole.
            if (q >= 0 && s.IndexOf('【') == 0) return s.Substring(q + 1).Trim();
            return s;
        }

        /// <summary>
        /// 产品编码：优先按已登记的产品名称查表，查不到时回退到 ProductCodeOf。
        /// </summary>
        public static string ResolveProductCode(string productName)
        {
            if (string.IsNullOrEmpty(productName)) return "";
            string s = productName.Trim();
            if (PlcmLookup != null)
            {
                try
                {
                    // The lookup receives the trimmed name and its result is trimmed; a blank
                    // result falls through to bracket parsing.
                    string code = PlcmLookup(s);
                    if (!string.IsNullOrEmpty(code)) return code.Trim();
                }
                catch { }
            }
            return ProductCodeOf(s);
        }

        /// <summary>产品名称是否已在查表中登记。</summary>
        public static bool IsRegisteredProductName(string productName)
        {
            if (string.IsNullOrEmpty(productName) || PlcmLookup == null) return false;
            try
            {
                return !string.IsNullOrEmpty(PlcmLookup(productName.Trim()));
            }
            catch { return false; }
        }

        public static string ProductNameOf(string productName)
        {
            if (!string.IsNullOrEmpty(productName)) return productName.Trim();
            return "";
        }

        /// <summary>
        /// 从 SPU 目录名还原图案号：去掉产品编码前缀；
        /// 产品编码为空时整个目录名即图案号。
        /// </summary>
        public static string PatternNumberOf(string spuDirName, string productCode)
        {
            if (string.IsNullOrEmpty(spuDirName)) return "";
            string dir = spuDirName.Trim();
            if (string.IsNullOrEmpty(productCode)) return dir;
            string code = productCode.Trim();
            // The prefix is stripped only when the folder name is longer than the code, and case
            // is ignored. With code B12, B12-07 gives -07, b1207 gives 07, and B12 stays B12.
            if (code.Length > 0 && dir.Length > code.Length
                && dir.StartsWith(code, StringComparison.OrdinalIgnoreCase))
                return dir.Substring(code.Length).Trim();
            return dir;
        }

        /// <summary>
        /// SPU 目录名：产品编码 + 图案号。
        /// </summary>
        public static string SpuDirName(string productCode, string tah)
        {
            // This is plain concatenation with no separator, so PatternNumberOf can split the name
            // again only when it knows the code.
            return (productCode ?? "").Trim() + (tah ?? "").Trim();
        }

        /// <summary>
        /// 显示名：优先取 plmc，为空时回退 plname。
        /// </summary>
        public static string Plname(string plname, string plmc)
        {
            string l = (plmc ?? "").Trim();
            return l.Length > 0 ? l : (plname ?? "").Trim();
        }

        /// <summary>
        /// 由目录名匹配已登记的产品名称：先找完全相同的名称；否则找目录名中
        /// 包含的名称，唯一命中或唯一最长命中时采用，其余情况保留目录名。
        /// </summary>
        public static string ResolveProductName(string dirName)
        {
            string name = (dirName ?? "").Trim();
            if (name.Length == 0) return "";
            IList<string> names = PlcmNames == null ? null : PlcmNames();
            if (names == null || names.Count == 0) return name;
            // An exact match ignores case but returns the registered spelling, not the folder's.
            foreach (string n in names)
            {
                string s = (n ?? "").Trim();
                if (s.Length > 0 && string.Equals(s, name, StringComparison.OrdinalIgnoreCase))
                    return s;
            }
            var hits = new List<string>();
            // Substring hits are collected without duplicates. With names A, AB and ABC, folder
            // XABCY hits all three, and ABC wins as the single longest. With AB and CD inside
            // ABCD, the two tie and the folder name is kept.
            foreach (string n in names)
            {
                string s = (n ?? "").Trim();
                if (s.Length != 0 && name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0
                    && !hits.Contains(s))
                    hits.Add(s);
            }
            if (hits.Count == 0) return name;
            if (hits.Count == 1) return hits[0];
            string longest = "";
            foreach (string h in hits)
                if (h.Length > longest.Length) longest = h;
            int ties = 0;
            foreach (string h in hits)
                if (h.Length == longest.Length) ties++;
            if (ties == 1)
            {
                // Both the longest-match choice and the unresolved tie are recorded through
                // AppGuard.Note.
                AppGuard.Note(Localization.Strings.aDS() + name + Localization.Strings.aDs() + hits.Count
                    + Localization.Strings.aDT() + string.Join(Localization.Strings.aCn(), hits.ToArray())
                    + Localization.Strings.aDt() + longest + Localization.Strings.MV());
                return longest;
            }
            AppGuard.Note(Localization.Strings.aDU() + name + Localization.Strings.aDs() + hits.Count
                + Localization.Strings.aDu() + string.Join(Localization.Strings.aCn(), hits.ToArray())
                + Localization.Strings.aDV());
            return name;
        }

        /// <summary>旧版名称：取【】之间的部分（若有）。</summary>
        public static string LegacyPlainName(string cpmc)
        {
            // Takes the text between the first 【 and the first 】 anywhere in the string, so X【A】B
            // gives A. Without a 】 after the 【, the whole trimmed name is kept.
            string s = (cpmc ?? "").Trim();
            int p = s.IndexOf('【');
            int q = s.IndexOf('】');
            if (p >= 0 && q > p) s = s.Substring(p + 1, q - p - 1);
            return s.Trim();
        }

        public static bool DirNameSame(string a, string b)
        {
            // Two blank names never count as the same.
            string x = (a ?? "").Trim();
            string y = (b ?? "").Trim();
            return x.Length > 0 && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        public static string ResolveDirUnder(string parent, string name)
        {
            // Trailing separators on the parent are dropped first; under Path.Combine's rules a
            // rooted name replaces the parent.
            parent = (parent ?? "").TrimEnd('\\', '/');
            return Path.Combine(parent, (name ?? "").Trim());
        }

        /// <summary>
        /// 查找已存在的 SPU 目录：依次尝试规范目录名、产品编码+图案号、仅图案号；
        /// 都不存在时返回规范目录名。
        /// </summary>
        public static string ResolveSpuDir(string parent, string cpdm, string tah)
        {
            parent = (parent ?? "").TrimEnd('\\', '/');
            cpdm = (cpdm ?? "").Trim();
            tah = (tah ?? "").Trim();
            // The canonical name strips a code prefix from tah first, so a tah of B1207 or of 07
            // with cpdm B12 both lead to B1207. The raw cpdm+tah then finds a folder whose tah
            // already carried the code, and the bare tah finds folders created without the code.
            string p = Path.Combine(parent, SpuDirName(cpdm, PatternNumberOf(tah, cpdm)));
            try
            {
                if (Directory.Exists(p)) return p;
                if (cpdm.Length > 0 && tah.Length > 0)
                {
                    string full = Path.Combine(parent, cpdm + tah);
                    if (Directory.Exists(full)) return full;
                }
                if (tah.Length > 0)
                {
                    string bare = Path.Combine(parent, tah);
                    if (Directory.Exists(bare)) return bare;
                }
            }
            catch { }
            return p;
        }

        public static string TahOfImageName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "";
            // Keeps everything before the first ( of the name without extension, so 07 (2).jpg
            // gives 07.
            string s = Path.GetFileNameWithoutExtension(fileName).Trim();
            int bracket = s.IndexOf('(');
            return (bracket >= 0 ? s.Substring(0, bracket) : s).Trim();
        }

        /// <summary>A text file's name without its copy suffix: "A (2).txt" gives "A.txt".</summary>
        public static string TxtStem(string fileName)
        {
            return TahOfImageName(fileName) + Path.GetExtension(fileName ?? "");
        }

        public static string TahClean(string tah)
        {
            if (string.IsNullOrEmpty(tah)) return "";
            // Strips runs of * at both ends but keeps stars in the middle, so **07* gives 07.
            string s = Regex.Replace(tah.Trim(), @"^\*+", "");
            s = Regex.Replace(s, @"\*+$", "");
            return s.Trim();
        }

        /// <summary>
        /// SKU 规格：去掉前导 * 后 Trim。
        /// </summary>
        public static string SkuClean(string skuName)
        {
            if (string.IsNullOrEmpty(skuName)) return "";
            return Regex.Replace(skuName.Trim(), @"^\*+", "").Trim();
        }

        /// <summary>
        /// 【核心路径】产品文件夹路径层级：
        /// 日期 / 产品分类 / 产品名称 / 系列 / SPU（产品编码+图案号）
        /// tah 为空则返回到系列层级（无 SPU 子文件夹的产线）。
        /// </summary>
        public static string ProductDir(string root, string date, string category,
            string productName, string series, string productCode, string tah)
        {
            // Join skips blank parts, so a missing category or series removes that level instead
            // of producing an empty folder name.
            string p = Join(root, date, category, productName, series);
            if (!string.IsNullOrEmpty(tah))
                p = Join(p, SpuDirName(productCode, tah));
            return p;
        }

        /// <summary>【核心路径】台账文件路径：台账根目录下按产品分类与产品名称命名的文件。</summary>
        public static string LedgerFile(string ledgerRoot, string category, string productName)
        {
            // Category and name are trimmed but not checked, so blank values still produce a file
            // name built from the two Localization.Strings pieces.
            return Join(ledgerRoot, (category ?? "").Trim() + Localization.Strings.hN() + (productName ?? "").Trim() + Localization.Strings.bY());
        }

        // 空段跳过，各段去掉末尾的 \ 和 /
        public static string Join(params string[] parts)
        {
            if (parts == null || parts.Length == 0) return "";
            string r = "";
            for (int i = 0; i < parts.Length; i++)
            {
                string s = (parts[i] ?? "").Trim();
                if (s.Length == 0) continue;
                s = s.TrimEnd('\\', '/');
                // Each part loses its trailing slashes, and the result so far loses its own before
                // the separator is added. So Join("C:\\root\\", "", "x/") joins only C:\root and
                // x.
                r = r.Length == 0 ? s : r.TrimEnd('\\', '/') + Localization.Strings.FW() + s;
            }
            return r;
        }

        /// <summary>
        /// 根据所选图片目录向上逐级校验目录层级；通过时返回空串，否则返回错误说明。
        /// </summary>
        public static string ValidateProductDir(string imgDir)
        {
            if (string.IsNullOrEmpty(imgDir)) return Localization.Strings.nj();
            DirectoryInfo di = new DirectoryInfo(imgDir.TrimEnd('\\', '/'));
            // The chosen folder's parent is read as the SPU folder, the next ancestor as the
            // series, the next as the category, and the one above that as the date. If that fourth
            // ancestor is missing, the date is empty and fails the check below.
            if (di.Parent == null || di.Parent.Parent == null
                || di.Parent.Parent.Parent == null)
                return Localization.Strings.aDw();

            string spuDir = di.Parent.Name;
            string seriesDir = di.Parent.Parent.Name;
            string productCategoryDir = di.Parent.Parent.Parent.Name;
            string dateDir = di.Parent.Parent.Parent.Parent == null
                ? "" : di.Parent.Parent.Parent.Parent.Name;

            // The date must be exactly eight ASCII digits, matching DateFormat's length; there is
            // no calendar check, so 99999999 passes.
            if (dateDir.Length != 8 || !IsDigitString(dateDir))
                return Localization.Strings.aDX() + dateDir;
            if (productCategoryDir.Length == 0) return Localization.Strings.aDx();
            if (seriesDir.Length == 0) return Localization.Strings.aDY();
            if (spuDir.Length == 0) return Localization.Strings.aDy();
            // Parsing falls back to the trimmed name itself, so this fails only for a series name
            // that trims to empty or a 【…】 form with nothing after the 】.
            if (ResolveProductCode(seriesDir).Length == 0)
                return Localization.Strings.aDZ() + seriesDir;
            return "";
        }

        static bool IsDigitString(string s)
        {
            // Only '0' to '9' count, so full-width digits fail. An empty string passes here, but
            // the length check rules it out.
            for (int i = 0; i < s.Length; i++)
                if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }
    }
}
