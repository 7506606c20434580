/*
 * Writes image addresses from an upload cache back into a per-date product JSON list at
 * prodRoot/kh/plmc/rq.json. UpdateSpu reads the cache first and stops if it is empty. If the list
 * file is absent, it hands off to BuildFromScratch, which creates a one-record list; otherwise it
 * tags every record matching the tah with the image map and rewrites the file. Both paths can also
 * load an msc line list from mscRoot/kh/<tah>.json, trying the raw tah before the cleaned one.
 * Both stamp mallId onto every cached image before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace 产品图片生成
{
    /// <summary>
    /// 产品归档后把上传得到的图片地址写回产品数据文件。
    /// </summary>
    public static class WELNEREXProdSync
    {
        /// <summary>
        /// 产品归档后把刚导出的图路径落回产品数据文件。
        /// 返回值：0=未命中（无产品记录 / 无新增图 / 读取失败）；N=落回条数。
        /// </summary>
        public static int UpdateSpu(string prodRoot, string rq, string kh, string plmc,
                                    string tahRaw, string mscRoot, string uploadCacheFile,
                                    string mallId = "")
        {
            try
            {
                // Any missing key part of the target path ends the call with 0 before any file is
                // read or written.
                if (string.IsNullOrEmpty(prodRoot) || string.IsNullOrEmpty(rq)
                    || string.IsNullOrEmpty(kh) || string.IsNullOrEmpty(plmc))
                    return 0;

                // 1) 读取上传返回值缓存
                Dictionary<string, ProductImage> up = null;
                // A missing, unreadable or malformed cache is treated like an empty one, so the
                // method returns 0 and the product file stays unchanged.
                if (!string.IsNullOrEmpty(uploadCacheFile) && File.Exists(uploadCacheFile))
                {
                    try
                    {
                        up = JsonConvert.DeserializeObject<Dictionary<string, ProductImage>>(
                            File.ReadAllText(uploadCacheFile, Encoding.UTF8));
                    }
                    catch { up = null; }
                }
                if (up == null || up.Count == 0)
                    return 0;

                // 2) 目标产品数据文件
                string kjj = Path.Combine(Path.Combine(prodRoot, kh), plmc);
                // Example: prodRoot D:\p, kh K1, plmc Mug and rq r1 give D:\p\K1\Mug\r1.json.
                string zjp = Path.Combine(kjj, rq + ".json");
                // Only the first upload for a path creates the file; later calls merge into the
                // existing list below.
                if (!File.Exists(zjp))
                {
                    // 首次归档即有上传：新建产品数据文件。
                    return BuildFromScratch(zjp, kh, plmc, rq, tahRaw, mscRoot,
                                            uploadCacheFile, up, mallId);
                }

                List<ProductDraft> list;
                // A corrupt product file returns 0 before any write, so existing records are never
                // replaced by a partial list.
                try
                {
                    list = JsonConvert.DeserializeObject<List<ProductDraft>>(
                        File.ReadAllText(zjp, Encoding.UTF8));
                }
                catch { return 0; }
                if (list == null || list.Count == 0) return 0;

                // 3) 可选：按 tah 读取 msc 列表（先原始 tah、再精简 tah）
                List<string> mscList = null;
                string tahA = WELNEREXSemantic.TahClean(tahRaw ?? "");
                // The raw tah is tried first, so an msc file named after the raw tah wins over one
                // named after the cleaned tah.
                string[] tahTry = new string[] { (tahRaw ?? ""), tahA };
                string mscFull = null;
                if (!string.IsNullOrEmpty(mscRoot))
                {
                    foreach (string t in tahTry)
                    {
                        // Empty candidates are skipped so that a file named only ".json" is never
                        // probed.
                        if (t.Length == 0) continue;
                        string p = Path.Combine(Path.Combine(mscRoot, kh), t + ".json");
                        if (File.Exists(p))
                        {
                            mscFull = p;
                            break;
                        }
                    }
                    if (mscFull != null)
                    {
                        mscList = new List<string>();
                        try
                        {
                            // Lines are trimmed and blank ones dropped. A read error, or a file
                            // with only blank lines, leaves mscList null, so the products keep
                            // their existing msclist and IsCollected values.
                            string[] ln = File.ReadAllLines(mscFull, Encoding.UTF8);
                            foreach (string l in ln)
                                if (l != null && l.Trim().Length > 0) mscList.Add(l.Trim());
                        }
                        catch { mscList = null; }
                        if (mscList != null && mscList.Count == 0) mscList = null;
                    }
                }

                // 按 tah 匹配产品：精简 tah、原始 tah，或 spumc 含精简 tah
                string zrh = tahA.Length > 0 ? tahA : (tahRaw ?? "");
                int hit = 0;
                foreach (ProductDraft sp in list)
                {
                    if (sp == null) continue;
                    // A record matches in three ways: Brand equals the cleaned tah, Brand equals
                    // the raw tah, or spumc contains the cleaned tah as an ordinal substring. For
                    // example, zrh A12 matches a record whose spumc is K1_A12_v2. Several records
                    // can match, and each adds one to hit.
                    bool match = (!string.IsNullOrEmpty(zrh) && sp.Brand == zrh)
                                 || (!string.IsNullOrEmpty(tahRaw) && sp.Brand == tahRaw)
                                 || (!string.IsNullOrEmpty(zrh) && sp.spumc != null
                                     && sp.spumc.IndexOf(zrh, StringComparison.Ordinal) >= 0);
                    if (!match) continue;
                    if (up != null && up.Count > 0)
                    {
                        // 上传返回值不带 mallid，统一补上。
                        foreach (KeyValuePair<string, ProductImage> tp in up)
                            if (tp.Value != null) tp.Value.mallid = mallId ?? "";
                        sp.ImageMap = up;
                    }
                    if (mscList != null)
                    {
                        sp.msclist = mscList;
                        sp.IsCollected = true;
                    }
                    sp.HasImages = true;
                    hit++;
                }
                // With no match nothing is written, and the file keeps its previous content.
                if (hit == 0) return 0;

                // The whole list is reserialized, unmatched records included, as UTF-8 without a
                // byte-order mark.
                File.WriteAllText(zjp, JsonConvert.SerializeObject(list),
                    new UTF8Encoding(false));
                // Logging failures are swallowed, so a successful write still returns the hit
                // count.
                try
                {
                    AppGuard.Note("产品数据汞 落回归档 款号=" + kh + " 类=" + plmc + " 日期=" + rq
                                  + " 款数=" + hit.ToString()
                                  + " 线连条数=" + (up != null && up.Count > 0 ? "原" : "无")
                                  + " 用「" + (mscList != null ? "加" : "无") + "」");
                }
                catch { }
                return hit;
            }
            catch (Exception ex)
            {
                // Any other failure, including the final write, is logged and returns 0, the same
                // value as a no-match result.
                try { AppGuard.Note("产品数据汞 落回归档失败: " + ex.Message); } catch { }
                return 0;
            }
        }

        /// <summary>
        /// 产品数据文件不存在时新建并写入一条记录；成功返回 1，失败返回 0。
        /// </summary>
        private static int BuildFromScratch(string zjp, string kh, string plmc, string rq,
                                           string tahRaw, string mscRoot, string uploadCacheFile,
                                           Dictionary<string, ProductImage> up, string mallId)
        {
            try
            {
                string tahClean = WELNEREXSemantic.TahClean(tahRaw ?? "");
                // tahKey becomes Brand on the new record, so a later UpdateSpu call that computes
                // the same cleaned tah matches it by its first condition.
                string tahKey = tahClean.Length > 0 ? tahClean : (tahRaw ?? "");
                // 上传返回值不带 mallid，统一补调用方上下文 mallid。
                foreach (KeyValuePair<string, ProductImage> pk in up)
                    if (pk.Value != null)
                        pk.Value.mallid = mallId ?? "";
                // msc 按 tah：先原始 tah、再精简 tah（与 UpdateSpu 对齐）
                string[] tahTry = new string[] { (tahRaw ?? ""), tahClean };
                List<string> msc = null;
                string mscFull = null;
                if (!string.IsNullOrEmpty(mscRoot))
                {
                    foreach (string t in tahTry)
                    {
                        if (t.Length == 0) continue;
                        string p = Path.Combine(Path.Combine(mscRoot, kh), t + ".json");
                        if (File.Exists(p))
                        {
                            mscFull = p;
                            break;
                        }
                    }
                    if (mscFull != null)
                    {
                        msc = new List<string>();
                        try
                        {
                            string[] ln = File.ReadAllLines(mscFull, Encoding.UTF8);
                            foreach (string l in ln)
                                if (l != null && l.Trim().Length > 0) msc.Add(l.Trim());
                        }
                        catch { msc = null; }
                        if (msc != null && msc.Count == 0) msc = null;
                    }
                }
                ProductDraft ent = new ProductDraft();
                ent.ProductCategory = kh;
                ent.ProductName = plmc;
                ent.Date = rq;
                // Because UpdateSpu also matches when spumc contains the cleaned tah, a cache name
                // such as K1_A12 lets later calls find this record by name.
                ent.spumc = Path.GetFileNameWithoutExtension(uploadCacheFile);  // 上传缓存文件名（无扩展名）
                ent.Brand = tahKey;
                ent.ImageMap = up;
                // tpmclist copies the cache keys at creation time; UpdateSpu replaces ImageMap on
                // later calls but never touches this list.
                ent.tpmclist = new List<string>(up.Keys);
                if (msc != null)
                {
                    ent.msclist = msc;
                    ent.IsCollected = true;
                }
                ent.HasImages = true;
                // FirstStatus takes the first key containing __tu0 in dictionary enumeration
                // order; if no key has it, the field keeps its default.
                foreach (string k in up.Keys)
                    if (k != null && k.IndexOf("__tu0", StringComparison.Ordinal) >= 0)
                    {
                        ent.FirstStatus = k;
                        break;
                    }
                string dirz = Path.GetDirectoryName(zjp);
                // The kh and plmc folders are created on demand, since a first upload for a new
                // product has no directory yet.
                if (!string.IsNullOrEmpty(dirz) && !Directory.Exists(dirz)) Directory.CreateDirectory(dirz);
                // It is written as a one-element list so that UpdateSpu can read it back as
                // List<ProductDraft>.
                File.WriteAllText(zjp, JsonConvert.SerializeObject(new List<ProductDraft>() { ent }),
                    new UTF8Encoding(false));
                try
                {
                    AppGuard.Note("产品数据汞 新建本地关联数据 款号=" + kh + " 类=" + plmc + " 日期=" + rq
                                  + " 来源=" + ent.spumc
                                  + " 款数=1 线连条数=" + up.Count.ToString()
                                  + " 用「" + (msc == null ? "无" : msc.Count.ToString() + "加") + "」");
                }
                catch { }
                // Returns 1, in line with UpdateSpu's count of records touched.
                return 1;
            }
            catch (Exception ex)
            {
                try { AppGuard.Note("产品数据汞 新建本地关联数据失败: " + ex.Message); } catch { }
                return 0;
            }
        }
    }
}
