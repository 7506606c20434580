/*
 * Models one product record read by Json.NET, mapping short JSON keys to named properties and
 * keeping unmapped keys in Extra. MergeForRun folds records whose trimmed names match
 * case-insensitively into the first one seen, adds their cmlist entries to it, and then removes
 * duplicate entry names within each kept record. GetXX fills in missing fields after
 * deserialization: it may take the name from an extra key, derives plname and ProductCode from a
 * leading bracketed prefix, and replaces null strings and lists.
 */
using Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace 产品图片生成
{
    public class ProductRecord3
    {
        public int id { get; set; }

        [JsonProperty("cpmc")]
        public string ProductName { get; set; }

        [JsonProperty("bl")]
        public string Ratio { get; set; }
        public string plname { get; set; }
        [JsonProperty("cpdm")]
        public string ProductCode { get; set; }
        [JsonProperty("tpbl")]
        public string ImageRatio { get; set; }
        [JsonProperty("cptpsl")]
        public int ProductImageCount { get; set; }
        public List<string> gdtplist { get; set; }
        public List<WELNEREXCm> cmlist { get; set; }

        /// <summary>
        /// Json.NET puts every JSON property without a matching member here. GetXX reads one such
        /// key as a fallback name.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Extra { get; set; }

        public ProductRecord3()
        {
            ProductName = Strings.e();
            Ratio = Strings.e();
            plname = Strings.e();
            ProductCode = Strings.e();
            ImageRatio = Strings.e();
            gdtplist = new List<string>();
            cmlist = new List<WELNEREXCm>();
        }

        /// <summary>
        /// 按产品名合并同名批次。
        /// </summary>
        public static List<ProductRecord3> MergeForRun(List<ProductRecord3> source)
        {
            var merged = new List<ProductRecord3>();
            if (source == null)
                return merged;
            // Matching uses the trimmed name with OrdinalIgnoreCase, so "Abc " and "abc" merge
            // into one record.
            var dic = new Dictionary<string, ProductRecord3>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in source)
            {
                if (p == null)
                    continue;
                var key = (p.ProductName ?? Strings.e()).Trim();
                ProductRecord3 existed;
                if (!dic.TryGetValue(key, out existed))
                {
                    // The first record with a name is kept with all its scalar fields. Later
                    // records only contribute cmlist entries, which are added to the kept
                    // instance's own list.
                    dic[key] = p;
                    merged.Add(p);
                }
                else if (p.cmlist != null)
                {
                    if (existed.cmlist == null)
                        existed.cmlist = new List<WELNEREXCm>();
                    var exist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var d in existed.cmlist)
                        if (d != null)
                            exist.Add((d.cmmc ?? Strings.e()).Trim());
                    foreach (var d in p.cmlist)
                    {
                        if (d == null)
                            continue;
                        var n = (d.cmmc ?? Strings.e()).Trim();
                        // Entries with a blank name are always appended. A named entry is appended
                        // only if the name is new. Example: existing {A} plus incoming {a, B, ""}
                        // appends B and "".
                        if (n.Length == 0 || exist.Add(n))
                            existed.cmlist.Add(d);
                    }
                }
            }

            // This second pass also removes duplicates inside records that were never merged,
            // since the first pass never checked a kept record's own list. Null entries are
            // dropped and blank names are kept. Lists with fewer than two entries are left as they
            // are.
            foreach (var p in merged)
            {
                if (p.cmlist == null || p.cmlist.Count < 2)
                    continue;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var purged = new List<WELNEREXCm>();
                foreach (var d in p.cmlist)
                {
                    if (d == null)
                        continue;
                    var k = (d.cmmc ?? Strings.e()).Trim();
                    if (k.Length > 0 && !seen.Add(k))
                        continue;
                    purged.Add(d);
                }
                p.cmlist = purged;
            }

            return merged;
        }

        public void GetXX()
        {
            if (string.IsNullOrEmpty(ProductName) && Extra != null)
            {
                JToken altName;
                // The extra key is removed even when it is missing or null, so it is gone from
                // Extra after this call.
                if (Extra.TryGetValue(Strings.NG(), out altName) && altName != null && altName.Type != JTokenType.Null)
                    ProductName = altName.ToString().Trim();
                Extra.Remove(Strings.NG());
            }

            var full = (ProductName ?? Strings.e()).Trim();

            if (string.IsNullOrEmpty(plname))
            {
                // The name must start with the bracket. For "【Cat】 X-100", start is 0 and end is
                // 4, so plname is "【Cat】" with its brackets, and ProductCode below becomes "X-100"
                // after trimming.
                int start = full.IndexOf('【');
                int end = full.IndexOf('】');
                if (start == 0 && end > start)
                    plname = full.Substring(start, end - start + 1);
            }

            if (plname == null)
                plname = Strings.e();

            if (string.IsNullOrEmpty(ProductCode))
            {
                int end = full.IndexOf('】');
                if (end >= 0)
                {
                    int start = full.IndexOf('【');
                    if (start == 0 && end + 1 <= full.Length)
                    {
                        ProductCode = full.Substring(end + 1).Trim();
                    }
                }
            }

            if (ProductCode == null)
                ProductCode = Strings.e();

            if (Ratio == null)
                Ratio = Strings.e();

            if (ImageRatio == null)
                ImageRatio = Strings.e();

            // JSON can set these to null and replace the lists the constructor created, so they
            // are restored here.
            if (gdtplist == null)
                gdtplist = new List<string>();

            if (cmlist == null)
                cmlist = new List<WELNEREXCm>();
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(ProductName))
                return ProductName;
            return Strings.Ng();
        }
    }
}
