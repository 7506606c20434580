/*
 * Walks a template root three folders deep (customer, product, template set) and turns each
 * template set into a TaskBatch of image entries grouped by bucket key. For each template set
 * folder, rules come from the folder's template archive when one matches, else from a txt list.
 * Files are then matched to those rules by file name. Products with no loaded set and customers
 * with no loaded product are dropped. Results go into one Result object that every helper appends
 * notes to. Per-folder failures become notes rather than exceptions, so one bad folder does not
 * stop the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Localization;

namespace 产品图片生成
{
    /// <summary>
    /// 扫描 <c>模板根\客户\产品\模板套\</c> 三层目录，把含模板图片的模板套加载为 <see cref="BatchConfig"/>，
    /// 并按客户归入 <see cref="Result.CustomerTemplateSets"/>。
    /// </summary>
    public static class WELNEREXMbLoad
    {
        /// <summary>
        /// Output of a scan, filled in place by Scan and its helpers; Scan always returns one, even
        /// when nothing loads.
        /// </summary>
        public class Result
        {
            /// <summary>
            /// Flat list of every loaded product config, in customer then product natural order.
            /// </summary>
            public List<BatchConfig> Mblist = new List<BatchConfig>();
            /// <summary>
            /// Keyed by customer folder name, ignoring case; each value is the same list object
            /// whose items were appended to Mblist, so both views share the configs.
            /// </summary>
            public Dictionary<string, List<BatchConfig>> CustomerTemplateSets = new Dictionary<string, List<BatchConfig>>(StringComparer.OrdinalIgnoreCase);
            public List<string> Notes = new List<string>();
            /// <summary>
            /// Files present in a template set but not named by its rules, stored as the parent
            /// folder name, Strings.FW() and the file name.
            /// </summary>
            public List<string> Unregistered = new List<string>();
            /// <summary>
            /// Every template set folder without a matching manifest file, including those beyond
            /// the per-set note limit.
            /// </summary>
            public List<string> SkippedSets = new List<string>();
            /// <summary>
            /// Computed on each read by summing the entry lists under every product, set and bucket
            /// key, e.g. two sets with buckets of 3 and 2 entries give 5.
            /// </summary>
            public int TemplateCount
            {
                get
                {
                    int n = 0;
                    foreach (var mb in Mblist)
                        foreach (var k in mb.BatchMap.Keys)
                            foreach (var cp in mb.BatchMap[k].TaskMap.Keys)
                                n += mb.BatchMap[k].TaskMap[cp].Count;
                    return n;
                }
            }
        }

        /// <summary>
        /// Only the first 8 skipped sets get their own note; Scan adds one summary note for the
        /// rest.
        /// </summary>
        const int MaxSkippedSetsInNotes = 8;

        /// <summary>
        /// 一条"将要注册"的模板条目（来自模板归档或 txt 清单）。
        /// </summary>
        private class TemplateEntry
        {
            public string TemplateName = "";
            public string TathNumbers = "";
            public string WbthNumbers = "";
            /// <summary>
            /// Used as the bucket key only when the file name gives none; txt rules leave it empty,
            /// so their files need a bucket from the name.
            /// </summary>
            public string GroupName = "";
            public string SourceLabel = "";
        }

        /// <summary>
        /// 遍历 templateRoot 下的 客户->产品->模板套 结构，返回全部已注册的模板。
        /// 未在规则里出现的图片进入 <see cref="Result.Unregistered"/>，无图片的模板套进入
        /// <see cref="Result.SkippedSets"/>。
        /// </summary>
        public static Result Scan(string templateRoot)
        {
            var r = new Result();
            // A missing or empty root yields an empty Result with one explaining note, never null
            // or an exception.
            if (string.IsNullOrEmpty(templateRoot))
            {
                r.Notes.Add("templateRoot 为空");
                return r;
            }
            if (!Directory.Exists(templateRoot))
            {
                r.Notes.Add("模板根不存在: " + templateRoot);
                return r;
            }

            string[] customers;
            try { customers = Directory.GetDirectories(templateRoot); }
            catch (Exception ex) { r.Notes.Add("列举客户目录失败: " + ex.Message); return r; }

            // Natural order makes folder "2" come before "10", so the output order is stable
            // across runs.
            foreach (var khDir in customers.OrderBy(Path.GetFileName, NaturalOrderComparer.Instance))
            {
                var khList = new List<BatchConfig>();
                string[] cpDirs;
                try { cpDirs = Directory.GetDirectories(khDir); }
                catch (Exception ex) { r.Notes.Add("列举产品子目录失败(" + khDir + "): " + ex.Message); continue; }
                foreach (var cpDir in cpDirs.OrderBy(Path.GetFileName, NaturalOrderComparer.Instance))
                {
                    try
                    {
                        var mb = LoadCpdm(Path.GetFileName(khDir), cpDir, r);
                        // A product is kept only if at least one of its template sets produced
                        // entries.
                        if (mb != null && mb.BatchMap.Count > 0)
                            khList.Add(mb);
                    }
                    catch (Exception ex)
                    {
                        r.Notes.Add("产品目录扫描失败(" + Path.GetFileName(cpDir) + "): " + ex.GetType().Name + " " + ex.Message);
                    }
                }
                // Customers with no usable product get no dictionary key at all.
                if (khList.Count > 0)
                {
                    r.Mblist.AddRange(khList);
                    r.CustomerTemplateSets[Path.GetFileName(khDir)] = khList;
                }
            }

            // The count reported is only the sets that did not already get their own note, e.g. 11
            // skipped sets give 8 notes plus "3" here.
            if (r.SkippedSets.Count > MaxSkippedSetsInNotes)
                r.Notes.Add("与当前工作图无关的模板套共 " + (r.SkippedSets.Count - MaxSkippedSetsInNotes).ToString()
                    + " 个，已省略逐套说明（是/否/取消 选取的工作图后才匹配）");
            return r;
        }

        /// <summary>
        /// Builds one product config: StyleCode is the customer folder name and BatchName the
        /// product folder name. Each qualifying template set is stored under its folder name. The
        /// config also records the largest tathlist and wbthlist sizes seen across all its entries.
        /// </summary>
        static BatchConfig LoadCpdm(string khmc, string cpdmDir, Result r)
        {
            var mb = new BatchConfig();
            mb.StyleCode = khmc;
            mb.BatchName = Path.GetFileName(cpdmDir);
            mb.Code = WELNEREXSemantic.ResolveProductCode(mb.BatchName);
            string[] tplDirs;
            try { tplDirs = Directory.GetDirectories(cpdmDir); }
            catch (Exception ex) { r.Notes.Add("列举产品子目录失败(" + cpdmDir + "): " + ex.Message); return mb; }
            foreach (var tplDir in tplDirs.OrderBy(Path.GetFileName, NaturalOrderComparer.Instance))
            {
                string xqmc = Path.GetFileName(tplDir);
                // Sets whose folder has no file matching Strings.IO() or Strings.Vg() are recorded
                // as skipped before any file reading.
                if (!HasTemplateManifest(tplDir))
                {
                    r.SkippedSets.Add(GetNasLeafKey(tplDir, r));
                    if (r.SkippedSets.Count <= MaxSkippedSetsInNotes)
                        r.Notes.Add("忽略无 多层模板.txt/模板.txt 的目录: " + GetNasLeafKey(tplDir, r));
                    continue;
                }

                TaskBatch ysmb = LoadYsmb(tplDir, r);
                // Sets whose rules or files give no entries are dropped silently here; LoadYsmb
                // has already written the reason to Notes.
                if (ysmb == null || ysmb.TaskMap.Count == 0)
                    continue;
                ysmb.BatchName = xqmc;
                mb.BatchMap[xqmc] = ysmb;

                int tat = 0, twb = 0;
                foreach (var cp in ysmb.TaskMap.Keys)
                    foreach (var wj in ysmb.TaskMap[cp])
                    {
                        // The lifted comparison is false when mbxq or the list is null, so such
                        // entries never raise the maxima.
                        if (wj.mbxq?.tathlist?.Count > tat) tat = wj.mbxq.tathlist.Count;
                        if (wj.mbxq?.wbthlist?.Count > twb) twb = wj.mbxq.wbthlist.Count;
                    }
                if (tat > mb.maxtas) mb.maxtas = tat;
                if (twb > mb.MaxTaskWorkers) mb.MaxTaskWorkers = twb;
            }
            return mb;
        }

        /// <summary>
        /// Collects candidate files, gives each a bucket from PsdGroupReader, then loads rules. The
        /// archive is tried first, the txt lists second. Each rule that names a present file
        /// becomes one ImageEntry under its bucket key. Returns null when no file, no rule or no
        /// entry results, which the caller treats as skipping the set.
        /// </summary>
        static TaskBatch LoadYsmb(string tplDir, Result r)
        {
            var candsPsd = new List<FileInfo>();
            foreach (var pattern in new[] { Strings.IO(), Strings.Vg() })
            {
                try { candsPsd.AddRange(new DirectoryInfo(tplDir).GetFiles(pattern)); } catch { }
            }

            // The two patterns can match the same file, so duplicates are merged by full path
            // ignoring case before sorting by natural name order.
            candsPsd = candsPsd
                .GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(f => f.Name, NaturalOrderComparer.Instance).ToList();

            if (candsPsd.Count == 0)
                return null;

            // 按文件反推 bucket；未命中时 bucket 为空串，改用规则里的分组名。
            var bx = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in candsPsd)
            {
                string sess;
                // An empty bucket is kept in the map and later replaced by the rule's group name.
                string bucket = PsdGroupReader.FirstBucketOf(f.FullName, out sess);
                if (bucket.Length == 0)
                    r.Notes.Add("文件名不含 Ps5x_ 编号，归入 n/a_default（若是客户 PSD，请改成 Ps5x_... 形式）: " + f.Name + "): " + sess + Strings.Vh());
                bx[f.Name] = bucket;
            }

            List<TemplateEntry> rules;
            string source;
            List<string> names;
            // Txt rules are read only when the archive gives null or no rules, including when an
            // archive exists but none of its schemes matches this folder.
            LoadRulesFromArchive(tplDir, r, out rules, out source, out names);
            if (rules == null || rules.Count == 0)
                LoadRulesFromTxt(tplDir, out rules, out source, out names);
            if (rules == null || rules.Count == 0)
            {
                r.Notes.Add(Strings.VI() + Path.GetFileName(tplDir) + Strings.Vi());
                return null;
            }

            var ma = new TaskBatch();
            // Rules refer to files by name only, so the lookup ignores case like the rest of the
            // name matching.
            var nameToFi = candsPsd.ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);
            var psdDir = new DirectoryInfo(tplDir);
            foreach (var rule in rules)
            {
                FileInfo fi;
                if (!nameToFi.TryGetValue(rule.TemplateName, out fi))
                {
                    r.Notes.Add("模板清单声明的 PSD 不在模板套目录，已跳过注册: " + rule.TemplateName + Strings.Vj() + GetNasLeafKey(tplDir, r) + Strings.VK());
                    continue;
                }

                string key = bx.ContainsKey(fi.Name) ? bx[fi.Name] : "";
                if (string.IsNullOrEmpty(key)) key = rule.GroupName;
                // With neither a bucket nor a group name the rule is dropped without a note.
                if (string.IsNullOrEmpty(key))
                    continue;
                var ysmbwj = new ProjectFile(psdDir, fi);
                ysmbwj.DirectoryName = key;
                var mbxq = new NumberSet();
                mbxq.SourceFileName = rule.TemplateName;
                mbxq.tathnrs = rule.TathNumbers;
                mbxq.SecondaryNumbers = rule.WbthNumbers;
                mbxq.tathlist = SchemeTemplate.SplitPipe(rule.TathNumbers);
                mbxq.wbthlist = SchemeTemplate.SplitPipe(rule.WbthNumbers);

                List<ImageEntry> ml;
                if (!ma.TaskMap.TryGetValue(key, out ml))
                {
                    ml = new List<ImageEntry>();
                    ma.TaskMap[key] = ml;
                }
                var xx = new ImageEntry();
                xx.mbxq = mbxq;
                xx.mbwj = ysmbwj;
                ml.Add(xx);
            }

            // names holds every template listed by the chosen rules, disabled archive entries
            // included, so only files no rule mentions count as unregistered.
            var regSet = new HashSet<string>(names ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var f in candsPsd)
                if (!regSet.Contains(f.Name))
                    r.Unregistered.Add(GetNasLeafKey(tplDir, r) + Strings.FW() + f.Name);

            if (ma.TaskMap.Count == 0) return null;
            ma.GetTMMBSL();
            return ma;
        }

        /// <summary>
        /// Tests whether a scheme belongs to the given template set folder. Its Variant is checked
        /// against the folder name, ProductName against the parent and ProductCategory against the
        /// grandparent. Each empty field matches anything, and the category check is also skipped
        /// when there is no grandparent name. Any exception counts as a match.
        /// </summary>
        static bool IsSelectedFile(WELNEREX scheme, string path)
        {
            if (scheme == null) return false;
            try
            {
                string sel = NormSelectedRoot(path);
                string fn = Path.GetFileName(sel);
                string prodDir = Path.GetFileName(Path.GetDirectoryName(sel) ?? "");
                string khDir = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(sel) ?? "") ?? "");
                if (!string.IsNullOrEmpty(scheme.Variant) && !string.Equals((scheme.Variant ?? "").Trim(), fn, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (!string.IsNullOrEmpty(scheme.ProductName) && !string.Equals((scheme.ProductName ?? "").Trim(), prodDir, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (!string.IsNullOrEmpty(scheme.ProductCategory) && khDir.Length > 0 && !string.Equals((scheme.ProductCategory ?? "").Trim(), khDir, StringComparison.OrdinalIgnoreCase))
                    return false;
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Trims, turns '/' into '\\' and drops trailing backslashes, e.g. " a/b/ " becomes "a\\b".
        /// </summary>
        static string NormSelectedRoot(string path)
        {
            return (path ?? "").Trim().Replace('/', '\\').TrimEnd('\\');
        }

        /// <summary>
        /// Picks exactly one archived scheme for the folder and converts its enabled templates into
        /// rules. list is set to null, not empty, whenever the caller should fall back to the txt
        /// files. Exceptions are noted and also give null.
        /// </summary>
        static void LoadRulesFromArchive(string dir, Result r,
            out List<TemplateEntry> list, out string source, out List<string> names)
        {
            list = new List<TemplateEntry>();
            source = "";
            names = new List<string>();
            try
            {
                var store = new WELNEREXStore(null, null);
                var keys = store.LoadLocalAll(dir);
                // No archived schemes at all falls back to txt without a note.
                if (keys == null || keys.Count == 0)
                {
                    list = null;
                    return;
                }
                var cands = new List<WELNEREX>();
                // A store may hold schemes for other folders; only those whose fields match this
                // folder's names are candidates.
                foreach (var k in keys)
                    if (IsSelectedFile(k, dir)) cands.Add(k);
                if (cands.Count == 0)
                {
                    r.Notes.Add(Strings.VI() + Path.GetFileName(dir) + Strings.Vk());
                    list = null;
                    return;
                }
                WELNEREX best = null;
                string rule = "";
                // The store's active file, compared by file name, wins first and is labelled
                // "current".
                string cur = store.ActiveFile(dir);
                if (!string.IsNullOrEmpty(cur))
                    foreach (var t in cands)
                        if (t != null && string.Equals(Path.GetFileName(WELNEREXStore.FileOf(dir, t.SchemeKey)), cur, StringComparison.OrdinalIgnoreCase))
                        { best = t; rule = "current"; break; }
                // An active scheme with no enabled template that has tath numbers is swapped for
                // the candidate with the most such templates, but only if that count is above
                // zero. Ties go to the earlier candidate.
                if (best != null && CountEnabledTemplates(best) <= 0)
                {
                    WELNEREX alt = null;
                    int bestN = -1;
                    foreach (var t in cands)
                    {
                        if (t == null || ReferenceEquals(t, best)) continue;
                        int n = CountEnabledTemplates(t);
                        if (n > bestN) { bestN = n; alt = t; }
                    }
                    if (alt != null && bestN > 0)
                    {
                        r.Notes.Add("当前模板套 没有 任何启用的 批量施色模板，改用含规则的 "
                            + Path.GetFileName(dir) + Strings.VM() + (best.SchemeKey ?? "default")
                            + Strings.VN() + (alt.SchemeKey ?? "default") + Strings.Vn());
                        best = alt;
                        rule = "enabled_rule";
                    }
                }
                // Without an active match, the candidate with the most countable templates wins;
                // starting at -1 lets a scheme with templates but zero countable ones still be
                // chosen.
                if (best == null)
                {
                    int bestN = -1;
                    foreach (var t in cands)
                    {
                        if (t == null || t.Templates == null || t.Templates.Count == 0) continue;
                        int n = CountEnabledTemplates(t);
                        if (n > bestN) { bestN = n; best = t; }
                    }
                    rule = "enabled_rule";
                }
                // A chosen scheme with no templates gives null, so the txt lists are tried.
                if (best == null || best.Templates == null || best.Templates.Count == 0)
                {
                    list = null;
                    return;
                }

                // When several schemes matched, a note records the chosen key, the rule that chose
                // it and the keys left unused.
                if (cands.Count > 1)
                {
                    var others = new List<string>();
                    foreach (var t in cands)
                        if (!ReferenceEquals(t, best) && t != null) others.Add(t.SchemeKey ?? "default");
                    r.Notes.Add(Strings.VI() + Path.GetFileName(dir) + "模板归档内匹配当前选中图有 " + cands.Count.ToString() + " 套，已单选 "
                        + (best.SchemeKey ?? "default") + "（" + rule + "）" + (others.Count > 0 ? "，其余未采用: " + string.Join("，", others) : "")
                        + Strings.Vq());
                }
                // This note only warns; loading continues, and enabled templates lacking tath
                // numbers still become rules below.
                if (CountEnabledTemplates(best) <= 0)
                    r.Notes.Add("批量施色模板套中 0 条启用（仅有 PSD 内规则即无用户模板，本次 施色0）: "
                        + Path.GetFileName(dir) + Strings.Vr() + (best.SchemeKey ?? "default") + Strings.VS());

                list = new List<TemplateEntry>();
                // Templates are taken in their Order value; every name goes into names, but only
                // enabled ones become rules.
                foreach (var t in best.Templates.OrderBy(x => x.Order))
                {
                    names.Add(t.TemplateFileName);
                    if (t.Enabled)
                        list.Add(new TemplateEntry { TemplateName = t.TemplateFileName, TathNumbers = t.Tathnrs, WbthNumbers = t.WbthNumbers, GroupName = t.Group, SourceLabel = "new_auto" });
                }
                source = "new_auto";
            }
            catch (Exception ex)
            {
                // Any failure while reading the archive is noted and gives null, which lets the
                // txt lists be tried.
                r.Notes.Add("读取模板归档失败(" + GetNasLeafKey(dir, r) + "): " + ex.Message + Strings.VT());
                list = null;
            }
        }

        /// <summary>模板套内没有可用归档时，按顺序读取模板套目录下的 txt 清单，取第一份非空清单的规则行。</summary>
        static void LoadRulesFromTxt(string dir,
            out List<TemplateEntry> list, out string source, out List<string> names)
        {
            list = new List<TemplateEntry>();
            source = "";
            names = new List<string>();
            // The two list names are tried in order; the first file that parses to at least one
            // row is used and the other is not read.
            foreach (var n in new[] { Strings.Vt(), Strings.VU() })
            {
                string path = Path.Combine(dir, n);
                if (!File.Exists(path)) continue;
                string src;
                List<string> errors;
                var rows = WELNEREXImport.Parse(WELNEREXImport.ReadFileAsText(path, out src), null, out errors);
                if (rows.Count == 0) continue;
                foreach (var row in rows)
                {
                    names.Add(row.Name);
                    // The second number list comes from the row's Notes field; no group name is
                    // set.
                    list.Add(new TemplateEntry { TemplateName = row.Name, TathNumbers = row.Tath, WbthNumbers = row.Notes, SourceLabel = "legacy_txt" });
                }
                source = "legacy_txt";
                return;
            }
            // Reached only when neither file exists or both parse to no rows.
            list = null;
        }

        /// <summary>
        /// Any file matching either pattern counts; an unreadable folder counts as having none.
        /// </summary>
        static bool HasTemplateManifest(string dir)
        {
            try
            {
                var d = new DirectoryInfo(dir);
                return d.GetFiles(Strings.IO()).Length != 0 || d.GetFiles(Strings.Vg()).Length != 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the "parent name + Strings.FW() + folder name" label used in notes and lists; on
        /// any error the raw path is returned instead.
        /// </summary>
        static string GetNasLeafKey(string dir, Result r)
        {
            try
            {
                var d = new DirectoryInfo(dir);
                var parent = d.Parent;
                return parent != null ? Path.GetFileName(parent.FullName) + Strings.FW() + d.Name : d.Name;
            }
            catch { return dir; }
        }

        /// <summary>
        /// Counts templates that are enabled and have tath numbers; a null scheme or list gives -1,
        /// which ranks below any real scheme.
        /// </summary>
        internal static int CountEnabledTemplates(WELNEREX scheme)
        {
            if (scheme == null || scheme.Templates == null) return -1;
            int n = 0;
            foreach (var t in scheme.Templates)
                if (t.Enabled && !string.IsNullOrEmpty(t.Tathnrs))
                    n++;
            return n;
        }

        /// <summary>自然排序：连续数字按数值比较，其余字符不区分大小写。</summary>
        private class NaturalOrderComparer : IComparer<string>
        {
            public static readonly NaturalOrderComparer Instance = new NaturalOrderComparer();

            /// <summary>
            /// Null sorts before any string.
            /// </summary>
            public int Compare(string x, string y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (x == null) return -1;
                if (y == null) return 1;
                int i = 0, j = 0;
                while (i < x.Length && j < y.Length)
                {
                    // Digit runs compare by value: leading zeros are trimmed, then a shorter run
                    // is smaller and equal lengths compare ordinally, e.g. "img2" before "img10".
                    if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                    {
                        int si = i, sj = j;
                        while (i < x.Length && char.IsDigit(x[i])) i++;
                        while (j < y.Length && char.IsDigit(y[j])) j++;
                        string nx = x.Substring(si, i - si).TrimStart('0');
                        string ny = y.Substring(sj, j - sj).TrimStart('0');
                        if (nx.Length != ny.Length) return nx.Length - ny.Length;
                        int c = string.CompareOrdinal(nx, ny);
                        if (c != 0) return c;
                    }
                    else
                    {
                        int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                        if (c != 0) return c;
                        i++;
                        j++;
                    }
                }
                // Once one string runs out, the shorter remainder sorts first; "a007" and "a7"
                // compare equal because their digit runs both trim to "7".
                return (x.Length - i) - (y.Length - j);
            }
        }
    }

}
